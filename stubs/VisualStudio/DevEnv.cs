// Stand-in for the Visual Studio shell (devenv.exe): it loads packages, answers their service
// requests and takes typed commands. See README.md.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TeamFoundation;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;

namespace Microsoft.VisualStudio
{
    /// <summary>
    /// The shell: it sites packages, answers the services they ask for, and carries out one typed
    /// command at a time, writing what it did or shows.
    /// </summary>
    public partial class DevEnv : IServiceProvider
    {
        /// <summary>
        /// The TFS version-control UI context, on at start.
        /// </summary>
        private static readonly Guid TfsVersionControlContext = new Guid("4CA58AB2-18FA-4F8D-95D4-32DDF27D184C");

        private readonly TextWriter _out;
        private readonly string _hive;
        private readonly List<Package> _packages = new List<Package>();
        private readonly Dictionary<Type, DialogPage> _pages = new Dictionary<Type, DialogPage>();
        private readonly List<WindowFrame> _documents = new List<WindowFrame>();
        private readonly MonitorSelection _selection = new MonitorSelection();
        private readonly TeamFoundationServerExt _serverExt = new TeamFoundationServerExt();
        private readonly VersionControlExt _versionControl = new VersionControlExt();
        private readonly uint _tfsContext;
        private readonly Dictionary<Type, object> _services;
        private readonly DTE2 _dte;
        private string _teamNode;

        public DevEnv(string hive, TextWriter output)
        {
            _hive = hive;
            _out = output;
            Guid context = TfsVersionControlContext;
            _selection.GetCmdUIContextCookie(ref context, out _tfsContext);
            _selection.SetCmdUIContext(_tfsContext, 1);
            _versionControl.Explorer.ItemOf = ExplorerItem;
            _versionControl.Explorer.Output = output;
            _versionControl.History.Server = () => Server;

            _dte = Proxy.Of<DTE2>(AnswerDte);
            Globals globals = Proxy.Of<Globals>((name, args) => _dte);
            IVsHierarchy hierarchy = Proxy.Of<IVsHierarchy>(AnswerHierarchy);
            IVsUIHierarchyWindow teamExplorerWindow = Proxy.Of<IVsUIHierarchyWindow>((name, args) =>
            {
                // Any member of this window is answered as GetCurrentSelection would be, with the
                // hierarchy pointer and item id 1 and S_OK, or no hierarchy and S_FALSE while no
                // team node is set; other window members do not do their real work here.
                args[0] = _teamNode == null ? IntPtr.Zero : Marshal.GetIUnknownForObject(hierarchy);
                args[1] = 1u;
                return _teamNode == null ? VSConstants.S_FALSE : VSConstants.S_OK;
            });
            _services = new Dictionary<Type, object>
            {
                { typeof(IVsMonitorSelection), _selection },
                { typeof(IVsExtensibility), Proxy.Of<IVsExtensibility>((name, args) => globals) },
                { typeof(IVsUIShell), Proxy.Of<IVsUIShell>(AnswerUIShell) },
                { typeof(SVsResourceManager), Proxy.Of<IVsResourceManager>(AnswerResourceManager) },
                { typeof(IVsTeamExplorer), new TeamExplorer(teamExplorerWindow) }
            };
        }

        /// <summary>
        /// The connected server's version control, or null.
        /// </summary>
        private VersionControlServer Server
        {
            get
            {
                Uri uri = _serverExt.ActiveProjectContext.DomainUri;
                return uri == null ? null : (VersionControlServer)new TfsTeamProjectCollection(uri).GetService(typeof(VersionControlServer));
            }
        }

        public object GetService(Type serviceType)
        {
            object service;
            return _services.TryGetValue(serviceType, out service) ? service : null;
        }

        /// <summary>
        /// Creates and sites every package class of the assembly.
        /// </summary>
        public void Load(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(type => type != null).ToArray();
            }
            // Every non-abstract Package type is created and sited at once, whereas Visual Studio
            // creates a package only when a command, UI context or service first needs it.
            foreach (Type type in types.Where(type => typeof(Package).IsAssignableFrom(type) && !type.IsAbstract))
            {
                Package package = (Package)Activator.CreateInstance(type);
                _packages.Add(package);
                package.SetSite(this);
                _out.WriteLine("loaded {0} ({1} commands)", type.FullName, package.MenuCommandService.Commands.Count);
            }
        }

