/*
 * Wraps one LibVLC media player: commands from the app are passed straight to it, and the player's
 * native callbacks are re-raised as this service's events. Each callback is posted to the Avalonia
 * UI thread, so subscribers can update controls directly. Play records the requested path so that
 * a later playback error can name the file. Paused and Stopped both report "not playing" through
 * StateChanged(false). Dispose releases the player before the LibVLC instance it was built from.
 */
using System;
using Avalonia.Threading;
using LibVLCSharp.Shared;

namespace NordaFen.Services
{
    public class PlayerService : IPlayerService, IDisposable
    {
        private readonly LibVLC _libVLC;
        private readonly MediaPlayer _player;
        /// <summary>
        /// Set on every Play call, even when opening fails, and read by OnEncounteredError; it
        /// keeps the last path after Stop.
        /// </summary>
        private string? _lastRequestedPath;

        MediaPlayer IPlayerService.player => _player;

        public event Action<TimeSpan>? PositionChanged;
        public event Action<bool>? StateChanged;
        public event Action<TimeSpan>? DurationChanged;
        public event Action? EndReached;
        public event Action<string>? ErrorOccurred;

        public PlayerService()
        {
            _libVLC = new LibVLC();
            _player = new MediaPlayer(_libVLC);

            _player.TimeChanged += OnTimeChanged;
            _player.EndReached += OnEndReached;
            _player.Playing += OnPlaying;
            _player.Paused += OnPause;
            // Stopped shares the pause handler, so listeners only ever see a playing / not-playing
            // flag.
            _player.Stopped += OnPause;
            _player.LengthChanged += OnLengthChanged;
            _player.EncounteredError += OnEncounteredError;
        }

        public void Pause() => _player.Pause();

        public void Play(string mediaPath)
        {
            _lastRequestedPath = mediaPath;
            try
            {
                // The player keeps its own reference to the media, so this one is released here.
                using var media = new Media(_libVLC, mediaPath, FromType.FromPath);
                _player.Play(media);
            }
            catch (Exception ex)
            {
                // The user-facing message is in French, like the other error texts, and is
                // delivered on the UI thread like every other event.
                Dispatcher.UIThread.Post(() => ErrorOccurred?.Invoke($"Impossible d'ouvrir « {mediaPath} » : {ex.Message}"));
            }
        }

        /// <summary>
        /// Calling Play with no media restarts whatever media the player already holds.
        /// </summary>
        public void Resume() => _player.Play();

        public void Seek(TimeSpan position) => _player.SeekTo(position);

        public void SetSpeed(double speed) => _player.SetRate((float)speed);

        public void Stop() => _player.Stop();

        /// <summary>
        /// Maps a 0–1 volume to VLC's percent scale; the cast truncates, so 0.75 gives 75 and 0.999
        /// gives 99.
        /// </summary>
        public void SetVolume(double vol) => _player.Volume = (int)(vol * 100);

        private void OnTimeChanged(object? sender, MediaPlayerTimeChangedEventArgs e)
        {
            // LibVLC raises its events on its own threads; posting moves the handler onto the UI
            // thread.
            Dispatcher.UIThread.Post(() =>
            {
                // e.Time is in milliseconds: 90500 becomes 00:01:30.5.
                PositionChanged?.Invoke(TimeSpan.FromMilliseconds(e.Time));
                // Garantit en continu que les sous-titres internes restent masqués.
                _player.SetSpu(-1);
            });
        }

        private void OnPlaying(object? sender, EventArgs e)
        {
            Dispatcher.UIThread.Post(() => StateChanged?.Invoke(true));
        }

        private void OnPause(object? sender, EventArgs e)
        {
            Dispatcher.UIThread.Post(() => StateChanged?.Invoke(false));
        }

        private void OnLengthChanged(object? sender, EventArgs e)
        {
            // Length is read when the posted action runs, not when the event fired.
            Dispatcher.UIThread.Post(() => DurationChanged?.Invoke(TimeSpan.FromMilliseconds(_player.Length)));
        }

        private void OnEndReached(object? sender, EventArgs e)
        {
            Dispatcher.UIThread.Post(() => EndReached?.Invoke());
        }

        private void OnEncounteredError(object? sender, EventArgs e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Falls back to a generic label when Play was never called.
                var description = _lastRequestedPath ?? "média inconnu";
                ErrorOccurred?.Invoke($"Lecture interrompue : impossible d'accéder à « {description} » " +
                                      "(support de stockage déconnecté, fichier déplacé/supprimé, ou format non pris en charge).");
            });
        }

        public void Dispose()
        {
            _player.Dispose();
            _libVLC.Dispose();
        }
    }
}
