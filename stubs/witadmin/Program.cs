// Stand-in for witadmin.exe, the TFS work item tracking admin tool of Visual Studio 2010. It knows
// only the commands WITSync runs (destroywitd, renamewitd, deletelinktype, destroywi, rebuildcache)
// and changes the stand-in server's collection files through CollectionFiles.Change.
// Exit code 0 on success; otherwise 1 and one line on stderr saying why.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.StandIn;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace WitAdminStandIn
{
    public static class Program
    {
        // The options each command needs; /noprompt is allowed with every command.
        private static readonly Dictionary<string, string[]> Commands = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "destroywitd", new[] { "collection", "p", "n" } },
            { "renamewitd", new[] { "collection", "p", "n", "new" } },
            { "deletelinktype", new[] { "collection", "n" } },
            { "destroywi", new[] { "collection", "id" } },
            { "rebuildcache", new[] { "collection" } },
        };

        public static int Main(string[] args)
        {
            try
            {
                string command;
                Dictionary<string, string> options = Parse(args, out command);
                string collection = CollectionName(options["collection"]);
                switch (command.ToLowerInvariant())
                {
                    case "destroywitd":
                        CollectionFiles.Change(collection, doc => DestroyWitd(doc, options["p"], options["n"]));
                        break;
                    case "renamewitd":
                        CollectionFiles.Change(collection, doc => RenameWitd(doc, options["p"], options["n"], options["new"]));
                        break;
                    case "deletelinktype":
                        CollectionFiles.Change(collection, doc => DeleteLinkType(doc, options["n"]));
                        break;
                    case "destroywi":
                        List<int> ids = ParseIds(options["id"]);
                        CollectionFiles.Change(collection, doc => DestroyWorkItems(doc, ids));
                        break;
                    case "rebuildcache":
                        // Here rebuildcache only loads the collection file, which checks that it
                        // still reads, and changes nothing; witadmin's rebuildcache instead makes
                        // clients rebuild their cached work item tracking metadata on their next
                        // connection.
                        CollectionFiles.Load(collection);
                        break;
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message.Replace("\r", " ").Replace("\n", " "));
                return 1;
            }
        }

        /// <summary>
        /// Reads "command /name:value ... /noprompt"; option names are case-insensitive, and each
        /// command takes exactly its own options.
        /// </summary>
        private static Dictionary<string, string> Parse(string[] args, out string command)
        {
            if (args.Length == 0 || !Commands.ContainsKey(args[0]))
                throw new ArgumentException("Unknown command: " + (args.Length == 0 ? "(none)" : args[0]) + ". Commands: " + string.Join(", ", Commands.Keys) + ".");
            command = args[0];
            string[] required = Commands[command];
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in args.Skip(1))
            {
                // The stub skips /noprompt and never asks for confirmation with or without it,
                // whereas witadmin asks before destructive commands such as destroywitd, destroywi
                // and deletelinktype unless /noprompt is given.
                if (string.Equals(arg, "/noprompt", StringComparison.OrdinalIgnoreCase))
                    continue;
                int colon = arg.IndexOf(':');
                string name = arg.StartsWith("/") && colon > 1 ? arg.Substring(1, colon - 1) : null;
                if (name == null || !required.Contains(name, StringComparer.OrdinalIgnoreCase))
                    throw new ArgumentException("Unexpected argument for " + command + ": " + arg);
                if (options.ContainsKey(name))
                    throw new ArgumentException("The option /" + name + ": is given more than once.");
                string value = arg.Substring(colon + 1).Trim();
                if (value.Length == 0)
                    throw new ArgumentException("The option /" + name + ": needs a value.");
                options[name] = value;
            }
            foreach (string name in required)
                if (!options.ContainsKey(name))
                    throw new ArgumentException("The command " + command + " needs /" + name + ":.");
            return options;
        }

        private static string CollectionName(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || string.IsNullOrEmpty(CollectionFiles.NameFromUri(uri)))
                throw new ArgumentException("The collection is not a team project collection URI: " + value);
            string name = CollectionFiles.NameFromUri(uri);
            if (!CollectionFiles.Exists(name))
                throw new InvalidOperationException("TF31002: Unable to connect to team project collection " + value + ".");
            return name;
        }

        private static List<int> ParseIds(string value)
        {
            var ids = new List<int>();
            foreach (string part in value.Split(','))
            {
                int id;
                if (!int.TryParse(part.Trim(), out id) || id <= 0)
                    throw new ArgumentException("Not a work item id: '" + part.Trim() + "'.");
                if (!ids.Contains(id))
                    ids.Add(id);
            }
            return ids;
        }

        // --- the commands -------------------------------------------------------------------

        private static void DestroyWitd(XDocument doc, string projectName, string typeName)
        {
            XElement project = Xml.Project(doc, projectName);
            XElement type = FindType(project, typeName);
            string name = Xml.Attr(type, "name");
            foreach (XElement category in CategoryCollection.Elements(project))
                if (Xml.Kids(category, "DEFAULTWORKITEMTYPE").Concat(Xml.Kids(category, "WORKITEMTYPE")).Any(e => Xml.NameIs(e, name)))
                    throw new InvalidOperationException("The work item type " + name + " cannot be destroyed: the category " + Xml.Attr(category, "name") + " of project " + Xml.Attr(project, "name") + " names it.");

            List<XElement> items = Xml.WorkItems(project).Where(w => Xml.Same(Xml.Attr(w, "type"), name)).ToList();
            RemoveWorkItems(doc, items);
            type.Remove();
        }

        private static void RenameWitd(XDocument doc, string projectName, string typeName, string newName)
        {
            XElement project = Xml.Project(doc, projectName);
            XElement type = FindType(project, typeName);
            string oldName = Xml.Attr(type, "name");
            if (WorkItemTypeCollection.Definitions(project).Any(t => t != type && Xml.NameIs(t, newName)))
                throw new InvalidOperationException("The work item type " + newName + " already exists in project " + Xml.Attr(project, "name") + ".");

            type.SetAttributeValue("name", newName);
            foreach (XElement item in Xml.WorkItems(project).Where(w => Xml.Same(Xml.Attr(w, "type"), oldName)))
            {
                item.SetAttributeValue("type", newName);
                foreach (XElement field in Xml.Kids(item, "Field").Where(f => Xml.Attr(f, "refname") == "System.WorkItemType"))
                    field.Value = newName;
            }
            foreach (XElement category in CategoryCollection.Elements(project))
                foreach (XElement entry in Xml.Kids(category, "DEFAULTWORKITEMTYPE").Concat(Xml.Kids(category, "WORKITEMTYPE")).Where(e => Xml.NameIs(e, oldName)))
                    entry.SetAttributeValue("name", newName);
        }

        private static void DeleteLinkType(XDocument doc, string referenceName)
        {
            XElement linkType = Xml.Kids(Xml.Kid(doc.Root, "LinkTypes"), "LinkType").FirstOrDefault(l => Xml.Same(Xml.Attr(l, "ReferenceName"), referenceName));
            if (linkType == null)
                throw new InvalidOperationException("The link type " + referenceName + " does not exist.");
            linkType.Remove();
        }

        private static void DestroyWorkItems(XDocument doc, List<int> ids)
        {
            List<XElement> all = Xml.Kids(doc.Root, "Project").SelectMany(Xml.WorkItems).ToList();
            List<int> unknown = ids.Where(id => !all.Any(w => IdOf(w) == id)).ToList();
            if (unknown.Count > 0)
                throw new InvalidOperationException("Work item " + string.Join(", ", unknown) + " does not exist.");
            RemoveWorkItems(doc, all.Where(w => ids.Contains(IdOf(w))).ToList());
        }

        // --- the collection file ------------------------------------------------------------

        /// <summary>Removes the work items and every link to them from other work items.</summary>
        private static void RemoveWorkItems(XDocument doc, List<XElement> items)
        {
            HashSet<string> ids = new HashSet<string>(items.Select(w => IdOf(w).ToString()));
            foreach (XElement item in items)
                item.Remove();
            doc.Root.Descendants().Where(e => e.Name.LocalName == "Link" && ids.Contains(Xml.Attr(e, "target"))).Remove();
        }

        private static XElement FindType(XElement project, string typeName)
        {
            XElement type = WorkItemTypeCollection.Definitions(project).FirstOrDefault(t => Xml.NameIs(t, typeName));
            if (type == null)
                throw new InvalidOperationException("The work item type " + typeName + " does not exist in project " + Xml.Attr(project, "name") + ".");
            return type;
        }

        private static int IdOf(XElement workItem)
        {
            int id;
            return int.TryParse((string)workItem.Attribute("id"), out id) ? id : 0;
        }
    }
}
