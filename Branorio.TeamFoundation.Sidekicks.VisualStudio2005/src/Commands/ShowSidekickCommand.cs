/*
 * Menu command that opens one sidekick control, with one command registered per instance id.
 * Initialize must supply the context before the command is executed, because execution passes the
 * instance id, control and menu text to that context.
 */
using System.Windows.Forms;
using Branorio.TeamFoundation.Controls;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
    public class ShowSidekickCommand : VsipCommand
	{
		private int _instanceId;
		private BaseSidekickControl _control;
		private TeamFoundationContext _context;
		public ShowSidekickCommand(IVsUIShell uiShell, int instanceId, BaseSidekickControl control, string text) 
			: base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDPlaceholder + instanceId)
		{
			// Supported is set on both the menu command and this wrapper, and the menu text stored
			// here is reused later as the sidekick title.
			_command.Supported = Supported = true;
			_command.Text = text;
			_instanceId = instanceId;
			_control = control;
		}

		protected override void OnCommandExecute(OleMenuCmdEventArgs args)
		{
			this.SetWaitCursor();
            // If Initialize was never called, _context is null and this call throws.
            _context.ShowSidekick(_instanceId, _control, _command.Text);
		}

        public override void Initialize(TeamFoundationContext context)
        {
            _context = context;
        }
	}
}
