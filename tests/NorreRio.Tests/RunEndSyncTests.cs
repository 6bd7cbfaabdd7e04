/*
 * Checks that recording one sync time writes both the portal's division row and the desktop's
 * posting sync-time row for its own company key.
 */
using Xunit;

namespace NorreRio.Tests;

[Collection(nameof(StandIns))]
public class RunEndSyncTests(StandIns s)
{
    [Fact]
    public async Task TheLastSyncTimeIsSavedOnlineAndTheNextSyncOnTheDesktop()
    {
        const string c = "C_SYNCTIME", d = "D1";
        var lastSyncAt = new DateTime(2024, 3, 5, 14, 7, 9);

        // The portal takes the stamp as text, here "20240305_140709", yet the stored row is
        // expected to read back in ISO form.
        await s.Portal.UpdateDivisionLastSyncAsync(c, d, lastSyncAt.ToString("yyyyMMdd_HHmmss"));
        await s.Desktop.SaveApiPostingSyncTimeAsync(c, d, lastSyncAt, 15);

        var online = Assert.Single(s.PortalRows("divisions", c));
        Assert.Equal("2024-03-05T14:07:09", (string?)online["LastSync"]);
        var desktop = Assert.Single(s.DesktopRows("postingsynctimes", c));
        Assert.Equal(("2024-03-05T14:07:09", 15), ((string?)desktop["LastSyncAt"], (int)desktop["NextSyncDuration"]!));
    }
}
