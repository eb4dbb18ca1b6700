/*
 * Produces subtitle tracks for a video and caches them on disk. A track comes from a cached SRT
 * file or from backend transcription, whose segments become cues. LoadOrExtractAsync tries the
 * cache first and writes it after extracting. Cache files are keyed by a hash of the video's file
 * name and byte length. Translations are cached separately as a JSON list of per-cue dictionaries,
 * matched back to a track by position only, so they fit only a track with the same cue order.
 * Embedded subtitle streams can also be extracted from the video and parsed as SRT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using NordaFen.Models;

namespace NordaFen.Services
{
    public class SubtitleService
    {
        private readonly PythonBackendClient _client;
        private readonly string _cacheDirectory;
        /// <summary>
        /// Translation JSON files live in a "translations" subfolder of the SRT cache folder, so
        /// both caches share one root.
        /// </summary>
        private readonly string _translationCacheDirectory;

        /// <summary>
        /// The default "cache" is a relative path, so it resolves against the process's current
        /// directory.
        /// </summary>
        public SubtitleService(PythonBackendClient client, string cacheDirectory = "cache")
        {
            _client = client;
            _cacheDirectory = cacheDirectory;
            _translationCacheDirectory = Path.Combine(cacheDirectory, "translations");
            
            // Creating both folders here lets the save methods write files without checking for
            // them first.
            if (!Directory.Exists(_cacheDirectory))
            {
                Directory.CreateDirectory(_cacheDirectory);
            }
            
            if (!Directory.Exists(_translationCacheDirectory))
            {
                Directory.CreateDirectory(_translationCacheDirectory);
            }
        }

        public async Task<SubtitleTrack> ExtractAsync(string videoPath, string? jobId = null)
        {
            // jobId goes to the backend with the request, so the same id can later be passed to
            // CancelTranscriptionAsync.
            var segments = await _client.TranscribeAsync(videoPath, jobId);
            return SegmentsToTrack(segments);
        }

        public Task<bool> CancelTranscriptionAsync(string jobId)
        {
            return _client.CancelTranscribeAsync(jobId);
        }

        public async Task SaveToCacheAsync(string videoPath, SubtitleTrack track)
        {
            // The cache holds SRT text, the format LoadOrExtractAsync reads back with SrtParser.
            // Cue times are written to millisecond precision.
            var srtContent = ConvertToSrt(track);
            var cachePath = GetCacheFilePath(videoPath);
            await File.WriteAllTextAsync(cachePath, srtContent, System.Text.Encoding.UTF8);
        }

        public async Task<SubtitleTrack> LoadOrExtractAsync(string videoPath, string? jobId = null)
        {
            var cachePath = GetCacheFilePath(videoPath);

            // On a cache hit the backend is never called. Any existing file is parsed and returned
            // with no check of its content.
            if (File.Exists(cachePath))
            {
                var parser = new SrtParser();
                return parser.Parse(cachePath);
            }

            // On a miss the track is extracted and then saved. If saving throws, the exception
            // reaches the caller and the extracted track is not returned.
            var track = await ExtractAsync(videoPath, jobId);
            await SaveToCacheAsync(videoPath, track);
            return track;
        }
        
        public async Task<List<SubtitleTrackInfo>> ExtractInternalTracksAsync(string videoPath)
        {
            // Embedded tracks are extracted one after another. A track whose SRT comes back blank
            // is skipped, so the result can be shorter than the list.
            var tracks = await _client.GetInternalTracksAsync(videoPath);
            var result = new List<SubtitleTrackInfo>();

            foreach (var trackInfo in tracks)
            {
                var (srtContent, _) = await _client.ExtractSubtitleAsync(videoPath, trackInfo.SubtitleIndex);

                if (!string.IsNullOrWhiteSpace(srtContent))
                {
                    var parser = new SrtParser();
                    var track = parser.Parse(srtContent);
                    // For language "eng" and title "SDH" the name is "eng (SDH)".
                    result.Add(new SubtitleTrackInfo
                    {
                        Name = $"{trackInfo.Language} ({trackInfo.Title})",
                        Track = track
                    });
                }
            }

            return result;
        }

        public async Task SaveTranslationsAsync(string videoPath, SubtitleTrack track, string fromLang, string toLang)
        {
            // The file name joins the video hash with the language pair, for example
            // "<hash>_en_fr.json". Each direction, en→fr or fr→en, gets its own file.
            var hash = GetVideoHash(videoPath);
            var fileName = $"{hash}_{fromLang}_{toLang}.json";
            var filePath = Path.Combine(_translationCacheDirectory, fileName);

            // Only positions are stored, not cue times or text. Entry i copies every translation
            // cue i holds, including languages other than toLang.
            var translationData = new List<Dictionary<string, string>>();
            foreach (var item in track.Items)
            {
                var translations = new Dictionary<string, string>();
                foreach (var kvp in item.Traductions)
                {
                    translations[kvp.Key] = kvp.Value;
                }
                translationData.Add(translations);
            }

            var json = JsonSerializer.Serialize(translationData, new JsonSerializerOptions { WriteIndented = false });
            await File.WriteAllTextAsync(filePath, json, System.Text.Encoding.UTF8);
        }

        public async Task<bool> LoadTranslationsAsync(string videoPath, SubtitleTrack track, string fromLang, string toLang)
        {
            var hash = GetVideoHash(videoPath);
            var fileName = $"{hash}_{fromLang}_{toLang}.json";
            var filePath = Path.Combine(_translationCacheDirectory, fileName);

            // False tells the caller to translate. A read or parse error also returns false
            // instead of throwing.
            if (!File.Exists(filePath))
            {
                return false;
            }

            try
            {
                var json = await File.ReadAllTextAsync(filePath, System.Text.Encoding.UTF8);
                var translationData = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(json);
                
                if (translationData == null)
                    return false;

                // Cue count is the only check that the cached list fits this track. A mismatch is
                // rejected before anything is written into the cues.
                if (translationData.Count != track.Items.Count)
                    return false;

                for (int i = 0; i < translationData.Count; i++)
                {
                    foreach (var kvp in translationData[i])
                    {
                        // Entries merge into each cue's existing dictionary, overwriting keys for
                        // the same language and keeping other languages.
                        track.Items[i].Traductions[kvp.Key] = kvp.Value;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The hash input is the file name plus its byte length, for example "talk.mp4_1048576".
        /// Its SHA-256 hex is cut to the first 16 characters. The folder is not part of the input,
        /// so equal-sized files with the same name in different folders share cache entries.
        /// </summary>
        private string GetVideoHash(string videoPath)
        {
            try
            {
                var fileInfo = new FileInfo(videoPath);
                var hashInput = $"{fileInfo.Name}_{fileInfo.Length}";
                return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(hashInput))).Substring(0, 16);
            }
            catch
            {
                // FileInfo.Length throws when the file cannot be found, and then the file name
                // without extension becomes the key.
                return Path.GetFileNameWithoutExtension(videoPath);
            }
        }

        /// <summary>
        /// Used by both saving and loading, so both always resolve the same file for a given video.
        /// </summary>
        public string GetCacheFilePath(string videoPath)
        {
            var hash = GetVideoHash(videoPath);
            return Path.Combine(_cacheDirectory, $"{hash}.srt");
        }

        /// <summary>
        /// Cue order follows segment order, and float seconds convert directly; a segment starting
        /// at 1.5 begins at 1.5 s.
        /// </summary>
        private SubtitleTrack SegmentsToTrack(List<SubtitleSegment> segments)
        {
            var track = new SubtitleTrack();
            foreach (var segment in segments)
            {
                track.Add(new SubtitleItem(
                    TimeSpan.FromSeconds(segment.Start),
                    TimeSpan.FromSeconds(segment.End),
                    segment.Text
                ));
            }
            return track;
        }

        private string ConvertToSrt(SubtitleTrack track)
        {
            var sb = new System.Text.StringBuilder();
            // SRT cue numbers start at 1.
            int index = 1;
            
            foreach (var item in track.Items)
            {
                sb.AppendLine(index.ToString());
                sb.AppendLine($"{FormatTime(item.startTime)} --> {FormatTime(item.endTime)}");
                sb.AppendLine(item.text);
                sb.AppendLine();
                index++;
            }
            
            return sb.ToString();
        }

        private string FormatTime(TimeSpan time)
        {
            // Hours come from TotalHours so durations past a day do not wrap. A time of 1 h 2 min
            // 3.045 s formats as "01:02:03,045", with SRT's comma before the milliseconds.
            return $"{(int)time.TotalHours:D2}:{time.Minutes:D2}:{time.Seconds:D2},{time.Milliseconds:D3}";
        }
    }
}
