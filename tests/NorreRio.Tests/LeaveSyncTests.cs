/*
 * Checks leave sync between the desktop and portal clients. Leave balances go up with maternity
 * and paternity carry-forward summed. Leave days are uploaded, then reset against a copy time that
 * keeps later desktop changes flagged. A leave application made online is written to the desktop
 * and marked synced. Finally, the reset request is checked to send its copy time as whole UTC
 * seconds, using a local HTTP server that records request bodies.
 */
using System.Text.Json.Nodes;
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

[Collection(nameof(StandIns))]
public class LeaveSyncTests(StandIns s)
{
    private static readonly DateTime? T1 = new DateTime(2024, 3, 5, 14, 7, 9);

    [Fact]
    public async Task LeaveBalancesChangedOnTheDesktopReachThePortalAndTheFlagsClear()
    {
        const string c = "A_LB", d = "D1";
        var k = c + "_E1";
        // The employee is seeded on the portal first, as in each desktop-to-portal leave test
        // here.
        s.OnPortal("employees", new { CompanyKey = c, DivisionKey = d, EmployeeKey = k });
        s.OnDesktop("leavebals", new LeaveBalance { companyKey = c, divisionKey = d, employeeKey = k, yearz = 2024, monthz = 3, annual_Cfwd = 12.5f, maternity_Cfwd = 10, paternity_Cfwd = 5 });

        var changed = await s.Desktop.GetLeaveBalancesAsync(c, d, "~");
        // MaternityCfwd is maternity plus paternity carry-forward: 10 + 5 gives the 15.0 asserted
        // below.
        await s.Portal.UpdateLeaveBalancesAsync(changed.Select(b => new LeaveBalanceUpdate
        {
            EmployeeKey = b.employeeKey, Yearz = b.yearz, Monthz = b.monthz, AnnualCfwd = b.annual_Cfwd,
            MaternityCfwd = b.maternity_Cfwd + b.paternity_Cfwd, last_modified = T1,
        }).ToList());
        await s.Desktop.ResetLeaveBals(c, d);

        Assert.Empty(await s.Desktop.GetLeaveBalancesAsync(c, d, "~"));
        var o = Assert.Single(s.PortalRows("leave-balances", c));
        // Raw portal fields are cast from JSON nodes; 12.5 survives the float-to-double conversion
        // exactly.
        Assert.Equal((k, 2024, 3, 12.5, 15.0), ((string?)o["EmployeeKey"], (int)o["Yearz"]!, (int)o["Monthz"]!, (double)o["AnnualCfwd"]!, (double)o["MaternityCfwd"]!));
    }

    [Fact]
    public async Task LeaveChangedOnTheDesktopReachesThePortalAndOnlyRowsChangedAfterTheCopyTimeStayFlagged()
    {
        const string c = "A_LV", d = "D1";
        var k = c + "_E1";
        s.OnPortal("employees", new { CompanyKey = c, DivisionKey = d, EmployeeKey = k });
        s.OnDesktop("leavedays", new { CompanyKey = c, DivisionKey = d, EmployeeKey = k, num = "001", Melreria_id = 5, LeaveType = "ANNUAL", Days = 3, Leave_Last_Modified = T1 });

        var local = await s.Desktop.GetLeaveRecordsAsync(c, d, "*");
        Assert.Empty(await s.Portal.GetUnsyncedLeaveRecordsAsync(c, d, "*"));
        // Taken before the upload and passed to the reset, it separates rows that were sent from
        // rows changed afterwards.
        var copiedTime = DateTime.UtcNow;
        await s.Portal.UpdateLeaveRecordsAsync(local.Select(a => new LeaveRecord
        {
            Yearx = a.Yearx, Period = a.Period, num = a.num, EmployeeKey = a.EmployeeKey, LeaveType = a.LeaveType,
            Melreria_id = a.Melreria_id, Api_id = a.Api_id, Days = a.Days, last_modified = a.Leave_Last_Modified,
        }).ToList());
        // A desktop row stamped two seconds after the copy time, which was not part of the upload.
        s.OnDesktop("leavedays", new { CompanyKey = c, DivisionKey = d, EmployeeKey = k, Melreria_id = 6, Leave_Last_Modified = copiedTime.AddSeconds(2) });
        // Clears flags only on rows not changed after copiedTime, so row 6 stays in the
        // changed-only read.
        await s.Desktop.ResetLeaveDaysAsync(c, d, 0, copiedTime);

        Assert.Equal(6, Assert.Single(await s.Desktop.GetLeaveRecordsAsync(c, d, "~")).Melreria_id);
        var online = Assert.Single(await s.Portal.GetUnsyncedLeaveRecordsAsync(c, d, "*"));
        Assert.Equal((k, 5, "ANNUAL", T1), (online.EmployeeKey, online.Melreria_ID, online.LeaveType, online.last_modified));

        // The record added straight to the portal keeps the T1 it was given as last_modified.
        await s.Portal.AddLeaveRecordAsync(new LeaveRecord { EmployeeKey = k, LeaveType = "SICK", Melreria_id = 7, last_modified = T1 });
        Assert.Equal(T1, (await s.Portal.GetUnsyncedLeaveRecordsAsync(c, d, "*")).Single(a => a.Melreria_ID == 7).last_modified);
    }

