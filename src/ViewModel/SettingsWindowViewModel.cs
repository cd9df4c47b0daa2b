/*
 * Edits a working copy of application settings: the constructor loads each value from a Settings
 * object into bindable properties. Each setter passes a selector for the matching Settings member
 * and the new value to ChangeSaveState before storing. SaveSettings writes every value back to the
 * same Settings object, persists it, clears the changed flag and closes the window. ChangePath
 * lets the user pick a folder and routes the choice through the matching property setter.
 */
using ScanOVAL.Framework;
using ScanOVAL.Framework.WPF;
using ScanOVAL.Model;
using ScanOVAL.Model.Enums;
using ScanOVAL.Resources;
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace ScanOVAL.ViewModel
{
    public partial class SettingsWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// The live Settings object that saving writes into; it is assigned from the constructor
        /// argument, or created fresh only in design mode.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// Snapshot taken at construction and taken again after each save.
        /// </summary>
        private Settings _clonedSettings;

        private bool _settingsIsChanged;
        private string _dataFolderPath;
        private string _reportsFolderPath;
        private string _tempFolderPath;
        private string _xsdFilesFolderPath;
        private string _logsFolderPath;
        private bool _isSaveResultFile;
        private bool _isGenerateHtml;
        private bool _isSaveFileSystemSpec;
        private bool _isCheckXsd;



        private RelayCommand<Window> _saveSettingsCommand;
        private RelayCommand<PathFolderType> _changePathCommand;

        /// <summary>
        /// Outside design mode _settings stays unassigned here; the Settings overload chains to
        /// this constructor first and then sets it.
        /// </summary>
        public SettingsWindowViewModel()
        {
            if (IsInDesignMode)
                _settings = new Settings();
        }

        public SettingsWindowViewModel(Settings settings)
            : this()
        {
            _settings = settings;
            _clonedSettings = settings.Clone();

            // Assigning through the properties runs ChangeSaveState for each value, which is why
            // SettingsIsChanged is reset once all nine are loaded.
            IsGenerateHtml = settings.IsGenerateHtml;
            IsSaveFileSystemSpec = settings.IsSaveFileSystemSpec;
            IsSaveResultFile = settings.IsSaveResultFile;
            IsCheckXsd = settings.IsCheckXSD;
            DataFolderPath = settings.DataFolderPath;
            ReportsFolderPath = settings.ReportsFolderPath;
            LogsFolderPath = settings.LogsFolderPath;
            TempFolderPath = settings.TempFolderPath;
            XsdFilesFolderPath = settings.XsdFolderPath;
            SettingsIsChanged = false;
            Logger.Info(Resource.Logger_UserOpenSettingsWindow);
        }

        #region Properties

        public bool SettingsIsChanged
        {
            get { return _settingsIsChanged; }
            set
            {
                SetProperty(ref _settingsIsChanged, value, () => SettingsIsChanged);
            }
        }
        public string DataFolderPath
        {
            get { return _dataFolderPath; }
            set
            {
                // The Settings member names differ for two settings: XsdFilesFolderPath maps to
                // XsdFolderPath, and IsCheckXsd maps to IsCheckXSD.
                ChangeSaveState(a => a.DataFolderPath, value);

                SetProperty(ref _dataFolderPath, value, () => DataFolderPath);
            }
        }

        public string ReportsFolderPath
        {
            get { return _reportsFolderPath; }
            set
            {
                ChangeSaveState(a => a.ReportsFolderPath, value);

                SetProperty(ref _reportsFolderPath, value, () => ReportsFolderPath);
            }
        }
        public string TempFolderPath
        {
            get { return _tempFolderPath; }
            set
            {
                ChangeSaveState(a => a.TempFolderPath, value);

                SetProperty(ref _tempFolderPath, value, () => TempFolderPath);
            }
        }
        public string XsdFilesFolderPath
        {
            get { return _xsdFilesFolderPath; }
            set
            {
                ChangeSaveState(a => a.XsdFolderPath, value);

                SetProperty(ref _xsdFilesFolderPath, value, () => XsdFilesFolderPath);
            }
        }

        public string LogsFolderPath
        {
            get { return _logsFolderPath; }
            set
            {
                ChangeSaveState(a => a.LogsFolderPath, value);

                SetProperty(ref _logsFolderPath, value, () => LogsFolderPath);
            }
        }



        public bool IsSaveResultFile
        {
            get { return _isSaveResultFile; }
            set
            {
                ChangeSaveState(a => a.IsSaveResultFile, value);

                SetProperty(ref _isSaveResultFile, value, () => IsSaveResultFile);
            }
        }

        public bool IsGenerateHtml
        {
            get { return _isGenerateHtml; }
            set
            {
                ChangeSaveState(a => a.IsGenerateHtml, value);

                SetProperty(ref _isGenerateHtml, value, () => IsGenerateHtml);
            }
        }

        public bool IsSaveFileSystemSpec
        {
            get { return _isSaveFileSystemSpec; }
            set
            {
                ChangeSaveState(a => a.IsSaveFileSystemSpec, value);

                SetProperty(ref _isSaveFileSystemSpec, value, () => IsSaveFileSystemSpec);
            }
        }

        public bool IsCheckXsd
        {
            get { return _isCheckXsd; }
            set
            {
                ChangeSaveState(a => a.IsCheckXSD, value);

                SetProperty(ref _isCheckXsd, value, () => IsCheckXsd);
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Each command is created on first access and cached, so bindings share one instance.
        /// </summary>
        public ICommand SaveSettingsCommand => _saveSettingsCommand ??
                                               (_saveSettingsCommand =
                                                    new RelayCommand<Window>(SaveSettings));

        public ICommand ChangePathCommand => _changePathCommand ??
                                             (_changePathCommand =
                                                 new RelayCommand<PathFolderType>(ChangePath));

        #endregion

        #region Methods

        private void SaveSettings(Window window)
        {
            // All nine values go back into the same object that was passed in, and only then is it
            // persisted.
            _settings.IsGenerateHtml = IsGenerateHtml;
            _settings.IsSaveFileSystemSpec = IsSaveFileSystemSpec;
            _settings.IsSaveResultFile = IsSaveResultFile;
            _settings.IsCheckXSD = IsCheckXsd;
            _settings.DataFolderPath = DataFolderPath;
            _settings.LogsFolderPath = LogsFolderPath;
            _settings.ReportsFolderPath = ReportsFolderPath;
            _settings.TempFolderPath = TempFolderPath;
            _settings.XsdFolderPath = XsdFilesFolderPath;

            _settings.SaveSettings();

            // The flag is cleared and the snapshot retaken so that both match what was just
            // written.
            SettingsIsChanged = false;
            _clonedSettings = _settings.Clone();

            Logger.Info(Resource.Logger_UserSaveNewSettings, IsGenerateHtml, IsSaveFileSystemSpec, IsSaveResultFile, IsCheckXsd);
            // A null window parameter skips closing.
            window?.Close();
        }

        private void ChangePath(PathFolderType pathFolderType)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                // The dialog starts at the saved path from _settings, not at an edited but unsaved
                // value in this view model.
                fbd.SelectedPath = _settings.GetPath(pathFolderType);
                DialogResult result = fbd.ShowDialog();

                // Cancelling, or choosing a blank path, leaves every value unchanged.
                if (result == DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                {
                    switch (pathFolderType)
                    {
                        case PathFolderType.DataFolderPath:
                            // Going through the property runs ChangeSaveState and raises the
                            // change notification.
                            DataFolderPath = fbd.SelectedPath;
                            break;
                        case PathFolderType.LogsFolderPath:
                            LogsFolderPath = fbd.SelectedPath;
                            break;
                        case PathFolderType.ReportsFolderPath:
                            ReportsFolderPath = fbd.SelectedPath;
                            break;
                        case PathFolderType.TempFolderPath:
                            TempFolderPath = fbd.SelectedPath;
                            break;
                        case PathFolderType.XSDFilesFolderPath:
                            XsdFilesFolderPath = fbd.SelectedPath;
                            break;
                        default:
                            // An unknown folder type throws only after the user has confirmed the
                            // dialog.
                            throw new ArgumentOutOfRangeException("pathFolderType", pathFolderType, null);
                    }
                }
            }
        }



        #endregion




    }
}
