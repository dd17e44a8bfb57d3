/*
 * Holds the package's option flags and the user-retrieval mode in one process-wide instance.
 * Construction sets one set of defaults. Load then replaces them with the options page's values
 * under the current user's registry hive, or, when that key is absent, with a second set of
 * defaults plus the mode from the application configuration. Load also keeps the configuration
 * object, so later changes to RetrieveUsersOption are written through to it. Save writes under the
 * same value names that Load reads.
 */
using System;
using Microsoft.Win32;
using Branorio.TeamFoundation.Configuration;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings
{
    internal class SettingsStorage
    {
        private const string cOptionsPageRegistryKey = @"SOFTWARE\Microsoft\VisualStudio\12.0\DialogPage\Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings.OptionsPageGeneral";
        /// <summary>
        /// Created on the first access to Settings and returned on every later access.
        /// </summary>
        private static SettingsStorage _instance;
        private RetrieveUsersOption _retrieveUsersOption;
        private bool _enableDynamicHistoryFolders;
        private bool _enableDynamicHistoryFiles;
        private bool _enableEditBuildType;
        private bool _enableSearch;
        private bool _enableCodeReview;
        /// <summary>
        /// Null until Load runs. Until then, the RetrieveUsersOption setter changes only the local
        /// field.
        /// </summary>
        private ApplicationConfiguration _configuration;

        private void SetDefaults()
        {
            this._enableDynamicHistoryFolders = false;
            this._enableDynamicHistoryFiles = false;
            this._enableSearch = true;
            this._enableCodeReview = true;
            this._enableEditBuildType = true;
            this._retrieveUsersOption = RetrieveUsersOption.Background;
        }

        private SettingsStorage()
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

        public RetrieveUsersOption RetrieveUsersOption
        {
            get
            {
                return _retrieveUsersOption;
            }
            // Writes through to the configuration so that readers of
            // ApplicationConfiguration.RetrieveUsers see the change. Load assigns the field
            // directly and does not write back.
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
            get
            {
                return _enableDynamicHistoryFolders;
            }
            set
            {
                _enableDynamicHistoryFolders = value;
            }
        }

        public bool EnableDynamicHistoryFiles
        {
            get
            {
                return _enableDynamicHistoryFiles;
            }
            set
            {
                _enableDynamicHistoryFiles = value;
            }
        }

        public bool EnableEditBuildType
        {
            get
            {
                return _enableEditBuildType;
            }
            set
            {
                _enableEditBuildType = value;
            }
        }

        public bool EnableSearch
        {
            get
            {
                return _enableSearch;
            }
            set
            {
                _enableSearch = value;
            }
        }

        public bool EnableCodeReview
        {
            get
            {
                return _enableCodeReview;
            }
            set
            {
                _enableCodeReview = value;
            }
        }

        /// <summary>
        /// Every exception, including a denied registry open, is rethrown as an
        /// ApplicationException. The key is closed in every case, including the early return.
        /// </summary>
        public void Load(ApplicationConfiguration configuration)
        {
            _configuration = configuration;
            RegistryKey packageSettingsRegistryKey = null;
            try
            {
                packageSettingsRegistryKey = Registry.CurrentUser.OpenSubKey(cOptionsPageRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);

                // Without the key, dynamic file history, code review and build type editing are
                // enabled, while dynamic folder history and search are disabled. The retrieval
                // mode follows the configuration.
                if (packageSettingsRegistryKey == null)
                {
                    this._enableDynamicHistoryFiles = true;
                    this._enableDynamicHistoryFolders = false;
                    this._enableSearch = false;
                    this._enableCodeReview = true;
                    this._enableEditBuildType = true;
                    this._retrieveUsersOption = configuration.RetrieveUsers;
                    return;
                }

                // Each flag is read as a string, and a missing value becomes "False". A value that
                // is not a string, or is not "True"/"False" (case-insensitive), makes TryParse
                // store false, so any unreadable flag ends up off.
                bool.TryParse(packageSettingsRegistryKey.GetValue("EnableDynamicHistoryFiles", "False") as string, out _enableDynamicHistoryFiles);
                bool.TryParse(packageSettingsRegistryKey.GetValue("EnableDynamicHistoryFolders", "False") as string, out _enableDynamicHistoryFolders);
                bool.TryParse(packageSettingsRegistryKey.GetValue("EnableSearch", "False") as string, out _enableSearch);
                bool.TryParse(packageSettingsRegistryKey.GetValue("EnableCodeReview", "False") as string, out _enableCodeReview);
                bool.TryParse(packageSettingsRegistryKey.GetValue("EnableEditBuildType", "False") as string, out _enableEditBuildType);

                // A missing or empty mode keeps the configuration's value instead of overriding
                // it.
                if (string.IsNullOrEmpty(packageSettingsRegistryKey.GetValue("RetrieveUsersOption", string.Empty) as string))
                {
                    this._retrieveUsersOption = configuration.RetrieveUsers;
                }
                else
                {
                    var retrieveUserOption = packageSettingsRegistryKey.GetValue("RetrieveUsersOption", RetrieveUsersOption.Background.ToString()) as string;
                    // IsDefined matches names exactly, so "foreground" in lower case is not
                    // recognised. It falls back to Background, as any unknown name does.
                    if (Enum.IsDefined(typeof(RetrieveUsersOption), retrieveUserOption))
                    {
                        this._retrieveUsersOption = (RetrieveUsersOption)Enum.Parse(typeof(RetrieveUsersOption), retrieveUserOption);
                    }
                    else
                    {
                        this._retrieveUsersOption = RetrieveUsersOption.Background;
                    }
                }

                
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to open package settings registry key", ex);
            }
            finally
            {
                if (packageSettingsRegistryKey != null)
                {
                    packageSettingsRegistryKey.Close();
                }
            }
        }

        /// <summary>
        /// Stores each value under the name Load reads. SetValue stores the bool values as their
        /// string form "True"/"False", which is what bool.TryParse in Load accepts. A failure to
        /// open the key or write to it is rethrown as ApplicationException.
        /// </summary>
        private void Save()
        {
            try
            {
                var packageSettingsRegistryKey = Registry.CurrentUser.OpenSubKey(cOptionsPageRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);

                packageSettingsRegistryKey.SetValue("EnableDynamicHistoryFolders", _enableDynamicHistoryFolders);
                packageSettingsRegistryKey.SetValue("EnableDynamicHistoryFiles", _enableDynamicHistoryFiles);
                packageSettingsRegistryKey.SetValue("EnableSearch", _enableSearch);
                packageSettingsRegistryKey.SetValue("EnableCodeReview", _enableCodeReview);
                packageSettingsRegistryKey.SetValue("EnableEditBuildType", _enableEditBuildType);
                packageSettingsRegistryKey.SetValue("RetrieveUsersOption", _retrieveUsersOption.ToString());
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to open package settings registry key", ex);
            }
        }
    }
}
