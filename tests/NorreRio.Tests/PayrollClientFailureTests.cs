/*
 * Checks how the desktop and portal helpers behave when requests fail. Reads against a base URL
 * ending in /nowhere/ come back as empty lists. Resets, uploads and deletes raise
 * HttpRequestException, which for resets carries the 404 status. A separate TinyServer built with
 * 500 drives the delete cases. The last test shows that deleting rows already gone completes
 * without throwing.
 */
using System.Net;
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

[Collection(nameof(StandIns))]
public class PayrollClientFailureTests(StandIns s)
{
    private const string D = "D1";
    /// <summary>
    /// Collects the message passed to the desktop helper's error callback; the upload test checks
    /// it.
    /// </summary>
    private readonly List<string> errors = new();

    /// <summary>
    /// Both helpers share the fixture's HttpClient. The desktop helper's last callback keeps only
    /// its third argument, the message.
    /// </summary>
    private MelreriaApiHelper DesktopNowhere() => new(s.Http, s.Server.BaseUrl + "/nowhere/", _ => { }, (_, _, message) => errors.Add(message));
    private FastapiAppHelper PortalNowhere() => new(s.Http, s.Server.BaseUrl + "/nowhere/", _ => { });

    [Fact]
    public async Task FetchesThatFailComeBackEmpty()
    {
        const string c = "C_FETCHFAIL";
        // Rows are seeded first, so an empty result can only come from the failed request, not
        // from a lack of data.
        s.OnDesktop("edcodes", new EDCodes { CompanyKey = c, DivisionKey = D, CODE = 1 });
        s.OnPortal("tran", new TranPostingOnlineDto { CompanyKey = c, DivisionKey = D, EmployeeKey = "E1", NUM = "1", YEARZ = 2024, MONTHZ = 3, CODE = 7 });
        var (desktop, portal) = (DesktopNowhere(), PortalNowhere());

        // Each fetch yields an empty list instead of an exception.
        Assert.Empty((await desktop.GetEDCodesAsync(c, D, "*"))!);
        Assert.Empty((await desktop.GetCompanyFilesAsync(c, D, "*"))!);
        Assert.Empty((await desktop.GetTranPostingsAsync(c, D, "*"))!);
        Assert.Empty(await portal.GetUnsyncedTranPostingsAsync(c, D, "*"));
        Assert.Empty(await portal.GetPostingGroupsAsync(c, D, "*"));
        Assert.Empty(await portal.GetDeletedBenefitPostingsAsync(c, D));
        Assert.Empty(await portal.GetPensionProvidersAsync(c, D, "*"));
    }

    [Fact]
    public async Task ResetsAndUploadsThatFailThrow()
    {
        const string c = "C_WRITEFAIL";
        var (desktop, portal) = (DesktopNowhere(), PortalNowhere());

        // The exception keeps the server's status, checked here to be NotFound.
        var reset = await Assert.ThrowsAsync<HttpRequestException>(() => desktop.ResetMasterDataAsync(c, D));
        Assert.Equal(HttpStatusCode.NotFound, reset.StatusCode);
        var divisions = await Assert.ThrowsAsync<HttpRequestException>(() => portal.DeleteUnusedDivisionsAsync(c));
        Assert.Equal(HttpStatusCode.NotFound, divisions.StatusCode);
        var lastSync = await Assert.ThrowsAsync<HttpRequestException>(() => portal.UpdateDivisionLastSyncAsync(c, D, "20240305_140709"));
        Assert.Equal(HttpStatusCode.NotFound, lastSync.StatusCode);

        // Batch uploads throw the same way.
        await Assert.ThrowsAsync<HttpRequestException>(() => portal.ResetBenefitPostingsSyncAsync([new PostingSyncResetDto { CompanyKey = c, DivisionKey = D, CODE = 5 }]));
        await Assert.ThrowsAsync<HttpRequestException>(() => portal.UpdateCurrencyAsync([new CurrencyOnlineDto { CompanyKey = c, DivisionKey = D, code = 9 }]));
        await Assert.ThrowsAsync<HttpRequestException>(() => portal.UpdateSuggestionsAsync([new Suggestion { Suggestions_ID = 4, EmployeeKey = "E1" }]));
        await Assert.ThrowsAsync<HttpRequestException>(() => desktop.UpdateTranPostingsBatchAsync([new TranPostings { CompanyKey = c, DivisionKey = D, CODE = 7 }], "db", "run"));
        // The desktop upload also reports through the error callback, with a message that mentions
        // tran postings.
        Assert.Contains(errors, e => e.Contains("tran postings"));
    }

    [Fact]
    public async Task DeletesThatFailThrow()
    {
        const string c = "C_DELFAIL";
        // await using disposes the 500 server when the test ends.
        await using var failing = new TinyServer(500);
        var portal = new FastapiAppHelper(s.Http, failing.Url, _ => { });
        Action<string> log = _ => { };
        Action<string, string, string> file = (_, _, _) => { };

        // Each delete takes no-op log and file callbacks and must still throw on the 500 answer.
        await Assert.ThrowsAsync<HttpRequestException>(() => portal.DeleteEmployeeAsync("E1", "", c, "", log, file));
        await Assert.ThrowsAsync<HttpRequestException>(() => portal.DeleteLeaveRecordAsync(c + "-L1", 1, "E1", "", c, "", log, file));
        await Assert.ThrowsAsync<HttpRequestException>(() => portal.DeleteAdvanceRecordAsync("", c, D, "E1", 2, "", log, file));
        await Assert.ThrowsAsync<HttpRequestException>(() => portal.DeleteContractAsync("", c, D, "E1", 3, "", log, file));
    }

    [Fact]
    public async Task DeletesOfRowsAlreadyGoneCountAsDone()
    {
        const string c = "C_DELGONE";
        s.OnDesktop("assignmentclients", new { CompanyKey = c, DivisionKey = D, id = 7 });
        s.OnPortal("assignment-statuses", new { CompanyKey = c, DivisionKey = D, Melreria_id = 3 });

        // The first delete returns true and the repeat returns false; neither throws.
        Assert.True(await s.Desktop.DeleteAssignmentClientAsync(c, D, 7));
        Assert.False(await s.Desktop.DeleteAssignmentClientAsync(c, D, 7));
        // Leave record "404" was never seeded, and the call still completes.
        await s.Desktop.DeleteLeaveRecordAsync(c, D, "404");
        await s.Portal.DeleteAssignmentStatusAsync(c, D, 3);
        // A second delete of the same status completes too, as does deleting a goal type that was
        // never seeded.
        await s.Portal.DeleteAssignmentStatusAsync(c, D, 3);
        await s.Portal.DeleteGoalTypeAsync(c, D, 12);

        Assert.Empty(s.DesktopRows("assignmentclients", c));
        Assert.Empty(s.PortalRows("assignment-statuses", c));
    }
}
