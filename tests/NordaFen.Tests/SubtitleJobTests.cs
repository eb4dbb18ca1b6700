/*
 * Drives the subtitle features through the main view model in a headless app. The tests cover
 * imported SRT and WebVTT files, embedded tracks, the subtitle toggle locked by translation modes,
 * the no-subtitle dialog, and queued speech-to-subtitle generation with its cache. Shown flattens
 * the displayed lines into their words' surface forms, so each check reads the words on screen for
 * the current Position. Generation talks to the helper service, so those waits allow up to a
 * minute.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using NordaFen.Models;
using Xunit;

namespace NordaFen.Tests
{
    /// <summary>Subtitle jobs through the view model and services as App joins them (stand-in running).</summary>
    public class SubtitleJobTests
    {
        /// <summary>
        /// Two cues, at 1–2 s and 3–4 s, leave a gap from 2 s to 3 s in which nothing is shown.
        /// </summary>
        private const string Srt = "1\n00:00:01,000 --> 00:00:02,000\nHello there\n\n2\n00:00:03,000 --> 00:00:04,000\nGood bye\n";

        /// <summary>
        /// Flattens every displayed line into its words, keeping their order.
        /// </summary>
        private static string[] Shown(NordaFen.ViewModels.MainWindowViewModel vm) =>
            vm.SubtitleLines.SelectMany(l => l.Words).Select(w => w.SurfaceForm).ToArray();

        [AvaloniaFact]
        public async Task Imported_file_shows_as_words_following_the_position_and_tracks_can_be_chosen()
        {
            using var app = new AppHarness();
            await app.ShowAsync();
            app.Vm.OpenAndPlay(TestMedia.Video(5));
            var srt = TestMedia.NewPath(".srt");
            File.WriteAllText(srt, Srt);
            app.Vm.LoadSubtitleFromFile(srt);

            // Setting Position directly updates the displayed words before the next line runs.
            app.Vm.Position = TimeSpan.FromSeconds(1.5);
            Assert.Equal(new[] { "Hello", "there" }, Shown(app.Vm));
            app.Vm.Position = TimeSpan.FromSeconds(3.5);
            Assert.Equal(new[] { "Good", "bye" }, Shown(app.Vm));
            app.Vm.Position = TimeSpan.FromSeconds(2.5);
            // 2.5 s falls in the gap between the two cues.
            Assert.Empty(Shown(app.Vm));

            var other = TestMedia.NewPath(".vtt");
            File.WriteAllText(other, "WEBVTT\n\n00:02.000 --> 00:04.000\nAutre piste\n");
            // A second file adds a track rather than replacing the first and becomes the selected
            // one. The position is still 2.5 s, which is inside its 2–4 s cue.
            app.Vm.LoadSubtitleFromFile(other);
            Assert.Equal(2, app.Vm.SubtitleTracks.Count);
            Assert.Equal(new[] { "Autre", "piste" }, Shown(app.Vm));
            // Selecting the first track again at 3.2 s shows its second cue.
            app.Vm.SelectedSubtitleTrack = app.Vm.SubtitleTracks[0];
            app.Vm.Position = TimeSpan.FromSeconds(3.2);
            Assert.Equal(new[] { "Good", "bye" }, Shown(app.Vm));

            var junk = TestMedia.NewPath(".srt");
            File.WriteAllText(junk, "nothing usable here");
            // A file with no cues still adds a track and selects it, with no items, so nothing is
            // shown.
            app.Vm.LoadSubtitleFromFile(junk);
            Assert.Empty(app.Vm.SelectedSubtitleTrack!.Track.Items);
            Assert.Empty(Shown(app.Vm));
        }

        [AvaloniaFact]
        public async Task Embedded_track_is_shown_and_the_toggle_is_refused_while_a_mode_needs_it()
        {
            using var app = new AppHarness();
            var overlay = await app.ShowAsync();
            // The video has the SRT embedded; the track is found asynchronously, so the test waits
            // for a selection.
            app.Vm.OpenAndPlay(TestMedia.Video(5, srt: Srt));
            await TestMedia.Until(() => app.Vm.SelectedSubtitleTrack != null);
            app.Vm.Position = TimeSpan.FromSeconds(1.2);
            Assert.Equal(new[] { "Hello", "there" }, Shown(app.Vm));

            app.Vm.IsSubtitleVisible = false;
            Assert.Empty(Shown(app.Vm));
            app.Vm.IsSubtitleVisible = true;

            // Click translation needs subtitles: hiding them is refused, a notification explains
            // why, and the toggle is disabled.
            app.Vm.IsClickTranslationEnabled = true;
            app.Vm.IsSubtitleVisible = false;
            Assert.True(app.Vm.IsSubtitleVisible);
            Assert.Contains(app.Vm.Notifications, n => n.Message.StartsWith("Ce mode a besoin de sous-titres"));
            Assert.False(app.Vm.IsSubtitleToggleEnabled);

            // The locked toggle refuses a click with its own message.
            var toggle = overlay.FindControl<ToggleSwitch>("SubtitleToggle")!;
            var centre = toggle.TranslatePoint(new Avalonia.Point(toggle.Bounds.Width / 2, toggle.Bounds.Height / 2), overlay)!.Value;
            // A real pointer click on the disabled switch still leaves the subtitles visible and
            // adds its own refusal message.
            overlay.MouseDown(centre, Avalonia.Input.MouseButton.Left);
            overlay.MouseUp(centre, Avalonia.Input.MouseButton.Left);
            Assert.True(app.Vm.IsSubtitleVisible);
            Assert.Contains(app.Vm.Notifications, n => n.Message.StartsWith("Les sous-titres sont obligatoires"));
        }

        [AvaloniaFact]
        public async Task No_subtitle_dialog_appears_for_a_mode_and_dismisses()
        {
            using var app = new AppHarness();
            var overlay = await app.ShowAsync();
            var video = TestMedia.Video(3);
            app.Vm.OpenAndPlay(video);
            // Waits for the embedded track check to finish before the cache file is written.
            await TestMedia.Until(() => !app.Vm.IsCheckingInternalTracks);
            // A generated-subtitle cache file that cannot be read counts as none.
            var cache = new NordaFen.Services.SubtitleService(new NordaFen.Services.PythonBackendClient()).GetCacheFilePath(video);
            File.WriteAllText(cache, Srt);
            // FileShare.None keeps the file open exclusively until the end of the test, so reading
            // it fails.
            using var locked = new FileStream(cache, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            // Turning on double subtitles with nothing readable brings up the dialog.
            app.Vm.IsDoubleSubtitleEnabled = true;
            var dialog = overlay.FindControl<Border>("NoSubtitleDialog")!;
            await TestMedia.Until(() => dialog.IsVisible);
            dialog.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Plus tard")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The "Plus tard" button clears the flag and hides the dialog.
            Assert.False(app.Vm.ShowNoSubtitleDialog);
            Assert.False(dialog.IsVisible);
        }

        [AvaloniaFact]
        public async Task Generation_queues_cancels_selects_the_track_and_reuses_the_cache()
        {
            using var app = new AppHarness();
            var overlay = await app.ShowAsync();
            // Awaited here with no window, so the licence state is settled before the Générer
            // button is checked.
            await App.CheckLicenseAsync(app.Vm, app.LicenseManager, null);
            var generate = overlay.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Générer");
            Assert.False(generate.IsEnabled);

            var first = TestMedia.Video(5, speech: "Hello. This is a test. The weather is good today.");
            var second = TestMedia.Video(3, speech: "Second video.");
            var third = TestMedia.Video(3, speech: "Third video here.");
            app.Vm.OpenAndPlay(first);
            // The task is discarded: the first load starts a transcription, and the test goes on
            // while it runs.
            _ = app.Vm.LoadSubtitleForCurrentVideo();
            // The running job's notification takes the file name without its extension as its
            // title.
            Assert.Contains(app.Vm.Notifications, n => n.IsTranscriptionQueue && n.Title == Path.GetFileNameWithoutExtension(first));

            app.Vm.OpenAndPlay(second);
            _ = app.Vm.LoadSubtitleForCurrentVideo();
            var gone = TestMedia.Video(1);
            app.Vm.OpenAndPlay(gone);
            _ = app.Vm.LoadSubtitleForCurrentVideo();
            app.Vm.OpenAndPlay(third);
            _ = app.Vm.LoadSubtitleForCurrentVideo();
            // Loading the same video a second time is refused with the already-queued message and
            // does not add it twice.
            _ = app.Vm.LoadSubtitleForCurrentVideo();
            Assert.Contains(app.Vm.Notifications, n => n.Message == "Cette vidéo est déjà dans la file d'attente.");
            // The first video is running, so only the next three wait, in the order they were
            // asked for.
            Assert.Equal(new[] { second, gone, third }, app.Vm.TranscriptionQueueItems.Select(i => i.FilePath));
            Assert.Equal("3", app.Vm.QueueCountText);
            // Removing the head of the queue leaves gone, then third.
            app.Vm.RemoveFromTranscriptionQueueCommand.Execute(app.Vm.TranscriptionQueueItems[0]);
            Assert.Equal(new[] { gone, third }, app.Vm.TranscriptionQueueItems.Select(i => i.FilePath));

            // Cancelling the running job starts the next queued one; a video whose file is gone
            // before its turn fails alone, and the queue goes on.
            File.Delete(gone);
            // The cancel is expected to start gone, which fails on its deleted file, and then
            // third.
            app.Vm.CancelCurrentTranscriptionCommand.Execute(null);
            // Allows 30 s for the cancel to settle and for the queue to reach third.
            await TestMedia.Until(() => app.Vm.TranscriptionCurrentItem?.FilePath == third, 30000);
            Assert.Contains(app.Vm.Notifications, n => n.Message.StartsWith("Génération des sous-titres annulée"));
            Assert.Contains(app.Vm.Notifications, n => n.Message == "Impossible de générer les sous-titres pour « " + Path.GetFileNameWithoutExtension(gone) + " ». Réessayez.");
            // Nothing is left waiting once third is running.
            Assert.False(app.Vm.HasQueuedItems);
            // Allows up to 60 s for the transcription to finish and be selected under the
            // generated-track name.
            await TestMedia.Until(() => app.Vm.SelectedSubtitleTrack?.Name == "Générés automatiquement", 60000);
            Assert.NotEmpty(app.Vm.SelectedSubtitleTrack!.Track.Items);

            // A second harness opens the same video, as after a restart, with click translation
            // on.
            using var next = new AppHarness();
            next.Vm.OpenAndPlay(third);
            next.Vm.IsClickTranslationEnabled = true;
            await TestMedia.Until(() => next.Vm.SelectedSubtitleTrack?.Name == "Générés automatiquement");
            // No current transcription means the generated track came from the cache.
            Assert.False(next.Vm.HasTranscriptionCurrentItem);
        }
    }
}
