namespace WITD
{
    using System.Windows;

    /// <summary>
    /// Shows a log file's text, which the caller puts into txtLogContents before showing the
    /// window. The text box is read-only and scrolls both ways.
    /// </summary>
    public partial class LogViewer : Window
    {
        public LogViewer()
        {
            InitializeComponent();
        }
    }
}
