/*
 * Edits the list of OVAL files for a scan: the caller's files are copied into an observable
 * working collection that the add, remove and clear commands change, and Apply copies that
 * collection into OvalFileItems, the list callers read as the result. Until Apply runs,
 * OvalFileItems keeps the files passed to the constructor, so edits made without Apply never reach
 * it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using ScanOVAL.Framework;
using ScanOVAL.Framework.WPF;
using ScanOVAL.Model;
using ScanOVAL.Resources;

namespace ScanOVAL.ViewModel
{
    public class FileListViewModel : ViewModelBase
    {
        readonly Settings _settings;

        public FileListViewModel(Settings settings, List<OvalFileItem> ovalFiles)
        {
            _settings = settings;

            // In the designer the working list shows sample folders, while OvalFileItems is still
            // built from ovalFiles below.
            if (IsInDesignMode)
            {
                InnerOvalFileItems = new ObservableCollection<OvalFileItem>
                {
                    new OvalFileItem(@"C:\Windows\System32"),
                    new OvalFileItem(@"C:\Program Files"),
                    new OvalFileItem(@"C:\Program Files(x86)")
                };
            }
            else
            {
                InnerOvalFileItems = new ObservableCollection<OvalFileItem>(ovalFiles);
            }

            // A separate copy, so changes to the working collection don't touch it before Apply.
            OvalFileItems = new List<OvalFileItem>(ovalFiles);
        }

        public List<OvalFileItem> OvalFileItems { get; private set; }

        public ObservableCollection<OvalFileItem> InnerOvalFileItems { get; private set; }

        RelayCommand _addFileCommand;
        public ICommand AddFileCommand
        {
            get { return _addFileCommand ?? (_addFileCommand = new RelayCommand(AddFile)); }
        }

        RelayCommand<OvalFileItem> _removeItemCommand;
        public ICommand RemoveItemCommand
        {
            get { return _removeItemCommand ?? (_removeItemCommand = new RelayCommand<OvalFileItem>(RemoveFile)); }
        }

        RelayCommand _removeAllCommand;
        public ICommand RemoveAllCommand
        {
            get { return _removeAllCommand ?? (_removeAllCommand = new RelayCommand(RemoveAll)); }
        }

        RelayCommand _applyCommand;
        public ICommand ApplyCommand
        {
            get { return _applyCommand ?? (_applyCommand = new RelayCommand(Apply)); }
        }

        void AddFile()
        {
            using (var fileDialog = new OpenFileDialog())
            {
                fileDialog.Filter = "XML files|*.xml";
                fileDialog.Multiselect = true;
                fileDialog.RestoreDirectory = true;

                if (fileDialog.ShowDialog() == DialogResult.OK)
                {
                    var ovalFiles = fileDialog.FileNames.ToList();
                    Logger.Info(Resource.Logger_UserSelectOVALDef, string.Join(", ", ovalFiles.Select(a => $"\"{a}\"")));

                    // Duplicates are found by exact, case-sensitive comparison of Path, so paths
                    // differing only in letter case are both added; each new item is added before
                    // the next check, so a path already present is skipped.
                    ovalFiles.ForEach(f =>
                    {
                        if (InnerOvalFileItems.All(fi => fi.Path != f))
                        {
                            InnerOvalFileItems.Add(new OvalFileItem(f));
                        }
                    });
                }
            }
        }

        void RemoveFile(OvalFileItem fileItem)
        {
            // Removing an item that is not in the collection does nothing.
            InnerOvalFileItems.Remove(fileItem);
        }

        void RemoveAll()
        {
            InnerOvalFileItems.Clear();
        }

        void Apply()
        {
            // Replaces OvalFileItems with a fresh snapshot; later edits to the working collection
            // are not reflected until Apply runs again.
            OvalFileItems = InnerOvalFileItems.ToList();
        }
    }
}
