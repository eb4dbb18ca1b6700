using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NordaFen.Services;
using NordaFen.ViewModels;
using Window = Avalonia.Controls.Window;

namespace NordaFen.Views
{
    // Tracks which modal dialogs are open so that only one kind is shown at a time.
    public static class ModalCoordinator
    {
        // Keys that are currently active (blocks new modals until released)
        private static readonly HashSet<string> _active = new();

        /// <summary>
        /// Attempts to acquire a modal slot for the given key.
        /// Returns false if another modal is already active with a different key.
        /// </summary>
        public static bool TryAcquire(string key)
        {
            // The same key may be acquired again while it is already held, so a repeated request
            // of one kind is let through. One Release then frees it, because the set keeps no
            // count.
            if (_active.Count > 0 && !_active.Contains(key))
                return false;
            // Not thread-safe; every caller runs on the UI thread.
            _active.Add(key);
            return true;
        }

        /// <summary>
        /// Force-acquires a modal slot for the given key, bypassing the guard.
        /// </summary>
        public static void ForceAcquire(string key) => _active.Add(key);

        /// <summary>
        /// Releases the modal slot for the given key.
        /// </summary>
        public static void Release(string key) => _active.Remove(key);

        /// <summary>True if any modal key is currently active.</summary>
        public static bool IsAnyActive => _active.Count > 0;

        /// <summary>Known modal keys.</summary>
        public static class Keys
        {
            /// <summary>
            /// Keys are compared by string value, so two different constants must never share a
            /// value.
            /// </summary>
            public const string License = "license";
            public const string Help = "help";
            public const string OpenFileDialog = "open-file-dialog";
            public const string ImportSrtDialog = "import-srt-dialog";
            public const string PlaylistAddDialog = "playlist-add-dialog";
        }
    }
}
