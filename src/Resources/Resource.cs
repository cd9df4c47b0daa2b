/*
 * Exposes localized texts as static properties. Each getter looks its key up in the running WPF
 * application's resources on every call and converts the result with ToString, so nothing is
 * cached and a changed resource dictionary takes effect on the next read. This needs
 * Application.Current. A key missing from the resources gives null, and ToString then throws. The
 * class also loads two embedded XML key files into static fields when the type initializes.
 */
using System;
using System.IO;
using System.Reflection;
using NLog;

namespace ScanOVAL.Resources
{
    public static class Resource
    {
        /// <summary>
        /// Severity texts. Keys match property names in this group, so renaming either one means
        /// renaming the resource key too.
        /// </summary>
        public static string SeverityLevel_NotAvailable { get { return System.Windows.Application.Current.Resources["SeverityLevel_NotAvailable"].ToString(); } }
        public static string SeverityLevel_Information { get { return System.Windows.Application.Current.Resources["SeverityLevel_Information"].ToString(); } }
        public static string SeverityLevel_Low { get { return System.Windows.Application.Current.Resources["SeverityLevel_Low"].ToString(); } }
        public static string SeverityLevel_Medium { get { return System.Windows.Application.Current.Resources["SeverityLevel_Medium"].ToString(); } }
        public static string SeverityLevel_High { get { return System.Windows.Application.Current.Resources["SeverityLevel_High"].ToString(); } }
        public static string SeverityLevel_Critical { get { return System.Windows.Application.Current.Resources["SeverityLevel_Critical"].ToString(); } }
        /// <summary>
        /// Result texts named after ResultEnumeration members, such as Unknown, which
        /// CSVReportModel uses as its fallback.
        /// </summary>
        public static string ResultEnumeration_Error { get { return System.Windows.Application.Current.Resources["ResultEnumeration_Error"].ToString(); } }
        public static string ResultEnumeration_False { get { return System.Windows.Application.Current.Resources["ResultEnumeration_False"].ToString(); } }
        public static string ResultEnumeration_True { get { return System.Windows.Application.Current.Resources["ResultEnumeration_True"].ToString(); } }
        public static string ResultEnumeration_NotEvaluated { get { return System.Windows.Application.Current.Resources["ResultEnumeration_NotEvaluated"].ToString(); } }
        public static string ResultEnumeration_NotApplicable { get { return System.Windows.Application.Current.Resources["ResultEnumeration_NotApplicable"].ToString(); } }
        public static string ResultEnumeration_Unknown { get { return System.Windows.Application.Current.Resources["ResultEnumeration_Unknown"].ToString(); } }
        /// <summary>
        /// DisplayModeItem reads these two once each, on first use of its shared items.
        /// </summary>
        public static string DisplayModeType_All { get { return System.Windows.Application.Current.Resources["DisplayModeType_All"].ToString(); } }
        public static string DisplayModeType_OnlyDetected { get { return System.Windows.Application.Current.Resources["DisplayModeType_OnlyDetected"].ToString(); } }
        /// <summary>
        /// These keys carry an "m_" prefix that the property names drop, so search resources by
        /// key, not by property name.
        /// </summary>
        public static string Vendor { get { return System.Windows.Application.Current.Resources["m_Vendor"].ToString(); } }
        public static string VendorName { get { return System.Windows.Application.Current.Resources["m_VendorName"].ToString(); } }
        public static string VendorSiteDesc { get { return System.Windows.Application.Current.Resources["m_VendorSiteDesc"].ToString(); } }
        public static string Support { get { return System.Windows.Application.Current.Resources["m_Support"].ToString(); } }
        public static string SoftwareVersion { get { return System.Windows.Application.Current.Resources["m_SoftwareVersion"].ToString(); } }
        public static string ScapVersion { get { return System.Windows.Application.Current.Resources["m_ScapVersion"].ToString(); } }
        public static string InstallId { get { return System.Windows.Application.Current.Resources["m_InstallId"].ToString(); } }
        /// <summary>
        /// The key for BDUIID uses the "ovalAuditView" prefix, unlike the property name.
        /// </summary>
        public static string BDUIID { get { return System.Windows.Application.Current.Resources["ovalAuditViewBDUIID"].ToString(); } }
        public static string Risk { get { return System.Windows.Application.Current.Resources["ovalAuditViewRisk"].ToString(); } }
        public static string WaitLoaderText_Loading { get { return System.Windows.Application.Current.Resources["WaitLoaderText_Loading"].ToString(); } }
        public static string WaitLoaderText_Processing { get { return System.Windows.Application.Current.Resources["WaitLoaderText_Processing"].ToString(); } }
        public static string ScanResultProductsEmptyGroupName { get { return System.Windows.Application.Current.Resources["ScanResultProductsEmptyGroupName"].ToString(); } }

