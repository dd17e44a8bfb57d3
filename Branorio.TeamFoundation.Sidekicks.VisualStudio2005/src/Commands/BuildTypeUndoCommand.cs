/*
 * Menu command with the same enablement as the edit command, requiring the CheckedOutLocally flag;
 * when chosen, it shows a wait cursor and calls the manager's Commit, passing true.
 */
using System.Windows.Forms;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
    public class BuildTypeUndoCommand : BuildTypeCommand
    {
        public BuildTypeUndoCommand(IVsUIShell uiShell) : base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDBuildTypeUndo)
        {
        }

        protected override void OnCommandStatus(OleMenuCmdEventArgs args)
        {
            var status = _manager.GetStatus();
            // The status is read fresh on every status query, so enablement follows the latest
            // state the manager reports.
            Enabled = (status & BuildTypeSccStatus.CheckedOutLocally) > 0;
        }

        protected override void OnCommandExecute(OleMenuCmdEventArgs args)
        {
            SetWaitCursor();
            _manager.Commit(true);
        }
    }
}
