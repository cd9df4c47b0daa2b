/*
 * Carries the inputs for one report: the audits to report, the full audit list, the output file
 * name and the report type.
 */
using System.Collections.Generic;
using ScanOVAL.Model.Enums;
using ScanOVAL.ViewModel;

namespace ScanOVAL.Model
{
    internal class CreateReportsDto
    {
        public List<AuditItem> TargetAudits { get; set; }

        public List<AuditItem> AllAudits { get; set; }

        public string FileName { get; set; }

        public ReportType ReportType { get; set; }
    }
}
