/*
 * Walks the window's current visual tree and attaches one shared pair of open and close handlers
 * to every button flyout it finds.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.VisualTree;
using NordaFen.Models;
using NordaFen.ViewModels;

namespace NordaFen.Views

{
    public partial class OverlayWindow : Window, INotifyPropertyChanged
    {
        // ★各ボタンのFlyoutにハンドラを接続
        private void SubscribeToButtonFlyouts()
        {
            // Only buttons already in the visual tree are found, and calling this twice subscribes
            // each flyout twice.
            foreach (var btn in this.GetVisualDescendants().OfType<Button>())
            {
                // Buttons without a flyout fail this pattern match and are skipped.
                if (btn.Flyout is FlyoutBase fb)
                {
                    fb.Opened += OnAnyFlyoutOpened;
                    fb.Closed += OnAnyFlyoutClosed;
                }
            }
        }
    }
}
