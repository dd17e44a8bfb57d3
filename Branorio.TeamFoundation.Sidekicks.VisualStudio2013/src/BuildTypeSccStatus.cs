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
        CheckedIn = 0x04,
        // The states the build type commands test: the file can be checked out, or this
        // workspace holds its pending edit.
        Checkout = CheckedIn,
        Pending = CheckedOutLocally
    }
}
