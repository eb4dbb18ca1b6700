/*
 * Negates a bool in both binding directions, so a control can bind to the opposite of a flag.
 */
using System;
using Avalonia.Data.Converters;

namespace NordaFen.Converters
{
    public class InverseBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-bool value gives true here, but false in ConvertBack.
            return value is bool b ? !b : true;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return value is bool b ? !b : false;
        }
    }
}
