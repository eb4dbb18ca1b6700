using System;
using System.Linq;
using System.Threading.Tasks;
using NordaFen.Services;
using NordaFen.ViewModels;
using NordaFen.Views;

namespace NordaFen.Tests
{
    /// <summary>The program as App joins it: real player, services and view model, main window with its overlay.</summary>
    public sealed class AppHarness : IDisposable
    {
        public PlayerService Player { get; } = new();
        public MainWindowViewModel Vm { get; }
        public LicenseManager LicenseManager { get; }
        public MainWindow? Window { get; private set; }
        public OverlayWindow? Overlay { get; private set; }

        public AppHarness()
        {
            (Vm, LicenseManager) = App.Compose(Player);
        }

        public async Task<OverlayWindow> ShowAsync()
        {
            Window = new MainWindow { DataContext = Vm };
            Vm.RequestFileOpen += Window.OpenFile;
            Window.Show();
            await TestMedia.Until(() => Window.OwnedWindows.Count > 0);
            Overlay = (OverlayWindow)Window.OwnedWindows.First();
            return Overlay;
        }

        public void Dispose()
        {
            Player.Stop();
            Window?.Close();
            Vm.Dispose();
            // The player is stopped but not disposed: LibVLC callbacks already posted to the UI
            // thread still touch it while later tests run.
        }
    }
}
