/*
 * Exercises PythonBackendClient, SubtitleService and TranslateServicePython as they are joined in
 * the app, against a running helper service and with no UI. The constructor gives each test
 * instance its own cache directory under TestSetup.Root, and xUnit creates a new instance for
 * every test, so files cached by one test cannot answer another. The tests cover health and
 * licence status, embedded track extraction, speech transcription with its cache file, batched
 * translation with progress and cache, cancellation of a batch, and word translation and speech
 * audio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NordaFen.Models;
using NordaFen.Services;
using NordaFen.ViewModels;
using Xunit;

namespace NordaFen.Tests
{
    /// <summary>
    /// The services as App joins them, against the running helper-service stand-in
    /// (tools/test.sh starts it on 127.0.0.1:8000).
    /// </summary>
    public class HelperServiceTests
    {
        /// <summary>
        /// One client is shared by both services.
        /// </summary>
        private readonly PythonBackendClient _client = new();
        private readonly SubtitleService _subtitles;
        private readonly TranslateServicePython _translate;

        public HelperServiceTests()
        {
            // The "N" format gives 32 hex digits with no hyphens, which makes the directory name
            // unique for each test instance.
            _subtitles = new SubtitleService(_client, Path.Combine(TestSetup.Root, "cache-" + Guid.NewGuid().ToString("N")));
            // The translation service takes the subtitle service built on the line above, so that
            // one must be constructed first.
            _translate = new TranslateServicePython(_client, _subtitles);
        }

        private static SubtitleTrack Track(params string[] lines)
        {
            var track = new SubtitleTrack();
            for (int i = 0; i < lines.Length; i++)
                track.Add(new SubtitleItem(TimeSpan.FromSeconds(i * 2), TimeSpan.FromSeconds(i * 2 + 1), lines[i]));
            return track;
        }

        [Fact]
        public async Task Service_answers_health_and_reports_the_trial_expired()
        {
            Assert.True(await _translate.PingAsync());
            var status = await new LicenseManager(_client).ForceRecheckAsync();
            Assert.Equal(LicenseState.TrialExpired, status.State);
            Assert.False(status.IsPro);
            // ActivateLicenseAsync returns a (success, message) tuple; an unknown key gives false
            // together with the invalid-key message, word for word.
            Assert.Equal((false, "Clé invalide ou expirée. Vérifiez la saisie et réessayez."),
                await new LicenseManager(_client).ActivateLicenseAsync("AAAA-BBBB"));
        }

        [Fact]
        public async Task Embedded_subtitle_track_is_found_and_parsed()
        {
            // A 4-second video with this SRT embedded in it; the first cue ends at 2.5 s.
            var video = TestMedia.Video(4, srt: "1\n00:00:01,000 --> 00:00:02,500\nHello there\n\n2\n00:00:03,000 --> 00:00:03,900\nGood bye\n");
            var tracks = await _subtitles.ExtractInternalTracksAsync(video);
            var info = Assert.Single(tracks);
            Assert.StartsWith("eng", info.Name);
            Assert.Equal(new[] { "Hello there", "Good bye" }, info.Track.Items.Select(i => i.text));
            // The range allows 100 ms on either side of the 2500 ms end time written in the SRT.
            Assert.InRange(info.Track.Items[0].endTime.TotalMilliseconds, 2400, 2600);
        }

        [Fact]
        public async Task Speech_is_transcribed_cached_and_read_back_from_the_cache()
        {
            var video = TestMedia.Video(5, speech: "Hello. This is a test. The weather is good today.");
            var track = await _subtitles.LoadOrExtractAsync(video, Guid.NewGuid().ToString());
            Assert.NotEmpty(track.Items);
            Assert.All(track.Items, i => Assert.True(i.endTime > i.startTime && i.text.Length > 0));
            var cache = _subtitles.GetCacheFilePath(video);
            Assert.True(File.Exists(cache));

            // Overwrites the cache with a one-cue file. The second load can return "from the
            // cache" only if it reads the cache instead of transcribing again.
            File.WriteAllText(cache, "1\n00:00:00,000 --> 00:00:01,000\nfrom the cache\n");
            var again = await _subtitles.LoadOrExtractAsync(video);
            Assert.Equal("from the cache", Assert.Single(again.Items).text);
        }

        [Fact]
        public async Task Track_is_translated_in_batches_with_progress_and_cached()
        {
            // The file exists only to give the cache a path; its content is not a video, so
            // translating the track must not need to read the media.
            var video = TestMedia.NewPath(".mp4");
            File.WriteAllText(video, "not really a video");
            // Ten lines that alternate between two phrases, so even indices expect one translation
            // and odd indices the other.
            var lines = Enumerable.Range(0, 10).Select(i => i % 2 == 0 ? "The cat" : "Good morning").ToArray();
            var progress = new List<(int, int)>();
            var track = Track(lines);
            await _translate.TranslateTrackAsync(track, "en", "es", video, null, (d, t) => progress.Add((d, t)));
            // Progress arrives as (done, total): once at 0, then after a first batch of 8 lines,
            // then after the last 2.
            Assert.Equal(new[] { (0, 10), (8, 10), (10, 10) }, progress);
            Assert.Equal("El gato", track.Items[0].GetTranslation("es"));
            Assert.Equal("Buenos días", track.Items[1].GetTranslation("es"));

            // A fresh track of the same video is filled from the cache file in one step.
            var cached = Track(lines);
            progress.Clear();
            await _translate.TranslateTrackAsync(cached, "en", "es", video, null, (d, t) => progress.Add((d, t)));
            // A single (10, 10) report shows the cached path fills the whole track in one step,
            // with no batches.
            Assert.Equal(new[] { (10, 10) }, progress);
            Assert.Equal("El gato", cached.Items[0].GetTranslation("es"));

            // A track whose line count changed does not take the cached translations.
            Assert.False(await _subtitles.LoadTranslationsAsync(video, Track("The cat"), "en", "es"));
        }

        [Fact]
        public async Task Cancelled_batch_stops_with_what_it_has()
        {
            var video = TestMedia.NewPath(".mp4");
            File.WriteAllText(video, "not really a video");
            // 48 identical lines make several batches, which leaves time to cancel between the
            // first batch and the last.
            var track = Track(Enumerable.Repeat("The house is big", 48).ToArray());
            var jobId = Guid.NewGuid().ToString();
            var run = _translate.TranslateTrackAsync(track, "en", "es", video, jobId);
            // The cancel returns false until the service knows the job id, so it is retried every
            // 20 ms until it takes effect.
            while (!await _translate.CancelTranslateBatchAsync(jobId))
                await Task.Delay(20);
            await run;
            int translated = track.Items.Count(i => i.Traductions.ContainsKey("es"));
            // Between 1 and 47 of the 48 lines translated: the run started but stopped early.
            Assert.InRange(translated, 1, 47);

            // Asked again, the same video and pair is translated in full: the partial run was not cached.
            var again = Track(Enumerable.Repeat("The house is big", 48).ToArray());
            await _translate.TranslateTrackAsync(again, "en", "es", video, null);
            Assert.All(again.Items, i => Assert.Equal("La casa es grande", i.GetTranslation("es")));
        }

        [Fact]
        public async Task Word_translation_and_speech()
        {
            Assert.Equal("Gato", await _translate.TranslateWordAsync("Cat", "en", "es"));
            // For "de" the service answers with the source word tagged "[de]".
            Assert.Equal("[de] Cat", await _translate.TranslateWordAsync("Cat", "en", "de"));
            // Whitespace-only input gives an empty string.
            Assert.Equal("", await _translate.TranslateWordAsync("  ", "en", "es"));

            var wav = await _translate.GetTtsAudioAsync("Bonjour.          Au revoir.", "fr_FR-siwis-medium");
            // The returned bytes must start with the RIFF header of a WAV file.
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav!, 0, 4));
            var trimmed = WavSilenceTrimmer.Trim(wav!);
            // Trim must return a shorter array, so the audio contains silence that the trimmer
            // removes.
            Assert.True(trimmed.Length < wav!.Length);
        }
    }
}
