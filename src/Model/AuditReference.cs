/*
 * Gives reference entries value equality over their three strings, so duplicates can be found in
 * sets, dictionaries or Distinct. Equals and GetHashCode read the same fields and must change
 * together.
 */
using System;

namespace ScanOVAL.Model
{
    public class AuditReference : IEquatable<AuditReference>
    {
        public string Source { get; set; }
        public string RefId { get; set; }
        public string Reference { get; set; }

        public bool Equals(AuditReference other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Comparison is ordinal and case-sensitive, and two null fields count as equal.
            return string.Equals(this.Source, other.Source) && string.Equals(this.RefId, other.RefId) && string.Equals(this.Reference, other.Reference);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime types must match, so an instance of a derived type never equals a
            // base instance.
            return obj.GetType() == this.GetType() && Equals((AuditReference)obj);
        }

        public override int GetHashCode()
        {
            // Overflow wraps here instead of throwing. The properties are settable, so changing
            // one after storing the object in a hash set changes its hash.
            unchecked
            {
                var hashCode = (this.Source != null ? this.Source.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.RefId != null ? this.RefId.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.Reference != null ? this.Reference.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
