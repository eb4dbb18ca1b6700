/*
 * Maps a NotificationType to the brush for a notification's text. Each of the four named types
 * gets its own parsed hex colour. Other enum values, null and non-NotificationType inputs fall
 * back to white. Every call builds a new brush, and ConvertBack throws NotSupportedException.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using NordaFen.Models;

namespace NordaFen.Converters
{
    public class NotificationForegroundConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is NotificationType type)
            {
                // The discard arm catches numeric values cast to NotificationType that match none
                // of the four named members.
                return type switch
                {
                    NotificationType.Info => new SolidColorBrush(Color.Parse("#A0C4FF")),
                    NotificationType.Success => new SolidColorBrush(Color.Parse("#34D399")),
                    NotificationType.Warning => new SolidColorBrush(Color.Parse("#FCD34D")),
                    NotificationType.Error => new SolidColorBrush(Color.Parse("#FCA5A5")),
                    _ => new SolidColorBrush(Colors.White)
                };
            }
            return new SolidColorBrush(Colors.White);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
