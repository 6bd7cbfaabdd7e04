/*
 * Checks that suggestion, commendation and disciplinary rows move between the desktop client and
 * the portal client with their ids and stamps intact. Suggestions go both ways. A portal-only row
 * is written to the desktop with its portal id, and its new desktop id is read back through the id
 * map and sent to the portal. A desktop-only row is uploaded and then given its new portal id.
 * Commendations and disciplinary records go only from desktop to portal, and each upload is
 * followed by a desktop reset.
 */
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

/// <summary>
/// Joins the xUnit collection of the other sync classes, so they share one fixture and do not run
/// in parallel; each test uses its own company key so rows seeded by the others stay out of its
/// reads.
/// </summary>
[Collection(nameof(StandIns))]
public class EmployeeRecordSyncTests(StandIns s)
{
    private const string D = "D1";
    /// <summary>
    /// Stamp marks desktop-born rows and Later the portal-born one.
    /// </summary>
    private static readonly DateTime Stamp = new(2024, 6, 10, 7, 15, 0, DateTimeKind.Utc);
    private static readonly DateTime Later = new(2024, 6, 11, 13, 5, 0, DateTimeKind.Utc);

    [Fact]
    public async Task SuggestionsNewOnEitherSideAreLinkedByBothIdsAndTheFlagsClear()
    {
        const string c = "B_SUGG", e = "B_E8";
        s.OnPortal("employees", new { CompanyKey = c, DivisionKey = D, EmployeeKey = e });
        // Has a desktop id but no API_ID, so it exists only on the desktop.
        s.OnDesktop("suggestions", new Suggestion { CompanyKey = c, DivisionKey = D, EmployeeKey = e, Suggestions_ID = 51, SUGGESTION = "More light", SUGGESTIONS_Last_Modified = Stamp });
        // Has no Suggestions_ID, so it exists only on the portal.
        s.OnPortal("suggestions", new { CompanyKey = c, DivisionKey = D, EmployeeKey = e, SUGGESTION = "Less noise", last_modified = Later });

        var a = Assert.Single((await s.Desktop.GetSuggestion(c, D, "*"))!);
        var o = Assert.Single(await s.Portal.GetUnsyncedSuggestionsAsync(c, D, "*"));
        // Both stamps take the portal's last_modified, and API_ID takes the portal id that
        // GetSuggestionIdMapByApiIds looks up next.
        await s.Desktop.UpdateSuggestionsBatchAsync([new Suggestion
        {
            CompanyKey = o.CompanyKey, DivisionKey = o.DivisionKey, EmployeeKey = o.EmployeeKey, SUGGESTION = o.SUGGESTION,
            SUGGESTIONS_Last_Modified = o.last_modified, Online_SUGGESTIONS_Modified = o.last_modified, API_ID = o.id,
        }], "", "");
        // The map pairs the desktop id assigned on insert with the portal id and employee key.
        var map = Assert.Single(await s.Desktop.GetSuggestionIdMapByApiIds(c, D, [o.id!.Value]));
        Assert.Contains(await s.Portal.GetUnsyncedSuggestionsAsync(c, D, "*"), x => x.id == map.API_ID);
        // Sends the desktop id to the portal row named by API_ID, leaving that row with both ids;
        // the reset after it clears its flag.
        await s.Portal.UpdateSuggestionsAsync([new Suggestion
        {
            id = map.API_ID, Suggestions_ID = map.Suggestion_ID, EmployeeKey = map.EmployeeKey, SUGGESTION = o.SUGGESTION, last_modified = o.last_modified,
        }]);
        await s.Portal.ResetSuggestionsSyncAsync([new ResetOnlineSuggestions { API_ID = map.API_ID, last_modified = o.last_modified }]);

        // The desktop-born row goes up without a portal id, so its new portal row can only be
        // found by desktop id and employee.
        await s.Portal.UpdateSuggestionsAsync([new Suggestion
        {
            Suggestions_ID = a.Suggestions_ID, EmployeeKey = a.EmployeeKey, SUGGESTION = a.SUGGESTION, last_modified = a.SUGGESTIONS_Last_Modified,
        }]);
        var owner = Assert.Single(await s.Portal.GetUnsyncedSuggestionsAsync(c, D, "*"), x => x.Suggestions_ID == a.Suggestions_ID && x.EmployeeKey == e);
        a.API_ID = owner.id;
        a.Online_SUGGESTIONS_Modified = a.SUGGESTIONS_Last_Modified;
        await s.Desktop.UpdateSuggestionsBatchAsync([a], "", "");
        // Desktop flags are cleared only after the batch above has written the portal id back.
        await s.Desktop.ResetSuggestionsAsync(c, D);
        await s.Desktop.ResetSuggestionEmployeesAsync(c, D);

        Assert.Empty((await s.Desktop.GetSuggestion(c, D, "~"))!);
        Assert.Empty(await s.Portal.GetUnsyncedSuggestionsAsync(c, D, "~"));
        // Rows become (desktop id, portal id, text) and are sorted by text, so "Less noise" and
        // "More light" line up whatever order each side returns.
        var desktop = (await s.Desktop.GetSuggestion(c, D, "*"))!.Select(x => (x.Suggestions_ID, x.API_ID, x.SUGGESTION));
        var portal = (await s.Portal.GetUnsyncedSuggestionsAsync(c, D, "*")).Select(x => (x.Suggestions_ID, x.id, x.SUGGESTION));
        Assert.Equal(desktop.OrderBy(x => x.SUGGESTION), portal.OrderBy(x => x.SUGGESTION));
        // Two rows shows neither side made a duplicate.
        Assert.Equal(2, portal.Count());
    }

