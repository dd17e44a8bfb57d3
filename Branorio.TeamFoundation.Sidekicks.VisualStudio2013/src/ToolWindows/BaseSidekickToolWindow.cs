/*
 * Hosts one sidekick control inside a panel that Visual Studio shows as the tool window's content.
 * AddControl docks the control to fill the panel. Initialize hides the panel when there is no
 * controller, and otherwise initializes the control once, using its Tag as a marker. AddControl
 * must come before Initialize or LoadUsers, since both use the control.
 */
using Branorio.TeamFoundation.Controllers;
using Branorio.TeamFoundation.Controls;
using Microsoft.VisualStudio.Shell;
using System.Windows.Forms;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.ToolWindows
{
	public class BaseSidekickToolWindow : ToolWindowPane
	{
		Panel panel;
		protected BaseSidekickControl control;

		public bool ControlAdded
		{
			get
			{
				return control != null;
			}
		}

		public BaseSidekickToolWindow()
			: base(null)
		{
			panel = new Panel();
		}

		public void AddControl(BaseSidekickControl control)
		{
			this.control = control;
			panel.Controls.Add(control);
			this.control.Dock = DockStyle.Fill;
		}

		public void Initialize(TfsController controller)
		{
			if (controller == null)
			{
				panel.Visible = false;
				return;
			}

			panel.Visible = true;
			// Tag marks a completed initialization, so later calls with another controller only
			// show the panel and do not initialize the control again.
			if (control.Tag == null)
			{
				control.Initialize(controller);
				control.Tag = true;
			}
		}

		public void LoadUsers(TfsController controller)
		{
			control.LoadUsers(controller);
		}

		/// <summary>
		/// Returning the panel makes it the pane's visible content.
		/// </summary>
		public override IWin32Window Window
		{
			get
			{
				return panel;
			}
		}
	}
}