    [Fact]
    public async Task LeaveAppliedForOnlineIsWrittenToTheDesktopAndMarkedSynced()
    {
        const string c = "A_LA", d = "D1";
        var k = c + "_E1";
        s.OnPortal("leave", new { CompanyKey = c, DivisionKey = d, EmployeeKey = k, Staffno = "001", LeaveType = "SICK", Yearx = 2024, Period = 3, last_modified = T1 });

        var online = Assert.Single(await s.Portal.GetUnsyncedLeaveRecordsAsync(c, d, "~"));
        Assert.Empty(await s.Desktop.GetLeaveRecordsAsync(c, d, "~"));
        // The portal id goes in id and its stamp in last_modified; the desktop stores them as
        // Api_id and Online_Leave_Modified and assigns its own Melreria_id.
        await s.Desktop.AddLeaveApplicationAsync(new LeaveApplication
        {
            Yearx = online.Yearx, Period = online.Period, Staffno = online.Staffno, LeaveType = online.LeaveType, CompanyKey = c, DivisionKey = d,
            EmployeeKey = online.EmployeeKey, id = online.id, Melreria_ID = online.Melreria_ID, last_modified = online.last_modified,
        }, "", "");
        // After the desktop write, the portal row is marked synced by its id, which empties the
        // portal's changed-only read.
        await s.Portal.SetLeaveApplicationsSyncedAsync(online.id!);

        Assert.Empty(await s.Portal.GetUnsyncedLeaveRecordsAsync(c, d, "~"));
        Assert.Empty(await s.Desktop.GetLeaveRecordsAsync(c, d, "~"));
        var local = Assert.Single(await s.Desktop.GetLeaveRecordsAsync(c, d, "*"));
        Assert.Equal((k, online.id, "SICK", T1), (local.EmployeeKey, local.Api_id, local.LeaveType, local.Online_Leave_Modified));
        Assert.True(local.Melreria_id > 0);
    }

    [Fact]
    public async Task LeaveResetSendsTheCopyTimeInWholeUtcSeconds()
    {
        // await using disposes the local server when the test ends; it keeps each request body it
        // receives.
        await using var desktop = new TinyServer(200);
        // The client targets that server; its two callbacks do nothing here.
        var client = new MelreriaApiHelper(s.Http, desktop.Url, _ => { }, (_, _, _) => { });

        await client.ResetLeaveDaysAsync("A_LR", "D1", 0, new DateTime(2024, 3, 5, 14, 7, 9, 654, DateTimeKind.Utc));

        var body = JsonNode.Parse(Assert.Single(desktop.Bodies))!;
        // The 654 milliseconds are dropped and the time ends in Z, while melreria_id goes out as
        // the 0 passed in.
        Assert.Equal(("2024-03-05T14:07:09Z", 0), ((string?)body["copied_time"], (int)body["melreria_id"]!));
    }
}
