// Stand-in for the TFS client API (Microsoft.TeamFoundation.WorkItemTracking.Client): running WIQL
// against the work items of the current collection file. Supported WIQL: SELECT ... FROM WorkItems
// WHERE conditions [field] = 'v' and [field] IN ('a', 'b') joined by AND, with parentheses, then
// ORDER BY (results come in id order).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.TeamFoundation.StandIn;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// The WIQL is parsed when the query is constructed. RunQuery then reads the collection file
    /// and keeps each work item, from every project, that matches all conditions, comparing values
    /// trimmed and without regard to case. The real client hands full WIQL to the server. This stub
    /// accepts only [field] = value and [field] IN (...) conditions, joined by AND or grouped in
    /// parentheses. It throws NotSupportedException for anything else, such as OR, &lt;&gt;, UNDER
    /// or macros. It also ignores ORDER BY and returns items in id order.
    /// </summary>
    public sealed class Query
    {
        private readonly WorkItemStore store;
        private readonly List<KeyValuePair<string, List<string>>> conditions = new List<KeyValuePair<string, List<string>>>();
        private readonly List<string> tokens;
        private int position;

        public Query(WorkItemStore store, string wiql)
        {
            if (store == null)
                throw new ArgumentNullException("store");
            this.store = store;
            tokens = Tokenize(wiql ?? "");
            position = tokens.FindIndex(t => Word(t, "WHERE")) + 1;
            if (position > 0)
            {
                Conditions();
                if (position < tokens.Count && !Word(tokens[position], "ORDER"))
                    throw Unsupported();
            }
        }

        public WorkItemCollection RunQuery()
        {
            return new WorkItemCollection(Run());
        }

        private List<WorkItem> Run()
        {
            List<WorkItem> items = new List<WorkItem>();
            foreach (XElement project in Xml.Kids(CollectionFiles.Load(store.CollectionName).Root, "Project"))
                foreach (XElement element in Xml.WorkItems(project))
                {
                    WorkItem item = new WorkItem(store, Xml.Attr(project, "name"), element);
                    if (conditions.All(c => c.Value.Any(v => Xml.Same(v, item.Text(c.Key)))))
                        items.Add(item);
                }
            return items.OrderBy(w => w.Id).ToList();
        }

        private void Conditions()
        {
            do
            {
                if (Next() == "(")
                {
                    Conditions();
                    Expect(")");
                    continue;
                }
                string field = tokens[position - 1];
                if (!field.StartsWith("["))
                    throw Unsupported();
                List<string> values = new List<string>();
                string op = Next();
                if (op == "=")
                    values.Add(Value(Next()));
                else if (Word(op, "IN"))
                {
                    Expect("(");
                    do values.Add(Value(Next())); while (Next() == ",");
                    if (tokens[position - 1] != ")")
                        throw Unsupported();
                }
                else
                    throw Unsupported();
                conditions.Add(new KeyValuePair<string, List<string>>(field.Substring(1, field.Length - 2), values));
            }
            while (position < tokens.Count && Word(tokens[position], "AND") && ++position > 0);
        }

        private string Next()
        {
            if (position >= tokens.Count)
                throw Unsupported();
            return tokens[position++];
        }

        private void Expect(string token)
        {
            if (Next() != token)
                throw Unsupported();
        }

        /// <summary>A quoted literal (held with its leading quote) or a plain word such as a number.</summary>
        private string Value(string token)
        {
            if (token.StartsWith("'"))
                return token.Substring(1);
            if (token.Length == 0 || "()[],=.@".IndexOf(token[0]) >= 0)
                throw Unsupported();
            return token;
        }

        private static bool Word(string token, string word)
        {
            return string.Equals(token, word, StringComparison.OrdinalIgnoreCase);
        }

        private Exception Unsupported()
        {
            return new NotSupportedException("The stand-in server cannot run this WIQL (near token " + (position) + "): " + string.Join(" ", tokens));
        }

        /// <summary>[names], 'literals' (kept with one leading quote, '' read as '), ( ) , = . and words.</summary>
        private static List<string> Tokenize(string wiql)
        {
            List<string> list = new List<string>();
            int i = 0;
            while (i < wiql.Length)
            {
                char c = wiql[i];
                if (char.IsWhiteSpace(c))
                    i++;
                else if (c == '[')
                {
                    int end = wiql.IndexOf(']', i);
                    if (end < 0)
                        throw new FormatException("The WIQL has a [ without ].");
                    list.Add(wiql.Substring(i, end - i + 1));
                    i = end + 1;
                }
                else if (c == '\'')
                {
                    StringBuilder literal = new StringBuilder("'");
                    for (i++; ; i++)
                    {
                        if (i >= wiql.Length)
                            throw new FormatException("The WIQL has an unterminated string literal.");
                        if (wiql[i] == '\'' && (i + 1 >= wiql.Length || wiql[i + 1] != '\''))
                            break;
                        if (wiql[i] == '\'')
                            i++;
                        literal.Append(wiql[i]);
                    }
                    i++;
                    list.Add(literal.ToString());
                }
                else if ("(),=.".IndexOf(c) >= 0)
                {
                    list.Add(c.ToString());
                    i++;
                }
                else
                {
                    int start = i;
                    while (i < wiql.Length && !char.IsWhiteSpace(wiql[i]) && "()[],=.'".IndexOf(wiql[i]) < 0)
                        i++;
                    list.Add(wiql.Substring(start, i - start));
                }
            }
            return list;
        }
    }

    public sealed class WorkItemCollection : ItemList<WorkItem>
    {
        internal WorkItemCollection(List<WorkItem> items) : base(items)
        {
        }
    }
}
