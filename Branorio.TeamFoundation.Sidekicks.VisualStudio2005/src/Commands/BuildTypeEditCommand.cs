/*
 * Menu command that is enabled only while the build type's status carries the CheckedOutLocally
 * flag; when chosen, it shows a wait cursor and calls the manager's Edit.
 */
using System.Windows.Forms;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
    public class BuildTypeEditCommand : BuildTypeCommand
    {
        public BuildTypeEditCommand(IVsUIShell uiShell) : base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDBuildTypeEdit)
        {
        }

        protected override void OnCommandStatus(OleMenuCmdEventArgs args)
        {
            // The bit mask ignores any other flags that are set, so Undefined (0) or CheckedIn
            // alone leaves the command disabled.
            Enabled = (_manager.GetStatus() & BuildTypeSccStatus.CheckedOutLocally) > 0;
        }

        protected override void OnCommandExecute(OleMenuCmdEventArgs args)
        {
            SetWaitCursor();
            _manager.Edit();
        }
    }
}
