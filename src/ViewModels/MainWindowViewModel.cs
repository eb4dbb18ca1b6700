/*
 * Runs the main player window: it forwards playback, seeking and volume to the player service,
 * turns its position and duration callbacks into display text, and redraws the current subtitle
 * block as clickable words on every position change. Three text translation modes and an audio
 * dubbing mode are kept mutually exclusive, and each change of mode, language, track or video
 * resets the state that depends on them. Dubbing lowers the video volume, fills an in-memory
 * speech cache indexed by subtitle block, and plays each block's clip as the position enters it.
 * Transcription and translation jobs go through queues that run one job at a time, each with its
 * own progress notification. A background ping loop marks the translation backend ready, which
 * together with the licence state gates every Pro feature.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using NordaFen.Models;
using NordaFen.Services;
using LibVLC = LibVLCSharp.Shared.LibVLC;
using Media = LibVLCSharp.Shared.Media;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using StreamMediaInput = LibVLCSharp.Shared.StreamMediaInput;

namespace NordaFen.ViewModels;

/// <summary>
/// Subscribes to player and playlist events in its constructor and removes them in Dispose. The
/// speech player and its LibVLC instance are released in Dispose and, failing that, in the
/// finalizer.
/// </summary>
public class MainWindowViewModel : ViewModelBase, IDisposable
{
    // ---- Doublage audio ----
    public static readonly Dictionary<string, string[]> SupportedTargets = new()
    {
        ["en"] = ["fr", "pt", "it", "es", "de"],
        ["ja"] = ["fr", "en", "es"],
        ["fr"] = ["en", "es"],
    };
    /// <summary>
    /// Fixes both the order and the set of source languages offered. A code detected in a subtitle
    /// track can only be switched to if it appears here and is also a key of SupportedTargets.
    /// </summary>
    static readonly string[] SourceLanguageOrder = ["en", "ja", "fr"];
    /// <summary>
    /// Display names for the language pickers. BuildLanguageItems falls back to the bare code for
    /// any code missing from this map, so an item always has a non-empty name.
    /// </summary>
    static readonly Dictionary<string, string> AllLanguageNames = new()
    {
        ["en"] = "Anglais", ["fr"] = "Français", ["pt"] = "Portugais", ["it"] = "Italien", ["es"] = "Espagnol", ["de"] = "Allemand", ["ja"] = "Japonais",
    };
    /// <summary>
    /// Used by the constructor to fill LanguesSource. The result is a new list on each call, so
    /// callers can hold it without sharing state.
    /// </summary>
    internal static List<LanguageItem> BuildSourceLanguageItems()
        => BuildLanguageItems(SourceLanguageOrder);

    private static List<LanguageItem> BuildLanguageItems(IEnumerable<string> codes)
        => codes.Select(c => new LanguageItem { Code = c, Name = AllLanguageNames.GetValueOrDefault(c, c) }).ToList();

    /// <summary>
    /// While dubbing is on, the video track plays at this fraction of the chosen volume, so a
    /// volume of 1.0 sends 0.5 to the player. ApplyAudioTranslationEnabled and the Volume setter
    /// apply it, and turning dubbing off restores the full volume.
    /// </summary>
    private const double AudioDuckingRatio = 0.5;
    /// <summary>
    /// Upper bound on the speed-up of a dubbed clip. A 3 s clip in a 2 s slot would need a rate of
    /// 1.5 but is capped at 1.35, so it plays for about 2.22 s and overruns its slot by roughly
    /// 0.22 s.
    /// </summary>
    private const float TTS_MAX_RATE = 1.35f;

    /// <summary>
    /// The mode the user asked for. _isAudioTranslationActive is set and cleared together with it,
    /// and UpdateSubtitleDisplay hands control to the dubbing sync only when both are true.
    /// </summary>
    private bool _isAudioTranslationEnabled;
    private bool _isAudioTranslationActive;
    /// <summary>
    /// Owns the current whole-track pre-generation batch. Each new batch cancels the previous token
    /// and replaces it, and a batch compares this field to its own source to know whether it is
    /// still the latest.
    /// </summary>
    private CancellationTokenSource? _audioCts;
    /// <summary>
    /// Token of the block currently being played or generated for playback. Cancelling it stops the
    /// clip in PlayWavBytes and discards a clip still being generated for that block.
    /// </summary>
    private CancellationTokenSource? _currentSegmentCts;
    private bool _isAudioCacheBuilding;
    /// <summary>
    /// Smooth progress of the dubbing batch. It is stopped before being replaced so that two timers
    /// never write to the same notification.
    /// </summary>
    private SmoothProgressTracker? _audioBuildProgressTracker;
    /// <summary>
    /// One notification is reused across restarted batches instead of stacking a new one each time.
    /// It is cleared only by the batch that still owns _audioCts.
    /// </summary>
    private NotificationItem? _audioTranslationBuildNotification;

    // Dernier bloc lu en mode doublage, segments en cours de préchargement et vitesse de lecture lissée.
    int _lastPlayedSubtitleIndex = -1;
    /// <summary>
    /// Blocks whose next-segment prefetch is still running, so that a second prefetch for the same
    /// index returns at once instead of asking the server twice.
    /// </summary>
    readonly HashSet<int> _audioPrefetchInFlight = new();
    /// <summary>
    /// Rate used for the previous block, carried over so that the speed changes gradually between
    /// consecutive blocks. It is reset to 1 on a jump, on a gap with no block, and when dubbing
    /// starts.
    /// </summary>
    float _lastTtsPlaybackRate = 1f;

    public bool IsAudioTranslationEnabled
    {
        get => _isAudioTranslationEnabled;
        set
        {
            // Turning on is refused while CanUseAudioDubbing is false, which covers a backend that
            // is not ready, a user without Pro and a Portuguese target. The field stays false and
            // only a warning is shown.
            if (value && !CanUseAudioDubbing)
            {
                AddNotification("Doublage indisponible : aucune voix disponible pour le portugais.", NotificationType.Warning, TimeSpan.FromSeconds(3));
                return;
            }
            // Turning off is refused while the batch is running. Internal callers use
            // ForceDisableAudioTranslation, which goes straight to ApplyAudioTranslationEnabled
            // and so bypasses both guards.
            if (!value && IsAudioTranslationBuilding)
            {
                AddNotification("Préparation du doublage en cours, un instant…", NotificationType.Warning, TimeSpan.FromSeconds(3));
                return;
            }
            ApplyAudioTranslationEnabled(value);
        }
    }

    /// <summary>
    /// Used on error paths, on licence loss, on a new video and when a text mode is turned on,
    /// where the user-facing guards of the setter must not block the change.
    /// </summary>
    private void ForceDisableAudioTranslation() => ApplyAudioTranslationEnabled(false);

    private void ApplyAudioTranslationEnabled(bool value)
    {
        // SetProperty returns false when the value is unchanged, so calling this twice with the
        // same value neither ducks the volume twice nor clears the cache twice.
        if (!SetProperty(ref _isAudioTranslationEnabled, value, nameof(IsAudioTranslationEnabled))) return;
        OnPropertyChanged(nameof(IsTranslationActive));
        RaiseModeGuardsChanged();
        if (value)
        {
            // The text modes are turned off first. Their apply methods only reach back into the
            // audio mode when they are being turned on, so this causes no loop.
            ForceDisableClickTranslation();
            ForceDisableContinuousTranslation();
            ForceDisableDoubleSubtitle();
            // The cache may hold original-language clips from reading aloud: they are dropped, and
            // their pre-generation stopped, so none is played as the dubbing.
            InvalidateTtsCache();
            // Subtitles are hidden while dubbing and their previous visibility is kept for the off
            // branch. This works because the text modes were just turned off, and the
            // IsSubtitleVisible setter refuses false only while one of them is on.
            _previousSubtitleVisibility = IsSubtitleVisible;
            IsSubtitleVisible = false;
            _lastTtsPlaybackRate = 1f;
            _playerService.SetVolume(_volume * AudioDuckingRatio);
            _isAudioTranslationActive = true;
            AudioTranslationErrorMessage = "";
            // May select the item's first track, load a cached transcription or raise the
            // no-subtitle dialog before the language check and the batch read the active track.
            CheckSubtitleAvailability();
            // Fire-and-forget. When the detected language differs, the source language is switched
            // and that setter restarts the batch itself, so this call then stops after the check.
            _ = CheckLanguageThenPrepareAudioAsync(_playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track);
        }
        else
        {
            _playerService.SetVolume(_volume);
            _isAudioTranslationActive = false;
            // Stops, in order, the playing block, the batch, the speech player and the cache, so
            // that no clip still in flight can be stored or played after the mode is off.
            _currentSegmentCts?.Cancel();
            _audioCts?.Cancel();
            StopAllTtsPlayback(true);
            InvalidateTtsCache();
            IsAudioTranslationBuilding = false;
            AudioTranslationStatus = "";
            AudioTranslationErrorMessage = "";
            IsSubtitleVisible = _previousSubtitleVisibility;
        }
        // With dubbing on this ends in HandleAudioTranslationSubtitleSync and starts the block
        // under the playhead at once; with dubbing off it redraws the plain subtitles.
        UpdateSubtitleDisplay();
    }

    /// <summary>
    /// The batch only starts when the language check returns true. On a mismatch the
    /// source-language setter starts its own batch, which avoids two batches for the same change.
    /// </summary>
    private async Task CheckLanguageThenPrepareAudioAsync(SubtitleTrack? track)
    {
        if (await CheckSourceLanguageMismatchAsync(track))
        {
            _ = PreGenerateTranslatedTtsCacheAsync();
        }
    }

    public bool IsAudioTranslationActive
    {
        get => _isAudioTranslationActive;
        set => SetProperty(ref _isAudioTranslationActive, value);
    }

    /// <summary>
    /// The setter is private because only the batch and the mode changes may set it. A change
    /// raises the mode guards so the UI can lock the dubbing toggle while the cache is built.
    /// </summary>
    public bool IsAudioTranslationBuilding
    {
        get => _isAudioCacheBuilding;
        private set
        {
            if (SetProperty(ref _isAudioCacheBuilding, value)) RaiseModeGuardsChanged();
        }
    }

    private string _audioTranslationStatus = "";
    public string AudioTranslationStatus
    {
        get => _audioTranslationStatus;
        private set => SetProperty(ref _audioTranslationStatus, value);
    }
    private string _audioTranslationErrorMessage = "";
    public string AudioTranslationErrorMessage
    {
        get => _audioTranslationErrorMessage;
        set => SetProperty(ref _audioTranslationErrorMessage, value);
    }

    /// <summary>
    /// AddNotification removes an existing notification with the same text and type first, so
    /// repeated failures of the same kind replace one another instead of piling up.
    /// </summary>
    private void ReportAudioTranslationError(string message)
        => AddNotification(message, NotificationType.Warning, TimeSpan.FromSeconds(4));
    // Appelée depuis UpdateSubtitleDisplay() à chaque changement de position quand le mode audio est actif :
    // vide l'affichage puis déclenche la lecture du bloc courant.
    internal void HandleAudioTranslationSubtitleSync()
    {
        // The word and phrase views are emptied on every call because subtitles are hidden in
        // dubbing and only the audio represents the block.
        Words.Clear();
        CurrentPhraseTranslation = "";
        var track = _playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track;
        var current = track?.GetCurrent(Position);
        if (current is null || track is null)
        {
            // Without a block under the playhead the last index is forgotten, so coming back into
            // the same block after a gap plays its clip again.
            _lastPlayedSubtitleIndex = -1;
            _lastTtsPlaybackRate = 1f;
            return;
        }
        int index = GetSubtitleIndex(track, current);
        // A position update inside the block already played returns here, so the clip is started
        // only once per block and not on every tick.
        if (index == -1 || index == _lastPlayedSubtitleIndex) return;
        // A move of more than one block is treated as a jump and drops the rate smoothing: going
        // from block 10 to 11 keeps the previous rate, going from 10 to 14 restarts at 1.
        if (_lastPlayedSubtitleIndex != -1 && Math.Abs(index - _lastPlayedSubtitleIndex) > 1)
        {
            _lastTtsPlaybackRate = 1f;
        }
        _lastPlayedSubtitleIndex = index;
        // Not awaited, so the position callback returns at once while the clip is generated and
        // played in the background.
        _ = PlayTranslatedAudioAsync(index);
    }
    // Joue l'audio doublé du bloc donné, accéléré si nécessaire pour tenir dans son créneau.
    private async Task PlayTranslatedAudioAsync(int subtitleIndex)
    {
        // Checked again because the call is fire-and-forget and the mode may have been turned off
        // since it was scheduled.
        if (!IsAudioTranslationEnabled) return;

        var track = _playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track;
        if (track is null || subtitleIndex < 0 || subtitleIndex >= track.Items.Count) return;

        // Token propre à CE segment : annule le segment précédent qui aurait encore la main.
        _currentSegmentCts?.Cancel();
        // The previous block's token has just been cancelled, which makes PlayWavBytes stop its
        // clip through the registered callback and makes any generation still running for it skip
        // the cache.
        _currentSegmentCts = new CancellationTokenSource();
        var ct = _currentSegmentCts.Token;

        var item = track.Items[subtitleIndex];
        // This is an absolute timestamp, not a length. The slot length is computed below by
        // subtracting the block's start time.
        var targetDuration = item.endTime; // Time to finish the sentence

        // A silence before the next block lengthens the slot, minus a 150 ms margin. For a block
        // from 10.0 s to 12.0 s with the next block at 13.0 s, the slot ends at 12.85 s and is
        // 2.85 s long; if the next block starts at 12.1 s, 11.95 s is earlier than 12.0 s and the
        // slot stays 2.0 s.
        if (subtitleIndex + 1 < track.Items.Count)
        {
            var nextStart = track.Items[subtitleIndex + 1].startTime - TimeSpan.FromMilliseconds(150);

            // If there is a gap between the current bloc and the start of the next bloc, extend the target duration.
            if (nextStart > targetDuration)
            {
                targetDuration = nextStart;
            }
        }

        var targetDurationSpan = targetDuration - item.startTime;
        // A zero or negative length would make the rate calculation meaningless, so it falls back
        // to the block's own length.
        if (targetDurationSpan <= TimeSpan.Zero)
        {
            // Fallback safety if startTime > endTime by mistake
            targetDurationSpan = item.endTime - item.startTime;
        }

        // Generation can take a while, so the token is checked after the await. A newer block may
        // have started or the mode may have been turned off in the meantime.
        var audioBytes = await GetOrGenerateTranslatedAudioAsync(subtitleIndex, track, ct);
        if (audioBytes == null || audioBytes.Length == 0 || ct.IsCancellationRequested) return;

        // Adjust playback rate to fit target duration constraint
        double audioSeconds = GetWavDurationSeconds(audioBytes);
        // Defaults to the slot itself when the clip or the slot is too short to measure, in which
        // case PlayWavBytes computes its own rate from the slot.
        var effectiveTargetDuration = targetDurationSpan;
        if (audioSeconds > 0.05 && targetDurationSpan.TotalSeconds > 0.05)
        {
            // For a 3.0 s clip in a 2.5 s slot the needed rate is 1.2. Starting from a previous
            // rate of 1.0, half the difference gives 1.1. The minimum with the 400 ms allowance is
            // 3.0 / 2.9 ≈ 1.03, so 1.1 is kept.
            double neededRate = audioSeconds / targetDurationSpan.TotalSeconds;
            neededRate = neededRate <= 1d ? 1d : Math.Min(neededRate, TTS_MAX_RATE);
            double smoothedRate = _lastTtsPlaybackRate + (neededRate - _lastTtsPlaybackRate) * 0.5;
            smoothedRate = Math.Clamp(smoothedRate, 1d, TTS_MAX_RATE);

            // Allow time to breathe before switching (400ms)
            var bufferDuration = TimeSpan.FromMilliseconds(400);
            // Sets a floor so the clip never overruns the slot by more than 400 ms. A 4.0 s clip
            // in a 2.5 s slot needs 4.0 / 2.9 ≈ 1.38, clamped to 1.35, which raises a smoothed
            // value of 1.175 to 1.35.
            double minimumRate = audioSeconds / (targetDurationSpan.TotalSeconds + bufferDuration.TotalSeconds);
            minimumRate = Math.Clamp(minimumRate, 1d, TTS_MAX_RATE);
            if (smoothedRate < minimumRate) smoothedRate = minimumRate;

            _lastTtsPlaybackRate = (float)smoothedRate;
            // The duration is derived from the chosen rate, so that PlayWavBytes, which divides
            // the clip length by it, recovers exactly that rate: 3.0 s / 1.1 gives about 2.73 s,
            // and 3.0 / 2.73 gives 1.1 again.
            effectiveTargetDuration = TimeSpan.FromSeconds(audioSeconds / smoothedRate);
        }

        try
        {
            // PlayWavBytes blocks until the clip ends, so it runs on a pool thread and the UI
            // thread stays free.
            await Task.Run(() => PlayWavBytes(audioBytes, effectiveTargetDuration, ct), ct);
        }
        catch (OperationCanceledException) { /* saut ou arrêt : segment périmé */ }

        // Starts preparing the next block once this one has finished. It shares this block's
        // token, so a prefetch started after the block was cancelled still runs but does not store
        // its clip.
        _ = PrefetchTranslatedSegmentAsync(subtitleIndex + 1, track, ct);
    }

    // Le silence de tête est coupé avant mise en cache et lecture.
    private async Task<byte[]> GetTrimmedTtsAudioAsync(string text, string voice)
    {
        // Used by dubbing playback, prefetch and the batch. Reading the original aloud calls the
        // service directly and does not trim the clip.
        var bytes = await _translateService.GetTtsAudioAsync(text, voice);
        // An empty result is passed on as is, and callers treat length zero as a failed synthesis.
        return bytes.Length == 0 ? bytes : WavSilenceTrimmer.Trim(bytes);
    }
    /// <summary>Renvoie l'audio du segment depuis le cache RAM, ou le génère puis le met en cache.</summary>
    private async Task<byte[]?> GetOrGenerateTranslatedAudioAsync(int subtitleIndex, SubtitleTrack track, CancellationToken ct)
    {
        // A cached clip is returned without touching the server. The cache is emptied whenever the
        // language, track or mode changes, so entries are always for the current dubbing setup.
        if (_ttsContinuousCache.TryGetValue(subtitleIndex, out var ramCached)) return ramCached;

        // This is the block's translation into the target language. It is empty until the
        // translation job has filled it, and then nothing is played for this block.
        var text = track.Items[subtitleIndex].GetTranslation(LangueCible);
        if (string.IsNullOrWhiteSpace(text)) return null;

        // A language without a voice uses the first configured voice, or a fixed voice name when
        // the map is empty.
        if (!TtsVoices.TryGetValue(LangueCible, out var voice))
            voice = TtsVoices.Values.FirstOrDefault() ?? "en_US-lessac-medium";

        try
        {
            var bytes = await GetTrimmedTtsAudioAsync(text, voice);
            if (ct.IsCancellationRequested) return null; // segment devenu obsolète : ne surtout pas mettre en cache
            // An empty clip is not cached, so the block is asked for again the next time it is
            // reached.
            if (bytes.Length > 0) _ttsContinuousCache[subtitleIndex] = bytes;
            else ReportAudioTranslationError("Doublage indisponible pour ce passage.");
            return bytes;
        }
        catch (Exception)
        {
            // A failure for a block that has already been cancelled is not reported, because it no
            // longer matters to the user.
            if (!ct.IsCancellationRequested)
                ReportAudioTranslationError("Erreur du serveur de doublage. Réessayez dans quelques secondes, ou redémarrez l'application.");
            return null;
        }
    }
    /// <summary>Génère en arrière-plan (sans jouer) l'audio du segment suivant pour qu'il soit déjà prêt quand son heure arrive.</summary>
    private async Task PrefetchTranslatedSegmentAsync(int subtitleIndex, SubtitleTrack track, CancellationToken ct)
    {
        // Called with index + 1 after the last block, so an index past the end is the normal way
        // the chain of prefetches stops.
        if (subtitleIndex < 0 || subtitleIndex >= track.Items.Count) return;
        if (_ttsContinuousCache.ContainsKey(subtitleIndex)) return; // déjà en cache RAM
        if (_audioPrefetchInFlight.Contains(subtitleIndex)) return; // déjà en cours de génération
        // Marked before the first await and removed in finally, so every return, including the
        // empty-text ones, releases the mark.
        _audioPrefetchInFlight.Add(subtitleIndex);
        try
        {
            var text = track.Items[subtitleIndex].GetTranslation(LangueCible);
            if (string.IsNullOrWhiteSpace(text)) return;
            if (!TtsVoices.TryGetValue(LangueCible, out var voice))
                voice = TtsVoices.Values.FirstOrDefault() ?? "en_US-lessac-medium";

            var bytes = await GetTrimmedTtsAudioAsync(text, voice);
            // As in GetOrGenerateTranslatedAudioAsync: once the segment is cancelled, the cache may
            // have been cleared for another language or track, so the clip is not cached.
            if (ct.IsCancellationRequested) return;
            if (bytes.Length > 0)
            {
                _ttsContinuousCache[subtitleIndex] = bytes;
            }
        }
        catch (Exception) { /* silencieux : le segment sera retenté au moment de son passage */ }
        finally
        {
            _audioPrefetchInFlight.Remove(subtitleIndex);
        }
    }

    /// <summary>
    /// Maps each language code to a synthesis voice. Codes with no entry, such as pt or ja, fall
    /// back to the first voice wherever this map is read.
    /// </summary>
    public Dictionary<string, string> TtsVoices { get; }

    /// <summary>
    /// Pré-génère l'audio doublé de toute la piste, en partant du bloc le plus proche de la position
    /// courante puis en s'en éloignant, et affiche la progression dans une notification.
    /// </summary>
    private async Task PreGenerateTranslatedTtsCacheAsync()
    {
        // Starting a batch cancels the one already running. Comparing against myCts later lets the
        // superseded batch tell that it has lost ownership.
        _audioCts?.Cancel();
        var myCts = new CancellationTokenSource();
        _audioCts = myCts;
        var ct = myCts.Token;

        // Locks the dubbing toggle in the off direction until the finally block of the batch that
        // still owns _audioCts releases it.
        IsAudioTranslationBuilding = true;
        var notif = _audioTranslationBuildNotification;
        if (notif is null)
        {
            notif = new NotificationItem
            {
                Message = "Préparation du doublage… (vérification des sous-titres)",
                Type = NotificationType.Info,
                Progress = 0,
                ProgressPercentText = ""
            };
            _audioTranslationBuildNotification = notif;
            Notifications.Insert(0, notif);
        }
        else
        {
            notif.Message = "Préparation du doublage… (vérification des sous-titres)";
            notif.Progress = 0;
            notif.ProgressPercentText = "";
        }
        try
        {
            var track = _playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track;
            // With no track the batch ends. The error is reported and the mode turned off only
            // when dubbing is on and the no-subtitle dialog is not already showing, which would
            // say the same thing.
            if (track is null || track.Items.Count == 0)
            {
                if (IsAudioTranslationEnabled && !ShowNoSubtitleDialog)
                {
                    ReportAudioTranslationError("Aucun sous-titre disponible pour le doublage.");
                    ForceDisableAudioTranslation();
                }
                return;
            }

            // Getting here means a track with blocks exists, so the status moves past the subtitle
            // check.
            notif.Message = "Préparation du doublage…";

            // Les segments à doubler doivent d'abord exister en texte dans la langue cible.
            await EnsureTranslationsAsync(LangueCible, ForceDisableAudioTranslation);
            // Translation can take minutes, so the mode and the token are checked again before any
            // speech is requested.
            if (!IsAudioTranslationEnabled || ct.IsCancellationRequested) return;

            if (!TtsVoices.TryGetValue(LangueCible, out var voice))
                voice = TtsVoices.Values.FirstOrDefault() ?? "en_US-lessac-medium";

            // Generation starts at the block under the playhead so that the clips the user will
            // hear first are made first.
            var startIndex = GetIndexNearCurrentPosition(track);

            // Counts failures in a row, whether an empty clip or an exception. A success resets
            // it, so four failures followed by one success start over from zero.
            int consecutiveFailures = 0;
            bool warnedBackendDown = false;

            // Total = segments ayant un texte cible ; fait = déjà présents en cache RAM.
            int totalSegments = 0, doneSegments = 0;
            // The progress covers only blocks that have a translation, and starts from those
            // already cached. With 200 blocks, 180 translated and 30 cached, the bar starts at
            // about 16.7%.
            for (int i = 0; i < track.Items.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(track.Items[i].GetTranslation(LangueCible))) continue;
                totalSegments++;
                if (_ttsContinuousCache.ContainsKey(i)) doneSegments++;
            }
            // Prevents a division by zero in the tracker when no block has a translation.
            if (totalSegments == 0) totalSegments = 1;

            // The callback ignores updates once a newer batch has taken over _audioCts, so two
            // batches never write to the same notification.
            var progressTracker = new SmoothProgressTracker(apply: (percent, _, _) =>
            {
                if (_audioCts != myCts) return; // lot remplacé entre-temps
                // Kept at least at 1 so that the bar visibly shows that work has started.
                notif.Progress = Math.Max(1, percent);
                notif.ProgressPercentText = $"{Math.Round(percent)}%";
            });
            _audioBuildProgressTracker?.Stop();
            _audioBuildProgressTracker = progressTracker;

            // The first real report starts the tracker's stopwatch, which later reports use to
            // measure the time per block.
            progressTracker.ReportReal(doneSegments, totalSegments);

            // Blocks are visited outward from the start index, nearest first.
            foreach (var i in EnumerateIndicesOutward(startIndex, track.Items.Count))
            {
                if (ct.IsCancellationRequested || !IsAudioTranslationEnabled) break;
                // Playback and prefetch fill the same cache while the batch runs, so blocks
                // already stored are skipped.
                if (_ttsContinuousCache.ContainsKey(i)) continue;

                var text = track.Items[i].GetTranslation(LangueCible);
                if (string.IsNullOrWhiteSpace(text)) continue;

                try
                {
                    var bytes = await GetTrimmedTtsAudioAsync(text, voice);
                    // A build cancelled while the clip was generated (language change, newer
                    // build) stores nothing: the cache may already hold the new language.
                    if (ct.IsCancellationRequested) break;
                    if (bytes.Length > 0)
                    {
                        _ttsContinuousCache[i] = bytes;
                        doneSegments++;
                        progressTracker.ReportReal(doneSegments, totalSegments);
                        consecutiveFailures = 0;
                    }
                    else
                    {
                        consecutiveFailures++;
                    }
                }
                catch (Exception)
                {
                    consecutiveFailures++;
                }

                // After five failures in a row the server is treated as down, and dubbing is
                // turned off once and for all in this batch instead of trying every remaining
                // block.
                if (!warnedBackendDown && consecutiveFailures >= 5)
                {
                    warnedBackendDown = true;
                    ReportAudioTranslationError("Le serveur de doublage ne répond pas — mode audio désactivé.");
                    ForceDisableAudioTranslation();
                    return;
                }

                // A 50 ms pause between requests. The token makes it throw on cancellation, which
                // the outer catch treats as a normal end.
                await Task.Delay(50, ct);
            }
        }
        catch (OperationCanceledException) { /* mode audio désactivé ou vidéo changée en cours de lot */ }
        finally
        {
            // Only the batch that still owns _audioCts stops the tracker, removes the notification
            // and clears the building flag. A superseded batch leaves them to its successor.
            if (_audioCts == myCts)
            {
                _audioBuildProgressTracker?.Stop();
                Notifications.Remove(notif);
                _audioTranslationBuildNotification = null;
                IsAudioTranslationBuilding = false;
            }
        }
    }

    private readonly IPlayerService _playerService;
    private readonly SrtParser _parser;
    private readonly PlaylistViewModel _playlistVm;
    private readonly SubtitleService _subtitleService;
    private readonly TranslateServicePython _translateService;
    private readonly LicenseManager _licenseManager;
    /// <summary>
    /// Cancelled in Dispose to end the backend ping loop during its waits.
    /// </summary>
    private readonly CancellationTokenSource _backendCts = new();
    private bool _isPlaying;
    private string? _currentMediaPath;
    /// <summary>
    /// Set by PositionMilliseconds and cleared by the next position callback, which also stops the
    /// speech clip.
    /// </summary>
    private bool _isSeeking;
    /// <summary>
    /// Keeps PlayCurrentMedia from running again while it is already opening an item.
    /// </summary>
    private bool _isNavigating;
    /// <summary>
    /// Remembers that the pause came from a word or phrase click, so ResumeFromWordPause resumes
    /// only pauses it caused itself.
    /// </summary>
    private bool _pausedByWordClick;
    private bool _isPlaylistOpen;
    /// <summary>
    /// Visibility to restore when dubbing is turned off, since dubbing hides the subtitles.
    /// </summary>
    private bool _previousSubtitleVisibility;
    private string? _mediaUrl;
    private int _trialDaysLeft;
    private LicenseState _licenseState;
    private bool _isLifetime;
    private bool _disposed;
    private TimeSpan _position = TimeSpan.Zero;
    private TimeSpan _duration = TimeSpan.Zero;
    /// <summary>
    /// Kept between 0 and 2 by the Volume setter.
    /// </summary>
    private double _volume = 1;
    private string _volumeText = "100%";
    private string _positionText = "00:00:00";
    private string _durationText = "00:00:00";
    private string _remainingDurationText = "00:00:00";
    private double _vitesse = 1;
    private string _vitesseText = "1x";
    private bool _showRemainingDuration = true;

    // ---- Attente de disponibilité du serveur de traduction ----
    private async Task InitializeBackendHealthCheckAsync()
    {
        // The notification has no auto-hide and stays until a ping succeeds.
        BackendStatusMessage = "Préparation de la traduction…";
        var notif = new NotificationItem
        {
            Message = BackendStatusMessage,
            Type = NotificationType.Info,
            Progress = 0
        };
        Notifications.Insert(0, notif);

        try
        {
            // An initial 3 s wait before the first ping. Cancellation during it returns without
            // any further notification.
            await Task.Delay(3000, _backendCts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        int attempt = 0;
        while (!_backendCts.IsCancellationRequested)
        {
            attempt++;
            try
            {
                // An exception from the ping counts the same as a negative answer and only leads
                // to another attempt.
                if (await _translateService.PingAsync())
                {
                    IsBackendReady = true;
                    BackendStatusMessage = "Traduction disponible";
                    Notifications.Remove(notif);
                    AddNotification("Traduction disponible", NotificationType.Success, TimeSpan.FromSeconds(3));
                    break;
                }
            }
            catch (Exception) { }

            // The wait grows with the attempt count: attempts 1 to 9 wait 0.5 s, 10 to 29 wait 1
            // s, 30 to 59 wait 2 s, 60 to 119 wait 5 s, and later attempts wait 10 s. The first
            // nine retries thus take about 4.5 s of waiting.
            var delay = attempt switch
            {
                < 10 => TimeSpan.FromMilliseconds(500),
                < 30 => TimeSpan.FromSeconds(1),
                < 60 => TimeSpan.FromSeconds(2),
                < 120 => TimeSpan.FromSeconds(5),
                _ => TimeSpan.FromSeconds(10)
            };
            try
            {
                await Task.Delay(delay, _backendCts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public MainWindowViewModel(IPlayerService playerService,
        SrtParser parser,
        PlaylistViewModel playlistVm,
        SubtitleService subtitleService,
        TranslateServicePython translateService,
        LicenseManager licenseManager)
    {
        _playerService = playerService;
        _parser = parser;
        _playlistVm = playlistVm;
        _subtitleService = subtitleService;
        _translateService = translateService;
        _licenseManager = licenseManager;

        // Setting Volume also sends it to the player, and the following calls fill the text fields
        // before any media is open.
        Volume = 1;
        updateTextPosition();
        updateTextDuration();
        updateRemainingTimeText();
        updateVolumeText();
        updateVitesseText();
        TranslationDisplay = "";


        // Each command only forwards to a method or property, so the checks live in those members.
        PlayPauseCommand = new RelayCommand(_ => TogglePlayPause());
        PlayCommand = new RelayCommand(_ =>
        {
            if (!string.IsNullOrEmpty(MediaUrl))
            {
                _playerService.Play(MediaUrl);
            }
        });
        PauseCommand = new RelayCommand(_ => _playerService.Pause());
        PhraseClickedCommand = new RelayCommand(_ => ShowPhraseTranslation());
        TogglePlaylistCommand = new RelayCommand(_ => IsPlaylistOpen = !IsPlaylistOpen);
        AddMediaCommand = new RelayCommand(_ => OpenFileAndAddToPlaylist());
        // Moves the playlist and then opens whichever item is current afterwards.
        NextTrackCommand = new RelayCommand(_ =>
        {
            _playlistVm.NextCommand.Execute(null);
            PlayCurrentMedia();
        });
        PreviousTrackCommand = new RelayCommand(_ =>
        {
            _playlistVm.PreviousCommand.Execute(null);
            PlayCurrentMedia();
        });
        OpenTranscriptionQueuePanelCommand = new RelayCommand(_ => IsTranscriptionQueuePanelOpen = true);
        CloseTranscriptionQueuePanelCommand = new RelayCommand(_ => IsTranscriptionQueuePanelOpen = false);
        RemoveFromTranscriptionQueueCommand = new RelayCommand(param =>
        {
            if (param is MediaItem item) RemoveFromTranscriptionQueue(item);
        });
        CancelCurrentTranscriptionCommand = new RelayCommand(_ => CancelCurrentTranscription());

        // Each subscription here is removed in Dispose.
        _playlistVm.PropertyChanged += OnPlaylistCurrentItemChanged;
        _playlistVm.ItemRemoved += OnPlaylistItemRemoved;
        _playerService.PositionChanged += OnPositionChanged;
        _playerService.StateChanged += OnStateChanged;
        _playerService.DurationChanged += OnDurationChanged;
        _playerService.EndReached += OnEndReached;
        _playerService.ErrorOccurred += OnPlayerError;

        // Starts with English as source and its targets. The backing fields are written directly
        // so that the selection setters do not clear translations or restart modes during
        // construction. The first English target is fr, which becomes the initial target.
        LanguesSource = BuildSourceLanguageItems();
        LanguesDisponibles = BuildLanguageItems(SupportedTargets["en"]);
        _selectedLangueCible = LanguesDisponibles[0];
        _langueCible = _selectedLangueCible.Code;
        _selectedLangueSource = LanguesSource.First(l => l.Code == "en");
        _langueSource = _selectedLangueSource.Code;

        TtsVoices = new Dictionary<string, string>
        {
            { "en", "en_US-bryce-medium" },
            { "fr", "fr_FR-siwis-medium" },
            { "de", "de_DE-thorsten-medium" },
            { "es", "es_MX-ald-medium" },
            { "it", "it_IT-serena-medium" }
        };

        // Not awaited, so construction finishes at once while the backend is polled in the
        // background.
        _ = InitializeBackendHealthCheckAsync();
    }

    /// <summary>
    /// Any change of the playlist's current item opens that item.
    /// </summary>
    private void OnPlaylistCurrentItemChanged(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PlaylistViewModel.CurrentItem))
        {
            PlayCurrentMedia();
        }
    }
    public string? MediaUrl
    {
        get => _mediaUrl; set => SetProperty(ref _mediaUrl, value);
    }

    public bool IsPlaylistOpen
    {
        get => _isPlaylistOpen; set => SetProperty(ref _isPlaylistOpen, value);
    }
    /// <summary>
    /// True when any of the four translation modes is on.
    /// </summary>
    public bool IsTranslationActive => IsClickTranslationEnabled || IsContinuousTranslationEnabled || IsDoubleSubtitleEnabled || IsAudioTranslationEnabled;

    public bool IsPlaying
    {
        get => _isPlaying;
        set => SetProperty(ref _isPlaying, value);
    }

    /// <summary>
    /// The player's position callback ends here, and UpdateSubtitleDisplay runs on every update.
    /// This is what drives both the subtitle redraw and dubbing playback.
    /// </summary>
    public TimeSpan Position
    {
        get => _position;
        set
        {
            SetProperty(ref _position, value);
            OnPropertyChanged(nameof(PositionMilliseconds));
            updateTextPosition();
            updateRemainingTimeText();
            OnPropertyChanged(nameof(DisplayDurationText));

            UpdateSubtitleDisplay();
        }
    }

    public TimeSpan Duration
    {
        get => _duration;
        set
        {
            SetProperty(ref _duration, value);
            OnPropertyChanged(nameof(DurationMilliseconds));
            updateTextDuration();
            updateRemainingTimeText();
            OnPropertyChanged(nameof(DisplayDurationText));
        }
    }


    /// <summary>
    /// Values are clamped to 0..2. A volume of 1.5 sends 0.75 to the video while dubbing and sets
    /// the speech player to 150.
    /// </summary>
    public double Volume
    {
        get => _volume;
        set
        {
            double clamped = Math.Clamp(value, 0, 2);
            SetProperty(ref _volume, clamped);
            OnPropertyChanged(nameof(VolumeText));
            updateVolumeText();
            _playerService.SetVolume(IsAudioTranslationEnabled ? clamped * AudioDuckingRatio : clamped);

            if (_ttsMediaPlayer != null)
            {
                // The speech player takes an integer percentage and is not ducked, so the dubbed
                // voice stays at the full chosen level.
                _ttsMediaPlayer.Volume = (int)Math.Clamp(clamped * 100, 0, 200);
            }
        }
    }

    public string VolumeText
    {
        get => _volumeText;
        set => SetProperty(ref _volumeText, value);
    }

    public string PositionText
    {
        get => _positionText;
        set => SetProperty(ref _positionText, value);
    }

    public string DurationText
    {
        get => _durationText;
        set => SetProperty(ref _durationText, value);
    }

    public string RemainingDurationText
    {
        get => _remainingDurationText;
        set => SetProperty(ref _remainingDurationText, value);
    }

    /// <summary>
    /// Raises DisplayDurationText only when the flag actually changes.
    /// </summary>
    public bool ShowRemainingDuration { get => _showRemainingDuration; set { if (SetProperty(ref _showRemainingDuration, value)) OnPropertyChanged(nameof(DisplayDurationText)); } }
    // Durée totale ou restante selon ShowRemainingDuration.
    public string DisplayDurationText => ShowRemainingDuration ? RemainingDurationText : DurationText;
    /// <summary>
    /// The speed is sent to the player even when the value is unchanged, because SetProperty's
    /// result is not checked.
    /// </summary>
    public double Vitesse
    {
        get => _vitesse;
        set
        {
            SetProperty(ref _vitesse, value);
            updateVitesseText();
            _playerService.SetSpeed(value);
        }
    }
    public string VitesseText
    {
        get => _vitesseText;
        set => SetProperty(ref _vitesseText, value);
    }
    /// <summary>
    /// The seek flag stays set until the player's next position callback, which OnPositionChanged
    /// treats as a seek: it cuts any synthesized speech that is playing and clears the flag.
    /// </summary>
    public double PositionMilliseconds
    {
        get => _position.TotalMilliseconds;
        set
        {
            double previousMilliseconds = _position.TotalMilliseconds;
            // A move of more than 8 s, for example from 60000 to 75000 ms, restarts speech
            // generation around the new position.
            bool largeJump = Math.Abs(value - previousMilliseconds) > 8000;
            // Set before Position so that the next position callback is treated as the end of the
            // seek.
            _isSeeking = true;
            Position = TimeSpan.FromMilliseconds(value);

            // Position is updated before the seek, so subtitles and text follow the slider at once
            // instead of waiting for the player's callback.
            _playerService.Seek(TimeSpan.FromMilliseconds(value));
            updateRemainingTimeText();
            if (largeJump) ReprioritizeTtsGenerationIfNeeded();
        }
    }

    public double DurationMilliseconds
    {
        get => _duration.TotalMilliseconds;
        set
        {
            Duration = TimeSpan.FromMilliseconds(value);
            updateRemainingTimeText();
        }
    }
    /// <summary>
    /// Exposes the underlying player, presumably for a video view to render into.
    /// </summary>
    public MediaPlayer? Player => _playerService.player;

    public ICommand PhraseClickedCommand { get; }

    private bool _controlsVisible = true;
    public bool ControlsVisible { get => _controlsVisible; set => SetProperty(ref _controlsVisible, value); }

    public ICommand PlayPauseCommand { get; set; }
    public RelayCommand PlayCommand { get; }
    public ICommand PauseCommand { get; }

    public ICommand NextTrackCommand { get; }
    public ICommand PreviousTrackCommand { get; }
    public ICommand TogglePlaylistCommand { get; }
    public ICommand AddMediaCommand { get; }

    public ObservableCollection<NotificationItem> Notifications { get; } = new();

    #region Backend readiness

    private bool _isBackendReady;
    public bool IsBackendReady
    {
        get => _isBackendReady;
        set
        {
            // Only a real change raises the guards and reloads tracks, so repeated true values do
            // nothing.
            if (!SetProperty(ref _isBackendReady, value)) return;
            RaiseModeGuardsChanged();
            // Le backend vient de passer prêt : relance le chargement des pistes internes.
            if (value && _playlistVm.CurrentItem is { } current) _ = LoadInternalSubtitlesIfNeededAsync(current);
        }
    }

    private string _backendStatusMessage = "";
    public string BackendStatusMessage { get => _backendStatusMessage; set => SetProperty(ref _backendStatusMessage, value); }

    #endregion

    #region License / tarification

    /// <summary>
    /// Starts as true and is corrected by ApplyLicenseStatus once a licence status is known.
    /// </summary>
    private bool _isPro = true;
    public bool IsPro
    {
        get => _isPro;
        set
        {
            if (!SetProperty(ref _isPro, value)) return;
            RaiseModeGuardsChanged();
        }
    }

    /// <summary>true si le backend d'aide à la traduction est joignable ET l'utilisateur dispose actuellement du statut Pro.</summary>
    public bool CanUseProFeatures => IsBackendReady && IsPro;

    /// <summary>Lecture audio de l'original : disponible pour toutes les langues sauf le japonais.</summary>
    public bool CanSpeakOriginalLanguage => CanUseProFeatures && LangueSource != "ja";

    /// <summary>Doublage audio : indisponible quand la langue cible est le portugais (aucune voix TTS).</summary>
    public bool CanUseAudioDubbing => CanUseProFeatures && LangueCible != "pt";

    public int TrialDaysLeft { get => _trialDaysLeft; set => SetProperty(ref _trialDaysLeft, value); }
    public LicenseState LicenseState { get => _licenseState; set => SetProperty(ref _licenseState, value); }
    public bool IsLifetime { get => _isLifetime; set => SetProperty(ref _isLifetime, value); }

    /// <summary>Met à jour l'état Pro à partir d'un LicenseStatus déjà calculé. Désactive tous les modes de traduction si l'état Pro vient d'être perdu.</summary>
    public void ApplyLicenseStatus(LicenseStatus status)
    {
        // The previous value is kept to detect the move from Pro to not Pro.
        bool wasPro = IsPro;
        IsPro = status.IsPro;
        TrialDaysLeft = status.TrialDaysLeft;
        LicenseState = status.State;
        IsLifetime = status.IsLifetime;

        // Only the loss of Pro turns the modes off. Staying not Pro, or becoming Pro, changes
        // nothing here.
        if (wasPro && !status.IsPro)
        {
            ForceDisableAudioTranslation();
            ForceDisableClickTranslation();
            ForceDisableContinuousTranslation();
            ForceDisableDoubleSubtitle();
            // Subtitles are shown again because the modes that hid them, or depended on them, are
            // now off.
            IsSubtitleVisible = true;
            AddNotification("Votre licence n'est plus active. Les fonctionnalités de traduction et de doublage ont été désactivées.", NotificationType.Warning, TimeSpan.FromSeconds(8));
        }

        RaiseModeGuardsChanged();
        OnPropertyChanged(nameof(TrialDaysLeft));
        OnPropertyChanged(nameof(LicenseState));
        OnPropertyChanged(nameof(IsLifetime));
    }

    /// <summary>État Pro actuel, sans relire la licence.</summary>
    public LicenseStatus GetCurrentLicenseStatus() => new() { State = LicenseState, IsPro = IsPro, TrialDaysLeft = TrialDaysLeft, IsLifetime = IsLifetime };

    public async Task<(bool Success, string ErrorMessage)> ActivateLicenseAsync(string key)
    {
        // The first item of the result is the success flag. Only a success reads the manager's new
        // status and applies it.
        var result = await _licenseManager.ActivateLicenseAsync(key);
        if (result.Item1) ApplyLicenseStatus(_licenseManager.CurrentStatus);
        return result;
    }

    public async Task<LicenseStatus> RecheckLicenseNowAsync()
    {
        // Forces a fresh licence check instead of reusing the cached state, then applies the
        // result.
        var status = await _licenseManager.ForceRecheckAsync();
        ApplyLicenseStatus(status);
        return status;
    }

    #endregion

    #region Commandes


    /// <summary>
    /// Called when a different file is opened. Nothing happens, including the notice, when no mode
    /// is on.
    /// </summary>
    private void ResetTranslationModes()
    {
        if (IsAudioTranslationEnabled || IsClickTranslationEnabled || IsContinuousTranslationEnabled || IsDoubleSubtitleEnabled)
        {
            ForceDisableAudioTranslation();
            ForceDisableClickTranslation();
            ForceDisableContinuousTranslation();
            ForceDisableDoubleSubtitle();
            RaiseModeGuardsChanged();
            IsSubtitleVisible = true;
            AddNotification("Les options de traduction ont été réinitialisées pour cette nouvelle vidéo.", NotificationType.Warning, TimeSpan.FromSeconds(3));
        }
    }
    /// <summary>
    /// The busy flags reflect only jobs that belong to the item now playing. Jobs for other items
    /// are shown only in their notifications.
    /// </summary>
    private void RefreshCurrentVideoActivityFlags()
    {
        var current = _playlistVm.CurrentItem;
        IsTranslating = _translationCurrentJob != null && _translationCurrentJob.TargetItem == current;
        IsTranscribing = _transcriptionCurrentItem != null && _transcriptionCurrentItem == current;
    }
    private void OnPositionChanged(TimeSpan position)
    {
        // Pendant un saut, l'audio de synthèse en cours est coupé.
        if (_isSeeking)
        {
            // The callback after a seek stops any clip that is playing and forgets the last dubbed
            // block, so the block at the new position plays from its start.
            _isSeeking = false;
            StopAllTtsPlayback(true);
            Position = position;
            return;
        }
        Position = position;
    }
    private void OnStateChanged(bool isPlaying) => IsPlaying = isPlaying;
    private void OnDurationChanged(TimeSpan span) => Duration = span;
    /// <summary>
    /// Advances the playlist when a file ends. In linear mode the last item stays current, and
    /// playback stops there instead of starting it over.
    /// </summary>
    private void OnEndReached()
    {
        var finished = _playlistVm.CurrentItem;
        _playlistVm.NextCommand.Execute(null);

        // Linear mode stays on the last item: playback stops there instead of restarting it.
        if (_playlistVm.CurrentItem is not null && !(_playlistVm.Mode == PlaybackMode.Linear && ReferenceEquals(_playlistVm.CurrentItem, finished)))
        {
            PlayCurrentMedia();
        }
        else
        {
            IsPlaying = false;
        }

    }
    /// <summary>
    /// A player error stops playback and shows the player's message for 8 s.
    /// </summary>
    private void OnPlayerError(string message)
    {
        IsPlaying = false;
        _playerService.Stop();
        AddNotification(message, NotificationType.Error, TimeSpan.FromSeconds(8));
    }
    private void updateTextPosition()
    {
        SetProperty(ref _positionText, _position.ToString(@"hh\:mm\:ss"), nameof(PositionText));
    }

    private void updateTextDuration()
    {
        SetProperty(ref _durationText, _duration.ToString(@"hh\:mm\:ss"), nameof(DurationText));
    }

    /// <summary>
    /// The remaining time carries a minus sign only before the end. For a duration of 1:30:00 at
    /// 0:45:10 it shows "-00:44:50", and at or after the end it shows "00:00:00".
    /// </summary>
    private void updateRemainingTimeText()
    {
        var remaining = _duration > _position ? (_duration - _position) : TimeSpan.Zero;
        string prefix = _duration > _position ? "-" : "";
        var remainingTextValue = prefix + remaining.ToString(@"hh\:mm\:ss");
        SetProperty(ref _remainingDurationText, remainingTextValue, nameof(RemainingDurationText));
    }

    private void updateVolumeText()
    {
        // Truncates to a whole percent, so 0.755 shows as 75%.
        SetProperty(ref _volumeText, $"{(int)(_volume * 100)}%", nameof(VolumeText));
    }

    private void updateVitesseText()
    {
        // Up to two decimals without trailing zeros, so 1.25 shows as "1.25x" and 1 as "1x".
        SetProperty(ref _vitesseText, $"{_vitesse:0.##}x", nameof(VitesseText));
    }

    private void TogglePlayPause()
    {
        // The state is read before the call because the player's state callback may change
        // IsPlaying while the command runs.
        bool wasPlaying = IsPlaying;

        if (!wasPlaying)
        {
            if (!string.IsNullOrEmpty(MediaUrl))
            {
                // At position zero the media is loaded with Play, otherwise the paused media is
                // resumed.
                if (_position == TimeSpan.Zero)
                {
                    _playerService.Play(MediaUrl);
                }
                else
                {
                    _playerService.Resume();
                }
                _pausedByWordClick = false;
            }
        }
        else
        {
            // On a manual pause a dubbed clip that is playing is also stopped, but the last dubbed
            // index is kept so the same block is not played again.
            _playerService.Pause();
        }

        // Pause manuelle : coupe l'audio doublé en cours.
        if (wasPlaying && _isAudioTranslationActive) StopAllTtsPlayback(false);
    }

    /// <summary>
    /// The guard makes nested calls while an item is being opened return at once. The flag is
    /// cleared after OpenMedia returns.
    /// </summary>
    private async void PlayCurrentMedia()
    {
        if (_isNavigating) return;
        _isNavigating = true;

        var current = _playlistVm.CurrentItem;
        if (current is null) { _isNavigating = false; return; }

        OpenMedia(current.FilePath, false);

        _isNavigating = false;
    }

    private void OpenFileAndAddToPlaylist()
    {
        RequestFileOpen?.Invoke();
    }
    public PlaylistViewModel PlaylistViewModel => _playlistVm;

    public void OpenAndPlay(string filePath)
    {
        OpenMedia(filePath, true);
    }

    public void PlayCurrentPlaylistItem()
    {
        var current = _playlistVm.CurrentItem;
        if (current is null) return;
        OpenMedia(current.FilePath, false);
    }

    /// <summary>
    /// Lets the view know whether resuming after closing a word popup is this view model's job.
    /// </summary>
    public bool IsPausedByWordClick => _pausedByWordClick;

    public void ResumeFromWordPause()
    {
        if (_pausedByWordClick)
        {
            _playerService.Resume();
            _pausedByWordClick = false;
        }
    }

    /// <summary>
    /// Only pauses playback that is running, and marks it so ResumeFromWordPause will resume it.
    /// </summary>
    public void OnWordOrPhraseClicked()
    {
        if (IsPlaying)
        {
            _playerService.Pause();
            _pausedByWordClick = true;
        }
    }

    public event Action? RequestFileOpen;

    public void ToggleMute()
    {
        // Any non-zero volume becomes 0 and zero becomes 1. The previous level is not kept, so
        // unmuting always returns to 100%.
        Volume = Volume > 0 ? 0 : 1;
    }

    /// <summary>
    /// Unlike PositionMilliseconds, this does not set the seek flag, so a clip that is playing is
    /// not stopped by the next callback.
    /// </summary>
    public void Seek(TimeSpan position)
    {
        bool largeJump = Math.Abs((position - _position).TotalMilliseconds) > 8000;
        _playerService.Seek(position);
        if (largeJump) ReprioritizeTtsGenerationIfNeeded();
    }

    public void AddNotification(string message, NotificationType type, TimeSpan? autoHide = null, double progress = 0)
    {
        // A notification with the same text and type is removed first, so the new one replaces it
        // at the top.
        var existing = Notifications.FirstOrDefault(n => n.Message == message && n.Type == type);
        if (existing is not null) Notifications.Remove(existing);

        var item = new NotificationItem { Message = message, Type = type, Progress = progress, AutoHideDuration = autoHide };
        Notifications.Insert(0, item);

        // Auto-hide waits on a pool thread and removes the item on the UI thread, and only if it
        // is still in the list, since the user or another call may have removed it.
        if (autoHide.HasValue)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(autoHide.Value);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (Notifications.Contains(item)) Notifications.Remove(item);
                });
            });
        }
    }

    public void RemoveNotification(NotificationItem item)
    {
        if (Notifications.Contains(item)) Notifications.Remove(item);
    }

    public void OpenMedia(string filePath, bool addToPlaylist = true)
    {
        // Only a different path resets the modes and the speech cache. Reopening the same file
        // keeps them.
        if (_currentMediaPath != filePath)
        {
            ResetTranslationModes();
            _currentMediaPath = filePath;
            InvalidateTtsCache();
        }

        // The new item is assumed to be last after AddMedia and is selected by its index.
        if (addToPlaylist)
        {
            _playlistVm.AddMedia(filePath);
            int lastIndex = _playlistVm.Items.Count - 1;
            _playlistVm.SelectMedia(lastIndex);
        }

        var current = _playlistVm.CurrentItem;
        if (current is null) return;

        // A missing file ends here with an error notification, before the player is told to play.
        if (!File.Exists(current.FilePath))
        {
            AddNotification("Introuvable : « " + current.Title + " ». Le fichier a peut-être été déplacé, supprimé, ou son support de stockage est déconnecté.", NotificationType.Error, TimeSpan.FromSeconds(8));
            return;
        }

        // Order matters: the busy flags are refreshed, the player started, the track list rebuilt
        // and the display redrawn before the embedded-track search starts in the background.
        RefreshCurrentVideoActivityFlags();
        _playerService.Play(current.FilePath);
        MediaUrl = current.FilePath;
        RefreshSubtitleTracks();
        UpdateSubtitleDisplay();
        _ = LoadInternalSubtitlesIfNeededAsync(current);
    }

    public void Dispose()
    {
        // A second call returns here, so cancellation and unsubscribing happen once.
        if (_disposed) return;
        _disposed = true;

        // Each step is wrapped on its own so that one failure does not keep the rest of the
        // cleanup from running.
        try { _backendCts.Cancel(); } catch { }
        try { _backendCts.Dispose(); } catch { }

        _playerService.PositionChanged -= OnPositionChanged;
        _playerService.StateChanged -= OnStateChanged;
        _playerService.DurationChanged -= OnDurationChanged;
        _playerService.EndReached -= OnEndReached;
        _playerService.ErrorOccurred -= OnPlayerError;
        _playlistVm.PropertyChanged -= OnPlaylistCurrentItemChanged;
        _playlistVm.ItemRemoved -= OnPlaylistItemRemoved;

        DisposeTtsResources();
        GC.SuppressFinalize(this);
    }

    ~MainWindowViewModel()
    {
        DisposeTtsResources();
    }

    public PlaylistViewModel PlaylistVm => _playlistVm;

    // ---- Langues ----
    private LanguageItem? _selectedLangueCible;
    private LanguageItem? _selectedLangueSource;
    /// <summary>
    /// These defaults are overwritten in the constructor from the selected language items.
    /// </summary>
    private string _langueCible = "fr";
    private string _langueSource = "en";
    private List<LanguageItem> _languesDisponibles = new();
    private List<LanguageItem> _languesSource = new();

    // Détecte la langue réelle de la piste ; si elle diffère de la langue source choisie, bascule
    // automatiquement et renvoie false (la suite est alors relancée par le changement de langue).
    private Task<bool> CheckSourceLanguageMismatchAsync(SubtitleTrack? track)
    {
        // Returns synchronously. True means the caller may go on, false means the source language
        // was switched and that setter has already restarted the work.
        if (track is null) return Task.FromResult(true);

        // The detector works on a sample built from the track. A null result, the same language or
        // an unsupported one all mean there is no switch to make.
        var sample = SubtitleLanguageDetector.BuildSample(track, 500);
        var detected = SubtitleLanguageDetector.Detect(sample);
        if (detected is null || detected == LangueSource) return Task.FromResult(true);
        if (!SupportedTargets.ContainsKey(detected)) return Task.FromResult(true);

        var detectedItem = LanguesSource.FirstOrDefault(l => l.Code == detected);
        if (detectedItem is null) return Task.FromResult(true);

        var detectedName = AllLanguageNames.GetValueOrDefault(detected, detected);
        // Setting the selection clears translations and speech and restarts the active mode
        // through its setter, so the caller must stop, which is why false is returned.
        SelectedLangueSource = detectedItem;
        AddNotification("Langue source ajustée automatiquement : " + detectedName + ".", NotificationType.Success, TimeSpan.FromSeconds(3));
        return Task.FromResult(false);
    }

    private async Task CheckLanguageThenTranslateAsync(SubtitleTrack? track, Action onBlockedOrFailed)
    {
        if (await CheckSourceLanguageMismatchAsync(track))
        {
            await EnsureTranslationsAsync(LangueCible, onBlockedOrFailed);
        }
    }

    /// <summary>
    /// Hides the dialog, switches to the detected language when it is offered, and completes the
    /// pending result with false, meaning the caller should not go on.
    /// </summary>
    public void SwitchToDetectedMismatchLanguage()
    {
        ShowLanguageMismatchDialog = false;
        var detectedItem = LanguesSource.FirstOrDefault(l => l.Code == _languageMismatchDetectedCode);
        if (detectedItem != null) SelectedLangueSource = detectedItem;
        _languageMismatchTcs?.TrySetResult(false);
        _languageMismatchTcs = null;
    }

    /// <summary>
    /// Completes the pending result with true, so the caller goes on with the language already
    /// chosen.
    /// </summary>
    public void DismissLanguageMismatchDialog()
    {
        ShowLanguageMismatchDialog = false;
        _languageMismatchTcs?.TrySetResult(true);
        _languageMismatchTcs = null;
    }

    public List<LanguageItem> LanguesDisponibles { get => _languesDisponibles; set => SetProperty(ref _languesDisponibles, value); }
    public List<LanguageItem> LanguesSource { get => _languesSource; set => SetProperty(ref _languesSource, value); }

    public LanguageItem? SelectedLangueCible
    {
        get => _selectedLangueCible;
        set
        {
            // The previous choice is kept so that a failed or blocked translation can put it back
            // through the callback passed below.
            var previous = _selectedLangueCible;
            if (!SetProperty(ref _selectedLangueCible, value) || value is null) return;

            LangueCible = value.Code;

            // In a text mode the track is translated again into the new language. On failure the
            // callback restores the previous target.
            if (IsTextModeActive)
            {
                _ = CheckLanguageThenTranslateAsync(_playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track, () => SelectedLangueCible = previous);
                return;
            }
            // In dubbing, every clip is for the old language, so everything is stopped and cleared
            // and a new batch is started.
            if (IsAudioTranslationEnabled)
            {
                _currentSegmentCts?.Cancel();
                _audioCts?.Cancel();
                StopAllTtsPlayback(true);
                InvalidateTtsCache();
                IsAudioTranslationBuilding = false;
                _ = CheckLanguageThenPrepareAudioAsync(_playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track);
            }
        }
    }

    public LanguageItem? SelectedLangueSource
    {
        get => _selectedLangueSource;
        set
        {
            var previous = _selectedLangueSource;
            if (!SetProperty(ref _selectedLangueSource, value) || value is null) return;

            LangueSource = value.Code;
            // Translations made from the old source language no longer apply, so they are cleared
            // together with the speech cache.
            InvalidateTranslationCache();

            // An unknown source code yields an empty target list, and the current target is then
            // kept.
            SupportedTargets.TryGetValue(value.Code, out var targets);
            LanguesDisponibles = BuildLanguageItems(targets ?? Array.Empty<string>());

            bool targetChanged = false;
            // When the current target is not offered for the new source, the first one is chosen,
            // and that setter restarts the mode itself. Switching from en to ja with target pt,
            // for example, selects fr.
            if (LanguesDisponibles.Count > 0 && LanguesDisponibles.All(l => l.Code != SelectedLangueCible?.Code))
            {
                targetChanged = true;
                SelectedLangueCible = LanguesDisponibles[0];
            }

            // When the target did not change, the active mode is restarted here instead.
            if (!targetChanged && IsTextModeActive)
            {
                _ = CheckLanguageThenTranslateAsync(_playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track, () => SelectedLangueSource = previous);
                return;
            }
            if (!targetChanged && IsAudioTranslationEnabled)
            {
                _currentSegmentCts?.Cancel();
                _audioCts?.Cancel();
                StopAllTtsPlayback(true);
                InvalidateTtsCache();
                IsAudioTranslationBuilding = false;
                _ = CheckLanguageThenPrepareAudioAsync(_playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track);
            }
        }
    }

    public string LangueCible
    {
        get => _langueCible;
        set
        {
            if (!SetProperty(ref _langueCible, value)) return;
            // There is no Portuguese voice, so choosing pt turns dubbing off with a notice.
            if (value == "pt" && IsAudioTranslationEnabled)
            {
                ForceDisableAudioTranslation();
                AddNotification("Doublage désactivé : aucune voix disponible pour le portugais.", NotificationType.Warning, TimeSpan.FromSeconds(4));
            }
            // The guards depend on the target language, since CanUseAudioDubbing checks for pt.
            RaiseModeGuardsChanged();
            UpdateSubtitleDisplay();
        }
    }

    public string LangueSource
    {
        get => _langueSource;
        set
        {
            if (SetProperty(ref _langueSource, value)) RaiseModeGuardsChanged();
        }
    }

    // ---- Affichage des sous-titres ----
    private bool _isSubtitleVisible = true;
    private string _currentPhraseTranslation = "";
    private string _currentPhraseOriginal = "";
    private string _translationDisplay = "";
    /// <summary>
    /// Index of the block drawn last, used to skip redraws. It is separate from the index used by
    /// dubbing.
    /// </summary>
    private int _lastSubtitleIndex = -1;

    public ObservableCollection<WordViewModel> Words { get; } = new();
    public ObservableCollection<SubtitleLineViewModel> SubtitleLines { get; } = new();
    public ObservableCollection<SubtitleTrackInfo> SubtitleTracks { get; } = new();
    public Flyout PhraseFlyout { get; } = new();

    public string CurrentPhraseOriginal { get => _currentPhraseOriginal; set => SetProperty(ref _currentPhraseOriginal, value); }
    public string CurrentPhraseTranslation { get => _currentPhraseTranslation; set => SetProperty(ref _currentPhraseTranslation, value); }
    public string TranslationDisplay { get => _translationDisplay; set => SetProperty(ref _translationDisplay, value); }

    private bool _isPhraseTranslationOpen;
    public bool IsPhraseTranslationOpen { get => _isPhraseTranslationOpen; set => SetProperty(ref _isPhraseTranslationOpen, value); }
    private bool _isTranscribing;
    public bool IsTranscribing { get => _isTranscribing; set { if (SetProperty(ref _isTranscribing, value)) RaiseModeGuardsChanged(); } }
    private bool _isCheckingInternalTracks;
    /// <summary>Vrai pendant la recherche en arrière-plan des sous-titres embarqués dans le fichier vidéo.</summary>
    public bool IsCheckingInternalTracks { get => _isCheckingInternalTracks; set => SetProperty(ref _isCheckingInternalTracks, value); }
    private string _transcriptionStatus = "";
    public string TranscriptionStatus { get => _transcriptionStatus; set => SetProperty(ref _transcriptionStatus, value); }

    private bool _isTranslating;
    public bool IsTranslating { get => _isTranslating; set { if (SetProperty(ref _isTranslating, value)) RaiseModeGuardsChanged(); } }
    private string _translationStatus = "";
    public string TranslationStatus { get => _translationStatus; set => SetProperty(ref _translationStatus, value); }

    public bool IsSubtitleVisible
    {
        get => _isSubtitleVisible;
        set
        {
            // Hiding is refused while a text mode is on, because those modes work through the
            // displayed words. Dubbing hides subtitles itself after the text modes are off.
            if ((IsClickTranslationEnabled || IsContinuousTranslationEnabled || IsDoubleSubtitleEnabled) && !value)
            {
                AddNotification("Ce mode a besoin de sous-titres pour fonctionner. Générez-en ou importez un fichier.", NotificationType.Warning, TimeSpan.FromSeconds(3));
                return;
            }
            if (!SetProperty(ref _isSubtitleVisible, value)) return;
            // Making subtitles visible also looks for a track, since there may be none yet.
            if (value) CheckSubtitleAvailability();
            UpdateSubtitleDisplay();
        }
    }

    /// <summary>
    /// Only filled after extraction returns. An exception leaves the path unrecorded, so a later
    /// call, for example when the backend becomes ready, tries again.
    /// </summary>
    private readonly HashSet<string> _loadedInternalSubtitles = new(); // chemins normalisés déjà traités (évite de relancer une extraction déjà faite, y compris un échec)
    private bool _showNoSubtitleDialog;
    public bool ShowNoSubtitleDialog { get => _showNoSubtitleDialog; set => SetProperty(ref _showNoSubtitleDialog, value); }

    private TaskCompletionSource<bool>? _languageMismatchTcs;
    private bool _showLanguageMismatchDialog;
    private string _languageMismatchDetectedCode = "";
    private string _languageMismatchMessage = "";
    private string _languageMismatchSwitchButtonText = "Changer la langue";
    private string _languageMismatchKeepButtonText = "Continuer";
    public bool ShowLanguageMismatchDialog { get => _showLanguageMismatchDialog; set => SetProperty(ref _showLanguageMismatchDialog, value); }
    public string LanguageMismatchMessage { get => _languageMismatchMessage; set => SetProperty(ref _languageMismatchMessage, value); }
    public string LanguageMismatchSwitchButtonText { get => _languageMismatchSwitchButtonText; set => SetProperty(ref _languageMismatchSwitchButtonText, value); }
    public string LanguageMismatchKeepButtonText { get => _languageMismatchKeepButtonText; set => SetProperty(ref _languageMismatchKeepButtonText, value); }

    /// <summary>
    /// Raises every derived flag that depends on modes, backend readiness, Pro status and
    /// languages, so the bindings are re-evaluated together.
    /// </summary>
    private void RaiseModeGuardsChanged()
    {
        OnPropertyChanged(nameof(IsTextModeActive));
        OnPropertyChanged(nameof(IsSubtitleToggleEnabled));
        OnPropertyChanged(nameof(CanUseProFeatures));
        OnPropertyChanged(nameof(CanSpeakOriginalLanguage));
        OnPropertyChanged(nameof(CanUseAudioDubbing));
    }

    /// <summary>Vrai si au moins un des 3 modes de traduction texte est actif.</summary>
    public bool IsTextModeActive => IsClickTranslationEnabled || IsContinuousTranslationEnabled || IsDoubleSubtitleEnabled;

    /// <summary>Le toggle des sous‑titres se verrouille dès qu'un mode qui dépend d'eux est actif.</summary>
    public bool IsSubtitleToggleEnabled => !IsTextModeActive && !IsAudioTranslationEnabled;
    private SubtitleTrackInfo? _selectedSubtitleTrack;
    public SubtitleTrackInfo? SelectedSubtitleTrack
    {
        get => _selectedSubtitleTrack;
        set
        {
            if (SetProperty(ref _selectedSubtitleTrack, value))
            {
                // Keep the current item track in sync.
                if (_playlistVm.CurrentItem != null)
                {
                    // The choice is stored on the playlist item, so returning to that video
                    // restores its track.
                    _playlistVm.CurrentItem.ActiveSubtitleTrack = value;
                }

                // Cached clips are indexed by block within the previous track, so they would play
                // the wrong text for the new one.
                InvalidateTtsCache();

                UpdateSubtitleDisplay();

                // Not awaited. A mismatch switches the source language, which restarts the active
                // mode.
                _ = CheckSourceLanguageMismatchAsync(value?.Track);
            }
        }
    }
    /// <summary>Met à jour l'affichage du sous-titre courant (mots cliquables, ligne par ligne).</summary>
    private void UpdateSubtitleDisplay(bool force = false)
    {
        // While dubbing, the subtitle view is replaced by audio playback of the block under the
        // playhead.
        if (IsAudioTranslationEnabled && IsAudioTranslationActive)
        {
            HandleAudioTranslationSubtitleSync();
            return;
        }
        // Hidden subtitles, no track or no block under the playhead all clear the view and reset
        // the last index, so the next block is always drawn.
        if (!_isSubtitleVisible)
        {
            Words.Clear();
            SubtitleLines.Clear();
            CurrentPhraseTranslation = "";
            CurrentPhraseOriginal = "";
            _lastSubtitleIndex = -1;
            return;
        }
        var track = _playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track;
        if (track == null)
        {
            Words.Clear();
            SubtitleLines.Clear();
            CurrentPhraseTranslation = "";
            CurrentPhraseOriginal = "";
            _lastSubtitleIndex = -1;
            return;
        }

        var current = track.GetCurrent(Position);
        if (current is null)
        {
            Words.Clear();
            SubtitleLines.Clear();
            CurrentPhraseTranslation = "";
            CurrentPhraseOriginal = "";
            _lastSubtitleIndex = -1;
            return;
        }
        int index = GetSubtitleIndex(track, current);
        // Without force, an unchanged block returns. Mode changes and finished translations pass
        // force to redraw the same block with the new text.
        if (!force && _lastSubtitleIndex == index) return;
        bool indexChanged = _lastSubtitleIndex != index;
        _lastSubtitleIndex = index;

        CurrentPhraseOriginal = current.text;
        CurrentPhraseTranslation = current.GetTranslation(LangueCible);

        // En traduction continue, c'est la traduction qui est affichée (l'original à défaut).
        bool useTranslation = IsContinuousTranslationEnabled;
        // Continuous translation shows the translated text and falls back to the original when no
        // translation exists yet.
        string sourceText = useTranslation
            ? (string.IsNullOrEmpty(CurrentPhraseTranslation) ? current.text : CurrentPhraseTranslation)
            : current.text;

        var sourceLines = sourceText.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        // The original's words are split once so that each displayed word can be linked to the
        // original word at the same position.
        var sourceWordsForLineCount = SplitIntoWords(current.text, LangueSource);
        Words.Clear();
        SubtitleLines.Clear();
        var uniqueIndex = 0;
        for (int lineIndex = 0; lineIndex < sourceLines.Length; lineIndex++)
        {
            var lineText = sourceLines[lineIndex];
            // Reference equality tells whether the original string is what is shown, the fallback
            // included, and so which language decides how the line is split.
            var lineTextLanguageCode = ReferenceEquals(sourceText, current.text) ? LangueSource : LangueCible;
            var lineWords = SplitIntoWords(lineText, lineTextLanguageCode);
            // Blank lines produce no line object.
            if (lineWords.Count == 0) continue;

            var line = new SubtitleLineViewModel();

            foreach (var word in lineWords)
            {
                // The n-th displayed word is paired with the n-th original word. If "Hello world"
                // is shown as "Bonjour le monde", the third word has no counterpart and uses
                // itself.
                var clickWord = uniqueIndex < sourceWordsForLineCount.Count ? sourceWordsForLineCount[uniqueIndex] : word;
                var wordViewModel = new WordViewModel(word, CurrentPhraseTranslation, clickWord);

                Words.Add(wordViewModel);
                line.Words.Add(wordViewModel);
                uniqueIndex++;
            }

            SubtitleLines.Add(line);
        }

        // Lecture vocale du sous-titre original à chaque nouveau bloc en traduction continue.
        if (indexChanged && IsTtsEnabled && IsContinuousTranslationEnabled && index >= 0)
        {
            // In continuous translation with reading aloud on, each new block has its original
            // text read once.
            _ = SpeakCurrentSubtitleAsync(current.text, index);
        }
    }
    // Découpe en mots : le japonais passe par l'analyseur morphologique, les autres langues par les espaces.
    private static List<string> SplitIntoWords(string text, string languageCode)
    {
        if (string.IsNullOrEmpty(text)) return new List<string>();
        // Japanese goes through the morphological tokenizer line by line. Other languages split on
        // whitespace and drop empty entries.
        return languageCode switch
        {
            "ja" => text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').SelectMany(JapaneseTokenizer.Tokenize).ToList(),
            _ => text.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries).ToList(),
        };
    }

    /// <summary>
    /// Finds a block by its start and end times with a linear scan. Two blocks with identical times
    /// both map to the first one, and a block not in the track gives -1.
    /// </summary>
    internal static int GetSubtitleIndex(SubtitleTrack track, SubtitleItem bloc)
    {
        for (int i = 0; i < track.Items.Count; i++)
        {
            var item = track.Items[i];
            if (item.startTime == bloc.startTime && item.endTime == bloc.endTime) return i;
        }
        return -1;
    }

    private void RefreshSubtitleTracks()
    {
        SubtitleTracks.Clear();
        if (_playlistVm.CurrentItem != null)
        {
            foreach (var trackInfo in _playlistVm.CurrentItem.SubtitleTracks)
            {
                SubtitleTracks.Add(trackInfo);
            }
        }
        // Setting the selection only has effects when the track actually differs, such as clearing
        // the speech cache and checking the language.
        SelectedSubtitleTrack = _playlistVm.CurrentItem?.ActiveSubtitleTrack;
    }

    private async Task LoadInternalSubtitlesIfNeededAsync(MediaItem current)
    {
        var filePath = current.FilePath;
        // Full path in lower case, so the same file reached through different spellings or
        // relative paths is searched only once.
        var normalizedPath = Path.GetFullPath(filePath).ToLowerInvariant();
        if (_loadedInternalSubtitles.Contains(normalizedPath)) return;

        IsCheckingInternalTracks = true;
        TranscriptionStatus = "Recherche de sous-titres dans le fichier vidéo…";
        try
        {
            // Runs before the path is recorded, so a thrown exception ends in the catch block with
            // the path still unrecorded.
            var internalTracks = await _subtitleService.ExtractInternalTracksAsync(filePath);
            _loadedInternalSubtitles.Add(normalizedPath);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Found tracks replace the item's whole track list, including any added earlier.
                if (internalTracks.Any())
                {
                    current.SubtitleTracks.Clear();
                    foreach (var trackInfo in internalTracks)
                    {
                        current.SubtitleTracks.Add(trackInfo);
                    }
                    RefreshSubtitleTracks();
                    // An embedded track becomes active only when the item had none.
                    if (current.ActiveSubtitleTrack == null)
                    {
                        SelectedSubtitleTrack = internalTracks.First();
                    }
                    IsCheckingInternalTracks = false;
                    TranscriptionStatus = "";
                    ShowNoSubtitleDialog = false;
                    return;
                }
                // Without any track the usual search runs, from cached transcription to the
                // no-subtitle dialog.
                if (current.SubtitleTracks.Count == 0)
                {
                    CheckSubtitleAvailability();
                }
                IsCheckingInternalTracks = false;
                TranscriptionStatus = "";
            });
        }
        catch (Exception)
        {
            // On failure the UI flags are cleared on the UI thread and the usual track search
            // runs.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsCheckingInternalTracks = false;
                TranscriptionStatus = "";
                CheckSubtitleAvailability();
            });
        }
    }

    public void LoadSubtitleFromFile(string path)
    {
        // The file is parsed before the current item is checked, so a parse exception reaches the
        // caller even with no item.
        var track = _parser.Parse(path);
        if (_playlistVm.CurrentItem == null) return;

        var trackInfo = new SubtitleTrackInfo { Name = Path.GetFileName(path), Track = track };
        _playlistVm.CurrentItem.SubtitleTracks.Add(trackInfo);
        _playlistVm.CurrentItem.ActiveSubtitleTrack = trackInfo;
        RefreshSubtitleTracks();
        SelectedSubtitleTrack = trackInfo;
        ShowNoSubtitleDialog = false;
        UpdateSubtitleDisplay();
    }

    // ---- File de transcription ----
    private MediaItem? _transcriptionCurrentItem;
    /// <summary>
    /// Identifies the running transcription so that it can be cancelled from the queue panel or
    /// when its item is removed.
    /// </summary>
    private string? _transcriptionCurrentJobId;
    private NotificationItem? _transcriptionNotification;
    private string? _transcriptionCurrentDureeText;
    private bool _isTranscriptionQueuePanelOpen;
    /// <summary>
    /// Refreshes the remaining-time estimate every 5 s. A new job replaces it.
    /// </summary>
    private DispatcherTimer? _transcriptionProgressTimer;
    private DateTime _transcriptionJobStartUtc;
    /// <summary>
    /// The queue holds the work order and TranscriptionQueueItems mirrors it for the panel; both
    /// are changed together.
    /// </summary>
    private readonly Queue<MediaItem> _transcriptionQueue = new();
    /// <summary>
    /// Estimate bounds for the running job, read by the remaining-time text.
    /// </summary>
    private double _transcriptionMinMinutes = 1;
    private double _transcriptionMaxMinutes = 2;

    public ObservableCollection<MediaItem> TranscriptionQueueItems { get; } = new();
    public ICommand CancelCurrentTranscriptionCommand { get; }
    public bool HasQueuedItems => TranscriptionQueueItems.Count > 0;
    public string QueueCountText => TranscriptionQueueItems.Count.ToString();
    public MediaItem? TranscriptionCurrentItem => _transcriptionCurrentItem;
    public bool HasTranscriptionCurrentItem => _transcriptionCurrentItem != null;
    public bool IsTranscriptionQueuePanelOpen { get => _isTranscriptionQueuePanelOpen; set => SetProperty(ref _isTranscriptionQueuePanelOpen, value); }
    public ICommand OpenTranscriptionQueuePanelCommand { get; }
    public ICommand CloseTranscriptionQueuePanelCommand { get; }
    public ICommand RemoveFromTranscriptionQueueCommand { get; }

    public async Task LoadSubtitleForCurrentVideo()
    {
        var current = _playlistVm.CurrentItem;
        if (current is null) return;

        // The running item and queued items are rejected, so a video is never transcribed twice at
        // once.
        if (_transcriptionCurrentItem == current)
        {
            AddNotification("La génération des sous-titres est déjà en cours pour cette vidéo.", NotificationType.Warning, TimeSpan.FromSeconds(3));
            return;
        }
        if (_transcriptionQueue.Contains(current))
        {
            AddNotification("Cette vidéo est déjà dans la file d'attente.", NotificationType.Warning, TimeSpan.FromSeconds(3));
            return;
        }

        // With nothing running the job starts at once, otherwise it waits in the queue until the
        // running job's finally block picks it.
        if (_transcriptionCurrentItem == null)
        {
            _ = RunTranscriptionJobAsync(current);
        }
        else
        {
            _transcriptionQueue.Enqueue(current);
            TranscriptionQueueItems.Add(current);
            OnPropertyChanged(nameof(HasQueuedItems));
            OnPropertyChanged(nameof(QueueCountText));
            UpdateTranscriptionNotification();
        }
    }

    private void RemoveFromTranscriptionQueue(MediaItem item)
    {
        if (!_transcriptionQueue.Contains(item)) return;

        // Queue<T> cannot remove an inner element, so it is rebuilt without the item while keeping
        // the order of the others.
        var remaining = _transcriptionQueue.Where(i => i != item).ToList();
        _transcriptionQueue.Clear();
        foreach (var queued in remaining)
        {
            _transcriptionQueue.Enqueue(queued);
        }
        TranscriptionQueueItems.Remove(item);
        OnPropertyChanged(nameof(HasQueuedItems));
        OnPropertyChanged(nameof(QueueCountText));
        UpdateTranscriptionNotification();
    }

    private void OnPlaylistItemRemoved(MediaItem item)
    {
        // A running transcription is cancelled, whose finally block then moves on to the next
        // item; otherwise the item is only taken out of the queue.
        if (_transcriptionCurrentItem == item && _transcriptionCurrentJobId != null)
        {
            _subtitleService.CancelTranscriptionAsync(_transcriptionCurrentJobId);
        }
        else
        {
            RemoveFromTranscriptionQueue(item);
        }

        // The running translation for the item is cancelled. A queued one is removed and its
        // completion set, so anything awaiting it resumes.
        if (_translationCurrentJob != null && _translationCurrentJob.TargetItem == item)
        {
            _translateService.CancelTranslateBatchAsync(_translationCurrentJob.JobId);
            return;
        }
        int queuedIndex = _translationQueue.FindIndex(j => j.TargetItem == item);
        if (queuedIndex >= 0)
        {
            _translationQueue[queuedIndex].Completion.TrySetResult();
            _translationQueue.RemoveAt(queuedIndex);
        }
    }

    /// <summary>
    /// async void because it is called from a command. Nothing happens when no job runs.
    /// </summary>
    private async void CancelCurrentTranscription()
    {
        if (_transcriptionCurrentJobId == null) return;
        await _subtitleService.CancelTranscriptionAsync(_transcriptionCurrentJobId);
    }

    private async Task RunTranscriptionJobAsync(MediaItem targetItem)
    {
        _transcriptionCurrentItem = targetItem;
        _transcriptionCurrentJobId = Guid.NewGuid().ToString();
        OnPropertyChanged(nameof(TranscriptionCurrentItem));
        OnPropertyChanged(nameof(HasTranscriptionCurrentItem));
        // The busy flag is only raised when the job is for the video now playing.
        IsTranscribing = _playlistVm.CurrentItem == targetItem;

        var filePath = targetItem.FilePath;
        // The player's duration is only known for the current video, so other items fall back to
        // the file-size estimate.
        var knownDuration = _playlistVm.CurrentItem == targetItem ? Duration : TimeSpan.Zero;
        double minMinutes, maxMinutes;
        if (knownDuration > TimeSpan.Zero)
        {
            // A 42.3 min video gives min ceil(21.15) = 22 and max ceil(42.3) = 43, at least 1 min
            // each, so the text reads "~22 min à 43 min".
            double videoMinutes = knownDuration.TotalMinutes;
            minMinutes = Math.Max(1, Math.Ceiling(videoMinutes * 0.5));
            maxMinutes = Math.Max(minMinutes, Math.Ceiling(videoMinutes * 1.0));
        }
        else
        {
            // Sans durée connue, estimation d'après la taille du fichier (en Mo). A file gone since
            // it was queued counts as small; the job then fails in the try below, and the queue goes on.
            long sizeMb = File.Exists(filePath) ? new FileInfo(filePath).Length / (1024 * 1024) : 0;
            (minMinutes, maxMinutes) = sizeMb switch
            {
                < 100 => (1d, 2d),
                < 500 => (2d, 5d),
                < 1000 => (5d, 10d),
                _ => (10d, 15d)
            };
        }

        // From file size, a 750 MB file gives 5 to 10 min. Equal bounds give a single value such
        // as "~1 min".
        var minText = FormatDurationEstimate((int)minMinutes);
        var maxText = FormatDurationEstimate((int)maxMinutes);
        var dureeText = minText == maxText ? "~" + minText : "~" + minText + " à " + maxText;
        _transcriptionMinMinutes = minMinutes;
        _transcriptionMaxMinutes = maxMinutes;
        // The duration text is passed directly because the field holding it is only set just after
        // this call.
        UpdateTranscriptionNotification(dureeText);
        _transcriptionCurrentDureeText = dureeText;
        if (_transcriptionNotification != null)
        {
            _transcriptionNotification.Progress = 0;
            _transcriptionNotification.ProgressPercentText = "";
        }
        // Any timer left from a previous job is dropped before the new one starts at elapsed time
        // 0.
        StartTranscriptionRemainingTimeUpdates();

        try
        {
            // The job id is passed so that CancelTranscriptionAsync can stop this very job, which
            // ends in the OperationCanceledException branch.
            var track = await _subtitleService.LoadOrExtractAsync(filePath, _transcriptionCurrentJobId);
            var info = new SubtitleTrackInfo { Name = "Générés automatiquement", Track = track };
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                targetItem.SubtitleTracks.Add(info);
                // The generated track becomes active only when the item had none.
                if (targetItem.ActiveSubtitleTrack == null)
                {
                    targetItem.ActiveSubtitleTrack = info;
                }
                StopTranscriptionRemainingTimeUpdates(true);
                // For the current video the new track is selected. For another item a success
                // notification is shown instead.
                if (_playlistVm.CurrentItem == targetItem)
                {
                    RefreshSubtitleTracks();
                    SelectedSubtitleTrack = info;
                    return;
                }
                AddNotification("Sous-titres générés pour « " + targetItem.Title + " ».", NotificationType.Success, TimeSpan.FromSeconds(4));
            });
        }
        catch (OperationCanceledException)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                StopTranscriptionRemainingTimeUpdates(false);
                AddNotification("Génération des sous-titres annulée pour « " + targetItem.Title + " ».", NotificationType.Warning, TimeSpan.FromSeconds(3));
            });
        }
        catch (Exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                StopTranscriptionRemainingTimeUpdates(false);
                AddNotification("Impossible de générer les sous-titres pour « " + targetItem.Title + " ». Réessayez.", NotificationType.Error, TimeSpan.FromSeconds(4));
            });
        }
        finally
        {
            // Cleanup runs on the UI thread after success, cancellation or failure. The next
            // queued item starts from here, and the shared notification is removed only once the
            // queue is empty.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _transcriptionCurrentItem = null;
                _transcriptionCurrentJobId = null;
                _transcriptionCurrentDureeText = null;
                OnPropertyChanged(nameof(TranscriptionCurrentItem));
                OnPropertyChanged(nameof(HasTranscriptionCurrentItem));
                if (_playlistVm.CurrentItem == targetItem)
                {
                    IsTranscribing = false;
                    TranscriptionStatus = "";
                }
                if (_transcriptionQueue.Count > 0)
                {
                    var next = _transcriptionQueue.Dequeue();
                    TranscriptionQueueItems.Remove(next);
                    OnPropertyChanged(nameof(HasQueuedItems));
                    OnPropertyChanged(nameof(QueueCountText));
                    _ = RunTranscriptionJobAsync(next);
                    return;
                }
                if (_transcriptionNotification != null)
                {
                    Notifications.Remove(_transcriptionNotification);
                    _transcriptionNotification = null;
                }
            });
        }
    }

    private void StartTranscriptionRemainingTimeUpdates()
    {
        // Stops any previous timer without touching the notification text.
        StopTranscriptionRemainingTimeUpdates(false, true);
        _transcriptionJobStartUtc = DateTime.UtcNow;
        UpdateTranscriptionRemainingTimeText(0);
        _transcriptionProgressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _transcriptionProgressTimer.Tick += (_, _) =>
        {
            if (_transcriptionNotification == null) return;
            double elapsedSeconds = (DateTime.UtcNow - _transcriptionJobStartUtc).TotalSeconds;
            UpdateTranscriptionRemainingTimeText(elapsedSeconds);
        };
        _transcriptionProgressTimer.Start();
    }

    private void UpdateTranscriptionRemainingTimeText(double elapsedSeconds)
    {
        if (_transcriptionNotification == null) return;
        double elapsedMinutes = elapsedSeconds / 60;
        // For bounds of 22 and 43 min, after 10 min it shows "~12 à 33 min restantes". Once the
        // upper bound drops below 0.5 min it shows an almost-done message instead.
        double remainingMin = Math.Max(0, _transcriptionMinMinutes - elapsedMinutes);
        double remainingMax = Math.Max(0, _transcriptionMaxMinutes - elapsedMinutes);
        _transcriptionNotification.Subtitle = remainingMax < 0.5
            ? "Presque terminé…"
            : Math.Round(remainingMin) == Math.Round(remainingMax)
                ? $"~{Math.Round(remainingMax)} min restantes"
                : $"~{Math.Round(remainingMin)} à {Math.Round(remainingMax)} min restantes";
    }

    private void StopTranscriptionRemainingTimeUpdates(bool reachedEnd, bool removeTimerOnly = false)
    {
        _transcriptionProgressTimer?.Stop();
        _transcriptionProgressTimer = null;
        // Only stops the timer when asked. Otherwise a finished job also marks the notification as
        // done, while cancellation and failure leave the text as it was.
        if (removeTimerOnly) return;
        if (reachedEnd && _transcriptionNotification != null)
        {
            _transcriptionNotification.Subtitle = "Terminé";
        }
    }

    /// <summary>
    /// Creates the shared notification on first use and updates its title to the running item. It
    /// does nothing when no job runs.
    /// </summary>
    private void UpdateTranscriptionNotification(string? dureeEstimee = null)
    {
        if (_transcriptionCurrentItem == null) return;
        dureeEstimee ??= _transcriptionCurrentDureeText;
        if (_transcriptionNotification == null)
        {
            _transcriptionNotification = new NotificationItem { Type = NotificationType.Info, IsTranscriptionQueue = true };
            Notifications.Insert(0, _transcriptionNotification);
        }
        _transcriptionNotification.Title = _transcriptionCurrentItem.Title;
    }

    /// <summary>
    /// Under an hour it shows minutes; otherwise hours with the remaining minutes, so 60 gives "1h"
    /// and 95 gives "1h35".
    /// </summary>
    private static string FormatDurationEstimate(int minutes)
    {
        if (minutes < 60) return $"{minutes} min";
        int hours = minutes / 60;
        int rest = minutes % 60;
        if (rest == 0) return $"{hours}h";
        return $"{hours}h{rest}";
    }

    /// <summary>
    /// async void without an await, so it runs fully synchronously. An active track ends the
    /// search; otherwise the first existing track, then a cached transcription file, are tried in
    /// that order.
    /// </summary>
    private async void CheckSubtitleAvailability()
    {
        var current = _playlistVm.CurrentItem;
        if (current is null) return;
        if (current.ActiveSubtitleTrack != null) return;

        if (current.SubtitleTracks.Count > 0)
        {
            SelectedSubtitleTrack = current.SubtitleTracks[0];
            current.ActiveSubtitleTrack = current.SubtitleTracks[0];
            UpdateSubtitleDisplay();
            return;
        }

        if (current.FilePath != null)
        {
            // A transcription generated earlier is reloaded from its cache file instead of being
            // generated again.
            var cachePath = _subtitleService.GetCacheFilePath(current.FilePath);
            if (cachePath != null && File.Exists(cachePath))
            {
                IsCheckingInternalTracks = true;
                TranscriptionStatus = "Chargement des sous-titres déjà générés…";
                try
                {
                    var track = _parser.Parse(cachePath);
                    var info = new SubtitleTrackInfo { Name = "Générés automatiquement", Track = track };
                    current.SubtitleTracks.Add(info);
                    current.ActiveSubtitleTrack = info;
                    RefreshSubtitleTracks();
                    SelectedSubtitleTrack = info;
                    UpdateSubtitleDisplay();
                    ShowNoSubtitleDialog = false;
                    return;
                }
                catch (Exception)
                {
                    // An unreadable cache file counts as none: the dialog below may still be shown.
                }
                finally
                {
                    IsCheckingInternalTracks = false;
                    TranscriptionStatus = "";
                }
            }
        }

        // The dialog is only raised when a mode needs subtitles. With every mode off, a video
        // without subtitles shows nothing.
        if (_isClickTranslationEnabled || _isContinuousTranslationEnabled || _isDoubleSubtitleEnabled || _isAudioTranslationEnabled)
        {
            ShowNoSubtitleDialog = true;
        }
    }

    // ---- File de traduction ----
    private TranslationJob? _translationCurrentJob;
    private NotificationItem? _translationNotification;
    private SmoothProgressTracker? _translationProgressTracker;
    /// <summary>
    /// Pending translation jobs in order. At most one job per item is queued.
    /// </summary>
    private readonly List<TranslationJob> _translationQueue = new();

    /// <summary>
    /// Clears every stored translation of the active track, and the speech cache built on them.
    /// </summary>
    private void InvalidateTranslationCache()
    {
        var track = _playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track;
        if (track == null) return;
        foreach (var item in track.Items)
        {
            item.Traductions.Clear();
        }
        InvalidateTtsCache();
    }

    private Task EnsureTranslationsAsync(string langueCible, Action? onBlockedOrFailed = null)
    {
        var currentItem = _playlistVm.CurrentItem;
        var track = currentItem?.ActiveSubtitleTrack?.Track;
        // No track or an empty track counts as blocked, and the caller's callback turns its mode
        // off.
        if (track == null || track.Items.Count == 0)
        {
            onBlockedOrFailed?.Invoke();
            return Task.CompletedTask;
        }

        // Nothing to do when every block already has a translation for this language.
        if (track.Items.All(i => i.Traductions.ContainsKey(langueCible))) return Task.CompletedTask;

        // A request for the job already running, same item and language, shares its completion
        // instead of starting again.
        if (_translationCurrentJob != null && _translationCurrentJob.TargetItem == currentItem && _translationCurrentJob.LangueCible == langueCible)
        {
            return _translationCurrentJob.Completion.Task;
        }

        var job = new TranslationJob
        {
            TargetItem = currentItem!,
            Track = track,
            LangueCible = langueCible,
            LangueSourceAtRequest = LangueSource,
            OnBlockedOrFailed = onBlockedOrFailed
        };

        // A queued job for the same item is replaced. Its completion is set first so that its
        // waiters are not left hanging.
        int queuedIndex = _translationQueue.FindIndex(j => j.TargetItem == currentItem);
        if (queuedIndex >= 0)
        {
            _translationQueue[queuedIndex].Completion.TrySetResult();
            _translationQueue[queuedIndex] = job;
            UpdateTranslationNotification();
            return job.Completion.Task;
        }

        if (_translationCurrentJob == null)
        {
            _ = RunTranslationJobAsync(job);
        }
        else if (_translationCurrentJob.TargetItem == currentItem)
        {
            // The running job is for this item but another language, so it is cancelled and the
            // new job goes to the front of the queue.
            _translateService.CancelTranslateBatchAsync(_translationCurrentJob.JobId);
            _translationQueue.Insert(0, job);
            UpdateTranslationNotification();
        }
        else
        {
            _translationQueue.Add(job);
            UpdateTranslationNotification();
        }
        return job.Completion.Task;
    }

    private async Task RunTranslationJobAsync(TranslationJob job)
    {
        _translationCurrentJob = job;
        // Busy text is only shown when the job is for the video now playing.
        bool isCurrentVideo = _playlistVm.CurrentItem == job.TargetItem;
        // The name comes from the current target list, and falls back to the code when that
        // language is no longer listed.
        var langueName = LanguesDisponibles.FirstOrDefault(l => l.Code == job.LangueCible)?.Name ?? job.LangueCible;
        if (isCurrentVideo)
        {
            IsTranslating = true;
            TranslationStatus = "Traduction vers " + langueName + "…";
        }
        UpdateTranslationNotification();
        if (_translationNotification != null)
        {
            _translationNotification.Progress = 0;
            _translationNotification.ProgressPercentText = "";
        }
        _translationProgressTracker?.Stop();
        _translationProgressTracker = new SmoothProgressTracker((percent, _, _) =>
        {
            if (_translationNotification == null || _translationCurrentJob != job) return;
            _translationNotification.Progress = Math.Max(1, percent);
            _translationNotification.ProgressPercentText = $"{Math.Round(percent)}%";
        });

        try
        {
            // Progress arrives from the service and is posted to the UI thread, where the tracker
            // updates the notification.
            await _translateService.TranslateTrackAsync(job.Track, job.LangueSourceAtRequest, job.LangueCible, job.TargetItem.FilePath, job.JobId,
                (done, total) => Dispatcher.UIThread.Post(() => _translationProgressTracker?.ReportReal(done, total)));
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The display is refreshed only if the video and the target language are still
                // those of the job.
                if (_playlistVm.CurrentItem == job.TargetItem && LangueCible == job.LangueCible)
                {
                    UpdateSubtitleDisplay(true);
                }
            });
        }
        catch (Exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                AddNotification("Erreur lors de la traduction de « " + job.TargetItem.Title + " ».", NotificationType.Error, TimeSpan.FromSeconds(4));
                if (_playlistVm.CurrentItem == job.TargetItem)
                {
                    // The failure callback, which turns a mode off or restores a language, only
                    // runs when the job is for the video now playing.
                    job.OnBlockedOrFailed?.Invoke();
                }
            });
        }
        finally
        {
            // On the UI thread the running slot is cleared, the next queued job is started, or the
            // notification removed when none is left.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _translationCurrentJob = null;
                if (_playlistVm.CurrentItem == job.TargetItem)
                {
                    IsTranslating = false;
                    TranslationStatus = "";
                }
                if (_translationQueue.Count > 0)
                {
                    var next = _translationQueue[0];
                    _translationQueue.RemoveAt(0);
                    _ = RunTranslationJobAsync(next);
                    return;
                }
                if (_translationNotification != null)
                {
                    _translationProgressTracker?.Stop();
                    Notifications.Remove(_translationNotification);
                    _translationNotification = null;
                }
            });
            // Completion is set after the cleanup, so anything awaiting the job sees the slot
            // already freed.
            job.Completion.TrySetResult();
        }
    }

    private void UpdateTranslationNotification()
    {
        if (_translationCurrentJob == null) return;
        if (_translationNotification == null)
        {
            _translationNotification = new NotificationItem { Type = NotificationType.Info, IsTranslationQueue = true, Progress = 0, ProgressPercentText = "" };
            Notifications.Insert(0, _translationNotification);
        }
        _translationNotification.Title = _translationCurrentJob.TargetItem.Title;
        // Shows the language pair the job was requested with, in upper case, such as EN and FR.
        _translationNotification.LangueSourceCode = _translationCurrentJob.LangueSourceAtRequest.ToUpperInvariant();
        _translationNotification.LangueCibleCode = _translationCurrentJob.LangueCible.ToUpperInvariant();
    }

    /// <summary>
    /// Uses the languages selected at the time of the call.
    /// </summary>
    public async Task<string> TranslateWordAsync(string word)
    {
        return await _translateService.TranslateWordAsync(word, LangueSource, LangueCible);
    }

    /// <summary>
    /// Pauses playback, as for a word click, before showing the translated phrase.
    /// </summary>
    public void ShowPhraseTranslation()
    {
        OnWordOrPhraseClicked();
        TranslationDisplay = CurrentPhraseTranslation;
        IsPhraseTranslationOpen = true;
    }

    public void ShowSubtitleLockMessage(string message)
    {
        AddNotification(message, NotificationType.Warning, TimeSpan.FromSeconds(3));
    }

    // ---- Modes de traduction texte ----
    private bool _isClickTranslationEnabled;
    private bool _isContinuousTranslationEnabled;
    private bool _isDoubleSubtitleEnabled;

    public bool IsClickTranslationEnabled
    {
        get => _isClickTranslationEnabled;
        set
        {
            // Turning a text mode off is refused while a translation runs for the current video.
            // The ForceDisable methods bypass this check.
            if (!value && IsTranslating)
            {
                AddNotification("Traduction en cours, un instant…", NotificationType.Warning, TimeSpan.FromSeconds(3));
                return;
            }
            ApplyClickTranslationEnabled(value);
        }
    }

    private void ForceDisableClickTranslation() => ApplyClickTranslationEnabled(false);

    /// <summary>
    /// Each of the three text-mode apply methods follows the same steps: ignore an unchanged value,
    /// raise the guards, and when turning on, turn dubbing and the other modes off, make sure a
    /// track exists, translate, and redraw.
    /// </summary>
    private void ApplyClickTranslationEnabled(bool value)
    {
        if (!SetProperty(ref _isClickTranslationEnabled, value, nameof(IsClickTranslationEnabled))) return;
        OnPropertyChanged(nameof(IsTranslationActive));
        RaiseModeGuardsChanged();
        if (value)
        {
            ForceDisableAudioTranslation();
            DisableConflictingModes(true, false, false);
            CheckSubtitleAvailability();
            _ = CheckLanguageThenTranslateAsync(_playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track, ForceDisableClickTranslation);
            AddNotification("Traduction au clic activée — cliquez sur un mot pour le traduire.", NotificationType.Success, TimeSpan.FromSeconds(3));
        }
        UpdateSubtitleDisplay(true);
    }

    public bool IsContinuousTranslationEnabled
    {
        get => _isContinuousTranslationEnabled;
        set
        {
            if (!value && IsTranslating)
            {
                AddNotification("Traduction en cours, un instant…", NotificationType.Warning, TimeSpan.FromSeconds(3));
                return;
            }
            ApplyContinuousTranslationEnabled(value);
        }
    }

    private void ForceDisableContinuousTranslation() => ApplyContinuousTranslationEnabled(false);

    private void ApplyContinuousTranslationEnabled(bool value)
    {
        if (!SetProperty(ref _isContinuousTranslationEnabled, value, nameof(IsContinuousTranslationEnabled))) return;
        OnPropertyChanged(nameof(IsTranslationActive));
        RaiseModeGuardsChanged();
        if (value)
        {
            ForceDisableAudioTranslation();
            DisableConflictingModes(false, true, false);
            CheckSubtitleAvailability();
            _ = CheckLanguageThenTranslateAsync(_playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track, ForceDisableContinuousTranslation);
            AddNotification("Traduction continue activée — les sous-titres sont traduits automatiquement.", NotificationType.Success, TimeSpan.FromSeconds(3));
        }
        UpdateSubtitleDisplay(true);
    }

    public bool IsDoubleSubtitleEnabled
    {
        get => _isDoubleSubtitleEnabled;
        set
        {
            if (!value && IsTranslating)
            {
                AddNotification("Traduction en cours, un instant…", NotificationType.Warning, TimeSpan.FromSeconds(3));
                return;
            }
            ApplyDoubleSubtitleEnabled(value);
        }
    }

    private void ForceDisableDoubleSubtitle() => ApplyDoubleSubtitleEnabled(false);

    private void ApplyDoubleSubtitleEnabled(bool value)
    {
        if (!SetProperty(ref _isDoubleSubtitleEnabled, value, nameof(IsDoubleSubtitleEnabled))) return;
        OnPropertyChanged(nameof(IsTranslationActive));
        RaiseModeGuardsChanged();
        if (value)
        {
            ForceDisableAudioTranslation();
            DisableConflictingModes(false, false, true);
            CheckSubtitleAvailability();
            _ = CheckLanguageThenTranslateAsync(_playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track, ForceDisableDoubleSubtitle);
            AddNotification("Double sous-titrage activé — original et traduction affichés ensemble.", NotificationType.Success, TimeSpan.FromSeconds(3));
        }
        UpdateSubtitleDisplay(true);
    }

    /// <summary>
    /// Writes the backing fields directly, so the apply methods and their side effects do not run
    /// again for the modes turned off here.
    /// </summary>
    private void DisableConflictingModes(bool keepClick, bool keepContinuous, bool keepDouble)
    {
        if (!keepClick && _isClickTranslationEnabled)
        {
            _isClickTranslationEnabled = false;
            OnPropertyChanged(nameof(IsClickTranslationEnabled));
            RaiseModeGuardsChanged();
        }
        if (!keepContinuous && _isContinuousTranslationEnabled)
        {
            _isContinuousTranslationEnabled = false;
            OnPropertyChanged(nameof(IsContinuousTranslationEnabled));
            RaiseModeGuardsChanged();
        }
        else if (!keepDouble && _isDoubleSubtitleEnabled)
        {
            _isDoubleSubtitleEnabled = false;
            OnPropertyChanged(nameof(IsDoubleSubtitleEnabled));
            RaiseModeGuardsChanged();
        }
    }

    // Indices à partir de start, puis alternativement après et avant.
    private static IEnumerable<int> EnumerateIndicesOutward(int start, int count)
    {
        // For start 3 and count 6 the order is 3, 4, 2, 5, 1, 0.
        if (count <= 0) yield break;
        // A start out of range is clamped, so a stale index from a longer track still begins
        // inside this one.
        start = Math.Clamp(start, 0, count - 1);
        yield return start;
        for (int offset = 1; offset < count; offset++)
        {
            int forward = start + offset;
            int back = start - offset;
            if (forward < count) yield return forward;
            if (back >= 0) yield return back;
        }
    }

    private int GetIndexNearCurrentPosition(SubtitleTrack track)
    {
        var current = track.GetCurrent(Position);
        // With no block under the playhead, such as in a gap, generation starts from the first
        // block.
        if (current is null) return 0;
        int index = GetSubtitleIndex(track, current);
        return index < 0 ? 0 : index;
    }

    /// <summary>
    /// After a large jump, restarts whichever generation is running so that it starts again from
    /// the new position. Dubbing takes precedence over reading the original aloud.
    /// </summary>
    internal void ReprioritizeTtsGenerationIfNeeded()
    {
        if (IsAudioTranslationEnabled)
        {
            _ = PreGenerateTranslatedTtsCacheAsync();
            return;
        }
        if (IsTtsEnabled && IsContinuousTranslationEnabled)
        {
            _ = PreGenerateTtsCacheAsync();
        }
    }

    // ---- Synthèse vocale ----
    private LibVLC? _ttsLibVlc;
    /// <summary>
    /// A single speech player is created per clip by PlayWavBytes and replaced by the next one.
    /// </summary>
    private MediaPlayer? _ttsMediaPlayer;
    private bool _isTtsCacheBuilding;
    private CancellationTokenSource? _ttsCacheCts;
    private bool _isTtsEnabled;
    private bool _isTtsPlaying;
    /// <summary>
    /// Held for the whole length of a clip, which makes clips play one after another.
    /// </summary>
    private readonly object _ttsPlayerLock = new();
    /// <summary>
    /// Clips indexed by block, shared by dubbing and by reading the original aloud. Every switch
    /// between the two clears it so that the wrong language is never played.
    /// </summary>
    private readonly Dictionary<int, byte[]> _ttsContinuousCache = new();
    /// <summary>
    /// Language of the original-text clips now cached. An empty value forces a clear at the next
    /// pre-generation.
    /// </summary>
    private string _ttsCacheLangSource = "";
    private string _ttsStatus = "";

    public bool IsTtsEnabled
    {
        get => _isTtsEnabled;
        set
        {
            // Turning it on builds the cache from the playhead. Turning it off clears it.
            if (!SetProperty(ref _isTtsEnabled, value)) return;
            if (value)
            {
                _ = PreGenerateTtsCacheAsync();
                return;
            }
            InvalidateTtsCache();
        }
    }

    public string TtsStatus { get => _ttsStatus; set => SetProperty(ref _ttsStatus, value); }
    public bool IsTtsPlaying { get => _isTtsPlaying; set => SetProperty(ref _isTtsPlaying, value); }

    public async Task SpeakAsync(string text, string? langOverride = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        // Speaks in the source language unless another is given. The clip is neither trimmed nor
        // cached.
        var lang = langOverride ?? LangueSource;
        if (!TtsVoices.TryGetValue(lang, out var voice))
            voice = TtsVoices.Values.FirstOrDefault() ?? "en_US-bryce-medium";

        try
        {
            IsTtsPlaying = true;
            TtsStatus = "🔊";
            var audioBytes = await _translateService.GetTtsAudioAsync(text, voice);
            if (audioBytes.Length == 0) return;

            // The token is local and never cancelled, so this clip plays to its end unless the
            // player is stopped elsewhere.
            using var cts = new CancellationTokenSource();
            await Task.Run(() => PlayWavBytes(audioBytes, null, cts.Token));
        }
        catch (Exception) { }
        finally
        {
            IsTtsPlaying = false;
            TtsStatus = "";
        }
    }

    private async Task SpeakCurrentSubtitleAsync(string text, int subtitleIndex)
    {
        if (string.IsNullOrWhiteSpace(text) || !IsTtsEnabled) return;

        if (!TtsVoices.TryGetValue(LangueSource, out var voice))
            voice = TtsVoices.Values.FirstOrDefault() ?? "en_US-bryce-medium";

        try
        {
            byte[] audioBytes;
            // Uses the cache filled by PreGenerateTtsCacheAsync, or asks the server when the block
            // is not there yet.
            if (_ttsContinuousCache.TryGetValue(subtitleIndex, out var cached))
            {
                audioBytes = cached;
            }
            else
            {
                audioBytes = await _translateService.GetTtsAudioAsync(text, voice);
                // Dubbing turned on meanwhile cleared the cache: this original-language clip stays out of it.
                if (audioBytes.Length > 0 && !IsAudioTranslationEnabled) _ttsContinuousCache[subtitleIndex] = audioBytes;
            }

            if (audioBytes != null && audioBytes.Length > 0)
            {
                using var cts = new CancellationTokenSource();
                await Task.Run(() => PlayWavBytes(audioBytes, null, cts.Token));
            }
        }
        catch (Exception) { }
    }

    public async Task PreGenerateTtsCacheAsync()
    {
        var track = _playlistVm.CurrentItem?.ActiveSubtitleTrack?.Track;
        if (track is null || track.Items.Count == 0) return;

        var lang = LangueSource;
        if (!TtsVoices.TryGetValue(lang, out var voice))
            voice = TtsVoices.Values.FirstOrDefault() ?? "en_US-bryce-medium";

        // The cache is cleared when it was built for another source language.
        if (_ttsCacheLangSource != lang)
        {
            _ttsContinuousCache.Clear();
            _ttsCacheLangSource = lang;
        }

        // A new pre-generation cancels the previous one, and only the newest clears the building
        // flag in finally.
        _ttsCacheCts?.Cancel();
        var myCts = new CancellationTokenSource();
        _ttsCacheCts = myCts;
        var ct = myCts.Token;
        _isTtsCacheBuilding = true;

        var startIndex = GetIndexNearCurrentPosition(track);
        try
        {
            foreach (var i in EnumerateIndicesOutward(startIndex, track.Items.Count))
            {
                if (ct.IsCancellationRequested || !IsTtsEnabled) break;
                if (_ttsContinuousCache.ContainsKey(i)) continue;

                var text = track.Items[i].text;
                if (string.IsNullOrWhiteSpace(text)) continue;

                try
                {
                    var bytes = await _translateService.GetTtsAudioAsync(text, voice);
                    // A clip is dropped when its batch was cancelled during generation.
                    if (bytes.Length > 0 && !ct.IsCancellationRequested) _ttsContinuousCache[i] = bytes;
                }
                catch (Exception) { }

                // An 80 ms pause between requests. Cancellation makes it throw, which ends the
                // loop.
                await Task.Delay(80, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (_ttsCacheCts == myCts) _isTtsCacheBuilding = false;
        }
    }

    public void InvalidateTtsCache()
    {
        // Cancels the running pre-generation before clearing, so that it stops adding clips.
        _ttsCacheCts?.Cancel();
        _ttsContinuousCache.Clear();
        _ttsCacheLangSource = "";
        _isTtsCacheBuilding = false;
        try { _ttsMediaPlayer?.Stop(); } catch { }
    }

    internal void StopAllTtsPlayback(bool resetIndex)
    {
        // Cancelling the segment releases a clip that is waiting inside PlayWavBytes through its
        // registered callback, even when the lock is held.
        try { _currentSegmentCts?.Cancel(); } catch { }

        // TryEnter does not wait: if a clip holds the lock, it is stopped by the cancellation
        // above instead.
        if (Monitor.TryEnter(_ttsPlayerLock))
        {
            try { _ttsMediaPlayer?.Stop(); }
            catch { }
            finally { Monitor.Exit(_ttsPlayerLock); }
        }

        // Writes the field directly, so no change notification is raised here.
        _isTtsPlaying = false;
        // Resetting the index makes the block under the playhead play again in dubbing.
        if (resetIndex) _lastPlayedSubtitleIndex = -1;
    }

    // Joue un WAV en mémoire et bloque jusqu'à la fin de la lecture (ou l'annulation).
    private void PlayWavBytes(byte[] audioBytes, TimeSpan? targetDuration, CancellationToken ct)
    {
        try
        {
            // Checked both before and inside the lock, because a clip may have been cancelled
            // while it waited for the lock.
            if (ct.IsCancellationRequested) return;
            lock (_ttsPlayerLock)
            {
                if (ct.IsCancellationRequested) return;

                // The LibVLC instance is created once, without video and on DirectSound output,
                // and reused for every clip.
                _ttsLibVlc ??= new LibVLC("--no-video", "--aout=directsound");
                // The previous player is stopped and disposed before a new one is created for this
                // clip.
                _ttsMediaPlayer?.Stop();
                _ttsMediaPlayer?.Dispose();

                var stream = new MemoryStream(audioBytes);
                var media = new Media(_ttsLibVlc, new StreamMediaInput(stream));
                _ttsMediaPlayer = new MediaPlayer(_ttsLibVlc);
                // Set by the end or error callbacks, or by the cancellation, and used to block
                // this thread until the clip stops.
                var endEvent = new ManualResetEventSlim(false);
                // The callbacks release the media and stream as soon as the clip ends or fails.
                _ttsMediaPlayer.EndReached += (_, _) =>
                {
                    media.Dispose();
                    stream.Dispose();
                    endEvent.Set();
                };
                _ttsMediaPlayer.EncounteredError += (_, _) =>
                {
                    media.Dispose();
                    stream.Dispose();
                    endEvent.Set();
                };

                float rate = 1f;
                // Without a target duration the clip plays at normal speed. With one, the rate is
                // the clip length divided by the target, between 1 and the cap.
                if (targetDuration.HasValue && targetDuration.Value.TotalSeconds > 0.05)
                {
                    double audioSeconds = GetWavDurationSeconds(audioBytes);
                    if (audioSeconds > 0.05)
                    {
                        double neededRate = audioSeconds / targetDuration.Value.TotalSeconds;
                        rate = neededRate <= 1d ? 1f : (float)Math.Clamp(neededRate, 1d, TTS_MAX_RATE);
                    }
                }

                _ttsMediaPlayer.Volume = (int)Math.Clamp(_volume * 100, 0, 200);
                _ttsMediaPlayer.Play(media);
                // The rate is set right after starting, and set again once the player reports that
                // it is playing.
                _ttsMediaPlayer.SetRate(rate);

                // Waits up to about 1 s, 100 × 10 ms, for the player to start, and stops early if
                // cancelled.
                for (int i = 0; !_ttsMediaPlayer.IsPlaying && i < 100 && !ct.IsCancellationRequested; i++)
                {
                    Thread.Sleep(10);
                }
                // A clip cancelled before it started is stopped and released here.
                if (ct.IsCancellationRequested)
                {
                    _ttsMediaPlayer.Stop();
                    media.Dispose();
                    stream.Dispose();
                    return;
                }
                // Le débit est réappliqué une fois la lecture réellement démarrée.
                if (_ttsMediaPlayer.IsPlaying && rate != 1f) _ttsMediaPlayer.SetRate(rate);

                // Cancellation stops the player and wakes the wait. The registration is removed
                // when the block ends.
                using (ct.Register(() =>
                {
                    try { _ttsMediaPlayer?.Stop(); } catch { }
                    endEvent.Set();
                }))
                {
                    // The wait is capped at 60 s, so a clip that never signals its end cannot
                    // block the thread forever.
                    endEvent.Wait(TimeSpan.FromSeconds(60));
                }
                // A cancelled clip raises neither end nor error, so its media is released here.
                if (ct.IsCancellationRequested)
                {
                    media.Dispose();
                    stream.Dispose();
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Reads the RIFF chunks to find the format and data size. For 22050 Hz mono 16-bit, the byte
    /// rate is 44100, so 88200 data bytes give 2.0 s.
    /// </summary>
    private static double GetWavDurationSeconds(byte[] wavBytes)
    {
        try
        {
            using var stream = new MemoryStream(wavBytes);
            using var reader = new BinaryReader(stream);
            reader.ReadBytes(4); // "RIFF"
            reader.ReadInt32();
            reader.ReadBytes(4); // "WAVE"

            // Defaults used when no format chunk comes before the data chunk.
            int byteRate = 0;
            int dataSize = 0;
            short channels = 1;
            int sampleRate = 22050;
            short bitsPerSample = 16;

            // Reads chunk headers until the data chunk or until fewer than 8 bytes remain.
            while (stream.Position < stream.Length - 8)
            {
                var chunkId = new string(reader.ReadChars(4));
                int chunkSize = reader.ReadInt32();
                if (chunkId == "fmt ")
                {
                    reader.ReadInt16(); // format
                    channels = reader.ReadInt16();
                    sampleRate = reader.ReadInt32();
                    byteRate = reader.ReadInt32();
                    reader.ReadInt16(); // block align
                    bitsPerSample = reader.ReadInt16();
                    // Skips any extra bytes after the 16-byte base of the format chunk.
                    int extra = chunkSize - 16;
                    if (extra > 0) reader.ReadBytes(extra);
                }
                else if (chunkId == "data")
                {
                    dataSize = chunkSize;
                    break;
                }
                else
                {
                    // Other chunks are skipped by their declared size.
                    reader.ReadBytes(chunkSize);
                }
            }

            if (byteRate > 0 && dataSize > 0) return (double)dataSize / byteRate;

            // Without a byte rate, the duration is computed from channels, sample size and sample
            // rate. A header that cannot be read gives 0, which callers treat as unknown.
            int bytesPerFrame = channels * (bitsPerSample / 8);
            if (bytesPerFrame > 0 && sampleRate > 0 && dataSize > 0) return (double)dataSize / (bytesPerFrame * sampleRate);
            return 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Cancels every generation and the playing segment before taking the lock, since the clip
    /// holds the lock until it ends.
    /// </summary>
    private void DisposeTtsResources()
    {
        try { _ttsCacheCts?.Cancel(); } catch { }
        try { _audioCts?.Cancel(); } catch { }
        // The playing clip holds the lock until it ends: cancelling its segment releases it now.
        try { _currentSegmentCts?.Cancel(); } catch { }

        // The player and LibVLC are released under the lock, so no clip starts with an object that
        // is being disposed.
        lock (_ttsPlayerLock)
        {
            try { _ttsMediaPlayer?.Stop(); } catch { }
            try { _ttsMediaPlayer?.Dispose(); } catch { }
            _ttsMediaPlayer = null;
            try { _ttsLibVlc?.Dispose(); } catch { }
            _ttsLibVlc = null;
        }
    }

    #endregion

    // Progression lissée entre deux rapports réels, extrapolée d'après la cadence moyenne.
    private sealed class SmoothProgressTracker
    {
        private readonly DispatcherTimer _timer;
        private readonly Action<double, int, int> _apply;
        /// <summary>
        /// Done and total from the last real report, used as the base for the extrapolation.
        /// </summary>
        private int _lastRealDone;
        /// <summary>
        /// Running average of seconds per item, set from the first measured step and then averaged
        /// with each new step.
        /// </summary>
        private double _avgSecondsPerItem;
        private readonly Stopwatch _stopwatch = new();
        private int _lastRealTotal = 1;
        /// <summary>
        /// Size of the last real step, which caps how far the display may run ahead of the real
        /// count.
        /// </summary>
        private int _lastStepSize = 1;

        public SmoothProgressTracker(Action<double, int, int> apply)
        {
            _apply = apply;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _timer.Tick += (_, _) => Tick();
        }

        public void Reset()
        {
            _timer.Stop();
            _lastRealDone = 0;
            _lastRealTotal = 1;
            _lastStepSize = 1;
            _avgSecondsPerItem = 0;
            _stopwatch.Reset();
        }

        public void ReportReal(int done, int total)
        {
            // A non-positive total becomes 1 and done is clamped to 0..total, so the percentage
            // stays between 0 and 100.
            if (total <= 0) total = 1;
            done = Math.Clamp(done, 0, total);

            // The first report only starts the stopwatch. Later ones measure the step: going from
            // 8 to 10 in 4 s gives 2 s per item, averaged with the previous value.
            if (_stopwatch.IsRunning)
            {
                int step = done - _lastRealDone;
                double elapsed = _stopwatch.Elapsed.TotalSeconds;
                if (step > 0)
                {
                    _lastStepSize = step;
                    if (elapsed > 0.01)
                    {
                        double secondsPerItem = elapsed / step;
                        _avgSecondsPerItem = _avgSecondsPerItem <= 0 ? secondsPerItem : (_avgSecondsPerItem + secondsPerItem) / 2;
                    }
                }
            }

            _lastRealDone = done;
            _lastRealTotal = total;
            _stopwatch.Restart();
            _apply(done / (double)total * 100, done, total);

            // A finished job stops the timer, so the display stays at 100%.
            if (done >= total)
            {
                _timer.Stop();
                return;
            }
            _timer.Start();
        }

        private void Tick()
        {
            if (_lastRealDone >= _lastRealTotal)
            {
                _timer.Stop();
                return;
            }
            double elapsed = _stopwatch.Elapsed.TotalSeconds;
            // With 2 s per item, after 1 s the estimate is 0.5 items.
            double estimatedItems = _avgSecondsPerItem > 0 ? elapsed / _avgSecondsPerItem : 0;
            // The estimate is capped at 90% of the last step and at least 0.1, and the displayed
            // count never reaches the total. At 10 of 100 with a step of 2, it stops at 11.8%
            // until the next real report.
            double maxAdvance = Math.Max(0.1, _lastStepSize * 0.9);
            double advance = Math.Min(estimatedItems, maxAdvance);
            double displayed = Math.Min(_lastRealDone + advance, _lastRealTotal - 0.01);
            _apply(displayed / _lastRealTotal * 100, _lastRealDone, _lastRealTotal);
        }

        public void Stop() => _timer.Stop();
    }

    /// <summary>
    /// A translation request: the item, its track, the target, and the source language at request
    /// time, so a later change of source does not affect it.
    /// </summary>
    private sealed class TranslationJob
    {
        public required MediaItem TargetItem;
        public required SubtitleTrack Track;
        public required string LangueCible;
        public required string LangueSourceAtRequest;
        public Action? OnBlockedOrFailed;
        /// <summary>
        /// Continuations of the awaiting callers run asynchronously, so setting the result does not
        /// run their code inside the UI-thread cleanup.
        /// </summary>
        public readonly TaskCompletionSource Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Passed to the service so that this exact job can be cancelled.
        /// </summary>
        public readonly string JobId = Guid.NewGuid().ToString();
    }
}
