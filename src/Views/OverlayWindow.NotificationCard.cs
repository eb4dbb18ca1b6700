/*
 * Builds the overlay's notification card in code: a clickable bordered card holding three stacked
 * sections, each shown or hidden by a boolean binding on the card's inherited data context.
 * Titles, status, progress and language codes also bind to that data context. The queue button and
 * its count badge instead bind through the nearest ancestor Window's DataContext. Small helpers
 * turn packed ARGB values into brushes and look up icons and fonts by resource key from the
 * window. The card only fills in once it has a data context and sits under a Window.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NordaFen.Views
{
    public partial class OverlayWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The three sections go into one Grid with no row or column definitions, so they share a
        /// single cell. Which of them appear depends only on their IsVisible bindings.
        /// </summary>
        private Border BuildNotificationCard()
        {
            var card = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                MinWidth = 290,
                MaxWidth = 330,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            card.Classes.Add("glass-tooltip");
            // Listening on the bubble route as well as the direct one means taps on any child
            // element inside the card also reach OnNotificationTapped, not just taps on the border
            // itself.
            card.AddHandler(InputElement.TappedEvent, OnNotificationTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var content = new Grid();
            content.Children.Add(BuildTranscriptionSection());
            content.Children.Add(BuildTranslationSection());
            content.Children.Add(BuildMessageSection());
            card.Child = content;
            return card;
        }

        private StackPanel BuildTranscriptionSection()
        {
            var section = new StackPanel { Spacing = 8 };
            // A Binding without a source resolves against the DataContext inherited from the card,
            // so IsTranscriptionQueue is read from the notification object.
            section.Bind(Visual.IsVisibleProperty, new Binding("IsTranscriptionQueue"));

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            // The badge sets itself to column 0, the section title to column 1 and the queue
            // button to column 2. The star middle column lets the title take the remaining width.
            header.Children.Add(CreateIconBadge("IconMicrophone", 22, 7, 0x1A5B7CFA, 10, 8));
            header.Children.Add(CreateSectionTitle("Génération des sous-titres"));
            header.Children.Add(BuildQueueButton());
            section.Children.Add(header);

            // This status line is handed to CreateFileRow, which stacks it under the bound file
            // name.
            var status = CreateText(0xFF9CA3AF, 10.5);
            status.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            section.Children.Add(CreateFileRow(status));

            // This bar is hard-set to indeterminate, unlike the bar from CreateProgressRow, which
            // binds IsIndeterminate and Progress.
            section.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                Height = 4,
                CornerRadius = new CornerRadius(2),
                Foreground = CreateBrush(0xFF5B7CFA),
                Background = CreateBrush(0x1FFFFFFF)
            });
            return section;
        }

        private Grid BuildQueueButton()
        {
            // The container is exactly the button's 24x24 size, so the badge's top-right alignment
            // and -2 margins make it overhang the button's corner by 2 pixels.
            var container = new Grid { Width = 24, Height = 24 };
            Grid.SetColumn(container, 2);

            var button = new Button { Width = 24, Height = 24 };
            button.Classes.Add("ctrl-btn");
            ToolTip.SetTip(button, "Voir la file de transcription");
            // The command comes from the window's DataContext, not the notification's, through
            // CreateWindowBinding.
            button.Bind(Button.CommandProperty, CreateWindowBinding("OpenTranscriptionQueuePanelCommand"));
            button.Content = CreateIcon("IconQueueList", 10);
            container.Children.Add(button);

            // A 12x12 border with corner radius 6 draws as a circle. Turning off hit testing lets
            // clicks over the badge fall through to the button underneath.
            var badge = new Border
            {
                Background = CreateBrush(0xFF2563EB),
                CornerRadius = new CornerRadius(6),
                Width = 12,
                Height = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -2, -2, 0),
                IsHitTestVisible = false
            };
            badge.Bind(Visual.IsVisibleProperty, CreateWindowBinding("HasQueuedItems"));

            var count = new TextBlock
            {
                Foreground = CreateBrush(0xFFFFFFFF),
                FontSize = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            count.Bind(TextBlock.TextProperty, CreateWindowBinding("QueueCountText"));
            badge.Child = count;
            container.Children.Add(badge);
            return container;
        }

        private StackPanel BuildTranslationSection()
        {
            var section = new StackPanel { Spacing = 8 };
            section.Bind(Visual.IsVisibleProperty, new Binding("IsTranslationQueue"));

            // This header has only two columns, so unlike the transcription header it has no queue
            // button.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            header.Children.Add(CreateIconBadge("IconGlobe", 22, 7, 0x1A5B7CFA, 10, 8));
            header.Children.Add(CreateSectionTitle("Traduction en cours"));
            section.Children.Add(header);

            var detail = CreateText(0xFF9CA3AF, 10.5);
            // The detail line is fixed text here, whereas the transcription section binds its
            // detail to Subtitle.
            detail.Text = "Traduction des sous-titres";
            section.Children.Add(CreateFileRow(detail));

            var languages = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            // Source and target tags sit in columns 0 and 2 with the arrow centred in the star
            // column 1, so the arrow floats in whatever width the two codes leave.
            languages.Children.Add(CreateLanguageTag("LangueSourceCode", 0x14FFFFFF, 0xFF9CA3AF, 0));

            var arrow = new ContentControl
            {
                Content = this.FindResource("IconArrowRight"),
                Foreground = CreateBrush(0xFF4B5563),
                Width = 11,
                Height = 11,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(arrow, 1);
            languages.Children.Add(arrow);

            languages.Children.Add(CreateLanguageTag("LangueCibleCode", 0x1A5B7CFA, 0xFF93C5FD, 2));
            section.Children.Add(languages);

            section.Children.Add(CreateProgressRow());
            return section;
        }

        private StackPanel BuildMessageSection()
        {
            var section = new StackPanel { Spacing = 6 };
            // The text colour and the progress row's visibility both come from the notification's
            // Type, passed through converters looked up by key.
            section.Bind(Visual.IsVisibleProperty, new Binding("IsSimpleMessage"));

            var message = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            message.Bind(TextBlock.TextProperty, new Binding("Message"));
            message.Bind(TextBlock.ForegroundProperty, CreateTypeBinding("NotificationForegroundConverter"));
            section.Children.Add(message);

            var progress = CreateProgressRow();
            // The progress row in a general message shows only when the converter maps Type to
            // visible, so other kinds of message appear without a bar.
            progress.Bind(Visual.IsVisibleProperty, CreateTypeBinding("NotificationIsInfoConverter"));
            section.Children.Add(progress);
            return section;
        }

        /// <summary>
        /// The caller supplies the second text line, so the same row layout serves both the bound
        /// transcription status and the fixed translation text.
        /// </summary>
        private Grid CreateFileRow(TextBlock detail)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            row.Children.Add(CreateIconBadge("IconVideoFile", 34, 9, 0x14FFFFFF, 14, 9));

            var texts = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(texts, 1);

            var fileName = CreateText(0xFFF9FAFB, 12.5);
            fileName.Bind(TextBlock.TextProperty, new Binding("Title"));
            SetFont(fileName, "UIFontMedium");
            // With wrapping off and the card capped at 330 wide, long file names are cut with an
            // ellipsis instead of growing the card.
            fileName.TextTrimming = TextTrimming.CharacterEllipsis;
            fileName.TextWrapping = TextWrapping.NoWrap;
            texts.Children.Add(fileName);
            texts.Children.Add(detail);

            row.Children.Add(texts);
            return row;
        }

        private Grid CreateProgressRow()
        {
            // The bar takes the star column and the percentage text sizes to its content, so the
            // bar shrinks as the text widens.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var bar = new ProgressBar
            {
                Height = 4,
                CornerRadius = new CornerRadius(2),
                Foreground = CreateBrush(0xFF5B7CFA),
                Background = CreateBrush(0x1FFFFFFF),
                VerticalAlignment = VerticalAlignment.Center,
                Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        // Animating Value means a Progress change, say from 20 to 60, glides over
                        // 300 ms with a cubic ease-out instead of jumping.
                        Property = RangeBase.ValueProperty,
                        Duration = TimeSpan.FromMilliseconds(300),
                        Easing = new CubicEaseOut()
                    }
                }
            };
            Grid.SetColumn(bar, 0);
            bar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsIndeterminate"));
            bar.Bind(RangeBase.ValueProperty, new Binding("Progress"));
            row.Children.Add(bar);

            var text = CreateText(0xFF9CA3AF, 10.5);
            Grid.SetColumn(text, 1);
            text.Bind(TextBlock.TextProperty, new Binding("ProgressPercentText"));
            SetFont(text, "UIFontSemiBold");
            // The 8-pixel left margin keeps the percentage text apart from the end of the bar.
            text.Margin = new Thickness(8, 0, 0, 0);
            text.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(text);
            return row;
        }

        /// <summary>
        /// The column argument places the tag in the parent grid. Path names the data-context
        /// property shown as the tag's text.
        /// </summary>
        private Border CreateLanguageTag(string path, uint background, uint foreground, int column)
        {
            var tag = new Border
            {
                Background = CreateBrush(background),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(5, 2, 5, 2)
            };
            Grid.SetColumn(tag, column);

            var text = CreateText(foreground, 9.5);
            text.Bind(TextBlock.TextProperty, new Binding(path));
            SetFont(text, "UIFontSemiBold");
            tag.Child = text;
            return tag;
        }

        /// <summary>
        /// Spacing becomes only a right margin, separating the badge from whatever sits in the next
        /// column. The badge always puts itself in column 0, so callers lay it out leftmost.
        /// </summary>
        private Border CreateIconBadge(string iconKey, double size, double cornerRadius, uint background, double iconSize, double spacing)
        {
            var badge = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(cornerRadius),
                Background = CreateBrush(background),
                Margin = new Thickness(0, 0, spacing, 0),
                Child = CreateIcon(iconKey, iconSize)
            };
            Grid.SetColumn(badge, 0);
            return badge;
        }

        private ContentControl CreateIcon(string iconKey, double size)
        {
            // The content is whatever object is stored under the resource key, sized and centred
            // in a square of the given size.
            return new ContentControl
            {
                Content = this.FindResource(iconKey),
                Width = size,
                Height = size,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// The title always claims column 1, matching the headers where the icon badge is in column
        /// 0.
        /// </summary>
        private TextBlock CreateSectionTitle(string text)
        {
            var title = CreateText(0xFFF3F4F6, 12.5);
            Grid.SetColumn(title, 1);
            title.Text = text;
            SetFont(title, "UIFontSemiBold");
            title.VerticalAlignment = VerticalAlignment.Center;
            return title;
        }

        private static TextBlock CreateText(uint foreground, double fontSize)
        {
            // Static and free of resource lookups, so it needs no window instance.
            return new TextBlock { Foreground = CreateBrush(foreground), FontSize = fontSize };
        }

        private void SetFont(TextBlock text, string fontKey)
        {
            // The font comes from a window resource, so the family follows whatever the key
            // resolves to where the window looks it up.
            text.SetValue(TextBlock.FontFamilyProperty, this.FindResource(fontKey));
        }

        /// <summary>
        /// The converter is looked up by key and cast with "as", so a missing or wrong-typed
        /// resource yields a binding with no converter and the raw Type value is used directly.
        /// </summary>
        private Binding CreateTypeBinding(string converterKey)
        {
            return new Binding("Type") { Converter = this.FindResource(converterKey) as IValueConverter };
        }

        private static Binding CreateWindowBinding(string path)
        {
            // The path is prefixed so that, for example, "HasQueuedItems" becomes
            // "DataContext.HasQueuedItems" on the nearest ancestor Window. This bypasses the
            // notification's own data context.
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            };
        }

        private static IBrush CreateBrush(uint argb)
        {
            // The value is packed as 0xAARRGGBB. For example, 0x1FFFFFFF is white with alpha 0x1F
            // (31 of 255, about 12% opacity), used for faint track backgrounds.
            return new ImmutableSolidColorBrush(argb);
        }
    }
}
