/*
 * Integer identifiers for the extension's commands and menus, kept as compile-time constants so
 * they can appear anywhere a constant is required, such as attribute arguments or case labels.
 */
namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
    static class CommandIDs
    {
        /// <summary>
        /// Command IDs run consecutively from 0x100 (256) to 0x10F (271); a new command should take
        /// a value not already listed here.
        /// </summary>
        public const int cmdIDSearchSce = 0x100;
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

        /// <summary>
        /// Menu IDs sit in their own range starting at 0x1100, well above the command IDs.
        /// </summary>
        public const int MenuToolsTfsSidekicks = 0x1100;
        public const int MenuHistoryRollback = 0x1101;


    }
}
