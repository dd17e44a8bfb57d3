// Stand-in for the Team Foundation client and server: the collection is a server folder addressed
// by a file URI (README.md).
using System;
using System.Linq;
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

        /// <summary>
        /// Who this client is: the account of the user running it, with the display name that
        /// the user records give it.
        /// </summary>
        public TeamFoundationIdentity AuthorizedIdentity
        {
            get
            {
                string account = Environment.UserName;
                return new IdentityManagementService(this).ReadValidUsers().FirstOrDefault(user =>
                    string.Equals(user.AccountName, account, StringComparison.OrdinalIgnoreCase)) ?? new TeamFoundationIdentity(account, account);
            }
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IIdentityManagementService))
            {
                return new IdentityManagementService(this);
            }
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

    public class TeamFoundationIdentity
    {
        public TeamFoundationIdentity(string accountName, string displayName)
        {
            AccountName = accountName;
            DisplayName = displayName;
        }

        public string AccountName { get; private set; }

        public string DisplayName { get; private set; }
    }

    public interface IIdentityManagementService
    {
        TeamFoundationIdentity[] ReadValidUsers();
    }

    /// <summary>
    /// The collection's valid users: its "user, account, display name" records.
    /// </summary>
    internal class IdentityManagementService : IIdentityManagementService
    {
        private readonly TfsTeamProjectCollection _collection;

        public IdentityManagementService(TfsTeamProjectCollection collection)
        {
            _collection = collection;
        }

        public TeamFoundationIdentity[] ReadValidUsers()
        {
            return _collection.Records.Of("user").Select(row => new TeamFoundationIdentity(row[1], row[2])).ToArray();
        }
    }
}
