/*
 * Tests how payroll data moves between desktop and portal. Banks and branches only go up from the
 * desktop. Payroll rows go whichever way has the later stamp for each employee. Advances new on
 * either side are copied across, and the copies are linked by the portal id and the desktop
 * Melreria_id.
 */
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

[Collection(nameof(StandIns))]
public class PayrollSyncTests(StandIns s)
{
    /// <summary>
    /// T2 is two hours after T1; the payroll test uses that order to pick a direction.
    /// </summary>
    private static readonly DateTime? T1 = new DateTime(2024, 3, 5, 14, 7, 9), T2 = new DateTime(2024, 3, 5, 16, 7, 9);

    [Fact]
    public async Task BanksAndBranchesChangedOnTheDesktopReachThePortalAndTheFlagsClear()
    {
        const string c = "A_BNK", d = "D1";
        s.OnDesktop("banks", new Banks { CompanyKey = c, DivisionKey = d, bankID = 3, bankName = "Equity", Banks_Last_Modified = T1 });
        s.OnDesktop("branches", new Branches { CompanyKey = c, DivisionKey = d, bankID = 3, BranchID = 7, BranchName = "Kisumu", Branches_Last_Modified = T1 });

        var banks = (await s.Desktop.GetBanksAsync(c, d, "*"))!;
        var branches = (await s.Desktop.GetBankBranchesAsync(c, d, "*"))!;
        Assert.Empty(await s.Portal.GetBanksAsync(c, d));
        Assert.Empty(await s.Portal.GetBranchesAsync(c, d));
        // The desktop Banks_Last_Modified goes up as last_modified, the field the portal reads
        // back.
        await s.Portal.UpdateBanksAsync(banks.Select(b => new Banks { CompanyKey = b.CompanyKey, DivisionKey = b.DivisionKey, bankID = b.bankID, bankName = b.bankName, last_modified = b.Banks_Last_Modified }).ToList());
        await s.Desktop.ResetBanksAsync(c, d);
        // The branch's bankID goes up as Bank, which the assertion reads to check the branch is
        // still tied to bank 3.
        await s.Portal.UpdateBankBranchesAsync(branches.Select(b => new Branches { CompanyKey = b.CompanyKey, DivisionKey = b.DivisionKey, Bank = b.bankID, BranchID = b.BranchID, BranchName = b.BranchName, last_modified = b.Branches_Last_Modified }).ToList());
        await s.Desktop.ResetBranchesAsync(c, d);

        Assert.Empty((await s.Desktop.GetBanksAsync(c, d, "~"))!);
        Assert.Empty((await s.Desktop.GetBankBranchesAsync(c, d, "~"))!);
        var bank = Assert.Single(await s.Portal.GetBanksAsync(c, d));
        Assert.Equal((c, d, 3, T1), (bank.CompanyKey, bank.DivisionKey, bank.bankID, bank.last_modified));
        var branch = Assert.Single(await s.Portal.GetBranchesAsync(c, d));
        Assert.Equal((c, d, 3, 7, T1), (branch.CompanyKey, branch.DivisionKey, branch.Bank, branch.BranchID, branch.last_modified));
    }

    [Fact]
    public async Task PayrollGoesWhicheverWayIsNewerAndBothSidesEndWithTheSameStamp()
    {
        const string c = "A_PAY", d = "D1";
        string up = c + "_E1", down = c + "_E2";
        // For the up employee the desktop holds T2 against the portal's T1; for the down employee
        // it is the other way round.
        s.OnDesktop("payrolldata", new PayrollData { CompanyKey = c, DivisionKey = d, EmployeeKey = up, Num = "001", BankAc = "111", Payroll_Last_Modified = T2 });
        s.OnPortal("payroll", new PayrollData { CompanyKey = c, DivisionKey = d, EmployeeKey = up, Num = "001", BankAc = "old", last_modified = T1 });
        s.OnDesktop("payrolldata", new PayrollData { CompanyKey = c, DivisionKey = d, EmployeeKey = down, Num = "002", BankAc = "old", Payroll_Last_Modified = T1 });
        s.OnPortal("payroll", new PayrollData { CompanyKey = c, DivisionKey = d, EmployeeKey = down, Num = "002", BankAc = "222", last_modified = T2 });

        var local = (await s.Desktop.GetPayrollAsync(c, d, "*"))!.ToDictionary(p => p.EmployeeKey!);
        var online = (await s.Portal.GetUnsyncedPayrollAsync(c, d, "*")).ToDictionary(p => p.EmployeeKey!);
        var toUpload = local.Values.Where(p => p.Payroll_Last_Modified > online[p.EmployeeKey!].last_modified).ToList();
        var toDownload = online.Values.Where(p => p.last_modified > local[p.EmployeeKey!].Payroll_Last_Modified).ToList();
        await s.Portal.UpdatePayrollAsync(toUpload.Select(p => new PayrollData
        {
            CompanyKey = p.CompanyKey, DivisionKey = p.DivisionKey, Num = p.Num, EmployeeKey = p.EmployeeKey, BankAc = p.BankAc, last_modified = p.Payroll_Last_Modified,
        }).ToList());
        await s.Desktop.ResetPayrollAsync(c, d);
        // A downloaded row takes the portal stamp as both its local and online stamp, which the
        // last check reads as ("222", T2, T2).
        await s.Desktop.AddPayrollBatchAsync(toDownload.Select(p => new PayrollData
        {
            CompanyKey = p.CompanyKey, DivisionKey = p.DivisionKey, Num = p.Num, EmployeeKey = p.EmployeeKey, BankAc = p.BankAc,
            Payroll_Last_Modified = p.last_modified, Online_Payroll_Modified = p.last_modified,
        }).ToList(), "", "");
        // Portal flags are cleared only for the rows that came down.
        await s.Portal.ResetPayrollSyncAsync(toDownload.Select(p => new SyncResetInput { CompanyKey = c, DivisionKey = d, EmployeeKey = p.EmployeeKey }).ToList());

        Assert.Empty((await s.Desktop.GetPayrollAsync(c, d, "~"))!);
        Assert.Empty(await s.Portal.GetUnsyncedPayrollAsync(c, d, "~"));
        var uploaded = (await s.Portal.GetUnsyncedPayrollAsync(c, d, "*")).Single(p => p.EmployeeKey == up);
        Assert.Equal(("111", T2), (uploaded.BankAc, uploaded.last_modified));
        var downloaded = (await s.Desktop.GetPayrollAsync(c, d, "*"))!.Single(p => p.EmployeeKey == down);
        Assert.Equal(("222", T2, T2), (downloaded.BankAc, downloaded.Payroll_Last_Modified, downloaded.Online_Payroll_Modified));
    }

