/*
 * Tests two-way sync of notices and of the employees attached to notices, between the Desktop and
 * Portal clients of the shared StandIns fixture. Each test seeds one new row on each side. The
 * desktop row is pushed up with a null API_ID, the id the portal assigns is written back, and the
 * desktop flags are reset. The portal row is then pulled down, its portal flag is reset, and the
 * key the desktop assigned is echoed back up. Last, neither side may report changes, and both must
 * hold the same two rows.
 */
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

/// <summary>
/// xUnit gives every class in this collection one shared fixture instance, so seeded rows outlive a
/// test; each test uses its own company key to keep its rows apart.
/// </summary>
[Collection(nameof(StandIns))]
public class NoticeSyncTests(StandIns s)
{
    /// <summary>
    /// Division key for every row in this class.
    /// </summary>
    private const string D = "D1";
    /// <summary>
    /// Two distinct stamps let the final comparison show which side's timestamp each row kept.
    /// </summary>
    private static readonly DateTime Stamp = new(2024, 7, 1, 10, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime Later = new(2024, 7, 2, 12, 30, 0, DateTimeKind.Utc);

    [Fact]
    public async Task NoticesNewOnEitherSideAreLinkedByMessageIdAndOnlineIdAndTheFlagsClear()
    {
        const string c = "B_NOTICE";
        s.OnDesktop("notices", new Notices { CompanyKey = c, DivisionKey = D, MESSAGE_ID = 81, MESSAGE_SUBJECT = "Closure", MESSAGE = "Shut Friday", MESSAGE_Last_Modified = Stamp });
        s.OnPortal("notices", new { CompanyKey = c, DivisionKey = D, MESSAGE_SUBJECT = "Picnic", MESSAGE = "Bring food", last_modified = Later });

        // The tests treat "~" as the changed-rows filter and "*" as all rows, as the checks after
        // each reset show.
        var a = Assert.Single((await s.Desktop.GetNoticesAsync(c, D, "~"))!);
        // Before any upload the portal holds only its own notice, so this lookup with "*" finds
        // exactly one row.
        Assert.Single(await s.Portal.GetUnsyncedNoticesAsync(c, D, "*"));
        var o = Assert.Single(await s.Portal.GetUnsyncedNoticesAsync(c, D, "~"));
        // With API_ID null there is no portal row to match, so the upload adds one; the added row
        // is then found by MESSAGE_ID 81 to learn the id the portal gave it.
        await s.Portal.UpdateNoticesAsync([new Notices
        {
            CompanyKey = a.CompanyKey, DivisionKey = a.DivisionKey, MESSAGE_ID = a.MESSAGE_ID, MESSAGE_SUBJECT = a.MESSAGE_SUBJECT,
            MESSAGE = a.MESSAGE, API_ID = null, MESSAGE_Last_Modified = a.MESSAGE_Last_Modified,
        }]);
        var created = Assert.Single(await s.Portal.GetUnsyncedNoticesAsync(c, D, "*"), n => n.MESSAGE_ID == 81);
        // Writing the portal id and a matching online stamp onto the desktop row links the two
        // copies before the desktop flags are reset.
        a.API_ID = created.API_ID;
        a.Online_MESSAGE_Modified = a.MESSAGE_Last_Modified;
        await s.Desktop.AddNoticesBatchAsync([a], "", "");
        await s.Desktop.ResetNoticesAsync(c, D);

        // MESSAGE_ID ?? 0 sends zero when the portal row has no desktop id yet; the desktop then
        // gives it one, which the lookup below finds as MESSAGE_ID > 0.
        await s.Desktop.AddNoticesBatchAsync([new Notices
        {
            CompanyKey = o.CompanyKey, DivisionKey = o.DivisionKey, MESSAGE_ID = o.MESSAGE_ID ?? 0, MESSAGE_SUBJECT = o.MESSAGE_SUBJECT,
            MESSAGE = o.MESSAGE, MESSAGE_Last_Modified = o.MESSAGE_Last_Modified, Online_MESSAGE_Modified = o.MESSAGE_Last_Modified, API_ID = o.API_ID,
        }], "", "");
        // Clears the portal change flag for that API_ID, which is why the "~" check that follows
        // comes back empty.
        await s.Portal.ResetNoticesSyncAsync([new SyncResetApiID { CompanyKey = o.CompanyKey, DivisionKey = o.DivisionKey, API_ID = o.API_ID }]);
        Assert.Empty(await s.Portal.GetUnsyncedNoticesAsync(c, D, "~"));
        var local = Assert.Single((await s.Desktop.GetNoticesAsync(c, D, "*"))!, n => n.API_ID == o.API_ID && n.MESSAGE_ID > 0);
        // Sends the desktop-assigned MESSAGE_ID back under the same API_ID, so the portal row
        // holds both ids.
        await s.Portal.UpdateNoticesAsync([new Notices
        {
            CompanyKey = local.CompanyKey, DivisionKey = local.DivisionKey, API_ID = local.API_ID, MESSAGE_ID = local.MESSAGE_ID,
            MESSAGE_Last_Modified = local.MESSAGE_Last_Modified,
        }]);

        Assert.Empty((await s.Desktop.GetNoticesAsync(c, D, "~"))!);
        var desktop = (await s.Desktop.GetNoticesAsync(c, D, "*"))!.Select(n => (n.MESSAGE_ID, n.API_ID, n.MESSAGE_Last_Modified));
        var portal = (await s.Portal.GetUnsyncedNoticesAsync(c, D, "*")).Select(n => (n.MESSAGE_ID, n.API_ID, n.MESSAGE_Last_Modified));
        // Ordering both projections by MESSAGE_ID makes the check independent of row order; each
        // side must hold the same id pair and stamp for both notices.
        Assert.Equal(desktop.OrderBy(n => n.MESSAGE_ID), portal.OrderBy(n => n.MESSAGE_ID));
        Assert.Equal(2, portal.Count());
    }

    [Fact]
    public async Task NoticeEmployeesNewOnEitherSideAreLinkedThroughTheNoticeHeaderAndTheFlagsClear()
    {
        // The two employee keys sort as B_E10 before B_E11, which sets the order compared at the
        // end.
        const string c = "B_NOTEMP", sent = "B_E10", received = "B_E11";
        // Both employees exist on the portal before any notice-employee row names them.
        s.OnPortal("employees", new { CompanyKey = c, DivisionKey = D, EmployeeKey = sent });
        s.OnPortal("employees", new { CompanyKey = c, DivisionKey = D, EmployeeKey = received });
        // The header already carries API_ID 901, and the portal row below points at it through
        // NOTICE_ID 901, so the two sides can be matched through the header.
        s.OnDesktop("notices", new Notices { CompanyKey = c, DivisionKey = D, MESSAGE_ID = 91, API_ID = 901 });
        s.OnDesktop("notice_employees", new Notice_Employees { CompanyKey = c, DivisionKey = D, MESSAGE_ID = 91, EmployeeKey = sent, Melreria_id = 95, MESSAGE_EMPLOYEES_Last_Modified = Stamp });
        s.OnPortal("notice-employees", new { CompanyKey = c, DivisionKey = D, NOTICE_ID = 901, EmployeeKey = received, last_modified = Later });

        var header = Assert.Single((await s.Desktop.GetNoticesAsync(c, D, "*"))!);
        var a = Assert.Single((await s.Desktop.GetNoticeEmployeesAsync(c, D, "*"))!);
        var o = Assert.Single(await s.Portal.GetUnsyncedNoticeEmployeesAsync(c, D, "*"));
        // The link the rest of the test relies on: the portal row's NOTICE_ID equals the desktop
        // header's API_ID.
        Assert.Equal(header.API_ID, o.NOTICE_ID);
        // Uploads with a null API_ID under the header's portal id, so the portal adds a row; it is
        // found next by NOTICE_ID and the sent employee key.
        await s.Portal.UpdateNoticeEmployeesAsync([new Notice_Employees
        {
            CompanyKey = c, DivisionKey = D, NOTICE_ID = header.API_ID, MESSAGE_ID = a.MESSAGE_ID, EmployeeKey = a.EmployeeKey,
            API_ID = null, MESSAGE_EMPLOYEES_Last_Modified = a.MESSAGE_EMPLOYEES_Last_Modified, Melreria_id = a.Melreria_id,
        }]);
        var created = Assert.Single(await s.Portal.GetUnsyncedNoticeEmployeesAsync(c, D, "*"), n => n.NOTICE_ID == header.API_ID && n.EmployeeKey == sent);
        a.API_ID = created.API_ID;
        await s.Desktop.AddNoticeEmployeesBatchAsync([a], "", "");
        await s.Desktop.ResetNoticeEmployeesAsync(c, D);

        // The portal row carries only NOTICE_ID, so the desktop MESSAGE_ID comes from the header.
        await s.Desktop.AddNoticeEmployeesBatchAsync([new Notice_Employees
        {
            CompanyKey = c, DivisionKey = D, MESSAGE_ID = header.MESSAGE_ID, EmployeeKey = o.EmployeeKey, API_ID = o.API_ID,
            MESSAGE_EMPLOYEES_Last_Modified = o.MESSAGE_EMPLOYEES_Last_Modified, Online_MESSAGE_EMPLOYEES_Modified = o.MESSAGE_EMPLOYEES_Last_Modified,
        }], "", "");
        // The reset is keyed by API_ID and EmployeeKey.
        await s.Portal.ResetNoticeEmployeesSyncAsync([new SyncResetApiID { CompanyKey = c, DivisionKey = D, API_ID = o.API_ID, EmployeeKey = o.EmployeeKey }]);
        Assert.Empty(await s.Portal.GetUnsyncedNoticeEmployeesAsync(c, D, "~"));
        // Melreria_id > 0 picks out the id the desktop assigned to the downloaded row.
        var local = Assert.Single((await s.Desktop.GetNoticeEmployeesAsync(c, D, "*"))!, n => n.API_ID == o.API_ID && n.Melreria_id > 0);
        await s.Portal.UpdateNoticeEmployeesAsync([new Notice_Employees
        {
            CompanyKey = c, DivisionKey = D, API_ID = local.API_ID, MESSAGE_ID = local.MESSAGE_ID, Melreria_id = local.Melreria_id,
            MESSAGE_EMPLOYEES_Last_Modified = local.MESSAGE_EMPLOYEES_Last_Modified, EmployeeKey = local.EmployeeKey,
        }]);

        Assert.Empty((await s.Desktop.GetNoticeEmployeesAsync(c, D, "~"))!);
        var desktop = (await s.Desktop.GetNoticeEmployeesAsync(c, D, "*"))!.Select(n => (n.MESSAGE_ID, n.EmployeeKey, n.API_ID, n.Melreria_id));
        var portal = (await s.Portal.GetUnsyncedNoticeEmployeesAsync(c, D, "*")).Select(n => (n.MESSAGE_ID, n.EmployeeKey, n.API_ID, n.Melreria_id));
        Assert.Equal(desktop.OrderBy(n => n.EmployeeKey), portal.OrderBy(n => n.EmployeeKey));
        Assert.Equal(2, portal.Count());
    }
}
