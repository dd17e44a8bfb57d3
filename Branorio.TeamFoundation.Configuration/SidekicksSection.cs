/*
 * Maps the "sidekicks" section of a configuration file to objects through System.Configuration.
 * The section carries one retrieveUsers attribute and a default collection of sidekick elements
 * keyed by name. Each sidekick names an assembly and a type, says whether it goes on the menu, and
 * holds its own nested key/value settings. Everything is read-only from code except RetrieveUsers
 * and the settings collection, which the configuration class rewrites and saves.
 */
using System.Configuration;

namespace Branorio.TeamFoundation.Configuration
{
    /// <summary>
    /// &lt;sidekicks retrieveUsers="Background"&gt;&lt;sidekick name="..." assembly="..." type="..."
    /// addToVSMenu="true"&gt;&lt;settings&gt;&lt;add key="..." value="..."/&gt;&lt;/settings&gt;&lt;/sidekick&gt;&lt;/sidekicks&gt;
    /// </summary>
    public class SidekicksSection : ConfigurationSection
    {
        public const string Name = "sidekicks";

        /// <summary>
        /// When the attribute is absent, this reads as UserGroup.
        /// </summary>
        [ConfigurationProperty("retrieveUsers", DefaultValue = RetrieveUsersOption.UserGroup)]
        public RetrieveUsersOption RetrieveUsers
        {
            get { return (RetrieveUsersOption)this["retrieveUsers"]; }
            set { this["retrieveUsers"] = value; }
        }

        /// <summary>
        /// An empty name with IsDefaultCollection puts the sidekick elements directly inside the
        /// section, with no wrapping element.
        /// </summary>
        [ConfigurationProperty("", IsDefaultCollection = true)]
        public SidekickConfigurationCollection Sidekicks
        {
            get { return (SidekickConfigurationCollection)this[""]; }
        }
    }

    [ConfigurationCollection(typeof(SidekickConfiguration), AddItemName = "sidekick", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class SidekickConfigurationCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// BasicMap collections are written as plain "sidekick" elements, without add, remove or
        /// clear directives.
        /// </summary>
        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        protected override string ElementName
        {
            get { return "sidekick"; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new SidekickConfiguration();
        }

        /// <summary>
        /// Elements are identified by their name, so collection lookups go by name.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((SidekickConfiguration)element).Name;
        }
    }

    /// <summary>
    /// One sidekick: the control type that the package loads from its assembly, whether it gets a
    /// menu command, and the control's own settings.
    /// </summary>
    public class SidekickConfiguration : ConfigurationElement
    {
        /// <summary>
        /// Reading a sidekick element without a name fails when the section loads, because the name
        /// is both required and the key.
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name
        {
            get { return (string)this["name"]; }
        }

        [ConfigurationProperty("assembly", IsRequired = true)]
        public string Assembly
        {
            get { return (string)this["assembly"]; }
        }

        [ConfigurationProperty("type", IsRequired = true)]
        public string Type
        {
            get { return (string)this["type"]; }
        }

        /// <summary>
        /// When the attribute is left out, the sidekick gets a menu command.
        /// </summary>
        [ConfigurationProperty("addToVSMenu", DefaultValue = true)]
        public bool AddToVSMenu
        {
            get { return (bool)this["addToVSMenu"]; }
        }

        /// <summary>
        /// A nested settings element holding add key/value entries.
        /// </summary>
        [ConfigurationProperty("settings")]
        public KeyValueConfigurationCollection Settings
        {
            get { return (KeyValueConfigurationCollection)this["settings"]; }
        }
    }
}
