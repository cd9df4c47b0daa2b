using System.Windows;

namespace ScanOVAL.View
{
    /// <summary>
    /// Edits the list of loaded definition files; the caller reads the applied list after
    /// ShowDialog returns.
    /// </summary>
    public partial class FileListWindow
    {
        public FileListWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Apply also closes the window; the button's command applies the list.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
