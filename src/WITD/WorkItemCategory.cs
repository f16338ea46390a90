/*
 * Reads and edits the work item categories of a team project. Most editing methods follow one
 * pattern: export the project's categories as XML, find the CATEGORY element by its name or
 * refname attribute, and change its DEFAULTWORKITEMTYPE and WORKITEMTYPE children. They then
 * import the whole document back, and several of them resync the store cache so Project.Categories
 * shows the change. Methods without a project parameter work on the project given to the
 * constructor. Failures during XML editing or import are mostly caught and reported through an out
 * message with a false result, while bad arguments throw.
 */
namespace WITD
{
    #region Using Directives

    using System;
    using System.Linq;
    using System.Xml;
    using System.Windows.Forms;

    using Microsoft.TeamFoundation.WorkItemTracking.Client;
    using Microsoft.TeamFoundation.Client;
    using System.Collections;
    using System.Collections.Generic;

    #endregion

    internal class WorkItemCategory
    {
        #region Member variables
        /// <summary>
        /// Element names in the exported category XML: each CATEGORY carries refname and name
        /// attributes and holds a DEFAULTWORKITEMTYPE child plus WORKITEMTYPE children, each with a
        /// name attribute.
        /// </summary>
        private const string CategoryTag = "CATEGORY";
        private const string DefaultWITTag = "DEFAULTWORKITEMTYPE";
        private const string WITTag = "WORKITEMTYPE";
        private const string BugCategoryRefName = "Microsoft.BugCategory";
        private const string RequirementCategoryRefName = "Microsoft.RequirementCategory";
        private const string SharedStepCategoryRefName = "Microsoft.SharedStepCategory";
        private const string TestCaseCategoryRefName = "Microsoft.TestCaseCategory";
        private const string BugCategoryName = "Bug Category";
        private const string RequirementCategoryName = "Requirement Category";
        private const string SharedStepCategoryName = "Shared Step Category";
        private const string TestCaseCategoryName = "Test Case Category";                                                                                                                                                                                                  
        private const string BugCategoryXml = "<CATEGORY refname=\"Microsoft.BugCategory\" name=\"Bug Category\"><" +
                                               DefaultWITTag + " name=\"Bug\" /></" + CategoryTag + ">";
        private const string RequirementCategoryXml = "<CATEGORY refname=\"Microsoft.RequirementCategory\" name=\"Requirement Category\"><" +
                                                      DefaultWITTag + " name=\"Use Case\" /></" + CategoryTag + ">";
        private const string SharedStepCategoryXml = "<CATEGORY refname=\"Microsoft.SharedStepCategory\" name=\"Shared Step Category\"><" +
                                                     DefaultWITTag + " name=\"Shared Steps\" /></" + CategoryTag + ">";
        private const string TestCaseCategoryXml = "<CATEGORY refname=\"Microsoft.TestCaseCategory\" name=\"Test Case Category\"><" +
                                                    DefaultWITTag + " name=\"Test Case\" /></" + CategoryTag + ">";
        
        
        
        private Project CurrentProject;

        #endregion

        public WorkItemCategory(Project project)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project", "project cannot be null.");
            }

