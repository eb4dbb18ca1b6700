using System.Threading.Tasks;
using NordaFen.Services;

namespace NordaFen.ViewModels
{
    /// <summary>
    /// Reads the trial status from the helper service and sends activation keys to it. Declared in
    /// this namespace so that it wins over System.ComponentModel.LicenseManager in the view models.
    /// Until a check has run, nothing is unlocked.
    /// </summary>
    public class LicenseManager
    {
        private readonly PythonBackendClient _client;

        public LicenseManager(PythonBackendClient client)
        {
            _client = client;
        }

        public LicenseStatus CurrentStatus { get; private set; } = new();

        /// <summary>
        /// Asks the service again. An unreachable service answers (0, expired), so it counts as an
        /// ended trial.
        /// </summary>
        public async Task<LicenseStatus> ForceRecheckAsync()
        {
            var (daysLeft, expired) = await _client.GetLicenseStatusAsync();
            CurrentStatus = expired
                ? new LicenseStatus { State = LicenseState.TrialExpired, IsPro = false, TrialDaysLeft = 0 }
                : new LicenseStatus { State = LicenseState.Trial, IsPro = true, TrialDaysLeft = daysLeft };
            return CurrentStatus;
        }

        /// <summary>
        /// Returns (true, "") when the service accepted the key, otherwise false with the message
        /// to show under the key box.
        /// </summary>
        public async Task<(bool, string)> ActivateLicenseAsync(string key)
        {
            key = key?.Trim() ?? "";
            if (key.Length == 0) return (false, "Saisissez votre clé de licence.");

            var (activated, reachable) = await _client.ActivateLicenseAsync(key);
            if (!reachable)
                return (false, "Impossible de joindre le serveur pour vérifier. Vérifiez votre connexion puis réessayez.");
            if (!activated)
                return (false, "Clé invalide ou expirée. Vérifiez la saisie et réessayez.");

            CurrentStatus = new LicenseStatus { State = LicenseState.Licensed, IsPro = true };
            return (true, "");
        }
    }
}
