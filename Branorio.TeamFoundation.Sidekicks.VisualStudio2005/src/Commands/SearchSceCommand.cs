/*
 * Menu command that opens a search dialog over version control and, when the user confirms,
 * navigates Source Control Explorer to the chosen server item. Initialize stores the Team
 * Foundation context. Each execution reads the explorer's connection, workspace, current selection
 * and deleted-items setting from that context to seed the dialog. The dialog is then initialized
 * with a HistoryViewController built over the context's controller.
 */
using System.Windows.Forms;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings;
using Branorio.TeamFoundation.Controls.Forms;
using Branorio.TeamFoundation.Controls;
using Branorio.TeamFoundation.Controllers;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
    public class SearchSceCommand : VsipCommand
    {
        /// <summary>
        /// Only read and written through the VersionControlExt property; OnCommandExecute takes the
        /// extension from _context instead.
        /// </summary>
        VersionControlExt _versionControlExt;
        TeamFoundationContext _context;

        /// <summary>
        /// Enabled is recomputed on each execution, and the dialog opens only when it holds. With
        /// nothing selected, the search starts from an empty path as a file.
        /// </summary>
        protected override void OnCommandExecute(OleMenuCmdEventArgs args)
        {
            // The conditions are checked left to right, so Explorer is only touched once
            // VersionControlExt is non-null, and Workspace only once the explorer is connected;
            // _context itself must already have been set by Initialize.
            Enabled = _context.VersionControlExt != null && _context.VersionControlExt.Explorer.Connected && _context.VersionControlExt.Explorer.Workspace != null;
            if (!Enabled)
                return;

            using (FormSearchItem dialog = new FormSearchItem())
            {
                string initialServerItem = string.Empty;
                bool isInitialFolder = false;
                // Only the first selected item seeds the dialog, even when several are selected.
                if (_context.VersionControlExt.Explorer.SelectedItems.Length > 0)
                {
                    initialServerItem = _context.VersionControlExt.Explorer.SelectedItems[0].SourceServerPath;
                    isInitialFolder = _context.VersionControlExt.Explorer.SelectedItems[0].IsFolder;
                }

                dialog.InitialServerItem = initialServerItem;
                dialog.IsInitialFolder = isInitialFolder;
                dialog.ShowDeleted = _context.VersionControlExt.Explorer.ShowDeletedItems;
                dialog.Initialize(new HistoryViewController(_context.TeamFoundationController));

                // Navigate runs only on OK; the using block disposes the dialog on every way out,
                // including when the dialog is cancelled.
                if (dialog.ShowDialog() == DialogResult.OK)
                    _context.VersionControlExt.Explorer.Navigate(dialog.SelectedServerItem);
            }
        }

        public VersionControlExt VersionControlExt
        {
            get
            {
                return this._versionControlExt;
            }
            set
            {
                this._versionControlExt = value;
            }
        }

        #region Construction

        public SearchSceCommand(IVsUIShell uiShell) : base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDSearchSce)
        {
            _command.Supported = Supported = true;
        }

        #endregion

        public override void Initialize(TeamFoundationContext context)
        {
            _context = context;
        }
    }
}
