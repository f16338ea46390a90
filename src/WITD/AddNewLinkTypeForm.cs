/*
 * A WPF dialog that lists a work item store's link types and adds, updates, removes, shows or
 * pre-fills them through a WITLinkType helper. Edits to the three text boxes and the topology
 * combo set IsDirty, which gates saving and the unsaved-changes prompt on Cancel. Save checks the
 * fields and hands them to CreateNewLink, which on success syncs the store cache, reloads the list
 * and clears the form. While a store call or the help window runs, an Opaque overlay covers the
 * form and the action buttons are disabled, and Window_Activated keeps the overlay and its tool
 * window in front.
 */
namespace WITD
{
    using System;
    using System.Collections;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.TeamFoundation.WorkItemTracking.Client;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Input;

    public partial class AddNewLinkTypeForm : Window
    {
        /// <summary>
        /// Store that the add, remove, info and pre-fill calls go to; the single-store constructor
        /// assigns it.
        /// </summary>
        WorkItemStore Store;
        WorkItemStore[] Stores;
        ArrayList Topologies = new ArrayList();
        /// <summary>
        /// Topology name last taken from the combo; Save refuses to go on while it is empty.
        /// </summary>
        string CurrentTopology;
        WITLinkType LinkManager;
        string CurrentLinkType;
        /// <summary>
        /// Overlay window laid over the form while a store call or the help window runs.
        /// </summary>
        Opaque hider;
        /// <summary>
        /// Window that Window_Activated keeps above the overlay; UnobscureMainWindow points it back
        /// at this form.
        /// </summary>
        Window toolWindow;
        /// <summary>
        /// Set by any change to a text box or the topology, cleared on load, pre-fill and a
        /// successful save; btnSave_Click and btnCancel_Click read it.
        /// </summary>
        bool IsDirty;
        /// <summary>
        /// Trimmed copies of the text boxes, used only to tell whether a TextChanged event brought
        /// a new value.
        /// </summary>
        string _referenceName;
        string _reverseName;
        string _forwardName;
        string _topology;


        public AddNewLinkTypeForm(WorkItemStore store, Window parent)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store", "The store argument of type WorkItemStore cannot be null.");
            }

            InitializeComponent();

            lblStores.Visibility = Visibility.Hidden;
            cboStores.Visibility = Visibility.Hidden;

            this.Title = this.Title + " for collection: " + store.TeamProjectCollection.Uri.ToString();
            Store = store;
            LinkManager = new WITLinkType();
            Owner = parent;

            // Selecting the first topology here raises SelectionChanged, whose handler sets
            // CurrentTopology and IsDirty; IsDirty is cleared at the end of the constructor so a
            // freshly opened form counts as unchanged.
            PopulateTopologies(Store);
            PopulateLinkTypes(Store);

            txtLinkForwardName.Focus();

