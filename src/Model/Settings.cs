/*
 * Holds five folder paths and four scan-output flags. The constructor reads them through
 * Helper.Instance and SaveSettings writes them back. Loading reads the paths first, creating any
 * missing folder, and then the flags. Equals and GetHashCode cover exactly these nine instance
 * values, and Clone copies them all, so a clone compares equal to its source until one of them
 * changes. The constants name OVAL XML elements, attributes, files and namespaces.
 */
using System;
using System.IO;
using System.Xml.Linq;
using NLog;
using ScanOVAL.Model.Enums;
using ScanOVAL.Resources;

namespace ScanOVAL.Model
{
    public class Settings
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These are bare folder names, not paths. The paths this class uses come from
        /// Helper.Instance, either as stored values or as its defaults.
        /// </summary>
        public const string DATA_FOLDER_NAME = "Data";
        public const string REPORTS_FOLDER_NAME = "Reports";
        public const string TEMP_FOLDER_NAME = "Temp";
        public const string XSD_FOLDER_NAME = "Xsd";
        public const string LOGS_FOLDER_NAME = "Logs";

        public const string BASE_KEY_PATH = @"SOFTWARE\LORMENEX-SOFT\ScanOVAL";

        /// <summary>
        /// The value ends with an empty id query parameter, so it serves as a prefix that a
        /// definition id is appended to.
        /// </summary>
        public const string OVAL_SITE_URL = @"http://ovaldbru.selvarix-soft.ru/Definition.aspx?id=";

        public const string OVAL_SC_FILENAME = "system-characteristics.xml";
        public const string OVAL_RESULTS_HTML_FILENAME = "results.html";
        public const string OVAL_RESULTS_FILENAME = "results.xml";

        public const string FSTEC = "FSTEC";

        public const string CSVDelimiter = ";";

        public const string Vulnerability = "vulnerability";
        public const string Inventory = "inventory";

        /// <summary>
        /// These are plain names without a namespace. Adding one of the XNamespace fields below
        /// with + yields a qualified XName.
        /// </summary>
        public const string ClassStr = "class";
        public const string Reference = "reference";
        public const string RefId = "ref_id";
        public const string RefUrl = "ref_url";
        public const string Title = "title";
        public const string Source = "source";
        public const string Bdu = "bdu";
        public const string Severity = "severity";

        public const string Remediation = "remediation";
        public const string Cvssv20 = "cvssv20";
        public const string Description = "description";
        public const string Ovaldb = "ovaldb";
        public const string Cpeb = "cpeb";
        public const string Version = "version";

        public const string Metadata = "metadata";
        public const string Affected = "affected";
        public const string AffectedFamily = "family";
        public const string WindowsFamily = "windows";
        public const string Family = "Family";
        public const string Service = "Service";

        public const string Criterion = "criterion";
        public const string Criteria = "criteria";
        public const string Def = "def";
        public const string TestedItem = "tested_item";
        public const string TestId = "test_id";
        public const string Tests = "tests";
        public const string TestRef = "test_ref";
        public const string ItemId = "item_id";
        public const string Id = "id";
        public const string Item = "_item";
        public const string Result = "result";
        public const string Results = "results";
        /// <summary>
        /// Inside this class the simple name System binds to this constant, not to the namespace.
        /// Code here must rely on the using directives or write global::System.
        /// </summary>
        public const string System = "system";

        public const string OvalSystemCharacteristics = "oval_system_characteristics";
        public const string SystemData = "system_data";

        public const string Definition = "definition";
        public const string Definitions = "definitions";

        public const string DefinitionId = "definition_id";
        public const string ExtendDefinition = "extend_definition";
        public const string DefinitionRef = "definition_ref";
        public const string TrueStr = "true";

        public const string Negate = "negate";

        /// <summary>
        /// Unlike the constants, these are mutable static fields, so a reassignment is seen by
        /// every reader. SettingsConsts holds the same two values as constants.
        /// </summary>
        public static string COMPANY_NAME = "LORMENEX-SOFT";
        public static string PROGRAM_NAME = "ScanOVAL";

