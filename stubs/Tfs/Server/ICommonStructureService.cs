// Stand-in for the TFS client API (Microsoft.TeamFoundation.Server): the classification service,
// with the members that the program calls. The stand-in's implementation works on the collection file.
using System.Xml;

namespace Microsoft.TeamFoundation.Server
{
    public interface ICommonStructureService
    {
        void ClearProjectInfoCache();

        void GetProjectProperties(string projectUri, out string name, out string state, out int templateId, out ProjectProperty[] properties);

        /// <summary>The project's two structure roots: areas (ProjectModelHierarchy) and iterations (ProjectLifecycle).</summary>
        NodeInfo[] ListStructures(string projectUri);

        /// <summary>
        /// A Nodes element holding one Node per URI (NodeID, Name, ParentID, Path, ProjectID,
        /// StructureType attributes); with childNodes, each Node holds its subtree in a Children element.
        /// </summary>
        XmlElement GetNodesXml(string[] nodeUris, bool childNodes);

        /// <summary>Creates a child node and returns its URI.</summary>
        string CreateNode(string nodeName, string parentNodeUri);

        /// <summary>Deletes the nodes and their subtrees; work items under them move to reclassifyUri.</summary>
        void DeleteBranches(string[] nodeUris, string reclassifyUri);
    }

    public class ProjectProperty
    {
        public ProjectProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class NodeInfo
    {
        public string Uri { get; set; }

        public string Path { get; set; }

        public string StructureType { get; set; }
    }
}
