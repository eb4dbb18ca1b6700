/*
 * Drives the overlay's help panel in a headless Avalonia window built by AppHarness. Each test
 * opens help by raising a Click on the title bar's "?" button, then finds controls by name and
 * checks whether they are visible. The first test covers opening over the scrim, shortcuts being
 * blocked while help is open, and the two ways of closing it. The second clicks every navigation
 * key and checks that only one section and one nav button are active each time. The third reads
 * the about section's version, its credit list and the licence text file in the test output
 * directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Xunit;

namespace NordaFen.Tests
{
    /// <summary>The help and about panel of the overlay.</summary>
    public class HelpJobTests
    {
        /// <summary>
        /// Each key names a pair of controls, a Button HelpNav_&lt;key&gt; and a Border
        /// HelpSection_&lt;key&gt;. The navigation test clicks them in this order, and Demarrage is
        /// expected to be the section shown on opening.
        /// </summary>
        private static readonly string[] Keys =
            { "Demarrage", "Lecture", "Playlist", "SousTitres", "TradClic", "TradContinue", "Double", "Langues", "Audio", "Raccourcis", "Depannage", "Infos", "APropos" };

        /// <summary>
        /// Finds the title bar button whose string Content equals the text, searching the TitleBar
        /// border's logical descendants. First throws if no button has that caption, so a renamed
        /// caption fails the test here.
        /// </summary>
        private static Button TitleButton(Window overlay, string text) =>
            overlay.FindControl<Border>("TitleBar")!.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);

        [AvaloniaFact]
        public async Task Help_opens_over_its_scrim_holds_the_shortcuts_and_closes()
        {
            using var app = new AppHarness();
            var overlay = await app.ShowAsync();
            var panel = overlay.FindControl<Border>("HelpPanel")!;
            // Raising ClickEvent runs the handler directly, with no pointer input, so the panel is
            // checked at once without waiting.
            TitleButton(overlay, "?").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.True(panel.IsVisible);
            Assert.True(overlay.FindControl<Border>("HelpScrim")!.IsVisible);

            // While help is open, shortcuts do nothing; Escape closes it.
            var volume = app.Vm.Volume;
            // Up raises the volume when help is closed; here the volume is compared with the value
            // saved just before the key.
            overlay.HandleExternalKeyDown(new KeyEventArgs { Key = Key.Up, RoutedEvent = InputElement.KeyDownEvent });
            Assert.Equal(volume, app.Vm.Volume);
            overlay.HandleExternalKeyDown(new KeyEventArgs { Key = Key.Escape, RoutedEvent = InputElement.KeyDownEvent });
            // Polls until the panel hides instead of asserting straight away.
            await TestMedia.Until(() => !panel.IsVisible);

            TitleButton(overlay, "?").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.True(panel.IsVisible);
            // The press carries a null pointer and a default position and modifiers, so closing
            // must not depend on where or how the scrim was pressed.
            overlay.FindControl<Border>("HelpScrim")!.RaiseEvent(new PointerPressedEventArgs(overlay, null!, overlay, default, 0, default, default));
            await TestMedia.Until(() => !panel.IsVisible);
        }

        [AvaloniaFact]
        public async Task Each_navigation_button_shows_only_its_section()
        {
            using var app = new AppHarness();
            var overlay = await app.ShowAsync();
            TitleButton(overlay, "?").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.True(overlay.FindControl<Border>("HelpSection_Demarrage")!.IsVisible);

            foreach (var key in Keys)
            {
                overlay.FindControl<Button>("HelpNav_" + key)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Where keeps the order of Keys, so matching a one-element array means the clicked
                // section is visible and every other section is hidden.
                Assert.Equal(new[] { key }, Keys.Where(k => overlay.FindControl<Border>("HelpSection_" + k)!.IsVisible));
                // The same check for the navigation buttons: only the clicked one carries the
                // "active" class.
                Assert.Equal(new[] { key }, Keys.Where(k => overlay.FindControl<Button>("HelpNav_" + k)!.Classes.Contains("active")));
            }

            var shortcuts = string.Join("\n", overlay.FindControl<Border>("HelpSection_Raccourcis")!
                .GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
            // Each entry is a substring check against all the section's TextBlock texts joined by
            // newlines; "M :" includes the colon, so an M inside another word does not pass.
            foreach (var key in new[] { "Espace", "←", "Ctrl+←", "↑", "M :", "F11", "Échap", "Ctrl+O", "Ctrl+I" })
                Assert.Contains(key, shortcuts);
        }

        [AvaloniaFact]
        public async Task About_shows_the_version_and_the_credits_once()
        {
            using var app = new AppHarness();
            var overlay = await app.ShowAsync();
            var help = TitleButton(overlay, "?");
            help.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The anchored pattern needs exactly three dot-separated digit groups after "Version
            // ", with nothing before or after.
            Assert.Matches(@"^Version \d+\.\d+\.\d+$", overlay.FindControl<TextBlock>("AboutVersionText")!.Text);
            var credits = overlay.FindControl<ItemsControl>("AboutCreditsList")!;
            // The count is read before help is closed and reopened; an equal count after reopening
            // shows the credits are filled once, not appended again on each opening.
            int count = credits.ItemCount;
            Assert.True(count > 10);

            overlay.HandleExternalKeyDown(new KeyEventArgs { Key = Key.Escape, RoutedEvent = InputElement.KeyDownEvent });
            await TestMedia.Until(() => !overlay.FindControl<Border>("HelpPanel")!.IsVisible);
            help.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(count, credits.ItemCount);

            overlay.FindControl<Button>("HelpNav_APropos")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Item containers exist only once the about section is shown and laid out, so the test
            // waits for the first one before reading its text.
            await TestMedia.Until(() => credits.ContainerFromIndex(0) != null);
            var first = credits.ContainerFromIndex(0)!.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            // The first credit's first three TextBlocks are, in order, its name, its licence and
            // its link.
            Assert.Equal(new[] { "faster-whisper", "MIT", "https://github.com/SYSTRAN/faster-whisper" }, first.Take(3));

            // File.ReadAllText throws if the licence file was not copied to the output directory,
            // which fails the test.
            var licences = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-LICENSES.txt"));
            Assert.Contains("LibVLCSharp / LibVLC", licences);
        }
    }
}
