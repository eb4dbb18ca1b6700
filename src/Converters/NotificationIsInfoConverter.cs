/*
 * Yields true only for NotificationType.Info, so a view can show info-only elements. Null or any
 * other value yields false, and ConvertBack throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using NordaFen.Models;

namespace NordaFen.Converters
{
    public class NotificationIsInfoConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is NotificationType type && type == NotificationType.Info;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
