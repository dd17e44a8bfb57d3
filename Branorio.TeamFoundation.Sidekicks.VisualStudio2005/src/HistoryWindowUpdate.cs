/*
 * Pushes the item selected in Source Control Explorer into the IDE's History tool window.
 * IsAllowed uses reflection to read the history extension's private "m_history" field and find the
 * hosting tool window. It reports true only when that window is on screen and its control can take
 * focus. Perform then asks the extension to show the item's history at the latest version.
 */
using System;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Reflection;

using EnvDTE;

using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TeamFoundation;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using tvcClient = Microsoft.TeamFoundation.VersionControl.Client;

using ua = Microsoft.VisualStudio.Shell.Interop.UIContextGuids80;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
    /// <summary>
    /// Helper class originally implemented in "Microsoft.VisualStudio.TeamFoundation.VersionControl.UI.Controls.VersionControlHistoryExt".
    /// It assumes History Window visibility and readyness to accept items.
    /// </summary>
    public class HistoryWindowUpdate
    {
        /// <summary>
        /// The IDE's history extension, used both as the reflection target and to show or clear
        /// history.
        /// </summary>
        private VersionControlHistoryExt _historyExt;

        //-------------------------------------------------------------------
        /// <summary>
        /// Ctor. Initialize the validation object.
        /// </summary>
        public HistoryWindowUpdate(VersionControlHistoryExt historyExt)
        {
            _historyExt = historyExt;
        }

        //-------------------------------------------------------------------
        /// <summary>
        /// Determines whether it is allowed to update the history window.
        /// </summary>
        public bool IsAllowed()
        {
            Type editorExtType = _historyExt.GetType();

            // This is a private field, so if it is absent the update is refused rather than an
            // error raised.
            FieldInfo infoHistory = editorExtType.GetField(
                "m_history", BindingFlags.NonPublic | BindingFlags.Instance);
            if (infoHistory == null)
            {
                return false;
            }

            IntPtr hwnd = IntPtr.Zero;
            ToolWindowPane hostHistory = infoHistory.GetValue(_historyExt) as ToolWindowPane;

            if (hostHistory == null)
            {
                return false;
            }

            int isOnScreen;
            (hostHistory.Frame as IVsWindowFrame).IsOnScreen(out isOnScreen);

            // A value of 1 means on screen; when the window is hidden, its history is cleared as a
            // side effect before refusing.
            if (isOnScreen != 1)
            {
                // history isn't visible - clear it
                _historyExt.Clear();
                return false;
            }

            if (hostHistory.Window == null)
            {
                return false;
            }

            hwnd = hostHistory.Window.Handle;
            // FromHandle returns null unless the handle belongs to a WinForms control in this
            // process, and in that case the update is refused.
            Control editorControl = Control.FromHandle(hwnd);

            if (editorControl == null)
            {
                return false;
            }

            // A control that cannot take focus, for example because it is hidden or disabled, is
            // not treated as ready to accept items.
            if (!editorControl.CanFocus)
            {
                return false;
            }
            return true;
        }

        //-------------------------------------------------------------------
        /// <summary>
        /// Instructs History Window extension to display the selected item.
        /// </summary>
        public void Perform(
            tvcClient.VersionControlServer server,
            VersionControlExplorerItem sourceControlItem)
        {
            // Folders get full recursion, so the history covers everything beneath them, while
            // files cover only themselves. The item's DeletionId goes along with its path, so a
            // deleted item is identified by both.
            _historyExt.Show(server, sourceControlItem.SourceServerPath,
                tvcClient.VersionSpec.Latest, sourceControlItem.DeletionId, 
                sourceControlItem.IsFolder ? tvcClient.RecursionType.Full : tvcClient.RecursionType.None);
        }
    }
}
