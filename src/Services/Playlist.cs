/*
 * Holds an ordered list of media items and a current index, plus a random permutation of the
 * indices for Shuffle mode. Each edit (Add, RemoveAt, Move, Clear) keeps the current index
 * pointing at a sensible item, rebuilds the shuffle permutation and raises either ListChanged or,
 * when the playing item was removed, CurrentItemRemoved. Next, Previous and SelectItem pick a new
 * index according to Mode and raise CurrentItemChanged, which is the signal for the consumer to
 * play that item. An index of -1 means nothing is current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NordaFen.Models;

namespace NordaFen.Services
{
    public class Playlist : IPlaylist
    {
        private readonly List<MediaItem> _items = new();
        private int _currentIndex = -1;
        private readonly Random _random = new();

        public IReadOnlyList<MediaItem> Items => _items;
        public int CurrentIndex => _currentIndex;
        public MediaItem? CurrentItem => _currentIndex >= 0 && _currentIndex < _items.Count ? _items[_currentIndex] : null;
        public PlaybackMode Mode { get; set; } = PlaybackMode.Linear;

        public event Action<MediaItem>? CurrentItemChanged;
        public event Action? ListChanged;
        /// <summary>
        /// Levée quand l'item en cours de lecture a été retiré de la playlist.
        /// À distinguer de <see cref="ListChanged"/> (réorganisation/ajout/suppression d'un autre item) :
        /// ici un item doit être relu ou la lecture doit s'arrêter.
        /// </summary>
        public event Action? CurrentItemRemoved;

        /// <summary>
        /// A permutation of 0..Count-1; _shufflePos is where the current index sits in it.
        /// </summary>
        private List<int> _shuffleOrder = new();
        private int _shufflePos;

        public void Add(string filePath) => Add(new MediaItem(filePath));

        public void Add(MediaItem item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            _items.Add(item);
            // Only the first item added to an empty list becomes current, and no
            // CurrentItemChanged is raised, so nothing starts playing by itself.
            if (_currentIndex == -1 && _items.Count == 1)
            {
                _currentIndex = 0;
            }
            // Every edit draws a fresh permutation, so the shuffle order does not survive
            // additions.
            RebuildShuffleOrder();
            ListChanged?.Invoke();
        }

        public void RemoveAt(int index)
        {
            if (index < 0 || index >= _items.Count) return;

            bool removedCurrent = index == _currentIndex;

            _items.RemoveAt(index);

            if (_items.Count == 0)
            {
                _currentIndex = -1;
            }
            else
            {
                // Removing before the current item shifts it down: current 3, remove 1, and
                // current becomes 2, still the same item.
                if (index < _currentIndex)
                {
                    _currentIndex--;
                }
                else if (removedCurrent)
                {
                    // The index is kept, so it now points at the following item; if the last item
                    // was current, it clamps: 5 items, current 4, remove 4, and current becomes 3.
                    _currentIndex = Math.Min(_currentIndex, _items.Count - 1);
                }
            }
            RebuildShuffleOrder();
            // Listeners of CurrentItemRemoved decide whether to play the new current item or stop.
            if (removedCurrent)
                CurrentItemRemoved?.Invoke();
            else
                ListChanged?.Invoke();
        }

        public void Move(int oldIndex, int newIndex)
        {
            if (oldIndex < 0 || oldIndex >= _items.Count) return;

            // An out-of-range target is clamped: Move(0, 99) on 5 items moves to index 4.
            newIndex = Math.Clamp(newIndex, 0, _items.Count - 1);
            if (oldIndex == newIndex) return;

            var itemToMove = _items[oldIndex];
            _items.RemoveAt(oldIndex);
            _items.Insert(newIndex, itemToMove);

            // With A B C D and C current (2): Move(0, 3) shifts C to 1, so the index is
            // decremented; Move(3, 1) shifts C to 3, so it is incremented.
            if (_currentIndex == oldIndex)
            {
                _currentIndex = newIndex;
            }
            else if (oldIndex < _currentIndex && newIndex >= _currentIndex)
            {
                _currentIndex--;
            }
            else if (oldIndex > _currentIndex && newIndex <= _currentIndex)
            {
                _currentIndex++;
            }
            RebuildShuffleOrder();
            ListChanged?.Invoke();
        }

        /// <inheritdoc />
        /// <remarks>
        /// Contrairement à <see cref="RemoveAt"/>, aucun item ne reste sélectionné : l'index courant
        /// repasse à -1 et, si un item était en cours, <see cref="CurrentItemRemoved"/> est levé.
        /// </remarks>
        public void Clear()
        {
            bool hadCurrent = _currentIndex >= 0;
            _items.Clear();
            _currentIndex = -1;
            RebuildShuffleOrder();
            if (hadCurrent)
                CurrentItemRemoved?.Invoke();
            else
                ListChanged?.Invoke();
        }

        public void Next()
        {
            if (_items.Count == 0) return;

            switch (Mode)
            {
                case PlaybackMode.Linear:
                    // Linear mode stops at the ends: at the last item Next raises nothing.
                    if (_currentIndex + 1 < _items.Count)
                    {
                        SetCurrentIndexAndNotify(_currentIndex + 1);
                    }
                    break;
                case PlaybackMode.LoopOne:
                    // LoopOne re-announces the same item so the consumer replays it; the list is
                    // non-empty here.
                    CurrentItemChanged?.Invoke(CurrentItem!);
                    break;
                case PlaybackMode.LoopAll:
                    // Wraps to the start: with 4 items, index 3 goes to 0.
                    SetCurrentIndexAndNotify((_currentIndex + 1) % _items.Count);
                    break;
                case PlaybackMode.Shuffle:
                    NextShuffle();
                    break;
            }
        }

        public void Previous()
        {
            if (_items.Count == 0) return;

            switch (Mode)
            {
                case PlaybackMode.Linear:
                    if (_currentIndex - 1 >= 0)
                    {
                        SetCurrentIndexAndNotify(_currentIndex - 1);
                    }
                    break;
                case PlaybackMode.LoopOne:
                    CurrentItemChanged?.Invoke(CurrentItem!);
                    break;
                case PlaybackMode.LoopAll:
                    // Adding Count keeps the modulo positive: index 0 of 4 gives (0 - 1 + 4) % 4 =
                    // 3.
                    SetCurrentIndexAndNotify((_currentIndex - 1 + _items.Count) % _items.Count);
                    break;
                case PlaybackMode.Shuffle:
                    PreviousShuffle();
                    break;
            }
        }

        public void SelectItem(int index)
        {
            if (index >= 0 && index < _items.Count)
                SetCurrentIndexAndNotify(index);
        }

        private void SetCurrentIndexAndNotify(int index)
        {
            _currentIndex = index;
            if (Mode == PlaybackMode.Shuffle)
            {
                // Keeps the shuffle position in step with a direct selection, so the next shuffled
                // step continues from the selected item.
                _shufflePos = _shuffleOrder.FindIndex(i => i == _currentIndex);
                if (_shufflePos == -1) RebuildShuffleOrder();
            }
            CurrentItemChanged?.Invoke(CurrentItem!);
        }

        private void RebuildShuffleOrder()
        {
            // Sorting by random keys yields a new permutation on every call.
            _shuffleOrder = Enumerable.Range(0, _items.Count).OrderBy(_ => _random.Next()).ToList();
            _shufflePos = _shuffleOrder.FindIndex(i => i == _currentIndex);
            if (_shufflePos == -1 && _shuffleOrder.Count > 0) _shufflePos = 0;
        }

        private void NextShuffle()
        {
            if (_shuffleOrder.Count == 0) RebuildShuffleOrder();
            // Walks the permutation circularly; the same order repeats until the list is edited.
            _shufflePos = (_shufflePos + 1) % _shuffleOrder.Count;
            SetCurrentIndexAndNotify(_shuffleOrder[_shufflePos]);
        }

        private void PreviousShuffle()
        {
            if (_shuffleOrder.Count == 0) RebuildShuffleOrder();
            _shufflePos = (_shufflePos - 1 + _shuffleOrder.Count) % _shuffleOrder.Count;
            SetCurrentIndexAndNotify(_shuffleOrder[_shufflePos]);
        }
    }
}