        public static readonly XNamespace XmlnsOvalDef =
            "http://oval.mitre.org/XMLSchema/oval-definitions-5";

        public static readonly XNamespace XmlnsResults =
            "http://oval.mitre.org/XMLSchema/oval-results-5";

        public static readonly XNamespace OvalSc =
            "http://oval.mitre.org/XMLSchema/oval-system-characteristics-5";

        /// <summary>
        /// InitRegistry sets these from Helper.Instance.GetBoolValue. It passes false as the second
        /// argument for IsCheckXSD and true for the other three.
        /// </summary>
        public bool IsCheckXSD { get; set; }
        public bool IsSaveResultFile { get; set; }
        public bool IsGenerateHtml { get; set; }
        public bool IsSaveFileSystemSpec { get; set; }
        
        /// <summary>
        /// Construction has side effects: it reads stored values and may create up to five
        /// directories on disk.
        /// </summary>
        public Settings()
        {
            InitFolders();
            InitRegistry();
        }

        private void InitRegistry()
        {
            IsCheckXSD = Helper.Instance.GetBoolValue(RegistryKeyName.CheckXSD, false);
            IsSaveResultFile = Helper.Instance.GetBoolValue(RegistryKeyName.SaveTempScanResults, true);
            IsGenerateHtml = Helper.Instance.GetBoolValue(RegistryKeyName.SaveTempScanResultsHtml, true);
            IsSaveFileSystemSpec = Helper.Instance.GetBoolValue(RegistryKeyName.SaveTempScanSc, true);
        }

        /// <summary>
        /// Each path is read with a Helper.Instance default as the fallback argument, and its
        /// folder is ensured at once. If a folder cannot be created, the path is still kept as
        /// read.
        /// </summary>
        private void InitFolders()
        {
            DataFolderPath = Helper.Instance.GetStringValue(RegistryKeyName.DataFolderPath, Helper.Instance.DataFolderPathDefault);
            EnsureDirectory(DataFolderPath);

            ReportsFolderPath = Helper.Instance.GetStringValue(RegistryKeyName.ReportsFolderPath, Helper.Instance.ReportsFolderPathDefault);
            EnsureDirectory(ReportsFolderPath);

            TempFolderPath = Helper.Instance.GetStringValue(RegistryKeyName.TempFolderPath, Helper.Instance.TempFolderPathDefault);
            EnsureDirectory(TempFolderPath);

            XsdFolderPath = Helper.Instance.GetStringValue(RegistryKeyName.XsdFolderPath, Helper.Instance.XsdFolderPathDefault);
            EnsureDirectory(XsdFolderPath);

            LogsFolderPath = Helper.Instance.GetStringValue(RegistryKeyName.LogsFolderPath, Helper.Instance.LogsFolderPathDefault);
            EnsureDirectory(LogsFolderPath);
        }

        public string DataFolderPath { get; set; }
        public string ReportsFolderPath { get; set; }
        public string TempFolderPath { get; set; }
        public string XsdFolderPath { get; set; }
        public string LogsFolderPath { get; set; }

        /// <summary>
        /// Paths are compared with ordinal, case-sensitive string.Equals, so paths that differ only
        /// in letter case are unequal.
        /// </summary>
        protected bool Equals(Settings other)
        {
            return IsCheckXSD == other.IsCheckXSD &&
                   IsSaveResultFile == other.IsSaveResultFile &&
                   IsGenerateHtml == other.IsGenerateHtml &&
                   IsSaveFileSystemSpec == other.IsSaveFileSystemSpec &&
                   string.Equals(DataFolderPath, other.DataFolderPath) &&
                   string.Equals(ReportsFolderPath, other.ReportsFolderPath) &&
                   string.Equals(TempFolderPath, other.TempFolderPath) &&
                   string.Equals(XsdFolderPath, other.XsdFolderPath) &&
                   string.Equals(LogsFolderPath, other.LogsFolderPath);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The types must match exactly, so an instance of a subclass never equals a plain
            // Settings.
            if (obj.GetType() != GetType()) return false;
            return Equals((Settings) obj);
        }

