/*
 * Routes keyboard shortcuts, shows a short-lived shortcut indicator, and keeps the overlay's
 * panels, dialogs and scrims sized and centred on an Avalonia window. Key presses go through
 * OnPreviewKeyDown to the current view model held in _currentVm, or to the owning MainWindow for
 * file, import and fullscreen actions. View model changes come back through
 * OnMainVmPropertyChanged, which shows or hides panels and dialogs and stops or restarts
 * _hideTimer, the auto-hide timer for the controls. OnClientSizeChanged passes the window size to
 * every Adjust method. OnDataContextChanged must run on each data context change so the event
 * handlers move from the old view model to the new one.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NordaFen.ViewModels;

namespace NordaFen.Views
{
    public partial class OverlayWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// While IsAnyActive is true, only Escape is acted on, and only to close a visible help
        /// panel; every other key returns unhandled. When a TextBox has focus, keys without Ctrl
        /// return early so typing works. Each key this method handles ends with focus cleared.
        /// </summary>
        private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (ModalCoordinator.IsAnyActive)
            {
                if (e.Key == Key.Escape)
                {
                    var helpPanel = this.FindControl<Border>("HelpPanel");
                    if (helpPanel != null && helpPanel.IsVisible)
                    {
                        OnCloseHelpClick(this, new Avalonia.Interactivity.RoutedEventArgs());
                        e.Handled = true;
                    }
                }
                return;
            }

            var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
            if (focused is TextBox && !e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                return;
            }

            switch (e.Key)
            {
                // Ctrl+Space matches no case, so e.Handled stays false and focus is not cleared.
                case Key.Space when !e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    _currentVm?.PlayPauseCommand?.Execute(null);
                    e.Handled = true;
                    break;

                case Key.Left when !e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    if (_currentVm != null)
                    {
                        // The new position is clamped at zero, so from 3 s the target -2 s becomes
                        // 0. It is written to Position and also passed to Seek.
                        var newPosLeft = _currentVm.Position - TimeSpan.FromSeconds(5);
                        if (newPosLeft < TimeSpan.Zero) newPosLeft = TimeSpan.Zero;
                        _currentVm.Position = newPosLeft;
                        _currentVm.Seek(newPosLeft);
                        ShowShortcutHud("IconSeekBack", "-5 s");
                    }
                    e.Handled = true;
                    break;

                case Key.Left when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    _currentVm?.PreviousTrackCommand?.Execute(null);
                    e.Handled = true;
                    break;

                case Key.Right when !e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    if (_currentVm != null)
                    {
                        // The target is capped at Duration, so with 0:58 played of a 1:00 file the
                        // target 1:03 becomes 1:00.
                        var newPosRight = _currentVm.Position + TimeSpan.FromSeconds(5);
                        if (newPosRight > _currentVm.Duration) newPosRight = _currentVm.Duration;
                        _currentVm.Position = newPosRight;
                        _currentVm.Seek(newPosRight);
                        ShowShortcutHud("IconSeekForward", "+5 s");
                    }
                    e.Handled = true;
                    break;

                case Key.Right when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    _currentVm?.NextTrackCommand?.Execute(null);
                    e.Handled = true;
                    break;

                case Key.F11:
                    // The key is marked handled even when the owner is not a MainWindow and
                    // nothing toggles.
                    if (Owner is MainWindow mwf)
                        ToggleFullscreen(mwf);
                    e.Handled = true;
                    break;

                case Key.M when !e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    if (_currentVm != null)
                    {
                        // The indicator reads Volume after ToggleMute, so it shows the new state:
                        // 0 gives the mute icon and "Muet", and 0.8 gives "80%".
                        _currentVm.ToggleMute();
                        ShowShortcutHud(
                            _currentVm.Volume > 0 ? GetVolumeIconKey(_currentVm.Volume) : "IconVolumeMute",
                            _currentVm.Volume > 0 ? $"{(int)Math.Round(_currentVm.Volume * 100)}%" : "Muet");
                    }
                    e.Handled = true;
                    break;

                case Key.Up when !e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    if (_currentVm != null)
                    {
                        // Each press adds 0.05, capped at 2.0, so 1.98 becomes 2.0 and the
                        // indicator shows "200%". Math.Round in the label hides floating-point
                        // residue from repeated steps.
                        _currentVm.Volume = Math.Min(2.0, _currentVm.Volume + 0.05);
                        ShowShortcutHud(GetVolumeIconKey(_currentVm.Volume), $"{(int)Math.Round(_currentVm.Volume * 100)}%");
                    }
                    e.Handled = true;
                    break;

                case Key.Down when !e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    if (_currentVm != null)
                    {
                        // Each press subtracts 0.05, floored at 0, so 0.03 becomes 0 and the icon
                        // key becomes IconVolume0.
                        _currentVm.Volume = Math.Max(0.0, _currentVm.Volume - 0.05);
                        ShowShortcutHud(GetVolumeIconKey(_currentVm.Volume), $"{(int)Math.Round(_currentVm.Volume * 100)}%");
                    }
                    e.Handled = true;
                    break;

                case Key.O when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    if (Owner is MainWindow mwo) mwo.OpenFile();
                    e.Handled = true;
                    break;

                case Key.I when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    if (Owner is MainWindow mwi) mwi.ImportSrt();
                    e.Handled = true;
                    break;

                // Escape closes tooltips first, then the help panel if it is visible. Otherwise it
                // leaves fullscreen, but only when _isFullscreenActive is set. The key counts as
                // handled in both branches.
                case Key.Escape:
                    CloseAllTooltips();
                    var helpPanel = this.FindControl<Border>("HelpPanel");
                    if (helpPanel != null && helpPanel.IsVisible)
                    {
                        OnCloseHelpClick(this, new Avalonia.Interactivity.RoutedEventArgs());
                        e.Handled = true;
                    }
                    else
                    {
                        if (Owner is MainWindow mwe && _isFullscreenActive)
                            ToggleFullscreen(mwe);
                        e.Handled = true;
                    }
                    break;
            }

            if (e.Handled)
            {
                // After any handled shortcut, focus is taken off whatever control held it.
                TopLevel.GetTopLevel(this)?.FocusManager?.ClearFocus();
            }
        }

        /// <summary>
        /// Nothing is shown unless all three named controls exist. If iconKey is not found as a
        /// resource, the icon content is set to null and only the text appears. Stopping and then
        /// starting _shortcutHudTimer restarts its interval, so rapid repeated shortcuts keep the
        /// indicator up until a full interval after the last one.
        /// </summary>
        private void ShowShortcutHud(string iconKey, string text)
        {
            var hud = this.FindControl<Border>("ShortcutHud");
            var icon = this.FindControl<ContentControl>("ShortcutHudIcon");
            var label = this.FindControl<TextBlock>("ShortcutHudText");
            if (hud == null || icon == null || label == null) return;
            this.TryFindResource(iconKey, out var content);
            icon.Content = content;
            label.Text = text;
            hud.IsVisible = true;
            _shortcutHudTimer.Stop();
            _shortcutHudTimer.Start();
        }

        /// <summary>
        /// A volume of 0 or less maps to IconVolume0, up to 0.5 inclusive to IconVolume1, and
        /// anything above to IconVolume2. For example, 0.5 gives IconVolume1 and 1.5 gives
        /// IconVolume2.
        /// </summary>
        private static string GetVolumeIconKey(double volume) =>
            volume <= 0 ? "IconVolume0" : (volume <= 0.5 ? "IconVolume1" : "IconVolume2");

        private void HideShortcutHud()
        {
            var hud = this.FindControl<Border>("ShortcutHud");
            if (hud != null) hud.IsVisible = false;
        }

        private void OnDurationTextClick(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press flips ShowRemainingDuration. The event is marked handled
            // only when a view model is present.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            if (_currentVm != null)
            {
                _currentVm.ShowRemainingDuration = !_currentVm.ShowRemainingDuration;
                e.Handled = true;
            }
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // The three subscriptions are removed from the outgoing view model before _currentVm
            // is replaced. Without this, the old view model would keep driving this window. Any
            // handler added below needs a matching removal here.
            if (_currentVm != null)
            {
                _currentVm.PlaylistVm.PropertyChanged -= OnPlaylistVmPropertyChanged;
                _currentVm.PropertyChanged -= OnMainVmPropertyChanged;
                _currentVm.Notifications.CollectionChanged -= OnNotificationsCollectionChanged;
            }

            // A DataContext that is not a MainWindowViewModel leaves _currentVm null, and every
            // handler then does nothing.
            _currentVm = this.DataContext as MainWindowViewModel;

            if (_currentVm != null)
            {
                _currentVm.PlaylistVm.PropertyChanged += OnPlaylistVmPropertyChanged;
                _currentVm.PropertyChanged += OnMainVmPropertyChanged;
                _currentVm.Notifications.CollectionChanged += OnNotificationsCollectionChanged;
            }
        }

        private void OnNotificationsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only added notifications reveal the controls and restart auto-hide; removals,
            // replacements and resets are ignored.
            if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add) return;
            ShowControls();
            RestartHideTimer();
        }

        private void OnPlaylistVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PlaylistViewModel.CurrentItem))
            {
                ScrollToCurrentItem();
            }
        }

        private void ShowPlaylistPanel()
        {
            var scrim = this.FindControl<Border>("PlaylistScrim");
            var panel = this.FindControl<Border>("PlaylistPanel");
            if (scrim != null) scrim.IsVisible = true;
            if (panel != null)
            {
                // If RenderTransform is not a TranslateTransform, the panel simply appears without
                // sliding in.
                panel.IsVisible = true;
                // Start off-screen, then animate to resting position after the panel is rendered
                if (panel.RenderTransform is TranslateTransform ttIn) ttIn.X = 340;
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (panel.RenderTransform is TranslateTransform tt) tt.X = 0;
                }, Avalonia.Threading.DispatcherPriority.Render);
            }
        }

        private async void HidePlaylistPanel()
        {
            var scrim = this.FindControl<Border>("PlaylistScrim");
            var panel = this.FindControl<Border>("PlaylistPanel");
            // 340 is the same off-screen offset ShowPlaylistPanel starts from, so the slide-out
            // mirrors the slide-in.
            if (panel?.RenderTransform is TranslateTransform tt) tt.X = 340;
            // Waits 250 ms for the slide-out to finish before hiding the panel and scrim. This
            // method is fire-and-forget, so callers continue without waiting. A playlist reopened
            // in the meantime stays shown.
            await Task.Delay(250);
            if (_currentVm?.IsPlaylistOpen == true) return;
            if (scrim != null) scrim.IsVisible = false;
            if (panel != null) panel.IsVisible = false;
        }

        private void OnMainVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Each property name is tested on its own, so one notification runs at most one of
            // these blocks.
            if (e.PropertyName == nameof(MainWindowViewModel.ShowNoSubtitleDialog))
            {
                UpdateNoSubtitleDialogVisibility();
            }

            if (e.PropertyName == nameof(MainWindowViewModel.ShowLanguageMismatchDialog))
            {
                UpdateLanguageMismatchDialogVisibility();
            }

            // Keep the bar visible whenever playback isn’t in a state that allows auto-hide
            if (e.PropertyName == nameof(MainWindowViewModel.MediaUrl))
            {
                if (_currentVm != null)
                {
                    // A null or empty MediaUrl keeps the controls visible with the timer stopped.
                    // A playing file restarts auto-hide, and a paused one shows the controls.
                    // Unlike the IsPlaying and panel branches, this branch restarts the timer
                    // without checking flyouts, the playlist or fullscreen.
                    if (string.IsNullOrEmpty(_currentVm.MediaUrl))
                    {
                        _hideTimer.Stop();
                        ShowControls();
                    }
                    else if (_currentVm.IsPlaying)
                    {
                        RestartHideTimer();
                    }
                    else
                    {
                        ShowControls();
                    }
                }
            }

            if (e.PropertyName == nameof(MainWindowViewModel.IsPlaying))
            {
                if (_currentVm != null)
                {
                    if (!_currentVm.IsPlaying)
                    {
                        // On pause: stop the timer and show the bar
                        _hideTimer.Stop();
                        ShowControls();
                    }
                    else if (_openFlyoutCount == 0 && !_currentVm.IsPlaylistOpen && IsFullscreenOrMaximized())
                    {
                        // Playback resumed in fullscreen / maximized: restart auto-hide
                        RestartHideTimer();
                    }
                }
            }

            if (e.PropertyName == nameof(MainWindowViewModel.IsPlaylistOpen))
            {
                if (_currentVm != null)
                {
                    if (_currentVm.IsPlaylistOpen)
                    {
                        // The slide-in starts before the timer is stopped, and the controls stay
                        // shown for as long as the playlist is open.
                        ShowPlaylistPanel();
                        _hideTimer.Stop();
                        ShowControls();
                    }
                    else
                    {
                        HidePlaylistPanel();
                        // Resume auto-hide whenever the conditions are met
                        if (_openFlyoutCount == 0 && _currentVm.IsPlaying && IsFullscreenOrMaximized())
                        {
                            RestartHideTimer();
                        }
                    }
                }
            }

            if (e.PropertyName == nameof(MainWindowViewModel.IsTranscriptionQueuePanelOpen))
            {
                if (_currentVm != null)
                {
                    if (_currentVm.IsTranscriptionQueuePanelOpen)
                    {
                        // Before the controls are shown, the queue panel is laid out against the
                        // current ClientSize. When the panel closes, the resume condition below
                        // does not check IsPlaylistOpen.
                        AdjustTranscriptionQueuePanel(ClientSize);
                        _hideTimer.Stop();
                        ShowControls();
                    }
                    else
                    {
                        if (_openFlyoutCount == 0 && _currentVm.IsPlaying && IsFullscreenOrMaximized())
                        {
                            RestartHideTimer();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A missing scrim is tolerated, but a missing dialog or view model skips the update.
        /// Showing the dialog lays it out, stops auto-hide and shows the controls. Hiding it does
        /// not restart the timer.
        /// </summary>
        private void UpdateNoSubtitleDialogVisibility()
        {
            var noSubtitleScrim = this.FindControl<Border>("NoSubtitleScrim");
            var noSubtitleDialog = this.FindControl<Border>("NoSubtitleDialog");
            if (noSubtitleDialog == null || _currentVm == null) return;

            var isVisible = _currentVm.ShowNoSubtitleDialog;
            noSubtitleDialog.IsVisible = isVisible;
            if (noSubtitleScrim != null) noSubtitleScrim.IsVisible = isVisible;

            if (isVisible)
            {
                AdjustNoSubtitleDialog(ClientSize);
                _hideTimer.Stop();
                ShowControls();
            }
        }

        /// <summary>
        /// Follows the same steps as UpdateNoSubtitleDialogVisibility, using the language mismatch
        /// scrim, dialog and flag.
        /// </summary>
        private void UpdateLanguageMismatchDialogVisibility()
        {
            var scrim = this.FindControl<Border>("LanguageMismatchScrim");
            var dialog = this.FindControl<Border>("LanguageMismatchDialog");
            if (dialog == null || _currentVm == null) return;

            var isVisible = _currentVm.ShowLanguageMismatchDialog;
            dialog.IsVisible = isVisible;
            if (scrim != null) scrim.IsVisible = isVisible;

            if (isVisible)
            {
                AdjustLanguageMismatchDialog(ClientSize);
                _hideTimer.Stop();
                ShowControls();
            }
        }

        private void AdjustNoSubtitleDialog(Size size)
        {
            var scrim = this.FindControl<Border>("NoSubtitleScrim");
            if (scrim != null)
            {
                scrim.Width = size.Width;
                scrim.Height = size.Height;
            }

            var dialog = this.FindControl<Border>("NoSubtitleDialog");
            if (dialog == null) return;

            // The width is the window width less 40, kept between 260 and 320. A width of 1000
            // gives 320 and a left edge of 340; 330 gives 290; 250 gives 260, and the left edge is
            // clamped to 0 rather than -5.
            dialog.Width = Math.Max(260, Math.Min(320, size.Width - 40));

            Canvas.SetLeft(dialog, Math.Max(0, (size.Width - dialog.Width) / 2));
            // Vertical centring needs the dialog's measured Bounds height, so it is skipped while
            // the dialog is hidden. OnNoSubtitleDialogSizeChanged centres it once its size is
            // known.
            if (dialog.IsVisible)
            {
                Canvas.SetTop(dialog, Math.Max(0, (size.Height - dialog.Bounds.Height) / 2));
            }
        }

        private void AdjustLanguageMismatchDialog(Size size)
        {
            var scrim = this.FindControl<Border>("LanguageMismatchScrim");
            if (scrim != null)
            {
                scrim.Width = size.Width;
                scrim.Height = size.Height;
            }

            var dialog = this.FindControl<Border>("LanguageMismatchDialog");
            if (dialog == null) return;

            // Uses the same 260 to 320 width clamp and horizontal centring as
            // AdjustNoSubtitleDialog.
            dialog.Width = Math.Max(260, Math.Min(320, size.Width - 40));

            Canvas.SetLeft(dialog, Math.Max(0, (size.Width - dialog.Width) / 2));
            if (dialog.IsVisible)
            {
                Canvas.SetTop(dialog, Math.Max(0, (size.Height - dialog.Bounds.Height) / 2));
            }
        }

        private void OnNoSubtitleDialogSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (sender is not Border dialog) return;
            // Uses the height carried by the event rather than Bounds, so the dialog is recentred
            // against the current client height each time its content resizes it.
            Canvas.SetTop(dialog, Math.Max(0, (ClientSize.Height - e.NewSize.Height) / 2));
        }

        private void OnLanguageMismatchDialogSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (sender is not Border dialog) return;
            Canvas.SetTop(dialog, Math.Max(0, (ClientSize.Height - e.NewSize.Height) / 2));
        }

        /// <summary>
        /// Clicking the scrim takes the same path as the dialog's dismiss action.
        /// </summary>
        private void OnNoSubtitleScrimPressed(object? sender, PointerPressedEventArgs e) =>
            OnDismissNoSubtitleDialog(sender, new Avalonia.Interactivity.RoutedEventArgs());

        private void OnLanguageMismatchScrimPressed(object? sender, PointerPressedEventArgs e) =>
            OnDismissLanguageMismatchDialog(sender, new Avalonia.Interactivity.RoutedEventArgs());

        /// <summary>
        /// ClientSize is read once and passed to each Adjust method, so every overlay lays itself
        /// out against the same size. The subtitle and notification adjustments read the control
        /// bar height instead of the size. The phrase tooltip is repositioned only when it is the
        /// open tooltip.
        /// </summary>
        private void OnClientSizeChanged()
        {
            var size = ClientSize;

            var transparentZone = this.FindControl<Border>("TransparentZone");
            if (transparentZone != null)
            {
                transparentZone.Width = size.Width;
                transparentZone.Height = size.Height;
            }

            var mainGrid = this.FindControl<Grid>("MainGrid");
            if (mainGrid != null)
            {
                mainGrid.Width = size.Width;
                mainGrid.Height = size.Height;
            }

            var titleBar = this.FindControl<Border>("TitleBar");
            if (titleBar != null)
            {
                titleBar.Width = size.Width;
            }

            AdjustResizeHandles(size);
            AdjustPlaylistHeight(size);
            AdjustHelpPanel(size);
            AdjustLicensePanel(size);
            AdjustNoSubtitleDialog(size);
            AdjustLanguageMismatchDialog(size);
            AdjustTranscriptionQueuePanel(size);
            AdjustSubtitleZoneMargin();
            AdjustNotificationContainerPosition();

            if (_openTooltip == OpenTooltip.Phrase)
                PositionPhraseTooltip();
        }

        /// <summary>
        /// Returns 120 when the control bar is missing or has not been laid out yet (height 0), so
        /// early callers still get a usable offset.
        /// </summary>
        private double GetControlBarHeight()
        {
            var controlBar = this.FindControl<Border>("ControlBar");
            return (controlBar != null && controlBar.Bounds.Height > 0)
                ? controlBar.Bounds.Height
                : 120;
        }

        private void AdjustSubtitleZoneMargin()
        {
            var subtitleZone = this.FindControl<Border>("SubtitleZone");
            if (subtitleZone == null)
            {
                return;
            }

            // With a 100-pixel bar the bottom margin becomes 106. Values within 0.5 of the current
            // margin are left alone, so tiny differences do not reassign Margin and start another
            // layout pass.
            var targetBottom = GetControlBarHeight() + 6;
            var currentMargin = subtitleZone.Margin;
            if (Math.Abs(currentMargin.Bottom - targetBottom) < 0.5)
            {
                return;
            }
            subtitleZone.Margin = new Thickness(currentMargin.Left, currentMargin.Top, currentMargin.Right, targetBottom);
        }

        private void AdjustNotificationContainerPosition()
        {
            var notificationContainer = this.FindControl<ItemsControl>("NotificationContainer");
            if (notificationContainer == null)
            {
                return;
            }

            // The target is the bar height plus 16. If Bottom was never set, Canvas.GetBottom
            // returns NaN; the comparison with NaN is false, so the value gets set.
            var targetBottom = GetControlBarHeight() + 16;
            if (Math.Abs(Canvas.GetBottom(notificationContainer) - targetBottom) < 0.5)
            {
                return;
            }
            Canvas.SetBottom(notificationContainer, targetBottom);
        }

        private void AdjustHelpPanel(Size size)
        {
            // Scrim always covers the full window
            var helpScrim = this.FindControl<Border>("HelpScrim");
            if (helpScrim != null)
            {
                helpScrim.Width = size.Width;
                helpScrim.Height = size.Height;
            }

            // Center the panel
            var helpPanel = this.FindControl<Border>("HelpPanel");
            if (helpPanel == null) return;

            // The width is kept between 320 and 920 and the height between 280 and 640. In a
            // 1280x720 window the panel is 920x640, placed at left 180 and top 40.
            helpPanel.Width = Math.Max(320, Math.Min(920, size.Width - 40));
            helpPanel.Height = Math.Max(280, Math.Min(640, size.Height - 40));

            Canvas.SetLeft(helpPanel, Math.Max(0, (size.Width - helpPanel.Width) / 2));
            Canvas.SetTop(helpPanel, Math.Max(0, (size.Height - helpPanel.Height) / 2));
        }

        private void AdjustLicensePanel(Size size)
        {
            var scrim = this.FindControl<Border>("LicenseScrim");
            if (scrim != null)
            {
                scrim.Width = size.Width;
                scrim.Height = size.Height;
            }

            var panel = this.FindControl<Border>("LicensePanel");
            if (panel == null) return;

            // Only the width is fixed, between 300 and 480; the height follows the content up to
            // MaxHeight, which is at least 200. Vertical centring uses the measured height and
            // runs only while the panel is visible. OnLicensePanelSizeChanged handles later size
            // changes.
            panel.Width = Math.Max(300, Math.Min(480, size.Width - 40));
            panel.MaxHeight = Math.Max(200, size.Height - 40);

            Canvas.SetLeft(panel, Math.Max(0, (size.Width - panel.Width) / 2));
            if (panel.IsVisible)
            {
                Canvas.SetTop(panel, Math.Max(0, (size.Height - panel.Bounds.Height) / 2));
            }
        }

        private void OnLicensePanelSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (sender is not Border panel) return;
            Canvas.SetTop(panel, Math.Max(0, (ClientSize.Height - e.NewSize.Height) / 2));
        }

        private void AdjustTranscriptionQueuePanel(Size size)
        {
            var scrim = this.FindControl<Border>("TranscriptionQueueScrim");
            if (scrim != null)
            {
                scrim.Width = size.Width;
                scrim.Height = size.Height;
            }

            var panel = this.FindControl<Border>("TranscriptionQueuePanel");
            if (panel == null) return;

            // The width is kept between 320 and 460 and the height between 360 and 520. An 800x600
            // window gives 460x520, placed at left 170 and top 40.
            panel.Width = Math.Max(320, Math.Min(460, size.Width - 40));
            panel.Height = Math.Max(360, Math.Min(520, size.Height - 40));

            Canvas.SetLeft(panel, Math.Max(0, (size.Width - panel.Width) / 2));
            Canvas.SetTop(panel, Math.Max(0, (size.Height - panel.Height) / 2));
        }

        private void OnTranscriptionQueueScrimPressed(object? sender, PointerPressedEventArgs e)
        {
            if (_currentVm != null)
            {
                // Only the view model flag changes here. OnMainVmPropertyChanged then reacts to
                // IsTranscriptionQueuePanelOpen and decides whether auto-hide resumes.
                _currentVm.IsTranscriptionQueuePanelOpen = false;
            }
        }

        private void AdjustPlaylistHeight(Size size)
        {
            var scrim = this.FindControl<Border>("PlaylistScrim");
            if (scrim != null)
            {
                scrim.Width = size.Width;
                scrim.Height = size.Height;
            }

            var panel = this.FindControl<Border>("PlaylistPanel");
            if (panel == null) return;

            // The height left below the fixed top offsets and above the control bar, never less
            // than 80. A 720-pixel window with the 120 fallback bar gives 720 - 52 - 120 - 16 =
            // 532.
            var availableHeight = size.Height - 52 - GetControlBarHeight() - 16;
            panel.Height = Math.Max(80, availableHeight);
        }
    }
}
