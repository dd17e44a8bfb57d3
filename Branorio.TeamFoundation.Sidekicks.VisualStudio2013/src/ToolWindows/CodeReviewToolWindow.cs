using System.Runtime.InteropServices;
using Branorio.TeamFoundation.Controls;
using Branorio.TeamFoundation.Configuration;
using Branorio.TeamFoundation.Sidekicks.VisualStudio;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.ToolWindows
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    /// </summary>
    /// <remarks>
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    /// <para>
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
    /// implementation of the IVsWindowPane interface.
    /// </para>
    /// </remarks>
    [Guid("68390d5b-df48-4a17-ad76-7bd448b830a1")]
    public class CodeReviewToolWindow : BaseSidekickToolWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CodeReviewToolWindow"/> class.
        /// </summary>
        public CodeReviewToolWindow() :
            base()
        {
            // The caption is set before the control is added, in the constructor, so the window
            // appears titled as soon as it is shown.
            base.Caption = "Code Review Sidekick";

            base.AddControl(new CodeReviewControl());
        }

        /// <summary>
        /// Returns the result of SelectChangesetsForReview; throws if the hosted control is not a
        /// CodeReviewControl, since the cast then yields null.
        /// </summary>
        public bool ShowSelectionDialog(string filterPath)
        {
            return (control as CodeReviewControl).SelectChangesetsForReview(filterPath);
        }

        /// <summary>
        /// Passes the flag to the hosted control; the same null-cast rule as above applies.
        /// </summary>
        public void EnableCodeReview(bool enable)
        {
            (control as CodeReviewControl).EnableCodeReview(enable);
        }
    }
}
