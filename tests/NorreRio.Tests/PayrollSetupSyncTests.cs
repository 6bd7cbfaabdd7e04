/*
 * Covers the push of payroll setup data from desktop to portal: posting periods, posting groups,
 * ED codes, benefit codes, departments, pay points, pension providers, currencies and master data.
 * Each test seeds a changed desktop row, reads it with "~", maps it onto the portal DTO's
 * lower-case fields, uploads it and then resets the desktop flags. It ends by checking that the
 * desktop reports no changes and that the portal holds the row with the same fields and stamp.
 * Every test except the posting-period one first checks that the portal has no changed rows of
 * that kind.
 */
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

[Collection(nameof(StandIns))]
public class PayrollSetupSyncTests(StandIns s)
{
    private const string D = "D1";
    /// <summary>
    /// No DateTimeKind is set, and the assertions expect the stamp back exactly as seeded.
    /// </summary>
    private static readonly DateTime Stamp = new(2024, 3, 5, 14, 7, 9);

    [Fact]
    public async Task PostingPeriodsChangedOnTheDesktopReachThePortalAndTheFlagsClear()
    {
        const string c = "C_PERIODS";
        s.OnDesktop("companyfiles", new CompanyFiles { CompanyKey = c, DivisionKey = D, YEARX = 2024, MONTHX = 3, LOCKED = true, NSSF_DATE_PAID = new DateTime(2024, 4, 9, 15, 30, 0), MEMO = "March" });

        var p = Assert.Single((await s.Desktop.GetCompanyFilesAsync(c, D, "~"))!);
        // Only the date part of nssf_date_paid goes up, so the seeded 15:30 time is dropped.
        // last_modified is the current time here, so this test doesn't assert it.
        await s.Portal.UpdatePostingPeriodsAsync([new PostingPeriodOnlineDto
        {
            CompanyKey = p.CompanyKey, DivisionKey = p.DivisionKey, yearx = p.YEARX, monthx = p.MONTHX, locked = p.LOCKED,
            nssf_date_paid = p.NSSF_DATE_PAID?.Date, memo = p.MEMO, last_modified = DateTime.UtcNow,
        }]);
        // The reset runs only after the upload's await returns; an upload that throws leaves the
        // row flagged for the next run.
        await s.Desktop.ResetCompanyFilesAsync(c, D);

        Assert.Empty((await s.Desktop.GetCompanyFilesAsync(c, D, "~"))!);
        // PortalRows gives raw field values by key, so each one is cast before comparing.
        var online = Assert.Single(s.PortalRows("posting-periods", c));
        Assert.Equal((2024, 3, true), ((int)online["yearx"]!, (int)online["monthx"]!, (bool)online["locked"]!));
        // The stored date reads back with a zero time, confirming that only the date went up.
        Assert.Equal("2024-04-09T00:00:00", (string?)online["nssf_date_paid"]);
    }

    [Fact]
    public async Task PostingGroupsChangedOnTheDesktopReachThePortalAndTheFlagsClear()
    {
        const string c = "C_GROUPS";
        s.OnDesktop("postinggroups", new PostingGroups { CompanyKey = c, DivisionKey = D, PostingGroupID = 4, PostingGroupDesc = "Head office", POSTING_GROUP_Last_Modified = Stamp });

        var g = Assert.Single((await s.Desktop.GetPostingGroupsAsync(c, D, "~"))!);
        Assert.Empty(await s.Portal.GetPostingGroupsAsync(c, D, "~"));
        // PostingGroupID maps to code and the description to desc; .Value unwraps the nullable
        // stamp and would throw if the desktop row had none.
        await s.Portal.UpdatePostingGroupsAsync([new PostingGroupOnlineDto { CompanyKey = g.CompanyKey, DivisionKey = g.DivisionKey, code = g.PostingGroupID, desc = g.PostingGroupDesc, last_modified = g.POSTING_GROUP_Last_Modified!.Value }]);
        await s.Desktop.ResetPostingGroupsAsync(c, D);

        Assert.Empty((await s.Desktop.GetPostingGroupsAsync(c, D, "~"))!);
        var online = Assert.Single(await s.Portal.GetPostingGroupsAsync(c, D, "*"));
        Assert.Equal((4, "Head office", Stamp), (online.PostingGroupID, online.PostingGroupDesc, online.last_modified));
    }

