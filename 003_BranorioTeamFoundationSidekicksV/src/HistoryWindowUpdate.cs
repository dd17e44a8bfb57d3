using System;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using Microsoft.TeamFoundation.VersionControl.Client;
using System.Reflection;
using Microsoft.VisualStudio.Shell.Interop;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
	/// <summary>
	/// Points the history tool window at a chosen item by setting non-public members through
	/// reflection.
	/// </summary>
	public class HistoryWindowUpdate
	{
		VersionControlHistoryExt _historyExt;

		public HistoryWindowUpdate(VersionControlHistoryExt historyExt)
		{
			_historyExt = historyExt;
		}

		/// <summary>
		/// True only when there is an active history window whose frame reports that it is on
		/// screen.
		/// </summary>
		public bool IsAllowed()
		{
			if (_historyExt.ActiveWindow == null)
				return false;

			Type t = _historyExt.ActiveWindow.GetType();
			PropertyInfo propInfo2 = t.GetProperty("ToolWindowHistory", BindingFlags.Instance | BindingFlags.NonPublic);
			IVsWindowFrame vsFrame = _historyExt.ActiveWindow.VsWindowFrame;

			if (vsFrame == null)
				return false;

			int visible;
			// IsOnScreen writes a nonzero value when the frame is visible.
			vsFrame.IsOnScreen(out visible);

			return visible > 0;
		}

		/// <summary>
		/// Sets path, latest version, item type and deletion ID on the window's internal History
		/// object, then refreshes so the window picks up the new item.
		/// </summary>
		public void Perform(VersionControlServer server, VersionControlExplorerItem sourceControlItem)
		{
			Type t = _historyExt.ActiveWindow.GetType();
			PropertyInfo propInfo2 = t.GetProperty("History", BindingFlags.Instance | BindingFlags.NonPublic);

			object History = propInfo2.GetValue(_historyExt.ActiveWindow, null);

			propInfo2 = (History.GetType()).GetProperty("ItemPath", BindingFlags.Instance | BindingFlags.Public);
			propInfo2.SetValue(History, sourceControlItem.SourceServerPath, null);

			propInfo2 = (History.GetType()).GetProperty("ItemVersion", BindingFlags.Instance | BindingFlags.Public);
			propInfo2.SetValue(History, VersionSpec.Latest, null);

			propInfo2 = (History.GetType()).GetProperty("ItemType", BindingFlags.Instance | BindingFlags.Public);
			// Folders and files are queried differently, so the type has to match the item.
			propInfo2.SetValue(History, (sourceControlItem.IsFolder ? ItemType.Folder : ItemType.File), null);

			propInfo2 = (History.GetType()).GetProperty("ItemDeletionId", BindingFlags.Instance | BindingFlags.Public);
			propInfo2.SetValue(History, sourceControlItem.DeletionId, null);

			_historyExt.ActiveWindow.Refresh();
		}
	}
}