        /// <summary>
        /// Carries out one command line; false once the shell has closed.
        /// </summary>
        public bool Execute(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            string[] args = words.Skip(1).ToArray();
            try
            {
                switch (words[0])
                {
                    case "connect":
                        Connect(args[0], args[1]);
                        break;
                    case "disconnect":
                        Connect(null, null);
                        break;
                    case "context":
                        _selection.SetCmdUIContext(_tfsContext, args[0] == "on" ? 1 : 0);
                        _out.WriteLine("version-control context " + args[0]);
                        break;
                    case "explore":
                        _versionControl.Explorer.Select(args);
                        _out.WriteLine("explorer selection: " + string.Join(" ", args));
                        break;
                    case "deleted":
                        _versionControl.Explorer.ShowDeletedItems = args[0] == "on";
                        _out.WriteLine("explorer shows deleted items: " + args[0]);
                        break;
                    case "teamnode":
                        _teamNode = string.Join(" ", args);
                        _out.WriteLine("team explorer node: " + _teamNode);
                        break;
                    case "commands":
                        Commands();
                        break;
                    case "run":
                        Run(args[0]);
                        break;
                    case "options":
                        Options(args);
                        break;
                    case "windows":
                        Windows();
                        break;
                    case "about":
                        About();
                        break;
                    case "history":
                        History(args.FirstOrDefault());
                        break;
                    case "solution":
                        OpenSolution(args[0]);
                        break;
                    case "policy":
                        Policy(args[0], args[1]);
                        break;
                    case "checkin":
                        CheckIn(args);
                        break;
                    case "activate":
                        Activate(int.Parse(args[0]));
                        break;
                    case "quit":
                        return !Quit();
                    default:
                        _out.WriteLine("unknown command: " + words[0]);
                        break;
                }
            }
            catch (Exception e)
            {
                _out.WriteLine("error: " + (e is TargetInvocationException ? e.InnerException : e));
            }
            return true;
        }

        #region Team Explorer

        private void Connect(string collectionUrl, string teamProject)
        {
            ProjectContextExt context = new ProjectContextExt();
            VersionControlExplorerExt explorer = _versionControl.Explorer;
            explorer.Connected = collectionUrl != null;
            if (collectionUrl != null)
            {
                context = new ProjectContextExt { DomainName = collectionUrl, DomainUri = new Uri(collectionUrl), ProjectName = teamProject };
            }
            _serverExt.ChangeContext(context);
            explorer.Workspace = Server == null ? null : Server.QueryWorkspaces(null, Environment.UserName, Environment.MachineName).FirstOrDefault();
            _out.WriteLine(collectionUrl == null ? "disconnected" : "connected to " + collectionUrl + ", project " + teamProject);
        }

        private VersionControlExplorerItem ExplorerItem(string serverPath)
        {
            Item item = Server == null ? null : Server.QueryItems(serverPath, RecursionType.None, DeletedState.Any, ItemType.Any).Items.FirstOrDefault();
            Workspace workspace = _versionControl.Explorer.Workspace;
            return new VersionControlExplorerItem
            {
                SourceServerPath = serverPath,
                IsFolder = item == null ? !Path.HasExtension(serverPath) : item.ItemType == ItemType.Folder,
                DeletionId = item == null ? 0 : item.DeletionId,
                PendingChange = workspace == null ? null : workspace.GetPendingChanges(serverPath, RecursionType.None).FirstOrDefault()
            };
        }

        private object AnswerHierarchy(string member, object[] args)
        {
            // Every member is answered as GetProperty with S_OK: the name property gives the team
            // node text and any other property gives null, where a real hierarchy returns the
            // value or an error code.
            args[2] = (int)args[1] == (int)__VSHPROPID.VSHPROPID_Name ? _teamNode : null;
            return VSConstants.S_OK;
        }

        private class TeamExplorer : IVsTeamExplorer
        {
            public TeamExplorer(IVsUIHierarchyWindow window)
            {
                TeamExplorerWindow = window;
            }

            public IVsUIHierarchyWindow TeamExplorerWindow { get; private set; }
        }

        #endregion

        #region Commands, options and windows

        private IEnumerable<OleMenuCommand> AllCommands
        {
            get { return _packages.SelectMany(package => package.MenuCommandService.Commands); }
        }

        private void Commands()
        {
            foreach (OleMenuCommand command in AllCommands)
            {
                string failure = QueryStatus(command);
                _out.WriteLine("0x{0:X} {1} {2} {3}{4}", command.CommandID.ID, command.Visible ? "visible" : "hidden",
                    command.Enabled ? "enabled" : "disabled", command.Text, failure);
            }
            _out.WriteLine("{0} commands", AllCommands.Count());
        }

