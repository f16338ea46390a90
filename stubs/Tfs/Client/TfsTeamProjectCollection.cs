// Stand-in for the TFS client API (Microsoft.TeamFoundation.Client): a team project collection
// is one collection file of the stand-in server; there is no sign-in and no network.
using System;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.StandIn;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.Client
{
    public interface ICredentialsProvider
    {
    }

    /// <summary>Asks for nothing: the stand-in server has no sign-in.</summary>
    public class UICredentialsProvider : ICredentialsProvider
    {
    }

    public class TfsTeamProjectCollection : IDisposable
    {
        private WorkItemStore store;

        public TfsTeamProjectCollection(Uri uri) : this(uri, null)
        {
        }

        public TfsTeamProjectCollection(Uri uri, ICredentialsProvider credentialsProvider)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");
            Uri = uri;
        }

        public Uri Uri { get; private set; }

        /// <summary>server\collection, as the real client names a collection.</summary>
        public string Name
        {
            get { return Uri.Host + "\\" + CollectionName; }
        }

        internal string CollectionName
        {
            get { return CollectionFiles.NameFromUri(Uri); }
        }

        /// <summary>Throws when the data folder holds no file for this collection.</summary>
        public void EnsureAuthenticated()
        {
            CollectionFiles.Load(CollectionName);
        }

        public T GetService<T>()
        {
            return (T)GetService(typeof(T));
        }

        /// <summary>WorkItemStore (one a collection, reloaded on each call), ICommonStructureService or VersionControlServer.</summary>
        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(WorkItemStore))
            {
                if (store == null)
                    store = new WorkItemStore(this);
                else
                    store.RefreshCache();
                return store;
            }
            if (serviceType == typeof(ICommonStructureService))
                return new CommonStructureService(CollectionName);
            if (serviceType == typeof(VersionControlServer))
                return new VersionControlServer(CollectionName);
            return null;
        }

        public void Dispose()
        {
        }

        /// <summary>An absolute URI as it is; otherwise the collection of that name on the stand-in server.</summary>
        public static Uri GetFullyQualifiedUriForName(string name)
        {
            Uri uri;
            if (Uri.TryCreate(name, UriKind.Absolute, out uri) && uri.Scheme != Uri.UriSchemeFile)
                return uri;
            return new Uri("http://localhost:8080/tfs/" + name);
        }
    }
}
