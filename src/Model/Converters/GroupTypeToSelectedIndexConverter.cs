/*
 * Translates a ScanResultGroupType to a list index and back. GroupByRisk maps to 0 and
 * GroupByProduct maps to 1. Any other enum value gives -1, and any other index gives None.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ScanOVAL.Model.Enums;

namespace ScanOVAL.Model.Converters
{
    public class GroupTypeToSelectedIndexConverter : IValueConverter
    {
        /// <summary>
        /// The value is unboxed directly, so a null value throws instead of mapping to -1.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch ((ScanResultGroupType)value)
            {
                case ScanResultGroupType.GroupByRisk: return 0;
                case ScanResultGroupType.GroupByProduct: return 1;
                default: return -1;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch ((int)value)
            {
                case 0: return ScanResultGroupType.GroupByRisk;
                case 1: return ScanResultGroupType.GroupByProduct;
                default: return ScanResultGroupType.None;
            }
        }
    }
}
