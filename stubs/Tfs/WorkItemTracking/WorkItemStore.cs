// Stand-in for the TFS client API (Microsoft.TeamFoundation.WorkItemTracking.Client): the work item
// store of one collection. It holds the collection file as last read; the objects it hands out read
// that document, and every change is a read-modify-write of the current file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.StandIn;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public sealed class WorkItemStore
    {
        private readonly Dictionary<string, QueryHierarchy> hierarchies = new Dictionary<string, QueryHierarchy>(StringComparer.OrdinalIgnoreCase);

        internal WorkItemStore(TfsTeamProjectCollection collection)
        {
            TeamProjectCollection = collection;
            RefreshCache();
        }

        public TfsTeamProjectCollection TeamProjectCollection { get; private set; }

        public ProjectCollection Projects
        {
            get { return new ProjectCollection(this); }
        }

        public WorkItemLinkTypeCollection WorkItemLinkTypes
        {
            get { return new WorkItemLinkTypeCollection(this); }
        }

        internal string CollectionName
        {
            get { return TeamProjectCollection.CollectionName; }
        }

        /// <summary>The collection file as last read or written by this store.</summary>
        internal XDocument Doc { get; private set; }

        /// <summary>Applies change to the current file and takes the result as the store's state.</summary>
        internal void Change(Action<XDocument> change)
        {
            Doc = CollectionFiles.Change(CollectionName, change);
        }

        /// <summary>Reads the current file; query hierarchies are read anew on their next use.</summary>
        public void RefreshCache()
        {
            Doc = CollectionFiles.Load(CollectionName);
            hierarchies.Clear();
        }

        public bool SyncToCache()
        {
            RefreshCache();
            return true;
        }

        /// <summary>Reads the work item from the current file.</summary>
        public WorkItem GetWorkItem(int id)
        {
            foreach (XElement project in Xml.Kids(CollectionFiles.Load(CollectionName).Root, "Project"))
                foreach (XElement item in Xml.WorkItems(project))
                    if (Xml.Attr(item, "id") == id.ToString())
                        return new WorkItem(this, Xml.Attr(project, "name"), item);
            throw new ArgumentException("The work item " + id + " does not exist, or you do not have permission to read it.");
        }

        public XmlDocument ExportGlobalLists()
        {
            XNamespace gl = "http://schemas.microsoft.com/VisualStudio/2005/workitemtracking/globallists";
            return Xml.ToXmlDocument(new XElement(gl + "GLOBALLISTS", new XAttribute(XNamespace.Xmlns + "gl", gl), Xml.Kids(Xml.Kid(Doc.Root, "GLOBALLISTS"), "GLOBALLIST")));
        }

        /// <summary>Adds the GLOBALLIST elements of the document, replacing lists of the same name.</summary>
        public void ImportGlobalLists(XmlElement globalLists)
        {
            List<XElement> lists = Xml.Wrap(globalLists).Descendants().Where(e => e.Name.LocalName == "GLOBALLIST").ToList();
            Change(doc => Xml.MergeGlobalLists(doc, lists));
        }

        /// <summary>One hierarchy a project until the store reloads, so pending changes reach Save.</summary>
        internal QueryHierarchy Hierarchy(Project project)
        {
            QueryHierarchy hierarchy;
            if (!hierarchies.TryGetValue(project.Name, out hierarchy))
                hierarchies[project.Name] = hierarchy = new QueryHierarchy(project);
            return hierarchy;
        }
    }

    public sealed class ProjectCollection : IEnumerable<Project>
    {
        private readonly WorkItemStore store;

        internal ProjectCollection(WorkItemStore store)
        {
            this.store = store;
        }

        /// <summary>The project of that name; an unknown name throws.</summary>
        public Project this[string projectName]
        {
            get { return new Project(store, Xml.Attr(Xml.Project(store.Doc, projectName), "name")); }
        }

        public IEnumerator<Project> GetEnumerator()
        {
            return Xml.Kids(store.Doc.Root, "Project").Select(p => new Project(store, Xml.Attr(p, "name"))).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class Project
    {
        internal Project(WorkItemStore store, string name)
        {
            Store = store;
            Name = name;
        }

        public string Name { get; private set; }

        public WorkItemStore Store { get; private set; }

        internal XElement Element
        {
            get { return Xml.Project(Store.Doc, Name); }
        }

        /// <summary>vstfs:///Classification/TeamProject/&lt;id&gt;</summary>
        public Uri Uri
        {
            get { return new Uri(Classification.ProjectUri(Element)); }
        }

        public WorkItemTypeCollection WorkItemTypes
        {
            get { return new WorkItemTypeCollection(this); }
        }

        public CategoryCollection Categories
        {
            get { return new CategoryCollection(this); }
        }

        public QueryHierarchy QueryHierarchy
        {
            get { return Store.Hierarchy(this); }
        }

        /// <summary>The top iteration nodes, with paths such as Alpha\Iteration 1.</summary>
        public NodeCollection IterationRootNodes
        {
            get { return new NodeCollection(Classification.Root(Element, true).Children.Select(n => new Node(n.ItemPath)).ToList()); }
        }
    }

    public sealed class Node
    {
        internal Node(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public sealed class NodeCollection : ItemList<Node>
    {
        internal NodeCollection(List<Node> nodes) : base(nodes)
        {
        }
    }

    public enum SaveFlags
    {
        None = 0,
    }

    public class WorkItemTypeDeniedOrNotExistException : Exception
    {
        public WorkItemTypeDeniedOrNotExistException(string message) : base(message)
        {
        }
    }
}
