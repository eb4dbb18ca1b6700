/*
 * Enumerates a playlist's playback modes: straight through, repeat one, repeat all, or shuffle.
 */
namespace NordaFen.Services;

public enum PlaybackMode
{
    Linear,
    LoopOne,
    LoopAll,
    Shuffle
}
