/*
 * Checks that a CSV result line written from an audit item reads back as the same id, version and
 * result. It also checks that malformed lines are refused, and that the embedded HTML report
 * template has a {Name} placeholder for three table sections and for each public
 * ReportCommonFields property.
 */
using System.IO;
using System.Linq;
using ScanOVAL.Additions.EmbeddedResources;
using ScanOVAL.Model;
using ScanOVAL.ViewModel;
using Scap.Bridge.Oval.Model;
using Xunit;

namespace ScanOVAL.Tests
{
    public class ReportTests
    {
        [Fact]
        public void CsvLineReadsBackIdVersionAndResult()
        {
            var line = new CSVReportModel(new AuditItem { Id = "oval:test:def:1", Version = 3, ScanResult = ResultEnumeration.True }).ToString();
            var read = new CSVReportModel(line);

            Assert.True(read.IsSuccessParsed);
            Assert.Equal("oval:test:def:1", read.DefId);
            Assert.Equal(3, read.Version);
            Assert.Equal(ResultEnumeration.True, read.ScanResult);
        }

        [Fact]
        public void CsvWritesMissingResultAsUnknown()
        {
            // Fields go in the order id;version;result, and a missing scan result is written as
            // Unknown.
            Assert.Equal("oval:test:def:2;1;Unknown", new CSVReportModel(new AuditItem { Id = "oval:test:def:2", Version = 1 }).ToString());
        }

        [Theory]
        [InlineData("oval:test:def:1;three;True")]
        [InlineData("oval:test:def:1;3;Vulnerable")]
        public void CsvLineWithBadVersionOrResultIsRefused(string line)
        {
            // A non-numeric version or a result name outside ResultEnumeration makes the parse
            // report failure.
            Assert.False(new CSVReportModel(line).IsSuccessParsed);
        }

        [Fact]
        public void HtmlTemplateHoldsEveryPlaceholder()
        {
            string template;
            using (var reader = new StreamReader(ExecutingResources.GetStream("HtmlReportTemplate.html")))
                template = reader.ReadToEnd();

            // GetProperties returns public properties, so a public property added to
            // ReportCommonFields also needs a matching placeholder in the template.
            var placeholders = new[] { "vulnerabilitiesTableContent", "VulnerabilitiesListTableContent", "StatTableContent" }
                .Concat(typeof(ReportCommonFields).GetProperties().Select(p => p.Name));
            Assert.All(placeholders, p => Assert.Contains("{" + p + "}", template));
        }
    }
}
