// Stand-in for the TFS client API (Microsoft.TeamFoundation.Server): the classification service
// over the collection file. Every read loads the current file; every change goes through CollectionFiles.Change.
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.TeamFoundation.StandIn;

namespace Microsoft.TeamFoundation.Server
{
    internal sealed class CommonStructureService : ICommonStructureService
    {
        private readonly string collection;

        public CommonStructureService(string collectionName)
        {
            collection = collectionName;
            CollectionFiles.Load(collection);
        }

        public void ClearProjectInfoCache()
        {
            // Nothing is cached: every call reads the current file.
        }

        public void GetProjectProperties(string projectUri, out string name, out string state, out int templateId, out ProjectProperty[] properties)
        {
            XElement project = FindProject(CollectionFiles.Load(collection), projectUri);
            name = Xml.Attr(project, "name");
            // The state is always WellFormed in this stub, whatever the project, while the real
            // service reports the project's stored state.
            state = "WellFormed";
            templateId = -1;
            properties = project.Attribute("templateName") == null ? new ProjectProperty[0]
                : new[] { new ProjectProperty("templateName", Xml.Attr(project, "templateName")) };
        }

        public NodeInfo[] ListStructures(string projectUri)
        {
            XElement project = FindProject(CollectionFiles.Load(collection), projectUri);
            return new[] { Info(Classification.Root(project, false)), Info(Classification.Root(project, true)) };
        }

        public XmlElement GetNodesXml(string[] nodeUris, bool childNodes)
        {
            XDocument doc = CollectionFiles.Load(collection);
            return Xml.ToXmlDocument(new XElement("Nodes", nodeUris.Select(u => NodeXml(Find(doc, u), childNodes)))).DocumentElement;
        }

        public string CreateNode(string nodeName, string parentNodeUri)
        {
            if (string.IsNullOrWhiteSpace(nodeName) || nodeName.IndexOfAny(new[] { '\\', '/' }) >= 0)
                throw new ArgumentException("The node name '" + nodeName + "' is not valid.");
            string uri = null;
            CollectionFiles.Change(collection, doc =>
            {
                ClassificationNode parent = Find(doc, parentNodeUri);
                if (parent.Children.Any(c => Xml.Same(c.Name, nodeName)))
                    throw new ArgumentException("The node " + parent.StructurePath + "\\" + nodeName + " already exists.");
                parent.Element.Add(new XElement("Node", new XAttribute("name", nodeName.Trim())));
                uri = parent.Children.Last().Uri;
            });
            return uri;
        }

        public void DeleteBranches(string[] nodeUris, string reclassifyUri)
        {
            CollectionFiles.Change(collection, doc =>
            {
                ClassificationNode target = Find(doc, reclassifyUri);
                foreach (ClassificationNode node in nodeUris.Select(u => Find(doc, u)).ToList())
                {
                    if (node.Rel.Length == 0)
                        throw new ArgumentException("The structure root " + node.StructurePath + " cannot be deleted.");
                    if (node.Iteration != target.Iteration || node.Project != target.Project || node.Subtree.Any(n => n.Element == target.Element))
                        throw new ArgumentException("Work items under " + node.StructurePath + " cannot be moved to " + target.StructurePath + ".");
                    string field = node.Iteration ? "System.IterationPath" : "System.AreaPath";
                    string path = node.ItemPath;
                    foreach (XElement value in Xml.WorkItems(node.Project).SelectMany(w => Xml.Kids(w, "Field"))
                        .Where(f => Xml.Attr(f, "refname") == field && (Xml.Same(f.Value, path) || f.Value.Trim().StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))))
                        value.Value = target.ItemPath;
                    node.Element.Remove();
                }
            });
        }

        private static XElement FindProject(XDocument doc, string projectUri)
        {
            XElement project = Xml.Kids(doc.Root, "Project").FirstOrDefault(p => Xml.Same(Classification.ProjectUri(p), projectUri));
            if (project == null)
                throw new ArgumentException("The team project " + projectUri + " does not exist.");
            return project;
        }

        private static ClassificationNode Find(XDocument doc, string nodeUri)
        {
            ClassificationNode node = Classification.All(doc).FirstOrDefault(n => Xml.Same(n.Uri, nodeUri));
            if (node == null)
                throw new ArgumentException("The classification node " + nodeUri + " does not exist.");
            return node;
        }

        private static NodeInfo Info(ClassificationNode node)
        {
            return new NodeInfo
            {
                Uri = node.Uri, Path = node.StructurePath, StructureType = StructureType(node),
            };
        }

        private static string StructureType(ClassificationNode node)
        {
            return node.Iteration ? "ProjectLifecycle" : "ProjectModelHierarchy";
        }

        private static XElement NodeXml(ClassificationNode node, bool childNodes)
        {
            XElement xml = new XElement("Node", new XAttribute("NodeID", node.Uri), new XAttribute("Name", node.Name), new XAttribute("ParentID", node.ParentUri),
                new XAttribute("Path", node.StructurePath), new XAttribute("ProjectID", Classification.ProjectUri(node.Project)), new XAttribute("StructureType", StructureType(node)));
            if (childNodes && node.Children.Any())
                xml.Add(new XElement("Children", node.Children.Select(c => NodeXml(c, true))));
            return xml;
        }
    }
}
