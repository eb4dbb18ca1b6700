/*
 * Builds, in code rather than markup, the visual trees for the window's playlist rows and credit
 * entries. Each row or entry binds its texts to the item in its DataContext and loads its icons
 * and font from the window's resources when it is built. Drag presses go to
 * OnPlaylistDragHandlePointerPressed and link clicks to OnAboutCreditLinkClick. Removing an item
 * goes through a command on the enclosing ListBox's view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using System.ComponentModel;

namespace NordaFen.Views
{
    public partial class OverlayWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The card's DataContext is one playlist item, so "Title" and the empty binding below both
        /// resolve against that item.
        /// </summary>
        private Control BuildPlaylistItemCard()
        {
            var card = new Border
            {
                Margin = new Thickness(8, 2, 8, 2),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 9, 10, 9),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // A fully transparent background rather than none keeps the whole card hit-testable,
            // so hover and clicks register across empty areas too. It is set at style priority,
            // so that the pointerover style below can replace it.
            card.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(Color.Parse("#00FFFFFF")), BindingPriority.Style);
            // This style sits in the card's own Styles, so it also reaches Border descendants such
            // as the drag handle, but the handle's locally set Background outranks it.
            card.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(Color.Parse("#10FFFFFF")))
                }
            });

            // The title column takes the leftover width, so a long title is trimmed with an
            // ellipsis instead of pushing the remove button out of the card.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            card.Child = grid;

            // The transparent background makes the whole padded area a drag target, not just the
            // icon's pixels. The -4 left margin cancels the 4 left padding, so the icon starts at
            // the card's 10 padding edge.
            var dragHandle = new Border
            {
                Background = new ImmutableSolidColorBrush(Color.Parse("#00FFFFFF")),
                Cursor = new Cursor(StandardCursorType.SizeAll),
                Padding = new Thickness(4, 4, 10, 4),
                Margin = new Thickness(-4, 0, 0, 0),
                Child = new ContentControl
                {
                    Content = this.FindResource("IconDragHandle"),
                    Width = 14,
                    Height = 14,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(dragHandle, 0);
            ToolTip.SetTip(dragHandle, "Glisser pour réordonner");
            // Direct plus Bubble means the handler sees presses on the handle itself and presses
            // that bubble up from its icon child.
            dragHandle.AddHandler(PointerPressedEvent, OnPlaylistDragHandlePointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            grid.Children.Add(dragHandle);

            var title = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Title"),
                Foreground = new ImmutableSolidColorBrush(Color.Parse("#D8F9FAFB")),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(title, 1);
            grid.Children.Add(title);

            var removeButton = new Button
            {
                Background = new ImmutableSolidColorBrush(Color.Parse("#00FFFFFF")),
                Foreground = new ImmutableSolidColorBrush(Color.Parse("#FF3A4B5C")),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4),
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(6),
                Cursor = new Cursor(StandardCursorType.Hand),
                [!Button.CommandProperty] = new Binding("DataContext.PlaylistVm.RemovePlaylistItemCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) }
                },
                [!Button.CommandParameterProperty] = new Binding(),
                Content = new ContentControl
                {
                    Content = this.FindResource("IconClose"),
                    Width = 11,
                    Height = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(removeButton, 2);
            grid.Children.Add(removeButton);

            return card;
        }

        /// <summary>
        /// Builds one credit row: a stack of name, license and source texts on the left and a link
        /// button on the right, with a 1px bottom border as the separator.
        /// </summary>
        private Control BuildAboutCreditEntry()
        {
            var entry = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(Color.Parse("#1AFFFFFF")),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 10, 0, 10),
                Margin = new Thickness(0, 0, 0, 4)
            };

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            entry.Child = grid;

            var lines = new StackPanel { Spacing = 2 };
            Grid.SetColumn(lines, 0);
            grid.Children.Add(lines);

            // A MaxWidth of 460 makes long names wrap instead of widening the star column. The two
            // lines below use the same cap.
            var firstLine = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name"),
                Foreground = new ImmutableSolidColorBrush(Color.Parse("#FFF9FAFB")),
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460
            };
            // The semi-bold family applies only when the resource resolves to a FontFamily.
            // Otherwise the name keeps the inherited font.
            if (this.FindResource("UIFontSemiBold") is FontFamily semiBold)
            {
                firstLine.FontFamily = semiBold;
            }
            lines.Children.Add(firstLine);

            lines.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("LicenseName"),
                Foreground = new ImmutableSolidColorBrush(Color.Parse("#FF9CA3AF")),
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460
            });

            lines.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("SourceUrl"),
                Foreground = new ImmutableSolidColorBrush(Color.Parse("#FF6B7280")),
                FontSize = 11,
                FontStyle = FontStyle.Italic,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460
            });

            // The button inherits the entry's DataContext, the credit item, and has no Command.
            // What a click does depends entirely on the handler added below.
            var linkButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Top,
                FontSize = 11,
                Foreground = new ImmutableSolidColorBrush(Color.Parse("#FF9CA3AF")),
                Content = "Voir le lien"
            };
            Grid.SetColumn(linkButton, 1);
            // The ctrl-btn class lets a shared style supply the button's remaining look.
            linkButton.Classes.Add("ctrl-btn");
            linkButton.AddHandler(Button.ClickEvent, OnAboutCreditLinkClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            grid.Children.Add(linkButton);

            return entry;
        }

        /// <summary>
        /// Returns an empty, bottom-aligned stack with 8 spacing. Static because it needs no window
        /// resources.
        /// </summary>
        private static StackPanel BuildAboutCreditsPanel()
        {
            return new StackPanel
            {
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Bottom
            };
        }
    }
}
