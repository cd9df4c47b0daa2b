/*
 * Reads an OVAL definitions file and accepts it only if its XML signature verifies against one of
 * the RSA public keys given at construction. It then turns the file's vulnerability definitions
 * into AuditItem objects. TryParse drives the flow: TryLoadWithCheck loads and verifies the
 * document, and the file is rejected if any definition targets a non-Windows family. Inventory
 * definitions become InventoryItem objects first, then GetAuditItemFromXElement maps each
 * vulnerability definition and links the inventory items its criteria extend. GetProducts later
 * turns linked inventory ids into product reference ids, optionally dropping application or OS CPE
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using NLog;
using ScanOVAL.Additions;
using ScanOVAL.Model.Enums;
using ScanOVAL.ViewModel;

namespace ScanOVAL.Model
{
    public class OvalDefinitionsParser
    {
        /// <summary>
        /// Gathers the references of each inventory item whose id is in defIds (exact,
        /// case-sensitive match). It then removes ids starting with the application prefix cpe:/a,
        /// the operating-system prefix cpe:/o, or both, depending on cpeBehavior; NONE or any other
        /// value keeps all of them. Duplicates across items are kept. For example, refs cpe:/a:x
        /// and cpe:/o:y with CPEO leave [cpe:/a:x].
        /// </summary>
        public static List<string> GetProducts(List<InventoryItem> inventoryItems, List<string> defIds, CPEDelBehavior cpeBehavior)
        {
            var refs = inventoryItems
                .Where(p => defIds.Contains(p.Id))
                .SelectMany(p => p.References)
                .ToList();

            switch (cpeBehavior)
            {
                case CPEDelBehavior.CPEA:
                    refs = refs.Where(p => !p.Id.StartsWith("cpe:/a")).ToList();
                    break;
                case CPEDelBehavior.CPEO:
                    refs = refs.Where(p => !p.Id.StartsWith("cpe:/o")).ToList();
                    break;
                case CPEDelBehavior.CPEAO:
                    refs = refs.Where(p => !p.Id.StartsWith("cpe:/a") && !p.Id.StartsWith("cpe:/o")).ToList();
                    break;
            }

            return refs
                .Select(p => p.Id)
                .ToList();
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// RSA public keys as XML strings, tried in order by TryLoadWithCheck.
        /// </summary>
        private readonly string[] _publicKeys;

        public OvalDefinitionsParser(params string[] publicKeys)
        {
            _publicKeys = publicKeys;
        }

        /// <summary>
        /// results is an empty list on every failure path, and failMessage carries user-facing
        /// resource text, empty on success. Any exception thrown while loading or checking the
        /// signature is reported as an XML parse error.
        /// </summary>
        public bool TryParse(string ovalFilePath, out IEnumerable<AuditItem> results, out string failMessage)
        {
            results = new List<AuditItem>();

            List<XElement> definitionElements;
            XDocument doc;
            XmlDocument xml;

            try
            {
                var sign = TryLoadWithCheck(ovalFilePath, _publicKeys, out xml);
                // null means the document has no Signature element at all; false means one exists
                // but matches none of the keys.
                if (sign is null)
                {
                    Logger.Warn(Resources.Resource.Logger_NoDigitalSignature, ovalFilePath);
                    failMessage = Resources.Resource.NoDigitalSignature;
                    return false;
                }
                if (sign == false)
                {
                    Logger.Warn(Resources.Resource.Logger_InvalidSignature, ovalFilePath);
                    failMessage = Resources.Resource.InvalidSignature;
                    return false;
                }
                // Converts the verified XmlDocument to LINQ to XML for the queries below.
                using var read = new XmlNodeReader(xml);
                doc = XDocument.Load(read);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, Resources.Resource.Logger_XmlParseError, ovalFilePath);
                failMessage = Resources.Resource.XmlParseError;
                return false;
            }

            // Only direct definition children of the root's definitions element that carry a class
            // attribute are considered.
            definitionElements = doc.Root?.Element(Settings.XmlnsOvalDef + Settings.Definitions)?.Elements(Settings.XmlnsOvalDef + Settings.Definition)
                .Where(p => p.Attribute(Settings.ClassStr) is not null)
                .ToList();

            if (definitionElements is null || !definitionElements.Any())
            {
                Logger.Error(Resources.Resource.Logger_NoDefinitionsInFile, ovalFilePath);
                failMessage = Resources.Resource.NoDefinitionsInFile;
                return false;
            }

            // If any definition has an affected element naming a family other than Windows
            // (compared ignoring case), the whole file is rejected; affected elements without a
            // family attribute pass.
            if (definitionElements.Any(x => x.Element(Settings.XmlnsOvalDef + Settings.Metadata) is { } metaElmt && metaElmt.Elements(Settings.XmlnsOvalDef + Settings.Affected)
                .Any(affectedElmt =>
                {
                    var a = affectedElmt.Attribute(Settings.AffectedFamily);
                    return a != null && !string.Equals(a.Value, Settings.WindowsFamily, StringComparison.InvariantCultureIgnoreCase);
                })))
            {
                Logger.Warn(Resources.Resource.Logger_OnlyWindowsDefsAllowed, ovalFilePath);
                failMessage = Resources.Resource.OnlyWindowsDefsAllowed;
                return false;
            }

            // Inventory definitions are built first because each audit item links to them by id.
            var invEls = definitionElements
                .Where(p => p.Attribute(Settings.ClassStr) is { } a && a.Value.Equals(Settings.Inventory, StringComparison.InvariantCultureIgnoreCase))
                .ToList();

            var invItems = invEls
                .Select(GetInvDef)
                .Where(p => p != null)
                .ToList();

            // Only vulnerability-class definitions produce results, and other classes are ignored.
            // Definitions missing an id or metadata are dropped with a warning, and if none remain
            // the file fails.
            var defEls = definitionElements
                .Where(p => p.Attribute(Settings.ClassStr) is { } a && a.Value.Equals(Settings.Vulnerability, StringComparison.InvariantCultureIgnoreCase))
                .ToList();

            results = defEls
                .Select(p => GetAuditItemFromXElement(p, invItems))
                .Where(p => p != null)
                .ToList();

            if (!results.Any())
            {
                Logger.Warn(Resources.Resource.Logger_NoVulnsInFile, ovalFilePath);
                failMessage = Resources.Resource.NoVulnsInFile;
                return false;
            }

            failMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// PreserveWhitespace keeps the text exactly as signed so the digest still matches, and a
        /// null XmlResolver stops external DTDs and entities from being fetched. Keys are tried in
        /// order: the first null (no signature) or true ends the loop, while no keys or no match
        /// gives false. Load errors propagate to the caller.
        /// </summary>
        private static bool? TryLoadWithCheck(string xmlPath, string[] publicKeys, out XmlDocument xml)
        {
            xml = new XmlDocument
            {
                PreserveWhitespace = true,
                XmlResolver = null
            };

            xml.Load(xmlPath);
            foreach (var key in publicKeys)
            {
                var res = CheckSignature(xml, key);

                if (res is null)
                    return null;

                if (res == true)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// publicKey is RSA key XML, loaded through an XmlDocument before FromXmlString, so
        /// malformed key XML throws before any signature is looked at. Only the first element named
        /// Signature is verified. If there is none, the result is null; otherwise SignedXml checks
        /// the reference digests and the signature value against the key.
        /// </summary>
        public static bool? CheckSignature(XmlDocument xmlDoc, string publicKey)
        {
            var xmlForKey = new XmlDocument();
            xmlForKey.LoadXml(publicKey);

            using var key = RSA.Create();
            key.FromXmlString(xmlForKey.InnerXml);

            var signedXml = new SignedXml(xmlDoc);
            var signatureNodes = xmlDoc.GetElementsByTagName("Signature");
            if (signatureNodes.Count <= 0)
                return null;

            signedXml.LoadXml((XmlElement) signatureNodes[0]);
            return signedXml.CheckSignature(key);
        }

        /// <summary>
        /// Splits references into those whose source, upper-cased invariantly, equals
        /// Settings.FSTEC (Item1) and all the others (Item2), each list keeping input order. An
        /// empty input gives two empty lists.
        /// </summary>
        private static Tuple<List<AuditReference>, List<AuditReference>> GetBduRefs(List<AuditReference> refs)
        {
            var bdu = new List<AuditReference>();
            var other = new List<AuditReference>();

            if (refs.Any())
            {
                bdu = refs.Where(q => q.Source.ToUpperInvariant() == Settings.FSTEC).ToList();
                foreach (var reference in refs)
                {
                    if (!bdu.Contains(reference))
                        other.Add(reference);
                }
            }

            return new Tuple<List<AuditReference>, List<AuditReference>>(bdu, other);
        }

        /// <summary>
        /// A missing id or metadata element returns null with a warning, and a missing version
        /// leaves 0. References lacking the id or source attribute keep null fields. A non-integer
        /// version makes int.Parse throw, and because TryParse calls this outside its try block,
        /// the exception reaches TryParse's caller.
        /// </summary>
        private static InventoryItem GetInvDef(XElement element)
        {
            var invItem = new InventoryItem();

            if (element.Attribute(Settings.Id) is { } id)
            {
                invItem.Id = id.Value;
            }
            else
            {
                Logger.Warn($"Required attribute {Settings.Id} is missing. Raw: {element}");
                return null;
            }

            if (element.Attribute(Settings.Version) is { } version)
                invItem.Version = int.Parse(version.Value);

            if (element.Element(Settings.XmlnsOvalDef + Settings.Metadata) is not { } metaElmt)
            {
                Logger.Warn($"Required element {Settings.Metadata} is missing into \"{invItem.Id}\".");
                return null;
            }

            var refEls = metaElmt.Elements(Settings.XmlnsOvalDef + Settings.Reference);
            invItem.References = refEls
                .Select(p => new InventoryItemReference
                {
                    Id = p.Attribute(Settings.RefId)?.Value,
                    Source = p.Attribute(Settings.Source)?.Value
                })
                .ToList();

            return invItem;
        }

        /// <summary>
        /// Follows the same id, version and metadata rules as GetInvDef. References are split into
        /// BDU ids and other references. Severity defaults to NotAvailable and, along with
        /// remediation and the CVSS list, is filled only when the metadata contains the BDU
        /// element.
        /// </summary>
        private static AuditItem GetAuditItemFromXElement(XElement element, List<InventoryItem> inventoryItems)
        {
            var auditItem = new AuditItem();

            if (element.Attribute(Settings.Id) is { } id)
            {
                auditItem.Id = id.Value;
            }
            else
            {
                Logger.Warn($"Required attribute {Settings.Id} is missing. Raw: {element}");
                return null;
            }

            if (element.Attribute(Settings.Version) is { } version)
            {
                auditItem.Version = int.Parse(version.Value);
            }

            if (element.Element(Settings.XmlnsOvalDef + Settings.Metadata) is not { } metaElmt)
            {
                Logger.Warn($"Required element {Settings.Metadata} is missing into \"{auditItem.Id}\".");
                return null;
            }

            var rawReferences = metaElmt.Elements(Settings.XmlnsOvalDef + Settings.Reference).ToList();
            var refs = rawReferences.Select(p => new AuditReference
            {
                Source = p.Attribute(Settings.Source)?.Value,
                RefId = p.Attribute(Settings.RefId)?.Value,
                Reference = p.Attribute(Settings.RefUrl)?.Value
            }).ToList();

            var bduAndOtherRefs = GetBduRefs(refs);

            auditItem.BduIds = bduAndOtherRefs.Item1;
            auditItem.References = bduAndOtherRefs.Item2;

            if (metaElmt.Element(Settings.XmlnsOvalDef + Settings.Title) is { } titleElmt)
                auditItem.Title = titleElmt.Value;

            auditItem.SeverityLevel = SeverityLevel.NotAvailable;
            if (metaElmt.Element(Settings.XmlnsOvalDef + Settings.Bdu) is { } bduElmt)
            {
                if (bduElmt.Element(Settings.XmlnsOvalDef + Settings.Severity) is { } sevElmt)
                    auditItem.SeverityLevel = sevElmt.Value.SeverityLevelFromString();

                if (bduElmt.Element(Settings.XmlnsOvalDef + Settings.Remediation) is { } remElmt)
                    auditItem.Remediation = remElmt.Value;

                var cvssvlEls = bduElmt.Elements(Settings.XmlnsOvalDef + Settings.Cvssv20);
                auditItem.CvssvList = cvssvlEls.Select(p => p.Value).ToList();
            }

            if (metaElmt.Element(Settings.XmlnsOvalDef + Settings.Description) is { } description)
                auditItem.Description = description.Value;

            if (metaElmt.Element(Settings.XmlnsOvalDef + Settings.Ovaldb) is { } ovaldb &&
                ovaldb.Attribute(Settings.Cpeb) is { } cpeBehavior)
            {
                // The attribute is an integer cast directly to the enum. A number with no matching
                // member still casts and is treated like NONE by the switch in GetProducts. A
                // missing ovaldb element or attribute gives NONE.
                auditItem.CPEBehavior = (CPEDelBehavior)int.Parse(cpeBehavior.Value);
            }
            else
            {
                auditItem.CPEBehavior = CPEDelBehavior.NONE;
            }

            // ExtendDefinition elements are collected at any depth under criteria, nested criteria
            // included, and their definition references select inventory items by id, ignoring
            // case. A null inventory list yields an empty list, and with no criteria element
            // InventoryItems is not set.
            if (element.Element(Settings.XmlnsOvalDef + Settings.Criteria) is { } criteriaElmt)
            {
                var defElements = criteriaElmt
                    .Descendants(Settings.XmlnsOvalDef + Settings.ExtendDefinition)
                    .Where(p => p.Attribute(Settings.DefinitionRef) != null)
                    .Select(p => p.Attribute(Settings.DefinitionRef)?.Value)
                    .ToList();

                auditItem.InventoryItems = inventoryItems?.Where(p =>
                        defElements.Exists(x => x.Equals(p.Id, StringComparison.InvariantCultureIgnoreCase)))
                        .ToList()
                    ?? new List<InventoryItem>();
            }

            return auditItem;
        }
    }
}