        /// <summary>
        /// Asks the command for its status; a handler's error leaves the status as it was, as the
        /// shell does, and is returned to be shown.
        /// </summary>
        private static string QueryStatus(OleMenuCommand command)
        {
            try
            {
                command.QueryStatus();
                return string.Empty;
            }
            catch (Exception e)
            {
                return " (status query failed: " + e.Message + ")";
            }
        }

        /// <summary>
        /// A menu click: the menu asks for the command's status, and only a visible, enabled command
        /// is invoked.
        /// </summary>
        private void Run(string id)
        {
            int number = id.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt32(id.Substring(2), 16) : int.Parse(id);
            OleMenuCommand command = AllCommands.FirstOrDefault(c => c.CommandID.ID == number);
            if (command == null)
            {
                _out.WriteLine("no command " + id);
                return;
            }
            string failure = QueryStatus(command);
            if (!command.Visible || !command.Enabled)
            {
                _out.WriteLine("command {0} is {1}{2}", id, command.Visible ? "disabled" : "hidden", failure);
                return;
            }
            command.Invoke(null);
            _out.WriteLine("ran " + id);
        }

        /// <summary>
        /// The option pages' values; Name=value sets one and saves the page, as Apply does.
        /// </summary>
        private void Options(string[] assignments)
        {
            foreach (Package package in _packages)
            {
                DefaultRegistryRootAttribute root = package.GetType().GetCustomAttributes(typeof(DefaultRegistryRootAttribute), true)
                    .Cast<DefaultRegistryRootAttribute>().FirstOrDefault();
                foreach (ProvideOptionPageAttribute provided in package.GetType().GetCustomAttributes(typeof(ProvideOptionPageAttribute), true))
                {
                    DialogPage page;
                    if (!_pages.TryGetValue(provided.PageType, out page))
                    {
                        page = (DialogPage)Activator.CreateInstance(provided.PageType);
                        page.RegistryRoot = root != null ? root.Root : "Software\\Microsoft\\VisualStudio\\" + _hive;
                        page.LoadSettingsFromStorage();
                        _pages[provided.PageType] = page;
                    }
                    foreach (string assignment in assignments)
                    {
                        string[] pair = assignment.Split(new[] { '=' }, 2);
                        PropertyDescriptor property = page.Properties[pair[0]];
                        property.SetValue(page, property.Converter.ConvertFromInvariantString(pair[1]));
                    }
                    if (assignments.Length > 0)
                    {
                        page.SaveSettingsToStorage();
                    }
                    foreach (PropertyDescriptor property in page.Properties)
                    {
                        _out.WriteLine("{0}={1}", property.Name, property.Converter.ConvertToInvariantString(property.GetValue(page)));
                    }
                }
            }
        }

        private void Windows()
        {
            IEnumerable<ToolWindowPane> panes = _packages.SelectMany(package => package.ToolWindows);
            List<WindowFrame> frames = panes.Select(pane => (WindowFrame)pane.Frame).Concat(_documents).ToList();
            if (_versionControl.History.ActiveWindow != null)
            {
                frames.Add((WindowFrame)_versionControl.History.Window.Frame);
            }
            foreach (WindowFrame frame in frames)
            {
                _out.WriteLine("{0} [{1}]", frame.Text, frame.Visible ? "shown" : "hidden");
                Describe(frame, "  ");
            }
            _out.WriteLine("{0} windows", frames.Count);
        }

