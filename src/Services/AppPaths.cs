using System;
using System.IO;

namespace NordaFen.Services
{
    /// <summary>
    /// Where the program keeps its own files: a NordaFen folder in the user's application-data
    /// folder, created on first use.
    /// </summary>
    public static class AppPaths
    {
        public static string PreferencesFilePath
        {
            get
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "NordaFen");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "preferences.json");
            }
        }
    }
}
