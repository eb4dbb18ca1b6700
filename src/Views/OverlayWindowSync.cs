using Avalonia.Controls;

namespace NordaFen.Views
{
    /// <summary>
    /// State shared by the main window and its overlay: the closing flag that stops the two from
    /// closing each other in a loop, and whether fullscreen is on.
    /// </summary>
    public static class OverlayWindowSync
    {
        public static bool IsClosing { get; private set; }

        public static bool IsFullscreenActive { get; private set; }

        public static void NotifyClosing() => IsClosing = true;

        public static void SetFullscreenActive(bool active) => IsFullscreenActive = active;

        /// <summary>
        /// Called on Windows once both windows exist. The overlay is already shown as an owned
        /// window; true would tell the main window that the system now moves the overlay with it.
        /// No native hook is installed here, so it returns false and the main window keeps the
        /// overlay's position in step itself (SyncOverlay).
        /// </summary>
        public static bool Attach(Window overlay, Window owner) => false;
    }
}