        /// <summary>
        /// Writes the rows of the lists and the nodes of the trees that a window holds.
        /// </summary>
        private void Describe(Control control, string indent)
        {
            foreach (Control child in control.Controls)
            {
                ListView list = child as ListView;
                TreeView tree = child as TreeView;
                TextBox text = child as TextBox;
                if (list != null)
                {
                    foreach (ListViewItem item in list.Items)
                    {
                        _out.WriteLine(indent + (item.Checked ? "[x] " : string.Empty) + string.Join(" | ", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text)));
                    }
                }
                else if (tree != null)
                {
                    Describe(tree.Nodes, indent);
                }
                else if (text != null && text.ReadOnly)
                {
                    _out.WriteLine(indent + text.Text.Replace("\n", "\n" + indent));
                }
                Describe(child, indent);
            }
        }

        private void Describe(TreeNodeCollection nodes, string indent)
        {
            foreach (TreeNode node in nodes)
            {
                _out.WriteLine(indent + node.Text);
                Describe(node.Nodes, indent + "  ");
            }
        }

        private void History(string action)
        {
            VersionControlHistoryExt history = _versionControl.History;
            IVsWindowFrame frame = (IVsWindowFrame)history.Window.Frame;
            if (action == "show")
            {
                frame.Show();
            }
            else if (action == "hide")
            {
                frame.Hide();
            }
            _out.WriteLine("History of {0} [{1}]", history.Window.ItemPath ?? "nothing", frame.IsVisible() == VSConstants.S_OK ? "shown" : "hidden");
            Describe((Control)history.Window.Frame, "  ");
        }

        private void About()
        {
            foreach (IVsInstalledProduct product in _packages.OfType<IVsInstalledProduct>())
            {
                string name, details, id;
                product.OfficialName(out name);
                product.ProductDetails(out details);
                product.ProductID(out id);
                _out.WriteLine("{0}\n{1}\n{2}", name, details, id);
            }
        }

        /// <summary>
        /// Asks each package whether it may close, then disposes them; false when one refuses.
        /// </summary>
        private bool Quit()
        {
            if (!_packages.All(package => package.Close()))
            {
                _out.WriteLine("a package refused to close");
                return false;
            }
            _out.WriteLine("closed");
            return true;
        }

        #endregion

        #region Shell services

        private object AnswerDte(string member, object[] args)
        {
            // Only GetObject, Solution and ExecuteCommand are answered; any other DTE member
            // throws NotImplementedException here.
            switch (member)
            {
                case "GetObject":
                    string name = (string)args[0];
                    return name.EndsWith(".TeamFoundationServerExt") ? _serverExt : name.EndsWith(".VersionControlExt") ? (object)_versionControl : null;
                case "get_Solution":
                    return _solution;
                // ExecuteCommand acts only on File.OpenFile, showing the file as read-only text;
                // any other command does nothing here, whereas DTE runs it or throws for an
                // unknown command.
                case "ExecuteCommand":
                    if ((string)args[0] == "File.OpenFile")
                    {
                        string path = ((string)args[1]).Trim('"');
                        WindowFrame document = new WindowFrame(path, new TextBox { Multiline = true, ReadOnly = true, Text = File.ReadAllText(path) });
                        _documents.Add(document);
                        document.Show();
                        _out.WriteLine("opened " + path);
                    }
                    return null;
            }
            throw new NotImplementedException(member);
        }

        private object AnswerUIShell(string member, object[] args)
        {
            // Every IVsUIShell member only sets the wait cursor and returns S_OK, leaving out
            // arguments unset, so no message box or dialog is shown as the real shell would show
            // it.
            Cursor.Current = Cursors.WaitCursor;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// LoadResourceString: the string of that name in the VSPackage resources of the package
        /// whose GUID is given.
        /// </summary>
        private object AnswerResourceManager(string member, object[] args)
        {
            // First throws when no loaded package has the GUID, instead of returning a failure
            // code; the culture argument is ignored, so the thread's UI culture picks the
            // resources.
            Package package = _packages.First(p => p.GetType().GUID == (Guid)args[0]);
            args[3] = new ResourceManager("VSPackage", package.GetType().Assembly).GetString((string)args[2]);
            return args[3] == null ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        #endregion

        #region devenv.exe

        /// <summary>
        /// devenv [--hive 8.0|12.0] [package.dll ...]: the main thread runs the message loop, as the
        /// shell's UI thread does, and each line read from standard input is carried out on it.
        /// </summary>
        public static int Main(string[] args)
        {
            System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener(true));
            string hive = "12.0";
            List<string> packages = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--hive")
                {
                    hive = args[++i];
                }
                else
                {
                    packages.Add(args[i]);
                }
            }
            Control ui = new Control();
            ui.CreateControl();
            DevEnv shell = new DevEnv(hive, Console.Out);
            foreach (string package in packages)
            {
                shell.Load(package);
            }
            new System.Threading.Thread(() =>
            {
                string line;
                bool open = true;
                while (open && (line = Console.ReadLine()) != null)
                {
                    open = (bool)ui.Invoke(new Func<bool>(() => shell.Execute(line)));
                }
                if (open)
                {
                    ui.Invoke(new Func<bool>(() => shell.Execute("quit")));
                }
                ui.BeginInvoke(new MethodInvoker(Application.ExitThread));
            }) { IsBackground = true }.Start();
            Application.Run();
            return 0;
        }

        #endregion
    }
}
