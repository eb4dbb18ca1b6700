/*
 * Mutable bag of user settings with defaults: English source, French target, volume and speed at
 * 1.0, remaining time and subtitles shown, and no playlist paths.
 */
using System.Collections.Generic;

namespace NordaFen.Models
{
    public class AppPreferences
    {
        public List<string> PlaylistPaths { get; set; } = new();
        public string LanguageSource { get; set; } = "en";
        public string LanguageTarget { get; set; } = "fr";
        public double Volume { get; set; } = 1.0;
        public double Speed { get; set; } = 1.0;
        public bool ShowRemainingTime { get; set; } = true;
        public bool IsSubtitleVisible { get; set; } = true;
    }
}
