/*
 * Code-behind for a user control that exposes an open-files command, a file or folder name and an
 * open-enabled flag as dependency properties, so a hosting view can supply them through XAML or
 * bindings; the constructor only loads the control's markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ScanOVAL.View.Controls.MainWindow
{
    public partial class FileOpenControl
    {
        public FileOpenControl()
        {
            InitializeComponent();
        }

        #region Dependency Properties

        /// <summary>
        /// Registered with a null default, so the control holds no command until one is assigned or
        /// bound.
        /// </summary>
        public static readonly DependencyProperty OpenFilesCommandProperty =
            DependencyProperty.Register("OpenFilesCommand", typeof (ICommand), typeof (FileOpenControl),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Bindings and XAML write the value through SetValue directly, so logic added to this
        /// wrapper would not run for them.
        /// </summary>
        public ICommand OpenFilesCommand
        {
            get { return (ICommand) GetValue(OpenFilesCommandProperty); }
            set { SetValue(OpenFilesCommandProperty, value); }
        }

        #endregion // Dependency Properties

        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty FileOrFolderNameProperty =
          DependencyProperty.Register("FileOrFolderName", typeof(string), typeof(FileOpenControl),
              new PropertyMetadata(string.Empty));

        public string FileOrFolderName
        {
            get { return (string)GetValue(FileOrFolderNameProperty); }
            set { SetValue(FileOrFolderNameProperty, value); }
        }

        public static readonly DependencyProperty IsOpenOvalEnabledProperty =
            DependencyProperty.Register("IsOpenOvalEnabled", typeof(bool), typeof(FileOpenControl), new UIPropertyMetadata(null));

        public bool IsOpenOvalEnabled
        {
            get { return (bool)GetValue(IsOpenOvalEnabledProperty); }
            set { SetValue(IsOpenOvalEnabledProperty, value); }
        }
    }
}
