using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace ScanOVAL.Tests
{
    /// <summary>
    /// The test data, and definitions signed as the vendor signs them, with a key made here.
    /// </summary>
    internal static class TestFiles
    {
        public static string ReadData(string name)
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name));
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ScanOVAL.Tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Writes the XML with an enveloped signature made with the key, and returns its path.
        /// </summary>
        public static string SignToFile(string xml, RSA key)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);

            var signedXml = new SignedXml(document) { SigningKey = key };
            var reference = new Reference(string.Empty);
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));

            var path = Path.Combine(NewFolder(), "definitions.xml");
            document.Save(path);
            return path;
        }

        public static XmlDocument LoadForCheck(string path)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(path);
            return document;
        }
    }
}
