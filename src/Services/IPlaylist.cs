/*
 * Declares an ordered media queue with a current item and a playback mode. Callers can add,
 * remove, move and select items, and step through them. Events tell listeners when the list
 * changes, when the current item changes, or when the current item is removed.
 */
using NordaFen.Models;
using System;
using System.Collections.Generic;

namespace NordaFen.Services;

public interface IPlaylist
{
    IReadOnlyList<MediaItem> Items { get; }
    int CurrentIndex { get; }
    MediaItem? CurrentItem { get; }
    PlaybackMode Mode { get; set; }

    event Action<MediaItem?> CurrentItemChanged;
    event Action ListChanged;
    event Action CurrentItemRemoved;

    void Add(string filePath);
    void Add(MediaItem item);

    void RemoveAt(int index);
    void Move(int oldIndex, int newIndex);
    void Clear();

    void Next();
    void Previous();
    void SelectItem(int index);
}
