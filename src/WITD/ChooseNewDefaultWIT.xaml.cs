/*
 * Modal dialog that lists the work item types of one category, minus the type being replaced, and
 * lets the user pick one. The constructor fills the list through
 * WorkItemCategory.GetAvailableWITsForCategory. The selection handler stores the picked name. The
 * OK and Cancel handlers set DialogResult and close, after which the caller reads
 * SelectedWITToReplaceDefault. A separate Opaque window can be laid over the dialog with a wait
 * cursor while another window is raised to the front, and hidden again afterwards.
 */
namespace WITD
{
    #region Using Directives

    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Collections;

    using Microsoft.TeamFoundation.WorkItemTracking.Client;

    #endregion

    /// <summary>
    /// Interaction logic for ChooseNewDefaultWIT.xaml
    /// </summary>
    public partial class ChooseNewDefaultWIT : Window
    {
        private Project CurrentProject;
        private string SelectedCategoryName;
        private string WITToExclude;
        /// <summary>
        /// Stays null until the user selects an item; clearing the selection keeps the last picked
        /// name.
        /// </summary>
        private string _selectedWITToReplaceDefault;
        private WorkItemCategory CatManager;
        private Window toolWindow;
        private Opaque hider;

        public string SelectedWITToReplaceDefault
        {
            get { return _selectedWITToReplaceDefault; }
        }

        public ChooseNewDefaultWIT(Project project, string categoryName, string witName, System.Windows.Window parent)
        {
            InitializeComponent();
            CurrentProject = project;
            SelectedCategoryName = categoryName;
            WITToExclude = witName;
            CatManager = new WorkItemCategory(CurrentProject);

            Owner = parent;

            PopulateList(WITToExclude);
            // Created once here and reused by ObscureMainWindow and UnobscureMainWindow.
            hider = new Opaque(this);
        }

        private void PopulateList(string witNameToExclude)
        {
            ArrayList witNames = CatManager.GetAvailableWITsForCategory(SelectedCategoryName, witNameToExclude);
            
            foreach (string witName in witNames)
            {
                lstWITDs.Items.Add(witName);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void btnOkay_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void lstWITDs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstWITDs.SelectedItem != null)
            {
                _selectedWITToReplaceDefault = lstWITDs.SelectedItem as String;
            }
        }

        private void ObscureMainWindow(Window newWindow)
        {
            this.Topmost = false;
            toolWindow = newWindow;
            if (newWindow != null)
            {
                newWindow.Topmost = true;
            }

            // The cover is sized and placed to this dialog's current bounds each time it is shown,
            // so it follows the dialog if it has moved.
            hider.Height = this.Height;
            hider.Width = this.Width;
            hider.Top = this.Top;
            hider.Left = this.Left;
            hider.Cursor = System.Windows.Input.Cursors.Wait;
            hider.Show();
        }

        private void UnobscureMainWindow()
        {
            hider.Hide();
            toolWindow = this;
            this.Topmost = true;
            this.Focus();
        }
    }
}
