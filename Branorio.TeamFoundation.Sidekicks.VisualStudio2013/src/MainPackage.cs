/*
 * Visual Studio package that, once sited, watches the version control package's UI context, loads
 * the configuration assembly and application configuration, registers fixed and
 * configuration-driven menu commands, and then creates the team context. Connect and disconnect
 * events from that context set each command's visibility and enabled state. Visibility combines
 * the settings flags with whether the version control UI context is active, and it is recomputed
 * again whenever that context changes. A selection change in the source control explorer can push
 * the selected item into the history window when the dynamic history settings allow it. On close,
 * each loaded sidekick control's settings are written back into the configuration and saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.Design;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Branorio.TeamFoundation.Configuration;
using Branorio.TeamFoundation.Controls;
using Branorio.TeamFoundation.Controllers;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.Commands;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.Settings;
using Branorio.TeamFoundation.Sidekicks.VisualStudio.ToolWindows;
using EnvDTE80;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TeamFoundation.VersionControl;
using IServiceProvider = System.IServiceProvider;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
  /// <summary>
  /// The package exposed by this assembly.
  ///
  /// It registers the sidekick commands and tool windows, monitors the version control
  /// package context to show or hide the commands, and loads the sidekicks listed in the
  /// application configuration.
  /// </summary>
  /// 
  [ProvideLoadKey("Standard", "3.0", "Team Foundation Sidekicks", "Branorio Corporation", 1)]
  [PackageRegistration(UseManagedResourcesOnly = true)]
  [InstalledProductRegistration("#110", "#112", "3.0", IconResourceID = 400)]
  [ProvideOptionPage(typeof (OptionsPageGeneral), "Team Foundation Sidekicks", "General", 120, 121, true, NoShowAllView = false, SupportsProfiles = true)]
  [Guid("dfd5151b-6a8e-43ad-9aaa-4a5eeb6a1a15")]

  [ProvideToolWindow(typeof (SidekickToolWindow), MultiInstances = false, Height = 600, Width = 800, Transient = true, 
    Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Window = "{ecdd9ee0-ac6b-11d0-89f9-00a0c9110055}")]

  [ProvideMenuResource(1000, 1)]
  [ProvideProfile(typeof (OptionsPageGeneral), "Team Foundation Sidekicks", "General", 120, 121, true, DescriptionResourceID = 120)]
  [ProvideAutoLoad(UIContextGuids80.NoSolution)]

  [ProvideToolWindow(typeof (CodeReviewToolWindow), MultiInstances = false, Height = 600, Width = 800, Transient = true,
    Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Window = "{ecdd9ee0-ac6b-11d0-89f9-00a0c9110055}")]
  [ProvideToolWindowVisibility(typeof(CodeReviewToolWindow), "{adfc4e64-0397-11d1-9f4e-00a0c911004f}")]
  public sealed class MainPackage 
    : 
      Package, IVsInstalledProduct, IVsSelectionEvents
  {
    private bool _versionControlPackageEnabled; // Is TFS monitor context active?
    private uint _cookieVersionControlPackage;  // TFS Version Control Package
    private uint _cookiePackageSelection;   // SourceControl package context monitoring
    /// <summary>
    /// Created in InitializeTeamContext; its Connected and Disconnected events drive the enabled
    /// state of every command in _commands.
    /// </summary>
    private TeamFoundationContext _teamContext;
    /// <summary>
    /// Stays null when loading fails; SaveConfiguration and InitializeDynamicCommands both do
    /// nothing while it is null.
    /// </summary>
    private ApplicationConfiguration _configuration;
    /// <summary>
    /// Created by InitializeDynamicCommands once a configuration has loaded; SaveConfiguration
    /// walks it whenever a configuration exists.
    /// </summary>
    private List<BaseSidekickControl> _controls;

    #region Source Control Singleton Methods
    /// <summary>
    /// Reaches the DTE automation object through the extensibility service's globals object, and
    /// subscribes all three handlers before calling Initialize, so any event raised during
    /// initialization already has a handler.
    /// </summary>
    private void InitializeTeamContext()
    {
      IVsExtensibility ext = GetService(typeof(IVsExtensibility)) as IVsExtensibility;
      DTE2 dte = ext.GetGlobalsObject(null).DTE as DTE2;

      _teamContext = new TeamFoundationContext(this, dte);
      _teamContext.Connected += TeamContextConnected;
      _teamContext.Disconnected += TeamContextDisconnected;
      _teamContext.VersionControlSelectionChanged += VersionItemChanged;
      _teamContext.Initialize();
    }

    /// <summary>
    /// A chain of early exits; the history window is updated only when at least one dynamic history
    /// setting is on, the explorer is connected, exactly one item is selected, a history view
    /// exists and HistoryWindowUpdate allows the update.
    /// </summary>
    private void VersionItemChanged(object sender, EventArgs e)
    {
      if (!SettingsStorage.Settings.EnableDynamicHistoryFolders && !SettingsStorage.Settings.EnableDynamicHistoryFiles)
        return;

      if (!_teamContext.VersionControlExt.Explorer.Connected)
        return;

      if (_teamContext.VersionControlExt.Explorer.SelectedItems == null)
        return;

      if (_teamContext.VersionControlExt.Explorer.SelectedItems.Length != 1)
        return;

      if (_teamContext.VersionControlExt.History == null)
        return;

      HistoryWindowUpdate historyWindowUpdate = new HistoryWindowUpdate(_teamContext.VersionControlExt.History);
      if (!historyWindowUpdate.IsAllowed())
        return;

      VersionControlExplorerItem item = _teamContext.VersionControlExt.Explorer.SelectedItems[0];

      // The first check only proved that one of the two settings is on; these two checks match it
      // to the item kind, so with folder history off and file history on, a selected folder stops
      // here while a file goes on.
      if (!SettingsStorage.Settings.EnableDynamicHistoryFolders && item.IsFolder)
        return;

      if (!SettingsStorage.Settings.EnableDynamicHistoryFiles && !item.IsFolder)
        return;

      if (item.PendingChange != null && item.PendingChange.IsAdd)
        return;

      historyWindowUpdate.Perform(_teamContext.VersionControlServer, item);
    }

    /// <summary>
    /// Hands the current context to every command, then sets visibility by command kind; the type
    /// tests run in order and the first match wins, so a command matching none keeps its current
    /// visibility. Every command ends up enabled, though SearchSceCommand still recomputes its own
    /// enabled state when it runs.
    /// </summary>
    private void TeamContextConnected(object sender, EventArgs e)
    {
      foreach (VsipCommand command in _commands)
      {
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

    /// <summary>
    /// Uses the same visibility rules as the connect handler but does not call Initialize, so
    /// commands keep the last context they were given; every command is disabled.
    /// </summary>
    private void TeamContextDisconnected(object sender, EventArgs e)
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

        command.Enabled = false;
      }
    }

    #endregion

    #region TFS Package Selection Singleton methods
    private bool TfsVersionControlEnabled { get { return _versionControlPackageEnabled; } }

    /// <summary>
    /// Returns false with no effect if events are already advised, which a nonzero selection cookie
    /// shows. Otherwise it clears the enabled flag, gets the UI context cookie for the version
    /// control package, records whether that context is already active, and registers this package
    /// for selection events. A failure before the active check returns false with the flag still
    /// false.
    /// </summary>
    private bool StartMonitoringPackageSelection()
    {
      if (_cookiePackageSelection != 0)
        return false;

      _versionControlPackageEnabled = false;

      // ReSharper disable once SuspiciousTypeConversion.Global
      IVsMonitorSelection monSel = GetService(typeof(IVsMonitorSelection)) as IVsMonitorSelection;
      if (monSel == null)
        return false;

      Guid packageGuid = GuidList.guidTfsVersionControlPkg;
      _cookieVersionControlPackage = 0;
      if (monSel.GetCmdUIContextCookie(ref packageGuid, out _cookieVersionControlPackage) != VSConstants.S_OK)
        return false;

      // Is the package active at start? If active, initialize the variables:

      int fActive;
      monSel.IsCmdUIContextActive(_cookieVersionControlPackage, out fActive);
      _versionControlPackageEnabled = fActive != 0;

      // The selection cookie stored here is what EndMonitoringPackageSelection unadvises with, and
      // it is the guard against advising twice.
      return monSel.AdviseSelectionEvents(this, out _cookiePackageSelection) == VSConstants.S_OK;
    }

    /// <summary>
    /// Returns false when monitoring never started or the selection service is missing; otherwise
    /// it reports whether unadvising with the stored cookie succeeded.
    /// </summary>
    private bool EndMonitoringPackageSelection()
    {
      if (_cookiePackageSelection == 0)
        return false;

      // ReSharper disable once SuspiciousTypeConversion.Global
      IVsMonitorSelection monSel = GetService(typeof(IVsMonitorSelection)) as IVsMonitorSelection;
      if (monSel == null)
        return false;

      return monSel.UnadviseSelectionEvents(_cookiePackageSelection) == VSConstants.S_OK;
    }

    /// <summary>
    /// The shell calls this for every UI context change; only the version control package's cookie
    /// is acted on. Only the three setting-gated command kinds are refreshed here.
    /// ShowSidekickCommand and ShowCodeReviewSidekickCommand keep the visibility set at the last
    /// connect or disconnect, and enabled state is left unchanged.
    /// </summary>
    public int OnCmdUIContextChanged(uint dwCmdUICookie, int fActive)
    {
      if (_cookieVersionControlPackage != dwCmdUICookie)
        return VSConstants.S_OK;

      _versionControlPackageEnabled = (fActive != 0);

      foreach (VsipCommand command in _commands)
      {
        if (command is SearchSceCommand)
          command.Visible = SettingsStorage.Settings.EnableSearch && TfsVersionControlEnabled;
        else if (command is ShowCodeReviewCommand)
          command.Visible = SettingsStorage.Settings.EnableCodeReview && TfsVersionControlEnabled;
        else if (command is BuildTypeCommand)
          command.Visible = SettingsStorage.Settings.EnableEditBuildType && TfsVersionControlEnabled;
      }

      return VSConstants.S_OK;
    }
    #endregion

    #region not used IVsSelectionEvents methods
    /// <summary>
    /// Required by IVsSelectionEvents; this callback and OnSelectionChanged just report success.
    /// </summary>
    public int OnElementValueChanged(uint elementid, object varValueOld, object varValueNew)
    {
      return VSConstants.S_OK;
    }

    public int OnSelectionChanged(IVsHierarchy pHierOld, uint itemidOld, IVsMultiItemSelect pMISOld, ISelectionContainer pSCOld,
      IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew, ISelectionContainer pSCNew)
    {
      return VSConstants.S_OK;
    }
    #endregion
    /// <summary>
    /// Every registered command, fixed and dynamic, in registration order; the connect, disconnect
    /// and UI context handlers walk this list.
    /// </summary>
    private List<VsipCommand> _commands = new List<VsipCommand>();
    /// <summary>
    /// Default constructor of the package.
    /// Inside this method you can place any initialization code that does not require 
    /// any Visual Studio service because at this point the package object is created but 
    /// not sited yet inside Visual Studio environment. The place to do all the other 
    /// initialization is the Initialize method.
    /// </summary>
    public MainPackage()
    {
    }
    /// <summary>
    /// Called when the Package is being released.
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
      // Unadvising matters because the shell otherwise keeps a reference to this package as an
      // event sink; it runs before the base disposal releases the services it asks for.
      if (disposing)
        EndMonitoringPackageSelection();
      base.Dispose(disposing);
    }
    #region Package Members
    /////////////////////////////////////////////////////////////////////////////
    // Overriden Package Implementation
    /////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Initialization of the package; this method is called right after the package is sited, so this is the place
    /// where you can put all the initialization code that rely on services provided by VisualStudio.
    /// </summary>
    /// 
    protected override void Initialize()
    {
      // Order matters: monitoring starts first so the version control flag is known before any
      // visibility is computed. The configuration assembly and settings load before the commands,
      // so InitializeDynamicCommands can read _configuration. The team context comes last so its
      // handlers find every command in _commands. Any exception is traced and rethrown to the
      // shell.
      try
    {
        Trace.TraceInformation("Initializing {0}", ToString());
        base.Initialize();

        // Start monitoring the TFS package selection
        StartMonitoringPackageSelection();

        LoadReferencedAssemblies();
        LoadSettings();
        InitializeCommands();

        InitializeTeamContext();
      }
      catch (Exception e)
      {
        Trace.TraceError("Error initializing {0}: {1}\r\n{2}", ToString(), e.Message, e.StackTrace);
        throw;
      }
    }

    /// <summary>
    /// Finds this assembly's folder by turning its CodeBase URI into a local path and loads the
    /// configuration assembly from that folder. It then hooks AssemblyResolve, so later failed
    /// lookups of that assembly by name reach the copy already loaded.
    /// </summary>
    private void LoadReferencedAssemblies()
    {
      Assembly asm = Assembly.GetExecutingAssembly();
      Uri uri = new Uri(asm.CodeBase);

      string parsedUrl = Path.GetDirectoryName(uri.LocalPath);
      Assembly.LoadFrom(Path.Combine(parsedUrl, "Branorio.TeamFoundation.Configuration.dll"));
    Trace.TraceInformation("Explicitly loaded configuration assembly");

      AppDomain.CurrentDomain.AssemblyResolve += CustomAssemblyResolve;
    }

    private Assembly CustomAssemblyResolve(object sender, ResolveEventArgs args)
    {
      // Lower-casing makes the substring match ignore case, and matching on the full display name
      // means any version or key of that assembly resolves to the same loaded copy. Returning null
      // leaves every other failed lookup unresolved by this handler.
      string lowercase = args.Name.ToLower();
      if (!lowercase.Contains("branorio.teamfoundation.configuration"))
        return null;

    Trace.TraceInformation("Custom resolve for configuration assembly");
      return Assembly.GetAssembly(typeof (ApplicationConfiguration));
    }

    /// <summary>
    /// Each command is added to the shell's menu command service, which routes invocations to it,
    /// and also kept in _commands so the package can change its visibility and enabled state later.
    /// Dynamic sidekick commands are appended after the fixed ones.
    /// </summary>
    private void InitializeCommands()
    {
      IVsUIShell uiShell = GetGlobalService(typeof(IVsUIShell)) as IVsUIShell;
      OleMenuCommandService mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;

      VsipCommand command = new SearchSceCommand(uiShell);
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

      command = new ShowCodeReviewSidekickCommand(uiShell);
      mcs.AddCommand(command.Command);
      _commands.Add(command);

      InitializeDynamicCommands(uiShell, mcs);
    }

    /// <summary>
    /// Sidekick settings are written on every close query, before the base implementation answers.
    /// </summary>
    protected override int QueryClose(out bool canClose)
    {
      SaveConfiguration();
      return base.QueryClose(out canClose);
    }

    /// <summary>
    /// Copies each control's Settings entries into a key/value collection, converting keys and
    /// values with ToString, and stores that collection under the control's Name. It then saves the
    /// whole configuration once. Controls whose Settings is null leave their stored entries as they
    /// were. Any exception is traced and swallowed so closing goes on; an exception before Save
    /// means nothing is saved.
    /// </summary>
    private void SaveConfiguration()
    {
      if (_configuration == null)
        return;

      try
      {
        foreach (BaseSidekickControl control in _controls)
        {
          if (control.Settings != null)
          {
            KeyValueConfigurationCollection cfg = new KeyValueConfigurationCollection();
            foreach (DictionaryEntry setting in control.Settings)
            {
              cfg.Add(setting.Key.ToString(), setting.Value.ToString());
            }
            _configuration.UpdateSidekickSettings(control.Name, cfg);
          }
        }

        _configuration.Save();
      }
      catch (Exception e)
      {
        Trace.TraceError("Error saving configuration: {0}\r\n{1}", e.Message, e.StackTrace);
      }
    }

    /// <summary>
    /// Only sidekicks flagged AddToVSMenu get a control and a command. Each sidekick has its own
    /// try block, so one that fails to load is traced and skipped while the rest still load.
    /// </summary>
    private void InitializeDynamicCommands(IVsUIShell uiShell, OleMenuCommandService mcs)
    {
      // Without a configuration _controls stays null.
      if (_configuration == null || _configuration.Sidekicks == null)
        return;

      _controls = new List<BaseSidekickControl>();

      int counter = 0;
      foreach(SidekickConfiguration sidekickConfiguration in _configuration.Sidekicks)
      {
        try
        {
          if (!sidekickConfiguration.AddToVSMenu)
            continue;

          BaseSidekickControl control = GetControl(sidekickConfiguration);
          // counter++ is evaluated only after GetControl succeeds, so indexes stay contiguous over
          // the sidekicks that load: with A not on the menu, B loading and C failing, B gets 0 and
          // the next sidekick that loads gets 1.
          ShowSidekickCommand command = new ShowSidekickCommand(uiShell, counter++, control, sidekickConfiguration.Name);
          mcs.AddCommand(command.Command);
          _commands.Add(command);
          Trace.TraceInformation("Added sidekick command {0}", sidekickConfiguration.Name);
        }
        catch (Exception e)
        {
          Trace.TraceError("Error while loading {0}: {1}\r\n{2}", sidekickConfiguration.Name, e.Message, e.StackTrace);
        }
      }
    }

    /// <summary>
    /// Loads the assembly from the configured path, finds the configured type by name and creates
    /// it with its parameterless constructor. The as-cast yields null when the type is not a
    /// BaseSidekickControl, and each failed step becomes an exception for the caller to trace.
    /// </summary>
    private BaseSidekickControl GetControl(SidekickConfiguration sidekickConfiguration)
    {
      Assembly assembly = Assembly.LoadFrom(sidekickConfiguration.Assembly);
      if (assembly == null)
        throw new Exception("Failed to load sidekick assembly:" + sidekickConfiguration.Assembly);

      Type type = assembly.GetType(sidekickConfiguration.Type);
      if (type == null)
        throw new Exception("Failed to load sidekick type:" + sidekickConfiguration.Type);

      BaseSidekickControl control = Activator.CreateInstance(type) as BaseSidekickControl;
      if (control == null)
        throw new Exception("Failed to create sidekick instance");

      // The control joins _controls before its settings and name are set, so an exception below
      // leaves it in the list with no command.
      _controls.Add(control);

      if (sidekickConfiguration.Settings != null)
      {
        // StringDictionary keys ignore case, so two configured keys differing only in case make
        // Add throw, which fails this sidekick.
        StringDictionary stringDictionary = new StringDictionary();
        foreach (KeyValueConfigurationElement item in sidekickConfiguration.Settings)
        {
          stringDictionary.Add(item.Key, item.Value);
        }
        control.Settings = stringDictionary;
      }

      control.Name = sidekickConfiguration.Name;

      return control;
    }

    private void LoadSettings()
    {
      try
      {
        // A configuration that fails to load leaves the settings storage unloaded, keeping
        // whatever it already held.
        _configuration = new ApplicationConfiguration(VisualStudioVersion.Vs2013);

        // A configuration with no sidekicks stays in _configuration, but SettingsStorage is not
        // loaded from it, the same as a failed load.
        if (_configuration.Sidekicks == null)
          return;
      }
      catch (Exception e)
      {
        Trace.TraceError("Error while loading configuration: {0}\r\n{1}", e.Message, e.StackTrace);
        return;
      }

      SettingsStorage.Settings.Load(_configuration);
    }
    #endregion

    #region IVsInstalledProduct Members

    public int IdBmpSplash(out uint pIdBmp)
    {
      pIdBmp = 0;
      return VSConstants.S_OK;
    }

    public int IdIcoLogoForAboutbox(out uint pIdIco)
    {
      // 400 matches the IconResourceID given in the InstalledProductRegistration attribute.
      pIdIco = 400;
      return VSConstants.S_OK;
    }

    public int OfficialName(out string pbstrName)
    {
      // Resource names 110 and 112 are the ones the InstalledProductRegistration attribute
      // references as #110 and #112.
      pbstrName = GetResourceString("110");
      return VSConstants.S_OK;
    }

    public int ProductDetails(out string pbstrProductDetails)
    {
      pbstrProductDetails = GetResourceString("112");
      return VSConstants.S_OK;
    }

    public int ProductID(out string pbstrPID)
    {
      pbstrPID = GetResourceString("113");
      return VSConstants.S_OK;
    }

    /// <summary>
    /// Looks the string up in this package's resources, identified by the GUID from the package
    /// type's Guid attribute. ErrorHandler.ThrowOnFailure turns a failing HRESULT into an
    /// exception, so callers get either a value or an exception.
    /// </summary>
    private string GetResourceString(string resourceName)
    {
      string resourceValue;
      IVsResourceManager resourceManager = (IVsResourceManager)GetService(typeof(SVsResourceManager));
      if (resourceManager == null)
      {
        throw new InvalidOperationException("Could not get SVsResourceManager service. Make sure that the package is sited before calling this method");
      }
      Guid packageGuid = this.GetType().GUID;
      int hr = resourceManager.LoadResourceString(ref packageGuid, -1, resourceName, out resourceValue);
      ErrorHandler.ThrowOnFailure(hr);
      return resourceValue;
    }

    #endregion

    #region Package Members

    private void MenuItemCallback(object sender, EventArgs e)
    {
    }
    #endregion
  }
}
