using ScanOVAL.ViewModel;

namespace ScanOVAL.View
{
    /// <summary>
    /// Shows the versions, the install id and the vendor.
    /// </summary>
    public partial class AboutWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
            DataContext = new AboutWindowViewModel();
        }
    }
}
