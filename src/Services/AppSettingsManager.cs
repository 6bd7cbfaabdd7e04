using System.Configuration;

namespace NorreRio.Services
{
    /// <summary>
    /// The appSettings of the program's config file, the store SyncMode is read from too. A
    /// missing key gives null.
    /// </summary>
    public static class AppSettingsManager
    {
        public static string? GetValue(string key) => ConfigurationManager.AppSettings[key];
    }
}
