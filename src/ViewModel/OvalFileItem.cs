/*
 * Pairs a file path with a list of audit items; only the path constructor creates that list, so
 * the parameterless one leaves AuditItems null.
 */
using System.Collections.Generic;

namespace ScanOVAL.ViewModel
{
    public class OvalFileItem
    {
        public OvalFileItem()
        {

        }

        public OvalFileItem(string path)
        {
            Path = path;
            AuditItems = new List<AuditItem>();
        }
        
        public List<AuditItem> AuditItems { get; }

        public string Path { get; set; }

    }
}
