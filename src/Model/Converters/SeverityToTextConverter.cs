/*
 * Converts one way only: Convert casts the bound value to SeverityLevel and returns the text of
 * the SeverityLevelConvertToString extension, while ConvertBack throws NotSupportedException, so a
 * two-way binding cannot write back through it.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ScanOVAL.Additions;
using ScanOVAL.Model.Enums;

namespace ScanOVAL.Model.Converters
{
    /// <summary>
    /// Shows a severity level as its localized text.
    /// </summary>
    public class SeverityToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((SeverityLevel)value).SeverityLevelConvertToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