        /// <summary>
        /// The key here is "filesIsLoaded", which does not follow the property name.
        /// </summary>
        public static string FilesIsLoadedMessage { get { return System.Windows.Application.Current.Resources["filesIsLoaded"].ToString(); } }
        public static string OvalAuditViewDefinitionsNotLoaded { get { return System.Windows.Application.Current.Resources["ovalAuditViewDefinitionsNotLoaded"].ToString(); } }
        public static string OvalAuditViewStartBy { get { return System.Windows.Application.Current.Resources["ovalAuditViewStartBy"].ToString(); } }
        public static string OvalAuditViewVulnsNotFound { get { return System.Windows.Application.Current.Resources["ovalAuditViewVulnsNotFound"].ToString(); } }
        public static string OvalAuditViewVulnsNotFoundDesc { get { return System.Windows.Application.Current.Resources["ovalAuditViewVulnsNotFoundDesc"].ToString(); } }
        public static string OvalAuditViewScanNotPerfomed { get { return System.Windows.Application.Current.Resources["ovalAuditViewScanNotPerfomed"].ToString(); } }
        public static string OvalAuditViewScanNotPerfomedDesc { get { return System.Windows.Application.Current.Resources["ovalAuditViewScanNotPerfomedDesc"].ToString(); } }

        /// <summary>
        /// Texts for load and scan failures, looked up the same way as every other entry.
        /// </summary>
        public static string AnotherScanOvalRunningError { get { return System.Windows.Application.Current.Resources["AnotherScanOvalRunningError"].ToString(); } }
        public static string NoVulnerabilitiesInXmlFile { get { return System.Windows.Application.Current.Resources["NoVulnerabilitiesInXmlFile"].ToString(); } }
        public static string XSDFilesNotFoundInFolder { get { return System.Windows.Application.Current.Resources["XSDFilesNotFoundInFolder"].ToString(); } }
        public static string OvalLoadingError { get { return System.Windows.Application.Current.Resources["OvalLoadingError"].ToString(); } }
        public static string OvalEvaluatingError { get { return System.Windows.Application.Current.Resources["OvalEvaluatingError"].ToString(); } }

        public static string ProblemLoadingContent { get { return System.Windows.Application.Current.Resources["ProblemLoadingContent"].ToString(); } }
        public static string ProblemLoadingContentDesc { get { return System.Windows.Application.Current.Resources["ProblemLoadingContentDesc"].ToString(); } }

        /// <summary>
        /// Error texts that pair with the Logger_ entries of the same names below.
        /// </summary>
        public static string NoDigitalSignature { get { return System.Windows.Application.Current.Resources["NoDigitalSignature"].ToString(); } }
        public static string InvalidSignature { get { return System.Windows.Application.Current.Resources["InvalidSignature"].ToString(); } }
        public static string XmlParseError { get { return System.Windows.Application.Current.Resources["XmlParseError"].ToString(); } }
        public static string NoDefinitionsInFile { get { return System.Windows.Application.Current.Resources["NoDefinitionsInFile"].ToString(); } }
        public static string NoVulnsInFile { get { return System.Windows.Application.Current.Resources["NoVulnsInFile"].ToString(); } }
        public static string OnlyWindowsDefsAllowed { get { return System.Windows.Application.Current.Resources["OnlyWindowsDefsAllowed"].ToString(); } }

