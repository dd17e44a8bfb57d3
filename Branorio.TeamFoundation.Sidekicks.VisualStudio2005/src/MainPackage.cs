/*
 * Visual Studio package that registers the sidekick menu commands and tool windows, loads sidekick
 * configuration, and keeps command visibility and enablement in step with Team Foundation state.
 * Initialize starts selection monitoring, loads the configuration assembly, loads settings,
 * creates the commands and only then creates the Team Foundation context, whose Connected and
 * Disconnected events walk the _commands list. Configured sidekicks are loaded by reflection and
 * wrapped in ShowSidekickCommand entries, and their settings are written back when the shell
 * queries close. Visibility combines the option switches in SettingsStorage with whether the
 * version control UI context is active.
 */
using System;
using System.ComponentModel.Design;
using System.Collections;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.ToolWindows;
using Branorio.TeamFoundation.Controllers;
using Branorio.TeamFoundation.Controls;
using Branorio.TeamFoundation.Configuration;
using Microsoft.TeamFoundation.Client;
using System.Windows.Forms;
using Microsoft.TeamFoundation.VersionControl.Client;
using System.Diagnostics;
using EnvDTE;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using EnvDTE80;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
    /// <summary>
    /// Resource ids 110, 112 and 113 here are the same strings GetResourceString loads for
    /// OfficialName, ProductDetails and ProductID, and IconResourceID 400 matches the value
    /// IdIcoLogoForAboutbox returns.
    /// </summary>
    [InstalledProductRegistration(true, "#110", "#112", "#113", IconResourceID = 400)]
    [ProvideProfile(typeof(Settings.OptionsPageGeneral), "Team Foundation Sidekicks", "General", 120, 121, true, DescriptionResourceID = 120)]
    [DefaultRegistryRoot("Software\\Microsoft\\VisualStudio\\8.0")]
    [ProvideToolWindow(typeof(ToolWindows.SidekickToolWindow), Height = 400, Width = 400, MultiInstances = false, Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Transient = true, Window = "{ecdd9ee0-ac6b-11d0-89f9-00a0c9110055}")]
    [ProvideLoadKey("Standard", "2.2", "Team Foundation Sidekicks", "Branorio Corporation", 1)]
    [ProvideMenuResource(1000, 1)]
    [ProvideOptionPage(typeof(Settings.OptionsPageGeneral), "Team Foundation Sidekicks", "General", 120, 121, true, NoShowAllView = false, SupportsProfiles = true)]

    // register the package itself
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [Guid("dfd5151b-6a8e-43ad-9aaa-4a5eeb6a1a15")]
    [ProvideAutoLoad(UIContextGuids80.NoSolution)]
    [ProvideToolWindow(typeof(ToolWindows.CodeReviewToolWindow), Height = 400, Width = 400, MultiInstances = false, Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Transient = true, Window = "{ecdd9ee0-ac6b-11d0-89f9-00a0c9110055}")]
    [ProvideToolWindowVisibility(typeof(ToolWindows.CodeReviewToolWindow), UIContextGuids80.NoSolution)]
    public sealed class MainPackage : Package, IVsInstalledProduct, IVsRunningDocTableEvents, IVsSelectionEvents
    {
        /// <summary>
        /// Created by InitializeTeamContext, the last step of Initialize; VersionItemChanged and
        /// the command Initialize calls read it.
        /// </summary>
        TeamFoundationContext _teamContext;
        /// <summary>
        /// Null when constructing ApplicationConfiguration throws; SaveConfiguration and
        /// InitializeDynamicCommands both return early in that case.
        /// </summary>
        ApplicationConfiguration _configuration;
        /// <summary>
        /// Stays null when configuration failed to load, because only
        /// InitializeDynamicCommands creates the list.
        /// </summary>
        List<BaseSidekickControl> _controls;
        /// <summary>
        /// Set when monitoring starts and in OnCmdUIContextChanged, and read through
        /// TfsVersionControlEnabled for every visibility decision.
        /// </summary>
        private bool _versionControlPackageEnabled;
        /// <summary>
        /// Cookie for the version control package's UI context, compared against dwCmdUICookie in
        /// OnCmdUIContextChanged.
        /// </summary>
        private uint _cookieVersionControlPackage;
        /// <summary>
        /// Zero means not advised; StartMonitoringPackageSelection returns false without advising
        /// again when this is non-zero, and EndMonitoringPackageSelection does nothing when it is
        /// zero.
        /// </summary>
        private uint _cookiePackageSelection;

        /// <summary>
        /// Holds every registered command, static and dynamic, so the connect, disconnect and
        /// UI-context handlers can update them as one list.
        /// </summary>
        private List<VsipCommand> _commands = new List<VsipCommand>();

        public MainPackage()
        {
        }

        protected override void Dispose(bool disposing)
        {
            // Selection events are unadvised only on an explicit dispose, and the result of that
            // call is ignored.
            if (disposing)
                EndMonitoringPackageSelection();

            base.Dispose(disposing);
        }

        protected override void Initialize()
        {
            try
            {
                Trace.TraceInformation("Initializing {0}", this.ToString());
                base.Initialize();
                // Monitoring starts first, so the initial UI context state is captured in
                // _versionControlPackageEnabled before any visibility is computed.
                StartMonitoringPackageSelection();

                LoadReferencedAssemblies();

                // Must run before InitializeCommands, because InitializeDynamicCommands reads
                // _configuration to build the sidekick commands.
                LoadSettings();
                InitializeCommands();
                // Runs after _commands is filled, so when the context raises Connected the handler
                // finds every command.
                InitializeTeamContext();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error initializing {0}: {1}\r\n{2}", this.ToString(), ex.Message, ex.StackTrace);
                // Rethrown after tracing so the shell still sees the failure.
                throw;
            }
        }

        private void LoadReferencedAssemblies()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // CodeBase is a URI, so it is turned into a local file path before taking its
            // directory; the configuration assembly is loaded from that same directory.
            Uri codeBaseUri = new Uri(assembly.CodeBase);
            string path = Path.GetDirectoryName(codeBaseUri.LocalPath);

            Assembly.LoadFrom(Path.Combine(path, "Branorio.TeamFoundation.Configuration.dll"));
            Trace.TraceInformation("Explicitly loaded configuration assembly");
            // The resolve handler is attached after the explicit load, so a later failed lookup
            // for that assembly can be answered with the copy already loaded.
            AppDomain.CurrentDomain.AssemblyResolve += CustomAssemblyResolve;
        }

        Assembly CustomAssemblyResolve(Object sender, ResolveEventArgs args)
        {
            // Matching is a case-insensitive substring test on the full display name, so any
            // version or culture of the configuration assembly maps to the loaded copy; any other
            // name returns null and the lookup fails as it would without this handler.
            string name = args.Name.ToLower();
            if (!name.Contains("branorio.teamfoundation.configuration"))
                return null;
            Trace.TraceInformation("Custom resolve for configuration assembly");
            return Assembly.GetAssembly(typeof(ApplicationConfiguration));
        }

        private void InitializeCommands()
        {
            IVsUIShell uiShell = Package.GetGlobalService(typeof(IVsUIShell)) as IVsUIShell;
            // Each static command is both added to the menu command service and kept in _commands;
            // the dynamic sidekick commands are appended after them.
            OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;

            VsipCommand command;

            command = new SearchSceCommand(uiShell);
            mcs.AddCommand(command.Command);
            _commands.Add(command);

            command = new ShowCodeReviewCommand(uiShell);
            mcs.AddCommand(command.Command);
            _commands.Add(command);

            command = new BuildTypeCheckoutCommand(uiShell);
            mcs.AddCommand(command.Command);
            _commands.Add(command);

            command = new BuildTypeCheckinCommand(uiShell);
            mcs.AddCommand(command.Command);
            _commands.Add(command);

            command = new BuildTypeUndoCommand(uiShell);
            mcs.AddCommand(command.Command);
            _commands.Add(command);

            command = new BuildTypeEditCommand(uiShell);
            mcs.AddCommand(command.Command);
            _commands.Add(command);

            command  = new ShowCodeReviewSidekickCommand(uiShell);
            mcs.AddCommand(command.Command);
            _commands.Add(command);

            InitializeDynamicCommands(uiShell, mcs);
        }

        protected override int QueryClose(out bool canClose)
        {
            // Settings are saved before the base call decides canClose, so they are written even
            // if the close is then cancelled.
            SaveConfiguration();
            return base.QueryClose(out canClose);
        }

        private void SaveConfiguration()
        {
            if (_configuration == null) return;
            try
            {
                // Each control with non-null Settings has its entries copied, keys and values
                // converted to strings, into a new collection stored under the control's Name; any
                // exception is traced and swallowed so closing continues.
                foreach (BaseSidekickControl sidekickControl in _controls)
                {
                    if (sidekickControl.Settings != null)
                    {
                        KeyValueConfigurationCollection sidekickSettings = new KeyValueConfigurationCollection();

                        foreach (DictionaryEntry entry in sidekickControl.Settings)
                            sidekickSettings.Add(entry.Key.ToString(), entry.Value.ToString());

                        _configuration.UpdateSidekickSettings(sidekickControl.Name, sidekickSettings);
                    }
                }
                _configuration.Save();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error saving configuration: {0}\r\n{1}", ex.Message, ex.StackTrace);
            }
        }

        private void InitializeDynamicCommands(IVsUIShell uiShell, OleMenuCommandService mcs)
        {
            // Nothing is created without configuration or a Sidekicks section, and _controls is
            // allocated only past this check.
            if (_configuration == null || _configuration.Sidekicks == null) return;
            _controls = new List<BaseSidekickControl>();
            // index grows only when a ShowSidekickCommand is built, so entries that are skipped or
            // whose control fails to load take no index; with sidekicks A (not in the menu), B and
            // C, B gets 0 and C gets 1.
            int index = 0;
            foreach (SidekickConfiguration sidekickConfiguration in _configuration.Sidekicks)
            {
                // Each entry has its own try block, so a sidekick that fails to load is traced and
                // the remaining ones are still added.
                try
                {
                    if (!sidekickConfiguration.AddToVSMenu) continue;
                    BaseSidekickControl control = GetControl(sidekickConfiguration);
                    ShowSidekickCommand command = new ShowSidekickCommand(uiShell, index++, control, sidekickConfiguration.Name);
                    mcs.AddCommand(command.Command);
                    _commands.Add(command);
                    Trace.TraceInformation("Added sidekick command {0}", sidekickConfiguration.Name);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error while loading {0}: {1}\r\n{2}", sidekickConfiguration.Name, ex.Message, ex.StackTrace);
                }
            }
        }

        private BaseSidekickControl GetControl(SidekickConfiguration sidekickConfiguration)
        {
            // Assembly path and type name come straight from configuration; each failing step
            // throws, and InitializeDynamicCommands catches that per entry.
            Assembly assembly = Assembly.LoadFrom(sidekickConfiguration.Assembly);
            if (assembly == null) throw new Exception("Failed to load sidekick assembly:" + sidekickConfiguration.Assembly);
            Type controlType = assembly.GetType(sidekickConfiguration.Type);
            if (controlType == null) throw new Exception("Failed to load sidekick type:" + sidekickConfiguration.Type);
            BaseSidekickControl control = Activator.CreateInstance(controlType) as BaseSidekickControl;
            if (control == null) throw new Exception("Failed to create sidekick instance");
            // The control joins _controls before its settings and name are applied, so if copying
            // settings throws, it remains in _controls without a menu command.
            _controls.Add(control);
            if (sidekickConfiguration.Settings != null)
            {
                StringDictionary settings = new StringDictionary();
                foreach (KeyValueConfigurationElement setting in sidekickConfiguration.Settings)
                    settings.Add(setting.Key, setting.Value);
                control.Settings = settings;
            }
            control.Name = sidekickConfiguration.Name;
            return control;
        }

        /// <summary>
        /// A load failure leaves _configuration null, and SettingsStorage is not loaded from
        /// it.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                _configuration = new ApplicationConfiguration(VisualStudioVersion.VisualStudio2005);
                // A configuration without a Sidekicks section also skips loading SettingsStorage,
                // yet _configuration stays set.
                if (_configuration.Sidekicks == null)
                    return;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error while loading configuration: {0}\r\n{1}", ex.Message, ex.StackTrace);
                return;
            }
            SettingsStorage.Settings.Load(_configuration);
        }

        public int IdBmpSplash(out uint pIdBmp)
        {
            pIdBmp = 0;
            return VSConstants.S_OK;
        }

        public int IdIcoLogoForAboutbox(out uint pIdIco)
        {
            pIdIco = 400;
            return VSConstants.S_OK;
        }

        public int OfficialName(out string pbstrName)
        {
            pbstrName = this.GetResourceString("110");
            return VSConstants.S_OK;
        }

        public int ProductDetails(out string pbstrProductDetails)
        {
            pbstrProductDetails = this.GetResourceString("112");
            return VSConstants.S_OK;
        }

        public int ProductID(out string pbstrPID)
        {
            pbstrPID = this.GetResourceString("113");
            return VSConstants.S_OK;
        }

        private string GetResourceString(string resourceName)
        {
            string resourceValue;
            // The string is looked up in this package's resources through the shell resource
            // manager; a missing service throws, and ThrowOnFailure turns a failing HRESULT into
            // an exception, so callers never get an unchecked result.
            IVsResourceManager resourceManager = (IVsResourceManager)this.GetService(typeof(SVsResourceManager));

            if (resourceManager == null)
            {
                throw new InvalidOperationException("Could not get SVsResourceManager service. Make sure that the package is sited before calling this method");
            }

            // GetType().GUID yields the Guid attribute on MainPackage, which identifies whose
            // resources are searched.
            Guid pkgGuid = this.GetType().GUID;

            int hr = resourceManager.LoadResourceString(ref pkgGuid, -1, resourceName, out resourceValue);

            ErrorHandler.ThrowOnFailure(hr);

            return resourceValue;
        }

        private void MenuItemCallback(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The running document table callbacks, and the selection callbacks other than
        /// OnCmdUIContextChanged, return S_OK without acting.
        /// </summary>
        public int OnAfterAttributeChange(uint docCookie, uint grfAttribs)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterSave(uint docCookie)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            return VSConstants.S_OK;
        }

        private void ShowCodeReviewToolWindow()
        {
        }

        private bool TfsVersionControlEnabled
        {
            get { return _versionControlPackageEnabled; }
        }

        private bool StartMonitoringPackageSelection()
        {
            if (_cookiePackageSelection != 0) return false;
            // The flag is cleared first, so every early false return leaves version control
            // treated as inactive.
            _versionControlPackageEnabled = false;

            // Get VS package selection monitoring service
            IVsMonitorSelection selectionMonitoringService = GetService( typeof( IVsMonitorSelection ) ) as IVsMonitorSelection;
            if (selectionMonitoringService == null) return false;
            Guid guidVersionControlPackage = GuidList.guidTfsVersionControlPkg;
            _cookieVersionControlPackage = 0;
            // The UI context cookie is resolved from the version control package GUID; if that
            // fails the package is never advised and the flag stays false.
            if (selectionMonitoringService.GetCmdUIContextCookie( ref guidVersionControlPackage, out _cookieVersionControlPackage ) != VSConstants.S_OK) return false;
            // Get initial state
            int state;
            // The initial state is read once here; later changes arrive through
            // OnCmdUIContextChanged.
            selectionMonitoringService.IsCmdUIContextActive( _cookieVersionControlPackage, out state );
            _versionControlPackageEnabled = state != 0;
            // Register as selection event sink
            return selectionMonitoringService.AdviseSelectionEvents( this, out this._cookiePackageSelection ) == VSConstants.S_OK;
        }

        private bool EndMonitoringPackageSelection()
        {
            // Unregister as selection event sink
            if (_cookiePackageSelection == 0) return false;
            IVsMonitorSelection selectionMonitoringService = GetService( typeof( IVsMonitorSelection ) ) as IVsMonitorSelection;
            if (selectionMonitoringService == null) return false;
            return selectionMonitoringService.UnadviseSelectionEvents( this._cookiePackageSelection ) == VSConstants.S_OK;
        }

        public int OnCmdUIContextChanged( uint dwCmdUICookie, int fActive )
        {
            // Only the version control context is handled; sidekick commands are left untouched
            // here, so their visibility changes only on connect or disconnect.
            if(_cookieVersionControlPackage == dwCmdUICookie)
            {
                _versionControlPackageEnabled = fActive != 0;
                foreach (VsipCommand command in _commands)
                {
                    // The is BuildTypeCommand test matches every subclass, so EnableEditBuildType
                    // governs all build type commands together.
                    if (command is SearchSceCommand)
                        command.Visible = SettingsStorage.Settings.EnableSearch && TfsVersionControlEnabled;
                    else if (command is ShowCodeReviewCommand)
                        command.Visible = SettingsStorage.Settings.EnableCodeReview && TfsVersionControlEnabled;
                    else if (command is BuildTypeCommand)
                        command.Visible = SettingsStorage.Settings.EnableEditBuildType && TfsVersionControlEnabled;
                }
            }
            return VSConstants.S_OK;
        }

        public int OnElementValueChanged( uint elementid, object varValueOld, object varValueNew )
        {
            return VSConstants.S_OK;
        }

        public int OnSelectionChanged( IVsHierarchy pHierOld, UInt32 itemidOld, IVsMultiItemSelect pMISOld, ISelectionContainer pSCOld, IVsHierarchy pHierNew, UInt32 itemidNew, IVsMultiItemSelect pMISNew, ISelectionContainer pSCNew )
        {
            return VSConstants.S_OK;
        }

        private void InitializeTeamContext()
        {
            IVsExtensibility extensibility = GetService(typeof(IVsExtensibility)) as IVsExtensibility;
            // The DTE is reached through the extensibility globals object and cast to DTE2 for the
            // context constructor.
            DTE2 dte = extensibility.GetGlobalsObject(null).DTE as DTE2;

            _teamContext = new TeamFoundationContext(this, dte);
            // Handlers are attached before the context's Initialize, so events raised during that
            // call are received.
            _teamContext.Connected += TeamContextConnected;
            _teamContext.Disconnected += TeamContextDisconnected;
            _teamContext.VersionControlSelectionChanged += VersionItemChanged;
            _teamContext.Initialize();
        }

        void VersionItemChanged(object sender, EventArgs e)
        {
            // Returns early unless dynamic history is on for at least one item kind, the explorer
            // is connected, exactly one item is selected and a history window exists.
            if (!SettingsStorage.Settings.EnableDynamicHistoryFolders && !SettingsStorage.Settings.EnableDynamicHistoryFiles) return;

            if (!_teamContext.VersionControlExt.Explorer.Connected) return;

            if (_teamContext.VersionControlExt.Explorer.SelectedItems == null) return;
            if (_teamContext.VersionControlExt.Explorer.SelectedItems.Length != 1) return;

            if (_teamContext.VersionControlExt.History == null) return;

            HistoryWindowUpdate update = new HistoryWindowUpdate(_teamContext.VersionControlExt.History);
            if (!update.IsAllowed()) return;

            VersionControlExplorerItem item = _teamContext.VersionControlExt.Explorer.SelectedItems[0];

            // && binds tighter than ||, so this reads as folders enabled with a folder selected,
            // or files enabled with a file selected; with folders on and files off, a selected
            // file gets no update.
            if (SettingsStorage.Settings.EnableDynamicHistoryFolders && item.IsFolder ||
                SettingsStorage.Settings.EnableDynamicHistoryFiles && !item.IsFolder)
                update.Perform(_teamContext.VersionControlServer, item);
        }

        void TeamContextConnected(object sender, EventArgs e)
        {
            foreach (VsipCommand command in _commands)
            {
                // Every command receives the same context before its visibility is set, and all
                // commands are enabled whatever visibility they end up with.
                command.Initialize(_teamContext);
                if (command is SearchSceCommand)
                    command.Visible = SettingsStorage.Settings.EnableSearch && TfsVersionControlEnabled;
                else if (command is ShowCodeReviewCommand)
                    command.Visible = SettingsStorage.Settings.EnableCodeReview && TfsVersionControlEnabled;
                else if (command is BuildTypeCommand)
                    command.Visible = SettingsStorage.Settings.EnableEditBuildType && TfsVersionControlEnabled;
                else if (command is ShowCodeReviewSidekickCommand)
                    command.Visible = TfsVersionControlEnabled;
                else if (command is ShowSidekickCommand)
                    command.Visible = TfsVersionControlEnabled;
                command.Enabled = true;
            }
        }

        void TeamContextDisconnected(object sender, EventArgs e)
        {
            foreach (VsipCommand command in _commands)
            {
                if (command is SearchSceCommand)
                    command.Visible = SettingsStorage.Settings.EnableSearch && TfsVersionControlEnabled;
                else if (command is ShowCodeReviewCommand)
                    command.Visible = SettingsStorage.Settings.EnableCodeReview && TfsVersionControlEnabled;
                else if (command is BuildTypeCommand)
                    command.Visible = SettingsStorage.Settings.EnableEditBuildType && TfsVersionControlEnabled;
                else if (command is ShowCodeReviewSidekickCommand)
                    command.Visible = TfsVersionControlEnabled;
                else if (command is ShowSidekickCommand)
                    command.Visible = TfsVersionControlEnabled;
                // Visibility is recomputed with the same rules as on connect, but every command is
                // disabled, and Initialize is not called again, so commands keep the context they
                // last received.
                command.Enabled = false;
            }
        }
    }
}
