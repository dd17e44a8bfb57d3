/*
 * Runs StyleCop as a Team Foundation check-in policy over the C# files added or edited in a
 * pending check-in. Evaluate asks the Visual Studio solution, via the DTE fetched in Initialize,
 * for the files of each collected project, groups the checked changes by project, and fails if any
 * C# file belongs to none of them. Otherwise ExecuteSourceAnalysis writes the stored settings to a
 * settings file, runs StyleCopConsole, and OnViolationEncountered files each violation under its
 * project; any violation fails the policy. Activate shows the violations or external files from
 * the last evaluation, and Edit changes the stored settings through StyleCop's settings dialog.
 */
using System;
 using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.ComponentModel.Design;
using System.Diagnostics;
using Microsoft.TeamFoundation.VersionControl.Client;
using EnvDTE;
using Microsoft.Win32;
using StyleCop;
using Configuration = StyleCop.Configuration;

using System.Windows.Forms;

namespace Branorio.TeamFoundation.StyleCop {
    /// <summary>
    /// Of the instance fields, only _sourceCodeAnalysisSettings is not marked NonSerialized, so the
    /// settings text is the only instance state the serializer keeps; the other fields are rebuilt
    /// by Initialize and Evaluate.
    /// </summary>
    [Serializable()]
    public class Policy : PolicyBase {
        /// <summary>
        /// Set in Initialize; stays null when the check-in offers no DTE service, and Evaluate then
        /// reports a failure instead of analyzing.
        /// </summary>
        [NonSerialized()]
        private _DTE _dte;
        /// <summary>
        /// Text of the StyleCop settings document, filled by Edit and written out before each
        /// analysis.
        /// </summary>
        private string _sourceCodeAnalysisSettings;

        /// <summary>
        /// Lowercased-project-free list of checked C# files found in no collected project; any
        /// entry fails the evaluation before StyleCop runs.
        /// </summary>
        [NonSerialized()]
        private List<string> _externalFiles;
        /// <summary>
        /// Maps a lowercased file path to the project name it was grouped under, so violations can
        /// be filed by project.
        /// </summary>
        [NonSerialized()]
        private Dictionary<string, string> _fileProjectMap;
        /// <summary>
        /// Violations of the last analysis, keyed by project name, or by the file name when no
        /// project is known for it.
        /// </summary>
        [NonSerialized()]
        private Dictionary<string, List<ViolationEventArgs>> _violations;

        public override string Type {
            get {
                return "C# StyleCop";
            }
        }

        public override string TypeDescription {
            get {
                return "C# StyleCop integrated check-in policy";
            }
        }

        public override string Description {
            get {
                return "C# StyleCop integrated check-in policy";
            }
        }

        /// <summary>
        /// Must run before Evaluate, because it is the only place _dte is set.
        /// </summary>
        public override void Initialize(IPendingCheckin pendingCheckin) {
            Trace.TraceInformation("Initialize");
            base.Initialize(pendingCheckin);
            PendingCheckin.PendingChanges.CheckedPendingChangesChanged += new EventHandler(PendingChangesChanged);
            // The check-in is cast to IServiceProvider, which throws if it is not one; the "as"
            // then yields null if the service is not a _DTE.
            _dte = ((IServiceProvider)pendingCheckin).GetService(typeof(_DTE)) as _DTE;
        }

        public override void Dispose() {
            Trace.TraceInformation("Dispose");
            // Removal with a new delegate works because delegates compare equal when target and
            // method match.
            PendingCheckin.PendingChanges.CheckedPendingChangesChanged -= new EventHandler(PendingChangesChanged);
            base.Dispose();
        }

        private void PendingChangesChanged(object sender, EventArgs e) {
            Trace.TraceInformation("PendingChangesChanged");
        }

        /// <summary>
        /// Evaluate resets all result collections, so state raised here replaces what Activate
        /// would show.
        /// </summary>
        private void EvaluateAgain() {
            PolicyFailure[] failures = Evaluate();
            this.OnPolicyStateChanged(failures);
        }

