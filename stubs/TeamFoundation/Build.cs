// Stand-in for the Team Foundation client and server: build definitions are "build" records of
// the server folder (README.md).
using System;
using System.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.Build.Client
{
    public interface IBuildServer
    {
        IBuildDefinition GetBuildDefinition(string teamProject, string name);
    }

    public interface IBuildDefinition
    {
        IProcessTemplate Process { get; }
    }

    public interface IProcessTemplate
    {
        string ServerPath { get; }
    }

    internal class BuildServer : IBuildServer
    {
        private readonly TfsTeamProjectCollection _collection;

        public BuildServer(TfsTeamProjectCollection collection)
        {
            _collection = collection;
        }

        /// <summary>
        /// Finds the record "build, team project, name, process file"; an unknown definition
        /// throws, as the server answers.
        /// </summary>
        public IBuildDefinition GetBuildDefinition(string teamProject, string name)
        {
            string[] row = _collection.Records.Of("build").FirstOrDefault(r =>
                string.Equals(r[1], teamProject, StringComparison.OrdinalIgnoreCase) && string.Equals(r[2], name, StringComparison.OrdinalIgnoreCase));
            if (row == null)
            {
                throw new InvalidOperationException(string.Format("Build definition {0}\\{1} was not found.", teamProject, name));
            }
            return new BuildDefinition(row[3]);
        }
    }

    internal class BuildDefinition : IBuildDefinition, IProcessTemplate
    {
        public BuildDefinition(string serverPath)
        {
            ServerPath = serverPath;
        }

        public IProcessTemplate Process
        {
            get { return this; }
        }

        public string ServerPath { get; private set; }
    }
}
