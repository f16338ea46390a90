using System;
using System.Xml;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace WITD {
    class WITLinkType {

        private const string LinkXmlheader = @"<?xml version=""1.0"" encoding=""utf-8"" ?>";
        private const string LinkDef = @"<LinkTypes><LinkType ReferenceName=""{0}"" ForwardName=""{1}"" ReverseName=""{2}"" Topology=""{3}"" /></LinkTypes>";

        //Retrieve Link Type Collection in the Team Project
        public WorkItemLinkTypeCollection GetLinkTypes(WorkItemStore store) {
            return store.WorkItemLinkTypes;
        }

        //Retrieve information about a specific link
        public WorkItemLinkType GetLinkInfo(WorkItemStore store, string linkName, out string message) {
            WorkItemLinkType link = null;
            message = "";

            //validate parameters
            if (store == null)
            {
                throw new ArgumentNullException("store", "The specified WorkItemStore Object is null.");
            }
            else if (string.IsNullOrEmpty(linkName))
            {
                throw new ArgumentNullException("linkName", "The specified link type name is null or an empty String.");
            }

            try {
                // A missing name surfaces as an exception here; the method then returns null with
                // the exception text in message instead of throwing.
                link = store.WorkItemLinkTypes[linkName];
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            return link;
        }

        //remove link type
        public bool RemoveLinkType(WorkItemStore store, string referenceName, out string message)
        {
            message = "";
            try
            {
                TfsUtility tfsu = new TfsUtility();
                string arguments = "deletelinktype /collection:{0} /n:\"{1}\" /noprompt";
                // Double quotes are stripped from the name because it is wrapped in quotes on the
                // command line; a null name becomes an empty string instead of throwing here.
                // A non-zero exit code from witadmin is a failure, with its error text as message.
                if (tfsu.RunProcess(tfsu.WitCommandName, string.Format(arguments, store.TeamProjectCollection.Uri.ToString(), (referenceName ?? "").Replace("\"", ""))) != 0)
                {
                    message = tfsu.ErrorMessage;
                    return false;
                }
                //refresh cache
                store.RefreshCache();
                store.SyncToCache();

                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        //Get XmlNamespaceURI
        public string GetNameSpaceUri(WorkItemLinkType link)
        {
            return link.Export().NamespaceURI.ToString();
        }

        //Update LinkTypes
        public bool UpdateLinkTypes(WorkItemStore sourceStore, WorkItemStore targetStore, out string message)
        {
            bool success = true;
            message = "";

            //Retrieve list of links
            WorkItemLinkTypeCollection links = sourceStore.WorkItemLinkTypes;
            //loop through the collection and import into the target server
            foreach (WorkItemLinkType link in links)
            {
                try
                {
                    // Each link type is imported on its own so one failure does not stop the rest;
                    // every error is appended on its own line and the result is false if any
                    // import failed.
                    targetStore.WorkItemLinkTypes.Import(link.Export().DocumentElement);
                }
                catch (Exception ex)
                {
                    success = false;
                    message = message + ex.Message + Environment.NewLine;
                }
            }
            return success;
        }

        //Add link type
        public bool AddLinkType(WorkItemStore store, string referenceName, string forwardName,
            string reverseName, string topology, bool updateExisting, out string message)
        {
            //initialize
            XmlDocument doc = new XmlDocument();
            message = "";

            try
            {
                // Values are inserted into the XML unescaped, so a quote, ampersand or angle
                // bracket in any argument makes LoadXml throw and the method returns false with
                // that message.
                string innerXml = string.Format(LinkXmlheader + LinkDef, referenceName, forwardName, reverseName, topology);
                // Parsing happens before any server change, so malformed input fails without
                // deleting an existing link type.
                doc.LoadXml(innerXml);
                //check if the link already exists
                if (store.WorkItemLinkTypes.Contains(referenceName))
                {
                    if (updateExisting)
                    {
                        //go ahead an delete the link type and add/import it
                        if (RemoveLinkType(store, referenceName, out message))
                            store.WorkItemLinkTypes.Import(doc.DocumentElement);
                        else
                        {
                            message = "Unable to update link type " + referenceName;
                            return false;
                        }
                    }
                    else
                    {
                        message = "Unable to update link type " + referenceName + " because it already exists.";
                        return false;
                    }
                }
                else
                {
                    store.WorkItemLinkTypes.Import(doc.DocumentElement);
                }
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        //compare link types
        public bool LinkTypesDifferent(WorkItemStore source, WorkItemStore target)
        {
            bool different = false;

            //if both source and target are same dont do a comparison
            if (source.TeamProjectCollection.Name == target.TeamProjectCollection.Name)
            {
                return false;
            }

            //if no of records are different then there is a definite difference
            if (source.WorkItemLinkTypes.Count != target.WorkItemLinkTypes.Count)
            {
                return true;
            }

            //loop through and see if there are differences in the collection
            foreach (WorkItemLinkType link in source.WorkItemLinkTypes)
            {
                // Only reference names are compared; a link type whose forward name, reverse name
                // or topology differs still counts as equal.
                if (!target.WorkItemLinkTypes.Contains(link.ReferenceName))
                {
                    different = true;
                    break; //no need to go further
                }

            }

            // This second pass runs even when the first already found a difference; it cannot
            // change a true result.
            foreach (WorkItemLinkType link in target.WorkItemLinkTypes)
            {
                if (!source.WorkItemLinkTypes.Contains(link.ReferenceName))
                {
                    different = true;
                    break; //no need to go further
                }

            }

            return different;
        }

    }
}
