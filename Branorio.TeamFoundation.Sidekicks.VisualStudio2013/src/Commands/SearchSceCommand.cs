/*
 * Menu command that opens a search dialog and, if the user confirms, moves the source control
 * explorer to the server item picked. The dialog is seeded from the first item selected in that
 * explorer. The package passes in the shared team context through Initialize before the command
 * can run, and the command recomputes its enabled state from that context on each run.
 */
using Branorio.TeamFoundation.Controllers;
using Branorio.TeamFoundation.Controls.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using System.Windows.Forms;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
  public class SearchSceCommand : VsipCommand
  {
    private VersionControlExt _versionControlExt;
    /// <summary>
    /// Set by Initialize; OnCommandExecute dereferences it right away, so Initialize must run
    /// before the command is invoked.
    /// </summary>
    private TeamFoundationContext _context;

    protected override void OnCommandExecute(OleMenuCmdEventArgs args)
    {
      // The enabled state is worked out when the command runs; without a connected explorer and
      // its workspace the dialog does not open.
      Enabled = _context.VersionControlExt != null && _context.VersionControlExt.Explorer.Connected && _context.VersionControlExt.Explorer.Workspace != null;
      if (!Enabled)
        return;

      using (FormSearchItem searchDlg = new FormSearchItem())
      {
        string searchLocation = string.Empty;
        bool isFolder = false;

        // With nothing selected, the dialog starts from an empty location treated as a non-folder;
        // with several items selected, only the first one seeds it.
        if (_context.VersionControlExt.Explorer.SelectedItems.Length > 0)
        {
          searchLocation = _context.VersionControlExt.Explorer.SelectedItems[0].SourceServerPath;
          isFolder = _context.VersionControlExt.Explorer.SelectedItems[0].IsFolder;
        }

        searchDlg.InitialServerItem = searchLocation;
        searchDlg.IsInitialFolder = isFolder;
        searchDlg.ShowDeleted = _context.VersionControlExt.Explorer.ShowDeletedItems;
        searchDlg.Initialize(new HistoryViewController(_context.TeamFoundationController));

        // The explorer navigates only when the user confirms with OK; the using block disposes the
        // dialog in every case.
        if (searchDlg.ShowDialog() == DialogResult.OK)
        {
          _context.VersionControlExt.Explorer.Navigate(searchDlg.SelectedServerItem);
        }
      }
    }

    public VersionControlExt VersionControlExt
    {
      get { return _versionControlExt; }
      set { _versionControlExt = value; }
    }

    /// <summary>
    /// cmdIDSearchSce and the ID used by ShowCodeReviewCommand (cmdIDShowCodeReview) share a
    /// command set, so each must be unique within it.
    /// </summary>
    public SearchSceCommand(IVsUIShell uiShell)
      : base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDSearchSce)
    {
      _command.Supported = Supported = true;
    }

    public override void Initialize(TeamFoundationContext context)
    {
      _context = context;
    }
  }
}
