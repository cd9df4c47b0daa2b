// Stand-in for the maker's OVAL engine (assembly Scap.Api), which no package registry serves.
// Written from the calls ScanOVAL makes, not from the original. A plain OVAL 5 interpreter that
// works on this machine:
// - objects: Windows file_object (filepath, or path and filename) and registry_object (hive, key,
//   name), independent family_object, their values taken as equals. Objects with var_ref, a set,
//   a filter or another operation are not collected, like every other kind of object; their
//   tests are "not evaluated", as are tests whose states use var_ref.
// - tests: check_existence, then each state field against the item field of the same name with
//   its operation and datatype (version, int, else string), then check.
// - definitions: criteria operators, negate and extend_definition, with OVAL's result tables.
// - external variables and directives are not supported: their file names are ignored.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Microsoft.Win32;
using Scap.Bridge.Oval.Model;
using Scap.Bridge.Oval.Schema;

namespace Scap.Api
{
    public enum ValidationKind
    {
        None,
        XSD
    }

    public class Validator
    {
        /// <summary>
        /// When set, schema warnings are ignored; errors always stop loading.
        /// </summary>
        public bool SuppressWarnings { get; set; }
    }

    public class OvalStatusEventArgs : EventArgs
    {
        public enum OvalStatus
        {
            Evaluate
        }

        public OvalStatusEventArgs(OvalStatus status, int objectsCount)
        {
            Status = status;
            ObjectsCount = objectsCount;
        }

        public OvalStatus Status { get; }

        public int ObjectsCount { get; }
    }

    internal static class Namespaces
    {
        public static readonly XNamespace Definitions = "http://oval.mitre.org/XMLSchema/oval-definitions-5";
        public static readonly XNamespace WindowsDefinitions = Definitions.NamespaceName + "#windows";
        public static readonly XNamespace IndependentDefinitions = Definitions.NamespaceName + "#independent";
        public static readonly XNamespace Results = "http://oval.mitre.org/XMLSchema/oval-results-5";
        public static readonly XNamespace Sc = "http://oval.mitre.org/XMLSchema/oval-system-characteristics-5";
        public static readonly XNamespace WindowsSc = Sc.NamespaceName + "#windows";
        public static readonly XNamespace IndependentSc = Sc.NamespaceName + "#independent";
        public static readonly XNamespace Common = "http://oval.mitre.org/XMLSchema/oval-common-5";
    }

    public class DefinitionEvaluator
    {
        private static readonly Dictionary<string, RegistryHive> Hives = new Dictionary<string, RegistryHive>
        {
            { "HKEY_CLASSES_ROOT", RegistryHive.ClassesRoot },
            { "HKEY_CURRENT_CONFIG", RegistryHive.CurrentConfig },
            { "HKEY_CURRENT_USER", RegistryHive.CurrentUser },
            { "HKEY_LOCAL_MACHINE", RegistryHive.LocalMachine },
            { "HKEY_USERS", RegistryHive.Users }
        };

        private static readonly Dictionary<RegistryValueKind, string> RegistryTypes = new Dictionary<RegistryValueKind, string>
        {
            { RegistryValueKind.String, "reg_sz" },
            { RegistryValueKind.ExpandString, "reg_expand_sz" },
            { RegistryValueKind.Binary, "reg_binary" },
            { RegistryValueKind.DWord, "reg_dword" },
            { RegistryValueKind.MultiString, "reg_multi_sz" },
            { RegistryValueKind.QWord, "reg_qword" }
        };

        private readonly Ns _ns;
        private XElement _definitions;
        private readonly Dictionary<string, List<XElement>> _collected = new Dictionary<string, List<XElement>>();
        private readonly XElement _systemData = new XElement(Namespaces.Sc + "system_data");
        private readonly Dictionary<string, (ResultEnumeration Result, XElement Element)> _testResults =
            new Dictionary<string, (ResultEnumeration Result, XElement Element)>();
        private readonly Dictionary<string, (ResultEnumeration Result, XElement Element)> _definitionResults =
            new Dictionary<string, (ResultEnumeration Result, XElement Element)>();

        public DefinitionEvaluator(Ns ns)
        {
            _ns = ns;
        }

        public Validator Validator { get; } = new Validator();

        /// <summary>
        /// Raised once for each object collected.
        /// </summary>
        public event EventHandler<OvalStatusEventArgs> OvalStatusChanged;

