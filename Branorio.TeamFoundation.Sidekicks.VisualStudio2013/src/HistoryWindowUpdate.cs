/*
 * Points the active version-control history window at a chosen item and refreshes it. IsAllowed
 * reports whether there is an active window whose frame is currently on screen. Perform uses
 * reflection to read the window's non-public History object, sets its public item path, version,
 * type and deletion ID, and then refreshes the window. Perform dereferences the active window
 * directly, so it expects the state that IsAllowed confirms.
 */
using System;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using Microsoft.TeamFoundation.VersionControl.Client;
using System.Reflection;
using Microsoft.VisualStudio.Shell.Interop;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
	public class HistoryWindowUpdate
	{
		VersionControlHistoryExt _historyExt;

		public HistoryWindowUpdate(VersionControlHistoryExt historyExt)
		{
			_historyExt = historyExt;
		}

		public bool IsAllowed()
		{
			if (_historyExt.ActiveWindow == null)
				return false;

			IVsWindowFrame vsFrame = _historyExt.ActiveWindow.VsWindowFrame;

			if (vsFrame == null)
				return false;

			int visible;
			// A nonzero value means the frame is on screen; the HRESULT is ignored, so visible
			// keeps whatever value the call left.
			vsFrame.IsOnScreen(out visible);

			return visible > 0;
		}

		public void Perform(VersionControlServer server, VersionControlExplorerItem sourceControlItem)
		{
			Type windowType = _historyExt.ActiveWindow.GetType();
			PropertyInfo property = windowType.GetProperty("History", BindingFlags.Instance | BindingFlags.NonPublic);

			object history = property.GetValue(_historyExt.ActiveWindow, null);

			property = history.GetType().GetProperty("ItemPath", BindingFlags.Instance | BindingFlags.Public);
			property.SetValue(history, sourceControlItem.SourceServerPath, null);

			property = history.GetType().GetProperty("ItemVersion", BindingFlags.Instance | BindingFlags.Public);
			// Uses the latest version, so the history is listed from the item's newest change.
			property.SetValue(history, VersionSpec.Latest, null);

			property = history.GetType().GetProperty("ItemType", BindingFlags.Instance | BindingFlags.Public);
			// The item type follows the explorer item's IsFolder flag.
			property.SetValue(history, sourceControlItem.IsFolder ? ItemType.Folder : ItemType.File, null);

			property = history.GetType().GetProperty("ItemDeletionId", BindingFlags.Instance | BindingFlags.Public);
			property.SetValue(history, sourceControlItem.DeletionId, null);

			_historyExt.ActiveWindow.Refresh();
		}
	}
}
