// Stand-in for the TFS client API (Microsoft.TeamFoundation.WorkItemTracking.Client): the work item
// type categories of a project, kept in the collection file as its CATEGORIES element.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.TeamFoundation.StandIn;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// Categories are read from the project's CATEGORIES element in the collection file on each
    /// access, so a Category keeps only its reference name and looks its element up again every
    /// time, throwing once that element has gone. A lookup by name falls back to the reference
    /// name. Import copies the given CATEGORY elements, checks them against the project's work item
    /// types inside the store's locked change, and replaces the whole element. A failed check
    /// throws before anything is written.
    /// </summary>
    public sealed class CategoryCollection : IEnumerable<Category>
    {
        private readonly Project project;

        internal CategoryCollection(Project project)
        {
            this.project = project;
        }

        internal static IEnumerable<XElement> Elements(XElement project)
        {
            return Xml.Kids(Xml.Kid(project, "CATEGORIES"), "CATEGORY");
        }

        private XElement Find(string name)
        {
            List<XElement> all = Elements(project.Element).ToList();
            return all.FirstOrDefault(c => Xml.NameIs(c, name)) ?? all.FirstOrDefault(c => Xml.Same(Xml.Attr(c, "refname"), name));
        }

        public int Count
        {
            get { return Elements(project.Element).Count(); }
        }

        /// <summary>The category of that name (or reference name); an unknown one throws.</summary>
        public Category this[string categoryName]
        {
            get
            {
                XElement category = Find(categoryName);
                if (category == null)
                    throw new ArgumentException("The project " + project.Name + " has no category " + categoryName + ".");
                return new Category(project, Xml.Attr(category, "refname"));
            }
        }

        public bool Contains(string categoryName)
        {
            return Find(categoryName) != null;
        }

        /// <summary>cat:CATEGORIES holding CATEGORY(refname, name) / DEFAULTWORKITEMTYPE, WORKITEMTYPE (name).</summary>
        public XmlDocument Export()
        {
            XNamespace cat = "http://schemas.microsoft.com/VisualStudio/2008/workitemtracking/categories";
            return Xml.ToXmlDocument(new XElement(cat + "CATEGORIES", new XAttribute(XNamespace.Xmlns + "cat", cat), Elements(project.Element)));
        }

        /// <summary>
        /// Replaces the project's categories with the CATEGORY elements given. Throws, changing
        /// nothing, when a category lacks its names or one default type, or names a type the project lacks.
        /// </summary>
        public void Import(XmlElement categories)
        {
            List<XElement> imported = Xml.Kids(Xml.Wrap(categories).Elements().First(), "CATEGORY")
                .Select(c => new XElement("CATEGORY", new XAttribute("refname", Xml.Attr(c, "refname")), new XAttribute("name", Xml.Attr(c, "name")),
                    c.Elements().Where(t => t.Name.LocalName == "DEFAULTWORKITEMTYPE" || t.Name.LocalName == "WORKITEMTYPE")
                        .Select(t => new XElement(t.Name.LocalName, new XAttribute("name", Xml.Attr(t, "name")))))).ToList();
            project.Store.Change(doc =>
            {
                XElement target = Xml.Project(doc, project.Name);
                List<string> types = WorkItemTypeCollection.Definitions(target).Select(t => Xml.Attr(t, "name")).ToList();
                foreach (XElement category in imported)
                {
                    string name = Xml.Attr(category, "name");
                    if (name.Length == 0 || Xml.Attr(category, "refname").Length == 0 || Xml.Kids(category, "DEFAULTWORKITEMTYPE").Count() != 1)
                        throw new XmlException("The category " + category.ToString(SaveOptions.DisableFormatting) + " needs a refname, a name and one DEFAULTWORKITEMTYPE.");
                    foreach (XElement type in category.Elements())
                        if (!types.Any(t => Xml.Same(t, Xml.Attr(type, "name"))))
                            throw new InvalidOperationException("The category " + name + " names the work item type " + Xml.Attr(type, "name") + ", which project " + project.Name + " does not have.");
                }
                Xml.KidOrNew(target, "CATEGORIES").ReplaceNodes(imported);
            });
        }

        public IEnumerator<Category> GetEnumerator()
        {
            return Elements(project.Element).Select(c => new Category(project, Xml.Attr(c, "refname"))).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class Category
    {
        private readonly Project project;

        internal Category(Project project, string referenceName)
        {
            this.project = project;
            ReferenceName = referenceName;
        }

        private XElement Element
        {
            get
            {
                XElement category = CategoryCollection.Elements(project.Element).FirstOrDefault(c => Xml.Same(Xml.Attr(c, "refname"), ReferenceName));
                if (category == null)
                    throw new InvalidOperationException("The category " + ReferenceName + " no longer exists in project " + project.Name + ".");
                return category;
            }
        }

        public string ReferenceName { get; private set; }

        public string Name
        {
            get { return Xml.Attr(Element, "name"); }
        }

        public WorkItemType DefaultWorkItemType
        {
            get
            {
                XElement type = Xml.Kid(Element, "DEFAULTWORKITEMTYPE");
                return type == null ? null : new WorkItemType(project, Xml.Attr(type, "name"));
            }
        }

        /// <summary>The default type and the other types, in the category's order.</summary>
        public CategoryWorkItemTypeCollection WorkItemTypes
        {
            get
            {
                return new CategoryWorkItemTypeCollection(Element.Elements().Where(t => t.Name.LocalName == "DEFAULTWORKITEMTYPE" || t.Name.LocalName == "WORKITEMTYPE")
                    .Select(t => new WorkItemType(project, Xml.Attr(t, "name"))).ToList());
            }
        }
    }

    public sealed class CategoryWorkItemTypeCollection : IEnumerable<WorkItemType>
    {
        private readonly List<WorkItemType> types;

        internal CategoryWorkItemTypeCollection(List<WorkItemType> types)
        {
            this.types = types;
        }

        public IEnumerator<WorkItemType> GetEnumerator()
        {
            return types.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
