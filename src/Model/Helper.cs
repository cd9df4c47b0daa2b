/*
 * Provides one shared, lazily created object that opens or creates the program's settings key
 * under HKEY_LOCAL_MACHINE in the 32-bit registry view and reads and writes typed settings through
 * it. It also supplies the install folder, an app version string and default folders under the
 * common application data directory. The typed Get/Save pairs turn booleans and GUIDs into and out
 * of strings and pass through GetValue and SetValue, which catch and log registry errors instead
 * of throwing. Reading a value that does not exist writes the given default into the key, so the
 * first read seeds the registry.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using NLog;
using ScanOVAL.Model.Enums;

namespace ScanOVAL.Model
{
    public class Helper
    {
        private const string RegistryPath = Settings.BASE_KEY_PATH;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the single instance; volatile so that the unlocked null check in Instance sees a
        /// fully built object.
        /// </summary>
        private static volatile Helper _instance;
        private static readonly object SyncRoot = new Object();
        /// <summary>
        /// Stays null when the constructor fails to open or create the key; later reads then land
        /// in GetValue's catch and return their defaults, and writes are logged and dropped.
        /// </summary>
        private readonly RegistryKey _key;
        /// <summary>
        /// Cache fields for the lazily built default folder paths below.
        /// </summary>
        private string _dataFolderPath;
        private string _reportsFolderPath;
        private string _tempFolderPath;
        private string _xsdFolderPath;
        private string _logsFolderPath;

        public static Helper Instance
        {
            get
            {
                // Double-checked locking: once the instance exists the lock is skipped, and the
                // second check inside the lock stops two threads that both saw null from each
                // building an instance.
                if (_instance != null)
                    return _instance;
                lock (SyncRoot)
                {
                    if (_instance == null)
                        _instance = new Helper();
                }
                return _instance;
            }
        }

        protected Helper()
        {
            // Set before the registry work so InstallPath is available even if the key cannot be
            // opened.
            InstallPath = GetStartupPath();
            try
            {
                // On 64-bit Windows the Registry32 view maps to the 32-bit WOW6432Node branch,
                // whatever the bitness of the process.
                using var regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                // Opened writable; null means the key does not exist yet.
                _key = regKey.OpenSubKey(RegistryPath, true);
                if (_key == null)
                {
                    // The world SID is translated to its localized account name (Everyone on
                    // English systems), because the access rule below is built from a name string.
                    var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof (NTAccount)) as NTAccount;
                    _key = regKey.CreateSubKey(RegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    var sec = _key.GetAccessControl();
                    // Grants that account read and write rights on the new key, inherited by its
                    // subkeys, so accounts without admin rights can read and write settings there.
                    var accessRule = new RegistryAccessRule(
                        everyone.ToString(),
                        RegistryRights.ReadKey | RegistryRights.WriteKey,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow);
                    sec.AddAccessRule(accessRule);
                    _key.SetAccessControl(sec);
                }
            }
            catch (System.Security.SecurityException ex)
            {
                // Each failure is only logged; _key stays null and the instance is still created.
                Logger.Error(ex, $"{nameof(System.Security.SecurityException)} {string.Format(Resources.Resource.Logger_RegistrySubKeyCantOpen, RegistryPath)}");
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Error(ex, $"{nameof(UnauthorizedAccessException)} {string.Format(Resources.Resource.Logger_RegistrySubKeyCantOpen, RegistryPath)}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, string.Format(Resources.Resource.Logger_RegistrySubKeyCantOpen, RegistryPath));
            }
        }

        public static string GetAppVersion(bool fromFileVersion = false)
        {
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

                return fromFileVersion ?
                    versionInfo.FileVersion :
                    $"{versionInfo.ProductVersion} (build {versionInfo.FilePrivatePart})";
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unable to get app version.");
                return "<N/A>";
            }
        }

        public string InstallPath { get; }

        /// <summary>
        /// Each default path is computed on first use and cached in its field as
        /// &lt;CommonApplicationData&gt;\&lt;program name&gt;\&lt;folder name&gt;; the folders are
        /// not created here.
        /// </summary>
        public string DataFolderPathDefault => !string.IsNullOrEmpty(_dataFolderPath)
            ? _dataFolderPath
            : _dataFolderPath =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Settings.PROGRAM_NAME,
                    Settings.DATA_FOLDER_NAME);

        public string ReportsFolderPathDefault => !string.IsNullOrEmpty(_reportsFolderPath)
            ? _reportsFolderPath
            : _reportsFolderPath =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Settings.PROGRAM_NAME,
                    Settings.REPORTS_FOLDER_NAME);

        public string TempFolderPathDefault => !string.IsNullOrEmpty(_tempFolderPath)
            ? _tempFolderPath
            : _tempFolderPath =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Settings.PROGRAM_NAME,
                    Settings.TEMP_FOLDER_NAME);

        public string XsdFolderPathDefault => !string.IsNullOrEmpty(_xsdFolderPath)
            ? _xsdFolderPath
            : _xsdFolderPath =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Settings.PROGRAM_NAME,
                    Settings.XSD_FOLDER_NAME);

        public string LogsFolderPathDefault => !string.IsNullOrEmpty(_logsFolderPath)
            ? _logsFolderPath
            : _logsFolderPath =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Settings.PROGRAM_NAME,
                    Settings.LOGS_FOLDER_NAME);

        /// <summary>
        /// When the value is missing, the default's string form ("True" or "False") is stored and
        /// parsed back. A stored value that is not a boolean literal makes bool.Parse throw to the
        /// caller, since GetValue's catch does not cover it.
        /// </summary>
        public bool GetBoolValue(RegistryKeyName key, bool defaultValue)
        {
            var value = GetValue(key.ToString(), defaultValue.ToString());
            return bool.Parse(value);
        }

        public void SaveBoolValue(RegistryKeyName key, bool value)
        {
            // RegistryKey.SetValue stores a non-int object as a string via ToString, so the bool
            // lands as "True" or "False", which GetBoolValue can parse.
            SetValue(key.ToString(), value);
        }

        public Guid GetGuidValue(RegistryKeyName key, Guid defaultValue)
        {
            // The default is written in the hyphenated "D" form; Guid.Parse reads that and the
            // other standard forms.
            var value = GetValue(key.ToString(), defaultValue.ToString());
            return Guid.Parse(value);
        }

        public void SaveGuidValue(RegistryKeyName key, Guid value)
        {
            SetValue(key.ToString(), value);
        }

        public string GetStringValue(RegistryKeyName key, string defaultValue)
        {
            return GetValue(key.ToString(), defaultValue);
        }

        public void SaveStringValue(RegistryKeyName key, string value)
        {
            SetValue(key.ToString(), value);
        }

        /// <summary>
        /// CodeBase is a file URI whose Path is still percent-escaped, so unescaping turns e.g. %20
        /// back into spaces before the file name is stripped to leave the folder.
        /// </summary>
        private static string GetStartupPath()
        {
            var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
        }

        private string GetValue(string valueName, string defaultValue)
        {
            try
            {
                // The name match ignores case, as Windows does for registry value names. A missing
                // value is created with the default, so later reads find it.
                if (!_key.GetValueNames().Any(name => name.Equals(valueName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    _key.SetValue(valueName, defaultValue);
                    return defaultValue;
                }
                // Returns the stored data's ToString, so string values come back unchanged.
                return _key.GetValue(valueName).ToString();
            }
            catch (Exception ex)
            {
                // Any error, including a null _key, is logged and the default is returned.
                Logger.Error(ex, $"{string.Format(Resources.Resource.Logger_RegistryValueReadingError, valueName, _key?.ToString() ?? RegistryPath)} {Resources.Resource.Logger_DefaultValueWillBeUsed}");
                return defaultValue;
            }
        }

        private void SetValue(string valueName, object value)
        {
            try
            {
                // A null value writes nothing and logs nothing.
                if (value != null)
                {
                    switch (value)
                    {
                        // DateTime and int become invariant-culture strings. They are therefore
                        // stored as string values rather than the DWORD kind RegistryKey.SetValue
                        // would infer for an int, and read back the same through GetValue on any
                        // locale.
                        case DateTime time:
                            _key.SetValue(valueName, time.ToString(CultureInfo.InvariantCulture));
                            break;
                        case int num:
                            _key.SetValue(valueName, num.ToString(CultureInfo.InvariantCulture));
                            break;
                        default:
                            _key.SetValue(valueName, value);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, string.Format(Resources.Resource.Logger_RegistryValueWritingError, valueName));
            }
        }
    }
}
