/*
 * Translates subtitle tracks and single words through the backend client, with disk caching when
 * built with a SubtitleService. TranslateTrackAsync first tries cached translations. On a miss it
 * sends cue texts in batches, writes each result into the cue's Traductions under the target code,
 * and reports progress after every batch. The cache is saved only after a run that was not
 * cancelled. Cancellation goes through CancelTranslateBatchAsync by job id, and the loop stops
 * after the batch whose result reports it.
 */
using System;
using System.Threading.Tasks;
using NordaFen.Models;

namespace NordaFen.Services
{
    public class TranslateServicePython
    {
        private readonly PythonBackendClient _client;
        /// <summary>
        /// Null when built with the client alone, which turns off both cache loading and saving.
        /// </summary>
        private readonly SubtitleService? _subtitleService;
        private const int TranslateChunkSize = 8;

        public TranslateServicePython(PythonBackendClient client)
        {
            _client = client;
        }

        public TranslateServicePython(PythonBackendClient client, SubtitleService subtitleService)
        {
            _client = client;
            _subtitleService = subtitleService;
        }

        public Task TranslateTrackAsync(SubtitleTrack track, string fromLang, string toLang, string? videoPath = null, string? jobId = null)
        {
            // Same as the full overload with no progress callback.
            return TranslateTrackAsync(track, fromLang, toLang, videoPath, jobId, null);
        }

        public async Task TranslateTrackAsync(SubtitleTrack track, string fromLang, string toLang, string? videoPath, string? jobId, Action<int, int>? onProgress)
        {
            // Cache disque — avant le moindre appel réseau. Si cette paire (fichier, source,
            // cible) a déjà été traduite, LoadTranslationsAsync remplit déjà tous les items :
            // on rapporte simplement la progression comme déjà complète et on n'appelle
            // jamais le backend.
            if (_subtitleService != null && videoPath != null)
            {
                // A hit fills every cue from disk, so progress jumps straight to complete and no
                // network call is made.
                var alreadyTranslated = await _subtitleService.LoadTranslationsAsync(videoPath, track, fromLang, toLang);
                if (alreadyTranslated)
                {
                    onProgress?.Invoke(track.Items.Count, track.Items.Count);
                    return;
                }
            }

            try
            {
                // Progress is reported as (done, total). With an empty track it reports (0, 0)
                // once, the loop is skipped, and the empty result is saved.
                int total = track.Items.Count;
                int translatedCount = 0;
                onProgress?.Invoke(0, total);

                for (int offset = 0; offset < total; offset += TranslateChunkSize)
                {
                    // With 20 cues the batches cover items 0–7, 8–15 and 16–19, the last holding 4
                    // texts.
                    int count = Math.Min(TranslateChunkSize, total - offset);
                    var chunk = new System.Collections.Generic.List<string>(count);
                    for (int i = offset; i < offset + count; i++)
                        chunk.Add(track.Items[i].text);

                    var (translations, wasCancelled) = await _client.TranslateBatchDetailedAsync(chunk, fromLang, toLang, jobId);
                    // A batch that returns fewer translations than texts leaves the remaining cues
                    // of that batch without a toLang entry.
                    for (int i = 0; i < translations.Count && offset + i < track.Items.Count; i++)
                        track.Items[offset + i].Traductions[toLang] = translations[i];

                    // The count is based on translations received. A batch at offset 8 that
                    // returns 5 translations reports 13, and the value is capped at total.
                    translatedCount = offset + translations.Count;
                    onProgress?.Invoke(Math.Min(translatedCount, total), total);

                    // A cancelled run returns without saving: its item count would still match,
                    // so a later load would take the partial results for a complete cache.
                    if (wasCancelled)
                        return;
                }

                if (_subtitleService != null && videoPath != null)
                {
                    // A failed cache write is swallowed. The translations already written into the
                    // track stand, and the call completes normally.
                    try
                    {
                        await _subtitleService.SaveTranslationsAsync(videoPath, track, fromLang, toLang);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public Task<bool> CancelTranslateBatchAsync(string jobId)
        {
            return _client.CancelTranslateBatchAsync(jobId);
        }

        public async Task<string> TranslateWordAsync(string word, string fromLang, string toLang)
        {
            // Blank input returns an empty string without calling the backend.
            if (string.IsNullOrWhiteSpace(word))
                return string.Empty;
            
            return await _client.TranslateAsync(word, fromLang, toLang);
        }

        public async Task<byte[]?> GetTtsAudioAsync(string text, string voice)
        {
            return await _client.GetTtsAudioAsync(text, voice);
        }

        public async Task<bool> PingAsync()
        {
            return await _client.PingAsync(2000);
        }
    }
}
