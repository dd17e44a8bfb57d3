using System;
using System.IO;
using Branorio.TeamFoundation.Configuration;
using Branorio.TeamFoundation.Sidekicks.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Configuration;
using Branorio.TeamFoundation.Common;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings
{

    public class SettingsStorage
    {
        /// <summary>
        /// Each read builds a new SettingsManager over the config file, so no value is cached
        /// between reads; the static field only keeps the last instance built.
        /// </summary>
        public static SettingsManager Settings
        {
            get
            {
                IVsShell shellService = ServiceProvider.GlobalProvider.GetService(typeof (SVsShell)) as IVsShell;

                Guid packageGuid = GuidList.guidTfsArtifactExplorerPkg;
                IVsPackage package = null;
                
                if (shellService != null)
                {
                    // If the package isn't loaded yet, it is loaded here so its install folder can
                    // be found.
                    shellService.IsPackageLoaded(ref packageGuid, out package);
                    if (package == null)
                    {
                        shellService.LoadPackage(ref packageGuid, out package);
                    }
                }

                // Without a shell service or package, the literal "%AppData%" folder name is used
                // as is, with no environment expansion.
                string dir = package == null ? @"%AppData%" : EnvDTEHelper.GetPackageLocalFolderPath(package as Microsoft.VisualStudio.Shell.Package);

                // The file name is joined under dir, then "Branorio", then "TF Sidekicks".
                settings = new SettingsManager(new AppSettingsReader(Path.Combine(Path.Combine(Path.Combine(dir, @"Branorio"), @"TF Sidekicks"), "Resources.Branorio.TeamFoundation.Sidekicks.dll.config")));
                return settings;
            }
        }

        private static SettingsManager settings;
    }
}
