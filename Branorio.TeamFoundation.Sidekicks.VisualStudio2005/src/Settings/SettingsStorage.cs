/*
 * Process-wide singleton holding the package's option values. It starts from built-in defaults,
 * and Load replaces them from the current user's registry key, which is named after the options
 * page's full type name. The options page properties read and write the singleton directly. The
 * users-list option is also mirrored into the application configuration handed to Load.
 */
using System;
using System.ComponentModel.Design;
using System.Windows.Forms;

using Microsoft.Win32;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TeamFoundation;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings
{
    internal class SettingsStorage
    {
        #region Fields
        /// <summary>
        /// Per-user key under the Visual Studio 8.0 DialogPage branch, ending in the full type name
        /// of OptionsPageGeneral.
        /// </summary>
        const string cOptionsPageRegistryKey = @"SOFTWARE\Microsoft\VisualStudio\8.0\DialogPage\Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings.OptionsPageGeneral";
        /// <summary>
        /// Created on the first read of Settings.
        /// </summary>
        private static SettingsStorage _instance = null;
        #endregion

        #region Properties
        private Configuration.RetrieveUsersOption _retrieveUsersOption;
        private bool _enableDynamicHistoryFolders;
        private bool _enableDynamicHistoryFiles;
        private bool _enableEditBuildType;
        private bool _enableSearch;
        private bool _enableCodeReview;

        /// <summary>
        /// Null until Load runs; until then the users option setter changes only the local field.
        /// </summary>
        Configuration.ApplicationConfiguration _configuration;
        #endregion

        #region Methods
        /// <summary>
        /// Called from the constructor; Load later overwrites every one of these fields.
        /// </summary>
        private void SetDefaults()
        {
            // default values
            _enableDynamicHistoryFolders = false;
            _enableDynamicHistoryFiles = false;
            _enableSearch = true;
            _enableCodeReview = true;
            _enableEditBuildType = true;
            _retrieveUsersOption = Configuration.RetrieveUsersOption.UserGroup;
        }
        /// <summary>
        /// The constructor is private, so the only instance comes from Settings.
        /// </summary>
        SettingsStorage()
        {
            SetDefaults();
        }

        public static SettingsStorage Settings
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SettingsStorage();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Keeps the configuration in step with the option once Load has supplied it.
        /// </summary>
        public Configuration.RetrieveUsersOption RetrieveUsersOption
        {
            get { return _retrieveUsersOption; }
            set 
            { 
                _retrieveUsersOption = value;
                if (_configuration != null)
                {
                    _configuration.RetrieveUsers = value;
                }
            }
        }
        public bool EnableDynamicHistoryFolders
        {
            get { return _enableDynamicHistoryFolders; }
            set { _enableDynamicHistoryFolders = value; }
        }
        public bool EnableDynamicHistoryFiles
        {
            get { return _enableDynamicHistoryFiles; }
            set { _enableDynamicHistoryFiles = value; }
        }
        public bool EnableEditBuildType
        {
            get { return _enableEditBuildType; }
            set { _enableEditBuildType = value; }
        }
        public bool EnableSearch
        {
            get { return _enableSearch; }
            set { _enableSearch = value; }
        }
        public bool EnableCodeReview
        {
            get { return _enableCodeReview; }
            set { _enableCodeReview = value; }
        }

        /// <summary>
        /// Stores the configuration for later option changes and overwrites every field. If the key
        /// is missing, file history, search, code review and build type editing are enabled, folder
        /// history is disabled, and the users option is taken from the configuration.
        /// </summary>
        public void Load(Configuration.ApplicationConfiguration configuration)
        {
            _configuration = configuration;
            RegistryKey settingsKey = null;
            try
            {
                settingsKey = Registry.CurrentUser.OpenSubKey(cOptionsPageRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (settingsKey == null)
                {
                    _enableDynamicHistoryFiles = true;
                    _enableDynamicHistoryFolders = false;
                    _enableSearch = true;
                    _enableCodeReview = true;
                    _enableEditBuildType = true;
                    _retrieveUsersOption = configuration.RetrieveUsers;
                    return;
                }
                // Values are read as strings, and a missing value falls back to "False". A
                // non-string or unparsable value makes TryParse set the field to false, so only a
                // value that parses as true, such as "True", enables a switch.
                bool.TryParse((settingsKey.GetValue("EnableDynamicHistoryFiles", "False") as string), out _enableDynamicHistoryFiles);
                bool.TryParse((settingsKey.GetValue("EnableDynamicHistoryFolders", "False") as string), out _enableDynamicHistoryFolders);
                bool.TryParse((settingsKey.GetValue("EnableSearch", "False") as string), out _enableSearch);
                bool.TryParse((settingsKey.GetValue("EnableCodeReview", "False") as string), out _enableCodeReview);
                bool.TryParse((settingsKey.GetValue("EnableEditBuildType", "False") as string), out _enableEditBuildType);

                // An empty or absent value defers to the configuration's own choice.
                if (string.IsNullOrEmpty(settingsKey.GetValue("RetrieveUsersOption", string.Empty) as string))
                {
                    _retrieveUsersOption = configuration.RetrieveUsers;
                }
                else
                {
                    string value = (settingsKey.GetValue("RetrieveUsersOption", Configuration.RetrieveUsersOption.UserGroup.ToString()) as string);
                    // The name match is case-sensitive: "UserGroup" parses, while "usergroup" or
                    // an unknown name falls back to UserGroup.
                    if (Enum.IsDefined(typeof(Configuration.RetrieveUsersOption), value))
                    {
                        _retrieveUsersOption = (Configuration.RetrieveUsersOption)Enum.Parse(typeof(Configuration.RetrieveUsersOption), value);
                    }
                    else
                    {
                        _retrieveUsersOption = Configuration.RetrieveUsersOption.UserGroup;
                    }
                }
            }
            catch (Exception ex)
            {
                // Registry and parse failures are wrapped, so callers see a single exception type.
                throw new ApplicationException("Failed to open package settings registry key", ex);
            }
            finally
            {
                // The key is closed on success and on failure alike.
                if (settingsKey != null)
                {
                    settingsKey.Close();
                }
            }
        }

        /// <summary>
        /// SetValue stores the bools as the strings "True" and "False", the form Load parses back;
        /// the users option is stored by its enum name.
        /// </summary>
        private void Save()
        {
            try
            {
                RegistryKey settingsKey = Registry.CurrentUser.OpenSubKey(cOptionsPageRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);

                settingsKey.SetValue("EnableDynamicHistoryFolders", _enableDynamicHistoryFolders);
                settingsKey.SetValue("EnableDynamicHistoryFiles", _enableDynamicHistoryFiles);
                settingsKey.SetValue("EnableSearch", _enableSearch);
                settingsKey.SetValue("EnableCodeReview", _enableCodeReview);
                settingsKey.SetValue("EnableEditBuildType", _enableEditBuildType);
                settingsKey.SetValue("RetrieveUsersOption", _retrieveUsersOption.ToString());
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to open package settings registry key", ex);
            }
        }
        #endregion
    }
}
