using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Branorio.TeamFoundation.Controls;
using Branorio.TeamFoundation.Controllers;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings;
using EnvDTE80;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.ToolWindows
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its
    /// implementation of the IVsWindowPane interface.
    /// </summary>
    public class BaseSidekickToolWindow : ToolWindowPane
    {
        /// <summary>
        /// The shell hosts this panel. The sidekick control fills it, and the panel is hidden while
        /// there is no controller.
        /// </summary>
        private Panel panel;
        protected BaseSidekickControl control;

        public bool ControlAdded
        {
            get { return control != null; }
        }

        /// <summary>
        /// Standard constructor for the tool window.
        /// </summary>
        public BaseSidekickToolWindow() : 
            base(null)
        {
            this.panel = new Panel();
        }

        /// <summary>
        /// Only one control is expected; calling this again replaces the field, but the earlier
        /// control stays in the panel.
        /// </summary>
        public void AddControl(BaseSidekickControl control)
        {
            this.control = control;
            this.panel.Controls.Add(control);
            this.control.Dock = DockStyle.Fill;
        }

        /// <summary>
        /// A null controller hides the panel. Tag marks a control that is already initialized, so
        /// repeated calls with a controller run control.Initialize only once.
        /// </summary>
        public void Initialize(TfsController controller)
        {
            if (controller == null)
            {
                panel.Visible = false;
                return;
            }

            panel.Visible = true;
            if (control.Tag == null)
            {
                control.Initialize(controller);
                control.Tag = true;
            }
        }

        /// <summary>
        /// Requires AddControl to have been called first.
        /// </summary>
        public void LoadUsers(TfsController controller)
        {
            control.LoadUsers(controller);
        }

        /// <summary>
        /// This property returns the handle to the user control that should
        /// be hosted in the Tool Window.
        /// </summary>
        override public IWin32Window Window
        {
            get
            {
                return this.panel;
            }
        }
    }

    /// <summary>
    /// The Guid identifies this pane type to the shell and must match the ProvideToolWindow
    /// registration on the package.
    /// </summary>
    [System.Runtime.InteropServices.Guid("AC382AF1-1274-4bdf-8A91-5DCB1B48C9BE")]
    public class SidekickToolWindow : BaseSidekickToolWindow
    {
        public SidekickToolWindow() : base()
        {
        }
    }

    [System.Runtime.InteropServices.Guid("68390d5b-df48-4a17-ad76-7bd448b830a1")]
    public class CodeReviewToolWindow : BaseSidekickToolWindow
    {
        public CodeReviewToolWindow() : base()
        {
            this.Caption = "Code Review Sidekick";
            AddControl(new CodeReviewControl());
        }

        /// <summary>
        /// Requires the hosted control to be a CodeReviewControl, as added in the constructor.
        /// </summary>
        public bool ShowSelectionDialog(string filterPath)
        {
            return (control as CodeReviewControl).SelectChangesetsForReview(filterPath);
        }

        public void EnableCodeReview(bool enable)
        {
            (control as CodeReviewControl).EnableCodeReview(enable);
        }
    }
}
