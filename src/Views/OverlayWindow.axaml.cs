/*
 * Code-behind for a window that sits over an owning MainWindow and hosts a control bar, title bar,
 * subtitle zone and translation tooltips. Its controls auto-hide on a 3-second timer, and open
 * flyouts or a visible tooltip stop that timer. Changes to the control bar's layout and to the
 * window's size re-position the subtitle zone and notification container. Key presses go through
 * one tunneling handler, and closing this window also closes its owner.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Interactivity;
using Avalonia.Platform;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using NordaFen.Controls;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.LogicalTree;
using Avalonia.Controls.Shapes;
using NordaFen.Services;
using NordaFen.ViewModels;
using NordaFen.Models;
using LibVLCSharp.Shared;

namespace NordaFen.Views;

public partial class OverlayWindow : Window, INotifyPropertyChanged
{
    private const double AutoHideDelay = 3.0;
    private const double VisibleOpacity = 1.0;
    private const double HiddenOpacity = 0.0;

    private OpenTooltip _openTooltip;

    /// <summary>Which translation tooltip is open, so a late translation result is not shown in a closed one.</summary>
    private enum OpenTooltip { None, Word, Phrase }

    /// <summary>
    /// How long the shortcut HUD stays up before its timer hides it again.
    /// </summary>
    private const double SHORTCUT_HUD_SECONDS = 0.9;

    private bool _updatingSelectionFromCode;

    private bool _isMouseOverControls = false;
    private bool _controlsVisible = true;
    private readonly HashSet<Flyout> _flyoutClosingForReal = new();
    private bool _isFlyoutOpen = false;
    private int _openFlyoutCount = 0; // counts flyouts currently open
    private readonly DispatcherTimer _hideTimer;
    private readonly DispatcherTimer _shortcutHudTimer;
    private ListBoxItem? _reorderItem;
    private MediaItem? _reorderMediaItem;
    private int _reorderStartIndex = -1;
    private int _reorderCurrentIndex = -1;
    private double _reorderStartPointerY;
    private double _reorderItemHeight;
    private double _reorderStartArrangeY;

    private MainWindowViewModel? _currentVm;
    private TaskCompletionSource? _licenseTcs;
    private bool _licensePanelIsRetryMode = false;
    private bool _isFullscreenActive = false;
    private WindowState _preFullscreenState = WindowState.Normal;
    private bool _aboutPanelPopulated = false;

    public OverlayWindow()
    {
        // Named controls are looked up right after this call, so it has to run first; FindControl
        // returns null before the XAML is loaded.
        InitializeComponent();
        // Tunnel, so a locked toggle's press is seen (and refused) before the switch takes it.
        this.FindControl<ToggleSwitch>("SubtitleToggle")?.AddHandler(PointerPressedEvent, OnSubtitleTogglePointerPressed, RoutingStrategies.Tunnel);
        Focusable = true;
        Loaded += (_, _) => Focus();
        Closing += (s, e) =>
        {
            // Once OverlayWindowSync reports a close in progress, the handler returns without
            // notifying again or closing the owner.
            if (OverlayWindowSync.IsClosing) return;
            OverlayWindowSync.NotifyClosing();
            if (Owner is MainWindow mainWindow)
            {
                mainWindow.Close();
            }
        };
        // Ticks only after the controls have been idle for AutoHideDelay seconds; the handlers
        // below stop it or restart it whenever activity resets the countdown.
        _hideTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(AutoHideDelay)
        };
        _hideTimer.Tick += OnHideTimerTick;

        _shortcutHudTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(SHORTCUT_HUD_SECONDS)
        };
        // A one-shot timer: it stops itself on the first tick, so the HUD is hidden once per
        // start.
        _shortcutHudTimer.Tick += (s, e) =>
        {
            _shortcutHudTimer.Stop();
            HideShortcutHud();
        };

        DataContextChanged += OnDataContextChanged;
        // A second handler runs on the same change and starts observing the playlist only when the
        // new DataContext is a MainWindowViewModel.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
                ObservePlaylistChanges(vm);
        };

        // Tunneling means the window sees keys before focused child controls can handle them.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Global PointerMoved: check _isMouseOverControls at control level
        AddHandler(PointerMovedEvent, OnGlobalPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: false);

        var titleBar = this.FindControl<Border>("TitleBar");
        if (titleBar != null)
        {
            titleBar.PointerEntered += OnControlBarPointerEntered;
            titleBar.PointerExited += OnControlBarPointerExited;
        }

        // Adjust margin ControlBar -> SubtitleZone after rendering
        Dispatcher.UIThread.Post(() =>
        {
            // The tooltips are wired at Loaded priority inside the posted callback, so their
            // templates exist by then.
            var wordTooltip = this.FindControl<Border>("WordTooltip");
            var phraseTooltip = this.FindControl<Border>("PhraseTooltip");

            if (wordTooltip != null)
                wordTooltip.PropertyChanged += OnTooltipPropertyChanged;
            if (phraseTooltip != null)
                phraseTooltip.PropertyChanged += OnTooltipPropertyChanged;

            AdjustSubtitleZoneMargin();
            AdjustNotificationContainerPosition();
        }, DispatcherPriority.Loaded);

        var controlBar = this.FindControl<Border>("ControlBar");
        if (controlBar != null)
        {
            controlBar.PointerEntered += OnControlBarPointerEntered;
            controlBar.PointerExited += OnControlBarPointerExited;
            // Runs on every layout pass of the control bar, so the subtitle margin and
            // notification position track its current height.
            controlBar.LayoutUpdated += (_, _) =>
            {
                AdjustSubtitleZoneMargin();
                AdjustNotificationContainerPosition();
            };
        }

        SizeChanged += (_, _) =>
        {
            AdjustSubtitleZoneMargin();
            AdjustNotificationContainerPosition();
        };

        // Subscribes to flyout events via their Trigger button
        Dispatcher.UIThread.Post(SubscribeToButtonFlyouts, DispatcherPriority.Loaded);
    }

    private void OnAnyFlyoutOpened(object? sender, EventArgs e)
    {
        // Each open adds one, so the controls stay shown while any flyout is open.
        _openFlyoutCount++;
        _hideTimer.Stop();
        ShowControls();
    }

    private void OnAnyFlyoutClosed(object? sender, EventArgs e)
    {
        // Clamped at zero so an unmatched close can't drive the count negative. For example, with
        // two flyouts open, the first close leaves 1 and does nothing, and the second reaches 0.
        _openFlyoutCount = Math.Max(0, _openFlyoutCount - 1);
        if (_openFlyoutCount == 0)
        {
            var vm = _currentVm;
            // Auto-hide resumes only while playing in fullscreen or maximized; paused or windowed
            // playback keeps the controls shown.
            if ((vm?.IsPlaying ?? false) && IsFullscreenOrMaximized())
            {
                RestartHideTimer();
            }
        }
    }

    private void OnTooltipPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only visibility changes matter here; every other tooltip property change is ignored.
        if (e.Property != Visual.IsVisibleProperty)
            return;

        // A shown tooltip freezes auto-hide, so the controls can't fade while it is being read.
        if (e.NewValue is bool visible && visible)
        {
            _hideTimer.Stop();
            return;
        }

        // On hide, the countdown restarts only if the pointer isn't resting on the controls, which
        // would otherwise keep them visible.
        if (IsFullscreenOrMaximized() && !_isMouseOverControls)
        {
            RestartHideTimer();
        }
    }
    public void HandleExternalKeyDown(KeyEventArgs e)
    {
        // Lets a caller outside this window push a key event through the same handler that the
        // window's tunneling KeyDown uses, so shortcuts act the same either way.
        OnPreviewKeyDown(this, e);
    }
}