        /// <summary>
        /// Report wording. Several items are read per report, and each read is a fresh dictionary
        /// lookup.
        /// </summary>
        public static string Report_ProfileVulnerability { get { return System.Windows.Application.Current.Resources["Report_ProfileVulnerability"].ToString(); } }
        public static string Report_ProfileVulnerabilities { get { return System.Windows.Application.Current.Resources["Report_ProfileVulnerabilities"].ToString(); } }
        public static string Report_VulnerabilitiesTitle { get { return System.Windows.Application.Current.Resources["Report_VulnerabilitiesTitle"].ToString(); } }
        public static string Report_StartStopScan { get { return System.Windows.Application.Current.Resources["Report_StartStopScan"].ToString(); } }
        public static string Report_CreatedText { get { return System.Windows.Application.Current.Resources["Report_CreatedText"].ToString(); } }
        public static string Report_Report { get { return System.Windows.Application.Current.Resources["Report_Report"].ToString(); } }
        public static string Report_ReportEnd { get { return System.Windows.Application.Current.Resources["Report_ReportEnd"].ToString(); } }
        public static string Report_Profile { get { return System.Windows.Application.Current.Resources["Report_Profile"].ToString(); } }
        public static string Report_Title { get { return System.Windows.Application.Current.Resources["Report_Title"].ToString(); } }
        public static string Report_VulnerabilitiesListTitle { get { return System.Windows.Application.Current.Resources["Report_VulnerabilitiesListTitle"].ToString(); } }
        public static string Report_ReportNumberText { get { return System.Windows.Application.Current.Resources["Report_ReportNumberText"].ToString(); } }
        public static string Report_ScanNumberText { get { return System.Windows.Application.Current.Resources["Report_ScanNumberText"].ToString(); } }
        /// <summary>
        /// This key differs from the property name and reuses the audit view's vulnerability title,
        /// so both places show the same text.
        /// </summary>
        public static string Report_ColumnBduTitle { get { return System.Windows.Application.Current.Resources["ovalAuditViewVulnerabilityTitle"].ToString(); } }
        /// <summary>
        /// This key is shared with the audit view's references heading.
        /// </summary>
        public static string ReferencesTitle { get { return System.Windows.Application.Current.Resources["ovalAuditViewReferences"].ToString(); } }
        public static string Report_DescrTitle { get { return System.Windows.Application.Current.Resources["Report_DescrTitle"].ToString(); } }
        public static string Report_RemediationTitle { get { return System.Windows.Application.Current.Resources["Report_RemediationTitle"].ToString(); } }
        public static string Report_FindedTitle { get { return System.Windows.Application.Current.Resources["Report_FindedTitle"].ToString(); } }
        public static string Report_TotalTitle { get { return System.Windows.Application.Current.Resources["Report_TotalTitle"].ToString(); } }

