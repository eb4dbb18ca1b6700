/*
 * Picks a foreground brush from a volume number: values above 1.0 get the boost brush, and all
 * others get the normal one.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace NordaFen.Converters
{
    public class VolumeBoostForegroundConverter : IValueConverter
    {
        private static readonly IBrush NormalBrush = new SolidColorBrush(Color.Parse("#6B7280"));
        private static readonly IBrush BoostBrush = new SolidColorBrush(Color.Parse("#F59E0B"));

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Exactly 1.0, non-double values and null all fall through to the normal brush; both
            // brushes are shared static instances.
            if (value is double d && d > 1.0)
                return BoostBrush;
            return NormalBrush;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
