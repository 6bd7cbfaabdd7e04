/*
 * Tests benefit and tran postings moving both ways, deletions made on the portal reaching the
 * desktop, and portal deletes from a period forward. In the two-way tests each side starts with
 * one changed row under a different code. The desktop row is uploaded and the desktop reset; the
 * portal row is written to the desktop with equal local and online stamps, and the portal is
 * reset; both sides must then report no changes. Portal deletion markers are replayed as desktop
 * deletes, and then each marker id is cleared on both sides.
 */
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

[Collection(nameof(StandIns))]
public class PostingSyncTests(StandIns s)
{
    private const string D = "D1";
    /// <summary>
    /// Distinct stamps show which side each stored row came from.
    /// </summary>
    private static readonly DateTime DesktopStamp = new(2024, 3, 5, 14, 7, 9), PortalStamp = new(2024, 3, 6, 9, 30, 0);

    /// <summary>
    /// Fixes the division and the period (year 2024, month 3), matching every seeded posting, so
    /// only employee, num and code vary.
    /// </summary>
    private static PostingSyncResetDto ResetOf(string c, string employee, string num, int code) =>
        new() { CompanyKey = c, DivisionKey = D, EmployeeKey = employee, num = num, YEARZ = 2024, MONTHZ = 3, CODE = code };

    [Fact]
    public async Task BenefitPostingsGoUpAndComeDownAndBothSidesFlagsClear()
    {
        const string c = "C_BENPOST";
        s.OnDesktop("benefitposting", new BenefitPostings { CompanyKey = c, DivisionKey = D, EmployeeKey = "E1", NUM = "1", YEARZ = 2024, MONTHZ = 3, CODE = 5, VALUE = 100m, BENEFIT_POSTING_LAST_MODIFIED = DesktopStamp });
        s.OnPortal("benefit-postings", new BenefitPostingOnlineDto { CompanyKey = c, DivisionKey = D, EmployeeKey = "E2", NUM = "2", YEARZ = 2024, MONTHZ = 3, CODE = 6, VALUE = 50m, last_modified = PortalStamp });

        var up = Assert.Single((await s.Desktop.GetBenefitPostingsAsync(c, D, "~"))!);
        var down = Assert.Single(await s.Portal.GetUnsyncedBenefitPostingsAsync(c, D, "~"));
        // The portal read fills both the desktop-named stamp and last_modified with the portal
        // time.
        Assert.Equal((PortalStamp, PortalStamp), (down.BENEFIT_POSTING_LAST_MODIFIED, down.last_modified));

        await s.Portal.UpdateBenefitPostingsAsync([new BenefitPostingOnlineDto { CompanyKey = c, DivisionKey = D, EmployeeKey = up.EmployeeKey, NUM = up.NUM, YEARZ = up.YEARZ, MONTHZ = up.MONTHZ, CODE = up.CODE, VALUE = up.VALUE, last_modified = up.BENEFIT_POSTING_LAST_MODIFIED }]);
        await s.Desktop.ResetBenefitPostingAsync(c, D);
        // The desktop "~" check at the end runs after this write, so the row written here must not
        // show as changed.
        await s.Desktop.UpdateBenefitPostingsBatchAsync([new BenefitPostings { CompanyKey = c, DivisionKey = D, EmployeeKey = down.EmployeeKey, NUM = down.NUM, YEARZ = down.YEARZ, MONTHZ = down.MONTHZ, CODE = down.CODE, VALUE = down.VALUE, BENEFIT_POSTING_LAST_MODIFIED = down.last_modified, ONLINE_BENEFIT_POSTING_MODIFIED = down.last_modified }], "db", "run");
        await s.Portal.ResetBenefitPostingsSyncAsync([ResetOf(c, down.EmployeeKey, down.NUM, down.CODE)]);

        Assert.Empty((await s.Desktop.GetBenefitPostingsAsync(c, D, "~"))!);
        Assert.Empty(await s.Portal.GetUnsyncedBenefitPostingsAsync(c, D, "~"));
        // CODE 5 is the row that started on the desktop, now on the portal with the desktop stamp.
        var online = Assert.Single(await s.Portal.GetUnsyncedBenefitPostingsAsync(c, D, "*"), p => p.CODE == 5);
        Assert.Equal(("1", 100m, DesktopStamp), (online.NUM, online.VALUE, online.BENEFIT_POSTING_LAST_MODIFIED));
        // CODE 6 is the row that came down, now on the desktop with the portal stamp.
        var desktop = Assert.Single((await s.Desktop.GetBenefitPostingsAsync(c, D, "*"))!, p => p.CODE == 6);
        Assert.Equal(("2", 50m, PortalStamp), (desktop.NUM, desktop.VALUE, desktop.BENEFIT_POSTING_LAST_MODIFIED));
    }

