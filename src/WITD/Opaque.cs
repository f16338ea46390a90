namespace WITD
{
    using System;
    using System.Windows;
    using System.Windows.Interop;

    /// <summary>
    /// A borderless, semi-transparent window that a window lays over itself while a dialog or a
    /// long call runs. The window that covers itself sets its size, position and cursor, and
    /// shows and hides it; it is also the Owner of the dialogs that window opens.
    /// </summary>
    public partial class Opaque : Window
    {
        /// <summary>
        /// The window handle is created here, without showing the window, so the overlay can be
        /// made the Owner of dialogs before it is first shown. parent is the window to be covered.
        /// It is not made this window's Owner, because it is usually still in its own constructor
        /// and has no handle yet. The overlay is closed when parent closes, so that no hidden
        /// window is left open.
        /// </summary>
        public Opaque(Window parent)
        {
            InitializeComponent();
            new WindowInteropHelper(this).EnsureHandle();

            parent.Closed += Parent_Closed;
        }

        private void Parent_Closed(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
