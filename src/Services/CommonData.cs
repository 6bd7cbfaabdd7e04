using NorreRio.Models;

namespace NorreRio.Services
{
    /// <summary>
    /// Application state read by the SQL-bridge send. The settings come from SettingsManager on
    /// each read, so a saved change is seen at once.
    /// </summary>
    public static class CommonData
    {
        public static AppSettings Settings => SettingsManager.LoadSettings();

        /// <summary>
        /// The local API's base URL without its trailing slash; callers append "/querysql".
        /// </summary>
        public static string LocalUri => (Settings.LocalApiUrl ?? "").TrimEnd('/');

        /// <summary>
        /// The roaming settings folder (%AppData%\NorreRio).
        /// </summary>
        public static string AppDataFolder => System.IO.Path.GetDirectoryName(SettingsManager.GetPreferredSavePath())!;

        public static string? DatabaseName => Settings.DatabaseName;

        /// <summary>
        /// A debug build posts to the staging phase, a release build to the live one.
        /// </summary>
#if DEBUG
        public static bool DebugMode => true;
#else
        public static bool DebugMode => false;
#endif

        /// <summary>
        /// The loaded job-details rows; null until a caller loads them.
        /// </summary>
        public static IEnumerable<JobDetailsItem>? JobDetailsItemSource { get; set; }
    }
}
