/*
 * Code-behind for a user control exposing a report command and two enable flags, one for creating
 * and one for opening a report, as dependency properties that a host sets or binds; each CLR
 * property only wraps GetValue and SetValue on its registered field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ScanOVAL.View.Controls.MainWindow
{
    public partial class OpenSaveReportControl
    {
        public OpenSaveReportControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The command defaults to null until the host binds or assigns one.
        /// </summary>
        public static readonly DependencyProperty HtmlReportCommandProperty =
            DependencyProperty.Register("HtmlReportCommand", typeof (ICommand), typeof (OpenSaveReportControl),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Keep this wrapper limited to GetValue and SetValue, because bindings update the property
        /// without calling it.
        /// </summary>
        public ICommand HtmlReportCommand
        {
            get { return (ICommand) GetValue(HtmlReportCommandProperty); }
            set { SetValue(HtmlReportCommandProperty, value); }
        }

        public static readonly DependencyProperty IsCreateReportEnabledProperty =
            DependencyProperty.Register("IsCreateReportEnabled", typeof (bool), typeof (OpenSaveReportControl),
                new UIPropertyMetadata(null));

        public bool IsCreateReportEnabled
        {
            get { return (bool) GetValue(IsCreateReportEnabledProperty); }
            set { SetValue(IsCreateReportEnabledProperty, value); }
        }

        public static readonly DependencyProperty IsOpenReportEnabledProperty =
            DependencyProperty.Register("IsOpenReportEnabled", typeof (bool), typeof (OpenSaveReportControl),
                new UIPropertyMetadata(null));

        public bool IsOpenReportEnabled
        {
            get { return (bool) GetValue(IsOpenReportEnabledProperty); }
            set { SetValue(IsOpenReportEnabledProperty, value); }
        }
    }
}
