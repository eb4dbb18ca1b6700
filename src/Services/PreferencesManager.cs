/*
 * Reads and writes the app preferences as JSON at one fixed path. Load returns default preferences
 * when the file is missing, unreadable, malformed or holds null; Save writes indented JSON and
 * lets any I/O error reach the caller.
 */
using System.IO;
using System.Text.Json;
using NordaFen.Models;

namespace NordaFen.Services
{
    public static class PreferencesManager
    {
        private static readonly string FilePath = AppPaths.PreferencesFilePath;

        public static AppPreferences Load()
        {
            if (!File.Exists(FilePath))
                return new AppPreferences();

            try
            {
                var json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<AppPreferences>(json) ?? new AppPreferences();
            }
            catch
            {
                return new AppPreferences();
            }
        }

        public static void Save(AppPreferences prefs)
        {
            var json = JsonSerializer.Serialize(prefs, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
    }
}
