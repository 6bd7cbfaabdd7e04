using System.Globalization;
using Xunit;

namespace NorreRio.Tests;

[Collection(nameof(StandIns))]
public class RunEndSyncTests(StandIns s)
{
    [Fact]
    public async Task TheLastSyncTimeIsSavedOnlineAndTheNextSyncOnTheDesktop()
    {
        const string c = "C_SYNCTIME", d = "D1";
        var before = DateTime.Now.AddSeconds(-1);
        var syncDateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var lastSyncAt = new DateTime(2024, 3, 5, 14, 7, 9);

        await s.Portal.UpdateDivisionLastSyncAsync(c, d, syncDateTime);
        await s.Desktop.SaveApiPostingSyncTimeAsync(c, d, lastSyncAt, 15);

        var online = Assert.Single(s.PortalRows("divisions", c));
        var lastSync = DateTime.ParseExact((string)online["LastSync"]!, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        Assert.InRange(lastSync, before, DateTime.Now);
        var desktop = Assert.Single(s.DesktopRows("postingsynctimes", c));
        Assert.Equal(("2024-03-05T14:07:09", 15), ((string?)desktop["LastSyncAt"], (int)desktop["NextSyncDuration"]!));
    }
}
