using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace WITD
{
    /// <summary>
    /// Copies a project's iteration tree (node names and nesting) to another project, through the
    /// classification service.
    /// </summary>
    public class Iteration
    {
        private const string IterationStructureType = "ProjectLifecycle";

        /// <summary>
        /// Exports the project's iteration tree as the service's Nodes XML, from the iteration
        /// root down. The stream is rewound, ready for ImportIterationNodes.
        /// </summary>
        public MemoryStream ExportIterationNodes(TfsTeamProjectCollection collection, Project project)
        {
            ICommonStructureService service = collection.GetService<ICommonStructureService>();
            XmlElement nodes = service.GetNodesXml(new string[] { GetIterationRoot(service, project).Uri }, true);

            MemoryStream stream = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(stream))
            {
                nodes.WriteTo(writer);
            }
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Matches the exported tree to the project's iteration tree by node names. Nodes the
        /// project lacks are created under their matching parent; with OverwriteAll, nodes the
        /// export lacks are deleted too, and their work items move to the iteration root.
        /// </summary>
        public void ImportIterationNodes(TfsTeamProjectCollection collection, MemoryStream nodes, Project project, IterationCopyOptions options)
        {
            ICommonStructureService service = collection.GetService<ICommonStructureService>();
            string rootUri = GetIterationRoot(service, project).Uri;

            XmlDocument source = new XmlDocument();
            source.Load(nodes);
            XmlElement target = service.GetNodesXml(new string[] { rootUri }, true);

            // The two roots are matched to each other whatever their names, since each is its own
            // project's iteration root.
            ImportChildren(service, (XmlElement)source.DocumentElement.SelectSingleNode("Node"),
                            (XmlElement)target.SelectSingleNode("Node"), rootUri, rootUri, options.Options);

            // Refreshed so that the project's IterationRootNodes show the change.
            project.Store.RefreshCache();
            project.Store.SyncToCache();
        }

        /// <summary>
        /// Gives the target node (targetUri; targetNode is null when it was just created) the
        /// children of sourceNode, recursively. Names are matched regardless of case, as the
        /// server does.
        /// </summary>
        private void ImportChildren(ICommonStructureService service, XmlElement sourceNode, XmlElement targetNode,
                                    string targetUri, string rootUri, IterationOptions options)
        {
            Dictionary<string, XmlElement> targetChildren = new Dictionary<string, XmlElement>(StringComparer.OrdinalIgnoreCase);
            if (targetNode != null)
            {
                foreach (XmlElement child in targetNode.SelectNodes("Children/Node"))
                {
                    targetChildren.Add(child.GetAttribute("Name"), child);
                }
            }

            foreach (XmlElement child in sourceNode.SelectNodes("Children/Node"))
            {
                string name = child.GetAttribute("Name");
                XmlElement existing;
                if (targetChildren.TryGetValue(name, out existing))
                {
                    // Matched nodes are taken out, so that only the ones the source lacks remain.
                    targetChildren.Remove(name);
                    ImportChildren(service, child, existing, existing.GetAttribute("NodeID"), rootUri, options);
                }
                else
                {
                    ImportChildren(service, child, null, service.CreateNode(name, targetUri), rootUri, options);
                }
            }

            if (options == IterationOptions.OverwriteAll && targetChildren.Count > 0)
            {
                List<string> uris = new List<string>();
                foreach (XmlElement child in targetChildren.Values)
                {
                    uris.Add(child.GetAttribute("NodeID"));
                }
                service.DeleteBranches(uris.ToArray(), rootUri);
            }
        }

        /// <summary>
        /// The project's iteration root, among the structures the service lists for it.
        /// </summary>
        private NodeInfo GetIterationRoot(ICommonStructureService service, Project project)
        {
            foreach (NodeInfo structure in service.ListStructures(project.Uri.ToString()))
            {
                if (structure.StructureType == IterationStructureType) return structure;
            }
            return null;
        }
    }
}
