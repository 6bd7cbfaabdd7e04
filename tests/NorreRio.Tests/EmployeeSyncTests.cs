/*
 * Checks employee-side sync between the desktop and portal clients. Divisions are sent as one JSON
 * payload, and empty divisions are later pruned on the portal. An employee's core row and its
 * personal, job and family sections are uploaded against a watermark before the desktop flags are
 * reset. The upload reply leaves out incomplete rows. Portal-side section edits are merged into
 * the desktop row, after which the portal flags are reset.
 */
using Newtonsoft.Json;
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

/// <summary>
/// Shares the sync collection, so these tests do not run in parallel with the other sync classes.
/// </summary>
[Collection(nameof(StandIns))]
public class EmployeeSyncTests(StandIns s)
{
    /// <summary>
    /// Unspecified-kind stamps two hours apart; T2 marks portal-side edits so they can be told from
    /// the desktop's T1.
    /// </summary>
    private static readonly DateTime? T1 = new DateTime(2024, 3, 5, 14, 7, 9), T2 = new DateTime(2024, 3, 5, 16, 7, 9);

    [Fact]
    public async Task DivisionsReachThePortalAndTheOnesLeftEmptyAreDroppedAtTheEnd()
    {
        const string c = "A_DIV";
        s.OnDesktop("divisions", new Division { CompanyKey = c, DivisionKey = "D1", DivisionName = "Head office" });
        s.OnDesktop("divisions", new Division { CompanyKey = c, DivisionKey = "D2", DivisionName = "Coast" });

        var divisions = await s.Desktop.GetDivisionsAsync(c);
        // Each division becomes an object with Item1 to Item3 (company, division key, name) under
        // CompanyDivisions; UpdateDivisionAsync takes the serialized string.
        var payload = new { CompanyDivisions = divisions.Select(x => new { Item1 = c, Item2 = x.DivisionKey, Item3 = x.DivisionName }) };
        await s.Portal.UpdateDivisionAsync(JsonConvert.SerializeObject(payload, Formatting.Indented));
        // Sorted, so the check does not depend on the order the portal returns rows in.
        Assert.Equal(new[] { "D1 Head office", "D2 Coast" }, s.PortalRows("divisions", c).Select(r => $"{r["DivisionKey"]} {r["DivisionName"]}").Order());

        // Only D1 gets an employee, which leaves D2 empty for the delete below.
        s.OnPortal("employees", new { CompanyKey = c, DivisionKey = "D1", EmployeeKey = c + "_E1" });
        await s.Portal.DeleteUnusedDivisionsAsync(c);
        Assert.Equal("D1", (string?)Assert.Single(s.PortalRows("divisions", c))["DivisionKey"]);
    }

    [Fact]
    public async Task EmployeesChangedOnTheDesktopReachThePortalWithTheirSectionsAndTheFlagsClear()
    {
        const string c = "A_EMP", d = "D1";
        var k = c + "_E1";
        // Each section gets one telltale value and the T1 stamp: Town for personal, Passport_No
        // for job, Spouse for family.
        s.OnDesktop("hrmaster", new Employee { CompanyKey = c, DivisionKey = d, EmployeeKey = k, Num = "001", EmpName = "Ann", Town = "Kisumu", Passport_No = "P1", Spouse = "Sam",
            Employee_Last_Modified = T1, Personal_Last_Modified = T1, JobDetails_Last_Modified = T1, Family_Last_Modified = T1 });

        var local = await s.Desktop.GetEmployeesAsync(c, d, "*");
        Assert.Empty(await s.Portal.GetEmployeesAsync(c, d));
        Assert.Empty(await s.Portal.GetUnsyncedPersonalDataAsync(c, d, "*"));
        Assert.Empty(await s.Portal.GetUnsyncedJobDetailsAsync(c, d, "*"));
        Assert.Empty(await s.Portal.GetUnsyncedFamilyAsync(c, d, "*"));
        // The portal stamps asserted below equal the row's own T1, not this watermark; in the next
        // test the rows have no stamp and the passed value is what lands.
        var watermark = DateTime.UtcNow;
        Assert.Equal(1, (await s.Portal.UpdateEmployeesAsync(local, watermark)).ProcessedCount);
        await s.Portal.UpdatePersonalAsync(local, watermark);
        await s.Portal.UpdateJobDetailsAsync(local, watermark);
        await s.Portal.UpdateFamilyAsync(local, watermark);
        // Reset comes after all four uploads; clearing earlier would drop the flag of a section
        // not yet sent.
        await s.Desktop.ResetHRMasterAsync(c, d);

        Assert.Empty(await s.Desktop.GetEmployeesAsync(c, d, "~"));
        var online = Assert.Single(await s.Portal.GetEmployeesAsync(c, d));
        Assert.Equal((k, T1), (online.EmployeeKey, online.last_modified));
        var personal = Assert.Single(await s.Portal.GetUnsyncedPersonalDataAsync(c, d, "*"));
        Assert.Equal(("Kisumu", T1), (personal.Town, personal.last_Modified));
        var job = Assert.Single(await s.Portal.GetUnsyncedJobDetailsAsync(c, d, "*"));
        Assert.Equal(("P1", T1), (job.Passport_No, job.last_Modified));
        var family = Assert.Single(await s.Portal.GetUnsyncedFamilyAsync(c, d, "*"));
        Assert.Equal(("Sam", T1), (family.Spouse, family.last_Modified));
    }

