using System;
using System.IO;

namespace Sidekicks.Tests
{
    /// <summary>
    /// Folders and paths the tests share.
    /// </summary>
    public static class Harness
    {
        /// <summary>
        /// The checkout's root, found from this assembly's bin folder.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Harness).Assembly.Location), "../.."));

        public static string Bin(string part, string file)
        {
            return Path.Combine(Root, part, "bin", file);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sidekicks-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
