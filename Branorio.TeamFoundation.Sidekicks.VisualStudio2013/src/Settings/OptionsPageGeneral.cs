/*
 * Options page for the extension's general settings, displayed by the DialogPage base class as a
 * property grid. Its Guid attribute takes its value from the GuidList string constant. Every
 * property forwards its get and set to SettingsStorage.Settings, so the dialog edits that shared
 * settings object directly. The Category, DisplayName and Description attributes supply the labels
 * and help text in the grid.
 */
using System;
using System.Linq;
using Branorio.TeamFoundation.Controls;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Branorio.TeamFoundation.Configuration;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings
{
    // http://msdn.microsoft.com/en-us/library/bb168920(v=vs.95).aspx
    [Guid(GuidList.guidOptionsPageGeneral)]
    public class OptionsPageGeneral : DialogPage
    {
        /// <summary>
        /// The property's type is the RetrieveUsersOption enum, so the property grid offers the
        /// enum's members as a drop-down list rather than free text.
        /// </summary>
        [Category("General")]
        [DisplayName("Retrieve Users Option")]
        [Description("Indicates how to retrieve users list from Team Foundation Server")]
        public RetrieveUsersOption RetrieveUsersOption
        {
            // Every get reads the value that SettingsStorage holds; the page keeps no copy.
            get
            {
                return SettingsStorage.Settings.RetrieveUsersOption;
            }
            set
            {
                // SettingsStorage also hands the value to the application configuration once it
                // has been loaded, and the configuration saves it on close.
                SettingsStorage.Settings.RetrieveUsersOption = value;
            }
        }

        /// <summary>
        /// Applies only to folder selections; files have their own switch below, so folders and
        /// files can be turned on independently.
        /// </summary>
        [Category("General")]
        [DisplayName("Enable Folders Dynamic History")]
        [Description("Enables History tool window update when folders are selected in Source Control Explorer")]
        public bool EnableDynamicHistoryFolders
        {
            get
            {
                return SettingsStorage.Settings.EnableDynamicHistoryFolders;
            }
            // The setter works like the one on RetrieveUsersOption and passes the value through
            // with no validation of its own.
            set
            {
                SettingsStorage.Settings.EnableDynamicHistoryFolders = value;
            }
        }

        /// <summary>
        /// This is the file counterpart of the folder switch above; both read and write separate
        /// settings.
        /// </summary>
        [Category("General")]
        [DisplayName("Enable Files Dynamic History")]
        [Description("Enables History tool window update when files are selected in Source Control Explorer")]
        public bool EnableDynamicHistoryFiles
        {
            get
            {
                return SettingsStorage.Settings.EnableDynamicHistoryFiles;
            }
            set
            {
                SettingsStorage.Settings.EnableDynamicHistoryFiles = value;
            }
        }

        [Category("General")]
        [DisplayName("Enable Search")]
        [Description("Enable Search of source controlled items")]
        public bool EnableSearch
        {
            // The single-line accessors behave exactly like the expanded ones above and forward to
            // the same settings object.
            get { return SettingsStorage.Settings.EnableSearch; }
            set { SettingsStorage.Settings.EnableSearch = value; }
        }

        [Category("General")]
        [DisplayName("Enable Code Review")]
        [Description("Enable integration of Code Review Sidekick")]
        public bool EnableCodeReview
        {
            get { return SettingsStorage.Settings.EnableCodeReview; }
            set { SettingsStorage.Settings.EnableCodeReview = value; }
        }

        /// <summary>
        /// The Guid on this class and the attributes on each property are what the page needs to
        /// show up; adding a setting here means adding a matching property to
        /// SettingsStorage.Settings.
        /// </summary>
        [Category("General")]
        [DisplayName("Enable Edit Build Type")]
        [Description("Enable integrated edit of build type files")]
        public bool EnableEditBuildType
        {
            get { return SettingsStorage.Settings.EnableEditBuildType; }
            set { SettingsStorage.Settings.EnableEditBuildType = value; }
        }
    }
}