        /// <summary>
        /// Only one of the two lists can be non-empty after an evaluation, since Evaluate returns
        /// on external files before analysis; failures of other kinds, or of another policy, go to
        /// the base.
        /// </summary>
        public override void Activate(PolicyFailure failure) {
            if (failure.Policy == this && _violations != null && _violations.Count > 0) {
                using (Form details = new DetailsForm(_violations)) {
                    details.ShowDialog();
                }
            } else if (failure.Policy == this && _externalFiles != null && _externalFiles.Count > 0) {
                using (Form externalFiles = new ExternalFilesForm(_externalFiles)) {
                    externalFiles.ShowDialog();
                }
            } else {
                base.Activate(failure);
            }
        }

        public override bool Edit(IPolicyEditArgs policyEditArgs) {
            Trace.TraceInformation("Edit IsNew {0}", policyEditArgs.IsNew);
            try {
                // GetTempFileName creates an empty file, which either branch below then fills.
                string temporarySettingsPath = Path.GetTempFileName();
                if (policyEditArgs.IsNew) {
                    Trace.TraceInformation("Edit for new policy; empty settings written at {0}", temporarySettingsPath);
                    // A new policy starts from StyleCop's empty settings, in a file that exists before
                    // the dialog opens, so that a write by the dialog shows the settings were saved.
                    WritableSettings.NewDocument().Save(temporarySettingsPath);
                } else {
                    Trace.TraceInformation("Edit existing policy; edit settings file at {0}", temporarySettingsPath);
                    // An existing policy hands its stored settings text to the dialog through this
                    // file.
                    using (StreamWriter writer = File.CreateText(temporarySettingsPath)) {
                        writer.Write(_sourceCodeAnalysisSettings);
                        writer.Close();
                    }
                }
                // Taken after the file is written, so a later, different time can only come from
                // the dialog saving it.
                DateTime writeTime = File.GetLastWriteTimeUtc(temporarySettingsPath);
                // A bare core with UI enabled is enough for ShowSettings; the results cache is
                // turned off so editing leaves no cache files.
                StyleCopCore core = new StyleCopCore(null, null);
                core.Initialize(null, true);
                core.WriteResultsCache = false;
                core.DisplayUI = true;
                try {
                    // An existing policy keeps its settings when the dialog reports no change; a
                    // new policy is accepted also if the dialog wrote the file.
                    if (!core.ShowSettings(temporarySettingsPath) && (!policyEditArgs.IsNew || File.GetLastWriteTimeUtc(temporarySettingsPath) == writeTime)) {
                        return false;
                    }
                    // The saved file becomes the stored settings text, the state that is
                    // serialized with the policy.
                    using (StreamReader reader = new StreamReader(File.OpenRead(temporarySettingsPath))) {
                        this._sourceCodeAnalysisSettings = reader.ReadToEnd();
                        reader.Close();
                    }
                    return true;
                } finally {
                    // The temporary file is removed whether the edit is accepted or not; a failed
                    // delete is only traced.
                    DeleteFile(temporarySettingsPath);
                }
            } catch (Exception e) {
                Trace.TraceError("Exception in Edit {0} {1}", e.Message, e.StackTrace);
                // Errors are traced and then passed on to the caller.
                throw e;
            }
        }

        public override bool CanEdit {
            get {
                return true;
            }
        }

        public override string InstallationInstructions {
            get {
                return "Please refer to policy documentation for installation instructions.";
            }
        }

