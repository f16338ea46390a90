// Stand-in for the TFS client API (Microsoft.TeamFoundation.WorkItemTracking.Client): the link
// types of a collection, kept in the collection file as LinkTypes / LinkType elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.TeamFoundation.StandIn;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public sealed class WorkItemLinkTypeCollection : IEnumerable<WorkItemLinkType>
    {
        private readonly WorkItemStore store;

        internal WorkItemLinkTypeCollection(WorkItemStore store)
        {
            this.store = store;
        }

        private IEnumerable<XElement> Elements
        {
            get { return Xml.Kids(Xml.Kid(store.Doc.Root, "LinkTypes"), "LinkType"); }
        }

        private static bool Is(XElement linkType, string referenceName)
        {
            return Xml.Same(Xml.Attr(linkType, "ReferenceName"), referenceName);
        }

        public int Count
        {
            get { return Elements.Count(); }
        }

        /// <summary>The link type of that reference name; an unknown one throws.</summary>
        public WorkItemLinkType this[string linkTypeReferenceName]
        {
            get
            {
                XElement linkType = Elements.FirstOrDefault(l => Is(l, linkTypeReferenceName));
                if (linkType == null)
                    throw new ArgumentException("The link type " + linkTypeReferenceName + " does not exist.");
                return new WorkItemLinkType(linkType);
            }
        }

        public bool Contains(string linkTypeReferenceName)
        {
            return Elements.Any(l => Is(l, linkTypeReferenceName));
        }

        /// <summary>
        /// Imports the LinkType elements of a LinkTypes document: adds new link types and renames
        /// the ends of existing ones. A changed topology throws and changes nothing.
        /// </summary>
        public void Import(XmlElement linkTypes)
        {
            List<WorkItemLinkType> imported = Xml.Wrap(linkTypes).Descendants().Where(e => e.Name.LocalName == "LinkType").Select(l => new WorkItemLinkType(l)).ToList();
            store.Change(doc =>
            {
                XElement all = Xml.KidOrNew(doc.Root, "LinkTypes");
                foreach (WorkItemLinkType linkType in imported)
                {
                    XElement old = Xml.Kids(all, "LinkType").FirstOrDefault(l => Is(l, linkType.ReferenceName));
                    if (old == null)
                        all.Add(old = new XElement("LinkType", new XAttribute("ReferenceName", linkType.ReferenceName), new XAttribute("Topology", linkType.LinkTopology)));
                    else if (new WorkItemLinkType(old).LinkTopology != linkType.LinkTopology)
                        throw new InvalidOperationException("The topology of link type " + linkType.ReferenceName + " is " + new WorkItemLinkType(old).LinkTopology + " and cannot be changed to " + linkType.LinkTopology + ".");
                    old.SetAttributeValue("ForwardName", linkType.ForwardEnd.Name);
                    old.SetAttributeValue("ReverseName", linkType.ReverseEnd.Name);
                }
            });
        }

        public IEnumerator<WorkItemLinkType> GetEnumerator()
        {
            return Elements.Select(l => new WorkItemLinkType(l)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class WorkItemLinkType
    {
        public enum Topology
        {
            Network,
            DirectedNetwork,
            Dependency,
            Tree,
            Unknown,
        }

        internal WorkItemLinkType(XElement linkType)
        {
            ReferenceName = Xml.Attr(linkType, "ReferenceName");
            ForwardEnd = new WorkItemLinkTypeEnd(Xml.Attr(linkType, "ForwardName"));
            ReverseEnd = new WorkItemLinkTypeEnd(Xml.Attr(linkType, "ReverseName"));
            Topology topology;
            if (ReferenceName.Length == 0 || ForwardEnd.Name.Length == 0 || ReverseEnd.Name.Length == 0
                || !Enum.TryParse(Xml.Attr(linkType, "Topology"), true, out topology) || topology == Topology.Unknown)
                throw new XmlException("The link type " + linkType.ToString(SaveOptions.DisableFormatting) + " needs ReferenceName, ForwardName, ReverseName and a known Topology.");
            LinkTopology = topology;
        }

        public string ReferenceName { get; private set; }

        public WorkItemLinkTypeEnd ForwardEnd { get; private set; }

        public WorkItemLinkTypeEnd ReverseEnd { get; private set; }

        public Topology LinkTopology { get; private set; }

        /// <summary>LinkTypes / LinkType(ReferenceName, ForwardName, ReverseName, Topology).</summary>
        public XmlDocument Export()
        {
            return Xml.ToXmlDocument(new XElement("LinkTypes", new XElement("LinkType", new XAttribute("ReferenceName", ReferenceName),
                new XAttribute("ForwardName", ForwardEnd.Name), new XAttribute("ReverseName", ReverseEnd.Name), new XAttribute("Topology", LinkTopology))));
        }
    }

    public sealed class WorkItemLinkTypeEnd
    {
        internal WorkItemLinkTypeEnd(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
