namespace WITD
{
    using System.Windows;

    /// <summary>
    /// Explains the link topologies that AddNewLinkTypeForm offers: Network, DirectedNetwork,
    /// Dependency and Tree.
    /// </summary>
    public partial class TopologiesHelp : Window
    {
        public TopologiesHelp(Window parent)
        {
            InitializeComponent();
            this.Owner = parent;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
