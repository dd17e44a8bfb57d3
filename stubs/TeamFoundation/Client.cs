// Stand-in for the Team Foundation client and server: the collection is a server folder addressed
// by a file URI (README.md).
using System;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>
    /// A team project collection: the server folder that its URI names.
    /// </summary>
    public class TfsTeamProjectCollection
    {
        public TfsTeamProjectCollection(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }

        internal Records Records
        {
            get { return new Records(Uri.LocalPath); }
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(VersionControlServer))
            {
                return new VersionControlServer(this);
            }
            if (serviceType == typeof(IBuildServer))
            {
                return new BuildServer(this);
            }
            return null;
        }
    }
}
