using System.Windows;


namespace ScanOVAL.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            // Builds the window defined in MainWindow.xaml.
            InitializeComponent();
        }
    }
}
