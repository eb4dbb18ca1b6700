using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using NordaFen.Services;
using NordaFen.ViewModels;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;

namespace NordaFen.Views
{
    public partial class MainWindow : Window
    {

        private OverlayWindow? _overlay;
        private readonly DispatcherTimer _showTimer;
        private MainWindowViewModel? _currentVm;
        private bool _isOverlaySynced;
        /// <summary>
        /// Completed once the overlay has been created and shown in OnOpened;
        /// ShowActivationWindowAsync awaits it, so a license prompt requested before the window
        /// opens is held until then.
        /// </summary>
        private readonly TaskCompletionSource _overlayReadyTcs;

        public MainWindow()
        {
            _overlayReadyTcs = new TaskCompletionSource();
            InitializeComponent();

            // The native view may attach before or after DataContext is set, so the player is
            // bound in both places; whichever happens second makes the binding.
            MyVideoView.AttachedToVisualTree += (s, e) =>
            {
                if (DataContext is MainWindowViewModel vm)
                {
                    MyVideoView.MediaPlayer = vm.Player;
                }
            };

            DataContextChanged += OnDataContextChanged;

            // Show timer: after window stops moving/resizing, sync and reveal overlay
            _showTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(120)
            };
            // Single-shot timer: each resize restarts it, so it only fires once the window has
            // been still for 120 ms, then resizes and re-shows the hidden overlay.
            _showTimer.Tick += (s, e) =>
            {
                _showTimer.Stop();
                SyncOverlay();
                if (_overlay?.IsVisible == false)
                {
                    _overlay?.Show(this);
                }
            };

            // Initial setup after overlay is shown
            Opened += OnOpened;

            // Event subscriptions
            PositionChanged += OnPositionChangedHandler;
            Resized += OnResizedHandler;

            Closing += (s, e) =>
            {
                // The flag guards against re-entry if closing the overlay drives this handler
                // again while shutdown is already under way.
                if (OverlayWindowSync.IsClosing) return;
                OverlayWindowSync.NotifyClosing();
                _showTimer?.Stop();
                _overlay?.Close();
            };

            // Tunnel routing lets the overlay see keys before any control in this window handles
            // them, so shortcuts work whichever window has focus.
            AddHandler(KeyDownEvent, OnMainWindowKeyDown, RoutingStrategies.Tunnel);
            Activated += OnMainWindowActivated;
        }

        private void OnMainWindowKeyDown(object? sender, KeyEventArgs e)
        {
            _overlay?.HandleExternalKeyDown(e);
        }

        private void OnMainWindowActivated(object? sender, EventArgs e)
        {
            // While a modal is open, focusing the main window would hide the overlay and its
            // dialog behind it, so the overlay is pushed back to the front.
            if (ModalCoordinator.IsAnyActive)
            {
                _overlay?.Activate();
                if (_overlay is not null)
                    ForegroundActivationHelper.ForceForeground(_overlay);
            }
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Unsubscribe from the previous view model first so a replaced one no longer drives
            // the placeholder.
            if (_currentVm is not null)
                _currentVm.PropertyChanged -= OnVmPropertyChanged;

            // Propagate DataContext to overlay so it can bind to the ViewModel
            if (_overlay is not null)
            {
                // The overlay is null until OnOpened, which then copies DataContext itself; this
                // only covers later changes.
                _overlay.DataContext = DataContext;
            }

            // Bind VLC to the new player — check attached state since DataContext may land after
            if (MyVideoView.IsAttachedToVisualTree() && DataContext is MainWindowViewModel vm)
            {
                MyVideoView.MediaPlayer = vm.Player;
            }

            _currentVm = DataContext as MainWindowViewModel;
            if (_currentVm is not null)
                _currentVm.PropertyChanged += OnVmPropertyChanged;

            UpdateNoMediaPlaceholder();
        }