        /// <summary>
        /// Logger_ entries are passed to NLog as message templates with arguments, as
        /// CSVReportModel and HyperLinkHelper show, so an argument shows up in the log only where
        /// the text has a placeholder for it.
        /// </summary>
        public static string Logger_ProgramStarted { get { return System.Windows.Application.Current.Resources["Logger_ProgramStarted"].ToString(); } }
        public static string Logger_UserSelectOVALDef { get { return System.Windows.Application.Current.Resources["Logger_UserSelectOVALDef"].ToString(); } }
        public static string Logger_OVALDefLoaded { get { return System.Windows.Application.Current.Resources["Logger_OVALDefLoaded"].ToString(); } }
        public static string Logger_UserOpenSavedReport { get { return System.Windows.Application.Current.Resources["Logger_UserOpenSavedReport"].ToString(); } }
        public static string Logger_SavedReportLoaded { get { return System.Windows.Application.Current.Resources["Logger_SavedReportLoaded"].ToString(); } }
        public static string Logger_UserStartCreatingCSVReport { get { return System.Windows.Application.Current.Resources["Logger_UserStartCreatingCSVReport"].ToString(); } }
        public static string Logger_CantCreateFileError { get { return System.Windows.Application.Current.Resources["Logger_CantCreateFileError"].ToString(); } }
        public static string Logger_CSVReportCreated { get { return System.Windows.Application.Current.Resources["Logger_CSVReportCreated"].ToString(); } }
        public static string Logger_UserStartCreatingHTMLReport { get { return System.Windows.Application.Current.Resources["Logger_UserStartCreatingHTMLReport"].ToString(); } }
        public static string Logger_CoudntLoadTemplateForHTMLReport { get { return System.Windows.Application.Current.Resources["Logger_CoudntLoadTemplateForHTMLReport"].ToString(); } }
        public static string Logger_HTMLReportCreated { get { return System.Windows.Application.Current.Resources["Logger_HTMLReportCreated"].ToString(); } }
        public static string Logger_StartPerformAudit { get { return System.Windows.Application.Current.Resources["Logger_StartPerformAudit"].ToString(); } }
        public static string Logger_StartPerformAuditGUID { get { return System.Windows.Application.Current.Resources["Logger_StartPerformAuditGUID"].ToString(); } }
        public static string Logger_UserCancelPerformAudit { get { return System.Windows.Application.Current.Resources["Logger_UserCancelPerformAudit"].ToString(); } }
        public static string Logger_PerformAuditStopped { get { return System.Windows.Application.Current.Resources["Logger_PerformAuditStopped"].ToString(); } }
        public static string Logger_InnerReportFileSystemSpecCreated { get { return System.Windows.Application.Current.Resources["Logger_InnerReportFileSystemSpecCreated"].ToString(); } }
        public static string Logger_InnerReportResultFileCreated { get { return System.Windows.Application.Current.Resources["Logger_InnerReportResultFileCreated"].ToString(); } }
        public static string Logger_InnerReportHTMLFileCreated { get { return System.Windows.Application.Current.Resources["Logger_InnerReportHTMLFileCreated"].ToString(); } }
        public static string Logger_UserOpenSettingsWindow { get { return System.Windows.Application.Current.Resources["Logger_UserOpenSettingsWindow"].ToString(); } }
        public static string Logger_UserSaveNewSettings { get { return System.Windows.Application.Current.Resources["Logger_UserSaveNewSettings"].ToString(); } }
        /// <summary>
        /// CSVReportModel logs these two with the rejected line as the argument.
        /// </summary>
        public static string Logger_CreateCSVReportErrorWrongElements { get { return System.Windows.Application.Current.Resources["Logger_CreateCSVReportErrorWrongElements"].ToString(); } }
        public static string Logger_CreateCSVReportErrorCoudntSplitLine { get { return System.Windows.Application.Current.Resources["Logger_CreateCSVReportErrorCoudntSplitLine"].ToString(); } }
        public static string Logger_RegistrySubKeyCantOpen { get { return System.Windows.Application.Current.Resources["Logger_RegistrySubKeyCantOpen"].ToString(); } }
        public static string Logger_RegistryValueReadingError { get { return System.Windows.Application.Current.Resources["Logger_RegistryValueReadingError"].ToString(); } }
        public static string Logger_DefaultValueWillBeUsed { get { return System.Windows.Application.Current.Resources["Logger_DefaultValueWillBeUsed"].ToString(); } }
        public static string Logger_RegistryValueWritingError { get { return System.Windows.Application.Current.Resources["Logger_RegistryValueWritingError"].ToString(); } }
        /// <summary>
        /// HyperLinkHelper formats this one with String.Format, which throws on unbalanced braces
        /// in the text.
        /// </summary>
        public static string Logger_FailedOpenLinkError { get { return System.Windows.Application.Current.Resources["Logger_FailedOpenLinkError"].ToString(); } }
        public static string Logger_FolderPathCreateError { get { return System.Windows.Application.Current.Resources["Logger_FolderPathCreateError"].ToString(); } }
        public static string Logger_ProgramClosed { get { return System.Windows.Application.Current.Resources["Logger_ProgramClosed"].ToString(); } }
        /// <summary>
        /// HyperLinkHelper logs this with the link being opened.
        /// </summary>
        public static string Logger_UserGoToURI { get { return System.Windows.Application.Current.Resources["Logger_UserGoToURI"].ToString(); } }
        public static string Logger_WrongOVALXMLDefFile { get { return System.Windows.Application.Current.Resources["Logger_WrongOVALXMLDefFile"].ToString(); } }
        public static string Logger_InnerLogicException { get { return System.Windows.Application.Current.Resources["Logger_InnerLogicException"].ToString(); } }
        public static string Logger_OpenLogFile { get { return System.Windows.Application.Current.Resources["Logger_OpenLogFile"].ToString(); } }
        public static string Logger_NoDigitalSignature { get { return System.Windows.Application.Current.Resources["Logger_NoDigitalSignature"].ToString(); } }
        public static string Logger_InvalidSignature { get { return System.Windows.Application.Current.Resources["Logger_InvalidSignature"].ToString(); } }
        public static string Logger_XmlParseError { get { return System.Windows.Application.Current.Resources["Logger_XmlParseError"].ToString(); } }
        public static string Logger_NoDefinitionsInFile { get { return System.Windows.Application.Current.Resources["Logger_NoDefinitionsInFile"].ToString(); } }
        public static string Logger_NoVulnsInFile { get { return System.Windows.Application.Current.Resources["Logger_NoVulnsInFile"].ToString(); } }
        public static string Logger_OnlyWindowsDefsAllowed { get { return System.Windows.Application.Current.Resources["Logger_OnlyWindowsDefsAllowed"].ToString(); } }

