/*
 * Menu command that shows the Code Review Sidekick through the shared context.
 */
using System.ComponentModel.Design;
using System.Windows.Forms;

using Microsoft.Win32;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TeamFoundation;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
    /// <summary>
    /// Represents command for displaying Code Review Sidekick UI.
    /// </summary>
    public class ShowCodeReviewCommand : VsipCommand
    {
        #region Fields
        TeamFoundationContext _context;
        #endregion

        #region Ctor
        /// <summary>
        /// ctor
        /// </summary>
        public ShowCodeReviewCommand(IVsUIShell uiShell)
            : base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDShowCodeReview)
        {
            // Only Supported is set here, so the base ExecuteCommand keeps ignoring invocations
            // until Enabled and Visible are also made true.
            _command.Supported = Supported = true;
        }
        #endregion

        #region VsipCommand members
        protected override void OnCommandExecute(OleMenuCmdEventArgs args)
        {
            SetWaitCursor();
            // Initialize must have run first, because _context is assigned only there.
            _context.ShowCodeReview();
        }

        public override void Initialize(TeamFoundationContext context)
        {
            _context = context;
        }
        #endregion
    }
}
