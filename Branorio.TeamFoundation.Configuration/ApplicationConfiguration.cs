using System;
using System.Configuration;
using System.IO;

namespace Branorio.TeamFoundation.Configuration
{
    public enum VisualStudioVersion
    {
        VisualStudio2005,
        Vs2013
    }

    /// <summary>
    /// How the users list is retrieved from Team Foundation Server when a server is connected.
    /// </summary>
    public enum RetrieveUsersOption
    {
        UserGroup,
        Background,
        Foreground
    }

    /// <summary>
    /// The sidekicks configuration file of one Visual Studio version:
    /// &lt;ApplicationData&gt;/Branorio/TF Sidekicks/&lt;version&gt;/Branorio.TeamFoundation.Sidekicks.config.
    /// Its "sidekicks" section holds the users option and the sidekicks; a missing file or section
    /// reads as an empty one, which Save writes.
    /// </summary>
    public class ApplicationConfiguration
    {
        private readonly System.Configuration.Configuration _configuration;
        private readonly SidekicksSection _section;

        public ApplicationConfiguration(VisualStudioVersion version)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = GetPath(version) };
            _configuration = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            _section = _configuration.GetSection(SidekicksSection.Name) as SidekicksSection;
            if (_section == null)
            {
                _section = new SidekicksSection();
                _configuration.Sections.Add(SidekicksSection.Name, _section);
            }
            if (!_section.ElementInformation.IsPresent)
            {
                // A section that the file leaves out, declared or not, is empty; setting its users
                // option has Save write it.
                _section.RetrieveUsers = RetrieveUsersOption.UserGroup;
            }
        }

        private static string GetPath(VisualStudioVersion version)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Branorio", "TF Sidekicks", version.ToString());
            return Path.Combine(folder, "Branorio.TeamFoundation.Sidekicks.config");
        }

        public SidekickConfigurationCollection Sidekicks
        {
            get { return _section.Sidekicks; }
        }

        public RetrieveUsersOption RetrieveUsers
        {
            get { return _section.RetrieveUsers; }
            set { _section.RetrieveUsers = value; }
        }

        /// <summary>
        /// Replaces the settings of the sidekick of that name.
        /// </summary>
        public void UpdateSidekickSettings(string name, KeyValueConfigurationCollection settings)
        {
            foreach (SidekickConfiguration sidekick in Sidekicks)
            {
                if (sidekick.Name == name)
                {
                    sidekick.Settings.Clear();
                    foreach (KeyValueConfigurationElement setting in settings)
                    {
                        sidekick.Settings.Add(setting.Key, setting.Value);
                    }
                }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_configuration.FilePath));
            _configuration.Save(ConfigurationSaveMode.Modified);
        }
    }
}