        /// <summary>
        /// Adds every file of the items, with its item Kind, both lowercased, then recurses into
        /// nested items and sub-projects; a path already present makes Dictionary.Add throw.
        /// </summary>
        private static void GetProjectFilesRecursively(ProjectItems projectItems, Dictionary<string, string> projectFiles) {
            if (projectItems == null) {
                return;
            }
            if (projectItems.Count == 0) {
                return;
            }
            // DTE collections are indexed from 1, so i runs from 1 to Count inclusive.
            for (int i = 1; i < projectItems.Count + 1; i++) {
                ProjectItem projectItem = projectItems.Item(i);
                // File names of an item are also indexed from 1, up to FileCount.
                for (short j = 1; j < projectItem.FileCount + 1; j++) {
                    Trace.TraceInformation("GetProjectFilesRecursively file {0} {2}, {1}", j, projectItem.get_FileNames(j), projectItem.Kind);

                    projectFiles.Add(projectItem.get_FileNames(j).ToLower(), projectItem.Kind.ToLower());
                }
                GetProjectFilesRecursively(projectItem.ProjectItems, projectFiles);
                if (projectItem.SubProject != null) {
                    Trace.TraceInformation("GetProjectFilesRecursively sub-project {0}", projectItem.get_FileNames(1));
                    GetProjectFilesRecursively(projectItem.SubProject.ProjectItems, projectFiles);
                }
            }
        }

        /// <summary>
        /// Builds the lowercased path to kind map of one project, starting from its root items.
        /// </summary>
        private static Dictionary<string, string> GetProjectFiles(Project project) {
            ProjectItems projectRootProjectItems = project.ProjectItems;
            Dictionary<string, string> projectFiles = new Dictionary<string, string>();
            GetProjectFilesRecursively(projectRootProjectItems, projectFiles);
            return projectFiles;
        }


        // string is full path of project
        private string FindProject(Dictionary<string, Dictionary<string, string>> projects, string file) {
            // Linear search in dictionary order; the first project whose map holds the lowercased
            // path wins, and an empty string means no project, which Evaluate treats as an
            // external file.
            foreach (string key in projects.Keys) {
                Dictionary<string, string> projectItems = projects[key];
                if (projectItems.ContainsKey(file)) {
                    return key;
                }
            }
            return string.Empty;
        }

