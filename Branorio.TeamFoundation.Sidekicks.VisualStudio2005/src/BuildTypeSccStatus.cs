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
        CheckedIn = (1<<2),
        // What the checkout and check-in commands test: the file can be checked out, or this
        // workspace holds its pending edit.
        CanCheckout = CheckedIn,
        CanCheckin = CheckedOutLocally
    }
}
