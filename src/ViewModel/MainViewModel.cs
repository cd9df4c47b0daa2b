/*
 * Drives the main window of an OVAL scanner: it loads OVAL definition files into audit items,
 * evaluates them against the local system, and writes or reads back reports. Each user action runs
 * as a command that first sets the busy and Can* flags through a *Started helper, does its work on
 * a background task or pool thread, and restores the flags through the matching *Stopped helper.
 * OvalFiles and ScanResult.SourceAuditItems are the shared state: loading fills both, an audit
 * writes each item's result back onto the same objects, and reports and saved CSV files are built
 * from or matched against them. Auditing is first enabled by a load that leaves items, and report
 * creation is enabled by an audit that ran over items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Scap.Api;
using Scap.Bridge;
using Scap.Bridge.Oval.Model;
using ScanOVAL.Additions;
using ScanOVAL.Additions.EmbeddedResources;
using ScanOVAL.Framework;
using ScanOVAL.Framework.WPF;
using ScanOVAL.Model;
using ScanOVAL.Model.Enums;
using ScanOVAL.Resources;
using ScanOVAL.View;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace ScanOVAL.ViewModel
{
    /// <summary>
    /// Holds the state the main window binds to. Every settable property goes through SetProperty,
    /// so bound controls and command predicates see changes; the background work started here also
    /// writes to ScanResult and to these flags, and its dialogs are raised on the UI context
    /// through task continuations or the dispatcher.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        #region Fields
        /// <summary>
        /// File name offered in the save dialogs: {0} is the short date of ScanResult.StopScanDate
        /// and {1} is the report GUID.
        /// </summary>
        private const string ReportFileName = "ScanOval_Report_{0}_{1}";
        /// <summary>
        /// Settings given to the constructor; read for the data, reports, temp and XSD folders and
        /// for the switches that choose validation and extra output files.
        /// </summary>
        private readonly Settings _settings;
        
        /// <summary>
        /// A new source is made for each audit run in StartPerformAudits; StopPerformAudits cancels
        /// the one from the latest run.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        /// <summary>
        /// Starting folder for the open dialog; it begins at the data folder and afterwards follows
        /// the folder of the first file picked.
        /// </summary>
        private string _initialOvalDirectory;
        private ScanResultModelView _scanResult;

        private string _fileOrFolderOvalSigName;
        private bool _isStopPerformAuditsEnabled;
        private bool _isStartPerformAuditsEnabled;

        private bool _canCreateReport;
        private bool _canOpenOvalFiles;
        private bool _canChangeSettings;
        private bool _canOpenReport;
        private bool _isBusy;

        private bool _onlyDetected;

        /// <summary>
        /// Filled from DisplayModeItem.Items in the constructor, and its first entry is the initial
        /// selection.
        /// </summary>
        private DisplayModeItem[] _allDisplayModes;
        private DisplayModeItem _selectedDisplayMode;

        /// <summary>
        /// Each command is created on first access of its property and then reused.
        /// </summary>
        private RelayCommand _exitCommand;
        private RelayCommand _showAboutWindowCommand;
        private RelayCommand _showSettingsWindowCommand;
        
        private RelayCommand _startPerformAuditsCommand;
        private RelayCommand _createCsvReportCommand;
        private RelayCommand _createHtmlReportCommand;
        private RelayCommand _stopPerformAuditsCommand;

        private RelayCommand _openFilesCommand;
        private RelayCommand _openSavedReportCommand;

        /// <summary>
        /// Turns a list of references into one string: each reference is written with the pattern,
        /// where {0} is the RefId, {1} the Reference and {2} the Source, all HTML-encoded, and the
        /// pieces are joined with the delimiter. With pattern "{0}", delimiter "&lt;br/&gt;" and
        /// two references whose ids are A and B, the result is "A&lt;br/&gt;B"; an empty list gives
        /// an empty string.
        /// </summary>
        private static readonly Func<string, string, List<AuditReference>, string> BuildReferences = (pattern, delimiter, refs) => string.Join(delimiter, refs.Select(p => string.Format(pattern, WebUtility.HtmlEncode(p.RefId), WebUtility.HtmlEncode(p.Reference), WebUtility.HtmlEncode(p.Source))));
        #endregion


        #region Properties

        #region Properties services

        /// <summary>
        /// Files whose definitions are loaded; LoadFiles adds to it, UnloadFiles removes from it,
        /// and an audit walks it in order. The property is get-only, so the list object itself
        /// stays the same.
        /// </summary>
        public List<OvalFileItem> OvalFiles { get; }

        #endregion

        #region Properties CheckedList content

        public ScanResultModelView ScanResult
        {
            get { return _scanResult; }
            // Holds the audit items and the view state; many setters and helpers below dereference
            // it.
            set { SetProperty(ref _scanResult, value, () => ScanResult); }
        }

        #endregion

        /// <summary>
        /// Text shown for the loaded set: a single path, a count message for several files, or
        /// empty while loading or with none loaded.
        /// </summary>
        public string FileOrFolderOvalSigName
        {
            get { return _fileOrFolderOvalSigName; }
            set { SetProperty(ref _fileOrFolderOvalSigName, value, () => FileOrFolderOvalSigName); }
        }

        public bool IsStopPerformAuditsEnabled
        {
            get { return _isStopPerformAuditsEnabled; }
            set { SetProperty(ref _isStopPerformAuditsEnabled, value, () => IsStopPerformAuditsEnabled); }
        }

        public bool IsStartPerformAuditsEnabled
        {
            get { return _isStartPerformAuditsEnabled; }
            set { SetProperty(ref _isStartPerformAuditsEnabled, value, () => IsStartPerformAuditsEnabled); }
        }

        public bool CanCreateReport
        {
            get { return _canCreateReport; }
            set
            {
                // The group-by-product option follows report availability. This dereferences
                // ScanResult, so ScanResult must exist before this flag is first set.
                ScanResult.IsCanGroupByProduct = value;
                SetProperty(ref _canCreateReport, value, () => CanCreateReport);
            }
        }

        public bool CanOpenOvalFiles
        {
            get { return _canOpenOvalFiles; }
            set { SetProperty(ref _canOpenOvalFiles, value, () => CanOpenOvalFiles); }
        }

        public bool CanChangeSettings
        {
            get { return _canChangeSettings; }
            set { SetProperty(ref _canChangeSettings, value, () => CanChangeSettings); }
        }

        public bool CanOpenReport
        {
            get { return _canOpenReport; }
            set { SetProperty(ref _canOpenReport, value, () => CanOpenReport); }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                SetProperty(ref _isBusy, value, () => IsBusy);
                // IsReady is derived from IsBusy and has no setter, so its change is announced
                // here each time IsBusy is set.
                OnPropertyChanged(() => IsReady);
            }
        }

        public bool IsReady
        {
            get { return !IsBusy; }
        }

        public bool OnlyDetected
        {
            get { return _onlyDetected; }
            set { SetProperty(ref _onlyDetected, value, () => OnlyDetected); }
        }

        public DisplayModeItem[] AllDisplayModes
        {
            get { return _allDisplayModes; }
            set { SetProperty(ref _allDisplayModes, value, () => AllDisplayModes); }
        }

        public DisplayModeItem SelectedDisplayMode
        {
            get { return _selectedDisplayMode; }
            set
            {
                if (value != null)
                {
                    // The new mode is applied to the result view before it is stored. The null
                    // check on ScanResult matters in the constructor, which sets the first mode
                    // before ScanResult exists; a null mode is stored without being applied.
                    ScanResult?.Display(value.Type);
                }

                SetProperty(ref _selectedDisplayMode, value, () => SelectedDisplayMode);
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// The second argument of each RelayCommand is its CanExecute predicate, read from the
        /// flags above; the stop and open-report commands are built without one.
        /// </summary>
        public ICommand ExitCommand => _exitCommand ?? (_exitCommand = new RelayCommand(Application.Current.Shutdown));
        public ICommand ShowAboutWindowCommand => _showAboutWindowCommand ?? (_showAboutWindowCommand = new RelayCommand(ShowAboutWindow));
        public ICommand ShowSettingsWindowCommand => _showSettingsWindowCommand ?? (_showSettingsWindowCommand = new RelayCommand(ShowSettingsWindow, p => CanChangeSettings));
        public ICommand StartPerformAuditsCommand => _startPerformAuditsCommand ?? (_startPerformAuditsCommand = new RelayCommand(StartPerformAudits, p => IsStartPerformAuditsEnabled));
        public ICommand CreateCSVReportCommand => _createCsvReportCommand ?? (_createCsvReportCommand = new RelayCommand(CreateCsvReport, p => CanCreateReport));
        public ICommand CreateHtmlReportCommand => _createHtmlReportCommand ?? (_createHtmlReportCommand = new RelayCommand(CreateHtmlReport, p => CanCreateReport));
        public ICommand StopPerformAuditsCommand => _stopPerformAuditsCommand ?? (_stopPerformAuditsCommand = new RelayCommand(StopPerformAudits));

        public ICommand OpenFilesCommand => _openFilesCommand ?? (_openFilesCommand = new RelayCommand(OpenFiles, p => CanOpenOvalFiles));
        public ICommand OpenSavedReportCommand => _openSavedReportCommand ?? (_openSavedReportCommand = new RelayCommand(OpenSavedReport));

        #endregion

        /// <summary>
        /// Sets up the file list, display modes and result view, takes the data folder as the first
        /// open location, and ends in the start state.
        /// </summary>
        public MainViewModel(Settings settings)
        {
            _settings = settings;

            OvalFiles = new List<OvalFileItem>();
            AllDisplayModes = DisplayModeItem.Items;
            SelectedDisplayMode = AllDisplayModes.First();
            // Must come before Reset, which calls ScanResult.Reset and sets CanCreateReport, whose
            // setter touches ScanResult.
            ScanResult = new ScanResultModelView();
            _initialOvalDirectory = settings.DataFolderPath;

            Reset();
        }

        #region Private methods
        /// <summary>
        /// Locks the window for a load: the view returns to all items, reports and auditing are
        /// disabled, and the busy overlay shows the loading text. CanCreateReport is not turned
        /// back on after the load, so reports wait for a new audit.
        /// </summary>
        private void LoadOvalStarted()
        {
            SelectedDisplayMode = DisplayModeItem.All;
            ScanResult.IsTooltipActivated = false;
            IsBusy = true;
            CanOpenOvalFiles = false;
            CanCreateReport = false;
            CanOpenReport = false;
            IsStartPerformAuditsEnabled = false;
            ScanResult.WaitLoaderText = Resource.WaitLoaderText_Loading;
            ScanResult.IsCanGroupByRisk = false;
        }

        /// <summary>
        /// Unlocks the window after a load. Opening files is allowed again, but auditing,
        /// saved-report opening and risk grouping are turned back on only when at least one audit
        /// item is loaded, so an empty or failed load leaves them off.
        /// </summary>
        private void LoadOvalStopped()
        {
            SelectedDisplayMode = DisplayModeItem.All;
            IsBusy = false;
            CanOpenOvalFiles = true;

            if (ScanResult.SourceAuditItems != null && ScanResult.SourceAuditItems.Any())
            {
                CanOpenReport = true;
                IsStartPerformAuditsEnabled = true;
                ScanResult.IsCanGroupByRisk = true;
            }
        }

        /// <summary>
        /// With files already loaded, the file list window is shown and the difference between its
        /// list and OvalFiles gives files to add and remove; otherwise an open dialog picks files
        /// to add. Parsing runs on a background task, and the continuation runs on the
        /// synchronization context captured here, the UI one when the command fires.
        /// </summary>
        private void OpenFiles()
        {
            List<OvalFileItem> removedFiles, addedFiles;

            if (OvalFiles.Any())
            {
                var ofwnd = new FileListWindow {Owner = Application.Current.MainWindow};
                ofwnd.ShowDialog();

                var fwvm = ofwnd.DataContext as FileListViewModel;
                if (fwvm == null)
                {
                    Logger.Error($"{nameof(FileListViewModel)} is null.");
                    return;
                }

                // Except compares items by OvalFileItem's own equality, so an item the window kept
                // is neither added nor removed.
                addedFiles = fwvm.OvalFileItems.Except(OvalFiles).ToList();
                removedFiles = OvalFiles.Except(fwvm.OvalFileItems).ToList();
            }
            else
            {
                using (var dialog = new OpenFileDialog {Filter = @"XML files|*.xml", Multiselect = true, InitialDirectory = _initialOvalDirectory, RestoreDirectory = true})
                {
                    System.Windows.Forms.DialogResult result = dialog.ShowDialog();
                    if (result != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }
                    // The next dialog opens in the folder just used.
                    _initialOvalDirectory = Path.GetDirectoryName(dialog.FileName);
                    addedFiles = dialog.FileNames.Select(fn => new OvalFileItem(fn)).ToList();
                    removedFiles = new List<OvalFileItem>();
                }
            }

            // Nothing changed, for example the list window closed without edits, so the current
            // load and results stay as they are.
            if (!addedFiles.Any() && !removedFiles.Any())
            {
                return;
            }

            Logger.Info(Resource.Logger_UserSelectOVALDef, string.Join(", ", addedFiles.Select(a => "\"" + a.Path + "\"")));

            LoadOvalStarted();
            // Cleared now and rebuilt in the continuation from the final OvalFiles.
            FileOrFolderOvalSigName = string.Empty;

            var sw = Stopwatch.StartNew();


            // Maps a file name to the reason it could not be parsed; LoadFiles fills it and the
            // continuation shows it.
            var problemFiles = new Dictionary<string, string>();

            Task.Factory.StartNew(() =>
            {
                // Old results are dropped first because the item set is about to change. Removed
                // files are unloaded before new ones are loaded, since UnloadFiles rebuilds
                // SourceAuditItems from the remaining files and LoadFiles then appends to it.
                ScanResult.ResetAuditResult();
                UnloadFiles(removedFiles);
                LoadFiles(addedFiles, ref problemFiles);
                
            }).ContinueWith(t =>
            {
                sw.Stop();
                TimeSpan elapsed = TimeSpan.FromMilliseconds(sw.ElapsedMilliseconds);

                // A completed task can still have skipped files; they are listed in one dialog,
                // one line per file with its name and quoted reason, the trailing newline trimmed,
                // while the files that parsed stay loaded.
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    Logger.Info(Resource.Logger_OVALDefLoaded, string.Join(", ", OvalFiles.Select(of => "\"" + of.Path + "\"")), elapsed);

                    if (problemFiles.Any())
                    {
                        var errorWindow = new IssueView {Owner = Application.Current.MainWindow};
                        if (errorWindow.DataContext is IssueViewModel ivm)
                        {
                            ivm.SetInfo(Resource.ProblemLoadingContent, Resource.ProblemLoadingContentDesc);
                            ivm.Details = string.Join(Environment.NewLine, problemFiles.Select(pf => $"{pf.Key}: \"{pf.Value}\"")).TrimEnd(Environment.NewLine.ToCharArray());
                            ivm.ShowDetails = true;
                            errorWindow.ShowDialog();
                        }
                    }
                    
                    OvalFileItem ovalFile = OvalFiles.FirstOrDefault();
                    // No files give an empty string, one file gives its full path, and three files
                    // give "3 " followed by the loaded-files message and a period.
                    FileOrFolderOvalSigName = ovalFile == null ? string.Empty : OvalFiles.Count == 1 ? ovalFile.Path : $"{OvalFiles.Count} {Resource.FilesIsLoadedMessage}.";
                }
                else if (t.Status == TaskStatus.Faulted)
                {
                    // Flatten and InnerException pick the first inner exception out of the
                    // AggregateException; when there is none, the aggregate itself is logged and
                    // shown.
                    var exception = t.Exception?.Flatten().InnerException;
                    Logger.Error(exception ?? t.Exception, $"{Resource.OvalLoadingError}.");
                    var errorWindow = new IssueView { Owner = Application.Current.MainWindow };
                    var vm = errorWindow.DataContext as IssueViewModel;
                    if (vm != null)
                    {
                        vm.SetException(exception ?? t.Exception, Resource.OvalLoadingError);
                        errorWindow.ShowDialog();
                    }

                   
                }
                
                // Runs after either branch, so the window is unlocked whatever the outcome.
                LoadOvalStopped();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Parses each file with a fresh parser. A file that fails is recorded by its file name
        /// with the parser's reason and is not added to OvalFiles; a file that parses has each item
        /// tagged with its path, stored on the file and appended to SourceAuditItems before the
        /// file joins OvalFiles.
        /// </summary>
        private void LoadFiles(List<OvalFileItem> ovalFiles, ref Dictionary<string, string> problemFiles)
        {
            foreach (var ovalFile in ovalFiles)
            {
                var parser = new OvalDefinitionsParser(Resource.PublicKey, Resource.PublicKeyDranetor);
                if (!parser.TryParse(ovalFile.Path, out var parsedModel, out string problemReason))
                {
                    problemFiles.Add(Path.GetFileName(ovalFile.Path), problemReason);
                    continue;
                }

                foreach (var auditItemModel in parsedModel)
                {
                    // The path ties each item back to its definition file.
                    auditItemModel.OvalDefPath = ovalFile.Path;
                    ovalFile.AuditItems.Add(auditItemModel);
                }
                ScanResult.SourceAuditItems.AddRange(ovalFile.AuditItems);

                OvalFiles.Add(ovalFile);
            }
        }

        /// <summary>
        /// Null or empty input returns at once and leaves SourceAuditItems as is. Otherwise the
        /// flat list is cleared and rebuilt from the files still in OvalFiles, so it holds exactly
        /// the items of the files that remain.
        /// </summary>
        private void UnloadFiles(List<OvalFileItem> ovalFiles)
        {
            if (ovalFiles == null || !ovalFiles.Any())
            {
                return;
            }

            ScanResult.SourceAuditItems.Clear();
            foreach (OvalFileItem file in ovalFiles)
            {
                // The removed file object is emptied too, so it no longer holds items.
                file.AuditItems.Clear();
                OvalFiles.Remove(file);
            }

            ScanResult.SourceAuditItems.AddRange(OvalFiles.SelectMany(of => of.AuditItems).ToList());
        }

        /// <summary>
        /// Locks file and report opening while a saved report is read; auditing and report creation
        /// flags are left as they are.
        /// </summary>
        private void OpenSavedReportStarted()
        {
            CanOpenOvalFiles = false;
            CanOpenReport = false;
            ScanResult.WaitLoaderText = Resource.WaitLoaderText_Loading;
            IsBusy = true;
        }

        /// <summary>
        /// Releases what OpenSavedReportStarted locked; it is called at the end of
        /// OpenSavedReportAsync on success and by the fault continuation otherwise.
        /// </summary>
        private void OpenSavedReportStopped()
        {
            CanOpenReport = true;
            CanOpenOvalFiles = true;
            IsBusy = false;
        }

        /// <summary>
        /// Lets the user pick a CSV report in the reports folder and applies its stored results to
        /// the loaded items; cancelling the dialog changes nothing.
        /// </summary>
        private void OpenSavedReport()
        {
            using (var dlg = new OpenFileDialog {Filter = @"CSV files|*.csv", InitialDirectory = _settings.ReportsFolderPath})
            {
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    OpenSavedReportStarted();

                    // Every item is marked not evaluated before the read, so items the report does
                    // not mention end up unevaluated instead of keeping an earlier run's state.
                    foreach (var item in ScanResult.SourceAuditItems)
                    {
                        item.IsEvaluated = false;
                    }

                    // The file is read on a background task. A failure is logged and shown on the UI
                    // context, and the controls are unlocked again.
                    Task.Factory.StartNew(() =>
                    {
                        OpenSavedReportAsync(dlg.FileName);
                    }).ContinueWith(t =>
                    {
                        var exception = t.Exception.Flatten().InnerException;
                        Logger.Error(exception, exception.Message);
                        var errorWindow = new IssueView { Owner = Application.Current.MainWindow };
                        if (errorWindow.DataContext is IssueViewModel vm)
                        {
                            vm.SetException(exception);
                            errorWindow.ShowDialog();
                        }
                        OpenSavedReportStopped();
                    }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());

                    // Logged as soon as the read is queued, before it finishes.
                    Logger.Info(Resource.Logger_UserOpenSavedReport, dlg.FileName);
                }
            }
        }

        /// <summary>
        /// Runs on a background task. Each line of the file becomes a CSVReportModel, and lines it
        /// cannot parse are skipped. Each loaded item then takes the result of the first parsed
        /// line with the same definition id and version; items with no match keep the not-evaluated
        /// state set by the caller.
        /// </summary>
        private void OpenSavedReportAsync(string fileName)
        {
            var allReportModels = new List<CSVReportModel>();

            using (TextReader txtReader = File.OpenText(fileName))
            {
                string line;
                while ((line = txtReader.ReadLine()) != null)
                {
                    var reportModel = new CSVReportModel(line);
                    if (!reportModel.IsSuccessParsed)
                    {
                        continue;
                    }

                    allReportModels.Add(reportModel);
                }
            }

            int restoredItemsCount = 0;
            foreach (var auditItem in ScanResult.SourceAuditItems)
            {
                // Id and version must both match, so a line saved for another version of a
                // definition leaves that item unevaluated.
                var reportModel = allReportModels.FirstOrDefault(p => p.DefId == auditItem.Id && p.Version == auditItem.Version);
                if(reportModel == null)
                {
                    continue;
                }

                auditItem.ScanResult = reportModel.ScanResult;
                auditItem.IsEvaluated = true;
                restoredItemsCount++;
            }

            // With 10 loaded items, 12 parsed lines and 7 matches, this logs 10, 12 and 7.
            Logger.Info(Resource.Logger_SavedReportLoaded, ScanResult.SourceAuditItems.Count, allReportModels.Count, restoredItemsCount);
            
            OpenSavedReportStopped();
        }

        private void ShowAboutWindow()
        {
            // Modal window owned by the main window, as is the settings window below.
            new AboutWindow { Owner = Application.Current.MainWindow }.ShowDialog();
        }
        
        private void ShowSettingsWindow()
        {
            new SettingsWindow { Owner = Application.Current.MainWindow }.ShowDialog();
        }

        /// <summary>
        /// Start state: results cleared, files and settings open, auditing, stopping and report
        /// creation off.
        /// </summary>
        private void Reset()
        {
            ScanResult.Reset();
            CanChangeSettings = true;
            CanOpenOvalFiles = true;
            CanCreateReport = false;
            IsStartPerformAuditsEnabled = false;
            IsStopPerformAuditsEnabled = false;
        }

        /// <summary>
        /// Locks the window while a report is written; the flags are released by
        /// CreateReportsStopped from the worker thread.
        /// </summary>
        private void CreateReportsStarted()
        {
            ScanResult.WaitLoaderText = Resource.WaitLoaderText_Processing;
            IsBusy = true;
            CanOpenReport = false;
            CanCreateReport = false;
            CanOpenOvalFiles = false;
        }

        private void CreateReportsStopped()
        {
            IsBusy = false;
            CanOpenReport = true;
            CanCreateReport = true;
            CanOpenOvalFiles = true;
        }

        /// <summary>
        /// Asks for a target path and hands the work to a pool thread. A new report GUID is made
        /// before the dialog, even if it is cancelled, and is part of the offered name; the
        /// creation time is set only when a path is chosen.
        /// </summary>
        private void CreateHtmlReport()
        {
            using (var saveFileDialog = new SaveFileDialog())
            {
                ScanResult.ReportGuid = Guid.NewGuid();
                saveFileDialog.Filter = @"HTML Report|*.html";
                // Dots in the date become underscores, so a date written with dots adds no dots to
                // the suggested name.
                saveFileDialog.FileName = string.Format(ReportFileName, ScanResult.StopScanDate.Date.ToShortDateString().Replace(".", "_"), ScanResult.ReportGuid);
                saveFileDialog.InitialDirectory = _settings.ReportsFolderPath;
                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ScanResult.ReportCreatedDate = DateTime.Now;

                    CreateReportsStarted();

                    // TargetAudits is the set the view shows now and AllAudits is every loaded
                    // item; both are copied into new lists here before the pool thread reads them.
                    var dto = new CreateReportsDto
                    {
                        TargetAudits = ScanResult.GetViewedAuditItems().ToList(),
                        AllAudits = ScanResult.SourceAuditItems.ToList(),
                        FileName = saveFileDialog.FileName,
                        ReportType = ReportType.HtmlReport,
                    };
                    Logger.Info(Resource.Logger_UserStartCreatingHTMLReport);

                    System.Threading.ThreadPool.QueueUserWorkItem(CreateReportCallback, dto);
                }
            }
        }

        /// <summary>
        /// Same flow as the HTML report, except that the suggested name keeps the date text
        /// unchanged and the creation time is not set.
        /// </summary>
        private void CreateCsvReport()
        {
            using (var saveFileDialog = new SaveFileDialog())
            {
                ScanResult.ReportGuid = Guid.NewGuid();
                saveFileDialog.Filter = @"CSV Report|*.csv";
                saveFileDialog.FileName = string.Format(ReportFileName, ScanResult.StopScanDate.Date.ToShortDateString(), ScanResult.ReportGuid);
                saveFileDialog.InitialDirectory = _settings.ReportsFolderPath;
                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    CreateReportsStarted();

                    var parameters = new CreateReportsDto
                    {
                        TargetAudits = ScanResult.GetViewedAuditItems().ToList(),
                        AllAudits = ScanResult.SourceAuditItems.ToList(),
                        FileName = saveFileDialog.FileName,
                        ReportType = ReportType.CsvReport,
                    };
                    Logger.Info(Resource.Logger_UserStartCreatingCSVReport);

                    System.Threading.ThreadPool.QueueUserWorkItem(CreateReportCallback, parameters);
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread. It writes the chosen report type and, on success, shows a dialog
        /// on the UI thread offering to open the saved file. A null state is logged and leaves
        /// isSuccess false; a report type other than HTML or CSV throws. CreateReportsStopped is
        /// called on this thread.
        /// </summary>
        private void CreateReportCallback(object state)
        {
            var dto = state as CreateReportsDto;
            if (dto == null)
            {
                Logger.Error(new NullReferenceException(), @"dto is null");
            }

            bool isSuccess = false;
            if (dto != null)
                switch (dto.ReportType)
                {
                    case ReportType.HtmlReport:
                        isSuccess = CreateHtmlReport(dto);
                        break;

                    case ReportType.CsvReport:
                        isSuccess = CreateCsvReport(dto);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

            if (isSuccess)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    DialogBox.Show(Application.Current.MainWindow, Resource.DboxMsg_OpenSavedReport, null, Resource.DboxMsg_ReportSaved, null, new Uri(dto.FileName), Resource.DboxMsg_OpenReport);
                }));
            }

            CreateReportsStopped();
        }

        /// <summary>
        /// Writes one line per item of AllAudits, so the CSV holds every loaded item and not only
        /// those in the current view.
        /// </summary>
        private bool CreateCsvReport(CreateReportsDto dto)
        {
            var sw = Stopwatch.StartNew();
            // The file is opened for writing in advance, and created empty if it is missing, so
            // that a path that cannot be written, or a file another program holds, is reported
            // in a dialog rather than as an exception from the writer below.
            {
                try
                {
                    File.Open(dto.FileName, FileMode.OpenOrCreate, FileAccess.Write).Close();
                }
                catch (Exception e)
                {
                    Logger.Error(e, Resource.Logger_CantCreateFileError, dto.FileName);
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        DialogBox.Show(Application.Current.MainWindow, string.Format(Resource.Logger_CantCreateFileError, dto.FileName), Resource.DboxCaption_Error, Resource.DboxCaption_Error);
                    }));
                    return false;
                }
            }

            // CreateText truncates any existing file, so nothing of an older, longer report
            // remains.
            using (TextWriter csvWriter = File.CreateText(dto.FileName))
            {
                foreach (var auditItem in dto.AllAudits)
                {
                    var reportModel = new CSVReportModel(auditItem);
                    csvWriter.WriteLine(reportModel.ToString());
                }
            }

            sw.Stop();
            TimeSpan t = TimeSpan.FromMilliseconds(sw.ElapsedMilliseconds);
            // Returns true only after the whole file is written; an exception from the writer
            // itself goes to the caller on the pool thread.
            Logger.Info(Resource.Logger_CSVReportCreated, dto.FileName, dto.AllAudits.Count, t);

            return true;
        }

        /// <summary>
        /// Builds the HTML from an embedded template: the detected-items table, the detailed list
        /// and the severity statistics are filled in turn, then each common-field placeholder is
        /// replaced and the result overwrites the file. Returns false without writing when the file
        /// cannot be opened or the template is missing or empty.
        /// </summary>
        private bool CreateHtmlReport(CreateReportsDto dto)
        {
            var sw = Stopwatch.StartNew();
            // Opened for writing in advance, as for the CSV report.
            {
                try
                {
                    File.Open(dto.FileName, FileMode.OpenOrCreate, FileAccess.Write).Close();
                }
                catch (Exception e)
                {
                    Logger.Error(e, Resource.Logger_CantCreateFileError, dto.FileName);
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        DialogBox.Show(Application.Current.MainWindow, string.Format(Resource.Logger_CantCreateFileError, dto.FileName), Resource.DboxCaption_Error, Resource.DboxCaption_Error);
                    }));
                    return false;
                }
            }

            string htmlContent = null;
            try
            {
                // A read error is logged here and then handled by the empty-content check below.
                using (Stream stream = ExecutingResources.GetStream("HtmlReportTemplate.html"))
                using (StreamReader sr = new StreamReader(stream))
                {
                    htmlContent = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, Resource.Logger_CoudntLoadTemplateForHTMLReport);
            }

            if (string.IsNullOrEmpty(htmlContent))
            {
                Logger.Error(Resource.Logger_CoudntLoadTemplateForHTMLReport);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    DialogBox.Show(Application.Current.MainWindow, Resource.Logger_CoudntLoadTemplateForHTMLReport, Resource.DboxCaption_Error, Resource.DboxCaption_Error);
                }));
                return false;
            }
            
            // The stat table is filled after the item tables, and the common fields come last; the
            // total row writes the {Report_TotalTitle} placeholder, which the common-field pass
            // replaces when ReportCommonFields has a property of that name.
            htmlContent = FillVulnerabilitiesTblContent(htmlContent, dto);
            htmlContent = FillVulnerabilitiesListTblContent(htmlContent, dto);

            htmlContent = FillStatTblContent(htmlContent, dto);
            
            // Each public property of ReportCommonFields, built from ScanResult, fills the
            // placeholder made of its name in braces: a property named X replaces every "{X}" with
            // its value's ToString().
            var rcf = new ReportCommonFields(ScanResult);
            foreach (var p in typeof(ReportCommonFields).GetProperties().ToList())
            {
                var fieldDefine = $"{{{p.Name}}}";
                var fieldContent = typeof(ReportCommonFields).GetProperty(p.Name).GetValue(rcf, null).ToString();
                htmlContent = htmlContent.Replace(fieldDefine, fieldContent);
            }

            // false means overwrite, not append.
            using (var writer = new StreamWriter(dto.FileName, false))
            {
                writer.Write(htmlContent);
            }

            sw.Stop();
            TimeSpan t = TimeSpan.FromMilliseconds(sw.ElapsedMilliseconds);
            // The count logged is TargetAudits, the items in view when the report was started.
            Logger.Info(Resource.Logger_HTMLReportCreated, dto.FileName, dto.TargetAudits.Count, t);
            return true;
        }

        /// <summary>
        /// Builds the severity statistics from all loaded items. Each distinct level, in descending
        /// order of its value, gets one row with the number of items found true and the total at
        /// that level, and a total row follows. Example: 3 items at one level, 2 of them true, give
        /// counts 2 and 3.
        /// </summary>
        private static string FillStatTblContent(string htmlContent, CreateReportsDto dto)
        {
            var statGroups = dto.AllAudits.GroupBy(p => p.SeverityLevel).Select(p => p.Key).OrderByDescending(p => p).ToList();
            var trStatsInner = new StringBuilder();

            foreach (var severity in statGroups)
            {
                var foundedCount =
                    dto.AllAudits.Count(p => p.SeverityLevel == severity && p.ScanResult != null && p.ScanResult == ResultEnumeration.True);
                var ttlCount = dto.AllAudits.Count(p => p.SeverityLevel == severity);

                string trStatInner = ReportCommonFields.StatTablItem;

                trStatInner = trStatInner.Replace("{RowRiskColor}", severity.GetColorForSeverity().HexConverter());
                trStatInner = trStatInner.Replace("{RowRisk}", severity.SeverityLevelConvertToString());
                trStatInner = trStatInner.Replace("{FoundedCount}", foundedCount.ToString());
                trStatInner = trStatInner.Replace("{TtlCount}", ttlCount.ToString());
                // Для того чтобы неактуализированные (недоступные) подсвечивать отдельным фоном
                trStatInner = trStatInner.Replace("{RowRiskTdClass}", severity == SeverityLevel.NotAvailable ? "" : @"class='key'");
                trStatInner = trStatInner.Replace("{RowStatTrClass}", "");
                trStatsInner.Append(trStatInner);
            }

            // The total row reuses the row template with no risk color, a placeholder title filled
            // later and its own background style. Its counts cover all items, so they equal the
            // sums of the rows above.
            var trTotal = ReportCommonFields.StatTablItem;

            trTotal = trTotal.Replace("{RowRiskColor}", "");
            trTotal = trTotal.Replace("{RowRisk}", "{Report_TotalTitle}");
            trTotal = trTotal.Replace("{FoundedCount}", dto.AllAudits.Count(p => p.ScanResult != null && p.ScanResult == ResultEnumeration.True).ToString());
            trTotal = trTotal.Replace("{TtlCount}", dto.AllAudits.Count.ToString());
            trTotal = trTotal.Replace("{RowRiskTdClass}", "");
            trTotal = trTotal.Replace("{RowStatTrClass}", @"style='background-color: #EFF4FB;'");
            trStatsInner.Append(trTotal);
            htmlContent = htmlContent.Replace("{StatTableContent}", trStatsInner.ToString());
            return htmlContent;
        }

        /// <summary>
        /// Builds one detailed entry per item in view, found or not, ordered by descending
        /// severity. Text fields are HTML-encoded, identifiers come from BduIds through
        /// BuildReferences, and each reference from GetReferences gets its own filled template.
        /// </summary>
        private static string FillVulnerabilitiesListTblContent(string htmlContent, CreateReportsDto dto)
        {
            var vulListInner = new StringBuilder();
            var targetAudits = dto.TargetAudits.OrderByDescending(p => p.SeverityLevel).ToList();
            foreach (var audit in targetAudits)
            {
                string vulLiInner = ReportCommonFields.VulnerabilitiesListTbl_Item;

                vulLiInner = vulLiInner.Replace("{Report_Risk_Value}", audit.SeverityLevel.SeverityLevelConvertToString());

                // Pattern "{0}" keeps only each reference's id, one per line.
                string vulIds = BuildReferences("{0}", "<br/>", audit.BduIds);
                vulLiInner = vulLiInner.Replace("{BduId}", vulIds);

                vulLiInner = vulLiInner.Replace("{VulTitle}", WebUtility.HtmlEncode(audit.Title));
                vulLiInner = vulLiInner.Replace("{VulDescrText}", WebUtility.HtmlEncode(audit.Description));
                
                vulLiInner = vulLiInner.Replace("{VulRemediation}", WebUtility.HtmlEncode(audit.Remediation));
                vulLiInner = vulLiInner.Replace("{VulRiskColor}", audit.SeverityLevel.GetColorForSeverity().HexConverter());

                // NotAvailable items get no text color class, matching how the stat table treats
                // them.
                vulLiInner = vulLiInner.Replace("{VulRiskTextColor}", audit.SeverityLevel == SeverityLevel.NotAvailable ? "" : "vulnerabTC");

                var auditReferences = audit.GetReferences();
                var auditRefBuilder = new StringBuilder();
                foreach (var @ref in auditReferences)
                {
                    var referenceLi = ReportCommonFields.VulnerabilityReference_Item;
                    referenceLi = referenceLi.Replace("{Refid}", WebUtility.HtmlEncode(@ref.RefId));
                    referenceLi = referenceLi.Replace("{RefSource}", WebUtility.HtmlEncode(@ref.Source));
                    referenceLi = referenceLi.Replace("{Ref}", WebUtility.HtmlEncode(@ref.Reference));

                    auditRefBuilder.Append(referenceLi);
                }
                vulLiInner = vulLiInner.Replace("{ReferencesList}", auditRefBuilder.ToString());
                vulListInner.Append(vulLiInner);
            }
            htmlContent = htmlContent.Replace("{VulnerabilitiesListTableContent}", vulListInner.ToString());
            return htmlContent;
        }

        /// <summary>
        /// Builds the summary table of detected items: only items in view whose result is True,
        /// ordered by descending severity, one row each.
        /// </summary>
        private static string FillVulnerabilitiesTblContent(string htmlContent, CreateReportsDto dto)
        {
            var targetAudits = dto.TargetAudits.Where(p => p.ScanResult == ResultEnumeration.True).OrderByDescending(p => p.SeverityLevel).ToList();
            
            var trInner = new StringBuilder();

            for (int i = 0; i < targetAudits.Count; i++)
            {
                // Counting from one, every second row is even: i = 1, 3 and 5 give rows 2, 4 and 6
                // the "even" class, and the rest get none.
                var isEven = (i+1)%2 == 0;

              
                string trTbody = ReportCommonFields.VulnerabilitiesTbl_Item;
                
                trTbody = trTbody.Replace("{RowEvenClass}", isEven ? "even" : "");
                string bduIds = BuildReferences("{0}", "<br/>", targetAudits[i].BduIds);
                trTbody = trTbody.Replace("{RowBduId}", bduIds);
                var riskColor = targetAudits[i].SeverityLevel.GetColorForSeverity();
                trTbody = trTbody.Replace("{RowRiskColor}", riskColor.HexConverter());
                trTbody = trTbody.Replace("{RowRisk}", targetAudits[i].SeverityLevel.SeverityLevelConvertToString());
                trTbody = trTbody.Replace("{RowDescr}", WebUtility.HtmlEncode(targetAudits[i].Description));
                trTbody = trTbody.Replace("{VulRiskTextColor}", targetAudits[i].SeverityLevel == SeverityLevel.NotAvailable ? "" : "riskTextColor");

                // Details and products are listed one per line, each HTML-encoded; a null list
                // gives an empty cell.
                trTbody = trTbody.Replace("{RowFilePath}", targetAudits[i].Details != null ? String.Join("<br/>", targetAudits[i].Details.Select(d => WebUtility.HtmlEncode(d))) : "");
                trTbody = trTbody.Replace("{RowProducts}", targetAudits[i].Products != null ? String.Join("<br/>", targetAudits[i].Products.Select(pr => WebUtility.HtmlEncode(pr))) : "");
                // The row is marked hidden when both details and products are null or empty, since
                // it would have nothing to show.
                trTbody = (targetAudits[i].Details == null || !targetAudits[i].Details.Any()) && (targetAudits[i].Products == null || !targetAudits[i].Products.Any()) ? trTbody.Replace("{RowHidden}", "hidden") : trTbody.Replace("{RowHidden}", "");

                trInner.Append(trTbody);
            }
            htmlContent = htmlContent.Replace(@"{vulnerabilitiesTableContent}", trInner.ToString());
            return htmlContent;
        }
        
        /// <summary>
        /// Прогресс выполнения
        /// </summary>
        public bool ShowProgress
        {
            get
            {
                return _showProgress;
            }
            set
            {
                // An equal value returns early, so no change notice is raised.
                if (value == _showProgress)
                    return;
                SetProperty(ref _showProgress, value, () => ShowProgress);
            }
        }

        /// <summary>
        /// Progress of the current file as a float percentage; IncPercent adds to it and SetPercent
        /// overwrites it.
        /// </summary>
        private float _progressPercent;
        private bool _showProgress;
        /// <summary>
        /// Rounded for display, so 37.4 gives 37. It has no setter; SetPercent and IncPercent raise
        /// its change notice.
        /// </summary>
        public int ProgressValue => (int) Math.Round(_progressPercent);

        /// <summary>
        /// Останов аудита
        /// </summary>
        private void StopPerformAudits()
        {
            // Only signals the token of the current run. The running task sees it between files,
            // and the evaluator sees it through the registration in EvaluateOvalFile.
            _cancellationToken.Cancel();
        }

        /// <summary>
        /// Запуск аудита
        /// </summary>
        private void AuditStarted()
        {
            // Locks everything except stopping while an audit runs and shows the progress bar.
            SelectedDisplayMode = DisplayModeItem.All;
            IsBusy = true;
            ScanResult.IsExpanded = false;
            ScanResult.WaitLoaderText = Resource.WaitLoaderText_Processing;
            ShowProgress = true;
            CanCreateReport = false;
            IsStartPerformAuditsEnabled = false;
            IsStopPerformAuditsEnabled = true;
            CanOpenReport = false;
            CanOpenOvalFiles = false;
            CanChangeSettings = false;
            // Set without a change notice; the run loop calls SetPercent(0) before each file,
            // which raises it.
            _progressPercent = 0;
        }

        /// <summary>
        /// Останов аудита
        /// </summary>
        private void AuditStopped()
        {
            // The view switches to detected items when any item holds a result and shows all items
            // otherwise.
            SelectedDisplayMode = ScanResult.SourceAuditItems.Any(a => a.ScanResult != null) ? DisplayModeItem.OnlyDetected : DisplayModeItem.All;
            IsBusy = false;
            ShowProgress = false;
            // Auditing is enabled again and stopping disabled; report creation is not touched
            // here, since the run itself enables it when items exist.
            IsStartPerformAuditsEnabled = true;
            IsStopPerformAuditsEnabled = false;
            CanChangeSettings = true;
            CanOpenReport = true;
            CanOpenOvalFiles = true;
            SetPercent(0);
        }

        /// <summary>
        /// Метод, запускающий аудит
        /// </summary>
        private void StartPerformAudits()
        {
            // With schema checking on, the XSD folder is created if missing, and the run is
            // refused with an error dialog when the folder holds no .xsd files. A failure to
            // create the folder is only logged.
            if (_settings.IsCheckXSD)
            {
                if (!Directory.Exists(_settings.XsdFolderPath))
                {
                    try
                    {
                        Directory.CreateDirectory(_settings.XsdFolderPath);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                    }
                }

                if (Directory.GetFiles(_settings.XsdFolderPath, "*.xsd").Length == 0)
                {
                    Logger.Error(Resource.XSDFilesNotFoundInFolder, _settings.XsdFolderPath);
                    DialogBox.Show(Application.Current.MainWindow, string.Format(Resource.XSDFilesNotFoundInFolder, _settings.XsdFolderPath), Resource.DboxCaption_Error, Resource.DboxCaption_Error);
                    // Returns before AuditStarted, so no flag has changed yet.
                    return;
                }
            }

            AuditStarted();
            // Results of the previous run are cleared before the new run's dates and id are set.
            ScanResult.ResetAuditResult();

            ScanResult.StartScanDate = DateTime.Now;
            ScanResult.AssessmentGuid = Guid.NewGuid();
            // The token is also passed to StartNew, so a cancel before the task starts marks it
            // Canceled without running it.
            _cancellationToken = new CancellationTokenSource();
            Task.Factory.StartNew(() =>
            {
                Logger.Info(Resource.Logger_StartPerformAuditGUID, ScanResult.AssessmentGuid);
                string outputDir = Path.Combine(_settings.TempFolderPath, ScanResult.AssessmentGuid.ToString());
                // Files run in list order, with cancellation checked before each one. The
                // OperationCanceledException thrown here is not tied to the token, so the task
                // ends Faulted with that exception inside, which the continuation treats as a
                // cancel.
                for (int index = 0; index < OvalFiles.Count; index++)
                {
                    OvalFileItem ovalFile = OvalFiles[index];
                    if (_cancellationToken.Token.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }
                    SetPercent(0);
                    if (OvalFiles.Count > 1)
                    {
                        // Shown only for several files: the second of three shows the processing
                        // text, the quoted file name and "(2/3)".
                        ScanResult.WaitLoaderText = $@"{Resource.WaitLoaderText_Processing} ""{Path.GetFileName(ovalFile.Path)}"" ({index + 1}/{OvalFiles.Count})";
                    }

                    // Index -1 marks the only file, so its extra output files carry no number.
                    EvaluateOvalFile(ovalFile, outputDir, OvalFiles.Count <= 1 ? -1 : (index + 1));
                }

                ScanResult.StopScanDate = DateTime.Now;
                // Report creation is enabled from this worker when items exist. Detected items are
                // then counted per severity, highest value first, into ScanResultStatsList, the
                // first item is selected and the list is expanded.
                if (ScanResult.SourceAuditItems != null && ScanResult.SourceAuditItems.Any())
                {
                    CanCreateReport = true;

                    //Сортировка и выбор линии в ведомости в соответствии с результатом
                    ScanResult.SourceAuditItems.Where(a => a.ScanResult == ResultEnumeration.True)
                        .GroupBy(a => a.SeverityLevel)
                        .Select(a => new ScanResultStats { SeverityLevel = a.Key, Count = a.Count() })
                        .OrderByDescending(a => a.SeverityLevel)
                        .ToList()
                        .ForEach(a => ScanResult.ScanResultStatsList.Add(a));
                    ScanResult.SelectedAuditItem = ScanResult.SourceAuditItems[0];
                    ScanResult.IsExpanded = true;

                    // Logs the run id, the number of files, the number of items and the number of
                    // items found true.
                    Logger.Info(Resource.Logger_PerformAuditStopped, ScanResult.AssessmentGuid, OvalFiles.Count, ScanResult.SourceAuditItems.Count, ScanResult.SourceAuditItems.Count(i => i.ScanResult.HasValue && i.ScanResult.Value == ResultEnumeration.True));
                }
                else
                {
                    Logger.Info(Resource.Logger_PerformAuditStopped, ScanResult.AssessmentGuid, OvalFiles.Count, 0, 0);
                }
            }, _cancellationToken.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).ContinueWith(t =>
            {
                // Runs on the UI context. A cancel arrives either as a Canceled task or, when
                // thrown by the loop, as a Faulted one holding OperationCanceledException; both
                // are logged as a user cancel. Any other fault is shown in a dialog. Both paths
                // clear the partial results, and AuditStopped runs for every outcome.
                var exception = t.Exception?.Flatten().InnerException;
                if (t.Status == TaskStatus.Canceled || exception is OperationCanceledException)
                {
                    Logger.Info(Resource.Logger_UserCancelPerformAudit, ScanResult.AssessmentGuid, ScanResult.SourceAuditItems.Count, OvalFiles.Count);
                    ScanResult.ResetAuditResult();
                }
                else if (t.Status == TaskStatus.Faulted)
                {
                    Logger.Error(exception ?? t.Exception, $"{Resource.OvalEvaluatingError}.");
                    var errorWindow = new IssueView {Owner = Application.Current.MainWindow};
                    var vm = errorWindow.DataContext as IssueViewModel;
                    if (vm != null)
                    {
                        vm.SetException(exception ?? t.Exception, Resource.OvalEvaluatingError);
                        errorWindow.ShowDialog();
                    }

                    ScanResult.ResetAuditResult();
                }

                AuditStopped();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Проведение аудита
        /// </summary>
        /// <param name="index">Индекс запускаемого файла. -1 - если он единственный.</param>
        private void EvaluateOvalFile(OvalFileItem ovalFile, string outputDir, int index)
        {
            // Evaluates one file with a new evaluator that uses the XSD folder for schemas. The
            // status handler drives the progress bar while the file runs, and the cancellation
            // registration lets a running Evaluate see a stop request; both are removed in finally
            // blocks, so neither outlives this call.
            var ns = new Scap.Bridge.Oval.Schema.Ns(_settings.XsdFolderPath);
            var de = new DefinitionEvaluator(ns);
            de.Validator.SuppressWarnings = true;
            de.OvalStatusChanged += DefinitionEvaluatorOvalStatusChanged;

            try
            {
                // Cancelling the run sets the flag on this evaluator; disposing the registration
                // below detaches it, so a later cancel no longer touches this evaluator.
                var cancellationTokenRegistration = _cancellationToken.Token.Register(() => { de.IsCancellationRequested = true; });
                try
                {
                    // Prefix for the extra files: the file name without extension, plus "-N" when
                    // several files run, so the second file, named defs.xml, gives "defs-2".
                    var prefix = index < 0 ? Path.GetFileNameWithoutExtension(ovalFile.Path) : $"{Path.GetFileNameWithoutExtension(ovalFile.Path)}-{index}";
                    // Loads with XSD validation only when schema checking is on; the two file
                    // names are passed as relative names.
                    de.Load(ovalFile.Path, null, _settings.IsCheckXSD ? ValidationKind.XSD : ValidationKind.None, @"external-variables.xml", @"oval-directives.xml");
                    ResultDictionary dictionary = de.Evaluate();

                    OvalSchemaDocument ovalResultsDocument = de.GetOvalResultsDocument(null);
                    var interpret = new OvalResultInterpreter(ovalResultsDocument.SchemaDocument);
                    // Extra output files are written before the results are copied onto the items.
                    GenerateInnerReports(de, outputDir, prefix, ovalResultsDocument, ScanResult.AssessmentGuid);
                    
                    // Each evaluated definition id is matched to this file's items by Id; ids
                    // without an item are skipped, and items with no entry keep their reset state.
                    // A matched item gets the result, the interpreter's details and the products
                    // from its inventory and extended definitions, and is marked evaluated.
                    foreach (var keyValuePair in dictionary)
                    {
                        AuditItem auditItem = ovalFile.AuditItems.FirstOrDefault(p => p.Id == keyValuePair.Key);
                        if (auditItem == null)
                        {
                            continue;
                        }
                        auditItem.ScanResult = keyValuePair.Value;
                        auditItem.Details = interpret.GetInterpretationDetails(auditItem.Id);
                        auditItem.IsEvaluated = true;
                        auditItem.Products = OvalDefinitionsParser.GetProducts(auditItem.InventoryItems, interpret.GetExtendDefinitions(auditItem.Id), auditItem.CPEBehavior);
                    }
                }
                finally
                {
                    cancellationTokenRegistration.Dispose();
                }
            }
            finally
            {
                de.OvalStatusChanged -= DefinitionEvaluatorOvalStatusChanged;
            }
        }

        /// <summary>
        /// При изменения статуса
        /// </summary>
        private void DefinitionEvaluatorOvalStatusChanged(object sender, OvalStatusEventArgs e)
        {
            // Only Evaluate events count. Each adds 100 divided by the object count, so with 400
            // objects each step is 0.25 and 400 steps reach 100.
            if (e.Status != OvalStatusEventArgs.OvalStatus.Evaluate)
            {
                return;
            }
            IncPercent(100.0f / e.ObjectsCount);
        }

        /// <summary>
        /// Обновить процент выполнения
        /// </summary>
        private void SetPercent(float value)
        {
            // Overwrites the percentage, used to restart progress at zero for each file and after
            // a run.
            _progressPercent = value;
            OnPropertyChanged(() => ProgressValue);
        }

        /// <summary>
        /// Увеличить процент выполнения
        /// </summary>
        private void IncPercent(float step)
        {
            // Accumulates in float, so small steps are not lost to rounding; only ProgressValue
            // rounds.
            _progressPercent += step;
            OnPropertyChanged(() => ProgressValue);
        }

        /// <summary>
        /// Генерация доп. файлов
        /// </summary>
        private void GenerateInnerReports(DefinitionEvaluator evaluator, string outputDir, string prefix, OvalSchemaDocument ovalResultsDocument, Guid assessmentGuid)
        {
            // Writes up to three extra files into outputDir, each switched on by its own setting
            // and named from the prefix: prefix-system-characteristics.xml, prefix-results.xml and
            // prefix-results.html. outputDir is the temp folder plus the run's new assessment
            // GUID, so separate runs do not share a folder.
            if (_settings.IsSaveFileSystemSpec)
            {
                OvalSchemaDocument ovalScDocument = evaluator.GetOvalScDocument(null);
                var path = Path.Combine(outputDir, prefix + "-system-characteristics.xml");
                ovalScDocument.Save(path);
                Logger.Info(Resource.Logger_InnerReportFileSystemSpecCreated, path, assessmentGuid);
            }

            if (_settings.IsSaveResultFile)
            {
                var path = Path.Combine(outputDir, prefix + "-results.xml");
                ovalResultsDocument.Save(path);
                Logger.Info(Resource.Logger_InnerReportResultFileCreated, path, assessmentGuid);
            }

            if (_settings.IsGenerateHtml)
            {
                var path = Path.Combine(outputDir, prefix + "-results.html");
                // The same results document is saved again with true as the second argument for
                // the .html file.
                ovalResultsDocument.Save(path, true);
                Logger.Info(Resource.Logger_InnerReportHTMLFileCreated, path, assessmentGuid);
            }
        }
        #endregion
    }
}
