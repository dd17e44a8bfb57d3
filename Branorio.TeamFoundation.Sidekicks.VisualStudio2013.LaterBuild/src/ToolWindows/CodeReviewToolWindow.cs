using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Branorio.TeamFoundation.Controls;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.ToolWindows
{

    /// <summary>
    /// A tool window that hosts the code review control
    /// </summary>
    // The GUID of the tool window. This identifies the tool window type.
    [Guid("68390d5b-df48-4a17-ad76-7bd448b830a1")]
    public class CodeReviewToolWindow : BaseSidekickToolWindow
    {

        /// <summary>
        /// The window is built with its hosted control already in place, so the cast in the methods
        /// below relies on AddControl having received a CodeReviewControl.
        /// </summary>
        public CodeReviewToolWindow()
        {
            Caption = "Code Review Sidekick";

            // This is the user control hosted by the tool window;
            AddControl(new CodeReviewControl());
        }

        public bool ShowSelectionDialog(string filterPath)
        {
            // The cast uses "as", so a control of another type yields null and the call throws a
            // NullReferenceException rather than an InvalidCastException.
            return (control as CodeReviewControl).SelectChangesetsForReview(filterPath);
        }

        /// <summary>
        /// Forwards the enable state to the hosted control, which decides what enabling means for
        /// its own parts.
        /// </summary>
        public void EnableCodeReview(bool enable)
        {
            (control as CodeReviewControl).EnableCodeReview(enable);
        }
    }
}
