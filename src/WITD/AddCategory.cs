namespace WITD
{
    using System.Windows;

    using Microsoft.TeamFoundation.WorkItemTracking.Client;

    /// <summary>
    /// Asks for a new category's reference name, name and default work item type, and creates
    /// the category in the project.
    /// </summary>
    public partial class AddCategory : Window
    {
        Project CurrentProject;
        bool _success;

        /// <summary>
        /// True once the category has been created.
        /// </summary>
        public bool Success
        {
            get { return _success; }
        }

        /// <summary>
        /// The default work item type is chosen from the names of the project's types.
        /// </summary>
        public AddCategory(Project project, Window parent)
        {
            InitializeComponent();
            CurrentProject = project;
            this.Owner = parent;

            foreach (WorkItemType wit in CurrentProject.WorkItemTypes)
            {
                cboDefaultWIT.Items.Add(wit.Name);
            }

            txtRefName.Focus();
        }

        /// <summary>
        /// Checks run in order: reference name, name, then default type; the first one missing
        /// shows its message and nothing is created. When creation fails, its message is shown,
        /// Success stays false and the dialog stays open.
        /// </summary>
        private void btnOkay_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtRefName.Text))
            {
                MessageBox.Show("Error: The reference name value is invalid.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrEmpty(txtName.Text))
            {
                MessageBox.Show("Error: The name value is invalid.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (cboDefaultWIT.SelectedItem == null)
            {
                MessageBox.Show("Error: The default WITD is not selected.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string message;
            WorkItemCategory catManager = new WorkItemCategory(CurrentProject);
            _success = catManager.CreateCategory(txtRefName.Text, txtName.Text, cboDefaultWIT.SelectedItem.ToString(), out message);

            if (_success)
            {
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MessageBox.Show(string.IsNullOrEmpty(message) ? "The category could not be created." : message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