    [Fact]
    public async Task TranPostingsGoUpAndComeDownAndBothSidesFlagsClear()
    {
        const string c = "C_TRANPOST";
        s.OnDesktop("tranposting", new TranPostings { CompanyKey = c, DivisionKey = D, EmployeeKey = "E1", NUM = "1", YEARZ = 2024, MONTHZ = 3, CODE = 7, POSTING_AMOUNT = 2500m, DEPARTMENT = 2, TRAN_LAST_MODIFIED = DesktopStamp });
        s.OnPortal("tran", new TranPostingOnlineDto { CompanyKey = c, DivisionKey = D, EmployeeKey = "E2", NUM = "2", YEARZ = 2024, MONTHZ = 3, CODE = 8, POSTING_AMOUNT = 300m, last_modified = PortalStamp });

        var up = Assert.Single((await s.Desktop.GetTranPostingsAsync(c, D, "~"))!);
        var down = Assert.Single(await s.Portal.GetUnsyncedTranPostingsAsync(c, D, "~"));
        Assert.Equal((PortalStamp, PortalStamp), (down.TRAN_LAST_MODIFIED, down.last_modified));

        // DEPARTMENT goes up as well, and the portal read checks it comes back as 2.
        await s.Portal.UpdateTranAsync([new TranPostingOnlineDto { CompanyKey = c, DivisionKey = D, EmployeeKey = up.EmployeeKey, NUM = up.NUM, YEARZ = up.YEARZ, MONTHZ = up.MONTHZ, CODE = up.CODE, POSTING_AMOUNT = up.POSTING_AMOUNT, DEPARTMENT = up.DEPARTMENT, last_modified = up.TRAN_LAST_MODIFIED }]);
        await s.Desktop.ResetTranPostingAsync(c, D);
        await s.Desktop.UpdateTranPostingsBatchAsync([new TranPostings { CompanyKey = c, DivisionKey = D, EmployeeKey = down.EmployeeKey, NUM = down.NUM, YEARZ = down.YEARZ, MONTHZ = down.MONTHZ, CODE = down.CODE, POSTING_AMOUNT = down.POSTING_AMOUNT, TRAN_LAST_MODIFIED = down.last_modified, ONLINE_TRAN_MODIFIED = down.last_modified }], "db", "run");
        // Clears the portal flag for the downloaded tran by employee, num, period and code.
        await s.Portal.ResetTranSyncAsync([ResetOf(c, down.EmployeeKey, down.NUM, down.CODE)]);

        Assert.Empty((await s.Desktop.GetTranPostingsAsync(c, D, "~"))!);
        Assert.Empty(await s.Portal.GetUnsyncedTranPostingsAsync(c, D, "~"));
        var online = Assert.Single(await s.Portal.GetUnsyncedTranPostingsAsync(c, D, "*"), p => p.CODE == 7);
        Assert.Equal(("1", 2500m, 2, DesktopStamp), (online.NUM, online.POSTING_AMOUNT, online.DEPARTMENT, online.TRAN_LAST_MODIFIED));
        var desktop = Assert.Single((await s.Desktop.GetTranPostingsAsync(c, D, "*"))!, p => p.CODE == 8);
        Assert.Equal(("2", 300m, PortalStamp), (desktop.NUM, desktop.POSTING_AMOUNT, desktop.TRAN_LAST_MODIFIED));
    }

