/*
 * Holds integer command identifiers as compile-time constants: commands take consecutive values
 * from 0x100 to 0x10F, and the two menu identifiers sit apart at 0x1100 and 0x1101.
 */
namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
    static class CommandIDs
    {
        /// <summary>
        /// Because these are const, their values are copied into any assembly that reads them, so
        /// changing one means rebuilding those assemblies.
        /// </summary>
        public const int cmdIDSearchSce = 0x100;

        /// <summary>
        /// Main tool window command ID.
        /// </summary>
        public const int cmdIDMainExplorerWindow = 0x101;

        public const int cmdIDShowCodeReview = 0x102;

        public const int cmdIDBuildTypeCheckout = 0x103;
        public const int cmdIDBuildTypeCheckin = 0x104;
        public const int cmdIDBuildTypeUndo = 0x105;
        public const int cmdIDBuildTypeEdit = 0x106;

        public const int cmdIDWorkspaceSidekick = 0x107;

        public const int cmdIDHistorySidekick = 0x108;

        public const int cmdIDStatusSidekick = 0x109;
        public const int cmdIDLabelsSidekick = 0x10A;
        public const int cmdIDShelvesetSidekick = 0x10B;
        public const int cmdIDPermissionsSidekick = 0x10C;

        public const int cmdIDCodeReviewSidekick = 0x10D;

        public const int cmdIDPlaceholder = 0x10E;
        public const int cmdIDRollbackHook = 0x10F;

        public const int MenuToolsTfsSidekicks = 0x1100;
        public const int MenuHistoryRollback = 0x1101;
    };
}
