/*
 * Manages work item type definitions and the work items that use them in Team Foundation projects.
 * To open a definition file, a Windows Forms dialog runs on a separate STA thread while the
 * calling thread blocks on an AutoResetEvent until the dialog sets it. The chosen path and a
 * cancel flag are left in fields, which ImportWITDFromFile then reads to validate and, optionally,
 * import the XML. Renaming, destroying and cache rebuilding go through the witadmin command line
 * via TfsUtility. The static query helpers and CopyWorkItemsBetweenProjects build WIQL with single
 * quotes doubled and use the client object model to read and recreate work items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.IO;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using WITSync;

namespace WITD
{
    /// <summary>
    /// Each instance has its own TfsUtility and dialog state, so a file chosen in one instance is
    /// not seen by another.
    /// </summary>
    class WorkItemTypeDef
    {
        //Variables
        TfsUtility Utility;
        /// <summary>
        /// Written only by FileDialog when the user confirms; it keeps the previous path if a later
        /// dialog is cancelled.
        /// </summary>
        String WITDFileNameForImport;
        Boolean CancelledOpenWITDFile = false;
        /// <summary>
        /// Starts unsignaled; FileDialog sets it once per dialog and WaitOne in OpenWITDFile
        /// consumes the signal and resets it automatically, so the next call waits again.
        /// </summary>
        private System.Threading.AutoResetEvent DialogRunning = new System.Threading.AutoResetEvent(false);

        //Constructor
        public WorkItemTypeDef()
        {
            Utility = new TfsUtility();
        }


        //Open any file dialogs
        [STAThread]
        public void FileDialog()
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();

            ofd.Title = "Select work item type definition file for import";
            ofd.DefaultExt = "xml";
            ofd.Filter = "Work Item Type Definition File (*.xml)|*.xml";
            ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // With CheckFileExists off, a typed name for a file that does not exist is returned as
            // is, so the later Load can throw.
            ofd.CheckFileExists = false;
            ofd.RestoreDirectory = true;
            ofd.Multiselect = false;
            ofd.SupportMultiDottedExtensions = true;

            // Cleared before showing the dialog so a cancel from an earlier call does not carry
            // over into this one.
            this.CancelledOpenWITDFile = false;

            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                WITDFileNameForImport = ofd.FileName;
            }
            else
            {
                this.CancelledOpenWITDFile = true;
            }

            if (ofd != null)
            {
                ofd.Dispose();
            }

            // Set is called after the file name or cancel flag is written, so the thread waiting
            // in OpenWITDFile sees the final values when it wakes.
            DialogRunning.Set();
        }

        [STAThread]
        public void OpenWITDFile()
        {
            // Windows Forms dialogs need a single-threaded apartment, so the dialog gets its own
            // STA thread whatever apartment the caller uses.
            System.Threading.Thread t = new System.Threading.Thread(FileDialog);
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            // Blocks the caller until FileDialog signals, so on return the file name and cancel
            // flag are already set.
            DialogRunning.WaitOne();
        }

        //A work item cannot be renamed, so we need to change by copying the old work item then deleting the source WIT
        public static List<WorkItem> GetWorkItemsByType(Project sourceProject, WorkItemStore sourceStore, string witTypeName)
        {
            // Returns each work item of the type in the project, from a flat work item query.
            if (sourceProject == null)
            {
                throw new ArgumentNullException("sourceProject", "sourceProject cannot be null.");
            }

            if (sourceStore == null)
            {
                throw new ArgumentNullException("sourceStore", "sourceStore cannot be null.");
            }

            // An empty type name is also rejected, with an ArgumentNullException rather than an
            // ArgumentException.
            if (String.IsNullOrEmpty(witTypeName))
            {
                throw new ArgumentNullException("witTypeName", "witTypeName cannot be null.");
            }

            String wiqlComponent;

            // Single quotes are doubled for the WIQL string literal, so a project named Dev's Team
            // becomes 'Dev''s Team' in the query.
            wiqlComponent = String.Format(@"SELECT [System.Id], [System.WorkItemType], [System.Title], [System.AssignedTo], [System.State] 
                          FROM WorkItems WHERE ([System.TeamProject] = '{0}' AND [System.WorkItemType] = '{1}')", sourceProject.Name.Replace("'", "''"), witTypeName.Replace("'", "''"));

            Query wiQuery = new Query(sourceStore, wiqlComponent);

            WorkItemCollection wiCollection = wiQuery.RunQuery();
            List<WorkItem> workItems = new List<WorkItem>();

            // Results are copied into a List so callers get an ordinary list with a count and
            // indexing.
            foreach (WorkItem wi in wiCollection)
            {
                workItems.Add(wi);
            }

            return workItems;
        }

        public static WorkItemCollection GetAllWorkItems(Project sourceProject, WorkItemStore sourceStore, string filters)
        {
            // Trailing commas are trimmed first, so "Bug,Task," becomes "Bug,Task" and the split
            // below yields no empty type name at the end.
            filters = filters.TrimEnd(',');

            if (sourceProject == null)
            {
                throw new ArgumentNullException("sourceProject", "sourceProject cannot be null.");
            }

            if (sourceStore == null)
            {
                throw new ArgumentNullException("sourceStore", "sourceStore cannot be null.");
            }

            String wiqlCustom;
            // The filter "All" (every type checked) selects every type; any other text is a
            // comma-separated list of type names.
            if (filters == "All")
            {
                wiqlCustom = String.Format(@"SELECT [System.Id], [System.WorkItemType], [System.Title], [System.AssignedTo], [System.State] 
                              FROM WorkItems WHERE [System.TeamProject] = {0} ORDER BY [System.Id]", "'" + sourceProject.Name.Replace("'", "''") + "'");
            }
            else
            {
                //Get the multiple types to copy and format into the WIQL select
                string queryFilters = "";
                // Entries are used exactly as given: "Bug,Task" becomes 'Bug','Task' after the
                // trailing comma is trimmed, while a space after a comma stays part of the next
                // type name.
                foreach (string filter in filters.Split(','))
                {
                    queryFilters = queryFilters + "'" + filter.Replace("'", "''") + "',";
                }

                queryFilters = queryFilters.TrimEnd(',');

                wiqlCustom = String.Format(@"SELECT [System.Id], [System.WorkItemType], [System.Title], [System.AssignedTo], [System.State] 
                              FROM WorkItems WHERE [System.TeamProject] = {0} AND [System.WorkItemType] IN ({1}) ORDER BY [System.Id]", "'" + sourceProject.Name.Replace("'", "''") + "'", queryFilters);
            }

            Query customQuery = new Query(sourceStore, wiqlCustom);
            WorkItemCollection wis = customQuery.RunQuery();

            return wis;
        }

        private bool WitInList(ArrayList wits, string witToFind)
        {
            // Each entry is cast to ImportableWIT, so an element of another type raises
            // InvalidCastException; the name comparison ignores case through ToUpper.
            foreach (ImportableWIT wit in wits)
            {
                if (wit.Name.ToUpper() == witToFind.ToUpper())
                {
                    return true;
                }
            }

            return false;
        }

        //Because we cannot rename a work item type, users want to copy existing artifacts into a new work item type that has been imported
        //WIT Type must exist in both projects (source and target)
        //All field must be editable and exists in the target WIT Type
        public int CopyWorkItemsBetweenProjects(Project sourceProject, Project targetProject, WorkItemStore sourceStore, WorkItemStore targetStore, ArrayList wits)
        {
            if (sourceProject == null)
            {
                throw new ArgumentNullException("sourceProject", "sourceProject cannot be null.");
            }

            if (targetProject == null)
            {
                throw new ArgumentNullException("targetProject", "targetProject cannot be null.");
            }

            if (sourceStore == null)
            {
                throw new ArgumentNullException("sourceStore", "sourceStore cannot be null.");
            }

            if (targetStore == null)
            {
                throw new ArgumentNullException("targetStore", "targetStore cannot be null.");
            }

            // An empty list is rejected the same way as null, with ArgumentNullException.
            if ((wits == null) || (wits.Count == 0))
            {
                throw new ArgumentNullException("wits", "wits cannot be null or empty.");
            }

            int errors = 0;
            String wiqlCustom;

            // All work items of the source project are fetched, and filtering by type happens in
            // memory through WitInList for each item.
            wiqlCustom = String.Format(@"SELECT [System.Id], [System.WorkItemType], [System.Title], [System.AssignedTo], [System.State] 
                           FROM WorkItems WHERE [System.TeamProject] = {0}", "'" + sourceProject.Name.Replace("'", "''") + "'");

            Query customQuery = new Query(sourceStore, wiqlCustom);
            WorkItemCollection customWIs = customQuery.RunQuery();

            WorkItem twi;

            foreach (WorkItem swi in customWIs)
            {
                if (WitInList(wits, swi.Type.Name))
                {
                    //First check if the WIT to copy exists as an imported WIT; this is so it will not error on the target items
                    //WIT Type must exist in the target project
                    if (targetStore.Projects[targetProject.Name].WorkItemTypes.Contains(swi.Type.Name))
                    {
                        // The new item is created from the target project's type of the same name,
                        // which the Contains check above guarantees exists.
                        twi = targetStore.Projects[targetProject.Name].WorkItemTypes[swi.Type.Name].NewWorkItem();

                        //Only copy fields that exist in both the source WIT and the target WIT
                        //Fields must also be editable in the target type
                        foreach (Microsoft.TeamFoundation.WorkItemTracking.Client.Field sfield in swi.Fields)
                        {
                            if (twi.Fields.Contains(sfield.Name))
                            {
                                //do not copy system fields as these cannot be directly copied
                                if ((sfield.Name != "Team Project") && (sfield.Name != "Iteration ID") && (sfield.Name != "Area ID"))
                                {
                                    // Read-only fields in the target are skipped silently rather
                                    // than counted as errors.
                                    if (twi.Fields[sfield.Name].IsEditable)
                                    {
                                        twi.Fields[sfield.Name].Value = sfield.Value;
                                    }
                                }
                            }
                        }

                        // These assignments come after the field loop, so they override any State,
                        // Reason, area or iteration value copied above; every new item starts in
                        // state Proposed at the target project's root area and at the first
                        // iteration root node.
                        twi.Description = swi.Description;
                        twi.History = swi.History;
                        twi.Title = swi.Title;
                        twi.State = "Proposed";
                        twi.AreaPath = targetProject.Name;
                        // Indexing the first iteration root node throws if the target project has
                        // no iteration root nodes.
                        twi.IterationPath = targetStore.Projects[targetProject.Name].IterationRootNodes[0].Path;
                        twi.Reason = "New";

                        // Validate returns the fields that currently fail their rules; the list is
                        // kept so those fields can be repaired below.
                        ArrayList witErrors = twi.Validate();

                        if (twi.IsValid() == true)
                        {
                            twi.Save(SaveFlags.None);
                        }
                        else
                        {
                            //set the invalid fields to their first allowed value
                            foreach (Microsoft.TeamFoundation.WorkItemTracking.Client.Field field in witErrors)
                            {
                                // Only fields with a non-empty allowed-values list are repaired: a
                                // field limited to A, B and C with an invalid value becomes A,
                                // while an invalid free-text field stays invalid.
                                if ((field.HasAllowedValuesList == true) && field.AllowedValues.Count > 0)
                                {
                                    field.Value = field.AllowedValues[0];
                                }
                            }

                            if (twi.IsValid() == true)
                            {
                                twi.Save();
                            }
                            else
                            {
                                // Counts items that are still invalid after the repair; an
                                // exception thrown by Save is not caught and ends the whole copy.
                                errors = errors + 1;
                            }
                        }
                    }
                }
            }

            // Returns the number of items that could not be saved; items whose type is not in the
            // list or not in the target project are skipped and not counted.
            return errors;
        }

        public void RenameWITD(string uri, string projectName, string currentName, string newName, out string message) //renames the WIT type through witadmin
        {
            // An empty message means success; it is replaced with the tool's error text on a
            // non-zero exit code.
            message = "";
            if (Utility.WitAdminFound == true)
            {
                // Double quotes inside names are escaped with a backslash because each name is
                // wrapped in quotes on the command line; the collection string is inserted without
                // quotes.
                string arguments = string.Format("renamewitd /collection:{0} /p:\"{1}\" /n:\"{2}\" /new:\"{3}\" /noprompt", uri, projectName.Replace("\"", "\\\""), currentName.Replace("\"", "\\\""), newName.Replace("\"", "\\\""));
                int exitCode = Utility.RunProcess(Utility.WitCommandName, arguments);

                if (exitCode != 0)
                {
                    message = Utility.ErrorMessage;
                }
            }
            else
            {
                message = "WitAdmin was not found."; 
            }
        }

        public XmlDocument RenameWITD(ImportableWIT wit, string newName, out string message) //individual WIT import and renaming
        {
            // A copy of the definition is renamed and returned; the caller's ImportableWIT keeps
            // its name and definition.
            XmlDocument doc = (XmlDocument)wit.Definition.Clone();

            message = "";
            //find the name of the wit
            XmlNodeList nodes = doc.GetElementsByTagName("WORKITEMTYPE");
            // Only the first WORKITEMTYPE element is renamed; a definition without one is returned
            // unchanged and the message stays empty.
            if (nodes.Count > 0)
            {
                nodes[0].Attributes["name"].Value = newName;
            }
            return doc;
        }

        /// <summary>
        /// Unlike the witadmin rename, this runs the tool without checking WitAdminFound first; any
        /// exception is caught and turned into the message.
        /// </summary>
        public void DestroyWITD(string uri, string projectName, string witName, out string message)
        {
            message = "";

            try
            {
                int exitCode;
                string arguments = string.Format("destroywitd /collection:{0} /p:\"{1}\" /n:\"{2}\" /noprompt", uri, projectName.Replace("\"", "\\\""), witName.Replace("\"", "\\\""));

                exitCode = Utility.RunProcess(Utility.WitCommandName, arguments);

                if (exitCode != 0)
                {
                    // A failed destroy gets a hint appended, because a type that is the default in
                    // a category cannot be destroyed.
                    message = Utility.ErrorMessage + Environment.NewLine + "Check the categories for this project. If " + witName + " is the default work item type for one or more categories, then it must be removed or made a non-default work item type.";
                }
            }
            catch (Exception ex)
            {
                message = "Error destroying " + witName + " in project " + projectName + ": " + ex.Message;
            }
        }

        public void Refresh(string uri)
        {
            string arguments = string.Format("rebuildcache /collection:{0} /noprompt", uri);
            // The exit code is ignored, so a failed cache rebuild is not reported to the caller.
            Utility.RunProcess(Utility.WitCommandName, arguments);
        }

        public void ImportWITDFromFile(TfsTeamProjectCollection collection, Project project, bool validateOnly, out string message)
        {
            bool error = false;
            message = "";

            // Blocks until the user picks a file or cancels; on cancel nothing else runs and the
            // message stays empty.
            this.OpenWITDFile();

            if (!this.CancelledOpenWITDFile)
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external entities and DTDs referenced by the file are not
                // fetched while it loads.
                doc.XmlResolver = null;
                // Load is outside the try blocks, so an unreadable or malformed file throws out of
                // this method.
                doc.Load(WITDFileNameForImport);

                //if not valid -> error
                try
                {
                    // Validation receives the inner XML of the root element, not the root element
                    // itself.
                    WorkItemType.Validate(project, doc.DocumentElement.InnerXml);
                }
                catch (System.Xml.XmlException ex)
                {
                    message = "Error validating " + WITDFileNameForImport + ": " + ex.Message;
                    error = true;
                }

                //https://msdn.microsoft.com/en-us/library/microsoft.teamfoundation.workitemtracking.client.workitemtype.validate.aspx
                catch (System.Xml.Schema.XmlSchemaValidationException ex)
                {
                    message = "Error validating " + WITDFileNameForImport + ": " + ex.Message;
                    error = true;
                }

                // When validateOnly is true, a successful validation leaves the message empty and
                // imports nothing.
                if (!error && !validateOnly)
                {
                    //only import when valid and not only validating
                    try
                    {
                        //Uses the WorkItemTypeCollection class https://msdn.microsoft.com/en-us/library/microsoft.teamfoundation.workitemtracking.client.workitemtypecollection.import.aspx
                        project.WorkItemTypes.Import(doc.DocumentElement);
                    }
                    catch (Exception ex)
                    {
                        // Import failures of any kind are reported through the message instead of
                        // being thrown.
                        message = "Error importing " + WITDFileNameForImport + ": " + ex.Message;
                    }
                }
            }
        }
    }
}
