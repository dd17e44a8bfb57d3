/*
 * Binds the package to the IDE's Team Explorer and Source Control Explorer objects and keeps the
 * current server connection in step with the active project context. The constructor only
 * subscribes to events, and Initialize processes the context that is already active. On each
 * context change, the connection objects are either cleared (disconnect) or rebuilt when the
 * server differs. A rebuild is followed by clearing the build-type cache, notifying listeners,
 * enabling the code review window and fetching users in the background or synchronously, after
 * which the users are handed to the open sidekick windows. The class also supplies the selected
 * project and node to BuildTypeManager and opens the tool windows with the current controller.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Branorio.TeamFoundation.Configuration;
using Branorio.TeamFoundation.Controllers;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings;
using Microsoft.VisualStudio;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.ToolWindows;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;
using System.Diagnostics;
using EnvDTE80;
using Microsoft.TeamFoundation.Client;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TeamFoundation;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using EnvDTE;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using System;
using Task = System.Threading.Tasks.Task;
using Branorio.TeamFoundation.Controls;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
    public class TeamFoundationContext
    {
        /// <summary>
        /// Runs RetrieveUsers off the calling thread when the mode is Background, and its
        /// completion then calls LoadUsers to hand the result to the windows. A disconnect only
        /// requests cancellation.
        /// </summary>
        private BackgroundWorker _backgroundWorker;
        /// <summary>
        /// Instance ids of sidekick windows that have had a control added. LoadUsers walks this
        /// list to refresh each such window.
        /// </summary>
        private readonly List<int> _sidekickInstances = new List<int>();
        private readonly TeamFoundationServerExt _teamServerExt;
        private readonly VersionControlExt _versionControlExt;
        private readonly DTE2 _dte2;
        private readonly Package _package;
        /// <summary>
        /// These three are null while disconnected and are replaced together on each new
        /// connection. Callers such as BuildTypeManager read them through the properties at call
        /// time.
        /// </summary>
        private VersionControlServer _versionControlServer;
        private ServerWrapper _teamServerWrapper;
        private TfsController _teamController;
        private BuildTypeManager _buildTypeManager;
        public BuildTypeManager BuildTypeManager { get { return _buildTypeManager; } }
        public TfsController TeamFoundationController { get { return _teamController; } }
        public VersionControlExt VersionControlExt { get { return _versionControlExt; } }
        public VersionControlServer VersionControlServer { get { return _versionControlServer; } }

        public TeamFoundationContext(Package package, DTE2 dte2)
        {
            _package = package;
            _dte2 = dte2;
            // The extension objects are looked up by their automation names and are null when the
            // IDE does not supply them. In that case only an error trace records it.
            _teamServerExt = _dte2.GetObject("Microsoft.VisualStudio.TeamFoundation.TeamFoundationServerExt") as TeamFoundationServerExt;
            _versionControlExt =
                _dte2.GetObject("Microsoft.VisualStudio.TeamFoundation.VersionControl.VersionControlExt") as VersionControlExt;

            if (_teamServerExt == null)
                Trace.TraceError("No team server ext");

            if (_versionControlExt == null)
                Trace.TraceError("No version control ext");

            // Source Control Explorer selection changes are relayed through
            // VersionControlSelectionChanged. Project context changes drive connecting and
            // disconnecting.
            _versionControlExt.Explorer.SelectionChanged += OnVersionControlSelectionChange;
            _teamServerExt.ProjectContextChanged += this.ProjectContextChanged;

            // Created once and kept across connections; only its cache is reset on reconnect.
            _buildTypeManager = new BuildTypeManager(this);

            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += backgroundWorker_DoWork;
            _backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
           // BackgroundWorker raises this event through the synchronization context that was
           // current when RunWorkerAsync was called.
           LoadUsers();
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            RetrieveUsers();
        }

        /// <summary>
        /// Fills the controller's user list. Failures are shown in a message box and traced, not
        /// rethrown, so the worker still completes and LoadUsers runs with whatever list exists.
        /// </summary>
        public void RetrieveUsers()
        {
            try
            {
                Trace.TraceInformation("Retrieving users");
                _teamController.Users.RetrieveUsers();
                Trace.TraceInformation("Users list loaded");
            }
            catch (Exception ex)
            {
                var errorString = "Failed to retrieve users." + ex.Message + ex.StackTrace;
                MessageBox.Show(errorString, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Trace.TraceError(errorString);
            }
        }

        /// <summary>
        /// Treats the currently active context as a fresh change, so a server that is already
        /// connected when the package loads is picked up.
        /// </summary>
        public void Initialize()
        {
            ProjectContextChanged(this._teamServerExt, System.EventArgs.Empty);
        }

        private void ProjectContextChanged(object sender, System.EventArgs e)
        {
            // A null domain name is taken to mean no server. All connection objects are dropped
            // before Disconnected fires, so its handlers see the null state.
            if (_teamServerExt.ActiveProjectContext.DomainName == null)
            {
                Trace.TraceInformation("TFS Server disconnected");
                _versionControlServer = null;
                _teamServerWrapper = null;
                _teamController = null;

                if (Disconnected != null)
                {
                    Disconnected(this, System.EventArgs.Empty);
                }

                this.EnableCodeReview(false);
                if (_backgroundWorker.IsBusy)
                {
                    _backgroundWorker.CancelAsync();
                }
            }
            else
            {
                // Initialization runs on the first context change after a disconnect and on a
                // switch to another server; switching projects on the same server keeps the
                // existing controller.
                if (_teamServerWrapper == null || _teamServerWrapper.Server.Uri != _teamServerExt.ActiveProjectContext.DomainUri)
                {
                    Trace.TraceInformation("TFS Server connected; initializing");
                    // A new wrapper, version control service and controller are built from the new
                    // server's URI. The build-type cache is cleared because its statuses belong to
                    // the previous server.
                    _teamServerWrapper = new ServerWrapper(_teamServerExt.ActiveProjectContext.DomainUri.ToString());
                    _versionControlServer = _teamServerWrapper.Server.GetService(typeof(VersionControlServer)) as VersionControlServer;
                    _teamController = new TfsController(_teamServerWrapper);
                    _buildTypeManager.ClearCache();

                    if (Connected != null)
                    {
                        Connected(this, System.EventArgs.Empty);
                    }
                    this.EnableCodeReview(true);

                    // Background starts the worker. Foreground blocks with a wait cursor and fills
                    // the windows directly. Any other mode retrieves no users at connect time.
                    if (SettingsStorage.Settings.RetrieveUsersOption == RetrieveUsersOption.Background)
                    {
                        _backgroundWorker.RunWorkerAsync();
                    }
                    else
                        if (SettingsStorage.Settings.RetrieveUsersOption == RetrieveUsersOption.Foreground)
                        {
                            var uiShell = Package.GetGlobalService(typeof(IVsUIShell)) as IVsUIShell;

                            uiShell.SetWaitCursor();
                            RetrieveUsers();
                            LoadUsers();
                        }
                }
            }
        }

        private void OnVersionControlSelectionChange(object sender, System.EventArgs e)
        {
            if (VersionControlSelectionChanged != null)
            {
                VersionControlSelectionChanged(sender, e);
            }
        }

        /// <summary>
        /// Returns an empty string when there is no connection or no active context.
        /// </summary>
        public string GetSelectedProject()
        {
            if (_teamServerWrapper == null || _teamServerExt == null || _teamServerExt.ActiveProjectContext == null)
            {
                return string.Empty;
            }
            return _teamServerExt.ActiveProjectContext.ProjectName;
        }

        /// <summary>
        /// Returns the name of the node selected in Team Explorer, which BuildTypeManager uses as
        /// the build definition name. No connection, any failing HRESULT, or a selection that is
        /// not a hierarchy gives an empty string. A name that is not a string gives null.
        /// </summary>
        public string GetSelectedTeamNode()
        {
            if (_teamServerWrapper == null || _teamServerExt == null || _teamServerExt.ActiveProjectContext == null)
            {
                return string.Empty;
            }

            var service = Package.GetGlobalService(typeof(IVsTeamExplorer)) as IVsTeamExplorer;
            IntPtr pHier;
            uint itemId;
            IVsMultiItemSelect ppMIS;

            int result = service.TeamExplorerWindow.GetCurrentSelection(out pHier, out itemId, out ppMIS);
            if (result != 0)
                return string.Empty;

            var hierarchy = Marshal.GetObjectForIUnknown(pHier) as IVsHierarchy;
            // GetObjectForIUnknown holds its own reference through the runtime wrapper, so the
            // reference returned by GetCurrentSelection can be released at once.
            Marshal.Release(pHier);
            if (hierarchy == null)
                return string.Empty;

            object pvar;
            result = hierarchy.GetProperty(itemId, (int)__VSHPROPID.VSHPROPID_Name, out pvar);
            if (result != 0)
                return string.Empty;

            return pvar as string;
        }

        public void ExecuteCommand(string command, string parameter)
        {
            _dte2.ExecuteCommand(command, parameter);
        }

        /// <summary>
        /// Creates the code review window (id 0) if needed, gives it the current controller and
        /// shows it. ThrowOnFailure turns a failing HRESULT from Show into an exception.
        /// </summary>
        public void ShowCodeReviewSidekick()
        {
            var toolWindow = _package.FindToolWindow(typeof(CodeReviewToolWindow), 0, true);
            if ((toolWindow == null) || (toolWindow.Frame == null))
            {
                return;
            }
            (toolWindow as BaseSidekickToolWindow).Initialize(TeamFoundationController);
            IVsWindowFrame windowFrame = (IVsWindowFrame)toolWindow.Frame;
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(windowFrame.Show());
        }

        /// <summary>
        /// Each instance id gets its own window. The control is added and the id recorded only
        /// while the window reports no control, and the controller and caption are refreshed on
        /// every call.
        /// </summary>
        public void ShowSidekick(int instanceId, BaseSidekickControl control, string text)
        {
            var toolWindow = _package.FindToolWindow(typeof(SidekickToolWindow), instanceId, true) as SidekickToolWindow;
            if ((toolWindow == null) || (toolWindow.Frame == null))
            {
                return;
            }
            if (!toolWindow.ControlAdded)
            {
                toolWindow.AddControl(control);
                _sidekickInstances.Add(instanceId);
            }

            toolWindow.Initialize(TeamFoundationController);
            IVsWindowFrame windowFrame = (IVsWindowFrame)toolWindow.Frame;
            toolWindow.Caption = text;
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(windowFrame.Show());
        }

        public void ShowCodeReview()
        {
            var toolWindow = _package.FindToolWindow(typeof(CodeReviewToolWindow), 0, true);
            if ((toolWindow == null) || (toolWindow.Frame == null))
            {
                return;
            }

            // The root, used when the explorer has neither a single selected item nor a current
            // folder.
            var currentItemServerPath = "$/";
            // A single selected item takes priority. Otherwise, whether several items or none are
            // selected, the current folder is used when there is one.
            if (_versionControlExt.Explorer.SelectedItems.Length == 1)
            {
                currentItemServerPath = _versionControlExt.Explorer.SelectedItems[0].SourceServerPath;
            }
            else if (_versionControlExt.Explorer.CurrentFolderItem != null)
            {
                currentItemServerPath = _versionControlExt.Explorer.CurrentFolderItem.SourceServerPath;
            }

            (toolWindow as BaseSidekickToolWindow).Initialize(TeamFoundationController);
            // When the selection dialog returns false, the window has been initialized but is not
            // shown.
            if (!(toolWindow as CodeReviewToolWindow).ShowSelectionDialog(currentItemServerPath))
            {
                return;
            }

            IVsWindowFrame windowFrame = (IVsWindowFrame)toolWindow.Frame;
            Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(windowFrame.Show());
        }

        /// <summary>
        /// Passes false to FindToolWindow so that a missing window is not created; a window that
        /// does not exist yet is left alone.
        /// </summary>
        private void EnableCodeReview(bool enable)
        {
            var toolWindow = _package.FindToolWindow(typeof(CodeReviewToolWindow), 0, false);
            if ((toolWindow != null) && (toolWindow.Frame != null))
            {
                ((CodeReviewToolWindow)toolWindow).EnableCodeReview(enable);
            }
        }
        /// <summary>
        /// Each window is updated inside its own try block, so a failure in one window is traced
        /// and the rest still receive the controller's users.
        /// </summary>
        public void LoadUsers()
        {
            try
            {
                var toolWindow = _package.FindToolWindow(typeof(CodeReviewToolWindow), 0, false);
                if ((toolWindow != null) && (toolWindow.Frame != null))
                {
                    (toolWindow as CodeReviewToolWindow).LoadUsers(_teamController);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Failed to load users into CodeReview window. {0}", ex);
            }

            foreach (var instance in _sidekickInstances)
            {
                try
                {
                    var window = _package.FindToolWindow(typeof(SidekickToolWindow), instance, false);
                    if ((window != null) && (window.Frame != null))
                    {
                        (window as SidekickToolWindow).LoadUsers(_teamController);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Failed to load users into Sidekicks window. {0}", ex);
                }
            }
        }

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler VersionControlSelectionChanged;
    }
}
