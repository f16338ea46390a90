// Stand-in for the TFS client API (Microsoft.TeamFoundation.WorkItemTracking.Client): work items,
// their fields and links. A work item holds the values read from the file; Save validates it and
// writes the changed fields to the current file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.TeamFoundation.StandIn;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public sealed class WorkItem
    {
        /// <summary>
        /// The server's system fields, on every work item type: name, reference name, type and
        /// whether the client may set it. A type's FIELD with the same reference name adds its rules.
        /// </summary>
        private static readonly string[][] SystemFields =
        {
            new[] { "ID", "System.Id", "Integer", "" }, new[] { "Rev", "System.Rev", "Integer", "" },
            new[] { "Work Item Type", "System.WorkItemType", "String", "" }, new[] { "Team Project", "System.TeamProject", "String", "" },
            new[] { "Changed Date", "System.ChangedDate", "DateTime", "" }, new[] { "Title", "System.Title", "String", "editable" },
            new[] { "State", "System.State", "String", "editable" }, new[] { "Reason", "System.Reason", "String", "editable" },
            new[] { "Assigned To", "System.AssignedTo", "String", "editable" }, new[] { "Area Path", "System.AreaPath", "TreePath", "editable" },
            new[] { "Iteration Path", "System.IterationPath", "TreePath", "editable" }, new[] { "Description", "System.Description", "HTML", "editable" },
            new[] { "History", "System.History", "History", "editable" },
        };

        private readonly WorkItemStore store;
        private readonly string projectName;
        private readonly string typeName;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<WorkItemLink> links = new List<WorkItemLink>();
        private readonly List<WorkItemLink> removedLinks = new List<WorkItemLink>();
        private int rev;
        private FieldCollection fields;

        /// <summary>A new work item in the type's initial state, at the project's root area and iteration.</summary>
        internal WorkItem(WorkItemType type)
        {
            // This constructor is internal in this stub, while the library's
            // WorkItem(WorkItemType) constructor is public.
            store = type.Project.Store;
            projectName = type.Project.Name;
            typeName = type.Name;
            XElement definition = type.Definition;
            XElement first = Xml.Kids(Xml.Kid(Xml.Kid(definition, "WORKFLOW"), "TRANSITIONS"), "TRANSITION").FirstOrDefault(t => Xml.Attr(t, "from").Length == 0);
            State = first != null ? Xml.Attr(first, "to") : StateList().FirstOrDefault() ?? "";
            Reason = first != null ? Xml.Attr(Xml.Kid(Xml.Kid(first, "REASONS"), "DEFAULTREASON") ?? first, "value") : "";
            AreaPath = projectName;
            IterationPath = projectName;
        }

        internal WorkItem(WorkItemStore store, string projectName, XElement element)
        {
            this.store = store;
            this.projectName = projectName;
            typeName = Xml.Attr(element, "type");
            Id = int.Parse(Xml.Attr(element, "id"), CultureInfo.InvariantCulture);
            rev = (int?)element.Attribute("rev") ?? 1;
            ChangedDate = (DateTime?)element.Attribute("changed") ?? DateTime.MinValue;
            foreach (XElement field in Xml.Kids(element, "Field"))
                values[Xml.Attr(field, "refname")] = field.Value;
            links.AddRange(Xml.Kids(element, "Link").Select(l => new WorkItemLink(int.Parse(Xml.Attr(l, "target"), CultureInfo.InvariantCulture), Xml.Attr(l, "type"))));
        }

        public int Id { get; private set; }

        public DateTime ChangedDate { get; private set; }

        public WorkItemType Type
        {
            get { return new WorkItemType(new Project(store, projectName), typeName); }
        }

        public string Title { get { return Get("System.Title"); } set { Set("System.Title", value); } }

        public string State { get { return Get("System.State"); } set { Set("System.State", value); } }

        public string Reason { get { return Get("System.Reason"); } set { Set("System.Reason", value); } }

        public string Description { get { return Get("System.Description"); } set { Set("System.Description", value); } }

        public string History { get { return Get("System.History"); } set { Set("System.History", value); } }

        public string AreaPath { get { return Get("System.AreaPath"); } set { Set("System.AreaPath", value); } }

        public string IterationPath { get { return Get("System.IterationPath"); } set { Set("System.IterationPath", value); } }

        /// <summary>The system fields and the fields of the type's definition.</summary>
        public FieldCollection Fields
        {
            get
            {
                if (fields == null)
                {
                    XElement definition = Type.Definition;
                    List<XElement> defined = Xml.Kids(Xml.Kid(definition, "FIELDS"), "FIELD").ToList();
                    List<Field> list = SystemFields.Select(s => new Field(this, s[0], s[1], s[2], s[3].Length > 0, defined.FirstOrDefault(d => Xml.Same(Xml.Attr(d, "refname"), s[1])))).ToList();
                    list.AddRange(defined.Where(d => !SystemFields.Any(s => Xml.Same(s[1], Xml.Attr(d, "refname"))))
                        .Select(d => new Field(this, Xml.Attr(d, "name"), Xml.Attr(d, "refname"), Xml.Attr(d, "type"), true, d)));
                    fields = new FieldCollection(list);
                }
                return fields;
            }
        }

        public WorkItemLinkCollection WorkItemLinks
        {
            get { return new WorkItemLinkCollection(links, removedLinks); }
        }

        /// <summary>The fields that break a rule: REQUIRED, ALLOWEDVALUES, or a State outside the workflow.</summary>
        public ArrayList Validate()
        {
            return new ArrayList(Fields.Where(f => !f.IsValid).ToList());
        }

        public bool IsValid()
        {
            return Validate().Count == 0;
        }

        public void Save()
        {
            Save(SaveFlags.None);
        }

        /// <summary>Writes the changed fields and removed links; a new item gets the collection's next id.</summary>
        public void Save(SaveFlags saveFlags)
        {
            ArrayList invalid = Validate();
            // An invalid item throws InvalidOperationException in this stub, while the library
            // throws its ValidationException.
            if (invalid.Count > 0)
                throw new InvalidOperationException("The work item cannot be saved because these fields are not valid: " + string.Join(", ", invalid.Cast<Field>().Select(f => f.Name)) + ".");
            int id = Id;
            int newRev = 0;
            DateTime now = DateTime.Now;
            store.Change(doc =>
            {
                XElement items = Xml.KidOrNew(Xml.Project(doc, projectName), "WorkItems");
                XElement element;
                if (id == 0)
                {
                    int last = Xml.Kids(doc.Root, "Project").SelectMany(Xml.WorkItems).Select(w => (int?)w.Attribute("id") ?? 0).DefaultIfEmpty(0).Max();
                    id = Math.Max((int?)doc.Root.Attribute("nextId") ?? 1, last + 1);
                    doc.Root.SetAttributeValue("nextId", id + 1);
                    items.Add(element = new XElement("WorkItem", new XAttribute("id", id), new XAttribute("type", typeName)));
                }
                else
                {
                    element = Xml.Kids(items, "WorkItem").FirstOrDefault(w => Xml.Attr(w, "id") == id.ToString(CultureInfo.InvariantCulture));
                    if (element == null)
                        throw new InvalidOperationException("The work item " + id + " no longer exists.");
                }
                foreach (string refname in changed)
                {
                    XElement field = Xml.Kids(element, "Field").FirstOrDefault(f => Xml.Same(Xml.Attr(f, "refname"), refname));
                    if (values[refname].Length == 0)
                    {
                        if (field != null)
                            field.Remove();
                    }
                    else if (field == null)
                        element.Add(new XElement("Field", new XAttribute("refname", refname), values[refname]));
                    else
                        field.Value = values[refname];
                }
                foreach (WorkItemLink link in removedLinks)
                    Xml.Kids(element, "Link").Where(l => Xml.Same(Xml.Attr(l, "type"), link.Type) && Xml.Attr(l, "target") == link.TargetId.ToString(CultureInfo.InvariantCulture)).Remove();
                newRev = Id == 0 ? 1 : ((int?)element.Attribute("rev") ?? 1) + 1;
                element.SetAttributeValue("rev", newRev);
                element.SetAttributeValue("changed", now);
            });
            Id = id;
            rev = newRev;
            ChangedDate = now;
            changed.Clear();
            removedLinks.Clear();
        }

        internal List<string> StateList()
        {
            return Xml.Kids(Xml.Kid(Xml.Kid(Type.Definition, "WORKFLOW"), "STATES"), "STATE").Select(s => Xml.Attr(s, "value")).ToList();
        }

        /// <summary>The global list's items in the store's document.</summary>
        internal IEnumerable<string> GlobalList(string name)
        {
            return Xml.Kids(Xml.Kids(Xml.Kid(store.Doc.Root, "GLOBALLISTS"), "GLOBALLIST").FirstOrDefault(l => Xml.NameIs(l, name)), "LISTITEM").Select(i => Xml.Attr(i, "value"));
        }

        /// <summary>A field's value as text, by name or reference name; "" for a field the item lacks.</summary>
        internal string Text(string field)
        {
            if (!Fields.Contains(field))
                return "";
            object value = Fields[field].Value;
            return value is DateTime ? XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        internal object Value(string refname, string type)
        {
            switch (refname)
            {
                case "System.Id": return Id;
                case "System.Rev": return rev;
                case "System.WorkItemType": return typeName;
                case "System.TeamProject": return projectName;
                case "System.ChangedDate": return ChangedDate;
            }
            string text = Get(refname);
            int number;
            DateTime date;
            if (Xml.Same(type, "Integer"))
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? (object)number : null;
            if (Xml.Same(type, "DateTime"))
                return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date) ? (object)date : null;
            return text.Length == 0 ? null : text;
        }

        private string Get(string refname)
        {
            string value;
            return values.TryGetValue(refname, out value) ? value : "";
        }

        internal void Set(string refname, object value)
        {
            values[refname] = value == null ? "" : value is DateTime ? XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind) : Convert.ToString(value, CultureInfo.InvariantCulture);
            changed.Add(refname);
        }
    }

    public sealed class Field
    {
        private readonly WorkItem item;
        private readonly string refname;
        private readonly string type;
        /// <summary>The FIELD element of the type's definition, holding its rules; null for a system field the type does not list.</summary>
        private readonly XElement definition;

        internal Field(WorkItem item, string name, string refname, string type, bool editable, XElement definition)
        {
            this.item = item;
            Name = name;
            this.refname = refname;
            this.type = type;
            IsEditable = editable;
            this.definition = definition;
        }

        public string Name { get; private set; }

        internal string ReferenceName
        {
            get { return refname; }
        }

        /// <summary>An unset field reads null.</summary>
        public object Value
        {
            get { return item.Value(refname, type); }
            set
            {
                if (!IsEditable)
                    throw new InvalidOperationException("The field " + Name + " is read-only.");
                item.Set(refname, value);
            }
        }

        public bool IsEditable { get; private set; }

        public bool HasAllowedValuesList
        {
            get { return Allowed() != null; }
        }

        public AllowedValuesCollection AllowedValues
        {
            get { return new AllowedValuesCollection(Allowed() ?? new List<string>()); }
        }

        /// <summary>The workflow's states for State; ALLOWEDVALUES items (LISTITEM and GLOBALLIST) for others; else null.</summary>
        private List<string> Allowed()
        {
            if (refname == "System.State")
                return item.StateList();
            XElement allowed = Xml.Kid(definition, "ALLOWEDVALUES");
            if (allowed == null)
                return null;
            return Xml.Kids(allowed, "LISTITEM").Select(i => Xml.Attr(i, "value"))
                .Concat(Xml.Kids(allowed, "GLOBALLIST").SelectMany(l => item.GlobalList(Xml.Attr(l, "name")))).Distinct().ToList();
        }

        internal bool IsValid
        {
            get
            {
                string text = item.Text(refname);
                if (text.Length == 0 && (Xml.Kid(definition, "REQUIRED") != null || refname == "System.State"))
                    return false;
                List<string> allowed = Allowed();
                return text.Length == 0 || allowed == null || allowed.Any(a => Xml.Same(a, text));
            }
        }
    }

    public sealed class FieldCollection : IEnumerable<Field>
    {
        private readonly List<Field> fields;

        internal FieldCollection(List<Field> fields)
        {
            this.fields = fields;
        }

        private Field Find(string name)
        {
            return fields.FirstOrDefault(f => Xml.Same(f.Name, name)) ?? fields.FirstOrDefault(f => Xml.Same(f.ReferenceName, name));
        }

        /// <summary>By name or reference name.</summary>
        public bool Contains(string fieldName)
        {
            return Find(fieldName) != null;
        }

        public Field this[string name]
        {
            get
            {
                Field field = Find(name);
                // An unknown name throws ArgumentException in this stub, while the library throws
                // FieldDefinitionNotExistException.
                if (field == null)
                    throw new ArgumentException("The work item has no field " + name + ".");
                return field;
            }
        }

        public IEnumerator<Field> GetEnumerator()
        {
            return fields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class AllowedValuesCollection
    {
        private readonly List<string> values;

        internal AllowedValuesCollection(List<string> values)
        {
            this.values = values;
        }

        public int Count
        {
            get { return values.Count; }
        }

        public string this[int index]
        {
            get { return values[index]; }
        }
    }

    public sealed class WorkItemLink
    {
        internal WorkItemLink(int targetId, string type)
        {
            TargetId = targetId;
            Type = type;
        }

        public int TargetId { get; private set; }

        /// <summary>The link type's reference name, as the file keeps it.</summary>
        internal string Type { get; private set; }
    }

    /// <summary>Enumerates a snapshot, so removing links while enumerating is safe; removals wait for Save.</summary>
    public sealed class WorkItemLinkCollection : IEnumerable<WorkItemLink>
    {
        private readonly List<WorkItemLink> links;
        private readonly List<WorkItemLink> removed;

        internal WorkItemLinkCollection(List<WorkItemLink> links, List<WorkItemLink> removed)
        {
            this.links = links;
            this.removed = removed;
        }

        public void Remove(WorkItemLink link)
        {
            if (links.Remove(link))
                removed.Add(link);
        }

        public IEnumerator<WorkItemLink> GetEnumerator()
        {
            return links.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
