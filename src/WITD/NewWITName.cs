/*
 * A modal dialog that shows a current name read-only and asks for a new one; OK closes it with
 * DialogResult true and exposes the typed text through NewName, and Cancel closes it with
 * DialogResult false.
 */
namespace WITD
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class NewWITName : Window
    {
        string _currentName;
        string _newName;

        public string CurrentName
        {
            get { return _currentName; }
        }

        public string NewName
        {
            get { return _newName; }
        }

        public NewWITName(string currentName, Window parent)
        {
            InitializeComponent();
            _currentName = currentName;
            this.Owner = parent;
            txtCurrentName.Text = _currentName;
            txtCurrentName.IsReadOnly = true;
            txtNewName.Focus();
        }

        /// <summary>
        /// An empty box leaves the dialog open; the text is kept as typed, without trimming.
        /// </summary>
        private void btnOkay_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(txtNewName.Text))
            {
                this.DialogResult = true;
                _newName = txtNewName.Text;
                this.Close();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
