using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using ScanOVAL.Additions;
using ScanOVAL.Resources;
using ScanOVAL.ViewModel;

namespace ScanOVAL.Framework
{
    /// <summary>
    /// Groups audit items by product, sending items that have no products into a single named empty
    /// group.
    /// </summary>
    public class ProductsGroupDescription : GroupDescription
    {
        private readonly string _emptyGroupName;
        private IValueConverter _converter;
        private StringComparison _stringComparison = StringComparison.Ordinal;

        public ProductsGroupDescription()
        {
        }

        /// <summary>
        /// The product list built here is never stored, so it does not affect grouping; the Exists
        /// check calls IsNullOrEmpty on Products, so it must accept null.
        /// </summary>
        public ProductsGroupDescription(List<AuditItem> items)
        {
            _emptyGroupName = Resource.ScanResultProductsEmptyGroupName;

            List<string> arr = items.Where(a => a.Products != null).SelectMany(p => p.Products).ToList();
            if (items.Exists(p => p.Products.IsNullOrEmpty()))
                arr.Add(_emptyGroupName);
        }

        /// <summary>
        ///     Gets or sets a custom method of grouping that converts a DisplayName string into a new group name.
        /// </summary>
        [DefaultValue(null)]
        public IValueConverter Converter
        {
            get { return _converter; }

            set { _converter = value; OnPropertyChanged("Converter"); }
        }

        /// <summary>
        ///     Gets or sets the StringComparison option used to compare the GroupName and Name.
        /// </summary>
        [DefaultValue(StringComparison.Ordinal)]
        public StringComparison StringComparison
        {
            get { return _stringComparison; }

            set { _stringComparison = value; OnPropertyChanged("StringComparison"); }
        }

        /// <summary>
        ///     Returns the name for the group to which the item belongs.
        /// </summary>
        public override object GroupNameFromItem(object item, int level, CultureInfo culture)
        {
            // Non-audit items and items with no products both fall into the empty group, so they
            // are shown together.
            AuditItem auditItem = item as AuditItem;
            if (auditItem == null)
                return _emptyGroupName;
                
            if (auditItem.Products.IsNullOrEmpty())
                return _emptyGroupName;

            // Returns the product collection itself, not one name; when the result is a
            // collection, the view places the item in a group for each element.
            return auditItem.Products;
        }


        /// <summary>
        /// Determines whether the group name and the item name key match.
        /// </summary>
        public override bool NamesMatch(object groupName, object itemName)
        {
            // Strings are compared using the configured StringComparison, which defaults to
            // ordinal; every other pair falls back to object.Equals.
            string groupNameAsString = groupName as string;
            string itemNameAsString = itemName as string;
            if ((groupNameAsString != null) && (itemNameAsString != null))
            {
                return String.Equals(groupNameAsString, itemNameAsString, StringComparison);
            }

            return object.Equals(groupName, itemName);
        }

        private void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sorts groups by name, or raw values when not given a group, in invariant culture;
        /// descending order simply negates the result.
        /// </summary>
        private class NameComparer : IComparer
        {
            private readonly ListSortDirection _direction;

            /// <summary>
            ///     Creates a NameComparer for comparing two CollectionViewGroups 
            ///     or two objects given their Names.
            /// </summary>
            public NameComparer(ListSortDirection direction)
            {
                _direction = direction;
            }

            /// <summary>
            ///     Compares two CollectionViewGroups or two objects or the Names of two groups 
            ///     or the Name and object(if one is a group)  and returns a value indicating 
            ///     whether one is less than, equal to, or greater than the other.
            /// </summary>
            int IComparer.Compare(object x, object y)
            {
                // A group is compared by its Name, and any other object is compared as itself.
                object valueX = (x as CollectionViewGroup)?.Name ?? x;
                object valueY = (y as CollectionViewGroup)?.Name ?? y;
            
                int result = Comparer.DefaultInvariant.Compare(valueX, valueY);
                return (_direction == ListSortDirection.Ascending) ? result : -result;
            }
        }

    }
}
