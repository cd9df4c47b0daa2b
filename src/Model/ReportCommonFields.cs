/*
 * Supplies the values and HTML fragments that report generation fills in. Instance properties read
 * from the ScanResultModelView given to the constructor, at the moment they are read. Static
 * properties return resource strings, the application version or the install id, and need no
 * instance. The templates are HTML strings whose placeholders must be replaced before output.
 */
using System;
using System.Linq;
using ScanOVAL.Model.Enums;
using ScanOVAL.ViewModel;
using NLog;
using Scap.Bridge.Oval.Model;

namespace ScanOVAL.Model
{
    public class ReportCommonFields
    {
        /// <summary>
        /// Held by reference and not null-checked, so with a null argument every instance property
        /// throws NullReferenceException.
        /// </summary>
        private readonly ScanResultModelView _scanResult;

        public ReportCommonFields(ScanResultModelView scanResult)
        {
            _scanResult = scanResult;
        }

        #region Cell Template

        /// <summary>
        /// Composite format for string.Format: {0} is the link text and {1} the href.
        /// </summary>
        public const string BduReference_Item = "<a href=\"{1}\">{0}</a>";

        /// <summary>
        /// Uses named tokens instead of numeric indexes, like the templates below, so it has to be
        /// filled by name replacement; string.Format on it would throw FormatException. {Ref}
        /// appears twice, as both the href and the link text, and target _blank opens the link in a
        /// new window.
        /// </summary>
        public const string VulnerabilityReference_Item = "<div class='ref_id'>{Refid} ({RefSource})</div><div class='ref_ref'><a href=\"{Ref}\" target=\"_blank\">{Ref}</a></div>";

        /// <summary>
        /// One statistics row holding the risk, the found count and the total count.
        /// {RowStatTrClass} and {RowRiskTdClass} sit inside opening tags, so they take whole
        /// attribute text or an empty string.
        /// </summary>
        public const string StatTablItem =
            @"<tr {RowStatTrClass}>
                    <td {RowRiskTdClass}><div style='background-color: {RowRiskColor};'>{RowRisk}<div></td>
                    <td>{FoundedCount}</td>
                    <td>{TtlCount}</td>
                </tr>";

        /// <summary>
        /// Verbatim string, where a doubled quote becomes one quote in the output. Each
        /// vulnerability gets rows for risk, id and title, then a heading row with a full-width
        /// content row for each of description, remediation and references. The last row has extra
        /// bottom padding to separate entries.
        /// </summary>
        public const string VulnerabilitiesListTbl_Item =
            @"<tr>
                    <td class="" font8pt vulnerab key {VulRiskTextColor}"" style='background-color: {VulRiskColor};'>{Report_ProfileVulnerability}</td>
                    <td class="" font8pt valueMargin"">{Report_Risk}: {Report_Risk_Value}</td>
                </tr>
                <tr>
                    <td class=""font10pt title key"">{BduId}</td>
                   <td class=""font10pt bold value valueMargin"">{VulTitle}</td>
                </tr>
                <tr>
                    <td class=""title key"">{Report_DescrTitle}</td>
                    <td class=""valueMargin""></td>
                </tr>
                <tr>
                    <td colspan=""2"">{VulDescrText}</td>
                </tr>
                <tr>
                    <td class=""title key"">{Report_RemediationTitle}</td>
                    <td class=""valueMargin""></td>
                </tr>
                <tr>
                    <td colspan=""2"">{VulRemediation}</td>
                </tr>
                <tr>
                    <td class=""title key"">{ReferencesTitle}</td>
                    <td class=""valueMargin""></td>
                </tr>
                <tr>
                    <td colspan=""2"" style='padding-bottom: 30px;'>{ReferencesList}</td>
                </tr>";
 
        /// <summary>
        /// Two rows per vulnerability share {RowEvenClass}. The second row, holding products and
        /// file paths, also takes {RowHidden}, so it can be hidden through its class.
        /// </summary>
        public const string VulnerabilitiesTbl_Item =
            @"<tr class=""{RowEvenClass}"">
                <td class=""bdu"">{RowBduId}</td>
                <td class=""risk {VulRiskTextColor}"">
                    <div style='background-color: {RowRiskColor}; ' >{RowRisk}</div>
                </td>
                <td class=""desc"">{RowDescr}</td>
            </tr>
            <tr class=""{RowEvenClass} {RowHidden}"">
                <td class=""fileslist prods"" colspan=""2"">{RowProducts}</td>
                <td class=""desc fileslist"">{RowFilePath}</td>
            </tr>";

