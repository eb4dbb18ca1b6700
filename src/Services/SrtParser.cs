/*
 * Turns subtitle text, given either as a file path or as the raw text itself, into a SubtitleTrack
 * using SubtitlesParserV2, reading it as UTF-8. A parser exception or a null result gives an empty
 * track. Cues with a negative start or blank text are dropped, and unusable end times are repaired
 * so that each kept cue lasts at least 1 ms.
 */
using System;
using System.IO;
using System.Text;
using NordaFen.Models;
using SubtitlesParserV2;

namespace NordaFen.Services
{
    public class SrtParser
    {
        public SubtitleTrack Parse(string pathOrContent)
        {
            // Any string naming an existing file is read as a file; every other string is parsed
            // as subtitle content.
            if (File.Exists(pathOrContent))
            {
                using var stream = File.OpenRead(pathOrContent);
                return ParseStream(stream);
            }
            else
            {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(pathOrContent));
                return ParseStream(stream);
            }
        }

        private SubtitleTrack ParseStream(Stream stream)
        {
            var track = new SubtitleTrack();
            SubtitlesParserV2.Models.SubtitleParserResultModel parsedFile;

            try
            {
                parsedFile = SubtitleParser.ParseStream(stream, Encoding.UTF8);
            }
            catch (Exception)
            {
                // Parser exceptions are swallowed; callers see an empty track, as for a file with
                // no cues.
                return track;
            }

            if (parsedFile == null) return track;

            for (int i = 0; i < parsedFile.Subtitles.Count; i++)
            {
                var sub = parsedFile.Subtitles[i];
                if (sub.StartTime < 0) continue;

                // La lib peut retourner un EndTime négatif ou égal à StartTime :
                // on substitue une durée par défaut plutôt que de perdre la ligne.
                var endTime = sub.EndTime;
                // Missing end gets two seconds: start 5000, end -1 gives 7000; start 5000, end
                // 5000 gives 5001.
                if (endTime < 0) endTime = sub.StartTime + 2000;
                if (endTime <= sub.StartTime) endTime = sub.StartTime + 1;

                // Multi-line cues are joined with "\n" into one text.
                var rawText = string.Join("\n", sub.Lines);
                if (string.IsNullOrWhiteSpace(rawText)) continue;

                track.Add(new SubtitleItem(TimeSpan.FromMilliseconds(sub.StartTime), TimeSpan.FromMilliseconds(endTime), rawText));
            }

            return track;
        }
    }
}
