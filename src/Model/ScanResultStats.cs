/*
 * Holds one SeverityLevel paired with an integer Count.
 */
using ScanOVAL.Model.Enums;

namespace ScanOVAL.Model
{
    public class ScanResultStats
    {
        public SeverityLevel SeverityLevel { get; set; }
        public int Count { get; set; }
    }
}
