/*
 * Options dialog page for the sidekick package. None of its properties has storage of its own;
 * each reads or writes the shared SettingsStorage singleton, so values edited in the dialog are
 * the ones the rest of the package sees. The Guid attribute takes its value from GuidList.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms.Design;
using System.Runtime.InteropServices;

using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TeamFoundation;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings
{
    // class must be public
    [
        Guid(GuidList.guidOptionsPageGeneral)
    ]
    public class OptionsPageGeneral : DialogPage
    {
        /// <summary>
        /// Category, Description and DisplayName set the group, help text and label shown for each
        /// property in the options grid. Setting this property also pushes the value into the
        /// application configuration once SettingsStorage has loaded it.
        /// </summary>
        [Category("General"), Description("Indicates how to retrieve users list from Team Foundation Server"), DisplayName("Retrieve Users Option")]
        public Configuration.RetrieveUsersOption RetrieveUsersOption
        {
            get { return SettingsStorage.Settings.RetrieveUsersOption; }
            set { SettingsStorage.Settings.RetrieveUsersOption = value; }
        }

        /// <summary>
        /// The folder and file history switches are independent, so one can be on while the other
        /// is off.
        /// </summary>
        [Category("General"), Description("Enables History tool window update when folders are selected in Source Control Explorer"), DisplayName("Enable Folders Dynamic History")]
        public bool EnableDynamicHistoryFolders
        {
            get { return SettingsStorage.Settings.EnableDynamicHistoryFolders; }
            set { SettingsStorage.Settings.EnableDynamicHistoryFolders = value; }
        }

        [Category("General"), Description("Enables History tool window update when files are selected in Source Control Explorer"), DisplayName("Enable Files Dynamic History")]
        public bool EnableDynamicHistoryFiles
        {
            get { return SettingsStorage.Settings.EnableDynamicHistoryFiles; }
            set { SettingsStorage.Settings.EnableDynamicHistoryFiles = value; }
        }

        /// <summary>
        /// Like the other switches, this writes straight into the singleton, with no validation or
        /// change notification here.
        /// </summary>
        [Category("General"), Description("Enable Search of source controlled items"), DisplayName("Enable Search")]
        public bool EnableSearch
        {
            get { return SettingsStorage.Settings.EnableSearch; }
            set { SettingsStorage.Settings.EnableSearch = value; }
        }

        [Category("General"), Description("Enable integration of Code Review Sidekick"), DisplayName("Enable Code Review")]
        public bool EnableCodeReview
        {
            get { return SettingsStorage.Settings.EnableCodeReview; }
            set { SettingsStorage.Settings.EnableCodeReview = value; }
        }

        [Category("General"), Description("Enable integrated edit of build type files"), DisplayName("Enable Edit Build Type")]
        public bool EnableEditBuildType
        {
            get { return SettingsStorage.Settings.EnableEditBuildType; }
            set { SettingsStorage.Settings.EnableEditBuildType = value; }
        }
    }
}
