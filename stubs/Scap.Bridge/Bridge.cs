// Stand-in for the maker's OVAL engine (assemblies Scap.Api and Scap.Bridge), which no package
// registry serves. Written from the calls ScanOVAL makes, not from the original: the version, the
// result values, the schema folder and the documents that the evaluator in DefinitionEvaluator.cs
// produces.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Scap.Bridge
{
    public class About
    {
        public static About Instance { get; } = new About();

        /// <summary>
        /// The version of this stand-in assembly.
        /// </summary>
        public string ProductFullVersion => typeof(About).Assembly.GetName().Version.ToString();
    }
}

namespace Scap.Bridge.Oval.Schema
{
    /// <summary>
    /// The folder that holds the OVAL schema (.xsd) files.
    /// </summary>
    public class Ns
    {
        public Ns(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; }
    }
}

namespace Scap.Bridge.Oval.Model
{
    public enum ResultEnumeration
    {
        True,
        False,
        Unknown,
        Error,
        NotEvaluated,
        NotApplicable
    }

    /// <summary>
    /// The result of each definition, by definition id.
    /// </summary>
    public class ResultDictionary : Dictionary<string, ResultEnumeration>
    {
    }

    /// <summary>
    /// An OVAL results or system characteristics document.
    /// </summary>
    public class OvalSchemaDocument
    {
        public OvalSchemaDocument(XElement schemaDocument)
        {
            SchemaDocument = schemaDocument;
        }

        /// <summary>
        /// The root element of the document.
        /// </summary>
        public XElement SchemaDocument { get; }

        public void Save(string path)
        {
            Save(path, false);
        }

        /// <summary>
        /// Writes the XML, or with html a table of the definitions and their results; the folder
        /// is created when it is missing.
        /// </summary>
        public void Save(string path, bool html)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            if (!html)
            {
                SchemaDocument.Save(path);
                return;
            }

            var rows = SchemaDocument.Descendants(Scap.Api.Namespaces.Results + "definition")
                .Select(d => new XElement("tr",
                    new XElement("td", (string)d.Attribute("definition_id")),
                    new XElement("td", (string)d.Attribute("class")),
                    new XElement("td", (string)d.Attribute("result"))));
            var page = new XElement("html",
                new XElement("body",
                    new XElement("table", new XAttribute("border", 1),
                        new XElement("tr", new XElement("th", "definition_id"), new XElement("th", "class"), new XElement("th", "result")),
                        rows)));
            File.WriteAllText(path, "<!DOCTYPE html>" + page);
        }
    }
}
