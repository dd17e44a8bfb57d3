/*
 * Keeps one build type's TFSBuild.proj under version control through a private workspace. The
 * workspace name and its temporary local folder are both built from the workstation and user
 * names. The selected project and build type are read from the context on every call, so each
 * operation targets whatever is selected at that moment. GetStatus answers from a per-path cache
 * that Checkout and Commit update. Checkout maps, fetches and pends an edit, Edit opens the
 * fetched file, and Commit checks it in or undoes it; ClearCache makes the next GetStatus ask the
 * server again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Branorio.TeamFoundation.Sidekicks.VisualStudio
{
    public class BuildTypeManager
    {
        private TeamFoundationContext _context;
        /// <summary>
        /// Status cache keyed by the full server path of the build file, so several build types can
        /// be cached at once. An entry keeps its value until ClearCache runs or Checkout or Commit
        /// overwrites or removes it.
        /// </summary>
        private Dictionary<string, BuildTypeSccStatus> _buildTypesStatus;

        public void ClearCache()
        {
            _buildTypesStatus.Clear();
        }

        /// <summary>
        /// Gives "BuildTypeEditor_&lt;workstation&gt;_&lt;user&gt;", used both as the workspace
        /// name and as the temp folder name, so one user on one machine keeps reusing the same
        /// workspace and folder.
        /// </summary>
        private string GetUniqueString()
        {
            return string.Format("{0}_{1}_{2}", "BuildTypeEditor", _context.TeamFoundationController.Server.WorkstationName, _context.TeamFoundationController.Server.UserName);
        }
        private string UserName
        {
            get { return _context.TeamFoundationController.Server.UserFullName; }
        }
        private string CheckinComment
        {
            get { return "Checked in by Team Foundation Sidekick"; }
        }
        private string WorkspaceName
        {
            get { return GetUniqueString(); }
        }
        private string WorkspaceComment
        {
            get { return "Team Foundation Sidekicks workspace. Please do not modify manually."; }
        }
        private string ProjectName
        {
            get { return _context.GetSelectedProject(); }
        }
        private string BuildTypeName
        {
            get { return _context.GetSelectedTeamNode(); }
        }
        private string ProjectServerPath
        {
            get { return string.Format("$/{0}/TeamBuildTypes", ProjectName); }
        }
        private string BuildTypeServerPath
        {
            get { return GetBuildTypePath(ProjectName, BuildTypeName); }
        }
        private string ProjectLocalPath
        {
            // For project "Proj" this yields <temp>\BuildTypeEditor_<workstation>_<user>\Proj;
            // Checkout maps each build type folder beneath it.
            get { return Path.Combine(Path.Combine(Path.GetTempPath(), GetUniqueString()), ProjectName); }
        }
        /// <summary>
        /// Works out the status from pending changes on the file across all workspaces. No pending
        /// change means CheckedIn. A pending change with no local workspace of ours, or none inside
        /// it, means another workspace holds the file (CheckedOut). A pending change in our
        /// workspace means CheckedOutLocally.
        /// </summary>
        private BuildTypeSccStatus UpdateStatus(string buildTypeServerPath)
        {
            try
            {
                // The null workspace and owner filters make the query cover every workspace of
                // every user.
                PendingSet[] pendingSet = _context.VersionControlServer.QueryPendingSets(new string[] { buildTypeServerPath }, RecursionType.None, null, null);
                if (pendingSet.Length == 0)
                {
                    return BuildTypeSccStatus.CheckedIn;
                }

                WorkspaceInfo info = Workstation.Current.GetLocalWorkspaceInfo(_context.VersionControlServer, WorkspaceName, UserName);
                if (info == null)
                {
                    return BuildTypeSccStatus.CheckedOut;
                }

                Workspace myWorkspace = _context.VersionControlServer.GetWorkspace(info);
                PendingChange[] myChanges = myWorkspace.GetPendingChanges(buildTypeServerPath, RecursionType.None);

                if (myChanges.Length == 0)
                {
                    return BuildTypeSccStatus.CheckedOut;
                }
                return BuildTypeSccStatus.CheckedOutLocally;
            }
            catch (Exception ex)
            {
                // Every failure is rethrown wrapped with the server path, so the caller sees which
                // build type failed.
                throw new Exception("Failed to retrieve status for " + buildTypeServerPath, ex);
            }
        }
        /// <summary>
        /// Checks the cache first; only a miss reaches the server, and the result is stored under
        /// the same path.
        /// </summary>
        public BuildTypeSccStatus GetStatus()
        {
            string buildTypeServerPath = BuildTypeServerPath;

            if (_buildTypesStatus.ContainsKey(buildTypeServerPath))
            {
                return _buildTypesStatus[buildTypeServerPath];
            }

            BuildTypeSccStatus status = UpdateStatus(buildTypeServerPath);

            _buildTypesStatus[buildTypeServerPath] = status;

            return status;
        }

        public BuildTypeManager(TeamFoundationContext context)
        {
            _buildTypesStatus = new Dictionary<string, BuildTypeSccStatus>();
            _context = context;
        }

        /// <summary>
        /// For project "Proj" and build type "Nightly" this gives
        /// "$/Proj/TeamBuildTypes/Nightly/TFSBuild.proj".
        /// </summary>
        private string GetBuildTypePath(string project, string buildTypeName)
        {
            return string.Format("$/{0}/TeamBuildTypes/{1}/TFSBuild.proj", project, buildTypeName);
        }

        /// <summary>
        /// Returns true when the file ends up with a pending edit in our workspace, and false when
        /// the get or the edit does not succeed. Version control exceptions are wrapped and
        /// rethrown.
        /// </summary>
        public bool Checkout()
        {
            try
            {
                WorkspaceInfo info = Workstation.Current.GetLocalWorkspaceInfo(_context.VersionControlServer, WorkspaceName, UserName);
                Workspace workspace = null;
                // The first use creates the workspace; later calls reuse the one registered
                // locally under the same name and owner.
                if (info == null)
                {
                    workspace = _context.VersionControlServer.CreateWorkspace(WorkspaceName, UserName, WorkspaceComment);
                }
                else
                {
                    workspace = info.GetWorkspace(_context.TeamFoundationController.Server.Server);
                }

                string buildTypeServerPath = BuildTypeServerPath;
                // Strips the file name: "$/Proj/TeamBuildTypes/Nightly/TFSBuild.proj" becomes the
                // folder "$/Proj/TeamBuildTypes/Nightly", which is what gets mapped.
                int idx = buildTypeServerPath.LastIndexOf('/');
                string serverPath = buildTypeServerPath.Substring(0, idx);

                string containerMappedPathLocal = workspace.TryGetLocalItemForServerItem(serverPath);
                string expectedMappedPathLocal = string.Format("{0}/{1}", ProjectLocalPath, BuildTypeName);

                // An existing mapping to a different local folder (compared case-insensitively) is
                // removed, so the folder is mapped under ProjectLocalPath, where Edit looks for
                // the file.
                if (containerMappedPathLocal != null && String.Compare(containerMappedPathLocal, expectedMappedPathLocal, true) != 0)
                {
                    workspace.DeleteMapping(new WorkingFolder(serverPath, containerMappedPathLocal));
                    containerMappedPathLocal = null;
                }

                if (containerMappedPathLocal == null)
                {
                    workspace.Map(serverPath, expectedMappedPathLocal);
                }

                // The query is limited to our workspace and user. An existing pending change there
                // means the file is already checked out here, so nothing is fetched again.
                PendingSet[] pendingChangesResult = workspace.QueryPendingSets(new string[] { buildTypeServerPath }, RecursionType.None, WorkspaceName, UserName, false);
                if (pendingChangesResult.Length == 1 && pendingChangesResult[0].PendingChanges.Length > 0)
                {
                    _buildTypesStatus[buildTypeServerPath] = BuildTypeSccStatus.CheckedOutLocally;
                    return true;
                }

                // Dropped from the cache before the get, so any early return leaves the status to
                // the server.
                _buildTypesStatus.Remove(buildTypeServerPath);
                GetRequest gr = new GetRequest(buildTypeServerPath, RecursionType.None, VersionSpec.Latest);
                GetStatus status = null;
                // A preview get changes no files; it only reports whether a real get would hit
                // failures, conflicts or warnings, and any of them abandons the checkout before
                // the disk is touched.
                status = workspace.Get(gr, GetOptions.GetAll | GetOptions.Preview);
                if (!status.NoActionNeeded)
                {
                    if (status.NumFailures > 0 || status.NumConflicts > 0 || status.NumWarnings > 0)
                    {
                        return false;
                    }
                }

                // GetAll forces the file to be downloaded even if the workspace believes it is
                // current.
                status = workspace.Get(gr, GetOptions.GetAll);
                if (status.NumFailures != 0)
                {
                    return false;
                }

                // Pends an edit with a checkout lock; exactly one updated item counts as success
                // and is cached as CheckedOutLocally.
                int updateCount = workspace.PendEdit(new string[] { buildTypeServerPath }, RecursionType.None, null, LockLevel.CheckOut);
                if (updateCount == 1)
                {
                    _buildTypesStatus[buildTypeServerPath] = BuildTypeSccStatus.CheckedOutLocally;
                }
                return (updateCount == 1);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed version control operation ({0})", ex.Message), ex);
            }
        }

        /// <summary>
        /// With undo true the pending changes are reverted, otherwise they are checked in with a
        /// fixed comment. Returns false when there is no local workspace, no mapping or no pending
        /// change.
        /// </summary>
        public bool Commit(bool undo)
        {
            WorkspaceInfo info = Workstation.Current.GetLocalWorkspaceInfo(_context.VersionControlServer, WorkspaceName, UserName);
            if (info == null)
            {
                return false;
            }

            Workspace myWorkspace = info.GetWorkspace(_context.TeamFoundationController.Server.Server);
            if (myWorkspace == null)
            {
                return false;
            }

            string buildTypeServerPath = BuildTypeServerPath;

            if (!myWorkspace.IsServerPathMapped(buildTypeServerPath))
            {
                return false;
            }

            PendingSet[] pendingChangesResult = myWorkspace.QueryPendingSets(new string[] { buildTypeServerPath }, RecursionType.None, WorkspaceName, UserName, false);
            // No pending change means there is nothing to commit, so the cache is set to CheckedIn
            // and false is returned.
            if (pendingChangesResult.Length == 0)
            {
                _buildTypesStatus[buildTypeServerPath] = BuildTypeSccStatus.CheckedIn;
                return false;
            }
            if (undo)
            {
                // Only the first pending set is used; the query above is filtered to our workspace
                // and user.
                myWorkspace.Undo(pendingChangesResult[0].PendingChanges);
            }
            else
            {
                myWorkspace.CheckIn(pendingChangesResult[0].PendingChanges, CheckinComment);
            }
            _buildTypesStatus[buildTypeServerPath] = BuildTypeSccStatus.CheckedIn;
            return true;
        }

        /// <summary>
        /// Opens the local copy in the IDE; if Checkout has not fetched the file yet, the call does
        /// nothing.
        /// </summary>
        public void Edit()
        {
            string filename = ProjectLocalPath;
            filename = Path.Combine(filename, BuildTypeName);
            filename = Path.Combine(filename, "TFSBuild.proj");

            if (!File.Exists(filename))
            {
                return;
            }
            
            // The path is quoted so that folder names with spaces reach File.OpenFile as one
            // argument.
            _context.ExecuteCommand("File.OpenFile", string.Format("\"{0}\"", filename));
        }

    }
}
