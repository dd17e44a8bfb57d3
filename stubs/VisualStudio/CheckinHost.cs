// Stand-in for the Visual Studio shell's check-in window and solution (devenv.exe): it evaluates
// check-in policies on pending changes of a solution read from its .sln and C# projects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EnvDTE;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.VisualStudio
{
    public partial class DevEnv
    {
        private const string FolderKind = "{6BB5F8EF-4483-11D3-8BCF-00C04F8EC28C}";
        private const string FileKind = "{6BB5F8EE-4483-11D3-8BCF-00C04F8EC28C}";
        private const string CSharpKind = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
        private const string SolutionFolderType = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";
        private const string SolutionFolderKind = "{66A26720-8FB5-11D2-AA7E-00C04F79EFBC}";
        private const string SubProjectKind = "{EA6618E8-6E24-4528-94BE-6889FE16485C}";

        private readonly List<byte[]> _policies = new List<byte[]>();
        private readonly List<PolicyFailure> _failures = new List<PolicyFailure>();
        private Solution _solution;

        #region Solution

        /// <summary>
        /// DTE's Solution for a .sln file: its projects, and each C# project's Compile items as
        /// project items nested in their folders. A project that NestedProjects puts in a solution
        /// folder is, as in DTE, not among the solution's projects but the sub-project of an item of
        /// that folder.
        /// </summary>
        private void OpenSolution(string path)
        {
            path = Path.GetFullPath(path);
            string[] lines = File.ReadAllLines(path);
            List<Project> projects = new List<Project>();
            Dictionary<string, Project> byGuid = new Dictionary<string, Project>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<ProjectItem>> folderItems = new Dictionary<string, List<ProjectItem>>(StringComparer.OrdinalIgnoreCase);
            Regex line = new Regex("^Project\\(\"(?<kind>[^\"]+)\"\\)\\s*=\\s*\"(?<name>[^\"]+)\",\\s*\"(?<file>[^\"]+)\",\\s*\"(?<guid>[^\"]+)\"");
            foreach (Match project in lines.Select(text => line.Match(text)).Where(match => match.Success))
            {
                string kind = project.Groups["kind"].Value;
                string name = project.Groups["name"].Value;
                string file = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), project.Groups["file"].Value.Replace('\\', '/')));
                // Only Compile items become project items here, whereas a C# project in DTE also
                // lists its other items, such as None and Content files.
                ProjectItems items = Items(string.Equals(kind, CSharpKind, StringComparison.OrdinalIgnoreCase) ? CompileItems(file) : new string[0], Path.GetDirectoryName(file));
                if (string.Equals(kind, SolutionFolderType, StringComparison.OrdinalIgnoreCase))
                {
                    kind = SolutionFolderKind;
                    items = Collection<ProjectItems, ProjectItem>(folderItems[project.Groups["guid"].Value] = new List<ProjectItem>());
                }
                // Every Project member other than Kind, Name and FileName answers with the item
                // collection here, so FullName or UniqueName do not give strings as they do in
                // DTE.
                projects.Add(byGuid[project.Groups["guid"].Value] = Proxy.Of<Project>((member, args) =>
                    member == "get_Kind" ? kind : member == "get_Name" ? name : member == "get_FileName" ? file : (object)items));
            }
            Regex nested = new Regex("^\\s*(?<child>\\{[^}]+\\})\\s*=\\s*(?<parent>\\{[^}]+\\})\\s*$");
            foreach (Match pair in lines.SkipWhile(text => !text.Contains("GlobalSection(NestedProjects)")).TakeWhile(text => !text.Contains("EndGlobalSection"))
                .Select(text => nested.Match(text)).Where(match => match.Success))
            {
                Project child = byGuid[pair.Groups["child"].Value];
                projects.RemoveAll(project => ReferenceEquals(project, child));
                folderItems[pair.Groups["parent"].Value].Add(Proxy.Of<ProjectItem>((member, args) =>
                    member == "get_FileCount" ? (short)1 : member == "get_FileNames" ? child.FileName : member == "get_Kind" ? SubProjectKind :
                    member == "get_SubProject" ? child : (object)null));
            }
            // Any Solution member but FileName answers with the project collection here, so
            // FullName or Count do not give what DTE gives.
            _solution = Proxy.Of<Solution>((member, args) => member == "get_FileName" ? path : (object)Collection<Projects, Project>(projects));
            _out.WriteLine("opened {0}: {1} projects", path, projects.Count);
        }

        private static IEnumerable<string> CompileItems(string projectFile)
        {
            return XDocument.Load(projectFile).Descendants().Where(element => element.Name.LocalName == "Compile")
                .Select(element => (string)element.Attribute("Include")).Where(include => include != null).Select(include => include.Replace('\\', '/'));
        }

        /// <summary>
        /// The items of a folder: a folder item for each first path part with a folder below it, a
        /// file item for each file.
        /// </summary>
        private static ProjectItems Items(IEnumerable<string> relativePaths, string folder)
        {
            List<ProjectItem> items = new List<ProjectItem>();
            foreach (IGrouping<string, string> part in relativePaths.GroupBy(relative => relative.Split('/')[0]))
            {
                string full = Path.Combine(folder, part.Key);
                List<string> below = part.Where(relative => relative.Contains('/')).Select(relative => relative.Substring(relative.IndexOf('/') + 1)).ToList();
                bool isFolder = below.Count > 0;
                ProjectItems children = Items(below, full);
                items.Add(Proxy.Of<ProjectItem>((member, args) =>
                {
                    switch (member)
                    {
                        case "get_FileCount":
                            return (short)1;
                        case "get_FileNames":
                            return isFolder ? full + "/" : full;
                        case "get_Kind":
                            return isFolder ? FolderKind : FileKind;
                        case "get_ProjectItems":
                            return children;
                        case "get_Name":
                            return part.Key;
                    }
                    return null;
                }));
            }
            return Collection<ProjectItems, ProjectItem>(items);
        }

        /// <summary>
        /// A DTE collection: Count, and Item with an index from 1.
        /// </summary>
        private static TCollection Collection<TCollection, TItem>(List<TItem> items)
        {
            // Item takes only a number here: a project or item name as the index fails to convert,
            // while DTE collections also accept the name. Any member other than Count is answered
            // as Item.
            return Proxy.Of<TCollection>((member, args) => member == "get_Count" ? (object)items.Count : items[Convert.ToInt32(args[0]) - 1]);
        }

        #endregion

        #region Check-in policies

        private class EditArgs : IPolicyEditArgs
        {
            public bool IsNew { get; set; }
        }

        /// <summary>
        /// A pending check-in of changes that are all checked; its service provider gives the DTE.
        /// </summary>
        private class PendingCheckin : IPendingCheckin, IPendingCheckinPendingChanges, IServiceProvider
        {
            private readonly object _dte;

            public PendingCheckin(PendingChange[] changes, object dte)
            {
                CheckedPendingChanges = changes;
                _dte = dte;
            }

            public event EventHandler CheckedPendingChangesChanged;

            public IPendingCheckinPendingChanges PendingChanges
            {
                get { return this; }
            }

            public PendingChange[] CheckedPendingChanges { get; private set; }

            public object GetService(Type serviceType)
            {
                return serviceType.IsInstanceOfType(_dte) ? _dte : null;
            }
        }

        /// <summary>
        /// policy add &lt;dll&gt;: each policy type of the assembly, edited as new and kept serialized
        /// when its editor accepts; policy edit &lt;n&gt;: edits a kept policy.
        /// </summary>
        private void Policy(string action, string argument)
        {
            if (action == "add")
            {
                foreach (Type type in System.Reflection.Assembly.LoadFrom(argument).GetTypes().Where(t => typeof(PolicyBase).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    PolicyBase policy = (PolicyBase)Activator.CreateInstance(type);
                    bool added = policy.Edit(new EditArgs { IsNew = true });
                    if (added)
                    {
                        _policies.Add(Serialize(policy));
                    }
                    _out.WriteLine(added ? "policy {0}: {1}" : "policy {1} not added", _policies.Count, policy.Type);
                }
            }
            else
            {
                int index = int.Parse(argument) - 1;
                PolicyBase policy = Deserialize(_policies[index]);
                bool edited = policy.Edit(new EditArgs { IsNew = false });
                if (edited)
                {
                    _policies[index] = Serialize(policy);
                }
                _out.WriteLine("policy {0} {1}", argument, edited ? "edited" : "kept as it was");
            }
        }

        private static byte[] Serialize(PolicyBase policy)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, policy);
                return stream.ToArray();
            }
        }

        private static PolicyBase Deserialize(byte[] policy)
        {
            using (MemoryStream stream = new MemoryStream(policy))
            {
                return (PolicyBase)new BinaryFormatter().Deserialize(stream);
            }
        }

        /// <summary>
        /// checkin add|edit|delete:&lt;local-path&gt; ...: every kept policy is loaded, initialized,
        /// evaluated on those checked changes and disposed; its failures are listed, numbered.
        /// </summary>
        private void CheckIn(string[] changes)
        {
            PendingCheckin checkin = new PendingCheckin(changes.Select(change =>
            {
                string[] parts = change.Split(new[] { ':' }, 2);
                string local = Path.GetFullPath(parts[1]);
                ChangeType type = (ChangeType)Enum.Parse(typeof(ChangeType), parts[0], true);
                return new PendingChange(null, local, type, Directory.Exists(local) ? ItemType.Folder : ItemType.File);
            }).ToArray(), _dte);
            _failures.Clear();
            foreach (PolicyBase policy in _policies.Select(Deserialize))
            {
                policy.Initialize(checkin);
                _failures.AddRange(policy.Evaluate());
                policy.Dispose();
            }
            for (int i = 0; i < _failures.Count; i++)
            {
                _out.WriteLine("{0}: {1}: {2}", i + 1, _failures[i].Policy.Type, _failures[i].Message);
            }
            _out.WriteLine("{0} policy failures", _failures.Count);
        }

        /// <summary>
        /// A double click on failure n.
        /// </summary>
        private void Activate(int failure)
        {
            _failures[failure - 1].Policy.Activate(_failures[failure - 1]);
            _out.WriteLine("activated " + failure);
        }

        #endregion
    }
}
