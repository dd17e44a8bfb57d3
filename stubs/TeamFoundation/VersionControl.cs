// Stand-in for the Team Foundation client and server: version control on a server folder and its
// records file (README.md). Workspaces get, pend, check in and undo for real on local folders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public enum RecursionType
    {
        None,
        OneLevel,
        Full
    }

    public enum ItemType
    {
        Any,
        Folder,
        File
    }

    [Flags]
    public enum ChangeType
    {
        None = 0,
        Add = 1,
        Edit = 2,
        Delete = 4
    }

    [Flags]
    public enum GetOptions
    {
        None = 0,
        Overwrite = 1,
        GetAll = 2,
        Preview = 4
    }

    public enum LockLevel
    {
        None,
        CheckIn,
        CheckOut,
        Unchanged
    }

    /// <summary>
    /// Only the latest version is kept on the server folder, so Latest is the one version there is.
    /// </summary>
    public class VersionSpec
    {
        /// <summary>
        /// Only one version kind exists here; Team Foundation's VersionSpec is an abstract base
        /// with changeset, date, label and workspace versions, and can parse version strings.
        /// </summary>
        public static readonly VersionSpec Latest = new VersionSpec();

        private VersionSpec()
        {
        }
    }

    public enum DeletedState
    {
        Any,
        Deleted,
        NonDeleted
    }

    public class Item
    {
        public Item(string serverItem, ItemType itemType, int deletionId)
        {
            ServerItem = serverItem;
            ItemType = itemType;
            DeletionId = deletionId;
        }

        public string ServerItem { get; private set; }

        public ItemType ItemType { get; private set; }

        public int DeletionId { get; private set; }
    }

    public class ItemSet
    {
        public Item[] Items { get; internal set; }
    }

    public class Change
    {
        public Change(ChangeType changeType, string serverItem)
        {
            ChangeType = changeType;
            // Every change is given a file item with deletion id 0, even for a folder path,
            // whereas Team Foundation reports the changed item's real type and deletion id.
            Item = new Item(serverItem, ItemType.File, 0);
        }

        public ChangeType ChangeType { get; private set; }

        public Item Item { get; private set; }
    }

    public class Changeset
    {
        public int ChangesetId { get; internal set; }

        public string Owner { get; internal set; }

        public DateTime CreationDate { get; internal set; }

        public string Comment { get; internal set; }

        public Change[] Changes { get; internal set; }
    }

    public class GetRequest
    {
        public GetRequest(string item, RecursionType recursionType, VersionSpec version)
        {
            // The version argument is dropped, unlike Team Foundation's GetRequest, which keeps it
            // as its VersionSpec, so every get here fetches the latest files.
            Item = item;
            RecursionType = recursionType;
        }

        public string Item { get; private set; }

        public RecursionType RecursionType { get; private set; }
    }

    public class GetStatus
    {
        public int NumOperations { get; internal set; }

        public int NumFailures { get; internal set; }

        public int NumConflicts { get; internal set; }

        public int NumWarnings { get; internal set; }

        public bool NoActionNeeded
        {
            get { return NumOperations == 0 && NumFailures == 0 && NumConflicts == 0; }
        }
    }

    public class WorkingFolder
    {
        public WorkingFolder(string serverItem, string localItem)
        {
            ServerItem = serverItem;
            LocalItem = localItem;
        }

        public string ServerItem { get; private set; }

        public string LocalItem { get; private set; }
    }

    public class PendingChange
    {
        public PendingChange(string serverItem, string localItem, ChangeType changeType, ItemType itemType)
        {
            ServerItem = serverItem;
            LocalItem = localItem;
            ChangeType = changeType;
            ItemType = itemType;
        }

        public string ServerItem { get; private set; }

        public string LocalItem { get; private set; }

        public ChangeType ChangeType { get; private set; }

        public ItemType ItemType { get; private set; }

        public bool IsAdd
        {
            get { return (ChangeType & ChangeType.Add) != 0; }
        }

        public bool IsEdit
        {
            get { return (ChangeType & ChangeType.Edit) != 0; }
        }
    }

    public class PendingSet
    {
        public string Name { get; internal set; }

        public string OwnerName { get; internal set; }

        public PendingChange[] PendingChanges { get; internal set; }
    }

    public class WorkspaceInfo
    {
        internal WorkspaceInfo(string name, string ownerName)
        {
            Name = name;
            OwnerName = ownerName;
        }

        public string Name { get; private set; }

        public string OwnerName { get; private set; }

        public Workspace GetWorkspace(TfsTeamProjectCollection collection)
        {
            return new Workspace(collection, Name, OwnerName);
        }
    }

    public class Workstation
    {
        public static readonly Workstation Current = new Workstation();

        /// <summary>
        /// The workspace of that name and owner that this computer holds, or null.
        /// </summary>
        public WorkspaceInfo GetLocalWorkspaceInfo(VersionControlServer server, string workspaceName, string workspaceOwner)
        {
            bool known = server.Collection.Records.Of("workspace").Any(row =>
                Same(row[1], workspaceName) && Same(row[2], workspaceOwner) && Same(row[3], Environment.MachineName));
            return known ? new WorkspaceInfo(workspaceName, workspaceOwner) : null;
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Version control of a collection. Records: "workspace, name, owner, computer, comment",
    /// "mapping, workspace, server path, local path", "pending, workspace, owner, change, lock,
    /// server path", "changeset, id, owner, date, comment" and "change, changeset, change, server
    /// path".
    /// </summary>
    public class VersionControlServer
    {
        internal VersionControlServer(TfsTeamProjectCollection collection)
        {
            Collection = collection;
        }

        internal TfsTeamProjectCollection Collection { get; private set; }

        /// <summary>
        /// The pending changes of every workspace on those items, one set a workspace; a null
        /// workspace name or owner matches any.
        /// </summary>
        public PendingSet[] QueryPendingSets(string[] items, RecursionType recursion, string queryWorkspaceName, string queryWorkspaceOwner)
        {
            Records records = Collection.Records;
            return records.Of("pending")
                .Where(row => items.Any(item => Records.Covers(item, row[5], recursion)))
                .Where(row => (queryWorkspaceName == null || Workstation.Same(row[1], queryWorkspaceName)) &&
                              (queryWorkspaceOwner == null || Workstation.Same(row[2], queryWorkspaceOwner)))
                .GroupBy(row => row[1] + "\t" + row[2], StringComparer.OrdinalIgnoreCase)
                .Select(group => new PendingSet
                {
                    Name = group.First()[1],
                    OwnerName = group.First()[2],
                    PendingChanges = group.Select(row => Workspace.ToPendingChange(records, row)).ToArray()
                })
                .ToArray();
        }

        /// <summary>
        /// The changesets, newest first, that changed the path (or, with recursion, anything under
        /// it), of one owner when user is given, each with all its changes.
        /// </summary>
        public IEnumerable QueryHistory(string path, VersionSpec version, int deletionId, RecursionType recursion, string user,
            VersionSpec versionFrom, VersionSpec versionTo, int maxCount, bool includeChanges, bool slotMode)
        {
            Records records = Collection.Records;
            List<string[]> changes = records.Of("change").ToList();
            // The version, deletionId, versionFrom, versionTo, includeChanges and slotMode
            // arguments are ignored. No version range narrows the result, and changes come with
            // every changeset even when includeChanges is false. Team Foundation leaves the
            // changes out in that case.
            return records.Of("changeset")
                .Where(row => user == null || Workstation.Same(row[2], user))
                .Where(row => changes.Any(change => change[1] == row[1] && Records.Covers(path, change[3], recursion)))
                .Select(row => new Changeset
                {
                    ChangesetId = int.Parse(row[1]),
                    Owner = row[2],
                    CreationDate = DateTime.Parse(row[3], CultureInfo.InvariantCulture),
                    Comment = row[4],
                    Changes = changes.Where(change => change[1] == row[1])
                        .Select(change => new Change((ChangeType)Enum.Parse(typeof(ChangeType), change[2]), change[3])).ToArray()
                })
                .OrderByDescending(changeset => changeset.ChangesetId)
                .Take(maxCount)
                .ToList();
        }

        /// <summary>
        /// The files and folders under a path whose last part may hold * and ?: with recursion
        /// Full, names matching it at any depth under the folder. Deleted items ("deleted,
        /// deletion id, server path" records) come too unless deletedState is NonDeleted.
        /// </summary>
        public ItemSet QueryItems(string path, RecursionType recursion, DeletedState deletedState, ItemType itemType)
        {
            Records records = Collection.Records;
            int slash = path.LastIndexOf('/');
            string folder = path.Substring(0, slash);
            Regex name = new Regex("^" + Regex.Escape(path.Substring(slash + 1)).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            string disk = records.ToDisk(folder);
            List<Item> items = new List<Item>();
            if (deletedState != DeletedState.Deleted && Directory.Exists(disk))
            {
                SearchOption depth = recursion == RecursionType.Full ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                items.AddRange(Directory.GetDirectories(disk, "*", depth).Select(d => new Item(records.ToServer(d), ItemType.Folder, 0)));
                items.AddRange(Directory.GetFiles(disk, "*", depth).Where(f => Path.GetFileName(f) != Records.FileName)
                    .Select(f => new Item(records.ToServer(f), ItemType.File, 0)));
            }
            if (deletedState != DeletedState.NonDeleted)
            {
                // A deleted item's type is guessed from whether its path has an extension: a file
                // without one counts as a folder, and a folder with a dot counts as a file. Team
                // Foundation returns the type the server stored.
                items.AddRange(records.Of("deleted").Where(row => Records.Covers(folder, row[2], recursion == RecursionType.Full ? recursion : RecursionType.OneLevel))
                    .Select(row => new Item(row[2], Path.HasExtension(row[2]) ? ItemType.File : ItemType.Folder, int.Parse(row[1]))));
            }
            return new ItemSet
            {
                Items = items.Where(item => name.IsMatch(item.ServerItem.Substring(item.ServerItem.LastIndexOf('/') + 1)))
                    .Where(item => itemType == ItemType.Any || item.ItemType == itemType)
                    .OrderBy(item => item.ServerItem, StringComparer.OrdinalIgnoreCase).ToArray()
            };
        }

        /// <summary>
        /// The workspaces of that name, owner and computer; null matches any.
        /// </summary>
        public Workspace[] QueryWorkspaces(string workspaceName, string workspaceOwner, string computer)
        {
            return Collection.Records.Of("workspace")
                .Where(row => (workspaceName == null || Workstation.Same(row[1], workspaceName)) &&
                              (workspaceOwner == null || Workstation.Same(row[2], workspaceOwner)) &&
                              (computer == null || Workstation.Same(row[3], computer)))
                .Select(row => new Workspace(Collection, row[1], row[2]))
                .ToArray();
        }

        public Workspace GetWorkspace(WorkspaceInfo workspaceInfo)
        {
            return workspaceInfo.GetWorkspace(Collection);
        }

        public Workspace CreateWorkspace(string name, string owner, string comment)
        {
            Records records = Collection.Records;
            if (records.Of("workspace").Any(row => Workstation.Same(row[1], name) && Workstation.Same(row[2], owner)))
            {
                throw new InvalidOperationException("The workspace " + name + ";" + owner + " already exists.");
            }
            records.Add("workspace", name, owner, Environment.MachineName, comment);
            records.Save();
            return new Workspace(Collection, name, owner);
        }
    }

    /// <summary>
    /// A workspace: its mappings tie server folders to local folders, and its pending changes are
    /// kept as records until they are checked in or undone.
    /// </summary>
    public class Workspace
    {
        private readonly TfsTeamProjectCollection _collection;

        internal Workspace(TfsTeamProjectCollection collection, string name, string ownerName)
        {
            _collection = collection;
            Name = name;
            OwnerName = ownerName;
        }

        public string Name { get; private set; }

        public string OwnerName { get; private set; }

        #region Mappings

        public void Map(string teamProjectPath, string localPath)
        {
            Records records = _collection.Records;
            records.RemoveAll(row => row[0] == "mapping" && Workstation.Same(row[1], Name) && Records.SamePath(row[2], teamProjectPath));
            records.Add("mapping", Name, teamProjectPath, Path.GetFullPath(localPath));
            records.Save();
        }

        public void DeleteMapping(WorkingFolder workingFolder)
        {
            Records records = _collection.Records;
            records.RemoveAll(row => row[0] == "mapping" && Workstation.Same(row[1], Name) && Records.SamePath(row[2], workingFolder.ServerItem));
            records.Save();
        }

        public string TryGetLocalItemForServerItem(string serverItem)
        {
            return LocalItem(_collection.Records, Name, serverItem);
        }

        public bool IsServerPathMapped(string serverPath)
        {
            return TryGetLocalItemForServerItem(serverPath) != null;
        }

        /// <summary>
        /// The local path of a server item through the workspace's closest mapping, or null.
        /// </summary>
        internal static string LocalItem(Records records, string workspaceName, string serverItem)
        {
            string[] mapping = records.Of("mapping")
                .Where(row => Workstation.Same(row[1], workspaceName) && Records.Covers(row[2], serverItem, RecursionType.Full))
                .OrderByDescending(row => row[2].Length)
                .FirstOrDefault();
            if (mapping == null)
            {
                return null;
            }
            string rest = serverItem.TrimEnd('/').Substring(mapping[2].TrimEnd('/').Length).TrimStart('/');
            return rest.Length == 0 ? mapping[3] : Path.Combine(mapping[3], rest);
        }

        #endregion

        #region Pending changes

        internal static PendingChange ToPendingChange(Records records, string[] row)
        {
            // The item type is always File here, while Team Foundation reports the pending item's
            // actual type, folders included.
            return new PendingChange(row[5], LocalItem(records, row[1], row[5]),
                (ChangeType)Enum.Parse(typeof(ChangeType), row[3]), ItemType.File);
        }

        public PendingChange[] GetPendingChanges(string item, RecursionType recursion)
        {
            Records records = _collection.Records;
            return Pending(records).Where(row => Records.Covers(item, row[5], recursion))
                .Select(row => ToPendingChange(records, row)).ToArray();
        }

        public PendingSet[] QueryPendingSets(string[] items, RecursionType recursion, string queryWorkspaceName, string queryWorkspaceOwner, bool includeDownloadInfo)
        {
            return new VersionControlServer(_collection).QueryPendingSets(items, recursion, queryWorkspaceName, queryWorkspaceOwner);
        }

        private IEnumerable<string[]> Pending(Records records)
        {
            return records.Of("pending").Where(row => Workstation.Same(row[1], Name) && Workstation.Same(row[2], OwnerName));
        }

        /// <summary>
        /// Pends an edit on each mapped file under the paths. A file this workspace already edits
        /// is left as it is; one that another workspace holds locked, or pends a change on while a
        /// lock is asked for, is not pended. Returns how many were pended.
        /// </summary>
        public int PendEdit(string[] paths, RecursionType recursion, string fileType, LockLevel lockLevel)
        {
            Records records = _collection.Records;
            int pended = 0;
            foreach (string file in paths.SelectMany(path => records.Files(path, recursion)))
            {
                string local = LocalItem(records, Name, file);
                bool mine = Pending(records).Any(row => Records.SamePath(row[5], file));
                bool blocked = records.Of("pending").Any(row => Records.SamePath(row[5], file) &&
                    (row[4] != LockLevel.None.ToString() || lockLevel != LockLevel.None));
                if (local == null || mine || blocked)
                {
                    continue;
                }
                records.Add("pending", Name, OwnerName, ChangeType.Edit.ToString(), lockLevel.ToString(), file);
                if (File.Exists(local))
                {
                    File.SetAttributes(local, FileAttributes.Normal);
                }
                pended++;
            }
            records.Save();
            return pended;
        }

        /// <summary>
        /// Writes each pending change of this workspace to the server folder as one new changeset,
        /// and clears those changes and their locks. Returns the changeset's id.
        /// </summary>
        public int CheckIn(PendingChange[] changes, string comment)
        {
            Records records = _collection.Records;
            int id = records.Of("changeset").Select(row => int.Parse(row[1])).DefaultIfEmpty(0).Max() + 1;
            records.Add("changeset", id.ToString(), OwnerName, DateTime.Now.ToString("s", CultureInfo.InvariantCulture), comment);
            foreach (PendingChange change in Mine(records, changes))
            {
                string server = records.ToDisk(change.ServerItem);
                if ((change.ChangeType & ChangeType.Delete) != 0)
                {
                    File.Delete(server);
                    records.Add("deleted", id.ToString(), change.ServerItem);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(server));
                    File.Copy(change.LocalItem, server, true);
                    File.SetAttributes(change.LocalItem, FileAttributes.ReadOnly);
                }
                records.Add("change", id.ToString(), change.ChangeType.ToString(), change.ServerItem);
            }
            records.Save();
            return id;
        }

        /// <summary>
        /// Restores each edited file from the server folder and clears the changes and their locks.
        /// Returns how many were undone.
        /// </summary>
        public int Undo(PendingChange[] changes)
        {
            Records records = _collection.Records;
            List<PendingChange> undone = Mine(records, changes);
            foreach (PendingChange change in undone.Where(change => change.IsEdit && change.LocalItem != null))
            {
                CopyToLocal(records.ToDisk(change.ServerItem), change.LocalItem);
            }
            records.Save();
            return undone.Count;
        }

        /// <summary>
        /// The changes that this workspace has pending, taken off the records.
        /// </summary>
        private List<PendingChange> Mine(Records records, PendingChange[] changes)
        {
            List<PendingChange> mine = new List<PendingChange>();
            foreach (PendingChange change in changes)
            {
                if (Pending(records).Any(row => Records.SamePath(row[5], change.ServerItem)))
                {
                    records.RemoveAll(row => row[0] == "pending" && Workstation.Same(row[1], Name) && Records.SamePath(row[5], change.ServerItem));
                    mine.Add(change);
                }
            }
            return mine;
        }

        #endregion

        #region Get

        /// <summary>
        /// Copies the latest server files to their mapped local paths (Preview writes nothing).
        /// A file with a pending change here is kept as a warning; a local file made writable
        /// without a pending change that differs from the server is a conflict unless Overwrite;
        /// an unmapped file fails.
        /// </summary>
        public GetStatus Get(GetRequest request, GetOptions options)
        {
            Records records = _collection.Records;
            GetStatus status = new GetStatus();
            List<string> files = records.Files(request.Item, request.RecursionType).ToList();
            if (files.Count == 0)
            {
                status.NumFailures++;
            }
            foreach (string file in files)
            {
                string local = LocalItem(records, Name, file);
                string server = records.ToDisk(file);
                bool exists = local != null && File.Exists(local);
                bool same = exists && File.ReadAllBytes(local).SequenceEqual(File.ReadAllBytes(server));
                if (local == null)
                {
                    status.NumFailures++;
                }
                else if (Pending(records).Any(row => Records.SamePath(row[5], file)))
                {
                    status.NumWarnings++;
                }
                else if (exists && !same && (File.GetAttributes(local) & FileAttributes.ReadOnly) == 0 && (options & GetOptions.Overwrite) == 0)
                {
                    status.NumConflicts++;
                }
                else if (!same || (options & GetOptions.GetAll) != 0)
                {
                    status.NumOperations++;
                    if ((options & GetOptions.Preview) == 0)
                    {
                        CopyToLocal(server, local);
                    }
                }
            }
            return status;
        }

        private static void CopyToLocal(string server, string local)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            if (File.Exists(local))
            {
                File.SetAttributes(local, FileAttributes.Normal);
            }
            File.Copy(server, local, true);
            File.SetAttributes(local, FileAttributes.ReadOnly);
        }

        #endregion
    }
}
