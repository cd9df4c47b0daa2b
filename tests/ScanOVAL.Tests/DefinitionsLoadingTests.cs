/*
 * Checks that signed OVAL definitions parse into audit items, and that signature checking
 * separates unsigned, altered and wrongly keyed files. Each test signs the shared definitions.xml
 * data with TestFiles.SignToFile. It then hands the parser or CheckSignature the public half of
 * the key as XML.
 */
using System.Linq;
using System.Security.Cryptography;
using ScanOVAL.Model;
using ScanOVAL.Model.Enums;
using ScanOVAL.Resources;
using Xunit;

namespace ScanOVAL.Tests
{
    public class DefinitionsLoadingTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test signs with its own fresh key
        /// pair.
        /// </summary>
        private readonly RSA _key = RSA.Create();

        [Fact]
        public void SignedFileBecomesAuditItems()
        {
            var path = TestFiles.SignToFile(TestFiles.ReadData("definitions.xml"), _key);
            // ToXmlString(false) exports only the public parameters, which is all verification
            // needs.
            var parser = new OvalDefinitionsParser(_key.ToXmlString(false));

            Assert.True(parser.TryParse(path, out var parsed, out var failMessage));
            // A successful parse leaves the fail message empty rather than null.
            Assert.Equal(string.Empty, failMessage);
            var items = parsed.ToList();
            Assert.Equal(new[] { "oval:test:def:1", "oval:test:def:2" }, items.Select(i => i.Id));

            var first = items[0];
            Assert.Equal(3, first.Version);
            Assert.Equal("BDU:2020-00001", first.BduIdsString);
            Assert.Equal("CVE-2020-0001", first.ReferencesString);
            Assert.Equal("https://cve.example/CVE-2020-0001", first.References.Single().Reference);
            Assert.Equal("Уязвимость продукта", first.Title);
            Assert.Equal("Описание уязвимости", first.Description);
            Assert.Equal("Установить обновление", first.Remediation);
            Assert.Equal(SeverityLevel.High, first.SeverityLevel);
            Assert.Equal(new[] { "AV:N/AC:M/Au:N/C:C/I:C/A:C" }, first.CvssvList);
            Assert.Equal(CPEDelBehavior.CPEA, first.CPEBehavior);
            Assert.Equal("oval:test:def:3", first.InventoryItems.Single().Id);
            Assert.Equal(2, first.InventoryItems.Single().References.Count);

            var second = items[1];
            Assert.Equal(SeverityLevel.Critical, second.SeverityLevel);
            Assert.Equal(CPEDelBehavior.NONE, second.CPEBehavior);
            Assert.Empty(second.References);
            Assert.Empty(second.InventoryItems);
        }

        [Fact]
        public void UnsignedFileHasNoSignature()
        {
            var path = System.IO.Path.Combine(TestFiles.NewFolder(), "unsigned.xml");
            System.IO.File.WriteAllText(path, TestFiles.ReadData("definitions.xml"));

            // A file with no signature element gives null. That differs from the false returned
            // for a signature that does not verify.
            Assert.Null(OvalDefinitionsParser.CheckSignature(TestFiles.LoadForCheck(path), _key.ToXmlString(false)));
        }

        [Fact]
        public void ChangedSignedFileFails()
        {
            var document = TestFiles.LoadForCheck(TestFiles.SignToFile(TestFiles.ReadData("definitions.xml"), _key));
            var title = document.GetElementsByTagName("title")[0];
            // The enveloped reference covers the whole document except the signature, so editing
            // one title after signing breaks verification.
            title.InnerText = "Другой заголовок";

            Assert.False(OvalDefinitionsParser.CheckSignature(document, _key.ToXmlString(false)));
        }

        [Fact]
        public void FileSignedWithAnotherKeyFailsWithShippedKeys()
        {
            var document = TestFiles.LoadForCheck(TestFiles.SignToFile(TestFiles.ReadData("definitions.xml"), _key));

            // Neither shipped public key belongs to the key made here, so a well-formed signature
            // still fails against both.
            Assert.False(OvalDefinitionsParser.CheckSignature(document, Resource.PublicKey));
            Assert.False(OvalDefinitionsParser.CheckSignature(document, Resource.PublicKeyDranetor));
        }
    }
}