            //
            // Prepares the specified opaque background so it can be 
            // displayed when the auto-generated editor dialog is displayed.
            //
            hider = new Opaque(this);
            IsDirty = false;
        }

        private void PopulateTopologies(WorkItemStore store)
        {
            foreach (string topology in GetTopologies(store))
            {
                // ToUpper makes the match case-insensitive, so the enum's Unknown name is left out
                // whatever its casing.
                if (topology.ToUpper() != "UNKNOWN") // this is a pseudo topology for structural groups
                    cboTopology.Items.Add(topology);
            }

            if (cboTopology.HasItems)
            {
                cboTopology.SelectedIndex = 0;
            }
            // A default SortDescription has no property name, so the combo sorts the strings
            // themselves in ascending order.
            cboTopology.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription());
        }

        private string[] GetTopologies(WorkItemStore store)
        {
            // The names come from the Topology enum, not from the store, so the list is the same
            // for every collection.
            return System.Enum.GetNames(typeof(WorkItemLinkType.Topology));
        }

        private void PopulateLinkTypes(WorkItemStore store)
        {
            // Cleared first because this runs again after each successful add or remove.
            if (lstLinks.Items.Count > 0) { lstLinks.Items.Clear(); }

            foreach (WorkItemLinkType linkType in store.WorkItemLinkTypes)
            {
                lstLinks.Items.Add(linkType.ReferenceName);
            }
            lstLinks.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription());
        }

        /// <summary>
        /// Lists each store's collection name in cboStores and loads the topologies unsorted; the
        /// link list is not filled here.
        /// </summary>
        public AddNewLinkTypeForm(WorkItemStore[] stores, Window parent)
        {
            if ((stores == null) || (stores.Length == 0))
            {
                throw new ArgumentNullException("store", "The stores argument of type WorkItemStore[] cannot be null or zero length.");
            }

            InitializeComponent();
            lblStores.Visibility = Visibility.Visible;
            cboStores.Visibility = Visibility.Visible;
            LinkManager = new WITLinkType();
            Stores = stores;

            foreach (Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemStore storeItem in Stores)
            {
                cboStores.Items.Add(storeItem.TeamProjectCollection.Name);
            }

            string[] items = System.Enum.GetNames(typeof(WorkItemLinkType.Topology));

            foreach (string topology in items)
            {
                if (topology.ToUpper() != "UNKNOWN") // this is a pseudo topology for structural groups
                    cboTopology.Items.Add(topology);
            }

            if (cboTopology.HasItems)
            {
                cboTopology.SelectedIndex = 0;
            }

            Owner = parent;

            //
            // Prepares the specified opaque background so it can be 
            // displayed when the auto-generated editor dialog is displayed.
            //
            hider = new Opaque(this);
        }

        /// <summary>
        /// Only a real change of selection marks the form dirty; reselecting the same name, or a
        /// null selection, leaves both fields alone.
        /// </summary>
        private void cboTopology_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboTopology.SelectedItem != null)
            {
                if (CurrentTopology != cboTopology.SelectedItem.ToString())
                {
                    IsDirty = true;
                    CurrentTopology = cboTopology.SelectedItem.ToString();
                }
            }
        }

        private void SetCursor(Cursor newCursor)
        {
            this.Cursor = newCursor;
        }

        /// <summary>
        /// Checks the reference name, forward name, reverse name and topology in that order and
        /// reports only the first that fails; a reference name such as "Parent" with no dot stops
        /// at the first message. Only when all pass is the form covered and CreateNewLink called.
        /// </summary>
        private void Save()
        {
            // Make sure the reference name has a dot in it
            if (!string.IsNullOrEmpty(txtLinkRefName.Text) && txtLinkRefName.Text.Contains("."))
            {
                if (!string.IsNullOrEmpty(txtLinkForwardName.Text))
                {
                    if (!string.IsNullOrEmpty(txtLinkReverseName.Text))
                    {
                        if (!string.IsNullOrEmpty(CurrentTopology))
                        {
                            try
                            {
                                // The overlay goes up before the store call and comes down in
                                // finally, so it is removed even if the call throws.
                                ObscureMainWindow(null);
                                // The text box values are passed as typed, without trimming.
                                CreateNewLink(txtLinkRefName.Text, txtLinkForwardName.Text, txtLinkReverseName.Text, CurrentTopology, chkUpdateExisting.IsChecked.Value);
                            }
                            finally
                            {
                                UnobscureMainWindow();
                            }
                        }
                        else
                        {
                            MessageBox.Show("Error: The topology is not selected.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        MessageBox.Show("Error: The reverse name value is invalid.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    MessageBox.Show("Error: The forward name value is invalid.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            else
            {
                MessageBox.Show("Error: The reference name value is invalid.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // With no change since load, pre-fill or the last successful save, nothing is sent to
            // the store.
            if (IsDirty == false)
            {
                MessageBox.Show("Data about this link type has not changed.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Save();
        }

        /// <summary>
        /// AddLinkType reports failure through its return value and message; a thrown exception is
        /// caught separately and shown with its own message.
        /// </summary>
        private void CreateNewLink(string referenceName, string forwardName, string reverseName, string topology, bool updateExisting)
        {
            bool isSuccess = false;
            string message = "";
            
            try
            {
                SetCursor(Cursors.Wait);
                SetButtons(false);
                // The updateExisting flag comes from the check box and goes to AddLinkType
                // unchanged.
                isSuccess = LinkManager.AddLinkType(Store, referenceName, forwardName, reverseName, topology, updateExisting, out message);
                if (!isSuccess)
                {
                    ShowError(message, MethodBase.GetCurrentMethod().Name);
                }
                else
                {
                    // The cache is synced before the list is rebuilt from Store.WorkItemLinkTypes.
                    Sync();
                    PopulateLinkTypes(Store);
                    // Clearing each box fires its TextChanged handler, which sets IsDirty. It is
                    // reset so Save reports no change until the user edits; after a failure the
                    // form stays dirty.
                    txtLinkForwardName.Clear();
                    txtLinkRefName.Clear();
                    txtLinkReverseName.Clear();
                    IsDirty = false;
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show("Error: " + exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cursor and buttons are restored whether the add succeeded, failed or threw.
                SetCursor(Cursors.Arrow);
                SetButtons(true);
            }

        }

        private void lstLinks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstLinks.SelectedItem != null)
            {
                CurrentLinkType = lstLinks.SelectedItem.ToString();
            }
        }

        /// <summary>
        /// Switches Cancel, Help, Remove and Save together, so they cannot be pressed while a store
        /// call or the help window is running.
        /// </summary>
        private void SetButtons(bool enabled)
        {
            btnCancel.IsEnabled = enabled;
            btnHelp.IsEnabled = enabled;
            btnRemoveLink.IsEnabled = enabled;
            btnSave.IsEnabled = enabled;
        }

        private void btnRemoveLink_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(CurrentLinkType))
            {
                // The PromptRemoveLinkType application resource is used as a format string with
                // the link type name as its argument; removal runs only on Yes.
                if (MessageBox.Show(string.Format((string)System.Windows.Application.Current.FindResource("PromptRemoveLinkType"), CurrentLinkType), "Verify removal", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    RemoveLink(Store, CurrentLinkType);
                }
            }
        }

        /// <summary>
        /// Reloads the list only on success; a failure message or exception is shown in a message
        /// box and the list stays as it was.
        /// </summary>
        private void RemoveLink(WorkItemStore store, string linkTypeName)
        {
            bool isSuccess = true;
            try
            {
                SetCursor(Cursors.Wait);
                SetButtons(false);

                ObscureMainWindow(null);
                string message;
                isSuccess = LinkManager.RemoveLinkType(Store, linkTypeName, out message);
                if (!isSuccess)
                {
                    ShowError(message, MethodBase.GetCurrentMethod().Name);
                }
                else
                {
                    PopulateLinkTypes(Store);
                }
            }
            catch (Exception exception)
            {
                isSuccess = false;
                MessageBox.Show("Error: " + exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Overlay, buttons and cursor are restored in finally so an exception cannot leave
                // the form covered or disabled.
                UnobscureMainWindow();
                SetButtons(true);
                SetCursor(Cursors.Arrow);
            }
        }

        /// <summary>
        /// With unsaved changes, Yes runs Save, which shows its own errors, and then closes; No
        /// closes without saving; Cancel keeps the form open. A form with no changes closes at
        /// once.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBoxResult.None;
            SetCursor(Cursors.Arrow);

            if (this.IsDirty)
            {
                result = System.Windows.MessageBox.Show("You have unsaved changes. Do you want to save your changes first?", "Unsaved changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                switch (result)
                {
                    case MessageBoxResult.Yes:
                        Save();
                        this.Close();
                        break;
                    case MessageBoxResult.No:
                        this.Close();
                        break;
                    case MessageBoxResult.Cancel:
                        break;
                }
            }
            else
            {
                this.Close();
            }
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            // The help window gets the overlay and is made topmost above it; ShowDialog blocks
            // until it closes, and only then are the overlay hidden and the buttons re-enabled.
            TopologiesHelp helpWindow = new TopologiesHelp(hider);
            ObscureMainWindow(helpWindow);
            SetButtons(false);
            helpWindow.ShowDialog();
            UnobscureMainWindow();
            SetButtons(true);
        }

        /// <summary>
        /// Prefers the helper's message; when it is empty the caller's method name is shown
        /// instead, e.g. "Error in CreateNewLink.".
        /// </summary>
        private void ShowError(string message, string caller)
        {
            if (!string.IsNullOrEmpty(message))
            {
                MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                MessageBox.Show("Error in " + caller + ".", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnShowInfo_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(CurrentLinkType))
            {
                ShowLinkInfo(CurrentLinkType);
            }
        }

        /// <summary>
        /// Shows the reference name, both end names and topology of the named link type; if the
        /// lookup returns null with no message, nothing is shown.
        /// </summary>
        private void ShowLinkInfo(string linkName)
        {
            string message;
            WorkItemLinkType link = LinkManager.GetLinkInfo(Store, linkName, out message);
            if (link != null)
            {
                MessageBox.Show("Link information for " + CurrentLinkType + ":                          " + System.Environment.NewLine +
                    "Reference name:      " + link.ReferenceName + System.Environment.NewLine +
                    "Forward name:          " + link.ForwardEnd.Name + System.Environment.NewLine +
                    "Reverse name:          " + link.ReverseEnd.Name + System.Environment.NewLine +
                    "Topology:                  " + link.LinkTopology.ToString(), "Link type info:    " + CurrentLinkType, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                if (!string.IsNullOrEmpty(message))
                {
                    ShowError(message, MethodBase.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Drops this form's Topmost, raises the given tool window if any, and lays the overlay
        /// over the form's current position and size with a wait cursor. A null window, as Save and
        /// RemoveLink pass, leaves only the overlay above the form.
        /// </summary>
        private void ObscureMainWindow(Window newWindow)
        {
            this.Topmost = false;
            toolWindow = newWindow;
            if (newWindow != null)
            {
                newWindow.Topmost = true;
            }

            //
            // Obstruct the size of the specified element.
            //
            hider.Height = this.Height;
            hider.Width = this.Width;
            hider.Top = this.Top;
            hider.Left = this.Left;

            hider.Cursor = Cursors.Wait;
            hider.Show();
        }

        private void UnobscureMainWindow()
        {
            hider.Hide();
            // Pointing toolWindow back at the form replaces the tool window remembered while the
            // overlay was up.
            toolWindow = this;
            this.Topmost = true;
            this.Focus();
        }

        /// <summary>
        /// While the overlay is visible, activating the form puts the overlay and the remembered
        /// tool window back on top and focuses the tool window, so the form cannot be brought above
        /// them.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (hider.Visibility == System.Windows.Visibility.Visible)
            {
                hider.Topmost = true;
                if (toolWindow != null)
                {
                    toolWindow.Topmost = true;
                    toolWindow.Focus();
                }
            }
        }

        /// <summary>
        /// Loads the link type named by the field CurrentLinkType into the text boxes and topology
        /// combo. Setting the texts and selection fires their change handlers, which mark the form
        /// dirty, so IsDirty is cleared afterwards and pre-filled values count as unchanged.
        /// Selecting the topology by its ToString name matches because the combo holds the enum's
        /// names.
        /// </summary>
        private void PreFill(string currentLinkType)
        {
            string message;
            WorkItemLinkType link = LinkManager.GetLinkInfo(Store, CurrentLinkType, out message);
            if (link != null)
            {
                txtLinkForwardName.Text = link.ForwardEnd.Name;
                txtLinkRefName.Text = link.ReferenceName;
                txtLinkReverseName.Text = link.ReverseEnd.Name;
                cboTopology.SelectedItem = link.LinkTopology.ToString();
                IsDirty = false;
            }
            else
            {
                if (!string.IsNullOrEmpty(message))
                {
                    ShowError(message, MethodBase.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Does nothing when no link type is selected.
        /// </summary>
        private void btnPreFill_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(CurrentLinkType))
            {
                return;
            }

            PreFill(CurrentLinkType);
        }

        /// <summary>
        /// The AutoResetEvent is created unsignaled and never set, so WaitOne always runs out its
        /// 5000 ms timeout: a fixed five-second pause on the calling thread between RefreshCache
        /// and SyncToCache, under a wait cursor.
        /// </summary>
        private void Sync()
        {
            SetCursor(Cursors.Wait);

            AutoResetEvent autoReEvent = new AutoResetEvent(false);
            Store.RefreshCache();
            autoReEvent.WaitOne(5000);
            Store.SyncToCache();

            SetCursor(Cursors.Arrow);
        }

        /// <summary>
        /// The stored value is trimmed but compared with the raw text. Any change, emptying the box
        /// too, sets IsDirty; only load, pre-fill and a successful save clear it.
        /// </summary>
        private void txtLinkForwardName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_forwardName != txtLinkForwardName.Text)
            {
                this.IsDirty = true;
                _forwardName = txtLinkForwardName.Text.Trim();
            }
        }

        /// <summary>
        /// Same rule as the forward-name handler: compared raw, stored trimmed, and any change
        /// marks the form dirty.
        /// </summary>
        private void txtLinkReverseName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_reverseName != txtLinkReverseName.Text)
            {
                this.IsDirty = true;
                _reverseName = txtLinkReverseName.Text.Trim();
            }
        }

        /// <summary>
        /// Same rule as the forward-name handler: compared raw, stored trimmed, and any change
        /// marks the form dirty.
        /// </summary>
        private void txtLinkRefName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_referenceName != txtLinkRefName.Text)
            {
                this.IsDirty = true;
                _referenceName = txtLinkRefName.Text.Trim();
            }
        }

        /// <summary>
        /// Double-clicking a name selects it and pre-fills the form, as btnPreFill_Click does for
        /// the current selection.
        /// </summary>
        private void lstLinks_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lstLinks.SelectedItem != null)
            {
                CurrentLinkType = lstLinks.SelectedItem.ToString();
                PreFill(CurrentLinkType);
            }
        }
    }
}
