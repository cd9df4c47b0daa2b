/*
 * Backs a message window that shows either an error, from a caught or an unexpected exception, or
 * plain information. The constructor sets the window title and tries to find the log file path
 * from the NLog configuration; SetException, SetUnexpectedEx and SetInfo then set every displayed
 * field and flag together, so the last of them called decides what the window shows. The open-logs
 * command is available only when the log path was resolved and that file exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Input;
using NLog;
using NLog.Layouts;
using NLog.Targets;
using ScanOVAL.Framework;
using ScanOVAL.Framework.WPF;
using ScanOVAL.Model;
using ScanOVAL.Resources;

namespace ScanOVAL.ViewModel
{
    public class IssueViewModel : ViewModelBase
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        readonly string _logFilePath;

        public IssueViewModel()
        {
            WindowTitle = $"ScanOVAL {Helper.GetAppVersion(false)}";
            CancelButtonContent = "Закрыть";

            try
            {
                // Takes the first FileTarget in the NLog configuration; with no such target the
                // path stays null.
                var fileTarget = LogManager.Configuration.AllTargets.FirstOrDefault(t => t is FileTarget) as FileTarget;

                if (fileTarget != null)
                {
                    // The file name is an NLog layout, so it is rendered for the current moment to
                    // get a concrete path.
                    var logEventInfo = new LogEventInfo { TimeStamp = DateTime.Now };
                    _logFilePath = fileTarget.FileName.Render(logEventInfo);
                }
            }
            catch (Exception e)
            {
                // A failure only leaves the path unset, which disables the open-logs command
                // instead of stopping construction.
                Logger.Warn(e, "Unable get log file path.");
            }
        }

        bool _isError;
        public bool IsError
        {
            get { return _isError; }
            set
            {
                // Each setter returns early on an equal value, so SetProperty is reached only for
                // real changes.
                if (value == _isError) return;
                SetProperty(ref _isError, value, () => IsError);
            }
        }

        string _windowTitle;
        public string WindowTitle
        {
            get { return _windowTitle; }
            set
            {
                if (value == _windowTitle) return;
                SetProperty(ref _windowTitle, value, () => WindowTitle);
            }
        }

        string _messageTitle;
        public string MessageTitle
        {
            get { return _messageTitle; }
            set
            {
                if (value == _messageTitle) return;
                SetProperty(ref _messageTitle, value, () => MessageTitle);
            }
        }

        string _messageText;
        public string MessageText
        {
            get { return _messageText; }
            set
            {
                if (value == _messageText) return;
                SetProperty(ref _messageText, value, () => MessageText);
            }
        }

        string _details;
        public string Details
        {
            get { return _details; }
            set
            {
                if (value == _details) return;
                SetProperty(ref _details, value, () => Details);
            }
        }

        string _cancelButtonContent;
        public string CancelButtonContent
        {
            get { return _cancelButtonContent; }
            set
            {
                if (value == _cancelButtonContent) return;
                SetProperty(ref _cancelButtonContent, value, () => CancelButtonContent);
            }
        }

        bool _showDetails;

        public bool ShowDetails
        {
            get { return _showDetails; }
            set
            {
                if (value == _showDetails) return;
                SetProperty(ref _showDetails, value, () => ShowDetails);
            }
        }

        bool _enableLogNavigation;

        public bool EnableLogNavigation
        {
            get { return _enableLogNavigation; }
            set
            {
                if (value == _enableLogNavigation) return;
                SetProperty(ref _enableLogNavigation, value, () => EnableLogNavigation);
            }
        }

        ICommand _openLogsCommand;

        public ICommand OpenLogsCommand
        {
            // The can-execute check is evaluated when the command is queried, so a log file
            // created or deleted later changes whether the command is enabled.
            get { return _openLogsCommand ?? (_openLogsCommand = new RelayCommand(OpenLogsFolder, param => !string.IsNullOrEmpty(_logFilePath) && File.Exists(_logFilePath))); }
        }

        void OpenLogsFolder()
        {
            Logger.Info(Resource.Logger_OpenLogFile, _logFilePath);
            try
            {
                // Starts a process on the log file path itself; any exception is logged rather
                // than rethrown.
                System.Diagnostics.Process.Start(_logFilePath);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// An empty title falls back to the exception's full type name and an empty message to
        /// ex.Message; e.g. an InvalidOperationException with no title shows
        /// "System.InvalidOperationException". Details always holds the full ex.ToString() text.
        /// </summary>
        public void SetException(Exception ex, string title = "", string message = "")
        {
            IsError = true;
            EnableLogNavigation = true;
            ShowDetails = true;

            MessageTitle = string.IsNullOrEmpty(title)
                         ? ex.GetType().ToString() : title;
            MessageText = string.IsNullOrEmpty(message)
                          ? ex.Message : message;
            Details = ex.ToString();
            CancelButtonContent = Resource.Close;
        }

        /// <summary>
        /// Sets the same flags as SetException, but the title and text come from resources instead
        /// of the exception, and the button text comes from the CloseApp resource.
        /// </summary>
        public void SetUnexpectedEx(Exception ex)
        {
            IsError = true;
            EnableLogNavigation = true;
            ShowDetails = true;

            MessageTitle = Resource.UnexpectedError;
            MessageText = Resource.UnexpectedErrorDesc;
            Details = ex.ToString();
            CancelButtonContent = Resource.CloseApp;
        }

        /// <summary>
        /// Turns off the error state, log navigation and details, and clears Details so text from
        /// an earlier exception is not kept.
        /// </summary>
        public void SetInfo(string messageTitle, string messageText)
        {
            IsError = false;
            EnableLogNavigation = false;
            ShowDetails = false;

            MessageTitle = messageTitle;
            MessageText = messageText;
            Details = string.Empty;
            CancelButtonContent = "OK";
        }
    }
}