        #endregion

        #region Common Report Common fields

        /// <summary>
        /// Get install id from registry
        /// </summary>
        public static string Report_InstallId
        {
            get
            {
                try
                {
                    // A fresh Guid is created on every read and passed to GetGuidValue as its
                    // fallback. The property returns whatever that call gives for
                    // RegistryKeyName.InstallId.
                    var defaultId = Guid.NewGuid();
                    var resultGuidValue = Helper.Instance.GetGuidValue(RegistryKeyName.InstallId, defaultId);
                    return resultGuidValue.ToString();
                }
                catch (Exception ex)
                {
                    // Any failure is logged and replaced by fixed text instead of being thrown to
                    // the report builder.
                    Logger.Error(ex, "Unable to get install id for report.");
                    return "<not available>";
                }
            }
        }
        
        /// <summary>
        /// Get scan start date
        /// </summary>
        public DateTime StartScanDate { get { return _scanResult.StartScanDate; } }

        /// <summary>
        /// Get scan stop date
        /// </summary>
        public DateTime StopScanDate { get { return _scanResult.StopScanDate; } }

        /// <summary>
        /// Computed on every read by Helper.GetAppVersion.
        /// </summary>
        public static string Report_ProgramVersion { get { return Helper.GetAppVersion(false); } }

        public DateTime Report_CreatedDate { get { return _scanResult.ReportCreatedDate; } }
        /// <summary>
        /// These static labels, like the ones further down, each read the resource string when
        /// accessed. Report_BDUID reads BDUIID.
        /// </summary>
        public static string Report_ReportTitle { get { return Resources.Resource.Report_Report; } }
        public static string Report_ReportNumberText { get { return Resources.Resource.Report_ReportNumberText; } }
        public static string Report_ScanNumberText { get { return Resources.Resource.Report_ScanNumberText; } }
        public static string Report_ReportEnd { get { return Resources.Resource.Report_ReportEnd; } }
        public static string Report_Profile { get { return Resources.Resource.Report_Profile; } }
        public static string Report_ProfileVulnerabilities { get { return Resources.Resource.Report_ProfileVulnerabilities; } }
        public static string Report_ProfileVulnerability { get { return Resources.Resource.Report_ProfileVulnerability; } }
        public static string Report_VulnerabilitiesTitle { get { return Resources.Resource.Report_VulnerabilitiesTitle; } }
        public static string Report_StartStopScan { get { return Resources.Resource.Report_StartStopScan; } }
        public static string Report_CreatedText { get { return Resources.Resource.Report_CreatedText; } }
        public static string Report_BDUID { get { return Resources.Resource.BDUIID; } }
        public static string Report_Risk { get { return Resources.Resource.Risk; } }
        public static string Report_BduTitle { get { return Resources.Resource.Report_ColumnBduTitle; } }
        public static string Report_Title { get { return Resources.Resource.Report_Title; } }
        /// <summary>
        /// Fixed text, not taken from resources.
        /// </summary>
        public static string Report_ProgramName { get { return "ScanOVAL"; } }
        /// <summary>
        /// Recounted on every read as the number of audit items whose ScanResult is
        /// ResultEnumeration.True.
        /// </summary>
        public int Report_VulnerabilitiesCount { get { return _scanResult.SourceAuditItems.Count(p => p.ScanResult == Scap.Bridge.Oval.Model.ResultEnumeration.True); } }
        public Guid Report_UID { get { return _scanResult.ReportGuid; } }
        public Guid Assessment_UID { get { return _scanResult.AssessmentGuid; } }


        #endregion

        public static string Report_VulnerabilitiesListTitle { get { return Resources.Resource.Report_VulnerabilitiesListTitle; } }
        public static string Report_DescrTitle { get { return Resources.Resource.Report_DescrTitle; } }
        public static string ReferencesTitle { get { return Resources.Resource.ReferencesTitle; } }
        public static string Report_RemediationTitle { get { return Resources.Resource.Report_RemediationTitle; } }

        public static string Report_FindedTitle { get { return Resources.Resource.Report_FindedTitle; } }
        public static string Report_TotalTitle { get { return Resources.Resource.Report_TotalTitle; } }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