        /// <summary>
        /// Folds the same nine values as Equals by multiplying by 397 and XORing the next hash,
        /// wrapping on overflow. Example: if only IsSaveResultFile is true, the hash goes 0, then
        /// 1, then 1*397 XOR 0 = 397. A null path contributes 0.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = IsCheckXSD.GetHashCode();
                hashCode = (hashCode*397) ^ IsSaveResultFile.GetHashCode();
                hashCode = (hashCode*397) ^ IsGenerateHtml.GetHashCode();
                hashCode = (hashCode*397) ^ IsSaveFileSystemSpec.GetHashCode();
                hashCode = (hashCode*397) ^ (DataFolderPath != null ? DataFolderPath.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (ReportsFolderPath != null ? ReportsFolderPath.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (TempFolderPath != null ? TempFolderPath.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (XsdFolderPath != null ? XsdFolderPath.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (LogsFolderPath != null ? LogsFolderPath.GetHashCode() : 0);
                return hashCode;
            }
        }




        /// <summary>
        /// Writes the four flags first and then the five paths. Any exception is logged and
        /// swallowed, so a failure part way leaves earlier values written and later ones unwritten.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                Helper.Instance.SaveBoolValue(RegistryKeyName.CheckXSD, IsCheckXSD);
                Helper.Instance.SaveBoolValue(RegistryKeyName.SaveTempScanResults, IsSaveResultFile);
                Helper.Instance.SaveBoolValue(RegistryKeyName.SaveTempScanResultsHtml, IsGenerateHtml);
                Helper.Instance.SaveBoolValue(RegistryKeyName.SaveTempScanSc, IsSaveFileSystemSpec);

                Helper.Instance.SaveStringValue(RegistryKeyName.DataFolderPath, DataFolderPath);
                Helper.Instance.SaveStringValue(RegistryKeyName.ReportsFolderPath, ReportsFolderPath);
                Helper.Instance.SaveStringValue(RegistryKeyName.TempFolderPath, TempFolderPath);
                Helper.Instance.SaveStringValue(RegistryKeyName.XsdFolderPath, XsdFolderPath);
                Helper.Instance.SaveStringValue(RegistryKeyName.LogsFolderPath, LogsFolderPath);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Unable to save settings.");
            }
        }

      
        /// <summary>
        /// Only IOException is caught and logged with the path. Other exceptions, such as those for
        /// a null path or denied access, propagate out of this method and, during construction, out
        /// of the constructor.
        /// </summary>
        private static void EnsureDirectory(string targetPath)
        {
            try
            {
                if (!Directory.Exists(targetPath))
                {
                    Directory.CreateDirectory(targetPath);
                }
            }
            catch (IOException ex)
            {
                Logger.Error(ex, String.Format(Resource.Logger_FolderPathCreateError, targetPath));
            }
        }

        /// <summary>
        /// A value not matched by the switch, including an integer cast to the enum, falls through
        /// to the application base directory.
        /// </summary>
        public string GetPath(PathFolderType pathFolderType)
        {
            switch (pathFolderType)
            {
                case PathFolderType.DataFolderPath:
                    return DataFolderPath;
                case PathFolderType.LogsFolderPath:
                    return LogsFolderPath;
                case PathFolderType.ReportsFolderPath:
                    return ReportsFolderPath;
                case PathFolderType.TempFolderPath:
                    return TempFolderPath;
                case PathFolderType.XSDFilesFolderPath:
                    return XsdFolderPath;
            }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// All instance fields are bools and immutable strings, so the copy shares nothing mutable
        /// with its source.
        /// </summary>
        public Settings Clone()
        {
            return (Settings)this.MemberwiseClone();
        }
    }
}