        /// <summary>
        /// Once set, Evaluate stops before the next object with OperationCanceledException.
        /// </summary>
        public bool IsCancellationRequested { get; set; }

        /// <summary>
        /// Reads the definitions file; with XSD it is validated against the schema files of the
        /// Ns folder, and a schema error throws.
        /// </summary>
        public void Load(string path, object context, ValidationKind kind, string externalVariables, string directives)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            if (kind == ValidationKind.XSD)
            {
                settings.ValidationType = ValidationType.Schema;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
                foreach (var xsd in Directory.GetFiles(_ns.Folder, "*.xsd"))
                    settings.Schemas.Add(null, xsd);
                settings.ValidationEventHandler += (s, e) =>
                {
                    if (e.Severity == XmlSeverityType.Error || !Validator.SuppressWarnings)
                        throw e.Exception;
                };
            }

            using (var reader = XmlReader.Create(path, settings))
                _definitions = XElement.Load(reader);
        }

        /// <summary>
        /// Collects every object of the file from this machine, then evaluates every definition.
        /// </summary>
        public ResultDictionary Evaluate()
        {
            var objects = Section("objects").ToList();
            foreach (var obj in objects)
            {
                if (IsCancellationRequested)
                    throw new OperationCanceledException();

                _collected[Id(obj)] = Collect(obj);
                OvalStatusChanged?.Invoke(this, new OvalStatusEventArgs(OvalStatusEventArgs.OvalStatus.Evaluate, objects.Count));
            }

            var results = new ResultDictionary();
            foreach (var definition in Section("definitions"))
                results[Id(definition)] = EvaluateDefinition(Id(definition));
            return results;
        }

        /// <summary>
        /// The OVAL results: each definition with its criteria tree, each test with its tested
        /// items, and the system characteristics.
        /// </summary>
        public OvalSchemaDocument GetOvalResultsDocument(object options)
        {
            return new OvalSchemaDocument(new XElement(Namespaces.Results + "oval_results",
                Generator(Namespaces.Results),
                new XElement(Namespaces.Results + "results",
                    new XElement(Namespaces.Results + "system",
                        new XElement(Namespaces.Results + "definitions", _definitionResults.Values.Select(d => d.Element)),
                        new XElement(Namespaces.Results + "tests", _testResults.Values.Select(t => t.Element)),
                        SystemCharacteristics()))));
        }

        public OvalSchemaDocument GetOvalScDocument(object options)
        {
            return new OvalSchemaDocument(SystemCharacteristics());
        }

        private XElement SystemCharacteristics()
        {
            return new XElement(Namespaces.Sc + "oval_system_characteristics",
                Generator(Namespaces.Sc),
                new XElement(Namespaces.Sc + "system_info",
                    new XElement(Namespaces.Sc + "os_name", Environment.OSVersion.Platform),
                    new XElement(Namespaces.Sc + "os_version", Environment.OSVersion.Version),
                    new XElement(Namespaces.Sc + "architecture", Environment.Is64BitOperatingSystem ? "x86_64" : "x86"),
                    new XElement(Namespaces.Sc + "primary_host_name", Environment.MachineName),
                    new XElement(Namespaces.Sc + "interfaces")),
                new XElement(Namespaces.Sc + "collected_objects",
                    _collected.Select(o => new XElement(Namespaces.Sc + "object",
                        new XAttribute("id", o.Key),
                        new XAttribute("version", (string)Section("objects").First(e => Id(e) == o.Key).Attribute("version") ?? "1"),
                        new XAttribute("flag", o.Value == null ? "not collected" : o.Value.Count == 0 ? "does not exist" : "complete"),
                        o.Value?.Select(i => new XElement(Namespaces.Sc + "reference", new XAttribute("item_ref", (string)i.Attribute("id"))))))),
                new XElement(_systemData));
        }

        private static XElement Generator(XNamespace ns)
        {
            return new XElement(ns + "generator",
                new XElement(Namespaces.Common + "product_name", "Scap.Bridge stand-in"),
                new XElement(Namespaces.Common + "schema_version", "5.11"),
                new XElement(Namespaces.Common + "timestamp", DateTime.Now.ToString("s")));
        }

        private IEnumerable<XElement> Section(string name)
        {
            return _definitions.Element(Namespaces.Definitions + name)?.Elements() ?? Enumerable.Empty<XElement>();
        }

        private static string Id(XElement element)
        {
            return (string)element.Attribute("id");
        }

        private static bool HasVarRef(XElement element)
        {
            return element.Descendants().Any(e => e.Attribute("var_ref") != null);
        }

