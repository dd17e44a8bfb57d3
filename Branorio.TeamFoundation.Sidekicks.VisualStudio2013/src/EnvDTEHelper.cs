/*
 * Builds the per-user path where the extension keeps its data: the roaming application data
 * folder, then a TFSSidekicks folder, then the product version of the assembly that defines the
 * package's type. Only the path is built and returned; no folder is created.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using EnvDTE80;
using EnvDTE;
using System.IO;
using Microsoft.VisualStudio.Shell;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
    public class EnvDTEHelper
    {
        /// <summary>
        /// determine TFS local folder for extension packages
        /// </summary>
        /// <param name="package">current package</param>
        /// <returns>the complete path for extension package data</returns>
        public static string GetPackageLocalFolderPath(object package)
        {
            // Any exception while reading the assembly location or its version info falls back to
            // the path without a version level. That includes a null package, and a missing
            // product version that Path.Combine rejects.
            try
            {
                string fileName = package.GetType().Assembly.Location;
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(fileName);
                string productVersion = fvi.ProductVersion;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TFSSidekicks", productVersion);
            }
            catch
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TFSSidekicks");
            }
        }
    }
}
