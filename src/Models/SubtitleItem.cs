/*
 * One timed subtitle cue with fixed start, end and text. It also holds a mutable map of
 * translations keyed by language code, which translation code fills in place.
 */
using System.Collections.Generic;

namespace NordaFen.Models
{
    public class SubtitleItem
    {
        public Dictionary<string, string> Traductions { get; } = new Dictionary<string, string>();

        public readonly System.TimeSpan startTime;
        public readonly System.TimeSpan endTime;
        public readonly string text;

        public SubtitleItem(System.TimeSpan? startTime,
            System.TimeSpan? endTime, string? text)
        {
            // Missing times default to zero, so a cue built with both times null is active only at
            // position zero.
            this.startTime = startTime ?? System.TimeSpan.FromMilliseconds(0);
            this.endTime = endTime ?? System.TimeSpan.FromMilliseconds(0);
            this.text = text ?? "";
        }

        public bool IsActive(System.TimeSpan position)
        {
            // Both bounds are inclusive. When one cue ends at 2 s and the next starts at 2 s, both
            // are active at exactly 2 s.
            if (position >= startTime && position <= endTime)
            {
                return true;
            }
            return false;
        }

        public string GetTranslation(string langue)
        {
            // A language with no entry yields an empty string, never null.
            if (!Traductions.TryGetValue(langue, out var translation))
            {
                return "";
            }
            return translation;
        }
    }
}
