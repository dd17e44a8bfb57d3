namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
    /// <summary>
    /// Flags combine, so test single bits with a mask rather than equality.
    /// </summary>
    [System.Flags]
    public enum BuildTypeSccStatus
    {
        Undefined = 0,
        CheckedOut = (1<<0),
        CheckedOutLocally = (1<<1),
        CheckedIn = (1<<2)
    }
}
