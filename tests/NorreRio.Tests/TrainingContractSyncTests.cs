/*
 * Drives one desktop-to-portal pass for trainings and contracts by hand. Rows seeded as changed on
 * the desktop are read with a filter, mapped to the portal shapes, pushed, and then reset on the
 * desktop. The test then checks that the desktop filter reads come back empty and that the portal
 * holds each row once, with its id, text and dates carried across.
 */
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

[Collection(nameof(StandIns))]
public class TrainingContractSyncTests(StandIns s)
{
    /// <summary>
    /// Fixed nullable stamps let the portal rows be compared exactly with the seeded values.
    /// </summary>
    private static readonly DateTime? T1 = new DateTime(2024, 3, 5, 14, 7, 9), T2 = new DateTime(2025, 3, 4, 0, 0, 0);

    [Fact]
    public async Task TrainingsAndContractsChangedOnTheDesktopReachThePortalAndTheFlagsClear()
    {
        const string c = "A_TRC", d = "D1";
        var k = c + "_E1";
        s.OnDesktop("trainings", new Trainings { CompanyKey = c, DivisionKey = d, EmployeeKey = k, Melreria_id = 41, Course = "First aid", Education_Last_Modified = T1 });
        s.OnDesktop("contracts", new Contracts { CompanyKey = c, DivisionKey = d, EmployeeKey = k, Melreria_id = 31, Position = "Clerk", Stop_Date = T2, Contracts_Last_Modified = T1 });

        var trainings = await s.Desktop.GetTrainingsAsync(c, d, "*");
        // The portal must start empty for this company, so the later Single checks see only this
        // push.
        Assert.Empty(await s.Portal.GetTrainingsAsync(c, d));
        // Field names differ between the two sides: Education_Last_Modified becomes last_modified
        // here, and for contracts Stop_Date becomes End_Date.
        await s.Portal.UpdateTrainingsAsync(trainings.Select(t => new Trainings
        {
            CompanyKey = t.CompanyKey, DivisionKey = t.DivisionKey, EmployeeKey = t.EmployeeKey, Course = t.Course, Melreria_id = t.Melreria_id, last_modified = t.Education_Last_Modified,
        }).ToList());
        // The reset runs only after the push, so an upload that throws leaves the desktop rows
        // unreset.
        await s.Desktop.ResetTrainingsAsync(c, d);
        // Contracts are read with "~", the same filter the final checks expect to return nothing
        // after the reset.
        var contracts = await s.Desktop.GetContractsAsync(c, d, "~");
        Assert.Empty(await s.Portal.GetContractsAsync(c, d));
        await s.Portal.UpdateContractsAsync(contracts.Select(x => new Contracts
        {
            CompanyKey = x.CompanyKey, DivisionKey = x.DivisionKey, EmployeeKey = x.EmployeeKey, Position = x.Position, End_Date = x.Stop_Date,
            Melreria_id = x.Melreria_id, last_modified = x.Contracts_Last_Modified,
        }).ToList());
        await s.Desktop.ResetContractsAsync(c, d);

        Assert.Empty(await s.Desktop.GetTrainingsAsync(c, d, "~"));
        Assert.Empty(await s.Desktop.GetContractsAsync(c, d, "~"));
        var training = Assert.Single(await s.Portal.GetTrainingsAsync(c, d));
        Assert.Equal((41, "First aid", T1), (training.Melreria_id, training.Course, training.last_modified));
        var contract = Assert.Single(await s.Portal.GetContractsAsync(c, d));
        Assert.Equal((31, "Clerk", T2, T1), (contract.Melreria_id, contract.Position, contract.End_Date, contract.last_modified));
    }
}
