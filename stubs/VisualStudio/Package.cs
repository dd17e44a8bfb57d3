// Stand-in for the Visual Studio shell's package framework (Microsoft.VisualStudio.Shell): the
// served one needs WPF as soon as a package is sited, which Mono lacks. See README.md.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>
    /// A package as the shell sites it: services come from the shell, menu commands go to the
    /// package's own command service, tool windows are made once per type and id.
    /// </summary>
    public abstract class Package : IServiceProvider
    {
        private static IServiceProvider _globalProvider;
        private IServiceProvider _site;
        private readonly Dictionary<string, ToolWindowPane> _toolWindows = new Dictionary<string, ToolWindowPane>();

        internal OleMenuCommandService MenuCommandService { get; private set; }

        internal IEnumerable<ToolWindowPane> ToolWindows
        {
            get { return _toolWindows.Values; }
        }

        public static object GetGlobalService(Type serviceType)
        {
            return _globalProvider == null ? null : _globalProvider.GetService(serviceType);
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IMenuCommandService))
            {
                return MenuCommandService;
            }
            return _site == null ? null : _site.GetService(serviceType);
        }

        /// <summary>
        /// Sites the package in the shell, which makes the shell's services global, then lets the
        /// package initialize.
        /// </summary>
        internal void SetSite(IServiceProvider site)
        {
            _site = _globalProvider = site;
            MenuCommandService = new OleMenuCommandService();
            Initialize();
        }

        internal bool Close()
        {
            bool canClose;
            QueryClose(out canClose);
            if (canClose)
            {
                Dispose(true);
            }
            return canClose;
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected virtual int QueryClose(out bool canClose)
        {
            canClose = true;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The pane of that type and id with its frame, made on the first call that asks to create
        /// it; null when it doesn't exist and create is false.
        /// </summary>
        public ToolWindowPane FindToolWindow(Type toolWindowType, int id, bool create)
        {
            string key = toolWindowType.FullName + "#" + id;
            ToolWindowPane pane;
            if (!_toolWindows.TryGetValue(key, out pane) && create)
            {
                pane = (ToolWindowPane)Activator.CreateInstance(toolWindowType);
                pane.Frame = new WindowFrame(pane);
                _toolWindows[key] = pane;
            }
            return pane;
        }
    }

    /// <summary>
    /// The content of a tool window; the shell puts its Window into a frame of its own.
    /// </summary>
    public class ToolWindowPane
    {
        private string _caption;

        public ToolWindowPane(IServiceProvider provider)
        {
        }

        public string Caption
        {
            get
            {
                return _caption;
            }
            set
            {
                _caption = value;
                if (Frame != null)
                {
                    ((WindowFrame)Frame).Text = value;
                }
            }
        }

        public object Frame { get; set; }

        public virtual IWin32Window Window
        {
            get { return null; }
        }
    }

    /// <summary>
    /// An options page: its public properties are loaded from, and on apply saved as strings to,
    /// HKCU &lt;registry root&gt;\DialogPage\&lt;page type's full name&gt;.
    /// </summary>
    public class DialogPage
    {
        internal string RegistryRoot { get; set; }

        private string KeyName
        {
            get { return RegistryRoot + "\\DialogPage\\" + GetType().FullName; }
        }

        internal PropertyDescriptorCollection Properties
        {
            get { return TypeDescriptor.GetProperties(this, new Attribute[] { BrowsableAttribute.Yes }); }
        }

        public virtual void LoadSettingsFromStorage()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName))
            {
                if (key == null)
                {
                    return;
                }
                foreach (PropertyDescriptor property in Properties)
                {
                    string value = key.GetValue(property.Name) as string;
                    if (value != null)
                    {
                        property.SetValue(this, property.Converter.ConvertFromInvariantString(value));
                    }
                }
            }
        }

        public virtual void SaveSettingsToStorage()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName))
            {
                foreach (PropertyDescriptor property in Properties)
                {
                    key.SetValue(property.Name, property.Converter.ConvertToInvariantString(property.GetValue(this)));
                }
            }
        }
    }

    public class OleMenuCmdEventArgs : EventArgs
    {
        public OleMenuCmdEventArgs(object inParam, IntPtr outParam)
        {
        }
    }

    /// <summary>
    /// A menu command whose status is asked for through BeforeQueryStatus before the menu shows it.
    /// </summary>
    public class OleMenuCommand : MenuCommand
    {
        private readonly EventHandler _invokeHandler;

        public OleMenuCommand(EventHandler invokeHandler, CommandID id)
            : base(invokeHandler, id)
        {
            _invokeHandler = invokeHandler;
        }

        public event EventHandler BeforeQueryStatus;

        public string Text { get; set; }

        internal void QueryStatus()
        {
            if (BeforeQueryStatus != null)
            {
                BeforeQueryStatus(this, EventArgs.Empty);
            }
        }

        public override void Invoke(object inArg)
        {
            _invokeHandler(this, new OleMenuCmdEventArgs(inArg, IntPtr.Zero));
        }
    }

    public class OleMenuCommandService
    {
        internal readonly List<OleMenuCommand> Commands = new List<OleMenuCommand>();

        public void AddCommand(MenuCommand command)
        {
            Commands.Add((OleMenuCommand)command);
        }
    }
}