    [Fact]
    public async Task EdCodesChangedOnTheDesktopReachThePortalAndTheFlagsClear()
    {
        const string c = "C_EDCODES";
        s.OnDesktop("edcodes", new EDCodes { CompanyKey = c, DivisionKey = D, CODE = 12, DESC = "Overtime", TYPE = "E", ALLOW_API_UPDATE = true, EDCODES_Last_Modified = Stamp });

        var e = Assert.Single((await s.Desktop.GetEDCodesAsync(c, D, "~"))!);
        Assert.Empty(await s.Portal.GetEDCodesAsync(c, D, "~"));
        // The ED code fields map one-to-one onto the lower-case DTO fields.
        await s.Portal.UpdateEDCodesAsync([new EDCodeOnlineDto { CompanyKey = e.CompanyKey, DivisionKey = e.DivisionKey, code = e.CODE, desc = e.DESC, type = e.TYPE, allow_api_update = e.ALLOW_API_UPDATE, last_modified = e.EDCODES_Last_Modified }]);
        await s.Desktop.ResetEDCodesAsync(c, D);

        Assert.Empty((await s.Desktop.GetEDCodesAsync(c, D, "~"))!);
        var online = Assert.Single(await s.Portal.GetEDCodesAsync(c, D, "*"));
        Assert.Equal((12, "Overtime", true, Stamp), (online.CODE, online.DESC, online.ALLOW_API_UPDATE, online.EDCODES_Last_Modified));
    }

    [Fact]
    public async Task BenefitCodesChangedOnTheDesktopReachThePortalPerYearAndTheFlagsClear()
    {
        const string c = "C_BENCODES";
        // Both rows share CODE 3 and differ only by year, so both can survive only if the portal
        // keys benefit codes by year as well as code; KRA_VALUE is set to the year to tell them
        // apart.
        foreach (var year in new[] { 2023, 2024 })
            s.OnDesktop("benefitcodes", new BenefitCodes { CompanyKey = c, DivisionKey = D, YEARZ = year, CODE = 3, DESC = $"Car {year}", KRA_VALUE = year, BENEFIT_CODES_Last_Modified = Stamp });

        var codes = (await s.Desktop.GetBenefitCodesAsync(c, D, "~"))!;
        Assert.Equal(2, codes.Count);
        Assert.Empty(await s.Portal.GetBenefitCodesAsync(c, D, "~"));
        // Both changed rows go up in one batch.
        await s.Portal.UpdateBenefitCodesAsync(codes.Select(b => new BenefitCodeOnlineDto { CompanyKey = b.CompanyKey, DivisionKey = b.DivisionKey, yearz = b.YEARZ, code = b.CODE, desc = b.DESC, kra_value = b.KRA_VALUE, last_modified = b.BENEFIT_CODES_Last_Modified }).ToList());
        await s.Desktop.ResetBenefitCodesAsync(c, D);

        Assert.Empty((await s.Desktop.GetBenefitCodesAsync(c, D, "~"))!);
        // Ordering by YEARZ makes the expected pairs line up as 2023 then 2024.
        var online = (await s.Portal.GetBenefitCodesAsync(c, D, "*")).OrderBy(b => b.YEARZ).ToList();
        Assert.Equal([(2023, 3, 2023m, Stamp), (2024, 3, 2024m, Stamp)], online.Select(b => (b.YEARZ, b.CODE, b.KRA_VALUE, b.BENEFIT_CODES_Last_Modified)));
    }

    [Fact]
    public async Task DepartmentsPayPointsAndPensionProvidersChangedOnTheDesktopReachThePortalAndTheFlagsClear()
    {
        const string c = "C_CODELISTS";
        s.OnDesktop("departments", new Departments { CompanyKey = c, DivisionKey = D, CODE = 2, DESC = "Sales", DEPARTMENT_Last_Modified = Stamp });
        s.OnDesktop("paypoints", new Paypoints { CompanyKey = c, DivisionKey = D, CODE = 5, PAY_POINT = "Mombasa", PAYPOINT_Last_Modified = Stamp });
        s.OnDesktop("pensionproviders", new PensionProviders { CompanyKey = c, DivisionKey = D, CODE = 8, PENSION_PROVIDER = "Jubilee", PENSION_PROVIDER_Last_Modified = Stamp });

        // Departments, pay points and pension providers each go through upload and then reset
        // before the next kind starts.
        var dep = Assert.Single((await s.Desktop.GetDepartmentsAsync(c, D, "~"))!);
        Assert.Empty(await s.Portal.GetDepartmentsAsync(c, D, "~"));
        await s.Portal.UpdateDepartmentsAsync([new DepartmentOnlineDto { CompanyKey = c, DivisionKey = D, code = dep.CODE, desc = dep.DESC, last_modified = dep.DEPARTMENT_Last_Modified }]);
        await s.Desktop.ResetDepartmentsAsync(c, D);

        var pay = Assert.Single((await s.Desktop.GetPayPointsAsync(c, D, "~"))!);
        Assert.Empty(await s.Portal.GetPayPointsAsync(c, D, "~"));
        await s.Portal.UpdatePayPointsAsync([new PayPointOnlineDto { CompanyKey = c, DivisionKey = D, code = pay.CODE, pay_point = pay.PAY_POINT, last_modified = pay.PAYPOINT_Last_Modified }]);
        await s.Desktop.ResetPayPointsAsync(c, D);

        var pen = Assert.Single((await s.Desktop.GetPensionProvidersAsync(c, D, "~"))!);
        Assert.Empty(await s.Portal.GetPensionProvidersAsync(c, D, "~"));
        await s.Portal.UpdatePensionProvidersAsync([new PensionProvidersOnlineDto { CompanyKey = c, DivisionKey = D, code = pen.CODE, pension_provider = pen.PENSION_PROVIDER, last_modified = pen.PENSION_PROVIDER_Last_Modified }]);
        await s.Desktop.ResetPensionProvidersAsync(c, D);

        Assert.Empty((await s.Desktop.GetDepartmentsAsync(c, D, "~"))!);
        Assert.Empty((await s.Desktop.GetPayPointsAsync(c, D, "~"))!);
        Assert.Empty((await s.Desktop.GetPensionProvidersAsync(c, D, "~"))!);
        var d = Assert.Single(await s.Portal.GetDepartmentsAsync(c, D, "*"));
        var p = Assert.Single(await s.Portal.GetPayPointsAsync(c, D, "*"));
        var n = Assert.Single(await s.Portal.GetPensionProvidersAsync(c, D, "*"));
        Assert.Equal((2, "Sales", Stamp), (d.code, d.desc, d.last_modified));
        Assert.Equal((5, "Mombasa", Stamp), (p.code, p.pay_point, p.last_modified));
        // The read side names the field pension_providers, while the upload DTO used
        // pension_provider.
        Assert.Equal((8, "Jubilee", Stamp), (n.code, n.pension_providers, n.last_modified));
    }

