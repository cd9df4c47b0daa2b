/*
 * Runs a real scan over a temporary folder and checks the interpreted results, then tests the
 * result interpreter and the CPE product filter separately. The scan test puts real paths into
 * definitions.xml, signs and parses it, and evaluates it with DefinitionEvaluator. It then copies
 * each result, its details and its products onto the parsed items. InterpreterRules works from a
 * fixed results.xml without scanning.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using ScanOVAL.Model;
using ScanOVAL.Model.Enums;
using Scap.Api;
using Scap.Bridge.Oval.Model;
using Scap.Bridge.Oval.Schema;
using Xunit;

namespace ScanOVAL.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// The calls MainViewModel.EvaluateOvalFile makes for one loaded file.
        /// </summary>
        [Fact]
        public void ScanFindsThePresentFileOnly()
        {
            var folder = TestFiles.NewFolder();
            var present = Path.Combine(folder, "present.txt");
            File.WriteAllText(present, "installed");
            // The placeholders become paths that exist here, so the data's tests look at this
            // folder and the file just written.
            var xml = TestFiles.ReadData("definitions.xml").Replace("$PRESENT$", present).Replace("$FOLDER$", folder);
            var key = RSA.Create();
            var path = TestFiles.SignToFile(xml, key);
            Assert.True(new OvalDefinitionsParser(key.ToXmlString(false)).TryParse(path, out var parsed, out _));
            var items = parsed.ToList();

            var evaluator = new DefinitionEvaluator(new Ns(folder));
            evaluator.Load(path, null, ValidationKind.None, "external-variables.xml", "oval-directives.xml");
            var results = evaluator.Evaluate();
            // The interpreter reads the results document of this evaluation, so it is built only
            // after Evaluate.
            var interpret = new OvalResultInterpreter(evaluator.GetOvalResultsDocument(null).SchemaDocument);
            foreach (var item in items)
            {
                // Results are looked up by the definition ids the parser read from the same file.
                item.ScanResult = results[item.Id];
                item.Details = interpret.GetInterpretationDetails(item.Id);
                // Products keep the inventory definitions the interpreter reports as extended,
                // minus the CPE kinds named by the item's behavior.
                item.Products = OvalDefinitionsParser.GetProducts(item.InventoryItems, interpret.GetExtendDefinitions(item.Id), item.CPEBehavior);
            }

            Assert.Equal(ResultEnumeration.True, items[0].ScanResult);
            Assert.Contains(present, items[0].Details.Single());
            Assert.Equal(new[] { "cpe:/o:vendor:os:10" }, items[0].Products);
            Assert.Equal(ResultEnumeration.False, items[1].ScanResult);
            Assert.Empty(items[1].Details);
            Assert.Empty(items[1].Products);
        }

        public class InterpreterRules
        {
            /// <summary>
            /// xUnit gives each test its own instance, so every test gets a fresh interpreter over
            /// the same fixed results.
            /// </summary>
            private readonly OvalResultInterpreter _interpreter =
                new OvalResultInterpreter(XElement.Parse(TestFiles.ReadData("results.xml")));

            [Fact]
            public void RegistryItemIsShownAsKeyNameAndValue()
            {
                // A registry item is shown as hive and key, then '!' and the value name, then ':'
                // and the value.
                Assert.Equal(new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\Vendor!Version:1.0" }, _interpreter.GetInterpretationDetails("oval:test:def:10"));
            }

            [Fact]
            public void DefinitionOfExtendsOnlyBorrowsTheirItems()
            {
                // The details of def:11 equal those of def:10, reached through its extension.
                Assert.Equal(new[] { "oval:test:def:10" }, _interpreter.GetExtendDefinitions("oval:test:def:11"));
                Assert.Equal(new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\Vendor!Version:1.0" }, _interpreter.GetInterpretationDetails("oval:test:def:11"));
            }

            [Fact]
            public void NegatedCriterionShowsTheItemsThatFailedTheTest()
            {
                Assert.Equal(new[] { @"C:\old.dll (1.0.0.0)" }, _interpreter.GetInterpretationDetails("oval:test:def:12"));
            }
        }

        [Theory]
        [InlineData(CPEDelBehavior.NONE, new[] { "cpe:/a:vendor:product", "cpe:/o:vendor:os", "cpe:/h:vendor:box" })]
        [InlineData(CPEDelBehavior.CPEA, new[] { "cpe:/o:vendor:os", "cpe:/h:vendor:box" })]
        [InlineData(CPEDelBehavior.CPEO, new[] { "cpe:/a:vendor:product", "cpe:/h:vendor:box" })]
        [InlineData(CPEDelBehavior.CPEAO, new[] { "cpe:/h:vendor:box" })]
        public void ProductsLeaveOutTheCpeKindsOfTheBehavior(CPEDelBehavior behavior, string[] expected)
        {
            var inventory = new List<InventoryItem>
            {
                new InventoryItem
                {
                    Id = "oval:test:def:3",
                    References = new[] { "cpe:/a:vendor:product", "cpe:/o:vendor:os", "cpe:/h:vendor:box" }
                        .Select(id => new InventoryItemReference { Id = id, Source = "CPE" }).ToList()
                },
                new InventoryItem
                {
                    Id = "oval:test:def:4",
                    References = new List<InventoryItemReference> { new InventoryItemReference { Id = "cpe:/a:other:app", Source = "CPE" } }
                }
            };

            // Only def:3 is extended, so def:4's cpe:/a:other:app never appears. Each behavior
            // then drops application (a), operating-system (o) or both kinds and always keeps
            // hardware (h). For CPEAO this leaves only cpe:/h:vendor:box.
            Assert.Equal(expected, OvalDefinitionsParser.GetProducts(inventory, new List<string> { "oval:test:def:3" }, behavior));
        }
    }
}
