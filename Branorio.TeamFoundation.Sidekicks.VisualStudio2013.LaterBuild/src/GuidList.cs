/*
 * Keeps the package's GUIDs in two forms: readonly Guid values for use in code, and const strings
 * for attribute arguments, which must be compile-time constants that a Guid cannot be.
 */
using System;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
    /// <summary>
    /// Helpers class holds constants for GUIDs used around the package.
    /// </summary>
    static class GuidList
    {
        public static readonly Guid guidSourceControlExplorer = new Guid("99B8FA2F-AB90-4F57-9C32-949F146F1914");
        public static readonly Guid guidTfsArtifactExplorerPkg = new Guid("dfd5151b-6a8e-43ad-9aaa-4a5eeb6a1a15");
        public static readonly Guid guidTfsVersionControlPkg = new Guid("4CA58AB2-18FA-4F8D-95D4-32DDF27D184C");
        public static readonly Guid guidTfsArtifactExplorerCmdSet = new Guid("835ffc24-5e3f-498c-b6eb-19fbdab717a1");
        public static readonly Guid guidToolWindowPersistance = new Guid("4df021e7-39c8-4920-8949-e0f47cfe8ce3");

        /// <summary>
        /// Each string must match the Guid field of the same name above; Guid parsing ignores
        /// letter case, so mixed-case pairs still agree.
        /// </summary>
        public const string guidTfsArtifactExplorerPkgString = "dfd5151b-6a8e-43ad-9aaa-4a5eeb6a1a15";
        public const string guidTfsArtifactExplorerCmdSetString = "835ffc24-5e3f-498c-b6eb-19fbdab717a1";

        public const string guidToolWindowPersistanceString = "4df021e7-39c8-4920-8949-e0f47cfe8ce3";

        public const string guidSourceControlExplorerString = "99B8FA2F-AB90-4F57-9C32-949F146F1914";
        public const string guidTfsVersionControlPkgString = "4CA58AB2-18FA-4F8D-95D4-32DDF27D184C";
        /// <summary>
        /// Has no Guid twin; OptionsPageGeneral uses it in its Guid attribute.
        /// </summary>
        public const string guidOptionsPageGeneral = "E6717D0B-111E-4a5b-9834-076CA319ED59";
    };
}
