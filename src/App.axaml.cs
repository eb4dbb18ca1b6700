using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using NordaFen.Models;
using NordaFen.Services;
using NordaFen.ViewModels;
using NordaFen.Views;

namespace NordaFen
{
    /// <summary>
    /// Composition root: creates the services, the view model and the main window, restores and
    /// saves the preferences, and runs the licence check at start.
    /// </summary>
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var player = new PlayerService();
                var (vm, licenseManager) = Compose(player);
                var window = new MainWindow { DataContext = vm };
                vm.RequestFileOpen += window.OpenFile;
                // Applied once the window is open, so a restored playlist plays inside the video
                // view rather than in a window of libvlc's own.
                window.Opened += (_, _) => ApplyPreferences(vm, PreferencesManager.Load());
                desktop.MainWindow = window;

                desktop.Exit += (_, _) =>
                {
                    try { PreferencesManager.Save(CollectPreferences(vm)); } catch (Exception) { }
                    vm.Dispose();
                    player.Dispose();
                };

                _ = CheckLicenseAsync(vm, licenseManager, window);
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Joins the services around one helper-service client and returns the view model with the
        /// licence manager it uses.
        /// </summary>
        internal static (MainWindowViewModel Vm, LicenseManager LicenseManager) Compose(IPlayerService player)
        {
            var client = new PythonBackendClient();
            var subtitleService = new SubtitleService(client);
            var translateService = new TranslateServicePython(client, subtitleService);
            var licenseManager = new LicenseManager(client);
            var playlistVm = new PlaylistViewModel(new Playlist());
            var vm = new MainWindowViewModel(player, new SrtParser(), playlistVm, subtitleService, translateService, licenseManager);
            return (vm, licenseManager);
        }

        /// <summary>
        /// The licence check stays in force at every start: a status that is not Pro locks the
        /// paid features and opens the activation panel.
        /// </summary>
        internal static async Task CheckLicenseAsync(MainWindowViewModel vm, LicenseManager licenseManager, MainWindow? window)
        {
            var status = await licenseManager.ForceRecheckAsync();
            vm.ApplyLicenseStatus(status);
            if (!status.IsPro && window != null)
                await window.ShowActivationWindowAsync(status);
        }

        internal static void ApplyPreferences(MainWindowViewModel vm, AppPreferences prefs)
        {
            foreach (var path in prefs.PlaylistPaths)
                vm.PlaylistVm.AddMedia(path);
            var source = vm.LanguesSource.FirstOrDefault(l => l.Code == prefs.LanguageSource);
            if (source != null) vm.SelectedLangueSource = source;
            var target = vm.LanguesDisponibles.FirstOrDefault(l => l.Code == prefs.LanguageTarget);
            if (target != null) vm.SelectedLangueCible = target;
            vm.Volume = prefs.Volume;
            vm.Vitesse = prefs.Speed;
            vm.ShowRemainingDuration = prefs.ShowRemainingTime;
            vm.IsSubtitleVisible = prefs.IsSubtitleVisible;
        }

        internal static AppPreferences CollectPreferences(MainWindowViewModel vm) => new()
        {
            PlaylistPaths = vm.PlaylistVm.Items.Select(i => i.FilePath).ToList(),
            LanguageSource = vm.LangueSource,
            LanguageTarget = vm.LangueCible,
            Volume = vm.Volume,
            Speed = vm.Vitesse,
            ShowRemainingTime = vm.ShowRemainingDuration,
            IsSubtitleVisible = vm.IsSubtitleVisible,
        };
    }
}
