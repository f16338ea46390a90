// Stand-in for the TFS client API (Microsoft.TeamFoundation.VersionControl.Client): only the team
// project lookup that the program uses, read from the current collection file.
using System;
using Microsoft.TeamFoundation.StandIn;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public sealed class VersionControlServer
    {
        private readonly string collection;

        internal VersionControlServer(string collectionName)
        {
            collection = collectionName;
        }

        public TeamProject GetTeamProject(string name)
        {
            return new TeamProject(Xml.Project(CollectionFiles.Load(collection), name));
        }
    }

    public sealed class TeamProject
    {
        internal TeamProject(System.Xml.Linq.XElement project)
        {
            ArtifactUri = new Uri(Classification.ProjectUri(project));
        }

        /// <summary>The project's URI, as WorkItemTracking's Project.Uri gives it.</summary>
        public Uri ArtifactUri { get; private set; }
    }
}
