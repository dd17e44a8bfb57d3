// Stand-in for the Visual Studio shell's registration attributes (Microsoft.VisualStudio.Shell):
// the stand-in shell reads the option pages and the registry root from them. See README.md.
using System;

namespace Microsoft.VisualStudio.Shell
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ProvideLoadKeyAttribute : Attribute
    {
        /// <summary>
        /// The arguments are dropped here, while the SDK's attribute keeps them as properties and
        /// writes them under the package's registry key when the package is registered.
        /// </summary>
        public ProvideLoadKeyAttribute(string minimumEdition, string productVersion, string productName, string companyName, short resourceId)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class InstalledProductRegistrationAttribute : Attribute
    {
        public InstalledProductRegistrationAttribute(string productName, string productDetails, string productId)
        {
        }

        public InstalledProductRegistrationAttribute(bool useInterface, string productName, string productDetails, string productId)
        {
        }

        public int IconResourceID { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ProvideOptionPageAttribute : Attribute
    {
        /// <summary>
        /// Only the page type is kept; the SDK's attribute also keeps the category and page names,
        /// their resource ids and the automation flag, and registers the page from them.
        /// </summary>
        public ProvideOptionPageAttribute(Type pageType, string categoryName, string pageName, short categoryResourceID, short pageNameResourceID, bool supportsAutomation)
        {
            PageType = pageType;
        }

        public Type PageType { get; private set; }

        public bool NoShowAllView { get; set; }

        public bool SupportsProfiles { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ProvideProfileAttribute : Attribute
    {
        public ProvideProfileAttribute(Type objectType, string categoryName, string objectName, short categoryResourceID, short objectNameResourceID, bool isToolsOptionPage)
        {
        }

        public int DescriptionResourceID { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ProvideToolWindowAttribute : Attribute
    {
        public ProvideToolWindowAttribute(Type toolType)
        {
        }

        public bool MultiInstances { get; set; }

        public int Height { get; set; }

        public int Width { get; set; }

        public bool Transient { get; set; }

        public VsDockStyle Style { get; set; }

        public ToolWindowOrientation Orientation { get; set; }

        public string Window { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ProvideToolWindowVisibilityAttribute : Attribute
    {
        public ProvideToolWindowVisibilityAttribute(Type toolWindow, string commandUIGuid)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ProvideMenuResourceAttribute : Attribute
    {
        public ProvideMenuResourceAttribute(int resourceID, int version)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ProvideAutoLoadAttribute : Attribute
    {
        public ProvideAutoLoadAttribute(string cmdUIContextGuid)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultRegistryRootAttribute : Attribute
    {
        public DefaultRegistryRootAttribute(string root)
        {
            Root = root;
        }

        public string Root { get; private set; }
    }
}
