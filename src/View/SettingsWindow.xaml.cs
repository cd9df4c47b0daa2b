namespace ScanOVAL.View
{
    /// <summary>
    /// Edits the options and folders; saving goes through SettingsWindowViewModel.
    /// </summary>
    public partial class SettingsWindow
    {
        public SettingsWindow()
        {
            InitializeComponent();
        }
    }
}
