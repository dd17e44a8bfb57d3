/*
 * Command IDs used by this extension's menu commands; each ID is paired with
 * GuidList.guidTfsArtifactExplorerCmdSet to identify a command.
 */
namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
    internal static class CommandIDs
    {
        public const int cmdIDSearchSce = 0x0100;
        public const int cmdIDMainExplorerWindow = 0x0101;
        public const int cmdIDShowCodeReview = 0x0102;

        public const int cmdIDBuildTypeCheckout = 0x0103;
        public const int cmdIDBuildTypeCheckin = 0x0104;
        public const int cmdIDBuildTypeUndo = 0x0105;
        public const int cmdIDBuildTypeEdit = 0x0106;

        public const int cmdIDWorkspaceSidekick = 0x107;
        public const int cmdIDHistorySidekick = 0x108;
        public const int cmdIDStatusSidekick = 0x109;
        public const int cmdIDLabelsSidekick = 0x10A;
        public const int cmdIDShelvesetSidekick = 0x10B;
        public const int cmdIDPermissionsSidekick = 0x10C;
        public const int cmdIDCodeReviewSidekick = 0x10D;

        /// <summary>
        /// This is a base ID rather than a single command. ShowSidekickCommand adds its instance id
        /// to it, so instance 0 gets 0x10E and instance 2 gets 0x110.
        /// </summary>
        public const int cmdIDPlaceholder = 0x10E;

        public const int MenuToolsTfsSidekicks = 0x1100;
    }
}
