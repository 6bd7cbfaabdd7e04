using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace NorreRio.Helpers
{
    public class UpdateChecker
    {
        private const string UpdateJsonUrl = "https://updates.example/NorreRio/versionSync.json";
        private const string CurrentVersion = "3.1";
        private const string TempSetupFileName = "NorreRioSetup_Temp.exe";

        private readonly Action<string> _logActivity;

        public UpdateChecker(Action<string> logActivity)
        {
            // A null logger becomes a no-op, so no call below needs a null check.
            _logActivity = logActivity ?? ((_) => { });
        }

        /// <summary>
        /// Returns true only when the feed lists both a version and a url, and its version is
        /// higher than CurrentVersion. Network or parse errors return false.
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync()
        {
            try
            {
                using HttpClient client = new HttpClient();
                string jsonResponse = await client.GetStringAsync(UpdateJsonUrl);
                _logActivity("Fetched version info");
                var updateInfo = JsonSerializer.Deserialize<UpdateInfo>(jsonResponse,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (updateInfo == null || string.IsNullOrEmpty(updateInfo.version) || string.IsNullOrEmpty(updateInfo.url))
                {
                    _logActivity("No valid update information found.");
                    return false;
                }

                _logActivity($"Current version: {CurrentVersion}, Online version: {updateInfo.version}");
                // Compared as version numbers, so "10.0" is newer than "3.1". A version that does
                // not parse throws and is handled as a failed check below.
                if (Version.Parse(updateInfo.version) > Version.Parse(CurrentVersion))
                {
                    _logActivity("Newer version detected!");
                    return true;
                }
                else
                {
                    _logActivity("You are running the latest version.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logActivity($"Error checking for updates: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true only once the installer has been verified, saved and started. The caller
        /// then closes the app. Every failure returns false.
        /// </summary>
        public async Task<bool> DownloadAndInstallUpdateAsync()
        {
            try
            {
                using HttpClient client = new HttpClient();

                _logActivity("Starting update download...");

                // Fetch the update JSON again to get the download URL and checksum.
                string jsonResponse = await client.GetStringAsync(UpdateJsonUrl);
                // The feed is read again, so the url and checksum used are the current ones, not
                // those from the check.
                var updateInfo = JsonSerializer.Deserialize<UpdateInfo>(jsonResponse,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (updateInfo == null)
                {
                    _logActivity("Update information unavailable. Aborting.");
                    return false;
                }

                // Download the setup file
                _logActivity("Downloading setup file...");
                // A null url makes this call throw; the catch below turns that into false.
                byte[] fileBytes = await client.GetByteArrayAsync(updateInfo.url);

                // Verify the file checksum
                using (var sha256 = SHA256.Create())
                {
                    // BitConverter gives uppercase hex pairs joined by '-', so removing the dashes
                    // yields a 64-character hex string. Case is ignored when comparing.
                    string computedChecksum = BitConverter.ToString(sha256.ComputeHash(fileBytes)).Replace("-", "");
                    // A missing checksum never equals the hash, so it always aborts the install.
                    if (!string.Equals(computedChecksum, updateInfo.checksum, StringComparison.OrdinalIgnoreCase))
                    {
                        _logActivity("❌ Checksum mismatch! Update aborted.");
                        return false;
                    }
                }

                // Write it to the system temp folder
                string temporaryDirectory = Path.GetTempPath();
                string tempFilePath = Path.Combine(temporaryDirectory, TempSetupFileName);

                // If there's an old temp installer around, delete it first
                if (File.Exists(tempFilePath))
                {
                    // Failing to delete only logs. WriteAllBytesAsync overwrites an existing file
                    // anyway, and throws if the file is locked.
                    try { File.Delete(tempFilePath); }
                    catch { _logActivity("Warning: Could not delete old temp installer."); }
                }

                await File.WriteAllBytesAsync(tempFilePath, fileBytes);
                _logActivity("Saved installer successfully");

                // Launch the setup; the app then ends so the installer can do its thing.
                Process.Start(new ProcessStartInfo
                {
                    FileName = tempFilePath,
                    UseShellExecute = true
                });

                _logActivity("Launching installer...");
                _logActivity("Closing current application to allow update installation...");

                // Return true so caller knows to close the main app
                return true;
            }
            catch (Exception ex)
            {
                _logActivity($"Error during update: {ex.Message}");
                return false;
            }
        }
    }

    public class UpdateInfo
    {
        public string version { get; set; }
        public string url { get; set; }
        public string checksum { get; set; }
    }
}
