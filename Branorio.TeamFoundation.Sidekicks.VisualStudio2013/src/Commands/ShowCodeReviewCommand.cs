/*
 * Menu command in the same command set as the search command; when run, it shows a wait cursor and
 * asks the team context set by Initialize to show code review, without checking enabled state
 * itself.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
  public class ShowCodeReviewCommand : VsipCommand
  {
    private TeamFoundationContext _context;

    public ShowCodeReviewCommand(IVsUIShell uiShell)
      : base(uiShell, GuidList.guidTfsArtifactExplorerCmdSet, CommandIDs.cmdIDShowCodeReview)
    {
      _command.Supported = Supported = true;
    }

    protected override void OnCommandExecute(OleMenuCmdEventArgs args)
    {
      SetWaitCursor();
      _context.ShowCodeReview();
    }

    public override void Initialize(TeamFoundationContext context)
    {
      _context = context;
    }
  }
}
