/*
 * View model for a single audit: identity, texts, severity, reference lists and per-scan state
 * such as the result, the evaluation flag, details and products, where the settable state
 * properties raise change notifications through SetProperty. Reference lists can be read either
 * joined into display strings or merged into one list by GetReferences.
 */
using System.Collections.Generic;
using System.Linq;
using Scap.Bridge.Oval.Model;
using ScanOVAL.Framework;
using ScanOVAL.Model;
using ScanOVAL.Model.Enums;

namespace ScanOVAL.ViewModel
{
    public class AuditItem : ViewModelBase
    {
        public string Id { get; set; }

        public int Version { get; set; }

        public List<AuditReference> BduIds { get; set; }

        public string BduIdsString
        {
            // Joins RefIds with "; ", e.g. "A" and "B" give "A; B"; TrimEnd only strips whitespace
            // at the end of the last id.
            get { return string.Join("; ", BduIds.Select(a => a.RefId)).TrimEnd(); }
        }

        public List<AuditReference> References { get; set; }

        public string ReferencesString
        {
            get { return string.Join("; ", References.Select(a => a.RefId)).TrimEnd(); }
        }

        public List<AuditReference> GetReferences()
        {
            // BDU ids come first in their stored order, then the other references sorted by
            // Source; a null list is skipped, so two null lists give an empty result.
            var result = new List<AuditReference>();

            if (BduIds != null)
                result.AddRange(BduIds);
            if (References != null)
                result.AddRange(References.OrderBy(p => p.Source));

            return result;
        }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Remediation { get; set; }

        public CPEDelBehavior CPEBehavior { get; set; }

        public SeverityLevel SeverityLevel { get; set; }

        public bool IsShowDetails
        {
            // True only for a non-null, non-empty list; IsShowProducts follows the same rule for
            // Products.
            get { return Details != null && Details.Any(); }
        }

        public bool IsShowProducts
        {
            get { return Products != null && Products.Any(); }
        }

        public List<string> CvssvList { get; set; }

        public List<InventoryItem> InventoryItems { get; set; }

        List<string> _details;
        public List<string> Details { get { return _details; } set { SetProperty(ref _details, value, () => Details); } }

        bool _isEvaluated;

        public bool IsEvaluated
        {
            get { return _isEvaluated; }
            set { SetProperty(ref _isEvaluated, value, () => IsEvaluated); }
        }


        string _ovalDefPath;
        public string OvalDefPath
        {
            get { return _ovalDefPath; }
            set { SetProperty(ref _ovalDefPath, value, () => OvalDefPath); }
        }

        List<string> _products;
        public List<string> Products { get { return _products; } set { SetProperty(ref _products, value, () => Products); } }

        ResultEnumeration? _scanResult;
        public ResultEnumeration? ScanResult { get { return _scanResult; } set { SetProperty(ref _scanResult, value, () => ScanResult); } }
    }
}
