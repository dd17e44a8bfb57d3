using System;
namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
    /// <summary>
    /// Values are single bits so states can be combined; Undefined is the zero value.
    /// </summary>
    [Flags]
    public enum BuildTypeSccStatus
    {
        Undefined = 0x00,
        CheckedOut = 0x01,
        CheckedOutLocally = 0x02,
        CheckedIn = 0x04
    }
}
