using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

[Collection(nameof(StandIns))]
public class DeletionSyncTests(StandIns s)
{
    [Fact]
    public async Task DesktopDeletionsInEachDivisionAreReplayedOnlineAndTheirMarkersCleared()
    {
        const string c = "A_DEL";
        string e1 = c + "_E1", e2 = c + "_E2", leaveId = c + "-L1";
        // Two divisions with markers spread over both, so the loop must walk every division the
        // desktop lists to clear them all.
        s.OnDesktop("divisions", new Division { CompanyKey = c, DivisionKey = "D1", DivisionName = "Head office" });
        s.OnDesktop("divisions", new Division { CompanyKey = c, DivisionKey = "D2", DivisionName = "Coast" });
        // The online leave row is keyed by its text id, which the desktop marker carries as
        // LeaveApplicationID; Melreria_ID 11 matches the marker's MelreriaID.
        s.OnPortal("leave", new { CompanyKey = c, DivisionKey = "D1", id = leaveId, EmployeeKey = e1, Melreria_ID = 11 });
        // Deleting employee E2 must remove both its employees row and its personal row for the
        // final check to pass.
        s.OnPortal("employees", new { CompanyKey = c, DivisionKey = "D1", EmployeeKey = e2 });
        s.OnPortal("personal", new { CompanyKey = c, DivisionKey = "D1", EmployeeKey = e2 });
        s.OnPortal("advances", new { CompanyKey = c, DivisionKey = "D2", EmployeeKey = e1, Melreria_id = 21 });
        s.OnPortal("contracts", new { CompanyKey = c, DivisionKey = "D2", EmployeeKey = e1, Melreria_id = 31 });
        s.OnPortal("trainings", new { CompanyKey = c, DivisionKey = "D2", EmployeeKey = e1, Melreria_id = 41 });
        // One marker for each table the replay handles; HR_MASTER carries 0 because the employee
        // delete goes by EmployeeKey alone.
        foreach (var (d, table, key, id) in new[] { ("D1", "LEAVE", e1, 11), ("D1", "HR_MASTER", e2, 0), ("D2", "ADVANCES", e1, 21), ("D2", "CONTRACTS", e1, 31), ("D2", "EDUCATION", e1, 41) })
            s.OnDesktop("deleted_records", new DeletedRecord { CompanyKey = c, DivisionKey = d, DeletedFromTable = table, EmployeeKey = key, MelreriaID = id, LeaveApplicationID = table == "LEAVE" ? leaveId : null });

        foreach (var division in await s.Desktop.GetDivisionsAsync(c))
            foreach (var record in await s.Desktop.GetDeletedRecordsAsync(c, division.DivisionKey!))
            {
                // The portal delete runs before the desktop marker is cleared, so a replay that
                // throws leaves its marker in place for another pass.
                await ReplayOnline(c, division.DivisionKey!, record);
                await s.Desktop.DeleteDeletedRecordAsync(c, division.DivisionKey!, record.ID);
            }

        Assert.Empty(await s.Desktop.GetDeletedRecordsAsync(c, "D1"));
        Assert.Empty(await s.Desktop.GetDeletedRecordsAsync(c, "D2"));
        foreach (var table in new[] { "leave", "employees", "personal", "advances", "contracts", "trainings" })
            Assert.Empty(s.PortalRows(table, c));
    }

    [Fact]
    public async Task LeaveAndAdvancesDeletedOnlineAreDeletedOnTheDesktopAndTheirMarkersCleared()
    {
        const string c = "A_ODL", d = "D1";
        string e = c + "_E1", leaveId = c + "-L7";
        // The desktop leave row holds the online leave id in Api_id, and the advance holds the
        // portal's id 108 in API_ID; the markers name the same rows by id and by original_id 108.
        s.OnDesktop("leavedays", new { CompanyKey = c, DivisionKey = d, EmployeeKey = e, Melreria_id = 7, Api_id = leaveId });
        s.OnDesktop("advances", new { CompanyKey = c, DivisionKey = d, EmployeeKey = e, Melreria_id = 8, API_ID = 108 });
        s.OnPortal("deleted-leave-records", new { CompanyKey = c, DivisionKey = d, id = leaveId, EmployeeKey = e, Melreria_id = 7 });
        s.OnPortal("deleted-advances", new { CompanyKey = c, DivisionKey = d, EmployeeKey = e, Melreria_id = 8, original_id = 108 });

        // Each marker drives the desktop delete and is then cleared on the portal: leave by its
        // id, advances by EmployeeKey, Melreria_id and original_id.
        foreach (var marker in await s.Portal.GetDeletedLeaveRecordsAsync(c, d, "*"))
        {
            await s.Desktop.DeleteLeaveRecordAsync(c, d, marker.id!);
            await s.Portal.DeleteDeletedLeaveRecordAsync(marker.id!);
        }
        foreach (var marker in await s.Portal.GetDeletedAdvanceRecordsAsync(c, d, "*"))
        {
            await s.Desktop.DeleteAdvanceRecordAsync(c, d, marker.Melreria_id, marker.original_id);
            await s.Portal.DeleteDeletedAdvanceRecordAsync(marker.EmployeeKey!, marker.Melreria_id, marker.original_id);
        }

        Assert.Empty(await s.Desktop.GetLeaveRecordsAsync(c, d, "*"));
        Assert.Empty((await s.Desktop.GetAdvancesAsync(c, d, "*"))!);
        Assert.Empty(await s.Portal.GetDeletedLeaveRecordsAsync(c, d, "*"));
        Assert.Empty(await s.Portal.GetDeletedAdvanceRecordsAsync(c, d, "*"));
    }

