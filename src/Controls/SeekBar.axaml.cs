/*
 * A horizontal seek slider that maps Value within Minimum..Maximum onto a track inset 7 pixels
 * from each edge of its bounds. It sizes a fill border and moves a thumb and a glow through render
 * translations. Value changes, range changes and every layout pass recompute the thumb position.
 * Pointer press, move and release drag the thumb directly and post the matching value back to
 * Value. While _isDragging is set, value changes don't move the thumb, so the pointer position
 * wins until the drag ends.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Threading;

namespace NordaFen.Controls
{
    public partial class SeekBar : UserControl
    {
        public static readonly StyledProperty<double> MinimumProperty =
            AvaloniaProperty.Register<SeekBar, double>(nameof(Minimum), 0.0);

        public static readonly StyledProperty<double> MaximumProperty =
            AvaloniaProperty.Register<SeekBar, double>(nameof(Maximum), 1.0);

        /// <summary>
        /// Binds two-way by default, so values set by dragging flow back to the bound source.
        /// </summary>
        public static readonly StyledProperty<double> ValueProperty =
            AvaloniaProperty.Register<SeekBar, double>(nameof(Value), 0.0, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

        public double Minimum
        {
            get => GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        private Border? _trackFill;
        private Ellipse? _thumb;
        private Ellipse? _thumbGlow;
        private bool _isDragging;

        /// <summary>
        /// These transform instances are attached once in the constructor; ApplyPosition only
        /// changes their X.
        /// </summary>
        private readonly TranslateTransform _thumbTranslate = new();
        private readonly TranslateTransform _glowTranslate = new();

        static SeekBar()
        {
            ValueProperty.Changed.AddClassHandler<SeekBar>(OnValueChanged);
            MinimumProperty.Changed.AddClassHandler<SeekBar>(OnRangeChanged);
            MaximumProperty.Changed.AddClassHandler<SeekBar>(OnRangeChanged);
        }

        public SeekBar()
        {
            InitializeComponent();
            // Named parts from the XAML; if TrackFill is not found, ApplyPosition does nothing at
            // all, so the thumb and glow don't move either.
            _trackFill = this.FindControl<Border>("TrackFill");
            _thumb = this.FindControl<Ellipse>("Thumb");
            _thumbGlow = this.FindControl<Ellipse>("ThumbGlow");
            if (_thumb != null) _thumb.RenderTransform = _thumbTranslate;
            if (_thumbGlow != null) _thumbGlow.RenderTransform = _glowTranslate;
            PointerEntered += OnSeekPointerEntered;
            PointerExited += OnSeekPointerExited;
            PointerPressed += OnSeekPointerPressed;
            PointerMoved += OnSeekPointerMoved;
            PointerReleased += OnSeekPointerReleased;
            PointerCaptureLost += OnSeekCaptureLost;
            LayoutUpdated += OnLayoutChanged;
        }

        /// <summary>
        /// Usable track length: the width minus 7 pixels kept free on each side, never below zero.
        /// </summary>
        private double TrackWidth => Math.Max(0, Bounds.Width - 14);

        /// <summary>
        /// Example: width 214 gives track 200, and Value 0.25 in 0..1 gives 7 + 0.25*200 = 57. An
        /// empty or inverted range puts the thumb at the left end, and out-of-range values are
        /// clamped to the ends.
        /// </summary>
        private double ThumbCenterX =>
            7 + Math.Clamp(Maximum > Minimum
                           ? (Value - Minimum) / (Maximum - Minimum)
                           : 0, 0, 1) * TrackWidth;

        private static void OnValueChanged(SeekBar bar, AvaloniaPropertyChangedEventArgs e)
        {
            // Skipped during a drag so the values posted by CommitValue don't pull the thumb away
            // from the pointer.
            if (!bar._isDragging)
                bar.UpdateVisuals();
        }

        private static void OnRangeChanged(SeekBar bar, AvaloniaPropertyChangedEventArgs e)
        {
            bar.UpdateVisuals();
        }

        private void OnSeekPointerEntered(object? sender, PointerEventArgs e)
        {
            if (_thumbGlow != null)
                _thumbGlow.Opacity = 1;
        }

        private void OnSeekPointerExited(object? sender, PointerEventArgs e)
        {
            // The glow stays lit during a drag even after the pointer leaves.
            if (!_isDragging && _thumbGlow != null)
                _thumbGlow.Opacity = 0;
        }

        private void OnLayoutChanged(object? sender, EventArgs e)
        {
            // Runs on every layout pass because ThumbCenterX depends on the current Bounds width.
            UpdateVisuals();
        }

        private void UpdateVisuals()
        {
            ApplyPosition(ThumbCenterX);
        }

        private void ApplyPosition(double cx)
        {
            if (_trackFill == null) return;
            // With center 57 the fill is 50 wide, the thumb is shifted by 50 and the glow by 46,
            // so the glow sits 4 pixels further left than the thumb.
            _trackFill.Width = Math.Max(0, cx - 7);
            _thumbTranslate.X = cx - 7;
            _glowTranslate.X = cx - 11;
        }

        private double PixelToValue(double x)
        {
            // Inverse of ThumbCenterX: x = 107 on a 200-wide track gives 0.5, which is Minimum
            // plus half the range. A zero-width track maps to Minimum.
            double trackLeft = 7;
            double pct = TrackWidth > 0
                ? Math.Clamp((x - trackLeft) / TrackWidth, 0, 1)
                : 0;
            return Minimum + pct * (Maximum - Minimum);
        }

        private void OnSeekPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only left-button presses start a drag.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

            _isDragging = true;
            if (_thumbGlow != null)
                _thumbGlow.Opacity = 1;
            // Capture keeps move and release events arriving after the pointer leaves the control.
            e.Pointer.Capture(this);

            double rawX = e.GetPosition(this).X;
            // The thumb is drawn at the clamped pixel, while CommitValue gets the raw x and clamps
            // the fraction itself.
            double clamped = Math.Clamp(rawX, 7, 7 + TrackWidth);

            ApplyPosition(clamped);
            CommitValue(rawX);
            e.Handled = true;
        }

        private void OnSeekPointerMoved(object? sender, PointerEventArgs e)
        {
            // Ignores plain hovering, and moves that come after capture has gone to another
            // element.
            if (!_isDragging || e.Pointer.Captured != this) return;

            double rawX = e.GetPosition(this).X;
            double clamped = Math.Clamp(rawX, 7, 7 + TrackWidth);

            ApplyPosition(clamped);
            CommitValue(rawX);
            e.Handled = true;
        }

        private void OnSeekPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (!_isDragging) return;

            _isDragging = false;
            if (_thumbGlow != null)
                _thumbGlow.Opacity = 0;

            double rawX = e.GetPosition(this).X;
            double clamped = Math.Clamp(rawX, 7, 7 + TrackWidth);

            ApplyPosition(clamped);
            // The release position is committed as the final value before capture is released.
            CommitValue(rawX);
            e.Pointer.Capture(null);
            e.Handled = true;
        }

        private void OnSeekCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            // Ends the drag without committing anything, so the last value posted by a move stays
            // in place.
            _isDragging = false;
            if (_thumbGlow != null)
                _thumbGlow.Opacity = 0;
        }

        private void CommitValue(double pixelX)
        {
            double newValue = PixelToValue(pixelX);
            // Posted to the UI dispatcher, so Value changes only after the pointer handler
            // returns. SetCurrentValue changes the value without replacing a binding set on Value.
            Dispatcher.UIThread.Post(() => SetCurrentValue(ValueProperty, newValue));
        }
    }
}
