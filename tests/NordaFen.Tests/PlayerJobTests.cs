/*
 * Runs the player's own jobs end to end in a headless Avalonia app through AppHarness: the shown
 * overlay, keyboard shortcuts, clicks on the seek bar, playlist editing and advancing at the end
 * of an item, notifications, saved preferences and the licence panel. Keys go through the
 * overlay's HandleExternalKeyDown. Clicks are either raised as Click events or simulated as mouse
 * input at points translated into overlay coordinates. Steps that depend on playback, layout or
 * animation poll with TestMedia.Until instead of asserting at once. The preferences test saves
 * from one harness and loads into a second one, which plays the part of a restart.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using NordaFen.Models;
using NordaFen.Services;
using Xunit;

namespace NordaFen.Tests
{
    /// <summary>The jobs of the player itself: window, playback, playlist, notifications, preferences, licence.</summary>
    public class PlayerJobTests
    {
        /// <summary>
        /// Casts because the harness returns a plain Window; the cast throws if the overlay is
        /// another type.
        /// </summary>
        private static void Key(Avalonia.Controls.Window overlay, Key key, KeyModifiers modifiers = KeyModifiers.None) =>
            ((NordaFen.Views.OverlayWindow)overlay).HandleExternalKeyDown(new KeyEventArgs { Key = key, KeyModifiers = modifiers, RoutedEvent = InputElement.KeyDownEvent });

        [AvaloniaFact]
        public async Task Window_opens_with_overlay_and_waits_for_the_helper_service()
        {
            using var app = new AppHarness();
            var overlay = await app.ShowAsync();

            Assert.True(overlay.FindControl<Border>("TitleBar")!.IsVisible);
            Assert.True(overlay.FindControl<Border>("ControlBar")!.IsVisible);
            // The preparation notification is expected as soon as the window is shown, before the
            // helper service has answered.
            Assert.Contains(app.Vm.Notifications, n => n.Message == "Préparation de la traduction…");
            var container = overlay.FindControl<ItemsControl>("NotificationContainer")!;
            // Comparing counts shows the container displays every notification in the view model's
            // list.
            Assert.Equal(app.Vm.Notifications.Count, container.ItemCount);
        }

        [AvaloniaFact]
        public async Task Opened_file_plays_and_answers_the_shortcuts()
        {
            using var app = new AppHarness();
            var overlay = await app.ShowAsync();
            app.Vm.OpenAndPlay(TestMedia.Video(6));
            // Also waits for a known duration, which the seek check below relies on.
            await TestMedia.Until(() => app.Vm.IsPlaying && app.Vm.Duration > TimeSpan.Zero);

            Key(overlay, Avalonia.Input.Key.Space);
            await TestMedia.Until(() => !app.Vm.IsPlaying);

            var before = app.Vm.Position;
            Key(overlay, Avalonia.Input.Key.Right);
            // Right moves exactly 5 s from the paused position, checked at once, and PositionText
            // shows it as hh:mm:ss.
            Assert.Equal(before + TimeSpan.FromSeconds(5), app.Vm.Position);
            Assert.Equal((before + TimeSpan.FromSeconds(5)).ToString(@"hh\:mm\:ss"), app.Vm.PositionText);

            Key(overlay, Avalonia.Input.Key.Up);
            // "105%" after one Up means the volume starts at 100% and one step adds 5%; the
            // shortcut HUD appears as well.
            Assert.Equal("105%", app.Vm.VolumeText);
            Assert.True(overlay.FindControl<Border>("ShortcutHud")!.IsVisible);
            Key(overlay, Avalonia.Input.Key.M);
            // M mutes by setting Volume itself to 0.
            Assert.Equal(0, app.Vm.Volume);

            // A click on the seek bar jumps there.
            var seekBar = overlay.GetVisualDescendants().OfType<NordaFen.Controls.SeekBar>().Single();
            var at = new Point();
            // Once the overlay has taken the main window's size (it follows it after a resize),
            // the bar lies inside it.
            await TestMedia.Until(() =>
            {
                // Targets 75% along the bar with 7 px kept at each end: x = 7 + (width − 14) ×
                // 0.75, so a 400 px bar gives 7 + 386 × 0.75 = 296.5; y is the vertical centre.
                at = seekBar.TranslatePoint(new Point(7 + (seekBar.Bounds.Width - 14) * 0.75, seekBar.Bounds.Height / 2), overlay)!.Value;
                // Retries until the overlay has the main window's client size, both layouts are
                // valid and the point lies inside the overlay, since a press outside it would not
                // reach the bar.
                return overlay.ClientSize == app.Window!.ClientSize && overlay.IsArrangeValid && seekBar.IsArrangeValid
                       && at.Y < overlay.ClientSize.Height && at.X < overlay.ClientSize.Width;
            });
            // (The paused player may still report the earlier seek afterwards, so the positions the
            // view model went through are recorded.)
            var positions = new System.Collections.Generic.List<double>();
            // Records every PositionMilliseconds change, so a later report of the old position
            // cannot hide that the clicked position was reached.
            app.Vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(app.Vm.PositionMilliseconds)) positions.Add(app.Vm.PositionMilliseconds); };
            overlay.MouseMove(at);
            overlay.MouseDown(at, MouseButton.Left);
            overlay.MouseUp(at, MouseButton.Left);
            // Any recorded position within 300 ms of three quarters of the duration passes.
            await TestMedia.Until(() => positions.Any(p => Math.Abs(p - app.Vm.DurationMilliseconds * 0.75) < 300));

            Key(overlay, Avalonia.Input.Key.F11);
            // F11 puts the main window, not the overlay, into full screen; Escape takes it out
            // again.
            Assert.Equal(WindowState.FullScreen, app.Window!.WindowState);
            Key(overlay, Avalonia.Input.Key.Escape);
            Assert.NotEqual(WindowState.FullScreen, app.Window.WindowState);

            var remaining = app.Vm.DisplayDurationText;
            app.Vm.ShowRemainingDuration = false;
            // With the position past zero, the remaining-time text differs from the total, so
            // turning the flag off must switch the display to DurationText.
            Assert.NotEqual(remaining, app.Vm.DisplayDurationText);
            Assert.Equal(app.Vm.DurationText, app.Vm.DisplayDurationText);

            // A stopped player no longer counts as playing (well before the end of the video).
            app.Vm.PositionMilliseconds = 0;
            Key(overlay, Avalonia.Input.Key.Space);
            await TestMedia.Until(() => app.Vm.IsPlaying);
            // Stops the player directly rather than through the view model, so IsPlaying must
            // follow the player's own state within 2 s.
            app.Player.Stop();
            await TestMedia.Until(() => !app.Vm.IsPlaying, 2000);
        }

        [AvaloniaFact]
        public async Task Playlist_plays_reorders_removes_and_navigates()
        {
            using var app = new AppHarness();
            await app.ShowAsync();
            var playlist = app.Vm.PlaylistVm;
            // Three separate 3-second files, so every path is different.
            var a = TestMedia.Video(3); var b = TestMedia.Video(3); var c = TestMedia.Video(3);
            foreach (var p in new[] { a, b, c }) playlist.AddMedia(p);
            // Adding to an empty playlist makes the first item current and loads it; later adds
            // leave it current.
            Assert.Equal(a, app.Vm.MediaUrl);

            playlist.SelectMedia(2);
            Assert.Equal(c, app.Vm.MediaUrl);

            // Moving index 2 to 0 puts c first while it is still the playing media.
            playlist.MoveMedia(2, 0);
            Assert.Equal(new[] { c, a, b }, playlist.Items.Select(i => i.FilePath));

            // Removes c, the playing item; the view model then loads a, which has moved to index
            // 0.
            playlist.RemovePlaylistItemCommand.Execute(playlist.Items[0]);
            Assert.Equal(new[] { a, b }, playlist.Items.Select(i => i.FilePath));
            Assert.Equal(a, app.Vm.MediaUrl);

            // The row under the pointer lights up.
            var listBox = (await OpenPlaylist(app)).FindControl<ListBox>("PlaylistListBox")!;
            // Row containers exist only after layout, so the test waits until the second one is
            // arranged.
            await TestMedia.Until(() => listBox.ContainerFromIndex(1)?.IsArrangeValid == true);
            // The card is the Border the row presenter holds; its Background is read to check the
            // hover colour.
            var card = (Border)((ListBoxItem)listBox.ContainerFromIndex(1)!).Presenter!.Child!;
            app.Overlay!.MouseMove(card.TranslatePoint(new Point(card.Bounds.Width / 2, card.Bounds.Height / 2), app.Overlay)!.Value);
            // Hovering gives a translucent white background.
            Assert.Equal(Avalonia.Media.Color.Parse("#10FFFFFF"), ((Avalonia.Media.ISolidColorBrush)card.Background!).Color);

            // Dragging a row's handle one row down swaps it with the next.
            var row = (Control)listBox.ContainerFromIndex(0)!;
            // The drag handle has no name, so it is found by its tooltip text.
            var handle = row.GetVisualDescendants().OfType<Border>().First(x => ToolTip.GetTip(x) as string == "Glisser pour réordonner");
            var start = handle.TranslatePoint(new Point(handle.Bounds.Width / 2, handle.Bounds.Height / 2), app.Overlay!)!.Value;
            // Moves down by exactly one row height so the drop lands on the next row.
            var end = start + new Point(0, row.Bounds.Height);
            app.Overlay!.MouseDown(start, MouseButton.Left);
            app.Overlay.MouseMove(end);
            app.Overlay.MouseUp(end, MouseButton.Left);
            Assert.Equal(new[] { b, a }, playlist.Items.Select(i => i.FilePath));
            // Reordering does not change the playing media: a is still loaded.
            Assert.Equal(a, app.Vm.MediaUrl);
            // Puts the order back to a, b for the navigation checks that follow.
            playlist.MoveMedia(1, 0);

            app.Vm.NextTrackCommand.Execute(null);
            // Next and Previous load the neighbouring items' paths.
            Assert.Equal(b, app.Vm.MediaUrl);
            app.Vm.PreviousTrackCommand.Execute(null);
            Assert.Equal(a, app.Vm.MediaUrl);

            playlist.CycleModeCommand.Execute(null);
            // One cycle from the starting mode gives LoopOne.
            Assert.Equal(PlaybackMode.LoopOne, playlist.Mode);

            var missing = Path.Combine(TestSetup.Root, "absent.mp4");
            // The added path does not exist. Selecting it adds an error notification that names
            // the file and leaves a loaded.
            playlist.AddMedia(missing);
            playlist.SelectMedia(2);
            Assert.Contains(app.Vm.Notifications, n => n.Type == NotificationType.Error && n.Message.Contains("absent"));
            Assert.Equal(a, app.Vm.MediaUrl);
        }

        /// <summary>
        /// Opens the playlist panel and returns the overlay once the panel has slid fully into
        /// place.
        /// </summary>
        private static async Task<NordaFen.Views.OverlayWindow> OpenPlaylist(AppHarness app)
        {
            app.Vm.TogglePlaylistCommand.Execute(null);
            var panel = app.Overlay!.FindControl<Border>("PlaylistPanel")!;
            // The panel slides in (250 ms); the drag starts once it has stopped.
            await TestMedia.Until(() => panel.IsVisible);
            // The delay outlasts the slide; the transform is then checked for X = 0, so a drag
            // never starts on a moving panel.
            await Task.Delay(400);
            await TestMedia.Until(() => panel.RenderTransform is Avalonia.Media.TranslateTransform { X: 0 });
            return app.Overlay!;
        }

        [AvaloniaFact]
        public async Task End_of_an_item_plays_the_next_and_linear_stops_after_the_last()
        {
            using var app = new AppHarness();
            await app.ShowAsync();
            // Two 1.5-second clips, so both finish well within the polling timeouts.
            var a = TestMedia.Video(1.5); var b = TestMedia.Video(1.5);
            app.Vm.PlaylistVm.AddMedia(a);
            app.Vm.PlaylistVm.AddMedia(b);
            // The second item is current and playing only after a has ended and b has followed it.
            await TestMedia.Until(() => app.Vm.MediaUrl == b && app.Vm.IsPlaying);
            // Then waits until b stops more than a second in, at its end.
            await TestMedia.Until(() => !app.Vm.IsPlaying && app.Vm.Position.TotalSeconds > 1);
            // After another 1.5 s the player is still stopped on b, because in linear mode nothing
            // follows the last item.
            await Task.Delay(1500);
            Assert.False(app.Vm.IsPlaying);
            Assert.Equal(b, app.Vm.MediaUrl);
        }

        [AvaloniaFact]
        public async Task Notifications_show_above_the_bar_hide_by_themselves_and_run_their_action()
        {
            using var app = new AppHarness();
            var overlay = await app.ShowAsync();
            // A 300 ms lifetime keeps the wait for the self-hide check short.
            app.Vm.AddNotification("Bonjour", NotificationType.Success, TimeSpan.FromMilliseconds(300));
            var clicked = false;
            // Sets the handler on entry 0 after adding, which assumes the new notification is the
            // first entry.
            app.Vm.Notifications[0].OnClick = () => clicked = true;
            await TestMedia.Until(() => overlay.FindControl<ItemsControl>("NotificationContainer")!.ContainerFromIndex(0)?.IsArrangeValid == true);

            var card = (Control)overlay.FindControl<ItemsControl>("NotificationContainer")!.ContainerFromIndex(0)!;
            var centre = card.TranslatePoint(new Avalonia.Point(card.Bounds.Width / 2, card.Bounds.Height / 2), overlay)!.Value;
            overlay.MouseDown(centre, MouseButton.Left);
            overlay.MouseUp(centre, MouseButton.Left);
            // The click handler has already run by the time MouseUp returns.
            Assert.True(clicked);

            // Allows up to 5 s for the timed notification to leave the list.
            await TestMedia.Until(() => app.Vm.Notifications.All(n => n.Message != "Bonjour"), 5000);
        }

        [AvaloniaFact]
        public void Preferences_come_back_on_the_next_start()
        {
            // The path is only stored in the playlist and never played in this test.
            var file = TestMedia.NewPath(".mp4");
            using (var first = new AppHarness())
            {
                first.Vm.PlaylistVm.AddMedia(file);
                first.Vm.SelectedLangueSource = first.Vm.LanguesSource.First(l => l.Code == "ja");
                first.Vm.SelectedLangueCible = first.Vm.LanguesDisponibles.First(l => l.Code == "es");
                first.Vm.Volume = 1.5;
                first.Vm.Vitesse = 1.25;
                first.Vm.ShowRemainingDuration = false;
                first.Vm.IsSubtitleVisible = false;
                // CollectPreferences reads the first view model; Save writes the result where Load
                // reads it on the second start.
                PreferencesManager.Save(App.CollectPreferences(first.Vm));
            }

            using var second = new AppHarness();
            // ApplyPreferences puts the loaded values back onto a fresh view model, including the
            // playlist and the languages.
            App.ApplyPreferences(second.Vm, PreferencesManager.Load());
            Assert.Equal(new[] { file }, second.Vm.PlaylistVm.Items.Select(i => i.FilePath));
            // Languages chosen as list entries come back as the LangueSource and LangueCible code
            // strings.
            Assert.Equal(("ja", "es"), (second.Vm.LangueSource, second.Vm.LangueCible));
            Assert.Equal((1.5, 1.25), (second.Vm.Volume, second.Vm.Vitesse));
            Assert.False(second.Vm.ShowRemainingDuration);
            Assert.False(second.Vm.IsSubtitleVisible);
        }

        [AvaloniaFact]
        public async Task Licence_panel_opens_at_start_and_refuses_keys()
        {
            using var app = new AppHarness();
            var overlay = await app.ShowAsync();
            // Not awaited yet: the check keeps running while the panel is open and is expected to
            // finish once the panel closes.
            var check = App.CheckLicenseAsync(app.Vm, app.LicenseManager, app.Window);
            var panel = overlay.FindControl<Border>("LicensePanel")!;
            await TestMedia.Until(() => panel.IsVisible);
            Assert.False(app.Vm.IsPro);
            Assert.False(app.Vm.CanUseProFeatures);
            Assert.Equal("Essai terminé", overlay.FindControl<TextBlock>("LicenseTitleText")!.Text);

            var error = overlay.FindControl<TextBlock>("LicenseErrorText")!;
            var validate = overlay.FindControl<Button>("LicenseValidateButton")!;
            // A well-formed but unknown key is refused with the invalid-key message, and the
            // status stays non-pro.
            overlay.FindControl<TextBox>("LicenseKeyBox")!.Text = "ABCD-EFGH-IJKL-MNOP";
            validate.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await TestMedia.Until(() => error.IsVisible);
            Assert.StartsWith("Clé invalide", error.Text);
            Assert.False(app.Vm.IsPro);

            overlay.FindControl<TextBox>("LicenseKeyBox")!.Text = "";
            validate.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // An empty key gives the prompt message instead of the invalid-key one.
            await TestMedia.Until(() => error.Text == "Saisissez votre clé de licence.");

            var close = panel.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "✕");
            close.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Closing the panel must complete the pending check; WaitAsync fails the test after 5
            // s instead of hanging.
            await check.WaitAsync(TimeSpan.FromSeconds(5));
            await TestMedia.Until(() => !panel.IsVisible);

            // The title bar's licence button opens it again with the same status.
            overlay.FindControl<Border>("TitleBar")!.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Licence")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The title bar's Licence button shows the panel at once, with the same trial-expired
            // title.
            Assert.True(panel.IsVisible);
            Assert.Equal("Essai terminé", overlay.FindControl<TextBlock>("LicenseTitleText")!.Text);
            close.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // After this second close no modal is active, so both ways of opening release the
            // coordinator.
            Assert.False(NordaFen.Views.ModalCoordinator.IsAnyActive);
        }
    }
}
