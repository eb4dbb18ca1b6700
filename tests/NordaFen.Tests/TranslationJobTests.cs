/*
 * Tests drive the main view model and the overlay window of a headless app through AppHarness,
 * each starting from a generated video with an SRT file loaded. They switch translation modes,
 * source and target languages, text-to-speech and dubbing, then check the view model's state,
 * notifications and overlay controls. Asynchronous work is awaited with TestMedia.Until, which
 * polls every 25 ms and runs posted UI jobs between polls. Some checks read private fields or call
 * a private handler by reflection (_ttsMediaPlayer, _ttsContinuousCache,
 * SpeakCurrentSubtitleMenu_Click). Tests in this assembly run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using NordaFen.ViewModels;
using Xunit;

namespace NordaFen.Tests
{
    /// <summary>Translation modes and languages through the view model, with the stand-in translating.</summary>
    public class TranslationJobTests
    {
        /// <summary>
        /// Opens a 6-second video and waits until it plays and the internal-track check has
        /// finished, then loads the SRT text from a fresh temporary file; callers dispose the
        /// returned harness with using.
        /// </summary>
        private static async Task<AppHarness> WithSubtitles(string srt)
        {
            var app = new AppHarness();
            await app.ShowAsync();
            app.Vm.OpenAndPlay(TestMedia.Video(6));
            await TestMedia.Until(() => app.Vm.IsPlaying && !app.Vm.IsCheckingInternalTracks);
            var file = TestMedia.NewPath(".srt");
            File.WriteAllText(file, srt);
            app.Vm.LoadSubtitleFromFile(file);
            return app;
        }

        /// <summary>
        /// Joins each displayed word's SurfaceForm with single spaces, so words "Le" and "chat"
        /// give "Le chat", compared against the whole expected line.
        /// </summary>
        private static string Shown(MainWindowViewModel vm) => string.Join(" ", vm.Words.Select(w => w.SurfaceForm));

        [AvaloniaFact]
        public async Task Modes_exclude_each_other_and_show_the_translation()
        {
            // The single cue runs from 0 to 5 s inside the 6 s video, so it is the current line
            // while playing; the target language starts as French.
            using var app = await WithSubtitles("1\n00:00:00,000 --> 00:00:05,000\nThe cat\n");
            Assert.Equal("fr", app.Vm.LangueCible);

            app.Vm.IsContinuousTranslationEnabled = true;
            // The displayed words become the translation while each word keeps its original text,
            // so the first word shows "Le" but its OriginalText stays "The".
            await TestMedia.Until(() => Shown(app.Vm) == "Le chat");
            Assert.Equal("The", app.Vm.Words[0].OriginalText);

            // Turning on double subtitles switches continuous translation off; the original line
            // is shown again and its translation moves to CurrentPhraseTranslation.
            app.Vm.IsDoubleSubtitleEnabled = true;
            Assert.False(app.Vm.IsContinuousTranslationEnabled);
            await TestMedia.Until(() => Shown(app.Vm) == "The cat");
            Assert.Equal("Le chat", app.Vm.CurrentPhraseTranslation);

            app.Vm.IsClickTranslationEnabled = true;
            // Click mode in turn switches double subtitles off.
            Assert.False(app.Vm.IsDoubleSubtitleEnabled);
            Button? word = null;
            // The condition assigns word, keeping the first enabled button with the click-mode
            // class inside SubtitleZone once the overlay has built it.
            await TestMedia.Until(() => (word = app.Overlay!.FindControl<Border>("SubtitleZone")!
                .GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsEnabled && b.Classes.Contains("click-mode"))) != null);
            word!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var tooltip = app.Overlay!.FindControl<TextBlock>("WordTooltipText")!;
            // Two spaces stand on each side of the arrow in the tooltip text.
            await TestMedia.Until(() => tooltip.Text == "The  →  Le");
            Assert.True(app.Overlay.FindControl<Border>("WordTooltip")!.IsVisible);
            // A word click also pauses playback, which the view model records as
            // IsPausedByWordClick.
            await TestMedia.Until(() => !app.Vm.IsPlaying);
            Assert.True(app.Vm.IsPausedByWordClick);
            bool spoke = false;
            // The handler is attached before the speak click so that even a brief IsTtsPlaying
            // true is recorded; Single() also asserts the tooltip holds exactly one button.
            app.Vm.PropertyChanged += (_, e) => spoke |= e.PropertyName == nameof(MainWindowViewModel.IsTtsPlaying) && app.Vm.IsTtsPlaying;
            app.Overlay.FindControl<Border>("WordTooltip")!.GetVisualDescendants().OfType<Button>().Single()
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await TestMedia.Until(() => spoke);

            // A right click on a word shows the line's translation.
            var at = word.TranslatePoint(new Point(word.Bounds.Width / 2, word.Bounds.Height / 2), app.Overlay)!.Value;
            // The point is the centre of the clicked word, translated into overlay coordinates.
            app.Overlay.MouseDown(at, MouseButton.Right);
            app.Overlay.MouseUp(at, MouseButton.Right);
            Assert.Equal("Le chat", app.Vm.TranslationDisplay);
            Assert.True(app.Overlay.FindControl<Border>("PhraseTooltip")!.IsVisible);

            // A click on the video closes the tooltips and resumes.
            app.Overlay.MouseDown(new Point(300, 120), MouseButton.Left);
            // A left click at (300, 120) in the overlay hides the phrase tooltip and playback
            // resumes.
            app.Overlay.MouseUp(new Point(300, 120), MouseButton.Left);
            Assert.False(app.Overlay.FindControl<Border>("PhraseTooltip")!.IsVisible);
            await TestMedia.Until(() => app.Vm.IsPlaying);

            // Opening another file turns translation off and posts a notice that the options were
            // reset.
            app.Vm.OpenAndPlay(TestMedia.Video(3));
            Assert.False(app.Vm.IsTranslationActive);
            Assert.Contains(app.Vm.Notifications, n => n.Message.StartsWith("Les options de traduction ont été réinitialisées"));
        }

        [AvaloniaFact]
        public async Task Source_language_changes_targets_and_follows_the_track_language()
        {
            // The cue is French text; the test waits until the source language becomes "fr" and
            // the automatic-adjustment notice appears.
            using var app = await WithSubtitles(
                "1\n00:00:00,000 --> 00:00:05,000\nBonjour à tous, je suis très content de vous voir aujourd'hui dans cette belle ville.\n");
            // Kept so that its cached translations can be checked after the source changes.
            var item = app.Vm.SelectedSubtitleTrack!.Track.Items[0];
            await TestMedia.Until(() => app.Vm.LangueSource == "fr");
            Assert.Contains(app.Vm.Notifications, n => n.Message == "Langue source ajustée automatiquement : Français.");
            // With French as source, French leaves the target list, leaving en and es, and the
            // target moves to en.
            Assert.Equal(new[] { "en", "es" }, app.Vm.LanguesDisponibles.Select(l => l.Code));
            Assert.Equal("en", app.Vm.LangueCible);

            // The mismatch dialog's buttons close it.
            app.Vm.ShowLanguageMismatchDialog = true;
            var dialog = app.Overlay!.FindControl<Border>("LanguageMismatchDialog")!;
            Assert.True(dialog.IsVisible);
            // Clicking the button whose content equals the keep text hides the dialog and leaves
            // the source as French.
            dialog.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == app.Vm.LanguageMismatchKeepButtonText)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.False(dialog.IsVisible);
            Assert.Equal("fr", app.Vm.LangueSource);

            // A planted entry that changing the source to Japanese must clear; French then returns
            // to the targets.
            item.Traductions["en"] = "stale";
            app.Vm.SelectedLangueSource = app.Vm.LanguesSource.First(l => l.Code == "ja");
            Assert.Empty(item.Traductions);
            Assert.Equal(new[] { "fr", "en", "es" }, app.Vm.LanguesDisponibles.Select(l => l.Code));
        }

        [AvaloniaFact]
        public async Task Current_subtitle_is_spoken_by_both_buttons_and_each_new_line_when_reading_aloud()
        {
            // Two cues: "The cat" from 0 to 2 s and "The dog" from 2 to 5 s.
            using var app = await WithSubtitles("1\n00:00:00,000 --> 00:00:02,000\nThe cat\n\n2\n00:00:02,000 --> 00:00:05,000\nThe dog\n");
            await TestMedia.Until(() => app.Vm.IsBackendReady, 20000);
            // A non-null value in this private field shows that a text-to-speech player has been
            // created.
            var player = typeof(MainWindowViewModel).GetField("_ttsMediaPlayer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            int speaking = 0;
            // Counts each time IsTtsPlaying turns true, so every spoken line adds one.
            app.Vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainWindowViewModel.IsTtsPlaying) && app.Vm.IsTtsPlaying) speaking++; };

            app.Vm.PauseCommand.Execute(null);
            await TestMedia.Until(() => !app.Vm.IsPlaying);
            // Paused at 1 s, inside the first cue, so "current subtitle" is "The cat".
            app.Vm.Position = TimeSpan.FromSeconds(1);
            var speak = app.Overlay!.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == "Lire le sous-titre actuel");
            speak.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Waits for exactly one finished speech with a player created.
            await TestMedia.Until(() => speaking == 1 && !app.Vm.IsTtsPlaying && player.GetValue(app.Vm) != null, 20000);

            // The flyout's button is the second way to the same speech.
            var method = typeof(NordaFen.Views.OverlayWindow).GetMethod("SpeakCurrentSubtitleMenu_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            // Calls the private flyout handler directly, with the speak button as sender, and
            // expects a second speech.
            method.Invoke(app.Overlay, new object?[] { speak, new RoutedEventArgs() });
            await TestMedia.Until(() => speaking == 2 && !app.Vm.IsTtsPlaying, 20000);

            app.Vm.IsContinuousTranslationEnabled = true;
            app.Vm.IsTtsEnabled = true;
            app.Vm.Position = TimeSpan.FromSeconds(0.5);
            var before = player.GetValue(app.Vm);
            // Moving from the first cue (0.5 s) to the second (3 s) with reading aloud on must
            // replace the player object, showing the new line was spoken without a button.
            app.Vm.Position = TimeSpan.FromSeconds(3);
            await TestMedia.Until(() => !ReferenceEquals(player.GetValue(app.Vm), before), 20000);
        }

        /// <summary>The dubbed clip of the first line in that language, as the helper service makes it.</summary>
        private static async Task<byte[]> DubbedClip(AppHarness app, string lang) =>
            NordaFen.Services.WavSilenceTrimmer.Trim((await new NordaFen.Services.TranslateServicePython(new NordaFen.Services.PythonBackendClient())
                .GetTtsAudioAsync(app.Vm.SelectedSubtitleTrack!.Track.Items[0].GetTranslation(lang), app.Vm.TtsVoices[lang]))!);

        [AvaloniaFact]
        public async Task Dubbing_hides_subtitles_ducks_the_film_and_is_refused_for_portuguese()
        {
            using var app = await WithSubtitles("1\n00:00:00,000 --> 00:00:05,000\nThe cat\n");
            await TestMedia.Until(() => app.Vm.IsBackendReady, 20000);
            app.Vm.PauseCommand.Execute(null);
            // Cache read by reflection; key 0 holds the clip of the first line.
            var cache = (System.Collections.Generic.Dictionary<int, byte[]>)typeof(MainWindowViewModel)
                .GetField("_ttsContinuousCache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(app.Vm)!;
            // Reading aloud caches the line in the original language first.
            app.Vm.IsContinuousTranslationEnabled = true;
            app.Vm.IsTtsEnabled = true;
            await TestMedia.Until(() => cache.ContainsKey(0) && !app.Vm.IsTranslating, 20000);

            app.Vm.SelectedLangueCible = app.Vm.LanguesDisponibles.First(l => l.Code == "pt");
            app.Vm.IsAudioTranslationEnabled = true;
            // Dubbing to Portuguese is refused: the flag falls back to false and an unavailability
            // notice is posted.
            Assert.False(app.Vm.IsAudioTranslationEnabled);
            Assert.Contains(app.Vm.Notifications, n => n.Message.StartsWith("Doublage indisponible"));

            app.Vm.SelectedLangueCible = app.Vm.LanguesDisponibles.First(l => l.Code == "es");
            app.Vm.IsAudioTranslationEnabled = true;
            Assert.True(app.Vm.IsAudioTranslationEnabled);
            Assert.Contains(app.Vm.Notifications, n => n.Message.StartsWith("Préparation du doublage"));
            Assert.False(app.Vm.IsSubtitleVisible);
            // Accepted dubbing hides the subtitles and lowers the film's volume to 50.
            Assert.Equal(50, ((LibVLCSharp.Shared.MediaPlayer)app.Vm.Player!).Volume);
            await TestMedia.Until(() => !app.Vm.IsAudioTranslationBuilding && cache.ContainsKey(0), 20000);
            var spanish = await DubbedClip(app, "es");
            Assert.Equal(spanish, cache[0]);

            // A language change while a clip is being made: the clip of the old language is not kept.
            app.Vm.SelectedLangueCible = app.Vm.LanguesDisponibles.First(l => l.Code == "fr");
            // A notice with progress above zero shows a French clip is being built when the target
            // changes to Italian.
            await TestMedia.Until(() => app.Vm.Notifications.Any(n => n.Message == "Préparation du doublage…" && n.Progress > 0), 20000);
            app.Vm.SelectedLangueCible = app.Vm.LanguesDisponibles.First(l => l.Code == "it");
            await TestMedia.Until(() => !app.Vm.IsAudioTranslationBuilding && cache.ContainsKey(0), 20000);
            Assert.Equal(await DubbedClip(app, "it"), cache[0]);

            app.Vm.IsAudioTranslationEnabled = false;
            Assert.True(app.Vm.IsSubtitleVisible);
            // Turning dubbing off shows subtitles again and restores the volume to 100.
            Assert.Equal(100, app.Vm.Player!.Volume);
        }
    }
}
