/*
 * Uploads four kinds of payroll data (master data, benefit postings, transaction postings and
 * departments) from records fetched through _melreriaApiHelper to the store behind
 * _fastapiAppHelper. Each sync method walks every company and then each of its divisions. Per
 * company, GetPayrollSyncMode picks a mode, which becomes the fetch string passed to both helpers.
 * Per division, the method reads both sides, narrows them to a period where the mode asks for it,
 * and uploads rows that are missing online or newer locally. After a successful upload it clears
 * the pickup flags on the source side. Errors in one division are logged, and the other divisions
 * still run.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xaml;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Graphics = System.Drawing.Graphics;
using Icon = System.Drawing.Icon;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using StartupEventArgs = System.Windows.StartupEventArgs;
using NorreRio.Helpers;
using NorreRio.Models;
using SD = System.Drawing;
using W = System.Windows;


namespace NorreRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds master data payloads keyed by employee number, year and month, one company and
        /// division at a time. Companies whose payroll sync flag is off are skipped. In online
        /// period-forward full mode, the online rows from the company's start period onward are
        /// deleted first, and every filtered source row is then re-sent. In the other modes, only
        /// rows that are absent online or carry a later timestamp than their online counterpart are
        /// sent.
        /// </summary>
        private async Task SynchronizeMasterDataAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys)
        {
            LogActivity("MASTER DATA - Uploading records...");

            // Companies are handled one after another, and within each company its divisions are
            // handled in order. Each await finishes before the next request starts, so no two
            // uploads for the same company overlap.
            foreach (var company in companies)
            {
                // A company with this flag off gets no delete, no fetch, no upload and no flag
                // reset for master data. Of the four methods, this is the only one that checks the
                // flag.
                if (!company.can_sync_payroll_postings)
                {
                    LogActivity($"MASTER DATA - Skipped for {company.CompanyName} (payroll sync disabled)");
                    continue;
                }

                // The mode is decided once per company and shared by all its divisions. The inputs
                // are the manual flag and the two key sets supplied by the caller.
                var syncMode = GetPayrollSyncMode(company, isManualSync, onlineFullSyncKeys, resetKeys);
                // Incremental, and any value not listed, map to "~". The three full modes map to
                // "*". The string is passed unchanged to both Get calls below, and what it selects
                // is decided inside those helpers.
                var mode = syncMode switch
                {
                    PayrollSyncMode.Incremental => "~",
                    PayrollSyncMode.DesktopCurrentPeriodFull => "*",
                    PayrollSyncMode.OnlinePeriodForwardFull => "*",
                    PayrollSyncMode.Reset => "*",
                    _ => "~"
                };

                // The online clear runs once per company, before any division is read. The
                // re-upload below then fills that range from source rows alone instead of merging
                // with what was online. This call sits outside the per-division try, so a failure
                // here leaves the method and the remaining companies are not processed.
                if (syncMode == PayrollSyncMode.OnlinePeriodForwardFull)
                {
                    LogActivity(
                        $"MASTER DATA - Clearing online rows for {company.CompanyName} " +
                        $"from {company.full_sync_yearx}/{company.full_sync_monthx:00} forward");

                    await _fastapiAppHelper.DeleteMasterDataPeriodAsync(
                        company.CompanyKey,
                        company.full_sync_yearx,
                        company.full_sync_monthx);
                }

                // Each division has its own try block. An exception in one division is logged and
                // the loop moves on to the next division of the same company.
                foreach (var division in company.Divisions)
                {
                    try
                    {
                        // Reads the source-side master data rows for this company and division,
                        // using the fetch string chosen above.
                        var accessRecords = await _melreriaApiHelper.GetMasterDataAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        // Reads the online rows for the same company, division and fetch string.
                        // They serve as the comparison baseline for the timestamp check further
                        // down.
                        var onlineRecords = await _fastapiAppHelper.GetMasterDataAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        // Desktop current-period full mode keeps only rows whose YEARZ and MONTHZ
                        // equal the division's own current period, and it does so on both sides.
                        // For example, a division at year Y, month 3 keeps a row at (Y, 3) and
                        // drops rows at (Y, 2) and (Y+1, 3).
                        if (syncMode == PayrollSyncMode.DesktopCurrentPeriodFull)
                        {
                            accessRecords = accessRecords
                                .Where(x => x.YEARZ == division.YEARZ && x.MONTHZ == division.MONTHZ)
                                .ToList();

                            onlineRecords = onlineRecords
                                .Where(x => x.YEARZ == division.YEARZ && x.MONTHZ == division.MONTHZ)
                                .ToList();

                            LogActivity(
                                $"MASTER DATA - Desktop full sync limited to {division.YEARZ}/{division.MONTHZ:00} " +
                                $"for {company.CompanyName}, division {division.DivisionName}");
                        }
                        else if (syncMode == PayrollSyncMode.OnlinePeriodForwardFull)
                        {
                            // Keeps rows at or after the company's start period, comparing year
                            // first and then month, with the start month included. With start year
                            // Y and month 6, rows at (Y, 6), (Y, 7) and (Y+1, 1) stay, while (Y,
                            // 5) and (Y-1, 12) go.
                            accessRecords = accessRecords
                                .Where(x =>
                                    x.YEARZ > company.full_sync_yearx ||
                                    (x.YEARZ == company.full_sync_yearx && x.MONTHZ >= company.full_sync_monthx))
                                .ToList();

                            onlineRecords = onlineRecords
                                .Where(x =>
                                    x.YEARZ > company.full_sync_yearx ||
                                    (x.YEARZ == company.full_sync_yearx && x.MONTHZ >= company.full_sync_monthx))
                                .ToList();

                            LogActivity(
                                $"MASTER DATA - Online full sync limited from {company.full_sync_yearx}/{company.full_sync_monthx:00} forward " +
                                $"for {company.CompanyName}, division {division.DivisionName}");
                        }

                        // If nothing is left after filtering, the division is skipped. No upload
                        // and no flag reset happens for it. The continue moves to the next
                        // division.
                        if (!accessRecords.Any())
                        {
                            LogActivity($"No new master data for {company.CompanyName}, division {division.DivisionName}");
                            continue;
                        }

                        // Assigned on exactly one of the two branches below: either a full copy of
                        // every filtered row, or only the rows that pass the timestamp comparison.
                        List<MasterDataOnlineDto> payload;

                        // The online range was already deleted for this company, so every
                        // remaining source row is sent without comparing timestamps.
                        if (syncMode == PayrollSyncMode.OnlinePeriodForwardFull)
                        {
                            // Copies each source column to its lower-case DTO property one to one.
                            // ENG_DATE and TERM_DATE keep only their date part through .Date, and
                            // a null stays null. last_modified is null when the source timestamp
                            // is missing; otherwise it is passed through UtcOrNow.
                            payload = accessRecords.Select(ap => new MasterDataOnlineDto
                            {
                                CompanyKey = ap.CompanyKey,
                                DivisionKey = ap.DivisionKey,
                                EmployeeKey = ap.EmployeeKey,
                                num = ap.NUM,
                                yearz = ap.YEARZ,
                                monthz = ap.MONTHZ,
                                quarters = ap.QUARTERS,
                                oop = ap.OOP,
                                hosp = ap.HOSP,
                                exemption = ap.EXEMPTION,
                                insurance = ap.INSURANCE,
                                nhif_relief = ap.NHIF_RELIEF,
                                cfwd = ap.CFWD,
                                paye = ap.PAYE,
                                nssf = ap.NSSF,
                                nhif = ap.NHIF,
                                emp_pen = ap.EMP_PEN,
                                vol_nssf = ap.VOL_NSSF,
                                vol_pension = ap.VOL_PENSION,
                                housing_levy = ap.HOUSING_LEVY,
                                ahl_relief = ap.AHL_RELIEF,
                                tax_adjustment = ap.TAX_ADJUSTMENT,
                                cum_pen = ap.CUM_PEN,
                                comp_pen = ap.COMP_PEN,
                                cum_comp_pen = ap.CUM_COMP_PEN,
                                pension_provider = ap.PENSION_PROVIDER,
                                pension_provider2 = ap.PENSION_PROVIDER2,
                                balcfwd = ap.BALCFWD,
                                balbfwd = ap.BALBFWD,
                                bfwd_this_period = ap.BFWD_THIS_PERIOD,
                                prorata_adjust = ap.PRORATA_ADJUST,
                                totearn = ap.TOTEARN,
                                tot_taxable = ap.TOT_TAXABLE,
                                pen_rel = ap.PEN_REL,
                                liable = ap.LIABLE,
                                totch = ap.TOTCH,
                                unused = ap.UNUSED,
                                multi_currency = ap.MULTI_CURRENCY,
                                post_in_fc = ap.POST_IN_FC,
                                cum_pen2 = ap.CUM_PEN2,
                                emp_pen2 = ap.EMP_PEN2,
                                cur_rate = ap.CUR_RATE,
                                leave_bfwd = ap.LEAVE_BFWD,
                                this_month = ap.THIS_MONTH,
                                leave_flg = ap.LEAVE_FLG,
                                leave_cfwd = ap.LEAVE_CFWD,
                                offs_cfwd = ap.OFFS_CFWD,
                                pay_point = ap.PAY_POINT,
                                department = ap.DEPARTMENT,
                                posting_group = ap.POSTING_GROUP,
                                currency = ap.CURRENCY,
                                totded = ap.TOTDED,
                                net = ap.NET,
                                mpr = ap.MPR,
                                pen_flg = ap.PEN_FLG,
                                comp_pen2 = ap.COMP_PEN2,
                                cum_comp_pen2 = ap.CUM_COMP_PEN2,
                                payment = ap.PAYMENT,
                                bank_code = ap.BANK_CODE,
                                branch = ap.BRANCH,
                                bank_ac = ap.BANK_AC,
                                taken = ap.TAKEN,
                                sold = ap.SOLD,
                                leave_absence = ap.LEAVE_ABSENCE,
                                nssf_cumm = ap.NSSF_CUMM,
                                eng_date = ap.ENG_DATE?.Date,
                                term_date = ap.TERM_DATE?.Date,
                                last_modified = ap.NETCALC_LAST_MODIFIED.HasValue
                                    ? UtcOrNow(
                                        ap.NETCALC_LAST_MODIFIED)
                                    : (DateTime?)null
                            }).ToList();
                        }
                        else
                        {
                            // Indexes the online rows by BuildMasterDataKey over employee number,
                            // year and month. Grouping first and keeping g.First() means duplicate
                            // online keys keep the first row in fetched order, instead of making
                            // ToDictionary throw on a repeated key.
                            var onlineMap = onlineRecords
                                .GroupBy(x => BuildMasterDataKey(x.NUM, x.YEARZ, x.MONTHZ))
                                .ToDictionary(g => g.Key, g => g.First());

                            // A source row is sent when there is no online row with its key, when
                            // the online row has no timestamp, or when the source timestamp is
                            // strictly later. Both timestamps pass through UtcOrMin before the
                            // comparison. If they are equal, for example both 10:00, the row is
                            // skipped; a source row at 10:05 against an online row at 10:00 is
                            // sent.
                            payload = accessRecords
                                .Where(ap =>
                                {
                                    var rowKey = BuildMasterDataKey(ap.NUM, ap.YEARZ, ap.MONTHZ);
                                    // When the key is absent, current is left as null, which the
                                    // next check treats as a row to upload.
                                    onlineMap.TryGetValue(rowKey, out var current);

                                    if (current == null)
                                        return true;

                                    if (!current.NETCALC_LAST_MODIFIED.HasValue)
                                        return true;

                                    var desktopModified =
                                        UtcOrMin(ap.NETCALC_LAST_MODIFIED);

                                    var onlineModified =
                                        UtcOrMin(current.NETCALC_LAST_MODIFIED);

                                    return desktopModified > onlineModified;
                                })
                                .Select(ap => new MasterDataOnlineDto
                                {
                                    CompanyKey = ap.CompanyKey,
                                    DivisionKey = ap.DivisionKey,
                                    EmployeeKey = ap.EmployeeKey,
                                    num = ap.NUM,
                                    yearz = ap.YEARZ,
                                    monthz = ap.MONTHZ,
                                    quarters = ap.QUARTERS,
                                    oop = ap.OOP,
                                    hosp = ap.HOSP,
                                    exemption = ap.EXEMPTION,
                                    insurance = ap.INSURANCE,
                                    nhif_relief = ap.NHIF_RELIEF,
                                    cfwd = ap.CFWD,
                                    paye = ap.PAYE,
                                    nssf = ap.NSSF,
                                    nhif = ap.NHIF,
                                    emp_pen = ap.EMP_PEN,
                                    vol_nssf = ap.VOL_NSSF,
                                    vol_pension = ap.VOL_PENSION,
                                    housing_levy = ap.HOUSING_LEVY,
                                    ahl_relief = ap.AHL_RELIEF,
                                    tax_adjustment = ap.TAX_ADJUSTMENT,
                                    cum_pen = ap.CUM_PEN,
                                    comp_pen = ap.COMP_PEN,
                                    cum_comp_pen = ap.CUM_COMP_PEN,
                                    pension_provider = ap.PENSION_PROVIDER,
                                    pension_provider2 = ap.PENSION_PROVIDER2,
                                    balcfwd = ap.BALCFWD,
                                    balbfwd = ap.BALBFWD,
                                    bfwd_this_period = ap.BFWD_THIS_PERIOD,
                                    prorata_adjust = ap.PRORATA_ADJUST,
                                    totearn = ap.TOTEARN,
                                    tot_taxable = ap.TOT_TAXABLE,
                                    pen_rel = ap.PEN_REL,
                                    liable = ap.LIABLE,
                                    totch = ap.TOTCH,
                                    unused = ap.UNUSED,
                                    multi_currency = ap.MULTI_CURRENCY,
                                    post_in_fc = ap.POST_IN_FC,
                                    cum_pen2 = ap.CUM_PEN2,
                                    emp_pen2 = ap.EMP_PEN2,
                                    cur_rate = ap.CUR_RATE,
                                    leave_bfwd = ap.LEAVE_BFWD,
                                    this_month = ap.THIS_MONTH,
                                    leave_flg = ap.LEAVE_FLG,
                                    leave_cfwd = ap.LEAVE_CFWD,
                                    offs_cfwd = ap.OFFS_CFWD,
                                    pay_point = ap.PAY_POINT,
                                    department = ap.DEPARTMENT,
                                    posting_group = ap.POSTING_GROUP,
                                    currency = ap.CURRENCY,
                                    totded = ap.TOTDED,
                                    net = ap.NET,
                                    mpr = ap.MPR,
                                    pen_flg = ap.PEN_FLG,
                                    comp_pen2 = ap.COMP_PEN2,
                                    cum_comp_pen2 = ap.CUM_COMP_PEN2,
                                    payment = ap.PAYMENT,
                                    bank_code = ap.BANK_CODE,
                                    branch = ap.BRANCH,
                                    bank_ac = ap.BANK_AC,
                                    taken = ap.TAKEN,
                                    sold = ap.SOLD,
                                    leave_absence = ap.LEAVE_ABSENCE,
                                    nssf_cumm = ap.NSSF_CUMM,
                                    eng_date = ap.ENG_DATE?.Date,
                                    term_date = ap.TERM_DATE?.Date,
                                    last_modified = ap.NETCALC_LAST_MODIFIED.HasValue
                                        ? UtcOrNow(
                                            ap.NETCALC_LAST_MODIFIED)
                                        : (DateTime?)null
                                }).ToList();
                        }

                        // The upload and the flag reset happen only when at least one row
                        // qualified. If every source row was older than or equal to its online
                        // copy, the source pickup flags stay set.
                        if (payload.Any())
                        {
                            await _fastapiAppHelper.UpdateMasterDataAsync(payload);

                            LogActivity(
                                $"Uploaded {payload.Count} master data rows for " +
                                $"{company.CompanyName}, division {division.DivisionName}");

                            // The reset runs only after UpdateMasterDataAsync has returned. If the
                            // upload throws, control jumps to the catch, the flags stay set, and
                            // the same rows are fetched again on the next run.
                            await _melreriaApiHelper.ResetMasterDataAsync(
                                company.CompanyKey,
                                division.DivisionKey);

                            LogActivity(
                                $"Reset MASTER data pickup flags for {company.CompanyName}, " +
                                $"division {division.DivisionName}");
                        }
                        else
                        {
                            LogActivity($"No newer master data found for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The screen log gets only the exception message. The file log below
                        // receives the whole exception text, including its stack trace.
                        LogActivity(
                            $"Error uploading master data for {company.CompanyName}, " +
                            $"division {division.DivisionName}: {ex.Message}");

                        // The error is written against the company's DatabasePath and this run's
                        // syncDateTime, so failures from one run are grouped per company.
                        LogErrorToFile(
                            company.DatabasePath,
                            syncDateTime,
                            $"Master data upload failed: {ex}");
                    }
                }
            }

            // Logged once after all companies and divisions have been processed, even when some
            // divisions failed.
            LogActivity("MASTER DATA upload completed.");
        }


        /// <summary>
        /// Works like the master data sync, except that it has no per-company payroll flag check.
        /// Rows are keyed by employee number, year, month and benefit code. The online baseline
        /// comes from GetUnsyncedBenefitPostingsAsync, and the DTO carries only the key fields plus
        /// last_modified. As with master data, period-forward mode clears the online range before
        /// the divisions are read, and a failure in that clear is not caught per division.
        /// </summary>
        private async Task SynchronizeBenefitPostingsAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys)
        {
            LogActivity("BENEFIT POSTINGS - Uploading records...");

            foreach (var company in companies)
            {
                // The mode is chosen per company and mapped to "~" or "*" exactly as in the master
                // data sync.
                var syncMode = GetPayrollSyncMode(company, isManualSync, onlineFullSyncKeys, resetKeys);
                var mode = syncMode switch
                {
                    PayrollSyncMode.Incremental => "~",
                    PayrollSyncMode.DesktopCurrentPeriodFull => "*",
                    PayrollSyncMode.OnlinePeriodForwardFull => "*",
                    PayrollSyncMode.Reset => "*",
                    _ => "~"
                };

                if (syncMode == PayrollSyncMode.OnlinePeriodForwardFull)
                {
                    LogActivity(
                        $"BENEFIT POSTINGS - Clearing online rows for {company.CompanyName} " +
                        $"from {company.full_sync_yearx}/{company.full_sync_monthx:00} forward");

                    // The clear runs once per company, outside the division try, before any
                    // benefit postings are fetched.
                    await _fastapiAppHelper.DeleteBenefitPostingPeriodAsync(
                        company.CompanyKey,
                        company.full_sync_yearx,
                        company.full_sync_monthx);
                }

                foreach (var division in company.Divisions)
                {
                    try
                    {
                        // Reads source benefit postings for this division using the company's
                        // fetch string.
                        var accessRecords = await _melreriaApiHelper.GetBenefitPostingsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        // Reads the online benefit postings that serve as the comparison baseline
                        // for this division.
                        var onlineRecords = await _fastapiAppHelper.GetUnsyncedBenefitPostingsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        // Same current-period restriction as master data: only rows at the
                        // division's own YEARZ and MONTHZ survive, on both sides.
                        if (syncMode == PayrollSyncMode.DesktopCurrentPeriodFull)
                        {
                            accessRecords = accessRecords
                                .Where(x => x.YEARZ == division.YEARZ && x.MONTHZ == division.MONTHZ)
                                .ToList();

                            onlineRecords = onlineRecords
                                .Where(x => x.YEARZ == division.YEARZ && x.MONTHZ == division.MONTHZ)
                                .ToList();

                            LogActivity(
                                $"BENEFIT POSTINGS - Desktop full sync limited to {division.YEARZ}/{division.MONTHZ:00} " +
                                $"for {company.CompanyName}, division {division.DivisionName}");
                        }
                        else if (syncMode == PayrollSyncMode.OnlinePeriodForwardFull)
                        {
                            // Same start-period rule as master data: year first, then month, with
                            // the start month included.
                            accessRecords = accessRecords
                                .Where(x =>
                                    x.YEARZ > company.full_sync_yearx ||
                                    (x.YEARZ == company.full_sync_yearx && x.MONTHZ >= company.full_sync_monthx))
                                .ToList();

                            onlineRecords = onlineRecords
                                .Where(x =>
                                    x.YEARZ > company.full_sync_yearx ||
                                    (x.YEARZ == company.full_sync_yearx && x.MONTHZ >= company.full_sync_monthx))
                                .ToList();

                            LogActivity(
                                $"BENEFIT POSTINGS - Online full sync limited from {company.full_sync_yearx}/{company.full_sync_monthx:00} forward " +
                                $"for {company.CompanyName}, division {division.DivisionName}");
                        }

                        // An empty source list skips the division without any upload or reset.
                        if (!accessRecords.Any())
                        {
                            LogActivity($"No new benefit postings for {company.CompanyName}, division {division.DivisionName}");
                            continue;
                        }

                        List<BenefitPostingOnlineDto> payload;

                        if (syncMode == PayrollSyncMode.OnlinePeriodForwardFull)
                        {
                            // Every filtered row is sent. UtcOrNow is called even when
                            // BENEFIT_POSTING_LAST_MODIFIED is missing, unlike master data, which
                            // sends null in that case. What a null yields is decided inside
                            // UtcOrNow.
                            payload = accessRecords.Select(ap => new BenefitPostingOnlineDto
                            {
                                CompanyKey = ap.CompanyKey,
                                DivisionKey = ap.DivisionKey,
                                NUM = ap.NUM,
                                YEARZ = ap.YEARZ,
                                MONTHZ = ap.MONTHZ,
                                CODE = ap.CODE,
                                last_modified = UtcOrNow(
                                    ap.BENEFIT_POSTING_LAST_MODIFIED)
                            }).ToList();
                        }
                        else
                        {
                            // Benefit postings are keyed by employee number, year, month and
                            // benefit code, so one employee can have several postings in a period.
                            // Duplicate online keys keep the first row.
                            var onlineMap = onlineRecords
                                .GroupBy(x => BuildPostingKey(x.NUM, x.YEARZ, x.MONTHZ, x.CODE))
                                .ToDictionary(g => g.Key, g => g.First());

                            // A row is sent when it is new online, when the online copy has no
                            // timestamp, or when the source timestamp is strictly later after
                            // UtcOrMin on both sides.
                            payload = accessRecords
                                .Where(ap =>
                                {
                                    var rowKey = BuildPostingKey(ap.NUM, ap.YEARZ, ap.MONTHZ, ap.CODE);
                                    onlineMap.TryGetValue(rowKey, out var current);

                                    // A missing online row and a missing online timestamp both
                                    // count as needing an upload.
                                    if (current == null || !current.last_modified.HasValue)
                                        return true;

                                    var desktopModified =
                                        UtcOrMin(ap.BENEFIT_POSTING_LAST_MODIFIED);

                                    var onlineModified =
                                        UtcOrMin(current.last_modified);

                                    return desktopModified > onlineModified;
                                })
                                .Select(ap => new BenefitPostingOnlineDto
                                {
                                    CompanyKey = ap.CompanyKey,
                                    DivisionKey = ap.DivisionKey,
                                    NUM = ap.NUM,
                                    YEARZ = ap.YEARZ,
                                    MONTHZ = ap.MONTHZ,
                                    CODE = ap.CODE,
                                    last_modified = UtcOrNow(
                                        ap.BENEFIT_POSTING_LAST_MODIFIED)
                                }).ToList();
                        }

                        // The flag reset follows the upload only when something was sent. An empty
                        // payload leaves the source flags untouched.
                        if (payload.Any())
                        {
                            await _fastapiAppHelper.UpdateBenefitPostingsAsync(payload);
                            LogActivity($"Uploaded {payload.Count} benefit postings for {company.CompanyName}, division {division.DivisionName}");
                            // Reached only after UpdateBenefitPostingsAsync completes. A thrown
                            // upload skips the reset, so the rows stay pending at the source.
                            await _melreriaApiHelper.ResetBenefitPostingAsync(company.CompanyKey, division.DivisionKey);
                        }
                        else
                        {
                            LogActivity($"No newer benefit postings found for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The screen log gets the message, and the file gets the full exception
                        // under this company's database path.
                        LogActivity($"Error uploading benefit postings for {company.CompanyName}, division {division.DivisionName}: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Benefit posting upload failed: {ex}");
                    }
                }
            }

            LogActivity("BENEFIT POSTINGS upload completed.");
        }



        /// <summary>
        /// Follows the same pattern as benefit postings but sends POSTING_AMOUNT and DEPARTMENT as
        /// well. Rows with YEARZ equal to 0 pass both period filters whatever the division's period
        /// or the company's start period. Matching uses employee number, year, month and code
        /// through BuildPostingKey.
        /// </summary>
        private async Task SynchronizeTranPostingsAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys)
        {
            LogActivity("TRANS POSTINGS - Uploading records...");

            foreach (var company in companies)
            {
                var syncMode = GetPayrollSyncMode(company, isManualSync, onlineFullSyncKeys, resetKeys);

                // Same fetch string mapping as in the other sync methods: full modes use "*", the
                // rest use "~".
                var mode = syncMode switch
                {
                    PayrollSyncMode.Incremental => "~",
                    PayrollSyncMode.DesktopCurrentPeriodFull => "*",
                    PayrollSyncMode.OnlinePeriodForwardFull => "*",
                    PayrollSyncMode.Reset => "*",
                    _ => "~"
                };

                if (syncMode == PayrollSyncMode.OnlinePeriodForwardFull)
                {
                    LogActivity(
                        $"TRANS POSTINGS - Clearing online rows for {company.CompanyName} " +
                        $"from {company.full_sync_yearx}/{company.full_sync_monthx:00} forward");

                    // The company-wide online clear for transaction postings, run before the
                    // division loop and outside its try.
                    await _fastapiAppHelper.DeleteTranPeriodAsync(
                        company.CompanyKey,
                        company.full_sync_yearx,
                        company.full_sync_monthx);
                }

                foreach (var division in company.Divisions)
                {
                    try
                    {
                        // Reads source transaction postings for this division.
                        var payrollRecords = await _melreriaApiHelper.GetTranPostingsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        // Reads online transaction postings as the comparison baseline.
                        var onlineRecords = await _fastapiAppHelper.GetUnsyncedTranPostingsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        if (syncMode == PayrollSyncMode.DesktopCurrentPeriodFull)
                        {
                            // && binds tighter than ||, so a row stays if YEARZ is 0, or if both
                            // year and month match the division. For a division at year Y, month
                            // 4, rows at (0, 9) and (Y, 4) stay, while (Y, 5) goes.
                            payrollRecords = payrollRecords.Where(x =>
                                    x.YEARZ == 0 || x.YEARZ == division.YEARZ && x.MONTHZ == division.MONTHZ)
                                .ToList();

                            onlineRecords = onlineRecords.Where(x =>
                                    x.YEARZ == 0 || x.YEARZ == division.YEARZ && x.MONTHZ == division.MONTHZ)
                                .ToList();

                            LogActivity(
                                $"TRANS POSTINGS - Desktop full sync limited to {division.YEARZ}/{division.MONTHZ:00} " +
                                $"for {company.CompanyName}, division {division.DivisionName}");
                        }
                        else if (syncMode == PayrollSyncMode.OnlinePeriodForwardFull)
                        {
                            // A row stays if YEARZ is 0, if its year is after the start year, or
                            // if it has the start year with a month at or after the start month.
                            // With start year Y and month 6, (0, 1), (Y, 6) and (Y+1, 2) stay,
                            // while (Y, 5) goes.
                            payrollRecords = payrollRecords.Where(x =>
                                    x.YEARZ == 0 ||
                                    x.YEARZ > company.full_sync_yearx ||
                                    (x.YEARZ == company.full_sync_yearx && x.MONTHZ >= company.full_sync_monthx))
                                .ToList();

                            onlineRecords = onlineRecords.Where(x =>
                                    x.YEARZ == 0 ||
                                    x.YEARZ > company.full_sync_yearx ||
                                    (x.YEARZ == company.full_sync_yearx && x.MONTHZ >= company.full_sync_monthx))
                                .ToList();

                            LogActivity(
                                $"TRANS POSTINGS - Online full sync limited to {company.full_sync_yearx}/{company.full_sync_monthx:00} forward " +
                                $"for {company.CompanyName}, division {division.DivisionName}");
                        }

                        // No remaining source rows means no upload and no flag reset for this
                        // division.
                        if (!payrollRecords.Any())
                        {
                            LogActivity($"No new transaction postings for {company.CompanyName}, division {division.DivisionName}");
                            continue;
                        }

                        List<TranPostingOnlineDto> payload;

                        // Period-forward mode sends every filtered row, including the YEARZ 0
                        // rows, with last_modified passed through UtcOrNow.
                        if (syncMode == PayrollSyncMode.OnlinePeriodForwardFull)
                        {
                            payload = payrollRecords.Select(ap => new TranPostingOnlineDto
                            {
                                CompanyKey = ap.CompanyKey,
                                DivisionKey = ap.DivisionKey,
                                NUM = ap.NUM,
                                YEARZ = ap.YEARZ,
                                MONTHZ = ap.MONTHZ,
                                CODE = ap.CODE,
                                POSTING_AMOUNT = ap.POSTING_AMOUNT,
                                DEPARTMENT = ap.DEPARTMENT,
                                last_modified = UtcOrNow(ap.TRAN_LAST_MODIFIED)
                            }).ToList();
                        }
                        else
                        {
                            // First-wins index of online postings keyed by employee number, year,
                            // month and code. Repeated keys do not throw.
                            var onlineMap = onlineRecords
                                .GroupBy(x => BuildPostingKey(x.NUM, x.YEARZ, x.MONTHZ, x.CODE))
                                .ToDictionary(g => g.Key, g => g.First());

                            // Sends rows with no online match, with an online match that has no
                            // timestamp, or with a strictly later source timestamp. Equal
                            // timestamps are skipped.
                            payload = payrollRecords.Where(ap =>
                                {
                                    var rowKey = BuildPostingKey(ap.NUM, ap.YEARZ, ap.MONTHZ, ap.CODE);
                                    onlineMap.TryGetValue(rowKey, out var current);

                                    if (current == null)
                                        return true;

                                    if (!current.last_modified.HasValue)
                                        return true;

                                    var desktopModified =
                                        UtcOrMin(ap.TRAN_LAST_MODIFIED);

                                    var onlineModified =
                                        UtcOrMin(current.last_modified);

                                    return desktopModified > onlineModified;
                                })
                                .Select(ap => new TranPostingOnlineDto
                                {
                                    CompanyKey = ap.CompanyKey,
                                    DivisionKey = ap.DivisionKey,
                                    NUM = ap.NUM,
                                    YEARZ = ap.YEARZ,
                                    MONTHZ = ap.MONTHZ,
                                    CODE = ap.CODE,
                                    POSTING_AMOUNT = ap.POSTING_AMOUNT,
                                    DEPARTMENT = ap.DEPARTMENT,
                                    last_modified = UtcOrNow(ap.TRAN_LAST_MODIFIED)
                                }).ToList();
                        }

                        if (payload.Any())
                        {
                            // The upload comes before the reset, so a failed upload leaves the
                            // source flags set for the next run.
                            await _fastapiAppHelper.UpdateTranAsync(payload);
                            LogActivity($"Uploaded {payload.Count} trans postings for {company.CompanyName}, division {division.DivisionName}");
                            await _melreriaApiHelper.ResetTranPostingAsync(company.CompanyKey, division.DivisionKey);
                        }
                        else
                        {
                            LogActivity($"No newer trans postings found for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Full exception details go to the company's error file, and only the
                        // message goes to the activity log.
                        LogActivity($"Error uploading trans postings for {company.CompanyName}, division {division.DivisionName}: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Tran posting upload failed: {ex}");
                    }
                }
            }

            LogActivity("TRANS POSTINGS upload completed.");
        }
        /// <summary>
        /// Turns a department code into its decimal string form. Source CODE and online code pass
        /// through the same conversion, so an online 12 and a source 12 both become "12" and match.
        /// </summary>
        private static string BuildDepartmentKey(int code)
        {
            return code.ToString();
        }

        /// <summary>
        /// Same conversion as BuildDepartmentKey, applied to pay point codes.
        /// </summary>
        private static string BuildPayPointKey(int code)
        {
            return code.ToString();
        }

        /// <summary>
        /// Uploads departments per company and division, matched by code alone. There is no period
        /// filtering and no online delete step in any mode, so the mode only decides the fetch
        /// string. Unlike the other three methods, it resets the source flags whenever the source
        /// returned any rows, even if none were newer than their online copies.
        /// </summary>
        private async Task SynchronizeDepartmentsAsync(
    List<Company> companies,
    string syncDateTime,
    bool isManualSync,
    HashSet<string> onlineFullSyncKeys,
    HashSet<string> resetKeys)
        {
            LogActivity("DEPARTMENTS - Uploading records...");

            foreach (var company in companies)
            {
                // The mode is computed only to choose "~" or "*". No branch below checks it.
                var syncMode = GetPayrollSyncMode(company, isManualSync, onlineFullSyncKeys, resetKeys);
                var mode = syncMode switch
                {
                    PayrollSyncMode.Incremental => "~",
                    PayrollSyncMode.DesktopCurrentPeriodFull => "*",
                    PayrollSyncMode.OnlinePeriodForwardFull => "*",
                    PayrollSyncMode.Reset => "*",
                    _ => "~"
                };

                foreach (var division in company.Divisions)
                {
                    try
                    {
                        // Reads source departments for this division.
                        var accessRecords = await _melreriaApiHelper.GetDepartmentsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        // Reads online departments as the timestamp baseline.
                        var onlineRecords = await _fastapiAppHelper.GetDepartmentsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        // Both the upload and the flag reset sit inside this check. An empty
                        // source list only logs.
                        if (accessRecords.Any())
                        {
                            // Indexes online departments by code string. A repeated code keeps its
                            // first row instead of failing the dictionary build.
                            var onlineMap = onlineRecords
                                .GroupBy(x => BuildDepartmentKey(x.code))
                                .ToDictionary(g => g.Key, g => g.First());

                            var payload = accessRecords
                                .Where(ap =>
                                {
                                    var rowKey = BuildDepartmentKey(ap.CODE);

                                    onlineMap.TryGetValue(rowKey, out var current);

                                    // A department is sent when its code is new online, when the
                                    // online copy lacks a timestamp, or when the source timestamp
                                    // is strictly later after UtcOrMin on both sides.
                                    if (current == null ||
                                        !current.last_modified.HasValue)
                                        return true;

                                    var desktopModified =
                                        UtcOrMin(ap.DEPARTMENT_Last_Modified);

                                    var onlineModified =
                                        UtcOrMin(current.last_modified);

                                    return desktopModified > onlineModified;
                                })
                                .Select(ap => new DepartmentOnlineDto
                                {
                                    CompanyKey = ap.CompanyKey,
                                    DivisionKey = ap.DivisionKey,
                                    code = ap.CODE,
                                    desc = ap.DESC,
                                    last_modified = ap.DEPARTMENT_Last_Modified.HasValue
                                        ? UtcOrNow(ap.DEPARTMENT_Last_Modified)
                                        : (DateTime?)null
                                })
                                .ToList();

                            if (payload.Any())
                            {
                                await _fastapiAppHelper.UpdateDepartmentsAsync(payload);

                                LogActivity(
                                    $"Uploaded {payload.Count} departments for " +
                                    $"{company.CompanyName}, division {division.DivisionName}");
                            }
                            else
                            {
                                LogActivity(
                                    $"No new departments found for " +
                                    $"{company.CompanyName}, division {division.DivisionName}");
                            }
                            // Runs whether or not anything was uploaded, but only after
                            // UpdateDepartmentsAsync returns. A thrown upload skips it, and the
                            // rows stay flagged at the source.
                            await _melreriaApiHelper.ResetDepartmentsAsync(company.CompanyKey, division.DivisionKey);
                        }
                        else
                        {
                            LogActivity(
                                $"No new departments found for " +
                                $"{company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The activity line carries no company or division name, and the file
                        // entry gets ex.Message only, not the full exception text the other
                        // methods write.
                        LogActivity($"Error uploading departments: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime,
                            $"Department upload failed: {ex.Message}");
                    }
                }
            }

            // Logged after every company and division has been attempted.
            LogActivity("DEPARTMENTS upload completed.");
        }
    }
}