            // The null check above guarantees CurrentProject is non-null for the lifetime of the
            // instance.
            CurrentProject = project;
        }

        /// <summary>
        /// Returns the given project's collection directly and does not use CurrentProject.
        /// </summary>
        public CategoryCollection GetCategories(Project project)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project", "project cannot be null.");    
            }

            return project.Categories;
        }

        /// <summary>
        /// Copies the source project's whole category set onto the target by exporting it to XML
        /// and importing its root element. On failure, message carries the error text after the
        /// prefix "Error importing categories: ". No cache sync follows.
        /// </summary>
        public void UpdateCategories(Project sourceProject, Project targetProject, out string message)
        {
            message = "";

            if (sourceProject == null)
            {
                throw new ArgumentNullException("sourceProject", "project cannot be null.");
            }

            if (targetProject == null)
            {
                throw new ArgumentNullException("targetProject", "project cannot be null.");
            }

            
            try
            {
                targetProject.Categories.Import(sourceProject.Categories.Export().DocumentElement);
            }
            catch(Exception ex)
            {
                message = "Error importing categories: " + ex.Message;
            }
        }

        /// <summary>
        /// Walks the category's types and keeps overwriting the result, so it returns the last type
        /// whose name differs from the default. For example, Bug (default), Defect and Issue give
        /// Issue. Returns an empty string when the default is the only member.
        /// </summary>
        public string GetNonDefaultWIT(string categoryName)
        {
            if (string.IsNullOrEmpty(categoryName))
                throw new ArgumentNullException("categoryName", "categoryName cannot be null.");

            string newDefaultWIT = string.Empty;
            WorkItemType currentDefault = CurrentProject.Categories[categoryName].DefaultWorkItemType;
            
            foreach (WorkItemType wit in CurrentProject.Categories[categoryName].WorkItemTypes)
            {
                if (wit.Name != currentDefault.Name)
                {
                    newDefaultWIT = wit.Name;
                }
            }

            return newDefaultWIT;
        }

        /// <summary>
        /// Builds &lt;CATEGORY refname name&gt;&lt;DEFAULTWORKITEMTYPE name/&gt;&lt;/CATEGORY&gt;
        /// inside the exported document, imports it and syncs the cache. Returns false with the
        /// exception text if any step throws.
        /// </summary>
        public bool CreateCategory(string referenceName, string friendlyName, string defaultWITName, out string message)
        {
            bool result = true;
            message = "";

            if (string.IsNullOrEmpty(referenceName))
            {
                throw new ArgumentNullException("referenceName", "referenceName cannot be null.");
            }

            if (string.IsNullOrEmpty(friendlyName))
            {
                throw new ArgumentNullException("friendlyName", "friendlyName cannot be null.");
            }

            if (string.IsNullOrEmpty(defaultWITName))
            {
                throw new ArgumentNullException("defaultWITName", "defaultWITName cannot be null.");
            }

            try
            {
                XmlDocument xd = CurrentProject.Categories.Export();
                // The new CATEGORY is appended under the document's first child node, which serves
                // as the container of the existing categories.
                XmlNode outerNode = xd.ChildNodes[0];

                XmlNode catNode = xd.CreateNode(XmlNodeType.Element, CategoryTag, "");
                
                XmlAttribute catRefNameAttribute = xd.CreateAttribute("refname");
                catRefNameAttribute.Value = referenceName;
                catNode.Attributes.Append(catRefNameAttribute);

                XmlAttribute catNameAttribute = xd.CreateAttribute("name");
                catNameAttribute.Value = friendlyName;
                catNode.Attributes.Append(catNameAttribute);

                //Append default WIT to category
                XmlNode defaultNode = xd.CreateNode(XmlNodeType.Element, DefaultWITTag, "");
                
                XmlAttribute nameAttribute = xd.CreateAttribute("name");
                nameAttribute.Value = defaultWITName;
                defaultNode.Attributes.Append(nameAttribute);

                catNode.AppendChild(defaultNode);

                outerNode.AppendChild(catNode);

                // Import takes the whole document root, so the existing categories are sent again
                // alongside the new one.
                CurrentProject.Categories.Import(xd.DocumentElement);
                Sync();
            }
            catch (Exception ex)
            {
                result = false;
                message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Reloads the store's metadata cache so the project's Categories reflect XML that was just
        /// imported. The overload below does the same for another project's store.
        /// </summary>
        private void Sync()
        {
            CurrentProject.Store.RefreshCache();
            CurrentProject.Store.SyncToCache();
        }

        private void Sync(Project project)
        {
            project.Store.RefreshCache();
            project.Store.SyncToCache();
        }

        /// <summary>
        /// Matches by name rather than by object identity, so a WorkItemType obtained from a
        /// separate lookup still counts as a member.
        /// </summary>
        private bool CategoryContains(Category cat, WorkItemType wit)
        {
            foreach (WorkItemType type in cat.WorkItemTypes)
            {
                if (type.Name == wit.Name)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when any category of the project lists a type with the same name as wit.
        /// </summary>
        public bool WITInCategory(Project project, WorkItemType wit)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project", "project cannot be null.");
            }

            if(wit == null)
            {
                throw new ArgumentNullException("wit", "wit cannot be null.");
            }

            foreach (Category cat in project.Categories)
            {
                if (CategoryContains(cat, wit))
                {
                    return true;
                }
            }

            return false;
        }

        public void DeleteCategories(Project project, out string message)
        {
            message = "";

            if(project == null)
            {
                throw new ArgumentNullException("project", "project cannot be null.");
            }

            try
            {
                XmlDocument xml = project.Categories.Export();
                XmlNode catRoot = xml.DocumentElement;

                // RemoveAll strips every CATEGORY child and any attributes from the exported root,
                // so importing that empty root clears the project's categories. No cache sync
                // follows.
                catRoot.RemoveAll();

                // catRoot.OwnerDocument.DocumentElement is catRoot itself.
                project.Categories.Import(catRoot.OwnerDocument.DocumentElement);
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
        }
        
        /// <summary>
        /// Matches on the friendly name attribute, not refname, and removes only the first match.
        /// The break also stops enumeration of the live list from GetElementsByTagName right after
        /// a node is removed from it.
        /// </summary>
        public bool RemoveCategory(Project project, string categoryName, out string message)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project", "project cannot be null.");
            }

            if (string.IsNullOrEmpty(categoryName))
            {
                throw new ArgumentNullException("category", "category cannot be null.");
            }

            bool success = true;

            message = string.Empty;

            // When no category matches, success stays true and the unchanged document is still
            // imported and synced.
            XmlDocument xml = project.Categories.Export();

            foreach (XmlNode node in xml.GetElementsByTagName(CategoryTag))
            {
                try
                {
                    if (node.Attributes["name"].Value == categoryName)
                    {                        
                        node.ParentNode.RemoveChild(node);
                        break;
                    }
                }
                catch(Exception ex)
                {
                    // Reached, for example, when an element lacks a name attribute. Scanning goes
                    // on, but false here blocks the import below.
                    success = false;
                    message = ex.Message;
                }
            }

            if (success)
            {
                project.Categories.Import(xml.DocumentElement);
                Sync(project);
            }

            return success;
        }

        /// <summary>
        /// Removes witName from the named category while keeping a default in place. If witName is
        /// the default, another member's name is moved into the DEFAULTWORKITEMTYPE element and
        /// that member's own element is removed. A category with a single child refuses the change.
        /// </summary>
        public bool RemoveWITFromCategory(Project project, string categoryName, string witName, out string message)
        {
            message = string.Empty;

            if (project == null)
            {
                throw new ArgumentNullException("project", "project cannot be null.");
            }

            if (string.IsNullOrEmpty(categoryName))
            {
                throw new ArgumentNullException("category", "category cannot be null.");
            }

            if (string.IsNullOrEmpty(witName))
            {
                throw new ArgumentNullException("witName", "witName cannot be null.");
            }


            XmlDocument xml = project.Categories.Export();
            bool success = true;

            foreach (XmlNode node in xml.GetElementsByTagName(CategoryTag))
            {
                if (node.Attributes["name"].Value == categoryName)
                {

                    XmlNodeList childNodes = node.ChildNodes;
                    
                    // Only the message is set and success stays true, so the unchanged XML is
                    // still imported and synced, and the method returns true.
                    if (childNodes.Count == 1)
                    {
                        message = "Please add another work item type to this category before trying to remove this one.";
                    }
                    else
                    {
                        try
                        {
                            if (childNodes.Count == 2)
                            {
                                //Must remove child node whether we're switching or not.
                                //Since there are only two nodes here, if node to remove is the default, we can just set 
                                //the name of the other WIT to default and remove the current WIT.
                                if (childNodes[0].Name == DefaultWITTag)
                                {
                                    // Default first: if it is witName, it takes the second
                                    // member's name, and either way the second element is removed.
                                    // For example, with Default=Bug and WIT=Defect, removing Bug
                                    // gives Default=Defect, and removing Defect gives Default=Bug.
                                    if (childNodes[0].Attributes["name"].Value == witName)
                                    {
                                        childNodes[0].Attributes["name"].Value = childNodes[1].Attributes["name"].Value;
                                    }
                                    node.RemoveChild(childNodes[1]);
                                }
                                else
                                {
                                    // Default second: when the plain first member is not witName,
                                    // the default is the one being removed, so it takes the first
                                    // member's name; then the first element is removed.
                                    if (childNodes[0].Attributes["name"].Value != witName)
                                    {
                                        childNodes[1].Attributes["name"].Value = childNodes[0].Attributes["name"].Value;
                                    }
                                    node.RemoveChild(childNodes[0]);
                                }
                            } //(childNodes.count == 2)
                            else
                            {
                                // Three or more children: the first pass finds witName. A plain
                                // member is removed at once; a default is held in defaultNode for
                                // the second pass. The break ends the foreach right after the live
                                // ChildNodes list changes.
                                XmlNode defaultNode = null;
                                //Find node of type we want to remove.
                                foreach (XmlNode child in childNodes)
                                {
                                    if (child.Attributes["name"].Value == witName)
                                    {
                                        //We'll come back to this node after we find another item to set.
                                        if (child.Name == DefaultWITTag)
                                        {
                                            defaultNode = child;
                                            break;
                                        }
                                        else
                                        {
                                            node.RemoveChild(child);
                                            break;
                                        }
                                    }
                                } //foreach

                                if(defaultNode != null)
                                {
                                    // The second pass copies the first plain member's name into
                                    // the default and removes that member. For example,
                                    // Default=Bug, WIT=A, WIT=B with Bug removed gives Default=A,
                                    // WIT=B.
                                    foreach (XmlNode child in childNodes)
                                    {
                                        if (child.Name != DefaultWITTag)
                                        {
                                            defaultNode.Attributes["name"].Value = child.Attributes["name"].Value;
                                            node.RemoveChild(child);
                                            break;
                                        }
                                    }
                                }
                            }//default
                        }
                        catch(Exception ex)
                        {
                            // Any failure leaves success false, so the edited XML is not imported.
                            message = ex.Message;                        
                            success = false;
                        }
                    }
                }
            }

            if (success)
            {
                project.Categories.Import(xml.DocumentElement);
                //Want to sync immediately if one category is removed.
                Sync(project);
            }

            return success;
        }

        /// <summary>
        /// Finds the category by the refname of CurrentProject.Categories[categoryName] and writes
        /// newDefaultWIT into its DEFAULTWORKITEMTYPE element. It then handles the WORKITEMTYPE
        /// element of the same name: with switchWits it is renamed to the old default, which stays
        /// a member; otherwise it is removed and the old default leaves the category. For example,
        /// with Default=Bug and WIT=Defect, making Defect the default with switchWits gives
        /// Default=Defect, WIT=Bug; without it, Default=Defect alone.
        /// </summary>
        public bool ReplaceDefaultWITForCategory(string categoryName, string newDefaultWIT, bool switchWits, out string message)
        {
            if (string.IsNullOrEmpty(categoryName))
            {
                throw new ArgumentNullException("category", "category cannot be null.");
            }

            if (string.IsNullOrEmpty(newDefaultWIT))
            {
                throw new ArgumentNullException("newDefaultWIT", "newDefaultWIT cannot be null.");
            }

            XmlElement xmlRoot = CurrentProject.Categories.Export().DocumentElement;
            XmlNodeList categoryNodes = xmlRoot.GetElementsByTagName(CategoryTag);

            Category currentCategory = CurrentProject.Categories[categoryName];

            string originalDefaultWit = string.Empty;

            bool newDefaultFound = false;
            bool success = true;
            message = string.Empty;

            foreach (XmlNode node in categoryNodes)
            {
                // newDefaultFound ends the scan after a swap or an error; after a removal the scan
                // continues over the remaining categories.
                if (newDefaultFound == true)
                {
                    break;
                }

                if (node.Attributes["refname"].Value == currentCategory.ReferenceName)
                {
                    try
                    {
                        XmlNodeList nodes = node.ChildNodes;

                        //Set the new default
                        foreach (XmlNode child in nodes)
                        {
                            if (child.Name == DefaultWITTag)
                            {
                                // Kept for the swap below; it stays empty if the category has no
                                // default element.
                                originalDefaultWit = child.Attributes["name"].Value;
                                child.Attributes["name"].Value = newDefaultWIT;
                                break;
                            }
                        }

                        //set old default or delete it
                        foreach (XmlNode child in nodes)
                        {
                            if (child.Name == WITTag)
                            {
                                if (child.Attributes["name"].Value == newDefaultWIT)
                                {
                                    if (switchWits)
                                    {
                                        child.Attributes["name"].Value = originalDefaultWit;
                                        newDefaultFound = true;
                                        break;
                                    }
                                    else
                                    {
                                        node.RemoveChild(child);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        message = ex.Message;
                        success = false;
                        newDefaultFound = true;
                    }
                }
            } //each category child node

            // The edited root is imported and the cache synced only when no error occurred.
            if (success)
            {
                CurrentProject.Categories.Import(xmlRoot);
                Sync();
            }

            return success;
        }

        /// <summary>
        /// Rejects a type already in the category by a name check on the live Category. Otherwise
        /// it appends a WORKITEMTYPE element to the exported XML and imports it immediately, with
        /// no cache sync. If the XML has no CATEGORY with that name attribute, nothing is imported
        /// and true is returned.
        /// </summary>
        public bool AddWITToCategory(string categoryName, string witName, out string message)
        {
            bool result = true;
            message = string.Empty;
            
            if (string.IsNullOrEmpty(categoryName))
            {
                throw new ArgumentNullException("category", "category cannot be null or empty.");
            }

            if (string.IsNullOrEmpty(witName))
            {
                throw new ArgumentNullException("witName", "witName cannot be null or empty.");
            }

            Category category = CurrentProject.Categories[categoryName];
            WorkItemType wit = CurrentProject.WorkItemTypes[witName];

            if (CategoryContains(category, wit))
            {
                message = witName + " is already in the " + categoryName + " category.";
                result = false;
            }
            else
            {
                try
                {
                    XmlDocument catDoc = CurrentProject.Categories.Export();
                    // Only direct children of the root are searched, matched on the friendly name
                    // attribute.
                    XmlNodeList nodes = catDoc.DocumentElement.ChildNodes;
                    foreach (XmlNode node in nodes)
                    {
                        if (node.Attributes["name"].Value == categoryName)
                        {
                            XmlNode newWitNode = CreateWITNode(witName, catDoc);
                            node.AppendChild(newWitNode);
                            CurrentProject.Categories.Import(catDoc.DocumentElement);
                            break;
                        }
                    } //foreach

                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    result = false;
                } //catch

            } //category already contains wit

            return result;
        }

        /// <summary>
        /// Batch form of AddWITToCategory. result turns false if any name is already present or
        /// fails to append, and message gets one line per problem. success records that at least
        /// one element was appended, and only then is the document imported. For example, {Bug,
        /// Issue} with Bug already present gives one message line and false, yet Issue is still
        /// imported.
        /// </summary>
        public bool AddWITsToCategory(string categoryName, ArrayList witNames, out string message)
        {
            bool result = true;
            bool success = false;
            message = string.Empty;

            if (string.IsNullOrEmpty(categoryName))
            {
                throw new ArgumentNullException("category", "category cannot be null or empty.");
            }

            if ((witNames == null) || (witNames.Count == 0))
            {
                throw new ArgumentNullException("witNames", "witNames cannot be null or empty.");
            }
            
            Category category = CurrentProject.Categories[categoryName];

            XmlDocument catDoc = CurrentProject.Categories.Export();
            XmlNodeList nodes = catDoc.DocumentElement.ChildNodes;
            foreach (XmlNode node in nodes)
            {
                if ((node.Attributes["name"].Value == categoryName))
                {
                    //Add WITs to category
                    foreach (string witName in witNames)
                    {
                        WorkItemType wit = CurrentProject.WorkItemTypes[witName];

                        if (CategoryContains(category, wit))
                        {
                            message += witName + " is already in the " + categoryName + " category." + Environment.NewLine;
                            result = false;
                        }
                        else
                        {
                            try
                            {
                                XmlNode newWitNode = CreateWITNode(witName, catDoc);
                                node.AppendChild(newWitNode);
                                success = true;
                                
                            }
                            catch (Exception ex)
                            {
                                message += ex.Message + Environment.NewLine;
                                result = false;
                            }
                        }
                    }

                    // Only the first CATEGORY with this name is edited.
                    break;
                }
            }        

            if (success)
            {
                CurrentProject.Categories.Import(catDoc.DocumentElement);
            }

            return result;
        }

        /// <summary>
        /// Returns &lt;WORKITEMTYPE name=witName/&gt; created by the given document, so it can be
        /// appended there; returns null when document is null.
        /// </summary>
        private XmlNode CreateWITNode(string witName, XmlDocument document)
        {
            XmlNode newWitNode = null;

            if (document != null)
            {
                newWitNode = document.CreateNode(XmlNodeType.Element, WITTag, "");
                XmlAttribute nameAttribute = document.CreateAttribute("name");
                nameAttribute.Value = witName;
                newWitNode.Attributes.Append(nameAttribute);
            }

            return newWitNode;
        }

        public int GetCategoryWITCount(string categoryName)
        {
            if (string.IsNullOrEmpty(categoryName))
            {
                throw new ArgumentNullException("category", "category cannot be null.");
            }

            Category category = CurrentProject.Categories[categoryName];

            if (category != null)
            {
                // Counts with LINQ Count() over the category's types; a null category lookup
                // yields 0 below.
                return category.WorkItemTypes.Count();
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the names of the category's types other than witToExclude, in the category's
        /// order. For example, Bug, Defect and Issue excluding Bug give [Defect, Issue]. This list
        /// fills the default-replacement dialog.
        /// </summary>
        public ArrayList GetAvailableWITsForCategory(string categoryName, string witToExclude)
        {
            if (string.IsNullOrEmpty(categoryName))
            {
                throw new ArgumentNullException("category", "category cannot be null.");
            }

            if (string.IsNullOrEmpty(witToExclude))
            {
                throw new ArgumentNullException("witToExclude", "witToExclude cannot be null.");
            }

            IEnumerable<WorkItemType> wits = CurrentProject.Categories[categoryName].WorkItemTypes;
            ArrayList witNames = new ArrayList();
            
            foreach (WorkItemType wit in wits)
            {
                if (wit.Name != witToExclude)
                {
                    witNames.Add(wit.Name);
                }
            }

            return witNames;
        }

        public string GetRefName(string categoryName)
        {
            if (string.IsNullOrEmpty(categoryName))
            {
                throw new ArgumentNullException("categoryName", "categoryName cannot be null or empty.");
            }

            // Checking first makes an unknown name raise an ArgumentException naming both the
            // project and the category.
            if (! IsValidCategory(categoryName))
            {
                throw new ArgumentException(CurrentProject.Name + " does not contain category " + categoryName + ".", "categoryName");
            }

            return CurrentProject.Categories[categoryName].ReferenceName;
        }

        public bool IsValidCategory(string categoryName)
        {
            if (string.IsNullOrEmpty(categoryName))
            {
                throw new ArgumentNullException("categoryName", "categoryName cannot be null or empty.");
            }

            // Membership is tested by name through the project's CategoryCollection.Contains.
            return CurrentProject.Categories.Contains(categoryName);
        }
    }
}
