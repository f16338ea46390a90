// Stand-in for the TFS client API (Microsoft.TeamFoundation.WorkItemTracking.Client): the stored
// query tree of a project (Queries / Folder / Query in the collection file). New items, renames,
// text changes and deletions are pending until QueryHierarchy.Save writes them to the current file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.StandIn;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public abstract class QueryItem
    {
        private string name;
        internal QueryFolder parent;
        /// <summary>The name as saved; null for an item not saved yet.</summary>
        internal string savedName;
        internal bool deleted;

        internal QueryItem(string name, QueryFolder parent)
        {
            Name = name;
            if (parent != null)
            {
                if (parent.Any(c => Xml.Same(c.Name, name)))
                    throw new ArgumentException("The folder " + parent.Path + " already holds an item named " + name + ".");
                this.parent = parent;
                parent.children.Add(this);
            }
        }

        public string Name
        {
            get { return name; }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("A query item needs a name.");
                name = value;
            }
        }

        /// <summary>Project/Team Queries/... ; the hierarchy's own path is the project name.</summary>
        public string Path
        {
            get { return parent == null ? name : parent.Path + "/" + name; }
        }

        /// <summary>Marks the item deleted; Save removes it (an unsaved item goes at once).</summary>
        public void Delete()
        {
            if (parent == null)
                throw new InvalidOperationException("The item " + name + " cannot be deleted.");
            if (savedName == null)
            {
                parent.children.Remove(this);
                parent = null;
            }
            else
                deleted = true;
        }
    }

    public class QueryFolder : QueryItem, IEnumerable<QueryItem>
    {
        internal readonly List<QueryItem> children = new List<QueryItem>();

        public QueryFolder(string name, QueryFolder parent) : base(name, parent ?? throw new ArgumentNullException("parent"))
        {
        }

        internal QueryFolder(string name) : base(name, null)
        {
        }

        /// <summary>Enumerates a snapshot, so deleting an item while enumerating is safe; deleted items are not listed.</summary>
        public IEnumerator<QueryItem> GetEnumerator()
        {
            foreach (QueryItem child in children.ToList())
                if (!child.deleted && child.parent == this)
                    yield return child;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class QueryDefinition : QueryItem
    {
        internal string savedText;

        public QueryDefinition(string name, string queryText, QueryFolder parent) : base(name, parent ?? throw new ArgumentNullException("parent"))
        {
            QueryText = queryText;
        }

        public string QueryText { get; set; }
    }

    public sealed class QueryHierarchy : QueryFolder
    {
        internal QueryHierarchy(Project project) : base(project.Name)
        {
            Project = project;
            savedName = project.Name;
            Read(this, Xml.Kid(project.Element, "Queries"));
        }

        public Project Project { get; private set; }

        private static void Read(QueryFolder folder, XElement element)
        {
            foreach (XElement child in Xml.Kids(element, "Folder").Concat(Xml.Kids(element, "Query")).InDocumentOrder())
            {
                QueryItem item = child.Name.LocalName == "Folder" ? new QueryFolder(Xml.Attr(child, "name"), folder) : (QueryItem)new QueryDefinition(Xml.Attr(child, "name"), child.Value, folder);
                item.savedName = item.Name;
                if (item is QueryDefinition)
                    ((QueryDefinition)item).savedText = child.Value;
                else
                    Read((QueryFolder)item, child);
            }
        }

        /// <summary>
        /// Writes the pending changes to the current file. A new or changed query whose WIQL names
        /// an area or iteration path the project lacks is refused (TF51011): its change is undone,
        /// nothing is written and the other changes stay pending.
        /// </summary>
        public void Save()
        {
            List<QueryDefinition> refused = new List<QueryDefinition>();
            try
            {
                Project.Store.Change(doc =>
                {
                    XElement project = Xml.Project(doc, Project.Name);
                    string missing = null;
                    foreach (QueryDefinition query in Pending(this))
                    {
                        string path = Classification.MissingPath(project, query.QueryText);
                        if (path != null)
                        {
                            refused.Add(query);
                            missing = missing ?? "TF51011: The specified area or iteration path does not exist: " + path + " (query " + query.Path + ").";
                        }
                    }
                    if (missing != null)
                        throw new InvalidOperationException(missing);
                    Write(this, Xml.KidOrNew(project, "Queries"));
                });
            }
            catch
            {
                foreach (QueryDefinition query in refused)
                {
                    if (query.savedName == null)
                        query.Delete();
                    else
                        query.QueryText = query.savedText;
                }
                throw;
            }
            Commit(this);
        }

        private static IEnumerable<QueryDefinition> Pending(QueryFolder folder)
        {
            foreach (QueryItem item in folder)
            {
                QueryDefinition query = item as QueryDefinition;
                if (query != null && (query.savedName == null || query.QueryText != query.savedText))
                    yield return query;
                if (item is QueryFolder)
                    foreach (QueryDefinition inner in Pending((QueryFolder)item))
                        yield return inner;
            }
        }

        /// <summary>Applies the folder's pending changes to its element in the current file.</summary>
        private static void Write(QueryFolder folder, XElement element)
        {
            List<KeyValuePair<QueryItem, XElement>> items = folder.children.Select(c => new KeyValuePair<QueryItem, XElement>(c,
                c.savedName == null ? null : element.Elements().FirstOrDefault(e => Xml.NameIs(e, c.savedName)))).ToList();
            foreach (KeyValuePair<QueryItem, XElement> pair in items)
            {
                QueryItem item = pair.Key;
                XElement saved = pair.Value;
                if (item.deleted)
                {
                    if (saved != null)
                        saved.Remove();
                    continue;
                }
                QueryDefinition query = item as QueryDefinition;
                if (saved == null)
                    element.Add(saved = new XElement(query != null ? "Query" : "Folder", new XAttribute("name", item.Name)));
                if (item.Name != item.savedName)
                    saved.SetAttributeValue("name", item.Name);
                if (query != null && query.QueryText != query.savedText)
                    saved.Value = query.QueryText ?? "";
                if (item is QueryFolder)
                    Write((QueryFolder)item, saved);
            }
        }

        private static void Commit(QueryFolder folder)
        {
            folder.children.RemoveAll(c => c.deleted);
            foreach (QueryItem item in folder.children)
            {
                item.savedName = item.Name;
                if (item is QueryDefinition)
                    ((QueryDefinition)item).savedText = ((QueryDefinition)item).QueryText;
                else
                    Commit((QueryFolder)item);
            }
        }
    }
}