    [Fact]
    public async Task GoalReviewsNoticesAndSuggestionsDeletedOnlineAreDeletedOnTheDesktopAndTheirMarkersCleared()
    {
        const string c = "A_ODN", d = "D1";
        var e = c + "_E1";
        // Each desktop row has a marker naming it: the goal review by REVIEW_ID 9, the notice by
        // MESSAGE_ID 12, the notice recipient by Melreria_id 13 and the suggestion by
        // Suggestions_ID 14, the last three also with original ids 112, 113 and 114.
        s.OnDesktop("employeegoalsreviews", new { CompanyKey = c, DivisionKey = d, EmployeeKey = e, REVIEW_ID = 9 });
        s.OnDesktop("notices", new { CompanyKey = c, DivisionKey = d, MESSAGE_ID = 12 });
        s.OnDesktop("notice_employees", new { CompanyKey = c, DivisionKey = d, MESSAGE_ID = 12, EmployeeKey = e, Melreria_id = 13 });
        s.OnDesktop("suggestions", new { CompanyKey = c, DivisionKey = d, EmployeeKey = e, Suggestions_ID = 14, API_ID = 114 });
        s.OnPortal("deleted-goal-reviews", new { CompanyKey = c, DivisionKey = d, EmployeeKey = e, REVIEW_ID = 9 });
        s.OnPortal("deleted-notices", new { CompanyKey = c, DivisionKey = d, MESSAGE_ID = 12, ORIGINAL_ID = 112 });
        s.OnPortal("deleted-notice-employees", new { CompanyKey = c, DivisionKey = d, EmployeeKey = e, MESSAGE_ID = 12, Melreria_id = 13, ORIGINAL_ID = 113 });
        s.OnPortal("deleted-suggestions", new { CompanyKey = c, DivisionKey = d, EmployeeKey = e, Suggestions_ID = 14, original_id = 114 });

        foreach (var m in await s.Portal.GetDeletedGoalReviewsAsync(c, d))
        {
            await s.Desktop.DeleteGoalsReviewsAsync(c, d, m.REVIEW_ID);
            await s.Portal.DeleteDeletedGoalsReviewAsync(c, d, m.REVIEW_ID);
        }
        // Notices, notice recipients and suggestions clear their markers by the marker's own id,
        // whereas goal reviews are cleared by company, division and REVIEW_ID.
        foreach (var m in await s.Portal.GetDeletedNoticesRecordsAsync(c, d))
        {
            await s.Desktop.DeleteNoticeRecordAsync(c, d, m.MESSAGE_ID, m.ORIGINAL_ID);
            await s.Portal.DeleteDeletedNoticeRecordAsync(m.id);
        }
        foreach (var m in await s.Portal.GetDeletedNoticeEmployeesRecordsAsync(c, d))
        {
            await s.Desktop.DeleteNoticeEmployeesRecordAsync(c, d, m.Melreria_id, m.ORIGINAL_ID);
            await s.Portal.DeleteDeletedNoticeEmployeesRecordAsync(m.id);
        }
        foreach (var m in await s.Portal.GetDeletedSuggestionsAsync(c, d))
        {
            await s.Desktop.DeleteSuggestionAsync(c, d, m.original_id, m.Suggestions_ID);
            await s.Portal.DeleteDeletedSuggestionAsync(m.id);
        }

        foreach (var table in new[] { "employeegoalsreviews", "notices", "notice_employees", "suggestions" })
            Assert.Empty(s.DesktopRows(table, c));
        Assert.Empty(await s.Portal.GetDeletedGoalReviewsAsync(c, d));
        Assert.Empty(await s.Portal.GetDeletedNoticesRecordsAsync(c, d));
        Assert.Empty(await s.Portal.GetDeletedNoticeEmployeesRecordsAsync(c, d));
        Assert.Empty(await s.Portal.GetDeletedSuggestionsAsync(c, d));
    }

    /// <summary>
    /// Maps a desktop marker's table name to the matching portal delete; the logging and file
    /// callbacks do nothing, and an unknown table throws, so an unexpected marker fails the test.
    /// </summary>
    private Task ReplayOnline(string c, string d, DeletedRecord r)
    {
        Action<string> log = _ => { };
        Action<string, string, string> file = (_, _, _) => { };
        // Leave and employee deletes take the company but no division, unlike advances, contracts
        // and trainings, which take both.
        return r.DeletedFromTable switch
        {
            "LEAVE" => s.Portal.DeleteLeaveRecordAsync(r.LeaveApplicationID, r.MelreriaID, r.EmployeeKey!, "", c, "", log, file),
            "HR_MASTER" => s.Portal.DeleteEmployeeAsync(r.EmployeeKey!, "", c, "", log, file),
            "ADVANCES" => s.Portal.DeleteAdvanceRecordAsync("", c, d, r.EmployeeKey!, r.MelreriaID, "", log, file),
            "CONTRACTS" => s.Portal.DeleteContractAsync("", c, d, r.EmployeeKey!, r.MelreriaID, "", log, file),
            "EDUCATION" => s.Portal.DeleteTrainingAsync("", c, d, r.EmployeeKey!, r.MelreriaID, "", log, file),
            _ => throw new InvalidOperationException(r.DeletedFromTable),
        };
    }
}
