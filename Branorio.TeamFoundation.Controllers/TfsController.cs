using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Branorio.TeamFoundation.Controllers
{
    /// <summary>
    /// The connection to one team project collection, and who uses it from which workstation.
    /// </summary>
    public class ServerWrapper
    {
        public ServerWrapper(string collectionUrl)
        {
            Server = new TfsTeamProjectCollection(new Uri(collectionUrl));
            TeamFoundationIdentity identity = Server.AuthorizedIdentity;
            UserName = identity.AccountName;
            UserFullName = identity.DisplayName;
            WorkstationName = Environment.MachineName;
        }

        public TfsTeamProjectCollection Server { get; private set; }

        public string UserName { get; private set; }

        public string UserFullName { get; private set; }

        public string WorkstationName { get; private set; }
    }

    /// <summary>
    /// What the sidekicks share of a connection: the server and its users.
    /// </summary>
    public class TfsController
    {
        public TfsController(ServerWrapper server)
        {
            Server = server;
            Users = new UsersController(server);
        }

        public ServerWrapper Server { get; private set; }

        public string UserFullName
        {
            get { return Server.UserFullName; }
        }

        public UsersController Users { get; private set; }

        internal VersionControlServer VersionControl
        {
            get { return (VersionControlServer)Server.Server.GetService(typeof(VersionControlServer)); }
        }
    }

    /// <summary>
    /// The server's users, filled by RetrieveUsers.
    /// </summary>
    public class UsersController
    {
        private readonly ServerWrapper _server;

        public UsersController(ServerWrapper server)
        {
            _server = server;
            UserList = new List<TeamFoundationIdentity>();
        }

        public List<TeamFoundationIdentity> UserList { get; private set; }

        public void RetrieveUsers()
        {
            IIdentityManagementService identities = (IIdentityManagementService)_server.Server.GetService(typeof(IIdentityManagementService));
            UserList = identities.ReadValidUsers().OrderBy(user => user.DisplayName).ToList();
        }
    }

    /// <summary>
    /// The item search and changeset queries of the history sidekicks.
    /// </summary>
    public class HistoryViewController
    {
        private readonly TfsController _controller;

        public HistoryViewController(TfsController controller)
        {
            _controller = controller;
        }

        /// <summary>
        /// The items at any depth under the folder whose names match the pattern (* and ?);
        /// deleted items too when asked.
        /// </summary>
        public Item[] SearchItems(string folder, string namePattern, bool includeDeleted)
        {
            string path = folder.TrimEnd('/') + "/" + namePattern;
            return _controller.VersionControl.QueryItems(path, RecursionType.Full, includeDeleted ? DeletedState.Any : DeletedState.NonDeleted, ItemType.Any).Items;
        }

        /// <summary>
        /// The changesets under the path, newest first, of one user's account unless user is null,
        /// each with the files it changed.
        /// </summary>
        public Changeset[] QueryChangesets(string path, string user)
        {
            return _controller.VersionControl.QueryHistory(path, VersionSpec.Latest, 0, RecursionType.Full, user, null, null, int.MaxValue, true, false)
                .Cast<Changeset>().ToArray();
        }
    }
}
