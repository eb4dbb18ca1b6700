/*
 * Handles the overlay's pointer and window interaction: auto-hiding the title and control bars,
 * forwarding move, resize, minimize, maximize, fullscreen and close to the owning MainWindow,
 * taking dropped media, showing word and phrase translations, and fading modal panels and flyouts
 * in and out. Pointer handlers call ShowControls and then RestartHideTimer; the one-shot
 * _hideTimer tick calls HideControls, which re-checks every reason to keep the bars shown.
 * _isFullscreenActive, _isMouseOverControls, _controlsVisible, _openFlyoutCount and _openTooltip
 * are shared across these handlers. Window actions run only when Owner is a MainWindow; otherwise
 * they return without effect.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LibVLCSharp.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NordaFen.Models;
using NordaFen.ViewModels;

namespace NordaFen.Views
{
    public partial class OverlayWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Sizes and places the invisible edge strips for a client size. Edge strips are 8 shorter
        /// than the side they cover, and the S, E and corner borders are offset from the far edge.
        /// Example: 800x450 gives N and S 792 wide, S at top 446, E at left 796, and SE at (792,
        /// 442).
        /// </summary>
        private void AdjustResizeHandles(Size size)
        {
            var north = this.FindControl<Border>("ResizeN");
            var south = this.FindControl<Border>("ResizeS");
            if (north != null) north.Width = size.Width - 8;
            if (south != null) south.Width = size.Width - 8;

            var west = this.FindControl<Border>("ResizeW");
            var east = this.FindControl<Border>("ResizeE");
            if (west != null) west.Height = size.Height - 8;
            if (east != null) east.Height = size.Height - 8;
            if (south != null) Canvas.SetTop(south, size.Height - 4);
            if (east != null) Canvas.SetLeft(east, size.Width - 4);

            var se = this.FindControl<Border>("ResizeSE");
            var ne = this.FindControl<Border>("ResizeNE");
            var sw = this.FindControl<Border>("ResizeSW");
            if (se != null) { Canvas.SetLeft(se, size.Width - 8); Canvas.SetTop(se, size.Height - 8); }
            if (ne != null) Canvas.SetLeft(ne, size.Width - 8);
            if (sw != null) Canvas.SetTop(sw, size.Height - 8);
        }

        // ════════════════════════════════════════════════════════════════════
        //  Mouse tracking, auto-hide, controls show/hide
        // ════════════════════════════════════════════════════════════════════

        private void OnPointerMovedOnVideo(object? sender, PointerEventArgs e)
        {
            // ShowControls returns at once when the bars are already visible, so calling it on
            // every move is cheap. The countdown restarts only in fullscreen or maximized, so a
            // normal-sized window keeps its bars shown.
            ShowControls();
            if (IsFullscreenOrMaximized())
                RestartHideTimer();
        }

        private void OnControlBarPointerEntered(object? sender, PointerEventArgs e)
        {
            _isMouseOverControls = true;
            // Stopping the timer keeps the bars from hiding while the pointer is over them.
            // HideControls also checks _isMouseOverControls, in case a tick is already queued.
            _hideTimer.Stop();
            ShowControls();
        }

        private void OnControlBarPointerExited(object? sender, PointerEventArgs e)
        {
            _isMouseOverControls = false;
            // Leaving the bar starts a fresh countdown, but only when auto-hide applies.
            if (IsFullscreenOrMaximized())
                RestartHideTimer();
        }

        private void OnPointerMovedOnControls(object? sender, PointerEventArgs e)
        {
            ShowControls();
            // While the pointer is over the bar, the timer is not restarted; the exit handler
            // restarts it instead.
            if (!_isMouseOverControls && IsFullscreenOrMaximized())
                RestartHideTimer();
        }

        private void OnHideTimerTick(object? sender, EventArgs e)
        {
            // Stopping the timer here makes each Start fire one tick only.
            _hideTimer.Stop();
            // With no media loaded, the bars are never hidden.
            if (_currentVm == null || string.IsNullOrEmpty(_currentVm.MediaUrl)) return;
            if (!_isMouseOverControls && IsFullscreenOrMaximized())
                HideControls();
        }

        private void ShowControls()
        {
            // This guard stops repeated moves from redoing the work. HideControls resets the flag,
            // so the next move shows the bars again.
            if (_controlsVisible) return;

            _controlsVisible = true;
            if (_currentVm != null)
                _currentVm.ControlsVisible = true;

            var titleBar = this.FindControl<Border>("TitleBar");
            var controlBar = this.FindControl<Border>("ControlBar");

            if (titleBar != null)
            {
                titleBar.Opacity = VisibleOpacity;
                titleBar.IsHitTestVisible = true;
                if (titleBar.RenderTransform is TranslateTransform tt) tt.Y = 0;
            }
            if (controlBar != null)
            {
                controlBar.Opacity = VisibleOpacity;
                controlBar.IsHitTestVisible = true;
                if (controlBar.RenderTransform is TranslateTransform tt) tt.Y = 0;
            }
        }

        private void HideControls()
        {
            // Hiding is skipped in a normal window, while the pointer is over the bars, while any
            // flyout is open, or while the playlist is open. The timer has already stopped by
            // then, so the bars stay until a later pointer move restarts it.
            if (!IsFullscreenOrMaximized() || _isMouseOverControls || _openFlyoutCount > 0 || _currentVm?.IsPlaylistOpen == true) return;

            _controlsVisible = false;
            if (_currentVm != null)
                _currentVm.ControlsVisible = false;

            var titleBar = this.FindControl<Border>("TitleBar");
            var controlBar = this.FindControl<Border>("ControlBar");

            // Turning off hit testing lets clicks pass through the hidden bars. The slide works
            // only when the RenderTransform is a TranslateTransform; otherwise only the opacity
            // changes.
            if (titleBar != null)
            {
                titleBar.Opacity = HiddenOpacity;
                titleBar.IsHitTestVisible = false;
                // The title bar slides up 14 and the control bar slides down 14, so each moves
                // toward its own edge. ShowControls sets both back to 0.
                if (titleBar.RenderTransform is TranslateTransform tt) tt.Y = -14;
            }
            if (controlBar != null)
            {
                controlBar.Opacity = HiddenOpacity;
                controlBar.IsHitTestVisible = false;
                if (controlBar.RenderTransform is TranslateTransform tt) tt.Y = 14;
            }
        }

        private void RestartHideTimer()
        {
            // With no media, the timer cannot hide anything, so it is stopped and the bars are
            // forced visible.
            if (_currentVm == null || string.IsNullOrEmpty(_currentVm.MediaUrl))
            {
                _hideTimer.Stop();
                ShowControls();
                return;
            }
            // Calling Stop before Start resets the countdown to the full interval instead of
            // keeping the time already elapsed.
            _hideTimer.Stop();
            _hideTimer.Start();
        }

        // ════════════════════════════════════════════════════════════════════
        //  FULLSCREEN - True fullscreen via WindowState.FullScreen
        // ════════════════════════════════════════════════════════════════════

        private bool IsFullscreen()
        {
            return _isFullscreenActive;
        }

        private bool IsFullscreenOrMaximized()
        {
            // Fullscreen comes from this class's own flag, while maximized is read live from the
            // owner's WindowState.
            if (_isFullscreenActive) return true;
            if (Owner is not MainWindow mw) return false;
            return mw.WindowState == WindowState.Maximized;
        }

        private void ToggleFullscreen(MainWindow mw)
        {
            if (_isFullscreenActive)
            {
                // Exit fullscreen → back to the previous state
                OverlayWindowSync.SetFullscreenActive(false);
                // Only Maximized or Normal are saved on entry, so the owner returns to one of
                // those two. The timer is stopped and the bars are shown because auto-hide no
                // longer applies unless that state is Maximized.
                mw.WindowState = _preFullscreenState;
                _isFullscreenActive = false;
                _hideTimer.Stop();
                ShowControls();
            }
            else
            {
                // Enter fullscreen
                _preFullscreenState = mw.WindowState == WindowState.Maximized
                    ? WindowState.Maximized : WindowState.Normal;
                // The state saved just above is restored on exit. Example: Maximized, then
                // fullscreen, then exit returns to Maximized; Normal returns to Normal.
                OverlayWindowSync.SetFullscreenActive(true);
                mw.WindowState = WindowState.FullScreen;
                _isFullscreenActive = true;
                ShowControls();
                // RestartHideTimer has the bars fade after one interval unless no media is loaded.
                RestartHideTimer();
            }
        }

        // ── Title bar drag — uses MainWindow.BeginMoveDrag ─────────────────
        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts a drag, and the drag moves the owner window. Marking
            // the event handled keeps it from reaching other press handlers.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            if (Owner is not MainWindow mw) return;
            mw.BeginMoveDrag(e);
            e.Handled = true;
        }

        private void OnMinimizeClick(object? sender, RoutedEventArgs e)
        {
            if (Owner is MainWindow mw) mw.WindowState = WindowState.Minimized;
        }

        private void OnMaximizeClick(object? sender, RoutedEventArgs e)
        {
            if (Owner is not MainWindow mw) return;
            // In fullscreen this button restores to Normal, not to the state saved before
            // fullscreen. It also clears the fullscreen flag so IsFullscreenOrMaximized turns
            // false.
            if (_isFullscreenActive || mw.WindowState == WindowState.Maximized)
            {
                _isFullscreenActive = false;
                OverlayWindowSync.SetFullscreenActive(false);
                mw.WindowState = WindowState.Normal;
                SetMaximizeButtonState(false);
                _hideTimer.Stop();
                ShowControls();
            }
            else
            {
                // Once maximized, IsFullscreenOrMaximized is true, so the auto-hide countdown
                // starts.
                mw.WindowState = WindowState.Maximized;
                SetMaximizeButtonState(true);
                ShowControls();
                RestartHideTimer();
            }
        }

        private void SetMaximizeButtonState(bool isMaximized)
        {
            var btn = this.FindControl<Button>("MaximizeBtn");
            var maxGlyph = this.FindControl<ContentControl>("MaximizeGlyph");
            var restGlyph = this.FindControl<ContentControl>("RestoreGlyph");

            // The two glyphs are set to opposite values, so one of them is visible at a time when
            // both exist.
            if (maxGlyph != null) maxGlyph.IsVisible = !isMaximized;
            if (restGlyph != null) restGlyph.IsVisible = isMaximized;
            if (btn != null) ToolTip.SetTip(btn, isMaximized ? "Restaurer" : "Agrandir");
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            if (Owner is MainWindow mw) mw.Close();
        }

        private void OnFullscreenClick(object? sender, RoutedEventArgs e)
        {
            if (Owner is not MainWindow mw) return;
            ToggleFullscreen(mw);
        }

        /// <summary>
        /// Maps a border's Tag to the edge to resize. Any other text, including the empty string
        /// used for a missing Tag, gives null, and the press is then ignored.
        /// </summary>
        private static WindowEdge? ParseResizeEdge(string tag) => tag switch
        {
            "N"  => WindowEdge.North,
            "S"  => WindowEdge.South,
            "E"  => WindowEdge.East,
            "W"  => WindowEdge.West,
            "NE" => WindowEdge.NorthEast,
            "NW" => WindowEdge.NorthWest,
            "SE" => WindowEdge.SouthEast,
            "SW" => WindowEdge.SouthWest,
            _    => null
        };

        // ════════════════════════════════════════════════════════════════════
        //  RESIZE EDGES — mouse-down handlers for all 8 invisible edge zones
        // ════════════════════════════════════════════════════════════════════

        private void OnResizePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            if (Owner is not MainWindow mw) return;
            if (sender is not Border border) return;
            // Resizing is disabled while fullscreen or maximized.
            if (IsFullscreenOrMaximized()) return;

            var edge = ParseResizeEdge(border.Tag as string ?? "");
            if (edge == null) return;

            mw.BeginResizeDrag(edge.Value, e);
            e.Handled = true;
        }

        private void OnTransparentZonePressed(object? sender, PointerPressedEventArgs e)
        {
            // A double left click toggles fullscreen. The first press of that pair has ClickCount
            // 1, so it first takes the path below, closing tooltips and resuming a word pause.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && e.ClickCount == 2)
            {
                if (Owner is MainWindow mw) ToggleFullscreen(mw);
                e.Handled = true;
                return;
            }

            // Close any open translation tooltips
            CloseAllTooltips();

            // Reprendre le média si pause mot active
            if (DataContext is MainWindowViewModel vm)
                vm.ResumeFromWordPause();

            e.Handled = true;
        }

        // ════════════════════════════════════════════════════════════════════
        //  DRAG & DROP — drop files/folders onto the video area
        // ════════════════════════════════════════════════════════════════════

        private void OnVideoAreaDragOver(object? sender, DragEventArgs e)
        {
            // The drop is offered as Copy only when the payload carries files; otherwise the
            // cursor shows no drop.
            e.DragEffects = e.Data?.GetFiles() != null ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnVideoAreaDrop(object? sender, DragEventArgs e)
        {
            // Drops are ignored while any modal holds the coordinator.
            if (ModalCoordinator.IsAnyActive) return;
            var items = e.Data?.GetFiles()?.ToList();
            if (items == null || items.Count == 0) return;

            if (DataContext is not MainWindowViewModel vm) return;

            var paths = new List<string>();
            foreach (var item in items)
            {
                string localPath = item.Path.LocalPath;
                // A folder is replaced by its supported media in place. A file is kept only when
                // IsSupportedPlaylistFile accepts it; anything else is skipped, so the list keeps
                // the drop order.
                if (Directory.Exists(localPath))
                    paths.AddRange(EnumerateSupportedMediaInFolder(localPath));
                else if (File.Exists(localPath) && IsSupportedPlaylistFile(localPath))
                    paths.Add(localPath);
            }

            if (paths.Count == 0) return;

            // The first path plays at once and the rest are queued. Example: dropping a folder
            // with three videos and then one file plays the folder's first video and queues the
            // other two and the file.
            vm.OpenAndPlay(paths[0]);
            for (int i = 1; i < paths.Count; i++)
                vm.PlaylistVm.AddMedia(paths[i]);

            e.Handled = true;
        }

        // ════════════════════════════════════════════════════════════════════
        //  Translation popup handlers
        // ════════════════════════════════════════════════════════════════════

        // ── Display mode radio rows (click toggles that mode) ──────────────
        private void OnModeRadioRowClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (DataContext is not MainWindowViewModel vm) return;

            var tag = btn.Tag as string;
            // Each tag flips its own mode on the view model; an unknown or missing tag does
            // nothing.
            switch (tag)
            {
                case "Click":      vm.IsClickTranslationEnabled      = !vm.IsClickTranslationEnabled;      break;
                case "Continuous": vm.IsContinuousTranslationEnabled  = !vm.IsContinuousTranslationEnabled;  break;
                case "Double":     vm.IsDoubleSubtitleEnabled         = !vm.IsDoubleSubtitleEnabled;          break;
                case "Audio":      vm.IsAudioTranslationEnabled       = !vm.IsAudioTranslationEnabled;        break;
            }
        }

        // ── Right click on the subtitle zone - phrase translation ──────────
        private void OnSubtitleZonePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Phrase translation needs a right press and click-translation mode. Existing tooltips
            // close first so only one is open, and _openTooltip records which one it is.
            if (!e.GetCurrentPoint(this).Properties.IsRightButtonPressed) return;
            if (DataContext is not MainWindowViewModel vm) return;
            if (!vm.IsClickTranslationEnabled) return;
            CloseAllTooltips();
            vm.ShowPhraseTranslation();
            PositionPhraseTooltip();
            _openTooltip = OpenTooltip.Phrase;
            e.Handled = true;
        }

        // ── Click on a word - show tooltip ──────────────────────────────────
        private async void OnWordLeftClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.DataContext is not WordViewModel wordVm) return;
            if (DataContext is not MainWindowViewModel vm) return;
            if (!vm.IsClickTranslationEnabled) return;

            CloseAllTooltips();

            vm.OnWordOrPhraseClicked();

            // Returning when either control is missing leaves _openTooltip unchanged after
            // CloseAllTooltips.
            var tooltip    = this.FindControl<Border>("WordTooltip");
            var tooltipText = this.FindControl<TextBlock>("WordTooltipText");
            if (tooltip == null || tooltipText == null) return;

            // The ellipsis shows until the translation arrives. The Tag keeps the word both for
            // the stale-result check and for OnSpeakWordClick.
            tooltipText.Text = "…";
            tooltip.Tag = wordVm.OriginalText;
            ShowTooltipAnimated(tooltip, btn);
            _openTooltip = OpenTooltip.Word;

            // The UI stays live during the await, so the tooltip may have been closed or reused
            // for another word.
            var result   = await vm.TranslateWordAsync(wordVm.OriginalText);

            // Only update if this tooltip is still open (user might have clicked away)
            if (_openTooltip != OpenTooltip.Word || tooltip.Tag as string != wordVm.OriginalText)
                return;

            // Example: clicking one word and then another before the first translation returns
            // leaves the Tag on the second word, so the first result is discarded.
            tooltipText.Text = $"{wordVm.OriginalText}  →  {result}";
        }

        // ── Right click on a word - show SUBTITLE phrase translation instead
        private void OnWordRightClick(object? sender, PointerPressedEventArgs e)
        {
            // This matches the subtitle-zone handler. Marking the press handled keeps it from also
            // running handlers further up the route.
            if (!e.GetCurrentPoint(this).Properties.IsRightButtonPressed) return;
            if (DataContext is not MainWindowViewModel vm) return;
            if (!vm.IsClickTranslationEnabled) return;
            CloseAllTooltips();
            vm.ShowPhraseTranslation();
            PositionPhraseTooltip();
            _openTooltip = OpenTooltip.Phrase;
            e.Handled = true;
        }

        // ── Speak word in tooltip ───────────────────────────────────────────
        private async void OnSpeakWordClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MainWindowViewModel vm) return;
            var tooltip = this.FindControl<Border>("WordTooltip");
            // The word comes from the tooltip's Tag; before any word click the Tag is empty and
            // nothing is spoken.
            var word = tooltip?.Tag as string ?? "";
            if (!string.IsNullOrEmpty(word))
                await vm.SpeakAsync(word, null);
        }

        // ── No-subtitle dialog: let user pick their own SRT file ────────────
        private void OnImportSrtFromDialogClick(object? sender, RoutedEventArgs e)
        {
            // The dialog is closed before the owner's import runs.
            if (DataContext is MainWindowViewModel vm)
                vm.ShowNoSubtitleDialog = false;
            if (Owner is MainWindow mw)
                mw.ImportSrt();
        }

        // ── No-subtitle dialog: launch Whisper transcription ────────────────
        private void OnGenerateWhisperFromDialogClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.ShowNoSubtitleDialog = false;
                // The dialog is closed first, and then subtitle loading for the current video is
                // left to the view model.
                vm.LoadSubtitleForCurrentVideo();
            }
        }

        private void OnDismissNoSubtitleDialog(object? sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
                vm.ShowNoSubtitleDialog = false;
        }

        // ── Language mismatch dialog: switch overlay to detected language ───
        private void OnSwitchLanguageFromMismatchDialogClick(object? sender, RoutedEventArgs e)
        {
            // Both mismatch-dialog paths act through the view model, which owns the dialog's
            // visibility.
            if (DataContext is MainWindowViewModel vm)
                vm.SwitchToDetectedMismatchLanguage();
        }

        // ── Language mismatch dialog: keep selected language ────────────────
        private void OnKeepLanguageFromMismatchDialogClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
                vm.DismissLanguageMismatchDialog();
        }

        private void OnDismissLanguageMismatchDialog(object? sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
                vm.DismissLanguageMismatchDialog();
        }

        private void SyncOverlayTopmostWithModalState() { }

        /// <summary>
        /// The panel becomes visible at opacity 0 and scale 0.96, and the final values are posted
        /// at Render priority. This gives any transitions on these properties a rendered start
        /// state; setting both at once would skip the animation. The parameters may be null because
        /// callers pass FindControl results.
        /// </summary>
        private static void ShowModal(Border scrim, Border panel)
        {
            if (scrim != null)
            {
                scrim.IsVisible = true;
                scrim.Opacity = 0;
            }
            if (panel != null)
            {
                panel.IsVisible = true;
                panel.Opacity = 0;
                if (panel.RenderTransform is ScaleTransform st)
                {
                    st.ScaleX = 0.96;
                    st.ScaleY = 0.96;
                }
            }
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (scrim != null) scrim.Opacity = 1;
                if (panel != null)
                {
                    panel.Opacity = 1;
                    if (panel.RenderTransform is ScaleTransform st)
                    {
                        st.ScaleX = 1;
                        st.ScaleY = 1;
                    }
                }
            }, Avalonia.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// The values fade first; IsVisible is cleared only after 300 ms, so the fade can play
        /// before the panel leaves layout and hit testing. The method is async void, so callers do
        /// not wait for it.
        /// </summary>
        private static async void HideModal(Border scrim, Border panel)
        {
            if (scrim != null) scrim.Opacity = 0;
            if (panel != null)
            {
                panel.Opacity = 0;
                if (panel.RenderTransform is ScaleTransform st)
                {
                    st.ScaleX = 0.96;
                    st.ScaleY = 0.96;
                }
            }
            await System.Threading.Tasks.Task.Delay(300);
            if (scrim != null) scrim.IsVisible = false;
            if (panel != null) panel.IsVisible = false;
        }

        /// <summary>
        /// The presenter is the content's parent. Its opacity drops to 0 and is set back to 1 after
        /// a render pass, so the flyout can fade in.
        /// </summary>
        private void OnFlyoutOpened(object? sender, EventArgs e)
        {
            // Find the FlyoutPresenter
            if (sender is Flyout flyout && flyout.Content is Avalonia.Controls.Control content && content.Parent is Avalonia.Controls.Control presenter)
            {
                presenter.Opacity = 0;
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    presenter.Opacity = 1;
                }, Avalonia.Threading.DispatcherPriority.Render);
            }
        }

        private async void OnFlyoutClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (sender is not Flyout flyout) return;
            // A flyout found in the set is closing for the second time, after its fade. Remove
            // both lets the close proceed and consumes that one-time pass.
            if (_flyoutClosingForReal.Remove(flyout)) return;

            var content = flyout.Content as Avalonia.Controls.Control;
            // When no presenter is found, the close is not cancelled and happens at once.
            if (content?.Parent is not Avalonia.Controls.Control presenter) return;

            // The first close is cancelled, the presenter fades for 180 ms, and then Hide is
            // called again with the flyout marked so the next Closing lets it through.
            e.Cancel = true;
            presenter.Opacity = 0;
            await Task.Delay(180);
            _flyoutClosingForReal.Add(flyout);
            flyout.Hide();
        }

        private void OnHelpClick(object? sender, RoutedEventArgs e)
        {
            // When another modal already holds the coordinator, TryAcquire fails and Help does not
            // open.
            if (!ModalCoordinator.TryAcquire(ModalCoordinator.Keys.Help)) return;
            SyncOverlayTopmostWithModalState();
            var scrim = this.FindControl<Border>("HelpScrim");
            var panel = this.FindControl<Border>("HelpPanel");
            // If the panels are missing, the key is released so Help does not stay locked.
            if (scrim == null || panel == null)
            {
                ModalCoordinator.Release(ModalCoordinator.Keys.Help);
                SyncOverlayTopmostWithModalState();
                return;
            }
            // The panel is sized to the current client area and the About content is filled before
            // it becomes visible.
            AdjustHelpPanel(ClientSize);
            EnsureAboutPanelPopulated();
            ShowModal(scrim, panel);
            // The bars stay pinned while Help is open.
            _hideTimer.Stop();
            ShowControls();
        }

        private void OnCloseHelpClick(object? sender, RoutedEventArgs e)
        {
            var scrim = this.FindControl<Border>("HelpScrim");
            var panel = this.FindControl<Border>("HelpPanel");
            HideModal(scrim, panel);
            ModalCoordinator.Release(ModalCoordinator.Keys.Help);
            SyncOverlayTopmostWithModalState();
            if (IsFullscreenOrMaximized())
            {
                // After Help closes, auto-hide resumes only during playback; otherwise the bars
                // stay visible.
                if (_currentVm?.IsPlaying == true)
                    RestartHideTimer();
            }
        }

        private void OnNotificationTapped(object? sender, TappedEventArgs e)
        {
            // A notification runs its OnClick action only when its DataContext is a
            // NotificationItem that has one.
            if ((sender as Control)?.DataContext is NotificationItem item)
                item.OnClick?.Invoke();
        }
    }
}
