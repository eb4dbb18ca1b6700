using Avalonia.Controls;

namespace NordaFen.Views
{
    /// <summary>
    /// Brings a window in front of the others, including its own owner.
    /// </summary>
    public static class ForegroundActivationHelper
    {
        public static void ForceForeground(Window window)
        {
            if (!window.IsVisible) return;
            // Switching Topmost on and off raises the window above its siblings without leaving it
            // pinned over other programs.
            window.Topmost = true;
            window.Topmost = false;
            window.Activate();
        }
    }
}
