/*
 * Menu command that shows the code review sidekick by asking the stored Team Foundation context to
 * display it. Initialize keeps whatever context it is given, null included, and execution sets a
 * wait cursor before calling ShowCodeReviewSidekick on that context.
 */
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.ToolWindows;
using Microsoft.TeamFoundation.Client;
using Branorio.TeamFoundation.Controls;
using System.ComponentModel.Design;
using Branorio.TeamFoundation.Controls.Forms;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using Branorio.TeamFoundation.Controllers;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
    public class ShowCodeReviewSidekickCommand : VsipCommand
    {
        TeamFoundationContext _context;

        #region Construction

        public ShowCodeReviewSidekickCommand(IVsUIShell uiShell) : base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDCodeReviewSidekick)
        {
            _command.Supported = Supported = true;
        }

        #endregion

        protected override void OnCommandExecute(OleMenuCmdEventArgs args)
        {
            SetWaitCursor();
            // _context comes only from Initialize, so execution relies on Initialize having been
            // called with a non-null context.
            _context.ShowCodeReviewSidekick();
        }

        public override void Initialize(TeamFoundationContext context)
        {
            _context = context;
        }
    }
}
