using NorreRio.Helpers;
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

public class StartupTests
{
    [Fact]
    public void SettingsGetAnIdentityAndSurviveASaveAndAServerIdChange()
    {
        var first = SettingsManager.LoadSettings();
        Assert.Matches("^[0-9A-F]{32}$", first.ServerId);
        Assert.False(string.IsNullOrWhiteSpace(first.MachineId));
        // The save path has to lie under the temporary profile folder that TestProfile sets up
        // before any test, so real user settings stay untouched.
        Assert.StartsWith(TestProfile.Folder, SettingsManager.GetPreferredSavePath());

        first.SyncIntervalMinutes = 45;
        first.RemoteApiUrl = "http://127.0.0.1:7080/portal/api";
        SettingsManager.SaveSettings(first);
        var loaded = SettingsManager.LoadSettings();
        Assert.Equal(first.ServerId, loaded.ServerId);
        Assert.Equal(first.MachineId, loaded.MachineId);
        Assert.Equal(45, loaded.SyncIntervalMinutes);
        Assert.Equal("http://127.0.0.1:7080/portal/api", loaded.RemoteApiUrl);

        // ChangeServerId has to replace the id on the object passed in and also persist it, so the
        // reload differs from the first id yet matches loaded's updated ServerId.
        SettingsManager.ChangeServerId(loaded);
        var changed = SettingsManager.LoadSettings();
        Assert.NotEqual(first.ServerId, changed.ServerId);
        Assert.Equal(loaded.ServerId, changed.ServerId);
    }

    [Fact]
    public async Task UpdateCheckWithoutAReachableFeedIsFalse()
    {
        var log = new List<string>();
        // In this environment the check returns false instead of throwing and logs a line starting
        // "Error checking for updates".
        Assert.False(await new UpdateChecker(log.Add).CheckForUpdatesAsync());
        Assert.Contains(log, l => l.StartsWith("Error checking for updates"));
    }
}