    [Fact]
    public async Task PostingsDeletedOnlineAreDeletedOnTheDesktopAndTheirMarkersCleared()
    {
        const string c = "C_POSTDEL";
        // One shared key so that the desktop rows and the portal deletion markers match field for
        // field.
        var key = new { CompanyKey = c, DivisionKey = D, EmployeeKey = "E1", NUM = "1", YEARZ = 2024, MONTHZ = 3 };
        s.OnDesktop("benefitposting", new { key.CompanyKey, key.DivisionKey, key.EmployeeKey, key.NUM, key.YEARZ, key.MONTHZ, CODE = 5 });
        s.OnDesktop("tranposting", new { key.CompanyKey, key.DivisionKey, key.EmployeeKey, key.NUM, key.YEARZ, key.MONTHZ, CODE = 7 });
        s.OnPortal("deleted-benefit-postings", new { key.CompanyKey, key.DivisionKey, key.EmployeeKey, key.NUM, key.YEARZ, key.MONTHZ, CODE = 5 });
        s.OnPortal("deleted-tran", new { key.CompanyKey, key.DivisionKey, key.EmployeeKey, key.NUM, key.YEARZ, key.MONTHZ, CODE = 7 });

        var b = Assert.Single(await s.Portal.GetDeletedBenefitPostingsAsync(c, D));
        // The desktop delete is built from the marker's fields, so it hits the seeded CODE 5 row.
        await s.Desktop.DeleteBenefitAsync(new BenefitPostingDeleteRequest { CompanyKey = b.CompanyKey, DivisionKey = b.DivisionKey, EmployeeKey = b.EmployeeKey, NUM = b.NUM, YEARZ = b.YEARZ, MONTHZ = b.MONTHZ, CODE = b.CODE });
        // The marker id is removed on the portal and then passed to the desktop's
        // DeleteDeletedRecordAsync.
        await s.Portal.DeleteDeletedBenefitPostingAsync(b.id);
        await s.Desktop.DeleteDeletedRecordAsync(c, D, b.id);

        var t = Assert.Single(await s.Portal.GetDeletedTranAsync(c, D));
        await s.Desktop.DeleteTranAsync(new TranDeleteRequest { CompanyKey = t.CompanyKey, DivisionKey = t.DivisionKey, EmployeeKey = t.EmployeeKey, NUM = t.NUM, YEARZ = t.YEARZ, MONTHZ = t.MONTHZ, CODE = t.CODE });
        await s.Portal.DeleteDeletedTranAsync(t.id);
        await s.Desktop.DeleteDeletedRecordAsync(c, D, t.id);

        // Both desktop postings are gone and neither portal marker is left.
        Assert.Empty((await s.Desktop.GetBenefitPostingsAsync(c, D, "*"))!);
        Assert.Empty((await s.Desktop.GetTranPostingsAsync(c, D, "*"))!);
        Assert.Empty(await s.Portal.GetDeletedBenefitPostingsAsync(c, D));
        Assert.Empty(await s.Portal.GetDeletedTranAsync(c, D));
    }

    [Fact]
    public async Task PeriodForwardDeletesClearEveryDivisionOfTheCompanyFromThePeriodOn()
    {
        const string c = "C_FORWARD";
        string[] tables = ["masterdata", "tran", "benefit-postings", "deleted-tran", "deleted-benefit-postings"];
        // Seeds three rows per table: year 2024 month 2 in D1, year 2024 month 3 in D1, and year
        // 2025 month 1 in D2.
        foreach (var table in tables)
            foreach (var (division, year, month) in new[] { ("D1", 2024, 2), ("D1", 2024, 3), ("D2", 2025, 1) })
                s.OnPortal(table, new { CompanyKey = c, DivisionKey = division, EmployeeKey = "E1", NUM = "1", YEARZ = year, MONTHZ = month, CODE = 5 });

        // Each delete takes only company, year and month, with no division.
        await s.Portal.DeleteMasterDataPeriodAsync(c, 2024, 3);
        await s.Portal.DeleteDeletedTranPeriodAsync(c, 2024, 3);
        await s.Portal.DeleteTranPeriodAsync(c, 2024, 3);
        await s.Portal.DeleteDeletedBenefitPostingPeriodAsync(c, 2024, 3);
        await s.Portal.DeleteBenefitPostingPeriodAsync(c, 2024, 3);

        foreach (var table in tables)
        {
            // Only the month 2 row survives in each table, so the delete covers the given month
            // itself, later years and every division.
            var left = Assert.Single(s.PortalRows(table, c));
            Assert.Equal((2024, 2), ((int)left["YEARZ"]!, (int)left["MONTHZ"]!));
        }
    }
}
