/*
 * Holds GUIDs in two forms. String constants serve attributes, which accept only compile-time
 * constants. Guid fields are parsed from those strings once, when the class is initialized.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
    static class GuidList
    {
        public const string guidSourceControlExplorerString = "99B8FA2F-AB90-4F57-9C32-949F146F1914";
        public const string guidTfsArtifactExplorerPkgString = "dfd5151b-6a8e-43ad-9aaa-4a5eeb6a1a15";
        public const string guidTfsVersionControlPkgString = "4CA58AB2-18FA-4F8D-95D4-32DDF27D184C";
        public const string guidTfsArtifactExplorerCmdSetString = "835ffc24-5e3f-498c-b6eb-19fbdab717a1";
        public const string guidToolWindowPersistanceString = "4df021e7-39c8-4920-8949-e0f47cfe8ce3";

        /// <summary>
        /// Each field is parsed from the string constant with the matching name. A malformed string
        /// would make the first read of any of these readonly fields throw a
        /// TypeInitializationException.
        /// </summary>
        public static readonly Guid guidSourceControlExplorer = new Guid(guidSourceControlExplorerString);
        public static readonly Guid guidTfsArtifactExplorerPkg = new Guid(guidTfsArtifactExplorerPkgString);
        public static readonly Guid guidTfsVersionControlPkg = new Guid(guidTfsVersionControlPkgString);
        public static readonly Guid guidTfsArtifactExplorerCmdSet = new Guid(guidTfsArtifactExplorerCmdSetString);
        public static readonly Guid guidToolWindowPersistance = new Guid(guidToolWindowPersistanceString);
        /// <summary>
        /// Kept only as a string because its sole use is the Guid attribute on OptionsPageGeneral,
        /// which needs a constant.
        /// </summary>
        public const string guidOptionsPageGeneral = "E6717D0B-111E-4a5b-9834-076CA319ED59";
    }
}
