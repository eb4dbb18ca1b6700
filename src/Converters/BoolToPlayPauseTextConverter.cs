/*
 * Turns a bool binding into the label for a play/pause toggle: false gives "Play" and true gives
 * "Pause". ConvertBack returns DoNothing, so the binding never writes back to its source.
 */
using System;
using System.Text;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace NordaFen.Converters
{
    class BoolToPlayPauseTextConverter : IValueConverter
    {

        object? IValueConverter.Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            bool isPlaying;

            // The ! only silences the nullable warning. A null value makes GetType throw
            // NullReferenceException, and any non-bool value throws ArgumentException.
            if (value!.GetType() == typeof(bool))
                isPlaying = (bool)value;
            else
                throw new ArgumentException("le type de la value entrée n'est pas de type bool");


            if (!isPlaying)
                return "Play";
            return "Pause";

        }

        object? IValueConverter.ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return BindingOperations.DoNothing;
        }

    }
}