        private static bool IsCollectedAsWritten(XElement obj)
        {
            return !HasVarRef(obj) && !obj.Descendants().Any(e =>
                e.Name.LocalName == "set" || e.Name.LocalName == "filter" || ((string)e.Attribute("operation") ?? "equals") != "equals");
        }

        /// <summary>
        /// The items found for the object, or null when this kind of object is not collected.
        /// </summary>
        private List<XElement> Collect(XElement obj)
        {
            if (!IsCollectedAsWritten(obj))
                return null;
            if (obj.Name == Namespaces.WindowsDefinitions + "file_object")
                return CollectFile(obj);
            if (obj.Name == Namespaces.WindowsDefinitions + "registry_object")
                return CollectRegistry(obj);
            if (obj.Name == Namespaces.IndependentDefinitions + "family_object")
                return new List<XElement>
                {
                    AddItem(Namespaces.IndependentSc + "family_item",
                        new XElement(Namespaces.IndependentSc + "family", Environment.OSVersion.Platform == PlatformID.Win32NT ? "windows" : "unix"))
                };
            return null;
        }

        private List<XElement> CollectFile(XElement obj)
        {
            var ns = Namespaces.WindowsDefinitions;
            var filepath = (string)obj.Element(ns + "filepath")
                           ?? Path.Combine((string)obj.Element(ns + "path") ?? string.Empty, (string)obj.Element(ns + "filename") ?? string.Empty);
            if (!File.Exists(filepath))
                return new List<XElement>();

            var info = FileVersionInfo.GetVersionInfo(filepath);
            var version = string.IsNullOrEmpty(info.FileVersion)
                ? null
                : $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
            return new List<XElement>
            {
                AddItem(Namespaces.WindowsSc + "file_item",
                    new XElement(Namespaces.WindowsSc + "filepath", filepath),
                    new XElement(Namespaces.WindowsSc + "path", Path.GetDirectoryName(filepath)),
                    new XElement(Namespaces.WindowsSc + "filename", Path.GetFileName(filepath)),
                    version == null ? null : new XElement(Namespaces.WindowsSc + "version", version))
            };
        }

        private List<XElement> CollectRegistry(XElement obj)
        {
            var ns = Namespaces.WindowsDefinitions;
            var hive = (string)obj.Element(ns + "hive") ?? string.Empty;
            var key = (string)obj.Element(ns + "key") ?? string.Empty;
            var name = (string)obj.Element(ns + "name") ?? string.Empty;
            if (!Hives.TryGetValue(hive, out var registryHive))
                return new List<XElement>();

            try
            {
                using (var root = RegistryKey.OpenBaseKey(registryHive, RegistryView.Default))
                using (var subKey = root.OpenSubKey(key))
                {
                    var value = subKey?.GetValue(name);
                    if (value == null)
                        return new List<XElement>();

                    RegistryTypes.TryGetValue(subKey.GetValueKind(name), out var type);
                    var text = value is string[] lines ? string.Join(Environment.NewLine, lines)
                        : value is byte[] bytes ? BitConverter.ToString(bytes).Replace("-", string.Empty)
                        : value.ToString();
                    return new List<XElement>
                    {
                        AddItem(Namespaces.WindowsSc + "registry_item",
                            new XElement(Namespaces.WindowsSc + "hive", hive),
                            new XElement(Namespaces.WindowsSc + "key", key),
                            new XElement(Namespaces.WindowsSc + "name", name),
                            new XElement(Namespaces.WindowsSc + "type", type ?? "reg_none"),
                            new XElement(Namespaces.WindowsSc + "value", text))
                    };
                }
            }
            catch (Exception e) when (e is SecurityException || e is UnauthorizedAccessException)
            {
                return new List<XElement>();
            }
        }

        private XElement AddItem(XName name, params object[] content)
        {
            var item = new XElement(name,
                new XAttribute("id", _systemData.Elements().Count() + 1),
                new XAttribute("status", "exists"),
                content);
            _systemData.Add(item);
            return item;
        }

