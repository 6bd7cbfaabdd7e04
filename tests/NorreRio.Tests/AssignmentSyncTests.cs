using System.Text.Json.Nodes;
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

[Collection(nameof(StandIns))]
public class AssignmentSyncTests(StandIns s)
{
    private const string D = "D1";
    /// <summary>
    /// Two distinct UTC times let an assertion tell which side's timestamp a row kept: Stamp for
    /// rows made on the desktop, Later for rows made online and for writes back to the desktop.
    /// </summary>
    private static readonly DateTime Stamp = new(2024, 5, 6, 8, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime Later = new(2024, 5, 7, 16, 45, 0, DateTimeKind.Utc);

    /// <summary>
    /// Packs a portal row into "id:value:time" with the sortable "s" format, so one Assert.Equal
    /// checks the desktop id, the field and the timestamp together; Melreria_id 4, GRADE "A" and
    /// Stamp give "4:A:2024-05-06T08:00:00".
    /// </summary>
    private static string Row(JsonObject r, string field) => $"{r["Melreria_id"]}:{r[field]}:{(DateTime?)r["last_modified"]:s}";

    [Fact]
    public async Task StatusesTypesVehiclesAndGoalGradesChangedOnTheDesktopReachThePortalAndTheFlagsClear()
    {
        const string c = "B_LISTS";
        s.OnDesktop("assignmentstatus", new AssignmentStatus { CompanyKey = c, DivisionKey = D, ID = 1, ASSIGNMENT_STATUS = "Open", ASSIGNMENT_STATUS_LAST_MODIFIED = Stamp });
        s.OnDesktop("assignmenttypes", new AssignmentType { CompanyKey = c, DivisionKey = D, ID = 2, ASSIGNMENT_TYPE = "Delivery", ASSIGNMENT_TYPE_LAST_MODIFIED = Stamp });
        s.OnDesktop("assignmentvehicles", new AssignmentVehicle { CompanyKey = c, DivisionKey = D, ID = 3, VEHICLE_REG = "KDA 123", ASSIGNMENT_VEHICLE_LAST_MODIFIED = Stamp });
        s.OnDesktop("employeegoalgrades", new EmployeeGoalGrade { CompanyKey = c, DivisionKey = D, ID = 4, GRADE = "A", GOAL_GRADES_LAST_MODIFIED = Stamp });

        // Each table is pushed before its desktop reset, so the flags are cleared only once the
        // portal has the rows; the goal-grade getter returns a nullable list, hence the !.
        await s.Portal.UpdateEmployeeGoalGradesAsync((await s.Desktop.GetEmployeeGoalGrades(c, D, "~"))!);
        await s.Desktop.ResetEmployeeGoalGradesAsync(c, D);
        await s.Portal.UpdateAssignmentStatusAsync(await s.Desktop.GetAssignmentStatus(c, D, "~"));
        await s.Desktop.ResetAssignmentStatusAsync(c, D);
        await s.Portal.UpdateAssignmentTypesAsync(await s.Desktop.GetAssignmentTypes(c, D, "~"));
        await s.Desktop.ResetAssignmentTypesAsync(c, D);
        await s.Portal.UpdateAssignmentVehiclesAsync(await s.Desktop.GetAssignmentVehicles(c, D, "~"));
        await s.Desktop.ResetAssignmentVehiclesAsync(c, D);

        // After the resets "~" finds nothing on the desktop, while the portal holds exactly one
        // row per table, with the desktop ID as Melreria_id and the desktop's timestamp.
        Assert.Empty((await s.Desktop.GetEmployeeGoalGrades(c, D, "~"))!);
        Assert.Empty(await s.Desktop.GetAssignmentStatus(c, D, "~"));
        Assert.Empty(await s.Desktop.GetAssignmentTypes(c, D, "~"));
        Assert.Empty(await s.Desktop.GetAssignmentVehicles(c, D, "~"));
        var at = $":{Stamp:s}";
        Assert.Equal("4:A" + at, Row(Assert.Single(s.PortalRows("employee-goal-grades", c)), "GRADE"));
        Assert.Equal("1:Open" + at, Row(Assert.Single(s.PortalRows("assignment-statuses", c)), "ASSIGNMENT_STATUS"));
        Assert.Equal("2:Delivery" + at, Row(Assert.Single(s.PortalRows("assignment-types", c)), "ASSIGNMENT_TYPE"));
        Assert.Equal("3:KDA 123" + at, Row(Assert.Single(s.PortalRows("assignment-vehicles", c)), "VEHICLE_REG"));
    }

    [Fact]
    public async Task AssignmentClientsNewOnEitherSideCrossOverAndTheOnlineOneGetsItsDesktopId()
    {
        const string c = "B_ACLI";
        s.OnDesktop("assignmentclients", new AssignmentClient { CompanyKey = c, DivisionKey = D, ID = 5, CLIENT_NAME = "Acme", ACTIVE = true, ASSIGNMENT_CLIENTS_LAST_MODIFIED = Stamp });
        // The online client has no Melreria_id yet; it gets one only after the desktop stores it
        // and the portal reset hands the desktop ID back.
        s.OnPortal("assignment-clients", new { CompanyKey = c, DivisionKey = D, CLIENT_NAME = "Bolt", ACTIVE = true, last_modified = Later });

        Assert.Single(await s.Desktop.GetAssignmentClients(c, D, "~"));
        var o = Assert.Single(await s.Portal.GetUnsyncedAssignmentClientsAsync(c, D, "~"));
        // ID comes from the online row's Melreria_id, which is unset here, so the desktop gives
        // the client a new ID; API_ID keeps the link to the portal row.
        await s.Desktop.UpdateAssignmentClientsBatchAsync([new AssignmentClient
        {
            ID = o.Melreria_id, API_ID = o.ID, CompanyKey = c, DivisionKey = D, CLIENT_NAME = o.CLIENT_NAME, ACTIVE = o.ACTIVE,
            ASSIGNMENT_CLIENTS_LAST_MODIFIED = Later, ONLINE_ASSIGNMENT_CLIENTS_MODIFIED = Later,
        }], "", "");
        // The new desktop ID is read back rather than assumed. Both Acme and Bolt are still
        // flagged on the desktop, so the push below sends both clients to the portal.
        var refreshed = await s.Desktop.GetAssignmentClients(c, D, "~");
        var local = Assert.Single(refreshed, r => r.API_ID == o.ID && r.ID > 0);
        await s.Portal.UpdateAssignmentClientsAsync(refreshed);
        // Hands the portal the desktop ID its Bolt row got; this clears the portal's flag, so its
        // "~" query comes back empty below.
        await s.Portal.ResetAssignmentClientsSyncAsync([new AssignmentClientSyncReset { CompanyKey = c, DivisionKey = D, API_ID = o.ID!.Value, Melreria_id = local.ID }]);
        await s.Desktop.ResetAssignmentClientsAsync(c, D);

        Assert.Empty(await s.Portal.GetUnsyncedAssignmentClientsAsync(c, D, "~"));
        Assert.Empty(await s.Desktop.GetAssignmentClients(c, D, "~"));
        // "*" also returns rows whose flags were cleared, so both clients can be checked: Acme
        // under desktop ID 5 with Stamp, Bolt under its new desktop ID.
        var online = await s.Portal.GetUnsyncedAssignmentClientsAsync(c, D, "*");
        Assert.Contains(online, r => r.Melreria_id == 5 && r.CLIENT_NAME == "Acme" && r.last_modified == Stamp);
        Assert.Contains(online, r => r.Melreria_id == local.ID && r.CLIENT_NAME == "Bolt");
    }

    [Fact]
    public async Task WorkAssignmentsCrossOverWithTheOnlineClientTurnedIntoItsDesktopId()
    {
        const string c = "B_WORK";
        // OnPortal returns the stored row, so the portal's own id for the client becomes the
        // CLIENT of the online work assignment; Melreria_id 6 is that client's desktop ID.
        var client = s.OnPortal("assignment-clients", new { CompanyKey = c, DivisionKey = D, Melreria_id = 6, CLIENT_NAME = "Acme" });
        // The desktop work assignment names the client by its desktop ID 6, while the online one
        // names it by the portal's id.
        s.OnDesktop("workassignments", new WorkAssignment { CompanyKey = c, DivisionKey = D, ID = 11, EmployeeKey = "B_E3", ASSIGNMENT = "Fit desks", CLIENT = 6, WORK_ASSIGNMENTS_LAST_MODIFIED = Stamp });
        s.OnPortal("work-assignments", new { CompanyKey = c, DivisionKey = D, EmployeeKey = "B_E4", ASSIGNMENT = "Site visit", CLIENT = (int)client["id"]!, last_modified = Later });

        var a = Assert.Single(await s.Desktop.GetWorkAssignments(c, D, "*"));
        var o = Assert.Single(await s.Portal.GetUnsyncedWorkAssignmentsAsync(c, D, "*"));
        // Turns the online CLIENT, a portal id, into the desktop ID by finding that client among
        // the portal clients and taking its Melreria_id, which is 6 here.
        var clientId = Assert.Single(await s.Portal.GetUnsyncedAssignmentClientsAsync(c, D, "*"), x => x.ID == o.CLIENT).Melreria_id;
        // The portal side is checked on last_modified, so the desktop timestamp is copied into it
        // before the push; the final assertion expects Stamp there.
        a.last_modified = a.WORK_ASSIGNMENTS_LAST_MODIFIED;
        await s.Portal.UpdateWorkAssignmentsAsync([a]);
        await s.Desktop.ResetWorkAssignmentsAsync(c, D);
        // This write comes after the desktop reset, yet "~" is still empty below, so a row written
        // from the portal arrives without the changed flag.
        await s.Desktop.UpdateWorkAssignmentsBatchAsync([new WorkAssignment
        {
            ID = o.Melreria_id, API_ID = o.ID, CompanyKey = c, DivisionKey = D, EmployeeKey = o.EmployeeKey, ASSIGNMENT = o.ASSIGNMENT,
            CLIENT = clientId, WORK_ASSIGNMENTS_LAST_MODIFIED = Later, ONLINE_WORK_ASSIGNMENTS_MODIFIED = Later,
        }], "", "");
        await s.Portal.ResetWorkAssignmentsSyncAsync([new WorkAssignmentSyncReset { CompanyKey = c, DivisionKey = D, API_ID = o.ID!.Value, Melreria_id = o.Melreria_id }]);

        Assert.Empty(await s.Portal.GetUnsyncedWorkAssignmentsAsync(c, D, "~"));
        Assert.Empty(await s.Desktop.GetWorkAssignments(c, D, "~"));
        var down = Assert.Single(await s.Desktop.GetWorkAssignments(c, D, "*"), r => r.API_ID == o.ID);
        // The row pulled down keeps the online employee and assignment, but its CLIENT is now the
        // desktop ID 6 rather than the portal id.
        Assert.Equal(("B_E4", "Site visit", 6), (down.EmployeeKey, down.ASSIGNMENT, down.CLIENT));
        Assert.Contains(await s.Portal.GetUnsyncedWorkAssignmentsAsync(c, D, "*"),
            r => r.Melreria_id == 11 && r.EmployeeKey == "B_E3" && r.CLIENT == 6 && r.last_modified == Stamp);
    }

    [Fact]
    public async Task WorkAssignmentsAndClientsDeletedOnlineLeaveTheDesktopAndTheirMarkersClear()
    {
        const string c = "B_ADEL";
        // The markers name these desktop rows by Melreria_id 12 and 7; each desktop delete answers
        // true because the row exists, and only then is its marker cleared.
        s.OnDesktop("workassignments", new WorkAssignment { CompanyKey = c, DivisionKey = D, ID = 12, ASSIGNMENT = "Gone" });
        s.OnDesktop("assignmentclients", new AssignmentClient { CompanyKey = c, DivisionKey = D, ID = 7, CLIENT_NAME = "Gone" });
        s.OnPortal("deleted-work-assignments", new { CompanyKey = c, DivisionKey = D, Melreria_id = 12 });
        s.OnPortal("deleted-assignment-clients", new { CompanyKey = c, DivisionKey = D, Melreria_id = 7 });

        var work = Assert.Single(await s.Portal.GetDeletedWorkAssignmentsAsync(c, D));
        Assert.True(await s.Desktop.DeleteWorkAssignmentAsync(c, D, work.Melreria_id));
        await s.Portal.DeleteDeletedWorkAssignmentAsync(c, D, work.Melreria_id);
        var client = Assert.Single(await s.Portal.GetDeletedAssignmentClientsAsync(c, D));
        Assert.True(await s.Desktop.DeleteAssignmentClientAsync(c, D, client.Melreria_id));
        await s.Portal.DeleteDeletedAssignmentClientAsync(c, D, client.Melreria_id);

        Assert.Empty(s.DesktopRows("workassignments", c));
        Assert.Empty(s.DesktopRows("assignmentclients", c));
        Assert.Empty(await s.Portal.GetDeletedWorkAssignmentsAsync(c, D));
        Assert.Empty(await s.Portal.GetDeletedAssignmentClientsAsync(c, D));
    }

    [Fact]
    public async Task DeletingAWorkAssignmentOrClientTheDesktopDoesNotHoldAnswersFalseAndTheMarkerStays()
    {
        // No desktop rows exist for this company, so both deletes answer false; the markers are
        // never cleared and must still be there, still carrying ids 13 and 8.
        const string c = "B_A404";
        s.OnPortal("deleted-work-assignments", new { CompanyKey = c, DivisionKey = D, Melreria_id = 13 });
        s.OnPortal("deleted-assignment-clients", new { CompanyKey = c, DivisionKey = D, Melreria_id = 8 });

        var work = Assert.Single(await s.Portal.GetDeletedWorkAssignmentsAsync(c, D));
        Assert.False(await s.Desktop.DeleteWorkAssignmentAsync(c, D, work.Melreria_id));
        var client = Assert.Single(await s.Portal.GetDeletedAssignmentClientsAsync(c, D));
        Assert.False(await s.Desktop.DeleteAssignmentClientAsync(c, D, client.Melreria_id));

        Assert.Equal(13, Assert.Single(await s.Portal.GetDeletedWorkAssignmentsAsync(c, D)).Melreria_id);
        Assert.Equal(8, Assert.Single(await s.Portal.GetDeletedAssignmentClientsAsync(c, D)).Melreria_id);
    }
}
