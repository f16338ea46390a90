/*
 * Runs a WPF window for managing one team project's work item categories and work item type
 * definitions. Categories appear as a tree whose nodes are tagged CAT, DEF or WIT, and the
 * project's types appear as a sorted list. Selection handlers turn these into the
 * SelectedCategory, SelectedWIT and flag fields that the button handlers read. Changes go through
 * CategoryManager, WIManager, a dialog or the store, and the affected views are rebuilt
 * afterwards; renames, destroys and imports also reconnect and refresh caches through
 * SyncReconnect. Most long steps cover the window or disable the buttons and undo that in finally
 * blocks.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System.Xml;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ListViewItem = System.Windows.Controls.ListViewItem;

namespace WITD
{
    /// <summary>
    /// Interaction logic for Categories.xaml
    /// </summary>
    public partial class Categories : Window
    {
        /// <summary>
        /// Appended to the header of a category's default type in the tree and stripped again by
        /// NormalizeName, so both places depend on the same text; for example "Bug" is shown as
        /// "Bug (Default)".
        /// </summary>
        private const string DefaultHeader = " (Default)";
        /// <summary>
        /// Only removed by NormalizeName; nothing in this class adds it to a header, so it affects
        /// only names that already contain it.
        /// </summary>
        private const string WITTrailer = " work item type";
        /// <summary>
        /// Does the category work against the server. Reconnect replaces it with an instance built
        /// on the reloaded project, so it always belongs to the current CurrentProject.
        /// </summary>
        private WorkItemCategory CategoryManager;
        /// <summary>
        /// Created once in the constructor. Its calls take the collection URI and the project name
        /// as strings, which is why Reconnect does not rebuild it.
        /// </summary>
        private WorkItemTypeDef WIManager;
        /// <summary>
        /// Holds the store passed to the constructor. Reconnect puts its new store in a local
        /// variable of the same name, so this field keeps the original store while CurrentProject
        /// moves to the new one.
        /// </summary>
        private WorkItemStore Store;
        /// <summary>
        /// The project every operation acts on. The constructor looks it up by name, and each
        /// Reconnect looks it up again by the same name.
        /// </summary>
        private Project CurrentProject;
        /// <summary>
        /// Result of the latest GetCategories call, replaced on each tree rebuild.
        /// </summary>
        private CategoryCollection CategoriesList;
        /// <summary>
        /// True only while a category node (Tag CAT) is selected in the tree. Remove WITD and
        /// Remove Category use it to tell a category selection from a type selection.
        /// </summary>
        private bool CategorySelected;
        /// <summary>
        /// True only while the selected node is a category's default type (Tag DEF). In that case
        /// RemoveWIT replaces the default instead of removing the type.
        /// </summary>
        private bool DefaultWITSelected;
        /// <summary>
        /// Name of the selected category node. Selecting a type node clears it, so the add,
        /// change-default and remove-category buttons see a category only while the category node
        /// itself is selected. PopulateCategories(Project) uses it to re-expand that category after
        /// a rebuild.
        /// </summary>
        private string SelectedCategory;
        /// <summary>
        /// Content of the list's first selected item. It is set only when the selection is
        /// non-null, so it keeps its last value when the selection is cleared.
        /// </summary>
        private string SelectedWIT;
        /// <summary>
        /// Window laid over this one while a dialog or a server call runs; see ObscureMainWindow.
        /// </summary>
        private Opaque hider;
        /// <summary>
        /// The window that Window_Activated brings back to the front while the hider is shown. It
        /// holds a dialog, null when only the hider is shown, or this window after
        /// UnobscureMainWindow.
        /// </summary>
        private Window toolWindow;
        /// <summary>
        /// Outcome flags behind the public Did* properties. Each operation resets its own flag when
        /// it starts, so each flag describes only the latest call.
        /// </summary>
        private bool _didRename = false;
        /// <summary>
        /// Set by DestroyWITD or DestroyWITDs when a destroy call returned no message.
        /// </summary>
        private bool _didDestroy = false;
        /// <summary>
        /// Set only after CurrentProject.WorkItemTypes.Import returns, so a validate-only run never
        /// sets it.
        /// </summary>
        private bool _didImport = false;
        /// <summary>
        /// Shared by ExportWITD, ExportCategories and both ExportAllWITDs overloads, so it reflects
        /// whichever of them ran last.
        /// </summary>
        private bool _didExport = false;

        /// <summary>
        /// True when the latest RenameWIT got an empty message back from RenameWITD; false after a
        /// cancelled name dialog or a failure.
        /// </summary>
        public bool DidRename
        {
            get { return _didRename; }
        }

        /// <summary>
        /// True when the latest destroy run removed at least one type, even if other types in the
        /// same run failed.
        /// </summary>
        public bool DidDestroy
        {
            get { return _didDestroy; }
        }

        /// <summary>
        /// True only when the latest import actually imported; a successful validate-only run
        /// leaves it false.
        /// </summary>
        public bool DidImport
        {
            get { return _didImport; }
        }

        /// <summary>
        /// Reflects the latest export of any kind. For a folder export it is true when at least one
        /// file was written.
        /// </summary>
        public bool DidExport
        {
            get { return _didExport; }
        }

        // Main window for modifying categories
        public Categories(WorkItemStore store, string projectName, Window parent)
        {
            // Runs first so that tvCategories, lstWorkItemTypes and the other named controls exist
            // before the populate calls below fill them.
            this.InitializeComponent();
            this.Store = store;
            Title = "Category and WITD Management: Project: " + projectName;
            Owner = parent;
            // Looks the project up by name in the given store; everything after this reads
            // CurrentProject.
            CurrentProject = Store.Projects[projectName];
            CategoryManager = new WorkItemCategory(CurrentProject);
            WIManager = new WorkItemTypeDef();
            PopulateCategories();
            PopulateWorkItemTypes();
            // Created after the views are filled. None of the populate methods uses the hider, but
            // every handler that calls ObscureMainWindow does.
            hider = new Opaque(this);
        }

        /// <summary>
        /// Rebuilds the category tree for CurrentProject. Each category becomes a top-level node
        /// tagged CAT, and its types become child nodes. The default type is tagged DEF, shown red
        /// and bold with " (Default)" appended, and inserted at index 0; the other types are tagged
        /// WIT and appended. Only the top level is sorted, so the default stays first within its
        /// category. Unlike the Project overload, this one does not re-expand SelectedCategory
        /// afterwards.
        /// </summary>
        private void PopulateCategories()
        {
            //this method does not require a selected project
            bool defWIT = false;

            // Null and empty results both end with an empty tree, because the tree is cleared
            // before either case is checked.
            CategoriesList = CategoryManager.GetCategories(CurrentProject);

            tvCategories.Items.Clear();
            if (CategoriesList != null)
            {
                if (CategoriesList.Count > 0)
                {
                    TreeViewItem treeItem;
                    TreeViewItem subTreeItem;
                    foreach (Category catItem in CategoriesList)
                    {
                        treeItem = new TreeViewItem();
                        treeItem.Header = catItem.Name;
                        treeItem.Tag = "CAT";
                        treeItem.DisplayMemberPath = "Name";

                        foreach (WorkItemType witItem in catItem.WorkItemTypes)
                        {
                            // Reset for each type so that a previous default does not carry over
                            // to the next child.
                            defWIT = false;
                            subTreeItem = new TreeViewItem();
                            subTreeItem.Header = witItem.Name;
                            subTreeItem.DisplayMemberPath = "Name";

                            // Compared by name; a match marks this child as the category's
                            // default.
                            if (catItem.DefaultWorkItemType.Name == witItem.Name)
                            {
                                defWIT = true;
                                subTreeItem.Header = subTreeItem.Header.ToString() + DefaultHeader;
                                subTreeItem.Tag = "DEF";
                                subTreeItem.Foreground = System.Windows.Media.Brushes.Red;
                                subTreeItem.FontWeight = FontWeights.Bold;
                            }
                            else
                            {
                                subTreeItem.Tag = "WIT";
                                subTreeItem.Foreground = System.Windows.Media.Brushes.Black;
                                subTreeItem.FontWeight = FontWeights.Normal;
                            }

                            // Inserting at 0 puts the default at the top of the category's
                            // children, ahead of those added before it.
                            if (defWIT)
                            {
                                treeItem.Items.Insert(0, subTreeItem);
                            }
                            else
                            {
                                treeItem.Items.Add(subTreeItem);
                            }
                        }
                        tvCategories.Items.Add(treeItem);
                    }
                }
            }

            // Sorts the view of the top-level nodes by header text, that is, by category name.
            // GetIndexOfSelectedWIT and GetCategoryForSelectedWIT both index this sorted view.
            tvCategories.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Header", ListSortDirection.Ascending));
        }

        /// <summary>
        /// Builds the same tree as PopulateCategories() for the given project, with two
        /// differences. Each category's children are also sorted by header, so the index-0
        /// placement no longer decides where the default appears. Afterwards, the category named by
        /// SelectedCategory is expanded and selected again. Adding or removing types, changing a
        /// default and removing a category all refresh through this overload.
        /// </summary>
        private void PopulateCategories(Project project)
        {
            //this method does not require a selected project
            bool defWIT = false;

            CategoriesList = CategoryManager.GetCategories(project);

            tvCategories.Items.Clear();
            if (CategoriesList != null)
            {
                if (CategoriesList.Count > 0)
                {
                    TreeViewItem treeItem;
                    TreeViewItem subTreeItem;
                    foreach (Category catItem in CategoriesList)
                    {
                        treeItem = new TreeViewItem();
                        treeItem.Header = catItem.Name;
                        treeItem.Tag = "CAT";
                        treeItem.DisplayMemberPath = "Name";

                        foreach (WorkItemType witItem in catItem.WorkItemTypes)
                        {
                            defWIT = false;
                            subTreeItem = new TreeViewItem();
                            subTreeItem.Header = witItem.Name;
                            subTreeItem.DisplayMemberPath = "Name";

                            if (catItem.DefaultWorkItemType.Name == witItem.Name)
                            {
                                defWIT = true;
                                subTreeItem.Header = subTreeItem.Header.ToString() + DefaultHeader;
                                subTreeItem.Tag = "DEF";
                                subTreeItem.Foreground = System.Windows.Media.Brushes.Red;
                                subTreeItem.FontWeight = FontWeights.Bold;
                            }
                            else
                            {
                                subTreeItem.Tag = "WIT";
                                subTreeItem.Foreground = System.Windows.Media.Brushes.Black;
                                subTreeItem.FontWeight = FontWeights.Normal;
                            }

                            if (defWIT)
                            {
                                treeItem.Items.Insert(0, subTreeItem);
                            }
                            else
                            {
                                treeItem.Items.Add(subTreeItem);
                            }
                            // Sorts this category's child nodes by header text, so "Bug (Default)"
                            // appears among the other types alphabetically rather than first.
                            treeItem.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Header", ListSortDirection.Ascending));
                        }
                        tvCategories.Items.Add(treeItem);
                    }
                }
            }

            tvCategories.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Header", ListSortDirection.Ascending));
            // Selecting the category again raises tvCategories_SelectedItemChanged, which sets
            // CategorySelected, SelectedCategory and the reference-name box once more.
            if (!String.IsNullOrEmpty(SelectedCategory))
            {
                ExpandCategory(SelectedCategory);
            }
        }

        /// <summary>
        /// Finds the first top-level node whose header equals categoryName exactly, then expands it
        /// with all its descendants and selects it. Does nothing when no header matches.
        /// </summary>
        private void ExpandCategory(string categoryName)
        {
            //this method does not require a selected project
            foreach (TreeViewItem tvi in tvCategories.Items)
            {
                if (tvi.Header.ToString() == categoryName)
                {
                    tvi.ExpandSubtree();
                    tvi.IsSelected = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Turns a tree header back into a plain type or category name by removing every occurrence
        /// of " work item type" and " (Default)" and then trimming. For example, "Bug (Default)"
        /// becomes "Bug". A name that itself contains either text loses it too.
        /// </summary>
        private string NormalizeName(string name)
        {
            //this method does not require a selected project
            if (name.Contains(WITTrailer))
            {
                name = name.Replace(WITTrailer, "");
            }
            if (name.Contains(DefaultHeader))
            {
                name = name.Replace(DefaultHeader, "");
            }
            name = name.Trim();

            return name;
        }

        /// <summary>
        /// Refills the type list from the given project: one ListViewItem per type, holding its
        /// name, with the view sorted by Content.
        /// </summary>
        public void PopulateWorkItemTypes(Project project)
        {
            lstWorkItemTypes.Items.Clear();
            foreach (WorkItemType wit in project.WorkItemTypes)
            {
                ListViewItem lvi = new ListViewItem();
                lvi.Content = wit.Name;
                lstWorkItemTypes.Items.Add(lvi);
            }
            lstWorkItemTypes.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", ListSortDirection.Ascending));
        }

        /// <summary>
        /// Does the same as the overload above for CurrentProject. Reconnects, imports and destroys
        /// use this overload.
        /// </summary>
        public void PopulateWorkItemTypes()
        {
            lstWorkItemTypes.Items.Clear();
            foreach (WorkItemType wit in CurrentProject.WorkItemTypes)
            {
                ListViewItem lvi = new ListViewItem();
                lvi.Content = wit.Name;
                lstWorkItemTypes.Items.Add(lvi);
            }
            lstWorkItemTypes.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", ListSortDirection.Ascending));
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Returns the reference name of any non-empty category name. On error it shows the
        /// message and returns an empty string.
        /// </summary>
        private string GetRefName(string categoryName)
        {
            if (!string.IsNullOrEmpty(categoryName))
            {
                try
                {
                    return CategoryManager.GetRefName(categoryName);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Turns the tree selection into the selection fields. A category node sets
        /// CategorySelected and SelectedCategory and shows the category's reference name. A type
        /// node first works out its parent category only to show that category's reference name,
        /// then clears SelectedCategory and records in DefaultWITSelected whether the type is the
        /// default. When the selection becomes null, only the reference-name box is cleared.
        /// </summary>
        private void tvCategories_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            //this method does not require a selected project
            this.txtRefNameForSelectedCat.Text = string.Empty;
            if (tvCategories.SelectedItem != null)
            {
                TreeViewItem category = tvCategories.SelectedItem as TreeViewItem;
                // The Tag set by the populate methods picks the branch: CAT for categories, DEF or
                // WIT for types.
                if ((string)category.Tag == "CAT")
                {
                    CategorySelected = true;
                    DefaultWITSelected = false;
                    SelectedCategory = category.Header.ToString();
                    this.txtRefNameForSelectedCat.Text = GetRefName(SelectedCategory);
                }
                else
                {
                    // The header may end in " (Default)". Both helpers compare normalized names,
                    // so the raw header can be passed as it is.
                    SelectedCategory = GetCategoryForSelectedWIT(category.Header.ToString(), GetIndexOfSelectedWIT(category.Header.ToString()));
                    this.txtRefNameForSelectedCat.Text = GetRefName(SelectedCategory);
                    if ((string)category.Tag == "DEF")
                    {
                        CategorySelected = false;
                        DefaultWITSelected = true;
                        SelectedCategory = "";
                    }
                    else
                    {
                        CategorySelected = false;
                        DefaultWITSelected = false;
                        SelectedCategory = "";
                    }
                }
            }
        }

        /// <summary>
        /// Returns the position, among the top-level nodes, of the category that holds the selected
        /// child whose normalized name equals wit, or -1 when there is none. Requiring IsSelected
        /// separates copies of one type in several categories: if Bug sits in two categories, only
        /// the clicked copy matches.
        /// </summary>
        private int GetIndexOfSelectedWIT(string wit)
        {
            //this method does not require a selected project
            // The index follows the view order of tvCategories.Items, which is the sorted order.
            // GetCategoryForSelectedWIT indexes the same collection, so the two stay in step.
            for (int i = 0; i < tvCategories.Items.Count; i++)
            {
                TreeViewItem category = tvCategories.Items[i] as TreeViewItem;
                for (int j = 0; j < category.Items.Count; j++)
                {
                    TreeViewItem witem = category.Items[j] as TreeViewItem;
                    if (NormalizeName(witem.Header.ToString()) == NormalizeName(wit) && witem.IsSelected)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the normalized name of the category at position location, provided it holds the
        /// selected child named wit. When nothing matches, for example with location -1, the loop
        /// has still set category to the last top-level node's name, and that name is returned.
        /// With no categories at all, the result is empty.
        /// </summary>
        private string GetCategoryForSelectedWIT(string wit, int location)
        {
            //this method does not require a selected project
            string category = string.Empty;
            for (int i = 0; i < tvCategories.Items.Count; i++)
            {
                TreeViewItem cat = tvCategories.Items[i] as TreeViewItem;
                category = NormalizeName(cat.Header.ToString());

                for (int j = 0; j < cat.Items.Count; j++)
                {
                    TreeViewItem witem = cat.Items[j] as TreeViewItem;
                    if (NormalizeName(witem.Header.ToString()) == NormalizeName(wit) && witem.IsSelected && location == i)
                    {
                        return category;
                    }
                }
            }
            return category;
        }

        /// <summary>
        /// Removes witName from categoryName. When the selected node is the default type, it
        /// replaces the default instead. With two types, the other type becomes the default without
        /// asking. With one type, the user is told the category cannot be emptied. With any other
        /// count, including 0, ChooseNewDefaultWIT asks which type takes over. The default branches
        /// call ReplaceDefaultWITForCategory with false as its third argument, not
        /// RemoveWITFromCategory. Each successful call rebuilds the tree.
        /// </summary>
        private void RemoveWIT(string categoryName, string witName)
        {
            string msg;
            int count = 0;
            bool? result = false;
            // Taken from CategoryManager, not from the tree nodes.
            count = CategoryManager.GetCategoryWITCount(categoryName);

            if (DefaultWITSelected)
            {
                //must set a new default wit first
                //set the new default wit- if there are only 2 wits
                if (count == 2)
                {
                    //if there are only 2 wits, the other wit must be the default
                    Category cat = CurrentProject.Categories[categoryName];
                    //get the other wit name
                    foreach (WorkItemType wit in cat.WorkItemTypes)
                    {
                        // With a count of 2, the first type whose name differs from the current
                        // default is the only other type. The return inside the try ends the
                        // method after one replace, and finally still restores the cursor and the
                        // window.
                        if (wit.Name != cat.DefaultWorkItemType.Name)
                        {
                            try
                            {
                                SetCursor(System.Windows.Input.Cursors.Wait);
                                ObscureMainWindow(null);
                                bool succeeded = CategoryManager.ReplaceDefaultWITForCategory(cat.Name, wit.Name, false, out msg);
                                if (!succeeded)
                                {
                                    ShowError(msg, MethodBase.GetCurrentMethod().Name);
                                }
                                else
                                {
                                    PopulateCategories(CurrentProject);
                                }
                                return;
                            }
                            catch (Exception ex)
                            {
                                System.Windows.MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            finally
                            {
                                SetCursor(System.Windows.Input.Cursors.Arrow);
                                UnobscureMainWindow();
                            }

                        }
                    }
                }
                else if (count == 1)
                {
                    //cannot remove last wit
                    System.Windows.MessageBox.Show("Error: Category cannot be empty. Add another WITD to the " + categoryName.Replace("Default:", "").Replace("work item type", "").Trim() + " category");
                    return;
                }
                else
                {
                    //more than 2 wits: let the user select a new default wit
                    try
                    {
                        // The dialog receives the project, the category and the type being
                        // removed. Its last argument is this window, whereas ChangeDefault passes
                        // the hider.
                        ChooseNewDefaultWIT cndw = new ChooseNewDefaultWIT(CurrentProject, categoryName, witName, this);
                        ObscureMainWindow(cndw);
                        result = cndw.ShowDialog();
                        if ((bool)result == true)
                        {
                            try
                            {
                                SetCursor(System.Windows.Input.Cursors.Wait);
                                //get the name of the wit to set as def from the newDefWIT
                                //combobox in the dialog
                                string newDef = cndw.SelectedWITToReplaceDefault;
                                bool succeeded = CategoryManager.ReplaceDefaultWITForCategory(categoryName, newDef, false, out msg);
                                if (!succeeded)
                                {
                                    ShowError(msg, MethodBase.GetCurrentMethod().Name);
                                }
                                else
                                {
                                    PopulateCategories(CurrentProject);
                                }
                                // Returning here still runs both finally blocks: the inner one
                                // resets the cursor and the outer one uncovers the window.
                                return;
                            }
                            catch (Exception ex)
                            {
                                System.Windows.MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            finally
                            {
                                SetCursor(System.Windows.Input.Cursors.Arrow);
                            }
                        }
                        else
                        {
                            // A cancelled dialog changes nothing; the outer finally still uncovers
                            // the window.
                            return;
                        }
                    }
                    finally
                    {
                        UnobscureMainWindow();
                    }
                }
            }
            else
            {
                // Not the default type, so a plain removal through RemoveWITFromCategory, which
                // also receives the project.
                try
                {
                    SetCursor(System.Windows.Input.Cursors.Wait);
                    ObscureMainWindow(null);
                    //not removing default wit 
                    bool succeeded = CategoryManager.RemoveWITFromCategory(CurrentProject, categoryName, witName, out msg);
                    if (!succeeded)
                    {
                        ShowError(msg, MethodBase.GetCurrentMethod().Name);
                    }
                    else
                    {
                        PopulateCategories(CurrentProject);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    SetCursor(System.Windows.Input.Cursors.Arrow);
                    UnobscureMainWindow();
                }
            }

        }

        /// <summary>
        /// Removes the selected type node from its category. The category is worked out again from
        /// the tree, because SelectedCategory is empty whenever a type node is selected. A category
        /// node or an empty selection gets the same error message.
        /// </summary>
        private void btnRemoveWIT_Click(object sender, RoutedEventArgs e)
        {
            //this method does not require a selected project
            if (tvCategories.SelectedItem != null)
            {
                if (!CategorySelected) //a wit was selected, we can remove as long as its not the only wit
                {
                    // Strips " (Default)" so the name matches the type's own name.
                    string witName = NormalizeName((tvCategories.SelectedItem as TreeViewItem).Header.ToString());

                    //have to determine which category the selected wit should be removed from
                    int loc = GetIndexOfSelectedWIT(witName);
                    string category = GetCategoryForSelectedWIT(witName, loc);

                    RemoveWIT(category, witName);
                }
                else //a category was selected- we don't allow the entire category to be removed
                //with this button
                {
                    System.Windows.MessageBox.Show("Error: Please select a WITD to remove.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Error: Please select a WITD to remove.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        /// <summary>
        /// Adds every type selected in the list to the category selected in the tree. SelectedWIT
        /// serves only as a check that something was picked; the names sent are read from
        /// SelectedItems. SelectedCategory is non-empty only while a category node is selected, so
        /// a selected type node in the tree leads to the second warning.
        /// </summary>
        private void btnAddWIT_Click(object sender, RoutedEventArgs e)
        {
            ArrayList witsToAdd = null;

            if (String.IsNullOrEmpty(SelectedWIT))
            {
                System.Windows.MessageBox.Show("Error: Please select one or more WITDs to add to the selected category.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            else if (String.IsNullOrEmpty(SelectedCategory))
            {
                System.Windows.MessageBox.Show("Error: Please select a category to which to add the selected WITDs.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            else
            {
                witsToAdd = new ArrayList();
                // Content holds the type name written by PopulateWorkItemTypes.
                foreach (ListViewItem item in lstWorkItemTypes.SelectedItems)
                {
                    witsToAdd.Add(item.Content);
                }

                AddWIT(SelectedCategory, witsToAdd);
                return;
            }
        }

        /// <summary>
        /// Adds one type through AddWITToCategory, covering the window during the call and
        /// rebuilding the tree on success. A false result is reported through ShowError with this
        /// method's name as a fallback.
        /// </summary>
        private void AddWIT(string categoryName, string witName)
        {
            try
            {
                SetCursor(System.Windows.Input.Cursors.Wait);
                ObscureMainWindow(null);
                bool succeeded;
                string msg;
                succeeded = CategoryManager.AddWITToCategory(categoryName, witName, out msg);
                if (!succeeded)
                {
                    ShowError(msg, MethodBase.GetCurrentMethod().Name);
                }
                else
                {
                    PopulateCategories(CurrentProject);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetCursor(System.Windows.Input.Cursors.Arrow);
                UnobscureMainWindow();
            }
        }

        /// <summary>
        /// Adds several types in one AddWITsToCategory call, so a single success flag and message
        /// cover the whole list; used by btnAddWIT_Click.
        /// </summary>
        private void AddWIT(string categoryName, ArrayList witNames)
        {
            try
            {
                SetCursor(System.Windows.Input.Cursors.Wait);
                ObscureMainWindow(null);
                bool succeeded;
                string msg;
                succeeded = CategoryManager.AddWITsToCategory(categoryName, witNames, out msg);
                if (!succeeded)
                {
                    ShowError(msg, MethodBase.GetCurrentMethod().Name);
                }
                else
                {
                    PopulateCategories(CurrentProject);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetCursor(System.Windows.Input.Cursors.Arrow);
                UnobscureMainWindow();
            }
        }

        /// <summary>
        /// Tracks only the first selected item. Handlers that accept several types read
        /// SelectedItems themselves.
        /// </summary>
        private void lstWorkItemTypes_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            //this method does not require a selected project
            if (lstWorkItemTypes.SelectedItem != null)
            {
                SelectedWIT = (lstWorkItemTypes.SelectedItem as ListViewItem).Content.ToString();
            }
        }

        private void btnAddCategory_Click(object sender, RoutedEventArgs e)
        {
            AddCategory(CurrentProject);            
        }

        /// <summary>
        /// Opens the AddCategory dialog with the project and the hider. The tree is rebuilt only
        /// when the dialog returned true and reports Success. The rebuild uses the overload without
        /// re-expansion, so the new tree comes back with its categories collapsed.
        /// </summary>
        private void AddCategory(Project project)
        {
            AddCategory newCat = new AddCategory(project, hider);
            ObscureMainWindow(newCat);
            try
            {
                // Both checks have to pass; a dialog that closed with true but without Success
                // leaves the tree as it was.
                if ((bool)newCat.ShowDialog())
                {
                    if (newCat.Success)
                    {
                        PopulateCategories();
                    }
                }
            }
            finally
            {
                UnobscureMainWindow();
            }
        }

        /// <summary>
        /// Moves a category's default to another of its types. With one type there is nothing to
        /// move to. With two, GetNonDefaultWIT gives the only candidate, which is used without
        /// asking. With any other count, including 0, ChooseNewDefaultWIT lets the user pick. The
        /// two-type path disables the buttons instead of covering the window. Here
        /// ReplaceDefaultWITForCategory gets true as its third argument.
        /// </summary>
        private void ChangeDefault(string categoryName)
        {
            string msg = string.Empty;
            bool result;
            int witCount = CategoryManager.GetCategoryWITCount(categoryName);
            if (witCount == 1)
            {
                //can't change whats already there
                System.Windows.MessageBox.Show("Please add additional WITDs to category " + categoryName + " before trying to change the default WITD.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            else if (witCount == 2)
            {
                //if we have only 2 wits, then we know the other wit should be the new default
                try
                {
                    SetCursor(System.Windows.Input.Cursors.Wait);
                    Buttons(false);
                    string wit = CategoryManager.GetNonDefaultWIT(categoryName);
                    result = CategoryManager.ReplaceDefaultWITForCategory(categoryName, wit, true, out msg);
                    if (!result)
                    {
                        ShowError(msg, MethodBase.GetCurrentMethod().Name);
                    }
                    else
                    {
                        PopulateCategories(CurrentProject);
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    SetCursor(System.Windows.Input.Cursors.Arrow);
                    Buttons(true);
                }
            }
            else
            {
                //there are more than 2, so they should choose a new wit
                ChooseNewDefaultWIT cndw = new ChooseNewDefaultWIT(CurrentProject, categoryName, CurrentProject.Categories[categoryName].DefaultWorkItemType.Name, hider);
                try
                {
                    ObscureMainWindow(cndw);
                    if (cndw.ShowDialog().Value)
                    {
                        try
                        {
                            SetCursor(System.Windows.Input.Cursors.Wait);
                            // Reads the choice only after the dialog returned true; the current
                            // default name was passed to the dialog when it was created.
                            result = CategoryManager.ReplaceDefaultWITForCategory(categoryName, cndw.SelectedWITToReplaceDefault, true, out msg);
                            if (!result)
                            {
                                ShowError(msg, MethodBase.GetCurrentMethod().Name);
                            }
                            else
                            {
                                PopulateCategories(CurrentProject);
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Windows.MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        finally
                        {
                            SetCursor(System.Windows.Input.Cursors.Arrow);
                        }
                    }
                }
                finally
                {
                    UnobscureMainWindow();
                }
            }

        }

        /// <summary>
        /// Works only while a category node is selected, because selecting a type node clears
        /// SelectedCategory.
        /// </summary>
        private void btnChangeDefault_Click(object sender, RoutedEventArgs e)
        {
            //this method does not require a selected project.
            if (String.IsNullOrEmpty(SelectedCategory))
            {
                System.Windows.MessageBox.Show("Error: Please select a category in which to change the default WITD.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ChangeDefault(SelectedCategory);
        }

        /// <summary>
        /// Shows the message returned by a manager call. When that message is null or empty, it
        /// shows a generic text naming the caller instead. Callers pass
        /// MethodBase.GetCurrentMethod().Name, so an empty message in RemoveWIT shows "Error in
        /// RemoveWIT.".
        /// </summary>
        private void ShowError(string message, string caller)
        {
            if (!String.IsNullOrEmpty(message))
            {
                System.Windows.MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                System.Windows.MessageBox.Show("Error in " + caller + ".", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Calls do not nest; the latest call decides the cursor. An inner SetCursor(Arrow), such
        /// as the one at the end of Sync, shows the arrow even while an outer operation is still
        /// running.
        /// </summary>
        public void SetCursor(System.Windows.Input.Cursor newCursor)
        {
            this.Cursor = newCursor;
        }

        /// <summary>
        /// Removes a whole category and rebuilds the tree on success. The server call reads the
        /// SelectedCategory field; btnRemoveCategory_Click passes that same value as categoryName.
        /// Only the cursor shows that work is going on: the window is not covered and the buttons
        /// stay enabled.
        /// </summary>
        private void RemoveCategory(string categoryName)
        {
            try
            {
                SetCursor(System.Windows.Input.Cursors.Wait);
                bool result;
                string msg;

                result = CategoryManager.RemoveCategory(CurrentProject, SelectedCategory, out msg);
                if (!result)
                {
                    ShowError(msg, MethodBase.GetCurrentMethod().Name);
                }
                else
                {
                    PopulateCategories(CurrentProject);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetCursor(System.Windows.Input.Cursors.Arrow);
            }
        }

        /// <summary>
        /// Requires a category node to be selected; while a type node is selected, SelectedCategory
        /// is empty and CategorySelected is false.
        /// </summary>
        private void btnRemoveCategory_Click(object sender, RoutedEventArgs e)
        {
            //this method does not require a selected project
            if (String.IsNullOrEmpty(SelectedCategory) || !CategorySelected)
            {
                System.Windows.MessageBox.Show("Error: Please select a category to remove.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            RemoveCategory(SelectedCategory);
        }

        /// <summary>
        /// Both check box handlers have the same body and read IsChecked instead of relying on
        /// which event fired, so either one sets the label matching the box.
        /// </summary>
        private void chkValidateOnly_Checked(object sender, RoutedEventArgs e)
        {
            //this method does not require a selected project
            if (this.chkValidateOnly.IsChecked.Value)
            {
                this.btnImport.Content = "Validate WITD Only";
            }
            else
            {
                this.btnImport.Content = "Validate & Import WITD";
            }
        }

        /// <summary>
        /// Same body as chkValidateOnly_Checked; the label names what btnImport will do.
        /// </summary>
        private void chkValidateOnly_Unchecked(object sender, RoutedEventArgs e)
        {
            //this method does not require a selected project
            if (this.chkValidateOnly.IsChecked.Value)
            {
                this.btnImport.Content = "Validate WITD Only";
            }
            else
            {
                this.btnImport.Content = "Validate & Import WITD";
            }
        }

        /// <summary>
        /// Renames exactly one selected type. With a single item selected, SelectedWIT holds its
        /// name.
        /// </summary>
        private void btnRename_Click(object sender, RoutedEventArgs e)
        {
            //this method does not require a selected project
            if (lstWorkItemTypes.SelectedItem != null)
            {
                if (lstWorkItemTypes.SelectedItems.Count != 1)
                {
                    System.Windows.MessageBox.Show("You may select only one WITD to rename.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    RenameWIT(SelectedWIT);
                }
            }
            else
            {
                System.Windows.MessageBox.Show("You must select a WITD to rename.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for a new name in NewWITName, which is given the hider, then calls RenameWITD with
        /// the collection URI, the project name and both names. An empty message counts as success;
        /// any other message is shown as the error. Only after a success does the finally block
        /// reconnect and refill both views from the server. The hider covers the window for the
        /// whole exchange.
        /// </summary>
        private void RenameWIT(string witName)
        {
            _didRename = false;
            bool? result;
            string message;
            NewWITName newName = new NewWITName(witName, hider);
            ObscureMainWindow(newName);
            try
            {
                result = newName.ShowDialog();
                if ((bool)result == true)
                {
                    try
                    {
                        SetCursor(System.Windows.Input.Cursors.Wait);
                        Buttons(false);
                        //call code to rename wit
                        WIManager.RenameWITD(CurrentProject.Store.TeamProjectCollection.Uri.ToString(), CurrentProject.Name, witName, newName.NewName, out message);
                        if (!String.IsNullOrEmpty(message))
                        {
                            System.Windows.MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            _didRename = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("Error renaming WITD " + witName + ": " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        // Only a successful rename pays for a reconnect; a cancelled or failed one
                        // skips it.
                        if (_didRename)
                        {
                            SyncReconnect();
                        }
                        Buttons(true);
                        SetCursor(System.Windows.Input.Cursors.Arrow);
                    }
                }
            }
            finally
            {
                UnobscureMainWindow();
            }
        }

        /// <summary>
        /// Destroys all selected types after a Yes/No confirmation that lists them. The window is
        /// covered and the buttons disabled before the confirmation, and both are restored
        /// afterwards whatever the answer.
        /// </summary>
        private void btnDestroyWIT_Click(object sender, RoutedEventArgs e)
        {
            //this method does not require a selected project
            string witsToDelete = "";

            if (lstWorkItemTypes.SelectedItem != null)
            {
                Buttons(false);
                SetCursor(System.Windows.Input.Cursors.Wait);
                ObscureMainWindow(null);
                ArrayList witNames = new ArrayList();
                foreach (ListViewItem item in lstWorkItemTypes.SelectedItems)
                {
                    witNames.Add(item.Content);
                    witsToDelete += item.Content + ", ";
                }
                // Builds the list shown in the confirmation: for A and B, "A, B, " becomes "A, B,"
                // after Trim and "A, B" after TrimEnd(',').
                witsToDelete = witsToDelete.Trim().TrimEnd(',');
                if (System.Windows.MessageBox.Show("Are you sure you want to destroy these WITDs?" + Environment.NewLine + witsToDelete, "Destroy WITDs", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // An error from the server (the reconnect or a refill) is shown, so the lines
                    // below still undo the three steps.
                    try
                    {
                        DestroyWITDs(witNames);
                        PopulateWorkItemTypes();
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("Error destroying WITDs: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                Buttons(true);
                SetCursor(System.Windows.Input.Cursors.Arrow);
                UnobscureMainWindow();
            }
            else
            {
                System.Windows.MessageBox.Show("You must select one or more WITDs to destroy.", "Select WITDs to destroy", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Destroys one type through WIManager; an empty message means success. Only on success
        /// does the finally block reconnect and refill the type list. Unlike DestroyWITDs, this
        /// method catches exceptions itself and shows them.
        /// </summary>
        private void DestroyWITD(string witName)
        {
            _didDestroy = false;
            try
            {
                SetCursor(System.Windows.Input.Cursors.Wait);
                Buttons(false);
                _didDestroy = false;
                string message;
                WIManager.DestroyWITD(CurrentProject.Store.TeamProjectCollection.Uri.ToString(), CurrentProject.Name, witName, out message);
                if (!String.IsNullOrEmpty(message))
                {
                    System.Windows.MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    _didDestroy = true;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error destroying WITD " + witName + ": " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (_didDestroy)
                {
                    SyncReconnect();
                    PopulateWorkItemTypes();
                }
                SetCursor(System.Windows.Input.Cursors.Arrow);
            }
        }

        /// <summary>
        /// Destroys each named type in turn and reconnects once at the end if any destroy
        /// succeeded. Failures reported through message are shown one by one and the loop
        /// continues. An exception stops the loop and reaches the caller, which shows it. For
        /// example, with three names where the second returns a message, two types go, one error
        /// box appears, _didDestroy ends true and one SyncReconnect follows.
        /// </summary>
        private void DestroyWITDs(ArrayList witNames)
        {
            _didDestroy = false;
            SetCursor(System.Windows.Input.Cursors.Wait);
            _didDestroy = false;
            string message;
            foreach (string witName in witNames)
            {
                WIManager.DestroyWITD(CurrentProject.Store.TeamProjectCollection.Uri.ToString(), CurrentProject.Name, witName, out message);
                if (!String.IsNullOrEmpty(message))
                {
                    System.Windows.MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    _didDestroy = true;
                }
            }
            // A single reconnect covers the whole batch instead of one per type.
            if (_didDestroy)
            {
                SyncReconnect();
                PopulateWorkItemTypes();
            }
            SetCursor(System.Windows.Input.Cursors.Arrow);
        }

        /// <summary>
        /// The buttons stay disabled for the whole import, file dialog included.
        /// </summary>
        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            Buttons(false);
            ImportWITD();
            Buttons(true);
        }

        /// <summary>
        /// Loads a chosen XML file and validates it against CurrentProject with
        /// WorkItemType.Validate. The two XML exception kinds get their own messages; anything else
        /// goes to the outer catch. When Validate Only is unchecked, the definition is imported,
        /// and the finally block then reconnects and refills the list. _didImport is reset first,
        /// so a cancelled file dialog leaves it false.
        /// </summary>
        private void ImportWITD()
        {
            string filename;
            bool validated = false;

            _didImport = false;

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.AddExtension = true;
            dlg.CheckFileExists = true;
            dlg.DefaultExt = "xml";
            dlg.Filter = "Work Item Type Definition File (*.xml)|*.xml";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.Title = "Import Work Item Type Definition";

            try
            {
                ObscureMainWindow(null);
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        SetCursor(System.Windows.Input.Cursors.Wait);
                        XmlDocument xmlDoc = new XmlDocument();
                        filename = dlg.FileName;
                        // Load failures such as malformed XML are caught by the outer catch, not
                        // by the validation catches below, because only Validate is inside the
                        // inner try.
                        xmlDoc.Load(dlg.FileName);

                        try
                        {
                            // Only a normal return from Validate counts as success here.
                            WorkItemType.Validate(CurrentProject, xmlDoc.InnerXml);
                            validated = true;
                        }
                        catch (XmlException xex)
                        {
                            System.Windows.MessageBox.Show("Error validating WITD " + filename + ": " + xex.Message, "Validation error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        catch (System.Xml.Schema.XmlSchemaValidationException xsvex)
                        {
                            System.Windows.MessageBox.Show("Error validating WITD " + filename + ": " + xsvex.Message, "Xml Schema validation error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        if (validated)
                        {
                            if (!this.chkValidateOnly.IsChecked.Value)
                            {
                                // Imports the document element. _didImport is set only after
                                // Import returns, so a failing import shows the outer error and
                                // skips the reconnect.
                                CurrentProject.WorkItemTypes.Import(xmlDoc.DocumentElement);
                                _didImport = true;
                                System.Windows.MessageBox.Show("Validation and import of WITD " + filename + " was successful.", "Validation and Import success", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("Validation of WITD " + filename + " was successful. No import was performed.", "Validation success", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("Error importing WITD " + dlg.FileName + ": " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        // Reconnects and refills only after a real import; validation-only runs
                        // and failures just reset the cursor.
                        if (_didImport)
                        {
                            SyncReconnect();
                            PopulateWorkItemTypes();
                        }
                        SetCursor(System.Windows.Input.Cursors.Arrow);
                    }
                }
            }
            finally
            {
                UnobscureMainWindow();
            }
        }

        /// <summary>
        /// With one selected type, exports it to a file chosen in a save dialog. With several,
        /// resolves each name in CurrentProject.WorkItemTypes and passes the WorkItemType objects
        /// to the folder export.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            //this method does not require a selected project
            if (lstWorkItemTypes.SelectedItem != null)
            {
                if (lstWorkItemTypes.SelectedItems.Count == 1)
                {
                    if (!String.IsNullOrEmpty(SelectedWIT))
                    {
                        SetCursor(System.Windows.Input.Cursors.Wait);
                        Buttons(false);
                        ExportWITD(SelectedWIT);
                        Buttons(true);
                        SetCursor(System.Windows.Input.Cursors.Arrow);
                    }
                }
                else
                {
                    SetCursor(System.Windows.Input.Cursors.Wait);
                    Buttons(false);
                    ArrayList wits = new ArrayList();
                    WorkItemType wit;
                    foreach (ListViewItem item in lstWorkItemTypes.SelectedItems)
                    {
                        if (item.IsSelected)
                        {
                            wit = CurrentProject.WorkItemTypes[item.Content.ToString()];
                            wits.Add(wit);
                        }
                    }
                    ExportAllWITDs(wits);
                    Buttons(true);
                    SetCursor(System.Windows.Input.Cursors.Arrow);
                }

            }
            else
            {
                System.Windows.MessageBox.Show("You must select a WITD to export.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves one type's definition as XML to a file the user picks, suggesting
        /// "&lt;name&gt;.xml" in the user's documents folder. Global lists are included when
        /// chkIncludeGlobalLists is checked. _didExport is reset at the start and set only after
        /// the save, so a cancelled dialog or a failure leaves it false; the No path of
        /// ExportAllWITDs relies on this.
        /// </summary>
        private void ExportWITD(string witName)
        {
            _didExport = false;

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.AddExtension = true;
            dlg.DefaultExt = "xml";
            dlg.Filter = "Work Item Type Definition Files (*.xml)|*.xml";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.OverwritePrompt = true;
            dlg.Title = "Export Work Item Type Definition to file";
            dlg.FileName = witName + ".xml";

            try
            {
                ObscureMainWindow(null);
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        SetCursor(System.Windows.Input.Cursors.Wait);
                        Buttons(false);
                        // The indexer looks the type up by name in CurrentProject.
                        XmlDocument xmlDoc = CurrentProject.WorkItemTypes[witName].Export(chkIncludeGlobalLists.IsChecked.Value);
                        xmlDoc.Save(dlg.FileName);
                        _didExport = true;
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("Error exporting " + witName + " to " + dlg.FileName + ": " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        SetCursor(System.Windows.Input.Cursors.Arrow);
                    }
                }
            }
            finally
            {
                UnobscureMainWindow();
            }
        }

        /// <summary>
        /// Sets IsEnabled on fourteen buttons and three check boxes at once. Callers disable before
        /// long work and enable afterwards. Calls do not nest: an inner Buttons(true), such as the
        /// one in ExportAllWITDs' finally, re-enables everything before the outer caller finishes.
        /// </summary>
        private void Buttons(bool enable)
        {
            //this method does not require a selected project
            this.btnClose.IsEnabled = enable;
            this.btnDestroyWIT.IsEnabled = enable;
            this.btnExport.IsEnabled = enable;
            this.btnImport.IsEnabled = enable;
            this.btnRename.IsEnabled = enable;
            this.btnRebuildcache.IsEnabled = enable;
            this.btnRefresh.IsEnabled = enable;
            this.btnAddCategory.IsEnabled = enable;
            this.btnAddWIT.IsEnabled = enable;
            this.btnChangeDefault.IsEnabled = enable;
            this.btnRemoveCategory.IsEnabled = enable;
            this.btnRemoveWIT.IsEnabled = enable;
            this.btnExportAllWITDs.IsEnabled = enable;
            this.btnExportCategories.IsEnabled = enable;
            this.chkIncludeGlobalLists.IsEnabled = enable;
            this.chkValidateOnly.IsEnabled = enable;
            this.chkOverwriteAll.IsEnabled = enable;
        }

        /// <summary>
        /// Brings the client back in step after type definitions changed on the server. Reconnect
        /// loads a new store and project, Sync refreshes that store's cache, RebuildCache has
        /// WIManager refresh the collection, and both views are refilled. Reconnect comes first
        /// because Sync and RebuildCache read CurrentProject.Store, which only then is the new
        /// store. The tree is rebuilt with the overload that does not re-expand the selected
        /// category.
        /// </summary>
        private void SyncReconnect()
        {
            Reconnect();
            Sync();
            RebuildCache();
            PopulateWorkItemTypes();
            PopulateCategories();
        }

        /// <summary>
        /// Refreshes the store's cache, waits, then syncs to it. The AutoResetEvent is created
        /// unsignalled and nothing else can reach it, so WaitOne always waits the full 5000 ms
        /// between RefreshCache and SyncToCache, on the calling UI thread.
        /// </summary>
        private void Sync()
        {
            SetCursor(System.Windows.Input.Cursors.Wait);
            System.Threading.AutoResetEvent myReset = new System.Threading.AutoResetEvent(false);

            CurrentProject.Store.RefreshCache();
            myReset.WaitOne(5000);
            CurrentProject.Store.SyncToCache();
            SetCursor(System.Windows.Input.Cursors.Arrow);
        }

        /// <summary>
        /// Opens a new TfsTeamProjectCollection for the same URI, authenticates and takes a fresh
        /// WorkItemStore from it. CurrentProject is then looked up again by name, and
        /// CategoryManager is rebuilt on it. The store lands in a local variable that shadows the
        /// Store field, so the field still refers to the constructor's store; WIManager and the
        /// hider are left as they are.
        /// </summary>
        private void Reconnect()
        {
            //this method does not require a selected project
            SetCursor(System.Windows.Input.Cursors.Wait);
            TfsTeamProjectCollection TPC = new TfsTeamProjectCollection(CurrentProject.Store.TeamProjectCollection.Uri);
            TPC.EnsureAuthenticated();
            WorkItemStore Store = (WorkItemStore)TPC.GetService(typeof(WorkItemStore));
            CurrentProject = Store.Projects[CurrentProject.Name];
            CategoryManager = new WorkItemCategory(CurrentProject);
            SetCursor(System.Windows.Input.Cursors.Arrow);
        }

        /// <summary>
        /// Runs only the RebuildCache step of SyncReconnect, without reconnecting or refilling the
        /// views.
        /// </summary>
        private void btnRebuildcache_Click(object sender, RoutedEventArgs e)
        {
            RebuildCache();

        }

        /// <summary>
        /// Passes only the collection URI, as a string, to WIManager.Refresh; no project is
        /// involved.
        /// </summary>
        private void RebuildCache()
        {
            //this method does not require a selected project
            WIManager.Refresh(CurrentProject.Store.TeamProjectCollection.Uri.ToString());
        }

        /// <summary>
        /// Runs the whole SyncReconnect sequence. The window stays usable apart from the cursor
        /// changes made inside it.
        /// </summary>
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            SyncReconnect();
        }

        /// <summary>
        /// Saves the categories of CurrentProject as one XML file. The project argument only
        /// supplies the suggested file name, "&lt;project&gt;_Categories.xml", and the error text.
        /// _didExport is reset first and set only after the save.
        /// </summary>
        private void ExportCategories(Project project)
        {
            _didExport = false;

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.AddExtension = true;
            dlg.DefaultExt = "xml";
            dlg.Filter = "Project Categories Definition Files (*.xml)|*.xml";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.OverwritePrompt = true;
            dlg.Title = "Export Categories Definition to file";
            dlg.FileName = project.Name + "_Categories.xml";

            try
            {
                ObscureMainWindow(null);
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        SetCursor(System.Windows.Input.Cursors.Wait);
                        Buttons(false);
                        XmlDocument xmlDoc = CurrentProject.Categories.Export();
                        xmlDoc.Save(dlg.FileName);
                        _didExport = true;
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("Error exporting categories from " + project.Name + " to " + dlg.FileName + ": " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        SetCursor(System.Windows.Input.Cursors.Arrow);
                        Buttons(true);
                    }
                }
            }
            finally
            {
                UnobscureMainWindow();
            }
        }

        /// <summary>
        /// Exports each type to "&lt;folder&gt;\&lt;type name&gt;.xml" in a folder the user picks.
        /// New files are written directly. For an existing file, Overwrite All writes over it;
        /// otherwise the user picks Yes to overwrite, No to choose another file through ExportWITD,
        /// or Cancel to be asked whether to stop. exported counts the files written. Errors inside
        /// the prompt are shown and the loop goes on; other export or save errors leave the method
        /// once the finally blocks restore the cursor, buttons and window.
        /// </summary>
        private void ExportAllWITDs(WorkItemTypeCollection wits)
        {
            string filename = "";
            bool Quit = false;
            int exported = 0;
            MessageBoxResult msgResult = MessageBoxResult.None;

            _didExport = false;

            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.ShowNewFolderButton = true;
            try
            {
                ObscureMainWindow(null);
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        SetCursor(System.Windows.Input.Cursors.Wait);
                        Buttons(false);
                        XmlDocument xmlDoc;
                        foreach (WorkItemType wit in wits)
                        {
                            // The definition is fetched before the overwrite check, so it is
                            // fetched even for files that end up skipped.
                            xmlDoc = wit.Export(chkIncludeGlobalLists.IsChecked.Value);
                            filename = System.IO.Path.Combine(dlg.SelectedPath, wit.Name + ".xml");
                            if (File.Exists(filename))
                            {
                                if (!this.chkOverwriteAll.IsChecked.Value)
                                {
                                    msgResult = System.Windows.MessageBox.Show(filename + " already exists. Do you want to overwrite it with this definition?", "Overwrite?", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                                    try
                                    {
                                        switch (msgResult)
                                        {
                                            case MessageBoxResult.No:
                                                // ExportWITD covers and uncovers the window on its
                                                // own, so the hider is hidden when it returns
                                                // although this loop is still running. It sets
                                                // _didExport only when it wrote a file.
                                                ExportWITD(wit.Name);
                                                if (_didExport)
                                                {
                                                    exported++;
                                                }
                                                // Restores the run's overall flag, which ExportWITD
                                                // has just reset. For example, with two files
                                                // written earlier and the save dialog then
                                                // cancelled, exported stays 2 and _didExport becomes
                                                // true again.
                                                _didExport = exported > 0;
                                                break;
                                            case MessageBoxResult.Cancel:
                                                // Answering No here only skips this file; the loop
                                                // continues with the next type.
                                                if (System.Windows.MessageBox.Show("Cancel export of remaining WITDs?", "Cancel all?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                                {
                                                    Quit = true;
                                                }
                                                break;
                                            case MessageBoxResult.Yes:
                                                xmlDoc.Save(filename);
                                                exported++;
                                                _didExport = true;
                                                break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        System.Windows.MessageBox.Show("Error exporting WITD " + wit.Name + " to " + filename + ": " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                    }
                                }
                                else
                                {
                                    xmlDoc.Save(filename);
                                    exported++;
                                    _didExport = true;
                                }
                            }
                            else
                            {
                                xmlDoc.Save(filename);
                                exported++;
                                _didExport = true;
                            }
                            // Checked after the current type is handled, so Cancel followed by Yes
                            // stops before the next type.
                            if (Quit)
                            {
                                break; // stop the export
                            }
                        }
                    }
                    finally
                    {
                        SetCursor(System.Windows.Input.Cursors.Arrow);
                        Buttons(true);
                    }
                    // The summary counts files written through the No path as well as direct
                    // saves.
                    if (_didExport)
                    {
                        System.Windows.MessageBox.Show(exported.ToString() + " WITDs were exported.", "Exported " + exported.ToString() + "WITDs", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            finally
            {
                UnobscureMainWindow();
            }
        }

        /// <summary>
        /// Same folder export as the overload above, for a list built by btnExport_Click from a
        /// multi-selection. The foreach casts each element to WorkItemType, so the list may hold
        /// only WorkItemType objects.
        /// </summary>
        private void ExportAllWITDs(ArrayList wits)
        {
            string filename = "";
            bool Quit = false;
            int exported = 0;
            MessageBoxResult msgResult = MessageBoxResult.None;

            _didExport = false;

            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.ShowNewFolderButton = true;
            try
            {
                ObscureMainWindow(null);
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        SetCursor(System.Windows.Input.Cursors.Wait);
                        Buttons(false);
                        XmlDocument xmlDoc;
                        foreach (WorkItemType wit in wits)
                        {
                            xmlDoc = wit.Export(chkIncludeGlobalLists.IsChecked.Value);
                            filename = System.IO.Path.Combine(dlg.SelectedPath, wit.Name + ".xml");
                            if (File.Exists(filename))
                            {
                                if (!this.chkOverwriteAll.IsChecked.Value)
                                {
                                    msgResult = System.Windows.MessageBox.Show(filename + " already exists. Do you want to overwrite it with this definition?", "Overwrite?", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                                    try
                                    {
                                        switch (msgResult)
                                        {
                                            case MessageBoxResult.No:
                                                // ExportWITD sets _didExport only when it wrote a
                                                // file.
                                                ExportWITD(wit.Name);
                                                if (_didExport)
                                                {
                                                    exported++;
                                                }
                                                // As in the other overload: with one earlier file
                                                // written and the save dialog cancelled, exported
                                                // stays 1, so _didExport is set back to true.
                                                _didExport = exported > 0;
                                                break;
                                            case MessageBoxResult.Cancel:
                                                // Answering No only skips this file; Yes sets Quit,
                                                // which ends the loop after this type.
                                                if (System.Windows.MessageBox.Show("Cancel export of remaining WITDs?", "Cancel all?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                                {
                                                    Quit = true;
                                                }
                                                break;
                                            case MessageBoxResult.Yes:
                                                xmlDoc.Save(filename);
                                                exported++;
                                                _didExport = true;
                                                break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        System.Windows.MessageBox.Show("Error exporting WITD " + wit.Name + " to " + filename + ": " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                    }
                                }
                                else
                                {
                                    xmlDoc.Save(filename);
                                    exported++;
                                    _didExport = true;
                                }
                            }
                            else
                            {
                                xmlDoc.Save(filename);
                                exported++;
                                _didExport = true;
                            }
                            if (Quit)
                            {
                                break; // stop the export
                            }
                        }
                    }
                    finally
                    {
                        SetCursor(System.Windows.Input.Cursors.Arrow);
                        Buttons(true);
                    }
                    if (_didExport)
                    {
                        System.Windows.MessageBox.Show(exported.ToString() + " WITDs were exported.", "Exported " + exported.ToString() + "WITDs", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            finally
            {
                UnobscureMainWindow();
            }
        }

        /// <summary>
        /// Exports every type of CurrentProject, not just the selected ones; the item count only
        /// guards against an empty list.
        /// </summary>
        private void btnExportAllWITDs_Click(object sender, RoutedEventArgs e)
        {
            //this method does not require a selected project
            if (lstWorkItemTypes.Items.Count > 0)
            {
                ExportAllWITDs(CurrentProject.WorkItemTypes);
            }
        }

        /// <summary>
        /// Does nothing when the tree has no categories.
        /// </summary>
        private void btnExportCategories_Click(object sender, RoutedEventArgs e)
        {
            //this method does not require a selected project
            if (tvCategories.Items.Count > 0)
            {
                ExportCategories(CurrentProject);
            }
        }

        /// <summary>
        /// Turns off this window's Topmost, records newWindow for Window_Activated and makes it
        /// topmost. It then lays the hider over this window's current bounds with a wait cursor and
        /// shows it. Callers pair each call with UnobscureMainWindow, mostly in finally blocks. The
        /// bounds are copied once, so the hider does not follow if this window moves while it is
        /// covered.
        /// </summary>
        private void ObscureMainWindow(Window newWindow)
        {
            //this method does not require a selected project
            this.Topmost = false;
            toolWindow = newWindow;
            if (newWindow != null)
            {
                newWindow.Topmost = true;
            }
            hider.Height = this.Height;
            hider.Width = this.Width;
            hider.Top = this.Top;
            hider.Left = this.Left;
            hider.Cursor = System.Windows.Input.Cursors.Wait;
            hider.Show();
        }

        /// <summary>
        /// Hides the hider, points toolWindow back at this window, and makes this window topmost
        /// and focused again. Once the hider is hidden, Window_Activated stops raising other
        /// windows.
        /// </summary>
        private void UnobscureMainWindow()
        {
            //this method does not require a selected project
            this.hider.Hide();
            this.toolWindow = this;
            this.Topmost = true;
            this.Focus();
        }

        /// <summary>
        /// While the hider is visible, activating this window puts the hider, and the recorded
        /// dialog if there is one, back on top and focuses the dialog, so the covered window stays
        /// out of reach. When ObscureMainWindow was given null, only the hider is raised.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            //this method does not require a selected project
            if (this.hider.Visibility == Visibility.Visible)
            {
                this.hider.Topmost = true;
                if (this.toolWindow != null)
                {
                    this.toolWindow.Topmost = true;
                    this.toolWindow.Focus();
                }
            }
        }
    }
}
