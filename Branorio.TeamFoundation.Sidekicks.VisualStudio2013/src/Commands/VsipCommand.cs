/*
 * Wraps Visual Studio menu commands so that each one keeps its own supported, enabled and visible
 * flags and applies them whenever the shell asks for status. The constructor builds an
 * OleMenuCommand that calls ExecuteCommand when invoked and StatusCommand before each status
 * query. Both handlers first check that the event belongs to this command's set and ID.
 * StatusCommand lets a subclass adjust the flags in OnCommandStatus and then copies them onto the
 * menu command, while ExecuteCommand runs OnCommandExecute only when all three flags are true.
 * Subclasses read the manager or context that Initialize stores, so Initialize has to run before
 * status queries or execution.
 */
using System;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;
using Branorio.TeamFoundation.Controllers;
using Branorio.TeamFoundation.Configuration;
using Branorio.TeamFoundation.Controls;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
	public abstract class VsipCommand
	{
		/// <summary>
		/// Cached flags that StatusCommand copies onto _command on every status query;
		/// ExecuteCommand also requires all three to be true.
		/// </summary>
		private bool _supported;
		private bool _enabled;
		private bool _visible;

		protected readonly OleMenuCommand _command;
		private IVsUIShell _uiShell;

		protected abstract void OnCommandExecute(OleMenuCmdEventArgs args);
		public abstract void Initialize(TeamFoundationContext context);

		/// <summary>
		/// Returns true only when sender is an OleMenuCommand with the same command-set GUID and
		/// the same numeric ID as this instance's command; e is never inspected.
		/// </summary>
		protected bool ValidateParameters(object sender, EventArgs e)
		{
			OleMenuCommand command = sender as OleMenuCommand;

			if (command == null)
				return false;

			// Prevent unrelated command interception
			if (_command.CommandID.Guid.CompareTo(command.CommandID.Guid) != 0)
				return false;

			if (_command.CommandID.ID != command.CommandID.ID)
				return false;

			// All done
			return true;
		}
		protected void ExecuteCommand(object sender, EventArgs e)
		{
			if (ValidateParameters(sender, e) == false)
				return;

			// Even when the shell invokes the command, nothing runs unless the cached flags allow
			// it, and those flags start out false in the constructor.
			if (!Supported || !Enabled || !Visible)
				return;

			OnCommandExecute(e as OleMenuCmdEventArgs);
		}
		protected virtual void OnCommandStatus(OleMenuCmdEventArgs args)
		{
		}
		protected void StatusCommand(object sender, EventArgs e)
		{
			if (ValidateParameters(sender, e) == false)
				return;

			// The subclass hook runs before the copy below, so any change it makes to Enabled,
			// Visible or Supported takes effect in this same query.
			OnCommandStatus(e as OleMenuCmdEventArgs);

			_command.Supported = _supported;
			_command.Visible = _visible;
			_command.Enabled = _enabled;
		}
		public bool Supported
		{
			get { return _supported; }
			set { _supported = value; }
		}
		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}
		public bool Visible
		{
			get { return _visible; }
			set { _visible = value; }
		}
		public OleMenuCommand Command
		{
			get { return _command; }
		}

		protected void SetWaitCursor()
		{
			_uiShell.SetWaitCursor();
		}

		public VsipCommand(IVsUIShell uiShell, Guid commandSet, int commandID)
		{
			_uiShell = uiShell;
			// Both the cached flags and the menu command's flags start false, so the command is
			// hidden and disabled until a subclass or status handler turns them on.
			_visible = _supported = _enabled = false;

			_command = new OleMenuCommand(new EventHandler(ExecuteCommand), new System.ComponentModel.Design.CommandID(commandSet, commandID));
			_command.BeforeQueryStatus += new EventHandler(StatusCommand);
			_command.Visible = _command.Supported = _command.Enabled = false;
		}
	}

	public abstract class BuildTypeCommand : VsipCommand
	{
		protected BuildTypeManager _manager;

		public BuildTypeCommand(IVsUIShell uiShell, Guid commandSet, int commandID)
			: base(uiShell, commandSet, commandID)
		{
			// Supported is set on the menu command and on the cached flag, because StatusCommand
			// would otherwise overwrite the menu value with the cached false.
			_command.Supported = Supported = true;
		}

		public override void Initialize(TeamFoundationContext context)
		{
			// A null context clears the manager instead of keeping one from an earlier context.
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
			// Enabled only while the status includes the Checkout bit; any other combination
			// without that bit disables the command.
			this.Enabled = (_manager.GetStatus() & BuildTypeSccStatus.Checkout) > 0;
		}
		protected override void OnCommandExecute(OleMenuCmdEventArgs args)
		{
			SetWaitCursor();

			// The edit step runs only when the checkout reports success.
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
			BuildTypeSccStatus status = _manager.GetStatus();

			this.Enabled = (status & BuildTypeSccStatus.Pending) > 0;
		}
		protected override void OnCommandExecute(OleMenuCmdEventArgs args)
		{
			SetWaitCursor();

			// Check-in and undo are both enabled by the Pending bit; they differ only in the
			// argument passed to Commit, false here.
			_manager.Commit(false);
		}
	}

	public class BuildTypeUndoCommand : BuildTypeCommand
	{
		public BuildTypeUndoCommand(IVsUIShell uiShell)
			: base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDBuildTypeUndo)
		{
		}

		protected override void OnCommandStatus(OleMenuCmdEventArgs args)
		{
			BuildTypeSccStatus status = _manager.GetStatus();

			this.Enabled = (status & BuildTypeSccStatus.Pending) > 0;
		}
		protected override void OnCommandExecute(OleMenuCmdEventArgs args)
		{
			SetWaitCursor();

			// Same call as check-in but with true.
			_manager.Commit(true);
		}
	}

	public class BuildTypeEditCommand : BuildTypeCommand
	{
		public BuildTypeEditCommand(IVsUIShell uiShell)
			: base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDBuildTypeEdit)
		{
		}

		protected override void OnCommandStatus(OleMenuCmdEventArgs args)
		{
			// Editing is offered only while changes are pending; the checkout command handles the
			// case where the Checkout bit is set.
			this.Enabled = (_manager.GetStatus() & BuildTypeSccStatus.Pending) > 0;
		}
		protected override void OnCommandExecute(OleMenuCmdEventArgs args)
		{
			SetWaitCursor();

			_manager.Edit();
		}
	}

	public class ShowCodeReviewSidekickCommand : VsipCommand
	{
		TeamFoundationContext _context;

		public ShowCodeReviewSidekickCommand(IVsUIShell uiShell)
			: base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDCodeReviewSidekick)
		{
			_command.Supported = Supported = true;
		}

		protected override void OnCommandExecute(OleMenuCmdEventArgs args)
		{
			SetWaitCursor();

			_context.ShowCodeReviewSidekick();
		}

		public override void Initialize(TeamFoundationContext context)
		{
			_context = context;
		}
	}

	public class ShowSidekickCommand : VsipCommand
	{
		int _instanceId;
		BaseSidekickControl _control;
		TeamFoundationContext _context;

		/// <summary>
		/// The command ID is the placeholder ID offset by instanceId, so instance 3 gets
		/// cmdIDPlaceholder + 3. Each sidekick therefore has a distinct ID, and ValidateParameters
		/// passes events only to the matching instance.
		/// </summary>
		public ShowSidekickCommand(IVsUIShell uiShell, int instanceId, BaseSidekickControl control, string text)
			: base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDPlaceholder + instanceId)
		{
			_command.Supported = Supported = true;
			_command.Text = text;
			_instanceId = instanceId;
			_control = control;
		}

		protected override void OnCommandExecute(OleMenuCmdEventArgs args)
		{
			SetWaitCursor();

			// Passes the menu text set in the constructor along with the instance ID and control.
			_context.ShowSidekick(_instanceId, _control, _command.Text);
		}

		public override void Initialize(TeamFoundationContext context)
		{
			_context = context;
		}
	}
}
