/*
 * Code-behind for a scan-result view that forwards its ScanResult dependency property to the view
 * model taken from its markup's DataContext, and handles hyperlink clicks, a grid double click and
 * list selection. Setting ScanResult on the control is how result data reaches that view model.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using ScanOVAL.Model;
using ScanOVAL.ViewModel;

namespace ScanOVAL.View.Controls.ScanResults
{
    public partial class ResultOvalAuditView
    { 
        private readonly ResultOvalAuditViewModel _vm;

        public ResultOvalAuditView()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates rootDock and its DataContext from the
            // markup.
            _vm = (ResultOvalAuditViewModel)rootDock.DataContext;
        }

        public static readonly DependencyProperty ScanResultProperty =
            DependencyProperty.Register("ScanResult", typeof(ScanResultModelView), typeof(ResultOvalAuditView),
                new PropertyMetadata(null, OnScanResultSet));

        public ScanResultModelView ScanResult
        {
            get { return (ScanResultModelView)GetValue(ScanResultProperty); }
            set { SetValue(ScanResultProperty, value); }
        }

        private static void OnScanResultSet(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var me = (ResultOvalAuditView) d;
            // Runs only when the value changes; anything that is not a ScanResultModelView reaches
            // the view model as null.
            me._vm.ScanResult = e.NewValue as ScanResultModelView;
        }

        #region Event Handlers

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            HyperLinkHelper.GoToHyperLink(e.Uri.AbsoluteUri);
            // Marking the event handled keeps WPF from running its own navigation as well.
            e.Handled = true;
        }

        private void AuditsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            _vm.ScanResult.IsExpanded = !_vm.ScanResult.IsExpanded;
        }
        // разрешить выделение только одного элемента из списка
        private void listBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count <= 0) return;

            object selectedItem = e.AddedItems[0];
            IList selectedItems = listBox.SelectedItems;

            // Walks backward so removals don't shift indices still to be visited; e.g. with A and
            // B selected and C added, B then A are removed, leaving only C. If several items
            // arrive at once, only the first of them is kept.
            for (int i = selectedItems.Count - 1; i >= 0; i--)
            {
                if (selectedItems[i] != selectedItem)
                {
                    selectedItems.Remove(selectedItems[i]);
                }
            }
        }
        #endregion
    }
}
