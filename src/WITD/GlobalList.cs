using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace WITD
{
    /// <summary>
    /// Copies global lists from one collection to another.
    /// </summary>
    public class GlobalList
    {
        private const string GlobalListElement = "GLOBALLIST";
        private const string NameAttribute = "name";

        /// <summary>
        /// Copies the source collection's global lists into the target collection. OverwriteAll
        /// imports every list, replacing target lists of the same name; AddMissing imports only
        /// the lists the target lacks; AddToWITDOnly copies none, because the lists travel inside
        /// the exported WITDs.
        /// </summary>
        /// <param name="source">Store of the source collection</param>
        /// <param name="target">Store of the target collection</param>
        /// <param name="options">Which lists to copy</param>
        /// <param name="reason">The error message, or empty on success</param>
        public void CopyGlobalLists(WorkItemStore source, WorkItemStore target, GlobalListCopyOptions options, out string reason)
        {
            reason = "";
            if (options.Options == GlobalListOptions.AddToWITDOnly) return;

            try
            {
                XmlDocument lists = source.ExportGlobalLists();
                if (options.Options == GlobalListOptions.AddMissing)
                {
                    // Lists the target already has (names match regardless of case, as on the
                    // server) are taken out, so the import leaves them as they are.
                    HashSet<string> targetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (XmlElement list in GetLists(target.ExportGlobalLists()))
                    {
                        targetNames.Add(list.GetAttribute(NameAttribute));
                    }
                    foreach (XmlElement list in GetLists(lists))
                    {
                        if (targetNames.Contains(list.GetAttribute(NameAttribute))) lists.DocumentElement.RemoveChild(list);
                    }
                }
                target.ImportGlobalLists(lists.DocumentElement);
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }
        }

        /// <summary>
        /// The GLOBALLIST elements under the document's root, copied into a list so the caller
        /// can remove them from the document while looping.
        /// </summary>
        private List<XmlElement> GetLists(XmlDocument lists)
        {
            List<XmlElement> result = new List<XmlElement>();
            foreach (XmlNode node in lists.DocumentElement.ChildNodes)
            {
                if (node is XmlElement && node.LocalName == GlobalListElement) result.Add((XmlElement)node);
            }
            return result;
        }
    }
}
