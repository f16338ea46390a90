// Stand-in for the TFS client API: XML helpers shared by the stand-in's classes (not part of the real API).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.StandIn
{
    internal static class Xml
    {
        /// <summary>Child elements by local name, so prefixed and plain documents read alike.</summary>
        public static IEnumerable<XElement> Kids(XElement parent, string name)
        {
            return parent == null ? Enumerable.Empty<XElement>() : parent.Elements().Where(e => e.Name.LocalName == name);
        }

        public static XElement Kid(XElement parent, string name)
        {
            return Kids(parent, name).FirstOrDefault();
        }

        public static XElement KidOrNew(XElement parent, string name)
        {
            XElement kid = Kid(parent, name);
            if (kid == null)
                parent.Add(kid = new XElement(name));
            return kid;
        }

        public static string Attr(XElement element, string name)
        {
            return ((string)element.Attribute(name) ?? "").Trim();
        }

        /// <summary>Names are matched as TFS matches them: trimmed and without regard to case.</summary>
        public static bool Same(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool NameIs(XElement element, string name)
        {
            return Same(Attr(element, "name"), name);
        }

        /// <summary>The project's work items: its WorkItems / WorkItem elements.</summary>
        public static IEnumerable<XElement> WorkItems(XElement project)
        {
            return Kids(Kid(project, "WorkItems"), "WorkItem");
        }

        public static XElement Project(XDocument doc, string name)
        {
            XElement project = Kids(doc.Root, "Project").FirstOrDefault(p => NameIs(p, name));
            if (project == null)
                throw new ArgumentException("The team project " + name + " does not exist in collection " + Attr(doc.Root, "name") + ".");
            return project;
        }

        /// <summary>An XmlDocument of the element: no declaration, comment or whitespace node.</summary>
        public static XmlDocument ToXmlDocument(XElement element)
        {
            XElement copy = new XElement(element);
            copy.DescendantNodes().OfType<XComment>().Remove();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(copy.ToString(SaveOptions.DisableFormatting));
            return doc;
        }

        /// <summary>The caller's element inside a Fragment element.</summary>
        public static XElement Wrap(XmlElement element)
        {
            if (element == null)
                throw new ArgumentNullException("element");
            return new XElement("Fragment", XElement.Parse(element.OuterXml));
        }

        /// <summary>
        /// Text that holds one or more elements (a whole document, or an element's InnerXml with
        /// siblings such as GLOBALLISTS and WORKITEMTYPE), inside a Fragment element. Text that is
        /// not XML throws XmlException.
        /// </summary>
        public static XElement Parse(string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");
            XElement fragment = new XElement("Fragment");
            XmlReaderSettings settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, IgnoreComments = true, IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Prohibit };
            using (XmlReader reader = XmlReader.Create(new StringReader(Regex.Replace(text, @"^\s*<\?xml[^>]*\?>", "")), settings))
            {
                reader.Read();
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                        fragment.Add(XNode.ReadFrom(reader));
                    else if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA)
                        throw new XmlException("Data at the root level is invalid: text outside any element.");
                    else
                        reader.Read();
                }
            }
            return fragment;
        }

        /// <summary>Adds the global lists to the collection, replacing lists of the same name.</summary>
        public static void MergeGlobalLists(XDocument doc, IEnumerable<XElement> lists)
        {
            XElement all = KidOrNew(doc.Root, "GLOBALLISTS");
            foreach (XElement list in lists)
            {
                string name = Attr(list, "name");
                if (name.Length == 0)
                    throw new XmlException("A GLOBALLIST has no name.");
                XElement copy = new XElement("GLOBALLIST", new XAttribute("name", name),
                    Kids(list, "LISTITEM").Select(i => new XElement("LISTITEM", new XAttribute("value", Attr(i, "value")))));
                XElement old = Kids(all, "GLOBALLIST").FirstOrDefault(l => NameIs(l, name));
                if (old != null)
                    old.ReplaceWith(copy);
                else
                    all.Add(copy);
            }
        }
    }
}
