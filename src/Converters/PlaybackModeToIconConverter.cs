/*
 * Turns a PlaybackMode value into a ready-made icon control for a binding. Each mode selects one
 * of four path-data strings. That string is parsed into geometry, drawn by a white-filled Path and
 * wrapped in a Viewbox. A new control tree is built on every conversion, so each bound target gets
 * its own element and no element is shared between parents.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Media;
using NordaFen.Services;

namespace NordaFen.Converters
{
    public class PlaybackModeToIconConverter : IValueConverter
    {
        /// <summary>
        /// Path-data strings in the markup syntax that Geometry.Parse reads; one is picked per
        /// mode.
        /// </summary>
        private const string PlayData = "M240,128a15.74,15.74,0,0,1-7.6,13.51L88.32,229.65a16,16,0,0,1-16.2.3A15.86,15.86,0,0,1,64,216.13V39.87a15.86,15.86,0,0,1,8.12-13.82,16,16,0,0,1,16.2.3L232.4,114.49A15.74,15.74,0,0,1,240,128Z";
        private const string RepeatOnceData = "M24,128A72.08,72.08,0,0,1,96,56h96V40a8,8,0,0,1,13.66-5.66l24,24a8,8,0,0,1,0,11.32l-24,24A8,8,0,0,1,192,88V72H96a56.06,56.06,0,0,0-56,56,8,8,0,0,1-16,0Zm200-8a8,8,0,0,0-8,8,56.06,56.06,0,0,1-56,56H64V168a8,8,0,0,0-13.66-5.66l-24,24a8,8,0,0,0,0,11.32l24,24A8,8,0,0,0,64,216V200h96a72.08,72.08,0,0,0,72-72A8,8,0,0,0,224,120Zm-88,40a8,8,0,0,0,8-8V104a8,8,0,0,0-11.58-7.16l-16,8a8,8,0,1,0,7.16,14.31l4.42-2.21V152A8,8,0,0,0,136,160Z";
        private const string RepeatAllData = "M24,128A72.08,72.08,0,0,1,96,56h96V40a8,8,0,0,1,13.66-5.66l24,24a8,8,0,0,1,0,11.32l-24,24A8,8,0,0,1,192,88V72H96a56.06,56.06,0,0,0-56,56,8,8,0,0,1-16,0Zm200-8a8,8,0,0,0-8,8,56.06,56.06,0,0,1-56,56H64V168a8,8,0,0,0-13.66-5.66l-24,24a8,8,0,0,0,0,11.32l24,24A8,8,0,0,0,64,216V200h96a72.08,72.08,0,0,0,72-72A8,8,0,0,0,224,120Z";
        private const string ShuffleData = "M237.66,178.34a8,8,0,0,1,0,11.32l-24,24A8,8,0,0,1,200,208V192a72.15,72.15,0,0,1-57.65-30.14l-41.72-58.4A56.1,56.1,0,0,0,55.06,80H32a8,8,0,0,1,0-16H55.06a72.12,72.12,0,0,1,58.59,30.15l41.72,58.4A56.08,56.08,0,0,0,200,176V160a8,8,0,0,1,13.66-5.66ZM143,107a8,8,0,0,0,11.16-1.86l1.2-1.67A56.08,56.08,0,0,1,200,80V96a8,8,0,0,0,13.66,5.66l24-24a8,8,0,0,0,0-11.32l-24-24A8,8,0,0,0,200,48V64a72.15,72.15,0,0,0-57.65,30.14l-1.2,1.67A8,8,0,0,0,143,107Zm-30,42a8,8,0,0,0-11.16,1.86l-1.2,1.67A56.1,56.1,0,0,1,55.06,176H32a8,8,0,0,0,0,16H55.06a72.12,72.12,0,0,0,58.59-30.15l1.2-1.67A8,8,0,0,0,113,149Z";

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null or any value that is not a PlaybackMode gives null, which leaves the target
            // empty.
            if (value is not PlaybackMode mode)
                return null;

            // Enum values outside the four listed modes fall back to the same icon as Linear.
            var data = mode switch
            {
                PlaybackMode.Linear  => PlayData,
                PlaybackMode.LoopOne => RepeatOnceData,
                PlaybackMode.LoopAll => RepeatAllData,
                PlaybackMode.Shuffle => ShuffleData,
                _                    => PlayData
            };

            var path = new Path
            {
                Data = Geometry.Parse(data),
                Fill = Brushes.White,
                Stretch = Stretch.Uniform
            };

            // The Viewbox scales the path to whatever space the target gives it and keeps its
            // aspect ratio.
            return new Viewbox
            {
                Stretch = Stretch.Uniform,
                Child = path
            };
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Only one-way use works: a bound icon can't be turned back into a mode, so a two-way
            // binding would throw here.
            throw new NotSupportedException();
        }
    }
}