    [Fact]
    public async Task CurrenciesChangedOnTheDesktopReachThePortalUnderTheirIdAndTheFlagsClear()
    {
        const string c = "C_CURRENCY";
        s.OnDesktop("currencies", new Currency { CompanyKey = c, DivisionKey = D, ID = 9, YEARZ = 2024, MONTHZ = 3, SYMBOL = "USD", CURRENCY = "US Dollar", RATE = 129.5m, CURRENCY_LAST_MODIFIED = Stamp });

        var cur = Assert.Single((await s.Desktop.GetCurrencyAsync(c, D, "~"))!);
        Assert.Empty(await s.Portal.GetCurrencyAsync(c, D, "~"));
        // The desktop ID goes up as code, and the assertion reads it back as code 9.
        await s.Portal.UpdateCurrencyAsync([new CurrencyOnlineDto { CompanyKey = c, DivisionKey = D, code = cur.ID, yearz = cur.YEARZ, monthz = cur.MONTHZ, symbol = cur.SYMBOL, currency = cur.CURRENCY, rate = cur.RATE, last_modified = cur.CURRENCY_LAST_MODIFIED }]);
        await s.Desktop.ResetCurrencyAsync(c, D);

        Assert.Empty((await s.Desktop.GetCurrencyAsync(c, D, "~"))!);
        var online = Assert.Single(await s.Portal.GetCurrencyAsync(c, D, "*"));
        Assert.Equal((9, "USD", 129.5m, Stamp), (online.code, online.symbol, online.rate, online.last_modified));
    }

    [Fact]
    public async Task MasterDataChangedOnTheDesktopReachesThePortalAndTheFlagsClear()
    {
        const string c = "C_MASTER";
        s.OnDesktop("masterdata", new MasterData { CompanyKey = c, DivisionKey = D, EmployeeKey = "E1", NUM = "101", YEARZ = 2024, MONTHZ = 3, PAYE = 1200.50m, NET = 45000m, NETCALC_LAST_MODIFIED = Stamp });

        var m = Assert.Single((await s.Desktop.GetMasterDataAsync(c, D, "~"))!);
        Assert.Empty(await s.Portal.GetMasterDataAsync(c, D, "~"));
        // The employee, period and amounts map onto lower-case fields, and the desktop stamp
        // becomes last_modified.
        await s.Portal.UpdateMasterDataAsync([new MasterDataOnlineDto { CompanyKey = c, DivisionKey = D, EmployeeKey = m.EmployeeKey, num = m.NUM, yearz = m.YEARZ, monthz = m.MONTHZ, paye = m.PAYE, net = m.NET, last_modified = m.NETCALC_LAST_MODIFIED }]);
        await s.Desktop.ResetMasterDataAsync(c, D);

        Assert.Empty((await s.Desktop.GetMasterDataAsync(c, D, "~"))!);
        var online = Assert.Single(await s.Portal.GetMasterDataAsync(c, D, "*"));
        Assert.Equal(("101", 2024, 3, 1200.50m, 45000m, Stamp), (online.NUM, online.YEARZ, online.MONTHZ, online.PAYE, online.NET, online.NETCALC_LAST_MODIFIED));
    }
}
