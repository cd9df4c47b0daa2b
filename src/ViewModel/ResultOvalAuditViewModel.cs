/*
 * Holds a busy flag and the current ScanResultModelView for the audit result view, starting with
 * an empty one. Both setters store through ViewModelBase.SetProperty, which is given a lambda
 * naming the property that changed.
 */
using ScanOVAL.Framework;

namespace ScanOVAL.ViewModel
{
    public class ResultOvalAuditViewModel : ViewModelBase
    {
        private bool _isBusy;
        private ScanResultModelView _scanResult;

        public ResultOvalAuditViewModel()
        {
            _scanResult = new ScanResultModelView();
        }

        public bool IsBusy
        {
            get { return _isBusy; }

            set
            {
                SetProperty(ref _isBusy, value, () => IsBusy);
            }
        }

        public ScanResultModelView ScanResult
        {
            get { return _scanResult; }
            set
            {
                SetProperty(ref _scanResult, value, () => ScanResult);
            }
        }
    }
}