        private ResultEnumeration EvaluateDefinition(string id)
        {
            if (_definitionResults.TryGetValue(id, out var done))
                return done.Result;

            var definition = Section("definitions").First(d => Id(d) == id);
            var criteria = definition.Element(Namespaces.Definitions + "criteria");
            var (result, tree) = criteria == null ? (ResultEnumeration.NotEvaluated, null) : EvaluateCriteria(criteria);
            var element = new XElement(Namespaces.Results + "definition",
                new XAttribute("definition_id", id),
                new XAttribute("version", (string)definition.Attribute("version") ?? "1"),
                new XAttribute("class", (string)definition.Attribute("class") ?? string.Empty),
                new XAttribute("result", ToText(result)),
                tree);
            _definitionResults[id] = (result, element);
            return result;
        }

        /// <summary>
        /// Evaluates a criteria, criterion or extend_definition; its result attribute holds the
        /// result after its own negate.
        /// </summary>
        private (ResultEnumeration, XElement) EvaluateCriteria(XElement node)
        {
            ResultEnumeration result;
            XElement element;
            switch (node.Name.LocalName)
            {
                case "criteria":
                    var children = node.Elements().Select(EvaluateCriteria).ToList();
                    var op = (string)node.Attribute("operator") ?? "AND";
                    result = Combine(op, children.Select(c => c.Item1));
                    element = new XElement(Namespaces.Results + "criteria", new XAttribute("operator", op), children.Select(c => c.Item2));
                    break;
                case "criterion":
                    var testRef = (string)node.Attribute("test_ref");
                    result = EvaluateTest(testRef);
                    element = new XElement(Namespaces.Results + "criterion", new XAttribute("test_ref", testRef));
                    break;
                default:
                    var definitionRef = (string)node.Attribute("definition_ref");
                    result = EvaluateDefinition(definitionRef);
                    element = new XElement(Namespaces.Results + "extend_definition", new XAttribute("definition_ref", definitionRef));
                    break;
            }

            if ((bool?)node.Attribute("negate") == true)
            {
                result = Negate(result);
                element.SetAttributeValue("negate", "true");
            }
            element.SetAttributeValue("result", ToText(result));
            return (result, element);
        }

        /// <summary>
        /// check_existence over the collected items, then each item against the states, then
        /// check over the items' results. Without states each item takes the existence result.
        /// </summary>
        private ResultEnumeration EvaluateTest(string id)
        {
            if (_testResults.TryGetValue(id, out var done))
                return done.Result;

            var test = Section("tests").First(t => Id(t) == id);
            var ns = test.Name.Namespace;
            var objectRef = (string)test.Element(ns + "object")?.Attribute("object_ref") ?? string.Empty;
            var states = test.Elements(ns + "state")
                .Select(s => Section("states").First(st => Id(st) == (string)s.Attribute("state_ref")))
                .ToList();
            var element = new XElement(Namespaces.Results + "test",
                new XAttribute("test_id", id),
                new XAttribute("version", (string)test.Attribute("version") ?? "1"));

            ResultEnumeration result;
            if (!_collected.TryGetValue(objectRef, out var items) || items == null || states.Any(HasVarRef))
            {
                result = ResultEnumeration.NotEvaluated;
            }
            else
            {
                result = Existence((string)test.Attribute("check_existence") ?? "at_least_one_exists", items.Count);
                var stateOperator = (string)test.Attribute("state_operator") ?? "AND";
                var itemResults = items
                    .Select(item => states.Count == 0 || result != ResultEnumeration.True
                        ? result
                        : Combine(stateOperator, states.Select(s => StateResult(s, item))))
                    .ToList();
                if (states.Count > 0 && result == ResultEnumeration.True && items.Count > 0)
                    result = Check((string)test.Attribute("check"), itemResults);

                element.Add(items.Select((item, i) => new XElement(Namespaces.Results + "tested_item",
                    new XAttribute("item_id", (string)item.Attribute("id")),
                    new XAttribute("result", ToText(itemResults[i])))));
            }

            element.SetAttributeValue("result", ToText(result));
            _testResults[id] = (result, element);
            return result;
        }

        private static ResultEnumeration Existence(string checkExistence, int count)
        {
            switch (checkExistence)
            {
                case "all_exist":
                case "at_least_one_exists":
                    return ToResult(count > 0);
                case "any_exist":
                    return ResultEnumeration.True;
                case "none_exist":
                    return ToResult(count == 0);
                case "only_one_exists":
                    return ToResult(count == 1);
                default:
                    return ResultEnumeration.Error;
            }
        }

        private static ResultEnumeration Check(string check, List<ResultEnumeration> results)
        {
            switch (check)
            {
                case "all":
                    return Combine("AND", results);
                case "at least one":
                    return Combine("OR", results);
                case "only one":
                    return Combine("ONE", results);
                case "none satisfy":
                case "none exist":
                    return Negate(Combine("OR", results));
                default:
                    return ResultEnumeration.Error;
            }
        }

