/*
 * Builds the visual for one clickable word in the overlay: a transparent button showing the bound
 * SurfaceForm text in near-white with a black outline. The outline comes from eight black copies
 * of the same text, each shifted slightly in a different direction, placed under the white copy.
 * The button's click-mode class and its enabled state both follow
 * DataContext.IsClickTranslationEnabled. Clicks go to OnWordLeftClick and pointer presses go to
 * OnWordRightClick.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NordaFen.Views;

public partial class OverlayWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// クリック可能な単語ボタン。黒い縁取りの上に白文字を重ねて表示する。
    /// </summary>
    private Control CreateWordView()
    {
        // The fill has alpha 00, so only the text is visible. A Panel stacks its children in
        // declaration order, so the white TextBlock, added last, draws above the black copies. The
        // copies are shifted by their left and top margins: four by 1.3 along one axis, and four
        // diagonally by 1 on both axes, which is about 1.41 away.
        var button = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            Padding = new Thickness(1, 0, 1, 0),
            Content = new Panel
            {
                Children =
                {
                    CreateOutlineText(new Thickness(-1.3, 0, 0, 0)),
                    CreateOutlineText(new Thickness(1.3, 0, 0, 0)),
                    CreateOutlineText(new Thickness(0, -1.3, 0, 0)),
                    CreateOutlineText(new Thickness(0, 1.3, 0, 0)),
                    CreateOutlineText(new Thickness(-1, -1, 0, 0)),
                    CreateOutlineText(new Thickness(1, -1, 0, 0)),
                    CreateOutlineText(new Thickness(-1, 1, 0, 0)),
                    CreateOutlineText(new Thickness(1, 1, 0, 0)),
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SurfaceForm"),
                        Foreground = new ImmutableSolidColorBrush(0xFFF9FAFB),
                        Effect = new DropShadowEffect
                        {
                            Color = Color.FromUInt32(0xFF000000),
                            BlurRadius = 3,
                            OffsetX = 0,
                            OffsetY = 0,
                            Opacity = 0.9,
                        },
                    },
                },
            },
        };

        button.Classes.Add("word-btn");
        // The class toggles with the window's DataContext.IsClickTranslationEnabled, found through the ancestor
        // Window rather than the word's own DataContext.
        button.BindClass("click-mode", new Binding("DataContext.IsClickTranslationEnabled")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        }, null);
        // The enabled state is found by element name "Root" in this window's name scope, so
        // turning translation off disables the button and stops its Click.
        button.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsClickTranslationEnabled")
        {
            ElementName = "Root",
            NameScope = new WeakReference<INameScope?>(Avalonia.Controls.NameScope.GetNameScope(this)),
        });
        button.Click += OnWordLeftClick;
        // PointerPressed is raised for every pointer button, not just one.
        button.PointerPressed += OnWordRightClick;

        return button;
    }

    // 縁取り用の黒文字（少しずらして重ねる）
    private static TextBlock CreateOutlineText(Thickness margin) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("SurfaceForm"),
        Foreground = new ImmutableSolidColorBrush(0xFF000000),
        Margin = margin,
    };

    /// <summary>
    /// Returns an empty vertical StackPanel with no children and no bindings.
    /// </summary>
    private static Control CreateWordViewKnown() => new StackPanel { Orientation = Orientation.Vertical };
}
