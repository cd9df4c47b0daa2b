/*
 * Extension helpers shared by the program: a null-or-empty test for sequences, a namespace-free
 * copy of XML elements, and the severity conversions. Severity text is matched against leading
 * English or Russian words to give a SeverityLevel. A level maps to its label from Resource and to
 * a display colour, which HexConverter turns into a "#RRGGBB" string. Any level without its own
 * case, NotAvailable included, falls to the NotAvailable label and a grey colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using ScanOVAL.Model.Enums;
using ScanOVAL.Resources;

namespace ScanOVAL.Additions
{
    public static class Extensions
    {
        /// <summary>
        /// The words that name each level at the start of a severity text, in English or in
        /// Russian, as in "Высокий уровень опасности".
        /// </summary>
        private static readonly Dictionary<string, SeverityLevel> SeverityWords = new Dictionary<string, SeverityLevel>
        {
            { "Critical", SeverityLevel.Critical },
            { "High", SeverityLevel.High },
            { "Medium", SeverityLevel.Medium },
            { "Low", SeverityLevel.Low },
            { "Information", SeverityLevel.Information },
            { "Критический", SeverityLevel.Critical },
            { "Высокий", SeverityLevel.High },
            { "Средний", SeverityLevel.Medium },
            { "Низкий", SeverityLevel.Low },
            { "Информационный", SeverityLevel.Information }
        };

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            // A null source counts as empty; Any reads at most one element, so a lazy sequence is
            // not enumerated in full.
            return source == null || !source.Any();
        }

        /// <summary>
        /// A copy of the element and its descendants with every name reduced to its local name and
        /// the namespace declarations dropped.
        /// </summary>
        public static XElement RemoveNamespace(this XElement element)
        {
            // Recursive: an element with child elements keeps only their stripped copies, while a
            // leaf keeps only its concatenated text value.
            return new XElement(element.Name.LocalName,
                element.Attributes()
                    .Where(a => !a.IsNamespaceDeclaration)
                    .Select(a => new XAttribute(a.Name.LocalName, a.Value)),
                element.HasElements
                    ? element.Elements().Select(RemoveNamespace)
                    : (object)element.Value);
        }

        /// <summary>
        /// The level whose English or Russian name starts the text, in any case; NotAvailable for
        /// any other text.
        /// </summary>
        public static SeverityLevel SeverityLevelFromString(this string text)
        {
            // Null is read as empty text, and surrounding whitespace is trimmed so that " Высокий
            // уровень" still matches.
            var trimmed = (text ?? string.Empty).Trim();
            // The match is by prefix, so "Medium risk" gives Medium. When no key matches,
            // FirstOrDefault yields the enum's zero value, NotAvailable.
            return SeverityWords
                .Where(w => trimmed.StartsWith(w.Key, StringComparison.InvariantCultureIgnoreCase))
                .Select(w => w.Value)
                .FirstOrDefault();
        }

        public static string SeverityLevelConvertToString(this SeverityLevel level)
        {
            // The label comes from Resource, not from the word that was parsed, so a Russian input
            // word may come back in another language.
            switch (level)
            {
                case SeverityLevel.Information:
                    return Resource.SeverityLevel_Information;
                case SeverityLevel.Low:
                    return Resource.SeverityLevel_Low;
                case SeverityLevel.Medium:
                    return Resource.SeverityLevel_Medium;
                case SeverityLevel.High:
                    return Resource.SeverityLevel_High;
                case SeverityLevel.Critical:
                    return Resource.SeverityLevel_Critical;
                default:
                    return Resource.SeverityLevel_NotAvailable;
            }
        }

        public static Color GetColorForSeverity(this SeverityLevel level)
        {
            switch (level)
            {
                case SeverityLevel.Information:
                    return Color.FromArgb(0x00, 0xB0, 0xF0);
                case SeverityLevel.Low:
                    return Color.FromArgb(0x92, 0xD0, 0x50);
                case SeverityLevel.Medium:
                    return Color.FromArgb(0xFF, 0xC0, 0x00);
                case SeverityLevel.High:
                    return Color.FromArgb(0xFF, 0x00, 0x00);
                case SeverityLevel.Critical:
                    return Color.FromArgb(0xC0, 0x00, 0x00);
                default:
                    return Color.FromArgb(0xD9, 0xD9, 0xD9);
            }
        }

        /// <summary>
        /// The colour as "#RRGGBB".
        /// </summary>
        public static string HexConverter(this Color color)
        {
            // X2 pads each channel to two upper-case hex digits, and alpha is dropped. For
            // example, R=0, G=176, B=240 gives "#00B0F0".
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
    }
}
