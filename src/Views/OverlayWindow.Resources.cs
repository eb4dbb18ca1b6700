/*
 * Builds the overlay window's shared resources and merges them into the window once it is
 * initialized: value converters, font families from the app's avares assets, a custom ToggleSwitch
 * control theme and the item templates for its lists. A static class handler forwards client size
 * changes to OnClientSizeChanged, but only after initialization. AnimateListReorder slides ListBox
 * items from their old vertical positions to their new ones after one layout pass. The remaining
 * handlers drive the license panel, which either activates a key or retries verification through
 * the view model, showing a busy button and inline error text. They also read aloud the subtitle
 * line at the current playback position.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using NordaFen.Converters;
using NordaFen.Models;
using NordaFen.ViewModels;

namespace NordaFen.Views
{
    public partial class OverlayWindow : Window, INotifyPropertyChanged
    {
        static OverlayWindow()
        {
            // Registered once in the static constructor, so every OverlayWindow instance gets
            // OnClientSizeChanged for each ClientSize change without subscribing per instance. The
            // base constructor already sets ClientSize, before the view (and its names) exists.
            ClientSizeProperty.Changed.AddClassHandler<OverlayWindow>((w, a) => { if (w.IsInitialized) w.OnClientSizeChanged(); });
        }

        // ═══════════════════════════════════════════════════════════════════
        // RESOURCES - converters, fonts, toggle switch theme
        // ═══════════════════════════════════════════════════════════════════

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The dictionary goes into MergedDictionaries rather than replacing Resources, so
            // entries already on the window are kept. CreateOverlayResources runs per instance, so
            // each window gets its own converters, theme and templates.
            Resources.MergedDictionaries.Add(CreateOverlayResources());
        }

        private ResourceDictionary CreateOverlayResources()
        {
            // Entries are looked up by these exact string keys; a lookup under any other spelling
            // finds nothing in this dictionary.
            var resources = new ResourceDictionary();

            resources["InverseBoolConverter"] = new InverseBoolConverter();
            resources["NotificationIsInfoConverter"] = new NotificationIsInfoConverter();
            resources["NotificationForegroundConverter"] = new NotificationForegroundConverter();
            resources["VolumeBoostForegroundConverter"] = new VolumeBoostForegroundConverter();
            resources["PlaybackModeToIconConverter"] = new PlaybackModeToIconConverter();

            // The text after '#' picks the family name inside the font file at that URI, so it
            // must match the name the file declares, not the file name.
            resources["ManropeRegular"] = new FontFamily("avares://NordaFen/Assets/Fonts/Manrope/static/Manrope-Regular.ttf#Manrope");
            resources["ManropeMedium"] = new FontFamily("avares://NordaFen/Assets/Fonts/Manrope/static/Manrope-Medium.ttf#Manrope Medium");
            resources["ManropeSemiBold"] = new FontFamily("avares://NordaFen/Assets/Fonts/Manrope/static/Manrope-SemiBold.ttf#Manrope SemiBold");
            resources["ManropeBold"] = new FontFamily("avares://NordaFen/Assets/Fonts/Manrope/static/Manrope-Bold.ttf#Manrope");
            resources["InterRegular"] = new FontFamily("avares://NordaFen/Assets/Fonts/Inter/static/Inter_18pt-Regular.ttf#Inter 18pt");
            resources["InterMedium"] = new FontFamily("avares://NordaFen/Assets/Fonts/Inter/static/Inter_18pt-Medium.ttf#Inter 18pt Medium");
            resources["InterSemiBold"] = new FontFamily("avares://NordaFen/Assets/Fonts/Inter/static/Inter_18pt-SemiBold.ttf#Inter 18pt SemiBold");
            resources["JetBrainsMonoRegular"] = new FontFamily("avares://NordaFen/Assets/Fonts/JetBrains_Mono/static/JetBrainsMono-Regular.ttf#JetBrains Mono");
            resources["JetBrainsMonoBold"] = new FontFamily("avares://NordaFen/Assets/Fonts/JetBrains_Mono/static/JetBrainsMono-Bold.ttf#JetBrains Mono");

            // The theme is built once per window and stored under a key, so only ToggleSwitches
            // that reference this key get the custom template and styles.
            resources["OverlayToggleSwitchTheme"] = CreateToggleSwitchTheme();

            // Item templates of the view's lists, built by the builder methods.
            resources["NotificationTemplate"] = new FuncDataTemplate<NotificationItem>((_, _) => BuildNotificationCard());
            // Each builder ignores both the item and the name scope, so every realized item gets a
            // fresh control tree. Each template matches only items of its generic type.
            resources["WordTemplate"] = new FuncDataTemplate<WordViewModel>((_, _) => CreateWordView());
            resources["PlaylistItemTemplate"] = new FuncDataTemplate<MediaItem>((_, _) => BuildPlaylistItemCard());
            resources["AboutCreditTemplate"] = new FuncDataTemplate<CreditEntry>((_, _) => BuildAboutCreditEntry());

            return resources;
        }

        private ControlTheme CreateToggleSwitchTheme()
        {
            // The theme swaps ToggleSwitch's template for a plain track and knob. The nested
            // styles below find the template's Borders by name, so renaming one in
            // BuildToggleSwitchTemplate silently drops its styling.
            var theme = new ControlTheme(typeof(ToggleSwitch));
            // Empty On and Off content keeps the switch from showing any text labels.
            theme.Setters.Add(new Setter(ToggleSwitch.OnContentProperty, ""));
            theme.Setters.Add(new Setter(ToggleSwitch.OffContentProperty, ""));
            theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            theme.Setters.Add(new Setter(ToggleSwitch.TemplateProperty,
                new FuncControlTemplate<ToggleSwitch>(BuildToggleSwitchTemplate)));

            // Nesting() anchors the selector on the themed ToggleSwitch itself, and Template()
            // reaches into the parts its template created.
            var checkedBounds = new Style(x => x.Nesting().Class(":checked").Template().OfType<Border>().Name("PART_SwitchKnobBounds"));
            checkedBounds.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF2563EB)));
            checkedBounds.Setters.Add(new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF2563EB)));
            theme.Children.Add(checkedBounds);

            var checkedKnob = new Style(x => x.Nesting().Class(":checked").Template().OfType<Border>().Name("KnobVisual"));
            checkedKnob.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)));
            // Worked numbers: the 40px track minus its 1px borders leaves 38px inside. A 14px knob
            // at left margin 21 ends at 35, leaving 3px on the right, which mirrors its 3px
            // unchecked left margin.
            checkedKnob.Setters.Add(new Setter(MarginProperty, new Thickness(21, 0, 0, 0)));
            theme.Children.Add(checkedKnob);

            // The hover look is excluded while checked, so pointing at a checked switch keeps the
            // checked fill.
            var hoverBounds = new Style(x => x.Nesting().Class(":pointerover").Not(y => y.Class(":checked")).Template().OfType<Border>().Name("PART_SwitchKnobBounds"));
            hoverBounds.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x40FFFFFF)));
            hoverBounds.Setters.Add(new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x30FFFFFF)));
            theme.Children.Add(hoverBounds);

            var disabledBounds = new Style(x => x.Nesting().Class(":disabled").Template().OfType<Border>().Name("PART_SwitchKnobBounds"));
            // Opacity compounds down the tree, and the knob sits inside this track. A disabled
            // knob therefore shows at 0.4 × 0.4 = 0.16 of full opacity.
            disabledBounds.Setters.Add(new Setter(OpacityProperty, 0.4));
            theme.Children.Add(disabledBounds);

            var disabledKnob = new Style(x => x.Nesting().Class(":disabled").Template().OfType<Border>().Name("KnobVisual"));
            disabledKnob.Setters.Add(new Setter(OpacityProperty, 0.4));
            theme.Children.Add(disabledKnob);

            return theme;
        }

        /// <summary>
        /// The switch's look: a rounded track (PART_SwitchKnobBounds) holding the knob
        /// (KnobVisual), which the theme's :checked style moves to the right.
        /// </summary>
        private static Control BuildToggleSwitchTemplate(ToggleSwitch toggle, INameScope scope)
        {
            // A 14px square with corner radius 7 draws as a circle. Left alignment makes the
            // knob's left Margin its horizontal position.
            var knob = new Border
            {
                Name = "KnobVisual",
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(7),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            }.RegisterInNameScope(scope);
            // The unchecked look is set at template priority, so the theme's :checked, hover and
            // disabled styles can override it.
            knob.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFF9CA3AF), Avalonia.Data.BindingPriority.Template);
            knob.SetValue(MarginProperty, new Thickness(3, 0, 0, 0), Avalonia.Data.BindingPriority.Template);
            // ToggleSwitch itself requires its two knob panels; the knob moves inside them.
            var movingKnobs = new Panel { Name = "PART_MovingKnobs", Children = { knob } }.RegisterInNameScope(scope);
            var switchKnob = new Panel { Name = "PART_SwitchKnob", Children = { movingKnobs } }.RegisterInNameScope(scope);

            // A corner radius of half the 20px height gives fully rounded ends. The 18px interior
            // height centers the 14px knob with 2px above and below.
            var track = new Border
            {
                Name = "PART_SwitchKnobBounds",
                Width = 40,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = switchKnob
            }.RegisterInNameScope(scope);
            // The track colors are set at template priority so the theme's :checked, hover and
            // disabled setters can take precedence over them.
            track.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x26FFFFFF), Avalonia.Data.BindingPriority.Template);
            track.SetValue(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x30FFFFFF), Avalonia.Data.BindingPriority.Template);
            return track;
        }

        // ═══════════════════════════════════════════════════════════════════
        // LIST REORDER - slide items from their previous position
        // ═══════════════════════════════════════════════════════════════════

        private static void AnimateListReorder(ListBox lb, Dictionary<Control, double> oldPositions)
        {
            // The caller records each control's old Y and then changes the list. This handler runs
            // on the next layout pass and unsubscribes first, so later layouts do not replay the
            // slide.
            void OnLayoutUpdated(object? s, EventArgs e)
            {
                lb.LayoutUpdated -= OnLayoutUpdated;
                foreach (var entry in oldPositions)
                {
                    var ctrl = entry.Key;
                    // Worked example: an item that was at Y 120 and now lays out at 60 gets delta
                    // 60. It is drawn 60px lower, back where it was, and then eases to 0.
                    double delta = entry.Value - ctrl.Bounds.Y;
                    // Shifts under half a pixel are not worth animating and are skipped.
                    if (Math.Abs(delta) < 0.5) continue;

                    // Clearing the transitions makes the jump back to the old position instant.
                    // Otherwise any transitions on RenderTransform would animate that jump too.
                    var savedTransitions = ctrl.Transitions;
                    ctrl.Transitions = null;
                    // InvariantCulture keeps the decimal point as '.', since a culture such as
                    // French would write ',' and the transform string would then not parse.
                    ctrl.RenderTransform = TransformOperations.Parse("translateY(" + delta.ToString(CultureInfo.InvariantCulture) + "px)");
                    // At Render priority the offset frame is laid down first. The transitions are
                    // restored before the transform returns to 0, so the return is what animates.
                    Dispatcher.UIThread.Post(() =>
                    {
                        ctrl.Transitions = savedTransitions;
                        ctrl.RenderTransform = TransformOperations.Parse("translateY(0px)");
                    }, DispatcherPriority.Render);
                }
            }

            // If no layout pass follows, the handler stays attached until one does.
            lb.LayoutUpdated += OnLayoutUpdated;
        }

        // ═══════════════════════════════════════════════════════════════════
        // LICENSE PANEL - activate key / retry verification
        // ═══════════════════════════════════════════════════════════════════

        private async void LicenseSubmit_Click(object? sender, RoutedEventArgs e)
        {
            // Without a view model there is nothing to activate or recheck, so the click is
            // ignored.
            if (_currentVm == null) return;
            var button = sender as Button;

            // One button serves two modes: retry mode rechecks the existing license, and otherwise
            // the typed key is activated.
            if (_licensePanelIsRetryMode)
            {
                // The same label goes to both calls so the button reads the same before and after
                // loading.
                SetButtonLoading(button, true, "Réessayer maintenant");
                var status = await _currentVm.RecheckLicenseNowAsync();
                SetButtonLoading(button, false, "Réessayer maintenant");

                // If the recheck succeeded, a 4-second success notice is shown and the panel
                // closes. Otherwise the panel is repopulated from the fresh status and the offline
                // message is shown.
                if (status.IsPro)
                {
                    _currentVm.AddNotification(
                        "Connexion rétablie — votre abonnement est de nouveau actif.",
                        NotificationType.Success,
                        autoHide: TimeSpan.FromSeconds(4));
                    CloseLicensePanel();
                }
                else
                {
                    PopulateActivationPanel(status);
                    var actionError = this.FindControl<TextBlock>("LicenseActionErrorText");
                    if (actionError != null)
                    {
                        actionError.Text = "Toujours hors ligne — la vérification vient d'échouer. Réessayez une fois reconnecté.";
                        actionError.IsVisible = true;
                    }
                }
                return;
            }

            var keyBox = this.FindControl<TextBox>("LicenseKeyBox");
            var errorText = this.FindControl<TextBlock>("LicenseErrorText");
            // A missing text box or null text becomes an empty key, which is passed to
            // ActivateLicenseAsync as is.
            string key = keyBox?.Text ?? "";

            SetButtonLoading(button, true, "Valider");
            // The earlier error is hidden and cleared before the request, so a stale message is
            // not visible while the button is loading.
            if (errorText != null)
            {
                errorText.IsVisible = false;
                errorText.Text = "";
            }

            var (success, error) = await _currentVm.ActivateLicenseAsync(key);
            SetButtonLoading(button, false, "Valider");

            if (success)
            {
                _currentVm.AddNotification(
                    "Licence activée — merci pour votre confiance !",
                    NotificationType.Success,
                    autoHide: TimeSpan.FromSeconds(4));
                CloseLicensePanel();
            }
            else if (errorText != null)
            {
                // A null error falls back to a generic message. If the error TextBlock is missing,
                // a failure shows nothing at all.
                errorText.Text = error ?? "Une erreur est survenue.";
                errorText.IsVisible = true;
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        // SPEECH - read the current subtitle aloud
        // ═══════════════════════════════════════════════════════════════════

        private async void SpeakCurrentSubtitle_Click(object? sender, RoutedEventArgs e)
        {
            // The subtitle is read only when DataContext is the main window view model.
            if (DataContext is not MainWindowViewModel vm) return;
            // The null-conditional chain yields null if there is no current item, active track or
            // loaded track. GetCurrent then picks the line for the current playback position.
            var current = vm.PlaylistVm.CurrentItem?.ActiveSubtitleTrack?.Track?.GetCurrent(vm.Position);
            if (current == null) return;
            // The line is spoken in the view model's source language.
            await vm.SpeakAsync(current.text, vm.LangueSource);
        }

        private async void SpeakCurrentSubtitleMenu_Click(object? sender, RoutedEventArgs e)
        {
            // This menu handler repeats the button handler, so both entry points speak the same
            // line at the same position.
            if (DataContext is not MainWindowViewModel vm) return;
            var current = vm.PlaylistVm.CurrentItem?.ActiveSubtitleTrack?.Track?.GetCurrent(vm.Position);
            if (current == null) return;
            await vm.SpeakAsync(current.text, vm.LangueSource);
        }
    }
}
