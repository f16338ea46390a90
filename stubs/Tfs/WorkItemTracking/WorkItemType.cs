// Stand-in for the TFS client API (Microsoft.TeamFoundation.WorkItemTracking.Client): work item
// types, kept in the collection file as the WORKITEMTYPE elements of their definitions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Microsoft.TeamFoundation.StandIn;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public sealed class WorkItemTypeCollection : IEnumerable<WorkItemType>
    {
        private readonly Project project;

        internal WorkItemTypeCollection(Project project)
        {
            this.project = project;
        }

        /// <summary>The project's WORKITEMTYPES / WORKITEMTYPE elements.</summary>
        internal static IEnumerable<XElement> Definitions(XElement project)
        {
            return Xml.Kids(Xml.Kid(project, "WORKITEMTYPES"), "WORKITEMTYPE");
        }

        /// <summary>The type of that name; an unknown name throws WorkItemTypeDeniedOrNotExistException.</summary>
        public WorkItemType this[string typeName]
        {
            get
            {
                XElement definition = Definitions(project.Element).FirstOrDefault(t => Xml.NameIs(t, typeName));
                if (definition == null)
                    throw new WorkItemTypeDeniedOrNotExistException("The work item type " + typeName + " does not exist in project " + project.Name + ".");
                return new WorkItemType(project, Xml.Attr(definition, "name"));
            }
        }

        public bool Contains(string typeName)
        {
            return Definitions(project.Element).Any(t => Xml.NameIs(t, typeName));
        }

        /// <summary>
        /// Adds or replaces the type named in WORKITEMTYPE/@name. The text may be a witd:WITD
        /// document or the WORKITEMTYPE with a GLOBALLISTS sibling; those global lists are added to
        /// the collection or replace lists of the same name.
        /// </summary>
        public void Import(string definition)
        {
            Import(Xml.Parse(definition));
        }

        public void Import(XmlElement definition)
        {
            Import(Xml.Wrap(definition));
        }

        private void Import(XElement fragment)
        {
            XElement type = WorkItemType.Check(fragment);
            List<XElement> lists = fragment.Descendants().Where(e => e.Name.LocalName == "GLOBALLIST" && e.Parent.Name.LocalName == "GLOBALLISTS").ToList();
            project.Store.Change(doc =>
            {
                XElement types = Xml.KidOrNew(Xml.Project(doc, project.Name), "WORKITEMTYPES");
                XElement old = Xml.Kids(types, "WORKITEMTYPE").FirstOrDefault(t => Xml.NameIs(t, Xml.Attr(type, "name")));
                if (old != null)
                    old.ReplaceWith(type);
                else
                    types.Add(type);
                Xml.MergeGlobalLists(doc, lists);
            });
        }

        public IEnumerator<WorkItemType> GetEnumerator()
        {
            return Definitions(project.Element).Select(t => new WorkItemType(project, Xml.Attr(t, "name"))).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class WorkItemType
    {
        internal WorkItemType(Project project, string name)
        {
            Project = project;
            Name = name;
        }

        public string Name { get; private set; }

        internal Project Project { get; private set; }

        /// <summary>The WORKITEMTYPE element in the store's document; null when the type is gone.</summary>
        internal XElement Definition
        {
            get { return WorkItemTypeCollection.Definitions(Project.Element).FirstOrDefault(t => Xml.NameIs(t, Name)); }
        }

        /// <summary>
        /// witd:WITD holding the WORKITEMTYPE; with includeGlobalLists, a GLOBALLISTS section
        /// before it holds the collection's lists that the type names.
        /// </summary>
        public XmlDocument Export(bool includeGlobalLists)
        {
            XElement definition = Definition;
            if (definition == null)
                throw new WorkItemTypeDeniedOrNotExistException("The work item type " + Name + " does not exist in project " + Project.Name + ".");
            XNamespace witd = "http://schemas.microsoft.com/VisualStudio/2008/workitemtracking/typedef";
            XElement root = new XElement(witd + "WITD", new XAttribute(XNamespace.Xmlns + "witd", witd),
                new XAttribute("application", "Work item type editor"), new XAttribute("version", "1.0"));
            if (includeGlobalLists)
            {
                List<string> names = definition.Descendants().Where(e => e.Name.LocalName == "GLOBALLIST").Select(e => Xml.Attr(e, "name")).ToList();
                List<XElement> lists = Xml.Kids(Xml.Kid(Project.Store.Doc.Root, "GLOBALLISTS"), "GLOBALLIST").Where(l => names.Any(n => Xml.NameIs(l, n))).ToList();
                if (lists.Count > 0)
                    root.Add(new XElement("GLOBALLISTS", lists));
            }
            root.Add(definition);
            return Xml.ToXmlDocument(root);
        }

        public WorkItem NewWorkItem()
        {
            return new WorkItem(this);
        }

        /// <summary>
        /// XmlException for text that is not XML; XmlSchemaValidationException for a definition
        /// without a named WORKITEMTYPE, or with a FIELD that lacks name, refname or type.
        /// </summary>
        public static void Validate(Project project, string definition)
        {
            Check(Xml.Parse(definition));
        }

        /// <summary>The definition's WORKITEMTYPE, unqualified and without comments.</summary>
        internal static XElement Check(XElement fragment)
        {
            XElement type = fragment.Descendants().FirstOrDefault(e => e.Name.LocalName == "WORKITEMTYPE");
            if (type == null || Xml.Attr(type, "name").Length == 0)
                throw new XmlSchemaValidationException("The definition has no WORKITEMTYPE element with a name.");
            foreach (XElement field in Xml.Kids(Xml.Kid(type, "FIELDS"), "FIELD"))
                foreach (string attribute in new[] { "name", "refname", "type" })
                    if (Xml.Attr(field, attribute).Length == 0)
                        throw new XmlSchemaValidationException("The FIELD element " + field.ToString(SaveOptions.DisableFormatting).Split('>')[0] + "> of " + Xml.Attr(type, "name") + " has no " + attribute + " attribute.");
            XElement copy = new XElement(type);
            foreach (XElement e in copy.DescendantsAndSelf())
                e.Name = e.Name.LocalName;
            copy.DescendantsAndSelf().Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            copy.DescendantNodes().OfType<XComment>().Remove();
            return copy;
        }
    }
}