    [Fact]
    public async Task EmployeeUploadLeavesOutRowsWithoutNumberOrNameAndReadsTheBatchReply()
    {
        const string c = "A_EMB", d = "D1";
        // Only E1 has both a number and a name: E2's number is a single space and E3 has no
        // EmpName.
        var rows = new List<Employee>
        {
            new() { CompanyKey = c, DivisionKey = d, EmployeeKey = c + "_E1", Num = "001", EmpName = "Ann" },
            new() { CompanyKey = c, DivisionKey = d, EmployeeKey = c + "_E2", Num = " ", EmpName = "Ben" },
            new() { CompanyKey = c, DivisionKey = d, EmployeeKey = c + "_E3", Num = "003" },
        };

        var reply = await s.Portal.UpdateEmployeesAsync(rows, T1!.Value);

        // ReceivedCount is 1 rather than 3, so the two incomplete rows are left out before the
        // batch is sent.
        Assert.Equal((1, 1), (reply.ReceivedCount, reply.ProcessedCount));
        Assert.Equal(new[] { c + "_E1" }, reply.ProcessedEmployeeKeys);
        Assert.Equal($"Created {c}_E1", Assert.Single(reply.Responses));
        var online = Assert.Single(await s.Portal.GetEmployeesAsync(c, d));
        Assert.Equal((c + "_E1", T1), (online.EmployeeKey, online.last_modified));
    }

    [Fact]
    public async Task EmployeeDataChangedOnlineIsWrittenToTheDesktopAndTheOnlineFlagsClear()
    {
        const string c = "A_HRD", d = "D1";
        var k = c + "_E1";
        // The desktop holds Kisumu at T1, while the portal sections below hold newer values at T2.
        s.OnDesktop("hrmaster", new Employee { CompanyKey = c, DivisionKey = d, EmployeeKey = k, Num = "001", Town = "Kisumu", Personal_Last_Modified = T1 });
        s.OnPortal("personal", new { CompanyKey = c, DivisionKey = d, EmployeeKey = k, Town = "Mombasa", last_Modified = T2 });
        s.OnPortal("job", new { CompanyKey = c, DivisionKey = d, EmployeeKey = k, Passport_No = "P2", last_Modified = T2 });
        s.OnPortal("family", new { CompanyKey = c, DivisionKey = d, EmployeeKey = k, Spouse = "Sam", last_Modified = T2 });

        Assert.Single(await s.Desktop.GetEmployeesAsync(c, d, "~"));
        var personal = Assert.Single(await s.Portal.GetUnsyncedPersonalDataAsync(c, d, "~"));
        var job = Assert.Single(await s.Portal.GetUnsyncedJobDetailsAsync(c, d, "~"));
        var family = Assert.Single(await s.Portal.GetUnsyncedFamilyAsync(c, d, "~"));
        // One batch entry carries all three sections, each with its local and online stamps set to
        // the portal's T2.
        await s.Desktop.AddEmployeeRecordsBatchAsync([new Employee
        {
            CompanyKey = c, DivisionKey = d, EmployeeKey = k,
            Town = personal.Town, Personal_Last_Modified = personal.last_Modified, Online_Personal_Modified = personal.last_Modified,
            Passport_No = job.Passport_No, JobDetails_Last_Modified = job.last_Modified, Online_JobDetails_Modified = job.last_Modified,
            Spouse = family.Spouse, Family_Last_Modified = family.last_Modified, Online_Family_Modified = family.last_Modified,
        }], "", "");
        // The same single-employee list clears the flag in each of the three portal sections.
        List<SyncResetInput> reset = [new() { CompanyKey = c, DivisionKey = d, EmployeeKey = k }];
        await s.Portal.ResetPersonalSyncAsync(reset);
        await s.Portal.ResetJobSyncAsync(reset);
        await s.Portal.ResetFamilySyncAsync(reset);

        Assert.Empty(await s.Portal.GetUnsyncedPersonalDataAsync(c, d, "~"));
        Assert.Empty(await s.Portal.GetUnsyncedJobDetailsAsync(c, d, "~"));
        Assert.Empty(await s.Portal.GetUnsyncedFamilyAsync(c, d, "~"));
        var local = Assert.Single(await s.Desktop.GetEmployeesAsync(c, d, "*"));
        // Num was not in the batch and keeps 001, while the three sent fields are replaced.
        Assert.Equal(("001", "Mombasa", "P2", "Sam"), (local.Num, local.Town, local.Passport_No, local.Spouse));
        Assert.Equal((T2, T2, T2), (local.Personal_Last_Modified, local.JobDetails_Last_Modified, local.Family_Last_Modified));
        Assert.Equal((T2, T2, T2), (local.Online_Personal_Modified, local.Online_JobDetails_Modified, local.Online_Family_Modified));
    }
}
