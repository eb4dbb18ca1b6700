// Stand-in for the SubtitlesParserV2 library (not served by NuGet). Only what SrtParser calls:
// SubtitleParser.ParseStream parses SRT and WebVTT for real; any other format gives no subtitles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SubtitlesParserV2.Models;

namespace SubtitlesParserV2
{
    public static class SubtitleParser
    {
        private static readonly Regex Tag = new("<[^>]*>", RegexOptions.Compiled);

        public static SubtitleParserResultModel ParseStream(Stream stream, Encoding encoding)
        {
            string text;
            using (var reader = new StreamReader(stream, encoding, true, 4096, leaveOpen: true))
                text = reader.ReadToEnd();
            text = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimStart('\uFEFF');

            var result = new SubtitleParserResultModel();
            bool isVtt = text.StartsWith("WEBVTT", StringComparison.Ordinal);
            foreach (var block in text.Split("\n\n"))
            {
                var lines = block.Trim('\n').Split('\n');
                int timing = Array.FindIndex(lines, l => l.Contains("-->"));
                // SRT puts the timing on the first or second line (after the cue number); a block
                // without one (a WebVTT header, NOTE or STYLE block, or stray text) is not a cue.
                if (timing < 0 || timing > 1) continue;

                var parts = lines[timing].Split("-->");
                var endField = parts[1].Trim().Split(' ', '\t')[0];
                int start = ParseTime(parts[0].Trim(), isVtt);
                if (start < 0) continue;

                var cue = new SubtitleModel { StartTime = start, EndTime = ParseTime(endField, isVtt) };
                for (int i = timing + 1; i < lines.Length; i++)
                {
                    var line = Tag.Replace(lines[i], "").Trim();
                    if (line.Length > 0) cue.Lines.Add(line);
                }
                result.Subtitles.Add(cue);
            }
            return result;
        }

        /// <summary>
        /// "hh:mm:ss,mmm" (SRT) or "[hh:]mm:ss.mmm" (WebVTT) to milliseconds; -1 when unreadable.
        /// </summary>
        private static int ParseTime(string value, bool isVtt)
        {
            var fields = value.Replace(',', '.').Split(':');
            if (fields.Length < (isVtt ? 2 : 3) || fields.Length > 3) return -1;
            int h = 0, m, field = 0;
            if (fields.Length == 3 && !int.TryParse(fields[field++], NumberStyles.None, CultureInfo.InvariantCulture, out h)) return -1;
            if (!int.TryParse(fields[field++], NumberStyles.None, CultureInfo.InvariantCulture, out m)) return -1;
            if (!decimal.TryParse(fields[field], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var s)) return -1;
            return (int)((h * 3600 + m * 60) * 1000 + Math.Round(s * 1000));
        }
    }
}

namespace SubtitlesParserV2.Models
{
    public class SubtitleParserResultModel
    {
        public List<SubtitleModel> Subtitles { get; } = new();
    }

    public class SubtitleModel
    {
        /// <summary>Milliseconds from the start of the media; -1 when the file's value is unreadable.</summary>
        public int StartTime { get; set; }
        public int EndTime { get; set; }
        public List<string> Lines { get; } = new();
    }
}