        private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainWindowViewModel.MediaUrl))
                UpdateNoMediaPlaceholder();
        }

        private void UpdateNoMediaPlaceholder()
        {
            // Empty or null MediaUrl counts as nothing loaded: the logo shows and the video view
            // is hidden.
            bool hasMedia = _currentVm is not null && !string.IsNullOrEmpty(_currentVm.MediaUrl);
            var placeholder = this.FindControl<Avalonia.Controls.Image>("AppLogoPlaceholder");
            if (placeholder is not null)
                placeholder.IsVisible = !hasMedia;
            MyVideoView.IsVisible = hasMedia;
        }

        /// <summary>
        /// Shows the activation window once the overlay exists.
        /// </summary>
        public async Task ShowActivationWindowAsync(LicenseStatus status)
        {
            // Wait for the overlay to exist before showing the activation window.
            await _overlayReadyTcs.Task;
            // Stays null only if OnOpened never ran, in which case the awaited task never
            // completes either.
            if (_overlay is not null)
            {
                await _overlay.ShowActivationWindowAsync(status);
            }
        }

        private void OnOpened(object? sender, EventArgs e)
        {
            // Create overlay AFTER VideoView has settled into visual tree
            _overlay = new OverlayWindow();
            _overlay.DataContext = DataContext;
            // Always suppress the taskbar entry; the main window represents the app.
            _overlay.ShowInTaskbar = false;
            // Shown with this window as owner before Attach is called, because the native handle
            // must exist for the owned-window setup.
            _overlay.Show(this);

            // Windows: apply owned-window + z-order + ShowInTaskbar=false after handle exists
            _isOverlaySynced = OperatingSystem.IsWindows() && OverlayWindowSync.Attach(_overlay, this);

            SyncOverlay();

            // Signal that the overlay is ready so any queued activation window can be shown.
            _overlayReadyTcs.TrySetResult();

            // Start maximized so the window covers the full work area fitting the
            // monitor layout. WindowState.Maximized sizes the window to the work area
            // (not the physical monitor), preventing overflow under the taskbar.
            // The MinHeight/MinWidth constraints allow shrinking below this.
            WindowState = WindowState.Maximized;

            _overlay?.Activate();
            if (_overlay is not null)
                ForegroundActivationHelper.ForceForeground(_overlay);
        }



        private void OnPositionChangedHandler(object? sender, EventArgs e)
        {
            // When owned-window is active, the OS moves the overlay with the main window
            // automatically — calling SyncOverlay here would fight the OS on every pixel
            // move, causing the overlay to fall behind when the main window moves lower.
            if (_isOverlaySynced) return;
            SyncOverlay();
        }

        private void OnResizedHandler(object? sender, EventArgs e)
        {
            // When owned-window is active, the OS moves the overlay with the main window, but its
            // size still has to follow the client area.
            if (_isOverlaySynced) { SyncOverlay(); return; }
            // Hide overlay while resizing, sync once on timer
            _overlay?.Hide();
            _showTimer?.Stop();
            _showTimer?.Start();
        }

        public void SyncOverlay()
        {
            if (_overlay is null) return;

            if (!_isOverlaySynced)
            {
                // Only position is skipped when owned: the OS keeps it in place, but the size
                // still has to follow the client area.
                _overlay.Position = Position;
            }
            _overlay.Width = ClientSize.Width;
            _overlay.Height = ClientSize.Height;
        }

        /// <summary>
        /// async void because it is invoked as a command; exceptions from the picker are not
        /// observed by any caller.
        /// </summary>
        public async void OpenFile()
        {
            // Returns without doing anything if a different kind of modal is already open; the
            // overlay stays as it was.
            if (!ModalCoordinator.TryAcquire(ModalCoordinator.Keys.OpenFileDialog)) return;
            // The overlay is hidden so it does not sit above the system picker dialog.
            _overlay?.Hide();
            try
            {
                // The early return still runs the finally block, so the overlay is restored and
                // the slot is released.
                var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
                if (storageProvider is null)
                    return;

                var files = await storageProvider.OpenFilePickerAsync(
                    new FilePickerOpenOptions
                    {
                        Title = "Choisir un fichier média",
                        AllowMultiple = false,
                        FileTypeFilter = new[]
                        {
                            new FilePickerFileType("Vidéos et audio")
                            {
                                Patterns = [
                                    "*.mp4", "*.mkv", "*.avi", "*.mov", "*.wmv", "*.flv",
                                    "*.mp3", "*.wav", "*.flac", "*.aac", "*.ogg", "*.m4a"
                                ]
                            }
                        }
                    }
                );

                if (files.Count > 0)
                {
                    if (DataContext is MainWindowViewModel vm)
                    {
                        // Only the first file is used; AllowMultiple is false, so at most one is
                        // returned.
                        vm.OpenAndPlay(files[0].Path.LocalPath);
                    }
                }
            }
            finally
            {
                // Runs whether the user picked, cancelled or the picker threw, so the overlay
                // always comes back and the modal slot is always freed.
                _overlay?.Show(this);
                _overlay?.Activate();
                if (_overlay is not null)
                    ForegroundActivationHelper.ForceForeground(_overlay);
                ModalCoordinator.Release(ModalCoordinator.Keys.OpenFileDialog);
            }
        }

        public async void ImportSrt()
        {
            // Same acquire, hide, restore and release order as OpenFile, under its own key.
            if (!ModalCoordinator.TryAcquire(ModalCoordinator.Keys.ImportSrtDialog)) return;
            _overlay?.Hide();
            try
            {
                var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
                if (storageProvider is null)
                    return;

                var files = await storageProvider.OpenFilePickerAsync(
                    new FilePickerOpenOptions
                    {
                        Title = "Choisir un sous-titre",
                        AllowMultiple = false,
                        FileTypeFilter = new[]
                        {
                            new FilePickerFileType("Sous-titres")
                            {
                                Patterns = new[] { "*.srt", "*.vtt", "*.ssa", "*.ass", "*.sub", "*.sbv", "*.ttml", "*.dfxp", "*.itt", "*.smi", "*.sami", "*.ytt", "*.srv1", "*.srv2", "*.srv3", "*.mpl", "*.mpl2", "*.usf", "*.lrc", "*.tmp" }
                            }
                        }
                    }
                );

                if (files.Count > 0)
                {
                    if (DataContext is MainWindowViewModel vm)
                    {
                        vm.LoadSubtitleFromFile(files[0].Path.LocalPath);
                    }
                }
            }
            finally
            {
                _overlay?.Show(this);
                _overlay?.Activate();
                if (_overlay is not null)
                    ForegroundActivationHelper.ForceForeground(_overlay);
                ModalCoordinator.Release(ModalCoordinator.Keys.ImportSrtDialog);
            }
        }
    }
}
