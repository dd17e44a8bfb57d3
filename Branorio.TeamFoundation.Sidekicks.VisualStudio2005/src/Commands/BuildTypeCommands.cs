/*
 * Menu commands that check a build type out for editing and check it back in, both driven by a
 * BuildTypeManager taken from the Team Foundation context. The shared base stores that manager on
 * Initialize. The status handlers enable each command from the manager's source-control status
 * flags, and the execute handlers call into the manager.
 */
using System;
using System.Windows.Forms;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings;
using Branorio.TeamFoundation.Controllers;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using Branorio.TeamFoundation.Controls;
using Microsoft.TeamFoundation.VersionControl.Client;
using EnvDTE80;
using EnvDTE;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
    public abstract class BuildTypeCommand : VsipCommand
    {
        /// <summary>
        /// Null until Initialize receives a non-null context, and reset to null when it receives
        /// null; the status and execute handlers below call it without a check, so Initialize must
        /// have been given a context first.
        /// </summary>
        protected BuildTypeManager _manager;

        public BuildTypeCommand(IVsUIShell uiShell, Guid commandSet, int commandID)
            : base(uiShell, commandSet, commandID)
        {
            // Both the wrapped menu command and this wrapper are marked supported at construction,
            // for every build type command subclass.
            _command.Supported = Supported = true;
        }

        public override void Initialize(TeamFoundationContext context)
        {
            if (context == null)
            {
                _manager = null;
                return;
            }

            _manager = context.BuildTypeManager;
        }
    }

    public class BuildTypeCheckoutCommand : BuildTypeCommand
    {
        public BuildTypeCheckoutCommand(IVsUIShell uiShell)
            : base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDBuildTypeCheckout)
        {
        }

        protected override void OnCommandStatus(OleMenuCmdEventArgs args)
        {
            // Enabled only when the CanCheckout bit is set in the status flags; other bits, such
            // as CanCheckin, play no part in this test, so a status carrying both bits enables
            // both commands.
            Enabled = (_manager.GetStatus() & BuildTypeSccStatus.CanCheckout) > 0;
        }

        protected override void OnCommandExecute(OleMenuCmdEventArgs args)
        {
            SetWaitCursor();
            // Edit is only started when Checkout reports success, so a failed checkout leaves the
            // build type unopened.
            if (_manager.Checkout())
                _manager.Edit();
        }
    }

    public class BuildTypeCheckinCommand : BuildTypeCommand
    {
        public BuildTypeCheckinCommand(IVsUIShell uiShell)
            : base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDBuildTypeCheckin)
        {
        }

        protected override void OnCommandStatus(OleMenuCmdEventArgs args)
        {
            BuildTypeSccStatus buildTypeSccStatus = _manager.GetStatus();
            Enabled = (buildTypeSccStatus & BuildTypeSccStatus.CanCheckin) > 0;
        }

        protected override void OnCommandExecute(OleMenuCmdEventArgs args)
        {
            SetWaitCursor();
            _manager.Commit(false);
        }
    }
}
