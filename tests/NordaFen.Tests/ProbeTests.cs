using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NordaFen.Services;
using NordaFen.Views;
using Xunit;

namespace NordaFen.Tests
{
    public class ProbeTests
    {
        [AvaloniaFact]
        public async Task Probe()
        {
            var player = new PlayerService();
            var (vm, lm) = App.Compose(player);
            var window = new MainWindow { DataContext = vm };
            window.Show();
            await TestMedia.Until(() => window.OwnedWindows.Count > 0);
            var overlay = (OverlayWindow)window.OwnedWindows[0];
            Assert.NotNull(overlay.FindControl<Border>("ControlBar"));
            var video = TestMedia.Video();
            vm.OpenAndPlay(video);
            await TestMedia.Until(() => vm.IsPlaying && vm.Position.TotalMilliseconds > 300);
            Assert.True(vm.Duration.TotalSeconds > 3);
        }
    }
}