        public override PolicyFailure[] Evaluate() {
            // Fresh collections each time, so Activate never shows results of an earlier
            // evaluation.
            _violations = new Dictionary<string, List<ViolationEventArgs>>();
            _fileProjectMap = new Dictionary<string, string>();
            _externalFiles = new List<string>();

            try {
                // No solution, or no DTE to ask for one?
                if (this._dte == null || this._dte.Solution == null || this._dte.Solution.Projects.Count == 0) {
                    return new PolicyFailure[] { new PolicyFailure("Source Analysis policy cannot be evaluated with empty or no solution.", this) };
                }

                // First step is to collate all of the files in the solution and the projects they belong to
                Dictionary<string, Dictionary<string, string>> projects = new Dictionary<string, Dictionary<string, string>>();
                // Solution projects are indexed from 1 as well.
                for (int i = 1; i < _dte.Solution.Projects.Count + 1; i++) {
                    Project proj = _dte.Solution.Projects.Item(i);
                    Trace.TraceInformation("Evaluate project {0} {1}", proj.FileName, proj.Kind);
                    // Only C# projects and solution folders, whose sub-projects are walked with
                    // their files, are collected (Kind compared case-insensitively); files in any
                    // other project are treated as external.
                    if (string.Compare("{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}", proj.Kind, true) == 0 || string.Compare("{66A26720-8FB5-11D2-AA7E-00C04F79EFBC}", proj.Kind, true) == 0) {
                        // Keyed by project Name; two collected projects with the same name would
                        // make Add throw.
                        projects.Add(proj.Name, GetProjectFiles(proj));
                    }
                }

                // Second step is to go through the checked items, which will be files, and group then by their projects
                Dictionary<string, List<string>> fileProjects = new Dictionary<string, List<string>>();
                // Only the changes checked in the pending check-in are considered.
                foreach (PendingChange change in this.PendingCheckin.PendingChanges.CheckedPendingChanges) {
                    Trace.TraceInformation("Evaluate change {1} {0} {2}", change.LocalItem, change.ChangeType, change.ItemType);

                    // Folders, and changes that are neither add nor edit, such as a plain delete,
                    // are not analyzed.
                    if (change.ItemType != ItemType.Folder) {
                        if (change.IsAdd || change.IsEdit) {
                            // Only care about C# for source analysis
                            if (string.Compare(Path.GetExtension(change.LocalItem), ".cs", true) == 0) {
                                // The path is lowercased because project maps hold lowercased
                                // paths; for example C:\Src\A.cs is looked up as c:\src\a.cs.
                                string project = FindProject(projects, change.LocalItem.ToLower());

                                Trace.TraceInformation("Evaluate project {0} for {1}", project, change.LocalItem);

                                // File does not belong to any project??
                                // Cannot discount this silently, the idea is that all files within the
                                // solution should be analyzed. Ignoring this case would be ignoring
                                // the possibility that user added a file somewhere that they shouldn't have.
                                if (string.IsNullOrEmpty(project)) {
                                    _externalFiles.Add(change.LocalItem);
                                    continue;
                                }
                                List<string> fileList;
                                if (fileProjects.ContainsKey(project)) {
                                    fileList = fileProjects[project];
                                } else {
                                    fileList = new List<string>();
                                    fileProjects.Add(project, fileList);
                                }
                                // Lowercased here too, so OnViolationEncountered can match the
                                // path StyleCop reports after lowercasing it.
                                fileList.Add(change.LocalItem.ToLower());
                                _fileProjectMap[change.LocalItem.ToLower()] = project;
                            }
                        }
                    }
                }

                // One external file fails the whole check-in, and no analysis runs.
                if (_externalFiles.Count > 0) {
                    return new PolicyFailure[] { new PolicyFailure("Some files were not found in current solution and cannot be analyzed (double click for details)", this) };
                }


                // With no C# adds or edits there is nothing to analyze, so the policy passes.
                if (fileProjects.Count == 0) {
                    return new PolicyFailure[0];
                }

                // The policy passes exactly when the analysis collected no violation.
                if (!ExecuteSourceAnalysis(this._dte.Solution.FileName, fileProjects)) {
                    return new PolicyFailure[] { new PolicyFailure("Source Analysis failed (double click for details)", this) };
                } else {
                    return new PolicyFailure[0];
                }
            } catch (Exception e) {
                Trace.TraceError("Evaluate error {0} {1}", e.Message, e.StackTrace);
                throw e;
            }
        }

