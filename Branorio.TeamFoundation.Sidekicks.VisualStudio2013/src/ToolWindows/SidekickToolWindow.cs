/*
 * A concrete tool window whose fixed GUID identifies it to Visual Studio; all of its behavior
 * comes from BaseSidekickToolWindow.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.ToolWindows
{
	[Guid("AC382AF1-1274-4bdf-8A91-5DCB1B48C9BE")]
	public class SidekickToolWindow : BaseSidekickToolWindow
	{
		public SidekickToolWindow()
			: base()
		{

		}
	}
}
