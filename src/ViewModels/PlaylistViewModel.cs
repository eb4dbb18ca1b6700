using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using NordaFen.Models;
using NordaFen.Services;

namespace NordaFen.ViewModels
{
    /// <summary>
    /// View model over the playlist: Items mirrors the playlist's order for the list box, and
    /// CurrentItem is raised whenever the playlist moves to another item (or restarts one), which
    /// is what makes the main view model play it.
    /// </summary>
    public class PlaylistViewModel : ViewModelBase
    {
        private readonly IPlaylist _playlist;
        private MediaItem? _lastCurrent;

        public PlaylistViewModel(IPlaylist playlist)
        {
            _playlist = playlist;
            _playlist.ListChanged += OnListChanged;
            _playlist.CurrentItemChanged += _ => { SyncItems(); RaiseCurrentItem(); };
            // The removed item's successor takes its place, so it is announced as the new current
            // item and played.
            _playlist.CurrentItemRemoved += () => { SyncItems(); RaiseCurrentItem(); };

            NextCommand = new RelayCommand(_ => _playlist.Next());
            PreviousCommand = new RelayCommand(_ => _playlist.Previous());
            RemovePlaylistItemCommand = new RelayCommand(p =>
            {
                if (p is not MediaItem item) return;
                int index = IndexOf(item);
                if (index < 0) return;
                _playlist.RemoveAt(index);
                ItemRemoved?.Invoke(item);
            });
            CycleModeCommand = new RelayCommand(_ => Mode = (PlaybackMode)(((int)Mode + 1) % 4));
        }

        public ObservableCollection<MediaItem> Items { get; } = new();

        public MediaItem? CurrentItem => _playlist.CurrentItem;

        public PlaybackMode Mode
        {
            get => _playlist.Mode;
            set
            {
                if (_playlist.Mode == value) return;
                _playlist.Mode = value;
                OnPropertyChanged();
            }
        }

        public ICommand NextCommand { get; }
        public ICommand PreviousCommand { get; }
        public ICommand RemovePlaylistItemCommand { get; }
        /// <summary>Linear → LoopOne → LoopAll → Shuffle → Linear.</summary>
        public ICommand CycleModeCommand { get; }

        /// <summary>Raised after an item was removed from the list by the user.</summary>
        public event Action<MediaItem>? ItemRemoved;

        public void AddMedia(string path) => _playlist.Add(path);

        public void SelectMedia(int index) => _playlist.SelectItem(index);

        public void MoveMedia(int from, int to) => _playlist.Move(from, to);

        private void OnListChanged()
        {
            SyncItems();
            // Adding to an empty list makes the first item current without a change event.
            if (!ReferenceEquals(_lastCurrent, CurrentItem)) RaiseCurrentItem();
        }

        private void RaiseCurrentItem()
        {
            _lastCurrent = CurrentItem;
            OnPropertyChanged(nameof(CurrentItem));
        }

        private int IndexOf(MediaItem item)
        {
            for (int i = 0; i < _playlist.Items.Count; i++)
                if (ReferenceEquals(_playlist.Items[i], item)) return i;
            return -1;
        }

        /// <summary>
        /// Brings Items to the playlist's order with removes, moves and inserts rather than a
        /// reset, so the list box keeps its containers and can animate a reorder.
        /// </summary>
        private void SyncItems()
        {
            var source = _playlist.Items;
            for (int i = Items.Count - 1; i >= 0; i--)
                if (!Contains(source, Items[i])) Items.RemoveAt(i);
            if (Items.Count == source.Count)
            {
                // A single reorder is one move: the first and last mismatches are its two ends.
                int f = 0, l = source.Count - 1;
                while (f < source.Count && ReferenceEquals(Items[f], source[f])) f++;
                while (l > f && ReferenceEquals(Items[l], source[l])) l--;
                if (f < l && ReferenceEquals(source[f], Items[l])) Items.Move(l, f);
                else if (f < l && ReferenceEquals(source[l], Items[f])) Items.Move(f, l);
            }
            for (int i = 0; i < source.Count; i++)
            {
                if (i < Items.Count && ReferenceEquals(Items[i], source[i])) continue;
                int at = -1;
                for (int j = i + 1; j < Items.Count; j++)
                    if (ReferenceEquals(Items[j], source[i])) { at = j; break; }
                if (at >= 0) Items.Move(at, i);
                else Items.Insert(i, source[i]);
            }
        }

        private static bool Contains(System.Collections.Generic.IReadOnlyList<MediaItem> list, MediaItem item)
        {
            foreach (var m in list)
                if (ReferenceEquals(m, item)) return true;
            return false;
        }
    }
}
