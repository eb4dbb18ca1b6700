/*
 * Declares a playback service around a LibVLCSharp MediaPlayer, with commands that control
 * playback and events that report position, play state, duration, end of media and errors.
 */
using NordaFen.Models;
using LibVLCSharp.Shared;
using System;

namespace NordaFen.Services;

public interface IPlayerService
{
    MediaPlayer player { get; }

    void Play(string mediaPath);
    void Resume();
    void Pause();
    void Stop();
    void Seek(TimeSpan position);
    void SetVolume(double vol);
    void SetSpeed(double speed);

    event Action<TimeSpan> PositionChanged;
    event Action<bool> StateChanged;
    event Action<TimeSpan> DurationChanged;
    event Action EndReached;
    event Action<string> ErrorOccurred;
}