        /// <summary>
        /// The keys use "DialogBox_" while the properties use "Dbox".
        /// </summary>
        public static string DboxNo { get { return System.Windows.Application.Current.Resources["DialogBox_No"].ToString(); } }
        public static string DboxYes { get { return System.Windows.Application.Current.Resources["DialogBox_Yes"].ToString(); } }
        /// <summary>
        /// Captions and messages for dialog boxes.
        /// </summary>
        public static string DboxCaption_Error { get { return System.Windows.Application.Current.Resources["DboxCaption_Error"].ToString(); } }
        public static string DboxCaption_Info { get { return System.Windows.Application.Current.Resources["DboxCaption_Info"].ToString(); } }
        public static string DboxText_CoudntFindOVALDef { get { return System.Windows.Application.Current.Resources["DboxText_CoudntFindOVALDef"].ToString(); } }
        public static string DboxMsg_OpenSavedReport { get { return System.Windows.Application.Current.Resources["DboxMsg_OpenSavedReport"].ToString(); } }
        public static string DboxMsg_ReportSaved { get { return System.Windows.Application.Current.Resources["DboxMsg_ReportSaved"].ToString(); } }
        public static string DboxMsg_OpenReport { get { return System.Windows.Application.Current.Resources["DboxMsg_OpenReport"].ToString(); } }

        public static string UnableInterpretOVALResults { get { return System.Windows.Application.Current.Resources["UnableInterpretOVALResults"].ToString(); } }

        public static string SupportText { get { return System.Windows.Application.Current.Resources["SupportText"].ToString(); } }
        public static string CloseApp { get { return System.Windows.Application.Current.Resources["CloseApp"].ToString(); } }
        /// <summary>
        /// This key is "m_ButtonClose", shared with a button label.
        /// </summary>
        public static string Close { get { return System.Windows.Application.Current.Resources["m_ButtonClose"].ToString(); } }

        public static string UnexpectedError { get { return System.Windows.Application.Current.Resources["UnexpectedError"].ToString(); } }
        public static string UnexpectedErrorDesc { get { return System.Windows.Application.Current.Resources["UnexpectedErrorDesc"].ToString(); } }
        
        /// <summary>
        /// This must stay declared above the key fields. Static initializers run in textual order,
        /// and GetResourceString logs through it while those fields are being initialized.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        //Key
        public static string PublicKey = GetResourceString("ScanOVAL.PublicKey.xml");
        /// <summary>
        /// Read once at type initialization. If the embedded resource is absent or unreadable, the
        /// field is null and only a log entry records why.
        /// </summary>
        public static string PublicKeyDranetor = GetResourceString("ScanOVAL.PublicKeyDranetor.xml");

        /// <summary>
        /// Returns the whole text of an embedded manifest resource. The name must match the
        /// manifest name exactly, including the namespace prefix. On any failure it returns null
        /// instead of throwing.
        /// </summary>
        private static string GetResourceString(string resourceName)
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // A missing resource gives a null stream, which is turned into an exception
                    // here so that the catch below logs it and returns null.
                    using (var reader = new StreamReader(stream ?? throw new InvalidOperationException()))
                    {
                        // StreamReader detects a byte order mark and otherwise reads UTF-8.
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged with the resource name so that a failed load can be
                // traced.
                Logger.Error(e, $@"Unable to get resource ""{resourceName}""");
                return null;
            }
        }
    }
}