        /// <summary>
        /// Each entity of the state against the item's field of the same name; a field the item
        /// lacks does not match.
        /// </summary>
        private static ResultEnumeration StateResult(XElement state, XElement item)
        {
            var results = state.Elements()
                .Where(entity => entity.Name.Namespace == state.Name.Namespace)
                .Select(entity =>
                {
                    var field = item.Element(item.Name.Namespace + entity.Name.LocalName);
                    return field == null
                        ? ResultEnumeration.False
                        : Compare(field.Value, entity.Value, (string)entity.Attribute("operation") ?? "equals", (string)entity.Attribute("datatype") ?? "string");
                });
            return Combine((string)state.Attribute("operator") ?? "AND", results);
        }

        private static ResultEnumeration Compare(string actual, string expected, string operation, string datatype)
        {
            try
            {
                if (operation == "pattern match")
                    return ToResult(Regex.IsMatch(actual, expected));

                int order;
                switch (datatype)
                {
                    case "version":
                        order = CompareVersions(actual, expected);
                        break;
                    case "int":
                        order = long.Parse(actual).CompareTo(long.Parse(expected));
                        break;
                    default:
                        order = string.CompareOrdinal(actual, expected);
                        break;
                }

                switch (operation)
                {
                    case "equals":
                        return ToResult(order == 0);
                    case "not equal":
                        return ToResult(order != 0);
                    case "less than":
                        return ToResult(order < 0);
                    case "less than or equal":
                        return ToResult(order <= 0);
                    case "greater than":
                        return ToResult(order > 0);
                    case "greater than or equal":
                        return ToResult(order >= 0);
                    default:
                        return ResultEnumeration.Error;
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
                return ResultEnumeration.Error;
            }
        }

        /// <summary>
        /// Compares the numbers of two versions in turn, such as 1.2.10 after 1.2.9; a missing
        /// number counts as 0.
        /// </summary>
        private static int CompareVersions(string actual, string expected)
        {
            var a = VersionNumbers(actual);
            var b = VersionNumbers(expected);
            for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                var order = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
                if (order != 0)
                    return order;
            }
            return 0;
        }

        private static long[] VersionNumbers(string version)
        {
            return Regex.Split(version, "[^0-9]+").Where(p => p.Length > 0).Select(long.Parse).ToArray();
        }

        /// <summary>
        /// OVAL's operator tables: not applicable results are left out; a deciding true or false
        /// wins, else error, unknown and not evaluated in that order.
        /// </summary>
        private static ResultEnumeration Combine(string op, IEnumerable<ResultEnumeration> results)
        {
            var list = results.Where(r => r != ResultEnumeration.NotApplicable).ToList();
            if (list.Count == 0)
                return ResultEnumeration.NotApplicable;

            var trues = list.Count(r => r == ResultEnumeration.True);
            var falses = list.Count(r => r == ResultEnumeration.False);
            var undecided = new ResultEnumeration?[] { ResultEnumeration.Error, ResultEnumeration.Unknown, ResultEnumeration.NotEvaluated }
                .FirstOrDefault(r => list.Contains(r.Value));
            switch (op)
            {
                case "AND":
                    return falses > 0 ? ResultEnumeration.False : undecided ?? ResultEnumeration.True;
                case "OR":
                    return trues > 0 ? ResultEnumeration.True : undecided ?? ResultEnumeration.False;
                case "ONE":
                    return trues > 1 ? ResultEnumeration.False : undecided ?? ToResult(trues == 1);
                case "XOR":
                    return undecided ?? ToResult(trues % 2 == 1);
                default:
                    return ResultEnumeration.Error;
            }
        }

        private static ResultEnumeration Negate(ResultEnumeration result)
        {
            return result == ResultEnumeration.True ? ResultEnumeration.False
                : result == ResultEnumeration.False ? ResultEnumeration.True
                : result;
        }

        private static ResultEnumeration ToResult(bool value)
        {
            return value ? ResultEnumeration.True : ResultEnumeration.False;
        }

        private static string ToText(ResultEnumeration result)
        {
            switch (result)
            {
                case ResultEnumeration.NotEvaluated:
                    return "not evaluated";
                case ResultEnumeration.NotApplicable:
                    return "not applicable";
                default:
                    return result.ToString().ToLowerInvariant();
            }
        }
    }
}
