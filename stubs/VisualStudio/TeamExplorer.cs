// Stand-in for Team Explorer's objects in the Visual Studio shell (no package serves them): the
// project context, Source Control Explorer and the History window. See README.md.
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.TeamFoundation
{
    public class ProjectContextExt
    {
        public string DomainName { get; internal set; }

        public Uri DomainUri { get; internal set; }

        public string ProjectName { get; internal set; }
    }

    /// <summary>
    /// Team Explorer's connection: a null DomainName means no server.
    /// </summary>
    public class TeamFoundationServerExt
    {
        public TeamFoundationServerExt()
        {
            ActiveProjectContext = new ProjectContextExt();
        }

        public ProjectContextExt ActiveProjectContext { get; private set; }

        public event EventHandler ProjectContextChanged;

        internal void ChangeContext(ProjectContextExt context)
        {
            ActiveProjectContext = context;
            if (ProjectContextChanged != null)
            {
                ProjectContextChanged(this, EventArgs.Empty);
            }
        }
    }

    public interface IVsTeamExplorer
    {
        IVsUIHierarchyWindow TeamExplorerWindow { get; }
    }
}

namespace Microsoft.VisualStudio.TeamFoundation.VersionControl
{
    public class VersionControlExt
    {
        public VersionControlExt()
        {
            Explorer = new VersionControlExplorerExt();
            History = new VersionControlHistoryExt();
        }

        public VersionControlExplorerExt Explorer { get; private set; }

        public VersionControlHistoryExt History { get; private set; }
    }

    public class VersionControlExplorerItem
    {
        public string SourceServerPath { get; internal set; }

        public bool IsFolder { get; internal set; }

        public int DeletionId { get; internal set; }

        public PendingChange PendingChange { get; internal set; }
    }

    /// <summary>
    /// Source Control Explorer: what is selected, the folder it shows and the workspace it uses.
    /// </summary>
    public class VersionControlExplorerExt
    {
        public VersionControlExplorerExt()
        {
            SelectedItems = new VersionControlExplorerItem[0];
        }

        public event EventHandler SelectionChanged;

        public bool Connected { get; internal set; }

        public VersionControlExplorerItem[] SelectedItems { get; private set; }

        public VersionControlExplorerItem CurrentFolderItem { get; private set; }

        public Workspace Workspace { get; internal set; }

        public bool ShowDeletedItems { get; internal set; }

        internal Func<string, VersionControlExplorerItem> ItemOf { get; set; }

        internal System.IO.TextWriter Output { get; set; }

        /// <summary>
        /// Selects the items, shows the folder of the first, and tells the listeners.
        /// </summary>
        internal void Select(string[] serverPaths)
        {
            SelectedItems = serverPaths.Select(ItemOf).ToArray();
            if (SelectedItems.Length > 0)
            {
                VersionControlExplorerItem first = SelectedItems[0];
                CurrentFolderItem = first.IsFolder ? first : ItemOf(first.SourceServerPath.Substring(0, first.SourceServerPath.LastIndexOf('/')));
            }
            if (SelectionChanged != null)
            {
                SelectionChanged(this, EventArgs.Empty);
            }
        }

        public void Navigate(string serverPath)
        {
            // In this stub, navigating only writes this line to Output and makes the path the
            // whole selection, with no window shown, while Team Explorer's Source Control Explorer
            // opens that path in its window.
            Output.WriteLine("explorer navigated to " + serverPath);
            Select(new[] { serverPath });
        }
    }

    /// <summary>
    /// What the History window was last asked to show.
    /// </summary>
    public class HistoryQuery
    {
        public string ItemPath { get; set; }

        public VersionSpec ItemVersion { get; set; }

        public ItemType ItemType { get; set; }

        public int ItemDeletionId { get; set; }
    }

    public class VersionControlHistoryWindowExt
    {
        private readonly HistoryWindow _window;

        internal VersionControlHistoryWindowExt(HistoryWindow window)
        {
            _window = window;
            History = new HistoryQuery();
        }

        public IVsWindowFrame VsWindowFrame
        {
            get { return (IVsWindowFrame)_window.Frame; }
        }

        internal ToolWindowPane ToolWindowHistory
        {
            get { return _window; }
        }

        internal HistoryQuery History { get; private set; }

        /// <summary>
        /// Lists the history of the item that History names, a folder with everything under it.
        /// </summary>
        public void Refresh()
        {
            // History.ItemVersion is never read, so the listing is always of history as of the
            // latest version, as in Show.
            _window.List(History.ItemPath, History.ItemDeletionId, History.ItemType == ItemType.Folder ? RecursionType.Full : RecursionType.None);
        }
    }

    /// <summary>
    /// The History window's extensibility object; the window itself exists once it was opened.
    /// </summary>
    public class VersionControlHistoryExt
    {
        private HistoryWindow m_history;

        public VersionControlHistoryWindowExt ActiveWindow { get; private set; }

        internal HistoryWindow Window
        {
            get
            {
                if (m_history == null)
                {
                    m_history = new HistoryWindow();
                    ActiveWindow = new VersionControlHistoryWindowExt(m_history);
                }
                return m_history;
            }
        }

        internal Func<VersionControlServer> Server
        {
            set { Window.Server = value; }
        }

        public void Clear()
        {
            Window.List(null, 0, RecursionType.None);
        }

        public void Show(VersionControlServer server, string path, VersionSpec version, int deletionId, RecursionType recursion)
        {
            Window.Server = () => server;
            // The version argument is dropped here: List always queries history as of
            // VersionSpec.Latest, whereas Team Explorer's History window queries the item at the
            // version it is given.
            Window.List(path, deletionId, recursion);
        }
    }

    /// <summary>
    /// The History window: the changesets of one item, newest first, read from the server.
    /// </summary>
    internal class HistoryWindow : ToolWindowPane
    {
        private readonly ListView _list = new ListView { View = View.Details, FullRowSelect = true };

        public HistoryWindow()
            : base(null)
        {
            _list.Columns.Add("Changeset", 80);
            _list.Columns.Add("User", 120);
            _list.Columns.Add("Date", 140);
            _list.Columns.Add("Comment", 300);
            Caption = "History";
            Frame = new WindowFrame(this);
        }

        public Func<VersionControlServer> Server { get; set; }

        public string ItemPath { get; private set; }

        public override IWin32Window Window
        {
            get { return _list; }
        }

        public void List(string path, int deletionId, RecursionType recursion)
        {
            ItemPath = path;
            Caption = path == null ? "History" : "History - " + path;
            _list.Items.Clear();
            if (path == null)
            {
                return;
            }
            foreach (Changeset changeset in Server().QueryHistory(path, VersionSpec.Latest, deletionId, recursion, null, null, null, int.MaxValue, false, false))
            {
                _list.Items.Add(new ListViewItem(new[] { changeset.ChangesetId.ToString(), changeset.Owner, changeset.CreationDate.ToString("s"), changeset.Comment }));
            }
        }
    }
}
