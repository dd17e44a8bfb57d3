using System.ComponentModel;
using System.Runtime.InteropServices;
using Branorio.TeamFoundation.Configuration;
using Microsoft.VisualStudio.Shell;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings
{
    /// <summary>
    /// Represents a library general options page
    /// </summary>
    [Guid(GuidList.guidOptionsPageGeneral)]
    public class OptionsPageGeneral : DialogPage
    {
        /// <summary>
        /// Gets or sets an option to retrieve users
        /// </summary>
        [Category("General")]
        [DisplayName("Retrieve Users Option")]
        [Description("Indicates how to retrieve users list from Team Foundation Server")]
        public RetrieveUsersOption RetrieveUsersOption
        {
            // The page keeps no state of its own; every property reads and writes the shared
            // SettingsStorage.Settings object, so a change made here is seen at once by any other
            // code reading those settings.
            get { return SettingsStorage.Settings.RetrieveUsersOption; }
            set { SettingsStorage.Settings.RetrieveUsersOption = value; }
        }

        /// <summary>
        /// Gets or sets whether dynamic history update is enabled for folders
        /// </summary>
        [Category("General")]
        [DisplayName("Enable Folders Dynamic History")]
        [Description("Enables History tool window update when folders are selected in Source Control Explorer")]
        public bool EnableDynamicHistoryFolders
        {
            // Folders and files are switched separately, so History can follow file selections in
            // Source Control Explorer without following folder selections, or the reverse.
            get { return SettingsStorage.Settings.EnableDynamicHistoryFolders; }
            set { SettingsStorage.Settings.EnableDynamicHistoryFolders = value; }
        }

        /// <summary>
        /// Gets or sets whether dynamic history update is enabled for files
        /// </summary>
        [Category("General")]
        [DisplayName("Enable Files Dynamic History")]
        [Description("Enables History tool window update when files are selected in Source Control Explorer")]
        public bool EnableDynamicHistoryFiles
        {
            get { return SettingsStorage.Settings.EnableDynamicHistoryFiles; }
            set { SettingsStorage.Settings.EnableDynamicHistoryFiles = value; }
        }

        /// <summary>
        /// Gets or sets whether can do source control search
        /// </summary>
        [Category("General")]
        [DisplayName("Enable Search")]
        [Description("Enable Search of source controlled items")]
        public bool EnableSearch
        {
            // Like the other options, this only flips the stored flag; whatever acts on it reads
            // SettingsStorage.Settings rather than this page.
            get { return SettingsStorage.Settings.EnableSearch; }
            set { SettingsStorage.Settings.EnableSearch = value; }
        }

        /// <summary>
        /// Gets or sets whether to integrate Code Review Sidekick
        /// </summary>
        [Category("General")]
        [DisplayName("Enable Code Review")]
        [Description("Enable integration of Code Review Sidekick")]
        public bool EnableCodeReview
        {
            // Stored in the same shared settings that CodeReviewToolWindow.EnableCodeReview is
            // driven by elsewhere, so both must agree on this flag.
            get { return SettingsStorage.Settings.EnableCodeReview; }
            set { SettingsStorage.Settings.EnableCodeReview = value; }
        }

        /// <summary>
        /// Gets or sets whether to integrate Edit Build Type Sidekick
        /// </summary>
        [Category("General")]
        [DisplayName("Enable Edit Build Type")]
        [Description("Enable integrated edit of build type files")]
        public bool EnableEditBuildType
        {
            // Turns the build type edit integration on or off through the shared settings, like
            // the other flags on this page.
            get { return SettingsStorage.Settings.EnableEditBuildType; }
            set { SettingsStorage.Settings.EnableEditBuildType = value; }
        }
    }
}
