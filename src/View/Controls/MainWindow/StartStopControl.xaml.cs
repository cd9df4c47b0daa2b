/*
 * Code-behind for a user control that takes start and stop scan commands plus separate enable
 * flags for starting and stopping audits as dependency properties. A hosting view binds them; the
 * control has no logic beyond registration, and each CLR property is a plain wrapper over GetValue
 * and SetValue, since WPF bindings bypass the wrapper.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ScanOVAL.View.Controls.MainWindow
{
    public partial class StartStopControl
    {
        public StartStopControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Start and stop are registered as two independent commands, each defaulting to null until
        /// assigned or bound.
        /// </summary>
        public static readonly DependencyProperty StartScanCommandProperty =
            DependencyProperty.Register("StartScanCommand", typeof(ICommand), typeof(StartStopControl),
                new UIPropertyMetadata(null));

        public ICommand StartScanCommand
        {
            get { return (ICommand)GetValue(StartScanCommandProperty); }
            set { SetValue(StartScanCommandProperty, value); }
        }

        public static readonly DependencyProperty StopScanCommandProperty =
            DependencyProperty.Register("StopScanCommand", typeof(ICommand), typeof(StartStopControl),
                new UIPropertyMetadata(null));

        public ICommand StopScanCommand
        {
            get { return (ICommand)GetValue(StopScanCommandProperty); }
            set { SetValue(StopScanCommandProperty, value); }
        }

        /// <summary>
        /// The start and stop flags are separate properties, so nothing here keeps them mutually
        /// exclusive; the host decides both values.
        /// </summary>
        public static readonly DependencyProperty IsStartPerformAuditsEnabledProperty =
            DependencyProperty.Register("IsStartPerformAuditsEnabled", typeof(bool), typeof(StartStopControl),
                new UIPropertyMetadata(null));

        public bool IsStartPerformAuditsEnabled
        {
            get { return (bool)GetValue(IsStartPerformAuditsEnabledProperty); }
            set { SetValue(IsStartPerformAuditsEnabledProperty, value); }
        }

        public static readonly DependencyProperty IsStopPerformAuditsEnabledProperty =
            DependencyProperty.Register("IsStopPerformAuditsEnabled", typeof(bool), typeof(StartStopControl),
                new UIPropertyMetadata(null));

        public bool IsStopPerformAuditsEnabled
        {
            get { return (bool)GetValue(IsStopPerformAuditsEnabledProperty); }
            set { SetValue(IsStopPerformAuditsEnabledProperty, value); }
        }
    }
}