    [Fact]
    public async Task AdvancesNewOnEitherSideEndUpOnBothLinkedByTheirIds()
    {
        const string c = "A_ADV", d = "D1";
        string mineKey = c + "_E1", theirsKey = c + "_E2";
        // Each employee is seeded on both sides under the same key and number.
        foreach (var (k, num) in new[] { (mineKey, "001"), (theirsKey, "002") })
        {
            s.OnDesktop("hrmaster", new { CompanyKey = c, DivisionKey = d, EmployeeKey = k, Num = num });
            s.OnPortal("employees", new { CompanyKey = c, DivisionKey = d, EmployeeKey = k, Num = num });
        }
        s.OnDesktop("advances", new AdvancesData { CompanyKey = c, DivisionKey = d, EmployeeKey = mineKey, Num = "001", Yearz = 2024, Monthz = 3, Amount = 500m, Advance_Last_Modified = T1 });
        s.OnPortal("advances", new AdvancesData { CompanyKey = c, DivisionKey = d, EmployeeKey = theirsKey, Num = "002", Yearz = 2024, Monthz = 4, Amount = 250m, Approved = true, last_modified = T2 });

        var mine = Assert.Single((await s.Desktop.GetAdvancesAsync(c, d, "~"))!);
        var theirs = Assert.Single(await s.Portal.GetUnsyncedAdvancesAsync(c, d, "~"));
        // Melreria_id 0 lets the desktop give the copy its own id, found below as Melreria_id > 0;
        // API_ID carries the portal id, so the copy is linked from the start.
        await s.Desktop.AddAdvancesBatchAsync([new AdvanceUploadToAccess
        {
            CompanyKey = theirs.CompanyKey, DivisionKey = theirs.DivisionKey, Num = theirs.Num, Yearz = theirs.Yearz, Monthz = theirs.Monthz, Amount = theirs.Amount,
            Approved = theirs.Approved, Melreria_id = 0, Advance_Last_Modified = theirs.last_modified, Online_Advance_Modified = theirs.last_modified, API_ID = theirs.id,
        }], "", "");
        await s.Portal.ResetAdvancesSyncAsync([new SyncResetAdvancesInput { CompanyKey = c, DivisionKey = d, EmployeeKey = theirs.EmployeeKey, Yearz = theirs.Yearz, Monthz = theirs.Monthz, Melreria_id = theirs.Melreria_id, id = theirs.id }]);
        var copy = Assert.Single((await s.Desktop.GetAdvancesAsync(c, d, "*"))!, a => a.EmployeeKey == theirsKey && a.Monthz == 4 && a.Amount == 250m && a.Approved && a.Melreria_id > 0);
        // Sends the copy back under the portal id so the portal row picks up the desktop
        // Melreria_id; the next check shows this leaves no changed portal rows.
        await s.Portal.UpdateAdvancesAsync([ToOnline(copy, theirs.id)]);
        Assert.Empty(await s.Portal.GetUnsyncedAdvancesAsync(c, d, "~"));
        // mine goes up with a null id, so the portal adds it; the copy is sent again under its
        // API_ID.
        await s.Portal.UpdateAdvancesAsync([ToOnline(mine, null), ToOnline(copy, copy.API_ID)]);
        await s.Desktop.ResetAdvancesAsync(c, d);

        Assert.Empty((await s.Desktop.GetAdvancesAsync(c, d, "~"))!);
        var online = await s.Portal.GetUnsyncedAdvancesAsync(c, d, "*");
        Assert.Equal(2, online.Count);
        var linked = online.Single(o => o.id == theirs.id);
        Assert.Equal((theirsKey, copy.Melreria_id, T2), (linked.EmployeeKey, linked.Melreria_id, linked.last_modified));
        // The uploaded advance is found by the Melreria_id it had on the desktop.
        var uploaded = online.Single(o => o.Melreria_id == mine.Melreria_id);
        Assert.Equal((mineKey, 500m, T1), (uploaded.EmployeeKey, uploaded.Amount, uploaded.last_modified));
    }

    /// <summary>
    /// Maps a desktop advance to the upload shape. The id is passed in separately, so a null id
    /// adds a portal row and a portal id updates one.
    /// </summary>
    private static AdvanceUploadToOnline ToOnline(AdvancesData a, int? id) => new()
    {
        EmployeeKey = a.EmployeeKey, Yearz = a.Yearz, Monthz = a.Monthz, Amount = a.Amount, Approved = a.Approved, Denied = a.Denied,
        Melreria_id = a.Melreria_id, last_modified = a.Advance_Last_Modified, id = id,
    };
}
