// Stand-in for the Visual Studio shell's services (window frames, the selection monitor, and COM
// interfaces answered for their called members only). See README.md.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio
{
    /// <summary>
    /// A large shell interface whose other members are never called: the answer function gets the
    /// member's name and arguments (out arguments are set in place) and returns its result.
    /// </summary>
    internal class Proxy : RealProxy
    {
        private readonly Func<string, object[], object> _answer;

        private Proxy(Type type, Func<string, object[], object> answer)
            : base(type)
        {
            _answer = answer;
        }

        public static T Of<T>(Func<string, object[], object> answer)
        {
            return (T)new Proxy(typeof(T), answer).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage message)
        {
            IMethodCallMessage call = (IMethodCallMessage)message;
            object[] args = call.Args;
            try
            {
                object result = _answer(call.MethodName, args);
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (Exception e)
            {
                return new ReturnMessage(e, call);
            }
        }
    }

    /// <summary>
    /// The frame of a tool window or document: a window on the display holding the pane's content.
    /// Closing it only hides it, as the shell does.
    /// </summary>
    internal class WindowFrame : Form, IVsWindowFrame
    {
        public WindowFrame(ToolWindowPane pane)
            : this(pane.Caption, pane.Window as Control)
        {
        }

        public WindowFrame(string caption, Control content)
        {
            Text = caption ?? string.Empty;
            // Every frame opens at 800 by 600 here, whereas the shell sizes a tool window from the
            // default width and height it was registered with and from the saved window layout.
            Size = new Size(800, 600);
            if (content != null)
            {
                content.Dock = DockStyle.Fill;
                Controls.Add(content);
            }
            FormClosing += (sender, e) =>
            {
                e.Cancel = e.CloseReason == CloseReason.UserClosing;
                Hide();
            };
        }

        int IVsWindowFrame.Show()
        {
            Show();
            return VSConstants.S_OK;
        }

        int IVsWindowFrame.Hide()
        {
            Hide();
            return VSConstants.S_OK;
        }

        public int IsOnScreen(out int pfOnScreen)
        {
            pfOnScreen = Visible ? 1 : 0;
            return VSConstants.S_OK;
        }

        public int IsVisible()
        {
            return Visible ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        #region Members the packages never call

        public int ShowNoActivate()
        {
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Closing through the interface is refused with E_NOTIMPL in this stub, while the shell's
        /// frame closes and, depending on the save options, may first ask to save.
        /// </summary>
        public int CloseFrame(uint grfSaveOptions)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int SetFramePos(VSSETFRAMEPOS dwSFP, ref Guid rguidRelativeTo, int x, int y, int cx, int cy)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int GetFramePos(VSSETFRAMEPOS[] pdwSFP, out Guid pguidRelativeTo, out int px, out int py, out int pcx, out int pcy)
        {
            pguidRelativeTo = Guid.Empty;
            px = py = pcx = pcy = 0;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Every property id gives null and E_NOTIMPL here, while the shell's frame answers its
        /// properties, such as its caption or its document.
        /// </summary>
        public int GetProperty(int propid, out object pvar)
        {
            pvar = null;
            return VSConstants.E_NOTIMPL;
        }

        public int SetProperty(int propid, object var)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int GetGuidProperty(int propid, out Guid pguid)
        {
            pguid = Guid.Empty;
            return VSConstants.E_NOTIMPL;
        }

        public int SetGuidProperty(int propid, ref Guid rguid)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int QueryViewInterface(ref Guid riid, out IntPtr ppv)
        {
            ppv = IntPtr.Zero;
            return VSConstants.E_NOTIMPL;
        }

        #endregion
    }

    /// <summary>
    /// The UI contexts: a cookie for each context GUID, which are active, and the sinks told of
    /// each change.
    /// </summary>
    internal class MonitorSelection : IVsMonitorSelection
    {
        private readonly List<Guid> _contexts = new List<Guid>();
        private readonly HashSet<uint> _active = new HashSet<uint>();
        private readonly Dictionary<uint, IVsSelectionEvents> _sinks = new Dictionary<uint, IVsSelectionEvents>();
        private uint _lastSink;

        public int GetCmdUIContextCookie(ref Guid rguidCmdUI, out uint pdwCmdUICookie)
        {
            if (!_contexts.Contains(rguidCmdUI))
            {
                _contexts.Add(rguidCmdUI);
            }
            pdwCmdUICookie = (uint)_contexts.IndexOf(rguidCmdUI) + 1;
            return VSConstants.S_OK;
        }

        public int IsCmdUIContextActive(uint dwCmdUICookie, out int pfActive)
        {
            pfActive = _active.Contains(dwCmdUICookie) ? 1 : 0;
            return VSConstants.S_OK;
        }

        public int SetCmdUIContext(uint dwCmdUICookie, int fActive)
        {
            if (fActive != 0)
            {
                _active.Add(dwCmdUICookie);
            }
            else
            {
                _active.Remove(dwCmdUICookie);
            }
            foreach (IVsSelectionEvents sink in new List<IVsSelectionEvents>(_sinks.Values))
            {
                sink.OnCmdUIContextChanged(dwCmdUICookie, fActive);
            }
            return VSConstants.S_OK;
        }

        public int AdviseSelectionEvents(IVsSelectionEvents pSink, out uint pdwCookie)
        {
            pdwCookie = ++_lastSink;
            _sinks[pdwCookie] = pSink;
            return VSConstants.S_OK;
        }

        public int UnadviseSelectionEvents(uint dwCookie)
        {
            return _sinks.Remove(dwCookie) ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
        }

        public int GetCurrentElementValue(uint elementid, out object pvarValue)
        {
            pvarValue = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// No hierarchy, item or selection container is ever given here, while the shell reports
        /// what is currently selected.
        /// </summary>
        public int GetCurrentSelection(out IntPtr ppHier, out uint pitemid, out IVsMultiItemSelect ppMIS, out IntPtr ppSC)
        {
            ppHier = ppSC = IntPtr.Zero;
            pitemid = 0;
            ppMIS = null;
            return VSConstants.E_NOTIMPL;
        }
    }
}
