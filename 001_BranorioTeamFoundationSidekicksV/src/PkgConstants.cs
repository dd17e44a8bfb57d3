using Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
    /// <summary>
    /// The command ids of the package's command table that the commands cast; the same values as
    /// CommandIDs.
    /// </summary>
    internal static class PkgConstants
    {
        public const uint cmdidSearchSce = CommandIDs.cmdIDSearchSce;
        public const uint cmdidCheckoutBuildType = CommandIDs.cmdIDBuildTypeCheckout;
        public const uint cmdidCheckinBuildType = CommandIDs.cmdIDBuildTypeCheckin;
        public const uint cmdidCodeReviewSidekick = CommandIDs.cmdIDCodeReviewSidekick;
    }
}
