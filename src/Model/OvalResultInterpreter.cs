/*
 * Turns an OVAL results document into, for each vulnerability definition that evaluated true,
 * readable descriptions of the system items behind that result plus the ids of the definitions it
 * extends. The constructor does all the work once. CollectDataFromResultsFile selects the
 * definitions, ParseCriteria walks each criteria tree to the tests and extended definitions that
 * agree with its outcome, GetItems resolves tests to item elements in the system characteristics
 * section, and GetItemsForId renders those elements as strings. Results live in _interpretation
 * and are only read afterwards, through the indexer and the two Get methods, which return empty
 * results for an unknown id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using NLog;
using ScanOVAL.Additions;
using ScanOVAL.Resources;

namespace ScanOVAL.Model
{
    public sealed class OvalResultInterpreter
    {
        /// <summary>
        /// Result for one definition: ExtendDefinitions holds the referenced definition ids found
        /// by GetItems, and Items holds the rendered item strings. Both start as empty lists, so a
        /// default instance has no null collections.
        /// </summary>
        public class InterpreterPair
        {
            public InterpreterPair()
            {
                ExtendDefinitions = new List<string>();
                Items = new List<string>();
            }

            public IEnumerable<string> ExtendDefinitions { get; set; }

            public IEnumerable<string> Items { get; set; }
        }

        /// <summary>
        /// Keyed by definition id. It starts empty and stays empty if the constructor's work
        /// throws, so lookups then behave as if no definition matched.
        /// </summary>
        private readonly Dictionary<string, InterpreterPair> _interpretation
            = new Dictionary<string, InterpreterPair>();

        /// <summary>
        /// Any exception from collecting or rendering is logged and swallowed, and the interpreter
        /// is then usable but empty. This includes a null argument, a missing element on the
        /// expected path, a missing attribute, a non-boolean result value, or a duplicate
        /// definition id.
        /// </summary>
        public OvalResultInterpreter(XElement xOvalResults)
        {
            try
            {
                var collected = CollectDataFromResultsFile(xOvalResults);
                // ToDictionary runs here inside the try, and GetItemsForId builds its list
                // eagerly, so rendering failures are caught too. Only the final Distinct is
                // deferred until Items is read.
                _interpretation =
                    collected.ToDictionary(
                        x => x.Key, x => new InterpreterPair { ExtendDefinitions = x.Value.Item1, Items = GetItemsForId(x.Value.Item2) });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, Resource.UnableInterpretOVALResults);
            }
        }

        /// <summary>
        /// An unknown id gives a new empty pair that is not stored, so changing it has no effect on
        /// later lookups.
        /// </summary>
        public InterpreterPair this[string definitionId] 
        {
            get
            {
                if (!_interpretation.ContainsKey(definitionId))
                    return new InterpreterPair();

                return _interpretation[definitionId];
            }
        }        

        /// <summary>
        /// Each listed item type has a compact format built from a few child elements. If a
        /// required child is absent, or the type is not listed, XToStringSequence lists all
        /// children instead. The returned Distinct drops repeated strings, so two items rendering
        /// to the same text appear once.
        /// </summary>
        private static IEnumerable<string> GetItemsForId(IEnumerable<XElement> xItems)
        {
            var items = new List<string>();

            foreach (var xItem in xItems)
            {
                var newXItem = xItem.RemoveNamespace();
                string singleItem = string.Empty;
                switch (newXItem.Name.LocalName)
                {
                    case "registry_item":
                        // All five children must exist even though type is not printed. Example:
                        // hive HKEY_LOCAL_MACHINE, key SOFTWARE\App, name Ver and value 2 give
                        // HKEY_LOCAL_MACHINE\SOFTWARE\App!Ver:2.
                        if (newXItem.Element("hive") != null && newXItem.Element("key") != null
                            && newXItem.Element("name") != null && newXItem.Element("value") != null
                            && newXItem.Element("type") != null)
                        {
                            singleItem = string.Format("{0}\\{1}!{2}:{3}", newXItem.Element("hive").Value,
                                        newXItem.Element("key").Value, newXItem.Element("name").Value,
                                        newXItem.Element("value").Value);
                        }
                        else
                        {
                            singleItem = XToStringSequence(newXItem);
                        }
                        break;
                    case "file_item":
                        if (newXItem.Element("filepath") != null && newXItem.Element("version") != null)
                        {
                            // Example: filepath C:\a.dll with version 1.2 gives C:\a.dll (1.2).
                            singleItem = string.Format("{0} ({1})",
                                newXItem.Element("filepath").Value, newXItem.Element("version").Value);
                        }
                        else
                        {
                            singleItem = XToStringSequence(newXItem);
                        }
                        break;
                    // Both variants share one format, prefixed with the literal text
                    // fileeffectiverights.
                    case "fileeffectiverights_item":
                    case "fileeffectiverights53_item":
                        if (newXItem.Element("filepath") != null && newXItem.Element("trustee_sid") != null)
                        {
                            singleItem = string.Format("{0}: {1} ({2})", "fileeffectiverights", newXItem.Element("filepath").Value,
                                        newXItem.Element("trustee_sid").Value);
                        }
                        else
                        {
                            singleItem = XToStringSequence(newXItem);
                        }
                        break;
                    case "regkeyeffectiverights_item":
                    case "regkeyeffectiverights53_item":
                        if (newXItem.Element("hive") != null && newXItem.Element("key") != null)
                        {
                            singleItem = string.Format("{0}\\{1}",
                                newXItem.Element("hive").Value, newXItem.Element("key").Value);
                        }
                        else
                        {
                            singleItem = XToStringSequence(newXItem);
                        }
                        break;
                    case "textfilecontent_item":
                        if (newXItem.Element("filepath") != null)
                        {
                            singleItem = string.Format("{0}: {1}", "textfilecontent", newXItem.Element("filepath").Value);
                        }
                        else
                        {
                            singleItem = XToStringSequence(newXItem);
                        }
                        break;
                    case "accesstoken_item":
                        if (newXItem.Element("security_principle") != null)
                        {
                            singleItem = string.Format("{0}: {1}", "accesstoken", newXItem.Element("security_principle").Value);
                        }
                        else
                        {
                            singleItem = XToStringSequence(newXItem);
                        }
                        break;
                    case "user_item":
                        // Only the user name is shown, with no prefix.
                        singleItem = newXItem.Element("user") != null ? newXItem.Element("user").Value : XToStringSequence(newXItem);
                        break;
                    case "service_item":
                        if (newXItem.Element("display_name") != null && newXItem.Element("current_state") != null)
                        {
                            // The prefix comes from Settings.Service rather than from a literal.
                            singleItem = string.Format("{0}: {1} ({2})",
                                    Settings.Service,
                                newXItem.Element("display_name").Value, newXItem.Element("current_state").Value);
                        }
                        else
                        {
                            singleItem = XToStringSequence(newXItem);
                        }
                        break;
                    case "family_item":
                        singleItem = newXItem.Element("family") != null ? string.Format("{0}: {1}", Settings.Family, newXItem.Element("family").Value) : XToStringSequence(newXItem);
                        break;
                    case "dpkginfo_item":
                    case "rpminfo_item":
                        // Both package kinds render as name followed by evr in parentheses.
                        if (newXItem.Element("name") != null && newXItem.Element("evr") != null)
                        {
                            singleItem = string.Format("{0} ({1})", newXItem.Element("name").Value, newXItem.Element("evr").Value);
                        }
                        else
                        {
                            singleItem = XToStringSequence(newXItem);
                        }
                        break;
                    case "uname_item":
                        // No child is checked here: every child is listed after the prefix.
                        singleItem = string.Format("{0}: {1}", "uname: ", XToStringSequence(newXItem));
                        break;
                    case "port_item":
                        if (newXItem.Element("local_address") != null && newXItem.Element("local_port") != null
                            && newXItem.Element("protocol") != null)
                        {
                            singleItem = string.Format("{0}:{1} ({2})", newXItem.Element("local_address").Value,
                                newXItem.Element("local_port").Value, newXItem.Element("protocol").Value);
                        }
                        else
                        {
                            singleItem = XToStringSequence(newXItem);
                        }
                        break;
                    default:
                        singleItem = XToStringSequence(newXItem);
                        break;
                }
                items.Add(singleItem);
            }
            return items.Distinct();
        }

        /// <summary>
        /// Fallback text lists every direct child as name=value in document order, joined by a
        /// comma and a space. For example, children a=1 and b=2 give a=1, b=2, and an element with
        /// no children gives an empty string.
        /// </summary>
        private static string XToStringSequence(XElement xItem)
        {
            return string.Join(", ", xItem.Elements().Select(e => string.Format("{0}={1}", e.Name, e.Value)));
        }

        /// <summary>
        /// Returns, for each matching definition id, the pair from GetItems: extended definition
        /// ids and the set of item elements. A null document throws ArgumentNullException, which
        /// the constructor catches.
        /// </summary>
        private Dictionary<string, Tuple<List<string>, HashSet<XElement>>> CollectDataFromResultsFile(XElement xOvalResults)
        {
            if (xOvalResults == null)
                throw new ArgumentNullException("xOvalResults");

            var result = new Dictionary<string, Tuple<List<string>, HashSet<XElement>>>();

            // Definitions are kept only when their Settings.ClassStr attribute equals
            // Settings.Vulnerability and their Settings.Result attribute equals Settings.TrueStr,
            // both compared ignoring case. A definition missing either attribute throws.
            var defsXElements = xOvalResults.Element(Settings.XmlnsResults + Settings.Results)
                                            .Element(Settings.XmlnsResults + Settings.System)
                                            .Element(Settings.XmlnsResults + Settings.Definitions)
                                            .Elements()
                                            .Where(d => d.Attribute(Settings.ClassStr).Value.Equals(Settings.Vulnerability, StringComparison.InvariantCultureIgnoreCase)
                                                     && d.Attribute(Settings.Result).Value.Equals(Settings.TrueStr, StringComparison.InvariantCultureIgnoreCase))
                                            .ToList();
            foreach (var def in defsXElements)
            {
                // Passed empty, so GetItems keeps every item type.
                string mainItemType = string.Empty;
                var criteria = def.Element(Settings.XmlnsResults + Settings.Criteria);
                Tuple<List<string>, HashSet<XElement>> itemSets = GetItems(criteria, xOvalResults, mainItemType);
                // Every criterion element at any depth. It is used only to tell whether the
                // definition tests anything itself.
                var criterions = FindCriterionFromDef(criteria);

                // A definition made up only of extended definitions, with no criterion anywhere
                // and no items found, borrows the items of each extended definition. Only one
                // level is followed, because the extended definitions' own extend ids are
                // discarded. An id with no matching definition makes First throw.
                if (itemSets.Item1.Count != 0 && itemSets.Item2.Count == 0 && criterions.Count == 0)
                {
                    foreach (var extendId in itemSets.Item1)
                    {
                        var newDef = xOvalResults.Element(Settings.XmlnsResults + Settings.Results)
                                         .Element(Settings.XmlnsResults + Settings.System)
                                         .Element(Settings.XmlnsResults + Settings.Definitions)
                                         .Elements().First(d => d.Attribute(Settings.DefinitionId).Value.Equals(extendId));
                        foreach (var itemSet in GetItems(newDef.Element(Settings.XmlnsResults + Settings.Criteria), xOvalResults, mainItemType).Item2)
                        {
                            itemSets.Item2.Add(itemSet);
                        }
                    }
                }
                // A repeated definition id makes Add throw, and the whole interpretation is lost
                // through the constructor's catch.
                result.Add(def.Attribute(Settings.DefinitionId).Value, itemSets);
            }               
            return result;
        }

        /// <summary>
        /// Direct criterion children are collected first, then nested criteria are searched
        /// recursively. For criteria(A, criteria(B), C) the order is A, C, B.
        /// Settings.ExtendDefinition children are not searched.
        /// </summary>
        private List<XElement> FindCriterionFromDef(XElement criteria)
        {
            var criterionElements = new List<XElement>();
            foreach (var newCriterion in criteria.Elements(Settings.XmlnsResults + Settings.Criterion))
            {
                criterionElements.Add(newCriterion);
            }
            foreach (var newCriteria in criteria.Elements(Settings.XmlnsResults + Settings.Criteria))
            {
                criterionElements.AddRange(FindCriterionFromDef(newCriteria));
            }
            return criterionElements;
        }

        /// <summary>
        /// Splits ParseCriteria's entries. Keys containing Settings.Def are kept as extended
        /// definition ids, and every other key is taken as a test id and resolved to item elements.
        /// A non-empty mainItemType keeps only items whose local name is mainItemType followed by
        /// Settings.Item.
        /// </summary>
        private Tuple<List<string>, HashSet<XElement>> GetItems(XElement criteria, XElement xOvalResults, string mainItemType)
        {
            var itemSets = new HashSet<XElement>();
            var extendIds = new List<string>();
            foreach (var res in ParseCriteria(criteria))
            {
                if (!res.Key.Contains(Settings.Def))
                {
                    string value = res.Value;
                    // Finds the test whose Settings.TestId attribute equals the key; First throws
                    // if there is none. Only tested items whose result string equals the value
                    // from ParseCriteria are kept, so items that made the test come out the other
                    // way are skipped.
                    var itemIds = xOvalResults.Element(Settings.XmlnsResults + Settings.Results)
                                                  .Element(Settings.XmlnsResults + Settings.System)
                                                  .Element(Settings.XmlnsResults + Settings.Tests)
                                                  .Elements().First(t => t.Attribute(Settings.TestId).Value == res.Key).Elements(Settings.XmlnsResults + Settings.TestedItem)
                                                        .Where(ti => ti.Attribute(Settings.Result).Value == value)
                                                        .Select(ti => ti.Attribute(Settings.ItemId).Value);

                    foreach (var itemId in itemIds)
                    {
                        // Each item id is looked up in the system data of the system
                        // characteristics section, which uses the Settings.OvalSc namespace
                        // instead of Settings.XmlnsResults. The HashSet keeps an item element
                        // reached from several tests only once.
                        var item = xOvalResults.Element(Settings.XmlnsResults + Settings.Results)
                                                  .Element(Settings.XmlnsResults + Settings.System)
                                                  .Element(Settings.OvalSc + Settings.OvalSystemCharacteristics)
                                                  .Element(Settings.OvalSc + Settings.SystemData)
                                                  .Elements().First(el => el.Attribute(Settings.Id).Value.Equals(itemId));
                        if (!string.IsNullOrEmpty(mainItemType))
                        {
                            if (item.Name.LocalName == mainItemType + Settings.Item)
                                itemSets.Add(item);
                        }
                        else
                        {
                            itemSets.Add(item);
                        }
                    }
                }
                else
                {
                    extendIds.Add(res.Key);
                }
            }

            return new Tuple<List<string>, HashSet<XElement>>(extendIds, itemSets);
        }

        /// <summary>
        /// Maps each test or definition id reachable in this tree to the result string it should
        /// have had. It follows only children whose raw result attribute equals this node's
        /// effective result. Example: criteria with result false and negate true has effective
        /// result true, so children with result true are followed, and such a criterion with negate
        /// true is stored as false. The first value stored for an id wins, in this order: criterion
        /// elements, extended definitions, then nested criteria.
        /// </summary>
        private Dictionary<string, string> ParseCriteria(XElement criteria)
        {
            var retDictionary = new Dictionary<string, string>();

            // The negate attribute counts only when its text equals Settings.TrueStr exactly,
            // including case.
            var negate = criteria.Attribute(Settings.Negate) != null && criteria.Attribute(Settings.Negate).Value == Settings.TrueStr;
            // bool.Parse accepts only true or false text, in any case; any other result value
            // throws FormatException.
            var rawResult = bool.Parse(criteria.Attribute(Settings.Result).Value);
            var logicResult = negate ? !rawResult : rawResult;
            // Lower-cased because bool.ToString gives True or False, while the attribute
            // comparisons below are case-sensitive.
            var criteriaValue = logicResult.ToString().ToLower();

            foreach (var criterion in criteria.Elements(Settings.XmlnsResults + Settings.Criterion).Where(el => el.Attribute(Settings.Result).Value == criteriaValue))
            {
                var id = criterion.Attribute(Settings.TestRef).Value;
                var negateCriterion = criterion.Attribute(Settings.Negate) != null && criterion.Attribute(Settings.Negate).Value == Settings.TrueStr;
                var currentResult = bool.Parse(criterion.Attribute(Settings.Result).Value);
                // logicResult is reused for the child, but criteriaValue is already fixed, so the
                // filters below are unaffected.
                logicResult = negateCriterion ? !currentResult : currentResult;
                var value = logicResult.ToString().ToLower();
                if (!retDictionary.ContainsKey(id))
                {
                    retDictionary.Add(id, value);
                }
            }

            foreach (var definitionExtend in criteria.Elements(Settings.XmlnsResults + Settings.ExtendDefinition).Where(el => el.Attribute(Settings.Result).Value == criteriaValue))
            {
                // GetItems routes keys containing Settings.Def to its list of extended definition
                // ids.
                var id = definitionExtend.Attribute(Settings.DefinitionRef).Value;
                var negateCriterion = definitionExtend.Attribute(Settings.Negate) != null && definitionExtend.Attribute(Settings.Negate).Value == Settings.TrueStr;
                var currentResult = bool.Parse(definitionExtend.Attribute(Settings.Result).Value);
                logicResult = negateCriterion ? !currentResult : currentResult;
                var value = logicResult.ToString().ToLower();

                //Exclude negate extend definitions
                if (!negateCriterion)
                {
                    if (!retDictionary.ContainsKey(id))
                    {
                        retDictionary.Add(id, value);
                    }
                }
            }

            // Nested criteria are parsed against their own effective result, and their entries are
            // added only for ids not yet present.
            foreach (var subCriteria in criteria.Elements(Settings.XmlnsResults + Settings.Criteria).Where(el => el.Attribute(Settings.Result).Value == criteriaValue))
            {
                foreach (var item in ParseCriteria(subCriteria))
                {
                    if (!retDictionary.ContainsKey(item.Key))
                        retDictionary.Add(item.Key, item.Value);
                }
            }

            return retDictionary;
        }

        /// <summary>
        /// Returns a new list on each call, so changing it does not touch the stored data; an
        /// unknown id gives an empty list.
        /// </summary>
        public List<string> GetInterpretationDetails(string defId)
        {
            if (_interpretation.ContainsKey(defId))
                return _interpretation[defId].Items.ToList();

            return new List<string>();
        }

        /// <summary>
        /// Same as GetInterpretationDetails, but for extended definition ids.
        /// </summary>
        public List<string> GetExtendDefinitions(string defId)
        {
            if (_interpretation.ContainsKey(defId))
                return _interpretation[defId].ExtendDefinitions.ToList();

            return new List<string>();
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
