/*
 * Sets up the WPF application: on startup it logs fatal errors, applies the Russian culture and
 * language resources, stops if another process has the same name, then logs the versions and opens
 * the main window. Setting Language swaps the merged language dictionary and raises
 * LanguageChanged. The handler here copies the culture to the thread and saves it in user
 * settings. Unhandled dispatcher exceptions are logged and shown in an issue dialog, and then the
 * process exits. One COM error code is ignored instead.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Check.R.Ui.Controls;
using NLog;
using ScanOVAL.ViewModel;
using Scap.Bridge;
using ScanOVAL.Model;
using ScanOVAL.Properties;
using Settings = ScanOVAL.Properties.Settings;
using ScanOVAL.View;
using System.Collections.Generic;

using Microsoft.Win32;



namespace ScanOVAL
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts with an empty handler, so Language's setter can raise the event without a null
        /// check even when nobody else subscribes.
        /// </summary>
        public static event EventHandler LanguageChanged = (sender, args) => { };

        /// <summary>
        /// Filled by the constructor, which clears it first, so it holds only ru-RU even if an App
        /// is constructed again.
        /// </summary>
        public static List<CultureInfo> Languages { get; } = new List<CultureInfo>();

        private static readonly string AppVersion = Helper.GetAppVersion(true);

        /// <summary>
        /// Constructor
        /// </summary>
        public App()
        {
            // The event is static, so this subscription links the static Language setter to this
            // instance's settings saving.
            LanguageChanged += App_LanguageChanged;
            Languages.Clear();
            Languages.Add(new CultureInfo("ru-RU"));
        }

        /// <summary>
        /// Gets or sets language from current thread
        /// </summary>
        public static CultureInfo Language
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                Thread.CurrentThread.CurrentUICulture = value;
                Thread.CurrentThread.CurrentCulture = value;

                // The new dictionary always loads Resources/lang.ru-RU.xaml, whatever culture was
                // passed in.
                var dict = new ResourceDictionary();
                dict.Source = new Uri("Resources/lang.ru-RU.xaml", UriKind.Relative);
                // Takes the first merged dictionary whose source starts with "Resources/lang." and
                // puts the new one at the same index, so its lookup precedence among the other
                // merged dictionaries stays the same. If there is none, the new dictionary is
                // added at the end.
                var languageDict = Current.Resources.MergedDictionaries
                    .Where(d => d.Source != null && d.Source.OriginalString.StartsWith("Resources/lang."))
                    .FirstOrDefault();
                if (languageDict != null)
                {
                    var index = Current.Resources.MergedDictionaries.IndexOf(languageDict);
                    Current.Resources.MergedDictionaries.Remove(languageDict);
                    Current.Resources.MergedDictionaries.Insert(index, dict);
                }
                else
                {
                    Current.Resources.MergedDictionaries.Add(dict);
                }

                // Raised only after the dictionary swap, so handlers already see the new resource
                // strings.
                LanguageChanged(Current, new EventArgs());
            }
        }

        /// <summary>
        /// Update language settings
        /// </summary>
        private void App_LanguageChanged(Object sender, EventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = Language;
            Thread.CurrentThread.CurrentUICulture = Language;
            // DefaultLanguage is a user-scoped setting, so Save stores the culture for the current
            // user.
            Settings.Default.DefaultLanguage = Language;
            Settings.Default.Save();
        }

        /// <summary>
        /// Запуск основного окна программы
        /// </summary>
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            // Registered before anything else, so failures in the later steps are logged at Fatal
            // level and reported in a message box.
            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
            {
                Logger.Fatal(ex.ExceptionObject);

                MessageBox.Show("A fatal error occurred. See logs.");
            };

            // Set before the duplicate-process check, so the language resources are loaded before
            // the dialog below can open.
            Language = new CultureInfo("ru-RU");

            // The list includes this process, so a length above 1 means at least one other process
            // has the same name. This instance then logs, shows the dialog and exits with code 0
            // before any window is created.
            var processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            if (processes.Length > 1)
            {
                Logger.Info(ScanOVAL.Resources.Resource.AnotherScanOvalRunningError);
                DialogBox.Show(ScanOVAL.Resources.Resource.AnotherScanOvalRunningError);
                Environment.Exit(0);
            }
            Logger.Info(ScanOVAL.Resources.Resource.Logger_ProgramStarted, AppVersion,
                Scap.Bridge.About.Instance.ProductFullVersion);
            MainWindow mainWindow = new MainWindow();


            mainWindow.Show();
        }

        /// <summary>
        /// Обработка события закрытия приложения.
        /// </summary>
        private void App_OnExit(object sender, ExitEventArgs e)
        {
            Logger.Info(ScanOVAL.Resources.Resource.Logger_ProgramClosed);
        }

        /// <summary>
        /// Необработанное исключение в приложении.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // A COMException with this error code is marked handled and otherwise ignored, so the
            // application keeps running.
            if (e.Exception is COMException && ((COMException)e.Exception).ErrorCode == -2147221040)
            {
                e.Handled = true;
                return;
            }

            // For any other exception the error is logged and shown modally over the main window,
            // then the process ends with exit code 1. If the view's DataContext is not an
            // IssueViewModel, nothing happens here and e.Handled stays false.
            var issueView = new IssueView { Owner = Current.MainWindow };
            var issueModel = issueView.DataContext as IssueViewModel;
            if (issueModel != null)
            {
                Logger.Fatal(e.Exception);
                issueModel.SetUnexpectedEx(e.Exception);
                issueView.ShowDialog();
                Environment.Exit(1);
            }
        }
    }
}