    [Fact]
    public async Task CommendationsAndDisciplinaryRecordsReachThePortalWithTheStampTheNextRunComparesAgainst()
    {
        const string c = "B_CONDUCT";
        s.OnDesktop("commendations", new Commendation { CompanyKey = c, DivisionKey = D, EmployeeKey = "B_E9", Commendation_ID = 61, DETAILS = "Calm", COMMENDATIONS_Last_Modified = Stamp });
        s.OnDesktop("disciplinarys", new Disciplinary { CompanyKey = c, DivisionKey = D, EmployeeKey = "B_E9", Disciplinary_ID = 71, OFFENCE = "Late", DISCIPLINARYS_Last_Modified = Stamp });

        var praise = Assert.Single((await s.Desktop.GetCommendation(c, D, "*"))!);
        Assert.Empty(await s.Portal.GetCommendationsAsync(c, D));
        // COMMENDATIONS_Last_Modified becomes the portal's last_modified, the stamp checked at the
        // end.
        await s.Portal.UpdateCommendationsAsync([new Commendation
        {
            CompanyKey = praise.CompanyKey, DivisionKey = praise.DivisionKey, EmployeeKey = praise.EmployeeKey,
            Commendation_ID = praise.Commendation_ID, DETAILS = praise.DETAILS, last_modified = praise.COMMENDATIONS_Last_Modified,
        }]);
        // Reset comes after the upload, so the flag clears only once the portal holds the row.
        await s.Desktop.ResetCommendationsAsync(c, D);
        var charge = Assert.Single((await s.Desktop.GetDisciplinary(c, D, "*"))!);
        Assert.Empty(await s.Portal.GetDisciplinarysAsync(c, D));
        await s.Portal.UpdateDisciplinarysAsync([new Disciplinary
        {
            CompanyKey = charge.CompanyKey, DivisionKey = charge.DivisionKey, EmployeeKey = charge.EmployeeKey,
            Disciplinary_ID = charge.Disciplinary_ID, OFFENCE = charge.OFFENCE, last_modified = charge.DISCIPLINARYS_Last_Modified,
        }]);
        await s.Desktop.ResetDisciplinarysAsync(c, D);

        Assert.Empty((await s.Desktop.GetCommendation(c, D, "~"))!);
        Assert.Empty((await s.Desktop.GetDisciplinary(c, D, "~"))!);
        var onlinePraise = Assert.Single(await s.Portal.GetCommendationsAsync(c, D));
        var onlineCharge = Assert.Single(await s.Portal.GetDisciplinarysAsync(c, D));
        Assert.Equal((61, "B_E9", "Calm", Stamp), (onlinePraise.Commendation_ID, onlinePraise.EmployeeKey, onlinePraise.DETAILS, onlinePraise.last_modified));
        Assert.Equal((71, "B_E9", "Late", Stamp), (onlineCharge.Disciplinary_ID, onlineCharge.EmployeeKey, onlineCharge.OFFENCE, onlineCharge.last_modified));
    }
}
