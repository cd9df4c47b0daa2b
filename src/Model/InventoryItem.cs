/*
 * Data holders for an OVAL inventory definition: its id, version and listed product references,
 * each with an id and source.
 */
using System.Collections.Generic;

namespace ScanOVAL.Model
{
    public class InventoryItem
    {
        public string Id { get; set; }
        public int Version { get; set; }
        public List<InventoryItemReference> References { get; set; }
    }

    public class InventoryItemReference
    {
        public string Id { get; set; }
        public string Source { get; set; }
    }
}
