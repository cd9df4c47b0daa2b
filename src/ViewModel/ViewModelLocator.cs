using ScanOVAL.Model;
using ScanOVAL.ViewModel;

namespace ScanOVAL.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        private static MainViewModel _main;

        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
        }

        /// <summary>
        /// One Settings instance is created per process and shared by every view model the locator
        /// hands out.
        /// </summary>
        static ViewModelLocator()
        {
            Settings = new Settings();
        }

        public static Settings Settings { get; }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public static MainViewModel MainStatic
        {
            get
            {
                // Lazy creation is not locked, so the first access is expected on the UI thread.
                if (_main == null)
                {
                    CreateMain();
                }
                return _main;
            }
        }

        public MainViewModel MainViewModel => MainStatic;

        /// <summary>
        /// Settings and file list view models are new on every binding access, while the main view
        /// model is a single shared instance.
        /// </summary>
        public SettingsWindowViewModel SettingsViewModel => new SettingsWindowViewModel(Settings);

        public IssueViewModel IssueViewModel => new IssueViewModel();

        /// <summary>
        /// Touching this property creates the main view model if it does not exist yet.
        /// </summary>
        public FileListViewModel FileListViewModel => new FileListViewModel(Settings, MainViewModel.OvalFiles);

        /// <summary>
        /// Provides a deterministic way to create the Main property.
        /// </summary>
        public static void CreateMain()
        {
            if (_main == null)
            {
                _main = new MainViewModel(Settings);
            }
        }
    }
}