        /// <summary>
        /// The settings file sits next to the solution, e.g. C:\work\App.sln gives
        /// C:\work\App.sln.StyleCop; if the old file cannot be cleared, a temporary file is used
        /// instead.
        /// </summary>
        private static string CreateSettingsFile(string solutionPath, string settingsContents) {
            string settingsFile = solutionPath + ".StyleCop";

            try {
                // File might be read-only
                if (File.Exists(settingsFile)) {
                    if ((File.GetAttributes(settingsFile) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
                        File.SetAttributes(settingsFile, FileAttributes.Normal);
                    }
                    File.Delete(settingsFile);
                }
            } catch (Exception e) {
                Trace.TraceError("Error removing solution definitions file {0} \r\n {1}", e.Message, e.StackTrace);
                // Cannot make changes here, this is part of the solution and we should not alter it during the
                // chekin process
                settingsFile = Path.GetTempFileName();
            }

            // FileMode.Create creates or truncates the file; a failure here is not caught and
            // reaches Evaluate.
            using (StreamWriter writer = new StreamWriter(File.Open(settingsFile, FileMode.Create))) {
                writer.Write(settingsContents);
                writer.Close();
            }
            return settingsFile;
        }

        /// <summary>
        /// A path not starting with the solution path is taken as temporary; a temp path under the
        /// user's temp folder fails the prefix test and is deleted, while App.sln.StyleCop is kept.
        /// </summary>
        private static bool IsTemporarySettingsFile(string solutionPath, string settingsFilePath) {
            return !settingsFilePath.StartsWith(solutionPath, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Deletion errors are traced and swallowed so cleanup never hides the main result.
        /// </summary>
        private static void DeleteFile(string filePath) {
            try {
                File.Delete(filePath);
            } catch (Exception e) {
                Trace.TraceError("Exception while deleting file {0} {1} {2}", filePath, e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Returns true when StyleCop reported no violation for the grouped files; violations land
        /// in _violations through the handler.
        /// </summary>
        private bool ExecuteSourceAnalysis(string solutionPath, Dictionary<string, List<string>> projects) {
            string settingsFile = CreateSettingsFile(solutionPath, this._sourceCodeAnalysisSettings);
            
            StyleCopConsole console = new StyleCopConsole(settingsFile, false, null,new List<string>(), true);
            // One configuration with no defines is shared by every project.
            Configuration configuration = new Configuration(new string[0]);
            List<CodeProject> sccProjects = new List<CodeProject>();
            foreach (string key in projects.Keys) {
                // The project name's hash code serves as the project id, and each file is added to
                // that project before analysis.
                CodeProject project = new CodeProject(key.GetHashCode(), key, configuration);
                List<string> files = projects[key];
                foreach (string file in files) {
                    console.Core.Environment.AddSourceCode(project, file, null);
                }
                sccProjects.Add(project);
            }
            try {
                // Handlers are attached before Start and detached in finally, so a later run does
                // not add a second subscription.
                console.OutputGenerated += new EventHandler<OutputEventArgs>(OnOutputGenerated);
                console.ViolationEncountered += new EventHandler<ViolationEventArgs>(OnViolationEncountered);
                console.Start(sccProjects.ToArray(), true);
                // The result is the violation count as gathered by the time Start returns.
                return (this._violations.Count == 0);
            } finally {
                // Only a temporary settings file is deleted; the one beside the solution stays.
                if (IsTemporarySettingsFile(solutionPath, settingsFile)) {
                    DeleteFile(settingsFile);
                }
                console.OutputGenerated -= new EventHandler<OutputEventArgs>(OnOutputGenerated);
                console.ViolationEncountered -= new EventHandler<ViolationEventArgs>(OnViolationEncountered);
            }
        }

        private void OnOutputGenerated(object sender, OutputEventArgs e) {
            Trace.TraceInformation("OnOutputGenerated {0}", e.Output.Trim());
        }

        /// <summary>
        /// Takes the file path from the violation's source code, then from its element's document,
        /// and falls back to "N/A".
        /// </summary>
        private void OnViolationEncountered(object sender, ViolationEventArgs e) {
            string fileName = "N/A";
            if (e.SourceCode != null && e.SourceCode.Path != null && e.SourceCode.Path.Length > 0) {
                fileName = e.SourceCode.Path;
            } else if (e.Element != null && e.Element.Document != null && e.Element.Document.SourceCode != null && e.Element.Document.SourceCode.Path != null) {
                fileName = e.Element.Document.SourceCode.Path;
            }
            // Text is the rule's check id, a colon and the message.
            string violation = e.Violation.Rule.CheckId + ": " + e.Message;
           
            Trace.TraceInformation("OnViolationEncountered {0}, {1}, {2}", fileName, e.LineNumber, violation);
            // Need to get project from filename; a violation with no file of the check-in is
            // listed under its placeholder name.
            string projectName;
            // Files analyzed in this run map to their project; any other path becomes its own
            // group key.
            if (!_fileProjectMap.TryGetValue(fileName.ToLower(), out projectName)) {
                projectName = fileName;
            }
            // The list for a group is created on its first violation.
            if (!this._violations.ContainsKey(projectName)) {
                this._violations.Add(projectName, new List<ViolationEventArgs>());
            }
            List<ViolationEventArgs> list = _violations[projectName];
            list.Add(e);
        }
    }
}
