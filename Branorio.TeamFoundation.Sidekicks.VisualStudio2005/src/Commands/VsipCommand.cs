/*
 * Base for package menu commands. It wraps an OleMenuCommand and routes that command's invoke and
 * status-query events to hooks in the subclass. It also keeps its own Supported, Enabled and
 * Visible flags. StatusCommand copies the flags onto the menu command each time the shell queries
 * status, and ExecuteCommand refuses to run unless all three are true. Initialize hands the
 * subclass its context.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Microsoft.Win32;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TeamFoundation;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
    public abstract class VsipCommand
    {
        #region Fields
        private bool _supported;
        private bool _enabled;
        private bool _visible;
        protected readonly OleMenuCommand _command;
        private IVsUIShell _uiShell;
        #endregion

        #region Abstract
        protected abstract void OnCommandExecute(OleMenuCmdEventArgs args);
        public abstract void Initialize(TeamFoundationContext context);
        #endregion

        #region Events
        /// <summary>
        /// Accepts only the OleMenuCommand this instance created, matched by command set GUID and
        /// numeric ID; both handlers ignore any other sender.
        /// </summary>
        protected bool ValidateParameters(object sender, EventArgs e)
        {
            OleMenuCommand command = sender as OleMenuCommand;
            if (command == null)
            {
                return false;
            }
            
            if (_command.CommandID.Guid.CompareTo(command.CommandID.Guid) != 0)
            {
                return false;
            }

            if (_command.CommandID.ID != command.CommandID.ID)
            {
                return false;
            }
            return true;
        }

        protected void ExecuteCommand(object sender, EventArgs e)
        {
            if (!ValidateParameters(sender, e))
            {
                return;
            }
            // A command that its flags mark as unsupported, disabled or hidden is not run, even if
            // the shell invokes it.
            if (!Supported || !Enabled || (Visible == false))
            {
                return;
            }
            OnCommandExecute(e as OleMenuCmdEventArgs);
        }

        /// <summary>
        /// Hook where subclasses can change the flags before they are published; the default leaves
        /// them unchanged.
        /// </summary>
        protected virtual void OnCommandStatus(OleMenuCmdEventArgs args)
        {
        }

        protected void StatusCommand(object sender, EventArgs e)
        {
            if (!ValidateParameters(sender, e))
            {
                return;
            }
            OnCommandStatus(e as OleMenuCmdEventArgs);

            // Copied after the hook, so whatever the hook set is what the shell shows.
            _command.Supported = _supported;
            _command.Visible = _visible;
            _command.Enabled = _enabled;
        }
        #endregion

        #region Propeties
        public bool Supported
        {
            get { return _supported; }
            set { _supported = value; }
        }
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }
        public bool Visible
        {
            get
            {
                return _visible;
            }
            set
            {
                _visible = value;
            }
        }
        public OleMenuCommand Command
        {
            get { return _command; }
        }
        #endregion

        #region Methods
        protected void SetWaitCursor()
        {
            _uiShell.SetWaitCursor();
        }
        #endregion

        #region Ctor
        public VsipCommand(IVsUIShell uiShell, Guid commandSet, int commandID)
        {
            _uiShell = uiShell;

            // Everything starts off, so the command stays hidden and inert until a subclass turns
            // the flags on.
            _visible = _supported = _enabled = false;
            _command = new OleMenuCommand(new EventHandler(ExecuteCommand), new CommandID(commandSet, commandID));
            // Hooks the status handler, so the flags are reapplied on every status query.
            _command.BeforeQueryStatus += new EventHandler(StatusCommand);
            _command.Visible = _command.Supported = _command.Enabled = false;
        }
        #endregion
    }
}
