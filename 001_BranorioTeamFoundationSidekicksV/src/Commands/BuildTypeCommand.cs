using System;

using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands
{
	public abstract class BuildTypeCommand : VsipCommand
	{
		/// <summary>
		/// _manager is never assigned here; subclasses call it in status and execute handlers, so
		/// it must be set before either runs.
		/// </summary>
		protected BuildTypeManager _manager;

		public BuildTypeCommand(IVsUIShell uiShell, Guid menuGroup, int commandId)
			: base(uiShell, menuGroup, commandId)
		{
		}
	}
}
