/*
 * Describes one playable file: its path, a title taken from the file name, an optional duration,
 * and its subtitle tracks along with the selected one.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NordaFen.Models
{
    public class MediaItem
    {
        public string FilePath { get; set; }
        public List<SubtitleTrackInfo> SubtitleTracks { get; set; } = new();
        public SubtitleTrackInfo? ActiveSubtitleTrack { get; set; }
        public string Title { get; set; }
        public TimeSpan? Duration { get; set; }

        public MediaItem(string filePath)
        {
            FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
            // Drops the folder and extension, so "videos/talk.mp4" gives "talk". Duration stays
            // null until something sets it.
            Title = Path.GetFileNameWithoutExtension(filePath);
            Duration = null;
        }

        public override string ToString()
        {
            return Title;
        }
    }
}
