/*
 * Ordered list of cues, appended with Add and exposed read-only, with a lookup of the cue covering
 * a playback position.
 */
using System.Collections.Generic;

namespace NordaFen.Models
{
    public class SubtitleTrack
    {
        private List<SubtitleItem> items;

        public System.Collections.Generic.IReadOnlyList<SubtitleItem> Items => items.AsReadOnly();

        public SubtitleTrack()
        {
            items = new List<SubtitleItem>();
        }

        /// <summary>
        /// Linear scan in insertion order. With overlapping cues the earliest added match wins, and
        /// null means no cue covers the position.
        /// </summary>
        public SubtitleItem? GetCurrent(System.TimeSpan position)
        {
            foreach (var item in items)
            {
                if (item.IsActive(position))
                {
                    return item;
                }
            }
            return null;
        }

        public void Add(SubtitleItem item)
        {
            items.Add(item);
        }
    }
}
