using System;
using System.IO;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
    /// <summary>
    /// Describes a build type SCC status combination
    /// </summary>
    [Flags]
    public enum BuildTypeSccStatus
    {
        /// <summary>
        /// These are flags and can be combined, for example CheckedOut | CheckedIn gives 5;
        /// Undefined (0) means no flag is set.
        /// </summary>
        Undefined = 0, // File does not exist or not under BuildTypes folder
        CheckedOut = 1, // Checked out
        CheckedOutLocally = 2, // Checked out locally
        CheckedIn = 4, // Is committed on server
        Checkout = CheckedIn, // Can be checked out
        Pending = CheckedOutLocally // This workspace holds the pending edit
    }
}
