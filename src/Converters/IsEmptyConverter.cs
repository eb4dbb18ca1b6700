/*
 * Reports whether a bound value has no elements. Null, and any value that is not enumerable, also
 * count as empty. Conversion is one-way, since ConvertBack throws.
 */
using System;
using System.Collections;
using Avalonia.Data.Converters;

namespace NordaFen.Converters
{
    public class IsEmptyConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is ICollection collection)
            {
                return collection.Count == 0;
            }
            // A lazy IEnumerable that is not an ICollection is empty when it yields nothing.
            if (value is IEnumerable enumerable)
            {
                // Only one MoveNext is called, so a lazy sequence yields at most one element here.
                // A string is IEnumerable, so "" is empty and "a" is not.
                return !enumerable.GetEnumerator().MoveNext();
            }
            return true;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
