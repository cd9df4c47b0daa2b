namespace ScanOVAL.Model.Enums
{
    /// <summary>
    /// Severity in rising order, so sorting descending puts the most severe first.
    /// </summary>
    public enum SeverityLevel
    {
        NotAvailable,
        Information,
        Low,
        Medium,
        High,
        Critical
    }

    public enum DisplayModeType
    {
        All,
        OnlyDetected
    }

    public enum ScanResultGroupType
    {
        None,
        GroupByRisk,
        GroupByProduct
    }

    /// <summary>
    /// Names of the values kept under the program's registry key.
    /// </summary>
    public enum RegistryKeyName
    {
        CheckXSD,
        SaveTempScanResults,
        SaveTempScanResultsHtml,
        SaveTempScanSc,
        DataFolderPath,
        ReportsFolderPath,
        TempFolderPath,
        XsdFolderPath,
        LogsFolderPath,
        InstallId
    }

    public enum PathFolderType
    {
        DataFolderPath,
        LogsFolderPath,
        ReportsFolderPath,
        TempFolderPath,
        XSDFilesFolderPath
    }

    public enum ReportType
    {
        HtmlReport,
        CsvReport
    }

    /// <summary>
    /// Which CPE names are left out of a definition's products: the value of the integer
    /// attribute cpeb, none, applications (cpe:/a), operating systems (cpe:/o) or both.
    /// </summary>
    public enum CPEDelBehavior
    {
        NONE,
        CPEA,
        CPEO,
        CPEAO
    }
}
