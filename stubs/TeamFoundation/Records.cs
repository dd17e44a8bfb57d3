// Stand-in for the Team Foundation client and server: no client package is served and no server
// can be had here, so a server is a folder and this file keeps what its files can't (README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>
    /// The records file of a server folder: one record a line, its fields separated by tabs, the
    /// first field naming its kind. Read anew for each call and written back after each change, so
    /// every workspace and every run sees the same server.
    /// </summary>
    internal class Records
    {
        public const string FileName = "records.tsv";

        private readonly string _file;
        private readonly List<string[]> _rows = new List<string[]>();

        public string Folder { get; private set; }

        public Records(string folder)
        {
            Folder = folder;
            _file = Path.Combine(folder, FileName);
            if (File.Exists(_file))
            {
                foreach (string line in File.ReadAllLines(_file))
                {
                    if (line.Trim().Length > 0 && !line.StartsWith("#"))
                    {
                        _rows.Add(line.Split('\t'));
                    }
                }
            }
            else if (Directory.Exists(folder))
            {
                // With no records file, every file present is changeset 1.
                Add("changeset", "1", string.Empty, Directory.GetLastWriteTime(folder).ToString("s"), string.Empty);
                foreach (string file in Files("$/", VersionControl.Client.RecursionType.Full))
                {
                    Add("change", "1", "Add", file);
                }
            }
        }

        public IEnumerable<string[]> Of(string kind)
        {
            return _rows.Where(row => row[0] == kind).ToList();
        }

        public void Add(params string[] row)
        {
            _rows.Add(row);
        }

        public void RemoveAll(Predicate<string[]> match)
        {
            _rows.RemoveAll(match);
        }

        public void Save()
        {
            File.WriteAllLines(_file, _rows.Select(row => string.Join("\t", row)).ToArray());
        }

        #region Server paths

        public static bool SamePath(string a, string b)
        {
            return string.Equals(a.TrimEnd('/'), b.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when path is parent itself or lies under it, as far as the recursion reaches.
        /// </summary>
        public static bool Covers(string parent, string path, VersionControl.Client.RecursionType recursion)
        {
            if (SamePath(parent, path))
            {
                return true;
            }
            string prefix = parent.TrimEnd('/') + "/";
            if (recursion == VersionControl.Client.RecursionType.None || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return recursion == VersionControl.Client.RecursionType.Full || path.IndexOf('/', prefix.Length) < 0;
        }

        /// <summary>
        /// The file or folder holding the latest content of a server path: $/Project/a.cs is
        /// &lt;folder&gt;/Project/a.cs.
        /// </summary>
        public string ToDisk(string serverPath)
        {
            return Path.Combine(Folder, serverPath.TrimStart('$').Trim('/'));
        }

        public string ToServer(string diskPath)
        {
            return "$/" + diskPath.Substring(Folder.Length).Trim('/');
        }

        /// <summary>
        /// The server files under a path (the path itself when it is a file).
        /// </summary>
        public IEnumerable<string> Files(string serverPath, VersionControl.Client.RecursionType recursion)
        {
            string disk = ToDisk(serverPath);
            if (File.Exists(disk))
            {
                return new[] { ToServer(disk) };
            }
            if (!Directory.Exists(disk) || recursion == VersionControl.Client.RecursionType.None)
            {
                return new string[0];
            }
            return Directory.GetFiles(disk, "*", recursion == VersionControl.Client.RecursionType.Full ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(file => Path.GetFileName(file) != FileName)
                .Select(ToServer)
                .ToList();
        }

        #endregion
    }
}
