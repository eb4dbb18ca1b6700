/*
 * Talks to a local HTTP backend on the loopback address: each method sends one request to one
 * endpoint and maps the JSON reply to app types. Transcription and batch translation take a job
 * id, which the matching cancel call uses to name the running job on the backend. Most methods
 * throw on a non-success status; PingAsync and the two licence methods catch errors and return
 * fallback values instead. One HttpClient is shared by all calls for the instance's lifetime, with
 * a two-hour timeout.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Net.Http.Json;
using System.Linq;
using NordaFen.Models;

namespace NordaFen.Services
{
    public class PythonBackendClient
    {
        private readonly HttpClient _httpClient;
        private const string BaseUrl = "http://127.0.0.1:8000";

        public PythonBackendClient()
        {
            // Relative paths such as "/transcribe" resolve against this base address.
            _httpClient = new HttpClient { BaseAddress = new Uri(BaseUrl) };
            _httpClient.Timeout = TimeSpan.FromMinutes(120);
        }

        public async Task<List<SubtitleSegment>> TranscribeAsync(string videoPath, string? jobId = null)
        {
            // A generated id is not returned, so a caller that wants to cancel must supply its
            // own.
            jobId ??= Guid.NewGuid().ToString();
            // The video is streamed from disk as the request is sent, not loaded into memory
            // first.
            using var fileStream = new FileStream(videoPath, FileMode.Open, FileAccess.Read);
            using var content = new StreamContent(fileStream);
            // The part is labelled video/mp4 whatever the file's real type.
            content.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");

            using var formData = new MultipartFormDataContent
            {
                { content, "file", Path.GetFileName(videoPath) },
                { new StringContent(jobId), "job_id" }
            };

            var response = await _httpClient.PostAsync("/transcribe", formData);
            // Status 499 is checked before EnsureSuccessStatusCode so a cancelled job surfaces as
            // OperationCanceledException rather than HttpRequestException.
            if (response.StatusCode == (System.Net.HttpStatusCode)499)
                throw new OperationCanceledException("Transcription annulée.");
            response.EnsureSuccessStatusCode();

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var result = await response.Content.ReadFromJsonAsync<TranscribeResponse>(options);
            return result?.Segments ?? new List<SubtitleSegment>();
        }

        public async Task<bool> CancelTranscribeAsync(string jobId)
        {
            var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["job_id"] = jobId });
            var response = await _httpClient.PostAsync("/transcribe/cancel", content);
            // True only when the reply parses and holds "cancelled": true; a non-boolean value
            // makes GetBoolean throw.
            if (!response.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return doc.RootElement.TryGetProperty("cancelled", out var c) && c.GetBoolean();
        }

        public async Task<string> TranslateAsync(string text, string fromLang, string toLang)
        {
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["text"] = text,
                ["from_code"] = fromLang,
                ["to_code"] = toLang
            });

            var response = await _httpClient.PostAsync("/translate", content);
            response.EnsureSuccessStatusCode();

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var result = await response.Content.ReadFromJsonAsync<TranslateSingleResponse>(options);
            return result?.Translation ?? string.Empty;
        }

        public async Task<List<string>> TranslateBatchAsync(List<string> texts, string fromLang, string toLang, string? jobId = null)
        {
            // Drops the cancellation flag, so a truncated result looks like a complete one.
            var (translations, _) = await TranslateBatchDetailedAsync(texts, fromLang, toLang, jobId);
            return translations;
        }

        /// <summary>
        /// Variante qui distingue un résultat complet d'un résultat tronqué par annulation, pour ne pas
        /// figer ces derniers dans une piste sauvegardée ensuite. Renvoie la liste alignée sur les
        /// entrées (chaînes vides pour les lignes non traduites) et l'indicateur d'annulation.
        /// </summary>
        public async Task<(List<string> translations, bool cancelled)> TranslateBatchDetailedAsync(List<string> texts, string fromLang, string toLang, string? jobId = null)
        {
            // Sent as a JSON body whose keys are these member names; a null job id is sent as
            // null.
            var requestData = new { texts, from_code = fromLang, to_code = toLang, job_id = jobId };
            var response = await _httpClient.PostAsJsonAsync("/translate_batch", requestData);
            response.EnsureSuccessStatusCode();

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var result = await response.Content.ReadFromJsonAsync<TranslateBatchResponse>(options);
            // A null body yields an empty list and "not cancelled".
            return (result?.Translations ?? new List<string>(), result?.Cancelled ?? false);
        }

        public async Task<bool> CancelTranslateBatchAsync(string jobId)
        {
            var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["job_id"] = jobId });
            var response = await _httpClient.PostAsync("/translate_batch/cancel", content);
            if (!response.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return doc.RootElement.TryGetProperty("cancelled", out var c) && c.GetBoolean();
        }

        public async Task<List<InternalTrackInfo>> GetInternalTracksAsync(string videoPath)
        {
            var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["video_path"] = videoPath });
            var response = await _httpClient.PostAsync("/subtitle_tracks", content);
            response.EnsureSuccessStatusCode();

            var responseBody = await response.Content.ReadAsStringAsync();
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var result = JsonSerializer.Deserialize<SubtitleTracksResponse>(responseBody, options);

            if (result?.Tracks == null) return new List<InternalTrackInfo>();
            // Copies the wire objects into InternalTrackInfo, which carries no JSON attributes.
            return result.Tracks.Select(t => new InternalTrackInfo
            {
                Index = t.Index,
                SubtitleIndex = t.SubtitleIndex,
                Language = t.Language,
                Title = t.Title,
                CodecName = t.CodecName
            }).ToList();
        }

        public async Task<(string content, string format)> ExtractSubtitleAsync(string videoPath, int subtitleIndex)
        {
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["video_path"] = videoPath,
                ["subtitle_index"] = subtitleIndex.ToString()
            });
            var response = await _httpClient.PostAsync("/extract_subtitles", content);
            response.EnsureSuccessStatusCode();

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // A missing or null field becomes an empty string, so an empty format means the
            // backend did not give one.
            var text = doc.RootElement.TryGetProperty("content", out var c) ? (c.GetString() ?? "") : "";
            var format = doc.RootElement.TryGetProperty("format", out var f) ? (f.GetString() ?? "") : "";
            return (text, format);
        }

        public async Task<byte[]> GetTtsAudioAsync(string text, string voice)
        {
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["text"] = text,
                ["voice"] = voice
            });

            var response = await _httpClient.PostAsync("/tts", content);
            response.EnsureSuccessStatusCode();

            // The audio is returned as raw bytes in whatever format the backend produces.
            return await response.Content.ReadAsByteArrayAsync();
        }

        public async Task<bool> PingAsync(int timeoutMs = 2000)
        {
            try
            {
                // The token cancels the request after timeoutMs; that cancellation and any
                // connection failure end in the catch and give false.
                using var cts = new System.Threading.CancellationTokenSource(timeoutMs);
                var response = await _httpClient.GetAsync("/health", cts.Token);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        public async Task<(int daysLeft, bool expired)> GetLicenseStatusAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("/license");
                response.EnsureSuccessStatusCode();
                using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var root = doc.RootElement;
                // Both fields are required; a reply missing either falls through to the fallback
                // below.
                if (root.TryGetProperty("days_left", out var d) && root.TryGetProperty("expired", out var e))
                    return (d.GetInt32(), e.GetBoolean());
            }
            catch { }
            // Any failure or incomplete reply is reported as expired with zero days left.
            return (0, true);
        }

        /// <summary>
        /// Sends a licence key to the licence service (POST /license/activate). reachable is false
        /// when the service could not be asked or gave no usable answer.
        /// </summary>
        public async Task<(bool activated, bool reachable)> ActivateLicenseAsync(string key)
        {
            try
            {
                var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["key"] = key });
                var response = await _httpClient.PostAsync("/license/activate", content);
                response.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // A reply without "activated" counts as unreachable: (false, false).
                if (doc.RootElement.TryGetProperty("activated", out var a))
                    return (a.GetBoolean(), true);
            }
            catch { }
            return (false, false);
        }

        public class TranscribeResponse
        {
            public List<SubtitleSegment> Segments { get; set; } = new();
        }

        public class TranslateSingleResponse
        {
            public string Translation { get; set; } = "";
        }

        public class TranslateBatchResponse
        {
            public List<string> Translations { get; set; } = new();
            public bool Cancelled { get; set; }
        }

        public class SubtitleTracksResponse
        {
            public List<SubtitleTrackItem> Tracks { get; set; } = new();
        }

        public class SubtitleTrackItem
        {
            public int Index { get; set; }
            /// <summary>
            /// Case-insensitive matching does not bridge underscores, so snake_case names need
            /// explicit attributes.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("subtitle_index")]
            public int SubtitleIndex { get; set; }
            /// <summary>
            /// Tracks without a language keep the "und" default.
            /// </summary>
            public string Language { get; set; } = "und";
            public string Title { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("codec_name")]
            public string CodecName { get; set; } = "";
        }

        public class InternalTrackInfo
        {
            public int Index { get; set; }
            public int SubtitleIndex { get; set; }
            public string Language { get; set; } = "und";
            public string Title { get; set; } = "";
            public string CodecName { get; set; } = "";
        }
    }
}
