// Stand-in for the TFS client API: the classification (area and iteration) trees of a project in
// the collection file, shared by the classification service, Project and query saving.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.StandIn
{
    /// <summary>One node of a tree: the structure root (Rel "") or a Node element below it.</summary>
    internal sealed class ClassificationNode
    {
        public XElement Project;
        public XElement Element;
        public bool Iteration;
        /// <summary>Names below the structure root joined by '\'; "" for the root.</summary>
        public string Rel;

        public string Uri { get { return Classification.NodeUri(Project, Iteration, Rel); } }

        public string Name { get { return Rel.Length == 0 ? (Iteration ? "Iteration" : "Area") : Rel.Substring(Rel.LastIndexOf('\\') + 1); } }

        /// <summary>The service's form: \Alpha\Iteration\Iteration 1.</summary>
        public string StructurePath { get { return "\\" + Xml.Attr(Project, "name") + "\\" + (Iteration ? "Iteration" : "Area") + (Rel.Length == 0 ? "" : "\\" + Rel); } }

        /// <summary>The work item and WIQL form: Alpha\Iteration 1.</summary>
        public string ItemPath { get { return Xml.Attr(Project, "name") + (Rel.Length == 0 ? "" : "\\" + Rel); } }

        public string ParentUri { get { return Rel.Length == 0 ? "" : Classification.NodeUri(Project, Iteration, Rel.Contains("\\") ? Rel.Substring(0, Rel.LastIndexOf('\\')) : ""); } }

        public IEnumerable<ClassificationNode> Children
        {
            get
            {
                return Xml.Kids(Element, "Node").Select(n => new ClassificationNode { Project = Project, Element = n, Iteration = Iteration, Rel = (Rel.Length == 0 ? "" : Rel + "\\") + Xml.Attr(n, "name") });
            }
        }

        public IEnumerable<ClassificationNode> Subtree
        {
            get { return new[] { this }.Concat(Children.SelectMany(c => c.Subtree)); }
        }
    }

    internal static class Classification
    {
        private static readonly Regex PathCondition = new Regex(@"\[(System\.AreaPath|System\.IterationPath|Area Path|Iteration Path)\]\s*(?:=|<>|(?:NOT\s+)?UNDER|(?:NOT\s+)?IN)\s*(\((?:[^()']|'(?:[^']|'')*')*\)|'(?:[^']|'')*')", RegexOptions.IgnoreCase);
        private static readonly Regex Literal = new Regex(@"'((?:[^']|'')*)'");

        public static string ProjectUri(XElement project)
        {
            string id = Xml.Attr(project, "id");
            return "vstfs:///Classification/TeamProject/" + (id.Length > 0 ? id : HashGuid(Xml.Attr(project, "name")).ToString());
        }

        /// <summary>Node URIs are derived from the project's id and the node's path, so they stay the same across reads.</summary>
        public static string NodeUri(XElement project, bool iteration, string rel)
        {
            return "vstfs:///Classification/Node/" + HashGuid(ProjectUri(project) + (iteration ? "|Iteration|" : "|Area|") + rel);
        }

        private static Guid HashGuid(string text)
        {
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text.ToLowerInvariant())));
        }

        /// <summary>The structure root; a project without one gets an empty one in memory.</summary>
        public static ClassificationNode Root(XElement project, bool iteration)
        {
            return new ClassificationNode { Project = project, Element = Xml.KidOrNew(project, iteration ? "Iterations" : "Areas"), Iteration = iteration, Rel = "" };
        }

        public static IEnumerable<ClassificationNode> All(XDocument doc)
        {
            return Xml.Kids(doc.Root, "Project").SelectMany(p => Root(p, false).Subtree.Concat(Root(p, true).Subtree)).ToList();
        }

        /// <summary>The first area or iteration path that the WIQL names and the project lacks, or null.</summary>
        public static string MissingPath(XElement project, string wiql)
        {
            foreach (Match condition in PathCondition.Matches(wiql ?? ""))
            {
                bool iteration = condition.Groups[1].Value.IndexOf("Iteration", StringComparison.OrdinalIgnoreCase) >= 0;
                List<string> paths = Root(project, iteration).Subtree.Select(n => n.ItemPath).ToList();
                foreach (Match literal in Literal.Matches(condition.Groups[2].Value))
                {
                    string path = literal.Groups[1].Value.Replace("''", "'");
                    if (!paths.Any(p => Xml.Same(p, path)))
                        return path;
                }
            }
            return null;
        }
    }
}
