/*
 * Checks out, checks in, undoes and opens for editing the process template file behind the build
 * definition selected in Team Explorer. It works through a private workspace named after the tool,
 * the workstation and the user. Every public call finds the file's server path again by looking up
 * the definition for the selected project and node on the build server. GetStatus answers from a
 * per-path cache and asks the server only on a miss, while Checkout, Commit and a ClearCache on
 * reconnect keep that cache current. Checkout has to run before Edit, because only Checkout maps
 * the folder under the temp directory and downloads the file that Edit opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

 


namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
    public class BuildTypeManager
    {
        /// <summary>
        /// Supplies the server connection, the selected project and node, and command execution.
        /// Its controller and version control server are read on every call, so they always reflect
        /// the current connection.
        /// </summary>
        private TeamFoundationContext _context;
        /// <summary>
        /// Status cache keyed by the process file's server path; entries are overwritten by
        /// Checkout and Commit, dropped by a checkout that fails, and dropped wholesale by
        /// ClearCache on reconnect.
        /// </summary>
        private Dictionary<string, BuildTypeSccStatus> _buildTypesStatus;

        public void ClearCache()
        {
            _buildTypesStatus.Clear();
        }

        /// <summary>
        /// Builds "BuildTypeEditor_&lt;workstation&gt;_&lt;user full name&gt;", which serves both
        /// as the workspace name and as a folder under the temp directory. Each user on each
        /// machine therefore gets one workspace and one local tree, and the same ones on every
        /// call.
        /// </summary>
        private string GetUniqueString()
        {
            return string.Format("{0}_{1}_{2}",
                                 "BuildTypeEditor",
                                 _context.TeamFoundationController.Server.WorkstationName,
                                 _context.TeamFoundationController.UserFullName);
        }

        private string UserName
        {
            get
            {
                return _context.TeamFoundationController.UserFullName;
            }
        }

        private string CheckinComment
        {
            get
            {
                return "Checked in by Team Foundation Sidekick";
            }
        }

        private string WorkspaceName
        {
            get
            {
                return GetUniqueString();
            }
        }

        private string WorkspaceComment
        {
            get
            {
                return "Team Foundation Sidekicks workspace. Please do not modify manually.";
            }
        }

        private string ProjectName
        {
            get
            {
                return _context.GetSelectedProject();
            }
        }

        private string BuildTypeName
        {
            get
            {
                return _context.GetSelectedTeamNode();
            }
        }

        private string ProjectServerPath
        {
            get
            {
                return string.Format("$/{0}/TeamBuildTypes", this.ProjectName);
            }
        }
        
        private string BuildTypeServerPath
        {
            get
            {
                return GetBuildTypePath(ProjectName, BuildTypeName);
            }
        }

        /// <summary>
        /// Resolves to &lt;temp&gt;\&lt;unique string&gt;\&lt;project&gt;. Checkout maps the
        /// process file's folder to a subfolder of this path named after the build definition, and
        /// Edit looks for the file there.
        /// </summary>
        private string ProjectLocalPath
        {
            get
            {
                return Path.Combine(Path.Combine(Path.GetTempPath(), GetUniqueString()), ProjectName);
            }
        }

        /// <summary>
        /// Turns the server's view of pending changes into a status. No pending change by anyone
        /// gives CheckedIn. A pending change gives CheckedOut when there is no private workspace on
        /// this machine or that workspace holds no change of its own on the path. A change pended
        /// in the private workspace gives CheckedOutLocally. Any failure is rethrown with the path
        /// in the message.
        /// </summary>
        private BuildTypeSccStatus UpdateStatus(string buildTypeServerPath)
        {
            try
            {
                // The null workspace and owner arguments make this query cover pending changes of
                // all users in all workspaces.
                PendingSet[] pendingSets = _context.VersionControlServer.QueryPendingSets(new string[] { buildTypeServerPath }, RecursionType.None, null, null);
                if (pendingSets.Length == 0)
                {
                    return BuildTypeSccStatus.CheckedIn;
                }

                WorkspaceInfo localWorkspace = Workstation.Current.GetLocalWorkspaceInfo(_context.VersionControlServer, WorkspaceName, UserName);
                if (localWorkspace == null)
                {
                    return BuildTypeSccStatus.CheckedOut;
                }

                Workspace workspace = _context.VersionControlServer.GetWorkspace(localWorkspace);
                PendingChange[] mypending = workspace.GetPendingChanges(buildTypeServerPath, RecursionType.None);
                if (mypending.Length == 0)
                {
                    return BuildTypeSccStatus.CheckedOut;
                }
                return BuildTypeSccStatus.CheckedOutLocally;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to retrieve status for " + buildTypeServerPath, ex);
            }
        }

        /// <summary>
        /// The key is the process file's server path, so two definitions that share one template
        /// also share one cached status. Only a cache miss contacts version control, and a cached
        /// value can be stale until Checkout, Commit or ClearCache replaces it.
        /// </summary>
        public BuildTypeSccStatus GetStatus()
        {
            var key = BuildTypeServerPath;
            if (_buildTypesStatus.ContainsKey(key))
            {
                return _buildTypesStatus[key];
            }
            else
            {
               var result = this.UpdateStatus(key);
               _buildTypesStatus[key] = result;
               return result;
            }
        }

        public BuildTypeManager(TeamFoundationContext context)
        {
            _buildTypesStatus = new Dictionary<string, BuildTypeSccStatus>();
            _context = context;
        }

        /// <summary>
        /// Looks the definition up on the build server by project and definition name, where the
        /// selected Team Explorer node name is used as the definition name. Returns the server path
        /// of the definition's process template.
        /// </summary>
        private string GetBuildTypePath(string project, string buildTypeName)
        {
            var buildServer = (IBuildServer)_context.TeamFoundationController.Server.Server.GetService(typeof(IBuildServer));
            var buildDefinition = buildServer.GetBuildDefinition(project, buildTypeName);
            return buildDefinition.Process.ServerPath;
        }

        /// <summary>
        /// Returns true when the file ends up with a pending edit in the private workspace, whether
        /// that edit existed before or was made by this call. Returns false when the download or
        /// the edit fails. Exceptions are rethrown with the inner message in the text.
        /// </summary>
        public bool Checkout()
        {
            try
            {
                var localWorkspace = Workstation.Current.GetLocalWorkspaceInfo(_context.VersionControlServer, WorkspaceName, UserName);
                Workspace workspace = null;
                //Creates Local Workspace if it does not exist
                if (localWorkspace == null)
                    workspace = _context.VersionControlServer.CreateWorkspace(WorkspaceName, UserName, WorkspaceComment);

                else
                    workspace = localWorkspace.GetWorkspace(_context.TeamFoundationController.Server.Server);

                var buildTypePath = BuildTypeServerPath;

                // Strips the file name to get its folder, e.g.
                // "$/Proj/BuildProcessTemplates/Default.xaml" gives
                // "$/Proj/BuildProcessTemplates". The whole folder is mapped, not just the file.
                int lastIndexOfSlash = buildTypePath.LastIndexOf('/');
                var projectServerPath = buildTypePath.Substring(0, lastIndexOfSlash);

                var localProject = workspace.TryGetLocalItemForServerItem(projectServerPath);

                var mappedLocalProject = string.Format("{0}/{1}", this.ProjectLocalPath, BuildTypeName);

                // A mapping to any other local folder (compared case-insensitively) is removed and
                // made again, so the file lands where Edit looks for it.
                if (localProject != null && string.Compare(localProject, mappedLocalProject, true) != 0)
                {
                    workspace.DeleteMapping(new WorkingFolder(projectServerPath, localProject));
                    localProject = null;
                }

                if (localProject == null)
                {
                    workspace.Map(projectServerPath, mappedLocalProject);
                }
                // The query is limited to this workspace and user. An edit already pended here
                // counts as success without touching the local copy.
                PendingSet[] pendingSets = workspace.QueryPendingSets(new[] { buildTypePath }, RecursionType.None,
                                                                      WorkspaceName, this.UserName, false);

                if (pendingSets.Length == 1 && pendingSets[0].PendingChanges.Length > 0)
                {
                    _buildTypesStatus[buildTypePath] = BuildTypeSccStatus.CheckedOutLocally;
                    return true;
                }
                // Until the edit is pended the status is unknown, so a failed checkout leaves it
                // to the server.
                _buildTypesStatus.Remove(buildTypePath);

                var req = new GetRequest(buildTypePath, RecursionType.None, VersionSpec.Latest);
                // The preview get reports failures, conflicts and warnings without changing any
                // files. A get that would fail or clash with local content therefore stops the
                // checkout before anything is overwritten. When no action is needed, the counts
                // are ignored.
                GetStatus status = workspace.Get(req, GetOptions.GetAll | GetOptions.Preview);
                if (!status.NoActionNeeded && (status.NumFailures > 0 || status.NumConflicts > 0 || status.NumWarnings > 0))
                    return false;
                status = workspace.Get(req, GetOptions.GetAll);
                if (status.NumFailures != 0)
                    return false;


                // PendEdit returns the number of items it pended, so with one path and no
                // recursion, exactly 1 means success. The edit takes a check-out lock on the file.
                var result = workspace.PendEdit(new[] { buildTypePath }, RecursionType.None, null, LockLevel.CheckOut);

                if (result==1)
                {
                    _buildTypesStatus[buildTypePath] = BuildTypeSccStatus.CheckedOutLocally;
                }
                return result == 1;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed version control operation ({0})", ex.Message), ex);
            }
        }

        /// <summary>
        /// Checks in the private workspace's pending changes on the process file, or undoes them
        /// when undo is true. Returns false when the workspace does not exist or the file's folder
        /// is not mapped. When nothing is pending, it records CheckedIn and returns false. Only the
        /// changes in the first returned pending set are acted on.
        /// </summary>
        public bool Commit(bool undo)
        {
            var localWorkspace = Workstation.Current.GetLocalWorkspaceInfo(_context.VersionControlServer, WorkspaceName, this.UserName);
            if (localWorkspace == null)
            {
                return false;
            }

            var workspace = localWorkspace.GetWorkspace(_context.TeamFoundationController.Server.Server);
            if (workspace == null)
            {
                return false;
            }

            var itemPath = BuildTypeServerPath;

            if (!workspace.IsServerPathMapped(itemPath))
            {
                return false;
            }

            var pendingSets = workspace.QueryPendingSets(new[] { itemPath }, RecursionType.None,
                                                         this.WorkspaceName, this.UserName, false);
            if (pendingSets.Length == 0)
            {
                _buildTypesStatus[itemPath] = BuildTypeSccStatus.CheckedIn;
                return false;
            }

            if (undo)
            {
                workspace.Undo(pendingSets[0].PendingChanges);
            }
            else
            {
                workspace.CheckIn(pendingSets[0].PendingChanges, this.CheckinComment);
            }
            // After either branch, the file counts as checked in for this user, even after an
            // undo.
            _buildTypesStatus[itemPath] = BuildTypeSccStatus.CheckedIn;
            return true;
        }

        public void Edit()
        {
            // The path is built the same way Checkout maps the folder, so the file exists here
            // only after a successful Checkout.
            var editPath = this.ProjectLocalPath;
            editPath = Path.Combine(editPath, BuildTypeName);
            // Opens the process file, under its own name, in the build type's folder; when it is
            // missing, nothing happens.
            editPath = Path.Combine(editPath, Path.GetFileName(BuildTypeServerPath));
            if (!File.Exists(editPath))
            {
                return;
            }
            // The path is quoted so that spaces in the temp folder, user name or project do not
            // split the command argument.
            _context.ExecuteCommand("File.OpenFile", string.Format("\"{0}\"", editPath));
        }
    }
}
