/*
 * Runs a two-way sync of benefit postings between a desktop store, reached through
 * _melreriaApiHelper, and an online store, reached through _fastapiAppHelper, for each company and
 * division. For each company a payroll sync mode is chosen, and that mode sets the posting filter
 * passed to both fetches and how far back rows are taken. In online period-forward mode, the
 * company's online rows from the full-sync period onward are first cleared, and then every
 * matching desktop row is uploaded. In the other modes, rows are matched by posting key and the
 * side with the newer timestamp overwrites the other, with sync flags reset after each successful
 * batch. After that, unless the mode is online period-forward or the division is locked, deletions
 * recorded online are applied to the desktop one at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
using NorreRio.Models;
using System.Windows.Threading;

namespace NorreRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs companies and divisions one after another, awaiting each call in turn. syncDateTime
        /// is only passed on to the desktop batch update and to the error log, while isManualSync,
        /// onlineFullSyncKeys and resetKeys are used only to choose the mode. An exception inside a
        /// division is caught and logged, so one failing division does not stop the others.
        /// </summary>
        private async Task UpdateBenefitPostingsAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys)
        {
            LogActivity("BENEFIT POSTING - Synchronizing data (two-way)...");

            foreach (var company in companies)
            {
                // The skip covers the whole company, so its deleted-record handling is skipped as
                // well.
                if (!company.can_sync_payroll_postings)
                {
                    LogActivity($"BENEFIT POSTING - Skipped for {company.CompanyName} (payroll sync disabled)");
                    continue;
                }

                var mode = GetPayrollSyncMode(company, isManualSync, onlineFullSyncKeys, resetKeys);
                // Only Incremental, or a mode not listed here, gives "~". Both full modes and
                // Reset give "*". Reset has no branch of its own below: it uses the timestamp
                // comparison and the deletion pass, just like Incremental.
                string postingMode = mode switch
                {
                    PayrollSyncMode.Incremental => "~",
                    PayrollSyncMode.DesktopCurrentPeriodFull => "*",
                    PayrollSyncMode.OnlinePeriodForwardFull => "*",
                    PayrollSyncMode.Reset => "*",
                    _ => "~"
                };

                // This runs once per company, before the division loop, so the online period is
                // cleared before any division uploads into it. The markers are cleared first, then
                // the rows.
                if (mode == PayrollSyncMode.OnlinePeriodForwardFull)
                {
                    LogActivity($"BENEFIT POSTING - Clearing online rows for {company.CompanyName} " +
                                $"from {company.full_sync_yearx}/{company.full_sync_monthx:00} forward");

                    await _fastapiAppHelper.DeleteDeletedBenefitPostingPeriodAsync(
                        company.CompanyKey,
                        company.full_sync_yearx,
                        company.full_sync_monthx);

                    await _fastapiAppHelper.DeleteBenefitPostingPeriodAsync(
                        company.CompanyKey,
                        company.full_sync_yearx,
                        company.full_sync_monthx);
                }  

                foreach (var division in company.Divisions)
                {
                    // This try covers fetching, comparing, uploading and downloading. If it fails,
                    // the catch logs the error and the code still goes on to the deletion pass for
                    // the same division.
                    try
                    {
                        var accessPostings = await _melreriaApiHelper.GetBenefitPostingsAsync(company.CompanyKey, division.DivisionKey, postingMode);
                        var onlinePostings = await _fastapiAppHelper.GetUnsyncedBenefitPostingsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            postingMode);

                        // Both lists are narrowed to the division's own current YEARZ and MONTHZ.
                        // Divisions of one company can therefore be limited to different periods
                        // in the same run.
                        if (mode == PayrollSyncMode.DesktopCurrentPeriodFull)
                        {
                            accessPostings = accessPostings.Where(access => access.YEARZ == division.YEARZ && access.MONTHZ == division.MONTHZ).ToList();
                            onlinePostings = onlinePostings.Where(x => x.YEARZ == division.YEARZ && x.MONTHZ == division.MONTHZ).ToList();

                            LogActivity($"BENEFIT POSTING - Desktop full sync limited to {division.YEARZ}/{division.MONTHZ:00} " +
                                        $"for {company.CompanyName}, division {division.DivisionName}");
                        }
                        else if (mode == PayrollSyncMode.OnlinePeriodForwardFull)
                        {
                            // The bound includes the start period. If full_sync_monthx is 4, rows
                            // from month 3 of that year are dropped, rows from month 4 are kept,
                            // and rows from any month of a later year are kept.
                            accessPostings = accessPostings
                                .Where(access => access.YEARZ > company.full_sync_yearx ||
                                                 (access.YEARZ == company.full_sync_yearx && access.MONTHZ >= company.full_sync_monthx))
                                .ToList();

                            onlinePostings = onlinePostings
                                .Where(x => x.YEARZ > company.full_sync_yearx ||
                                            (x.YEARZ == company.full_sync_yearx && x.MONTHZ >= company.full_sync_monthx))
                                .ToList();

                            LogActivity($"BENEFIT POSTING - Online full sync limited from {company.full_sync_yearx}/{company.full_sync_monthx:00} forward " +
                                        $"for {company.CompanyName}, division {division.DivisionName}");
                        }

                        // These lists feed two separate branches below: rows to upload online,
                        // rows to write into the desktop store, and the online identities whose
                        // sync flags are reset once the desktop write succeeds.
                        var updatesForOnline = new List<BenefitPostingOnlineDto>();
                        var updatesForAccess = new List<BenefitPostings>();
                        var syncResetRows = new List<PostingSyncResetDto>();

                        // No timestamps are compared here. The online period was cleared above, so
                        // every filtered desktop row is sent, and updatesForAccess stays empty, so
                        // nothing is downloaded in this mode.
                        if (mode == PayrollSyncMode.OnlinePeriodForwardFull)
                        {
                            updatesForOnline = accessPostings
                                .Select(access => new BenefitPostingOnlineDto
                                {
                                    CompanyKey = access.CompanyKey,
                                    DivisionKey = access.DivisionKey,
                                    EmployeeKey = access.EmployeeKey,
                                    NUM = access.NUM,
                                    YEARZ = access.YEARZ,
                                    MONTHZ = access.MONTHZ,
                                    CODE = access.CODE,
                                    VALUE = access.VALUE,
                                    car_value = access.CAR_VALUE,
                                    make_of_car = access.MAKE_OF_CAR,
                                    car_reg_no = access.CAR_REG_NO,
                                    body_type = access.BODY_TYPE,
                                    cc_rating = access.CC_RATING,
                                    type_of_car_cost = access.TYPE_OF_CAR_COST,
                                    RECALC_NEEDED = access.RECALC_NEEDED,
                                    last_modified = access.BENEFIT_POSTING_LAST_MODIFIED.HasValue
                                        ? TruncateToSeconds(UtcOrNow(access.BENEFIT_POSTING_LAST_MODIFIED))
                                        : null
                                })
                                .ToList();
                        }
                        else
                        {
                            // Rows are keyed by NUM (null becomes empty), YEARZ, MONTHZ and CODE.
                            // EmployeeKey is not part of the key. When two rows share a key, only
                            // the first row is compared and moved.
                            var accessDict = accessPostings
                                .GroupBy(x => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE))
                                .ToDictionary(g => g.Key, g => g.First());

                            var onlineDict = onlinePostings
                                .GroupBy(x => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE))
                                .ToDictionary(g => g.Key, g => g.First());

                            // Iterating over both key sets means a row that exists on only one
                            // side is still visited. That covers the one-sided cases handled by
                            // the branches below.
                            foreach (var key in accessDict.Keys.Union(onlineDict.Keys).Distinct())
                            {
                                accessDict.TryGetValue(key, out var access);
                                onlineDict.TryGetValue(key, out var online);

                                // A missing timestamp becomes the minimum value, so a row with no
                                // modification time loses to any dated row on the other side. If
                                // neither side has a time, both compare equal and nothing moves.
                                // The online side's edit time is its last_modified.
                                var accessModified = TruncateToSeconds(UtcOrMin(access?.BENEFIT_POSTING_LAST_MODIFIED));
                                // Both times are run through the same truncation, so they are
                                // compared on equal terms. When the times are equal, neither
                                // branch below runs and the row stays where it is.
                                var onlineModified = TruncateToSeconds(UtcOrMin(online?.last_modified));

                                // Upload happens when the row exists only on the desktop, or when
                                // the desktop time is strictly later. For example, a desktop-only
                                // key has online == null, so it goes up. An online-only key fails
                                // this test and is caught by the access == null check in the next
                                // branch.
                                if (online == null || (access != null && accessModified > onlineModified))
                                {
                                    if (access != null)
                                    {
                                        // A desktop row with no timestamp is sent with
                                        // last_modified set to null, not the minimum value used in
                                        // the comparison above.
                                        updatesForOnline.Add(new BenefitPostingOnlineDto
                                        {
                                            CompanyKey = access.CompanyKey,
                                            DivisionKey = access.DivisionKey,
                                            EmployeeKey = access.EmployeeKey,
                                            NUM = access.NUM,
                                            YEARZ = access.YEARZ,
                                            MONTHZ = access.MONTHZ,
                                            CODE = access.CODE,
                                            VALUE = access.VALUE,
                                            car_value = access.CAR_VALUE,
                                            make_of_car = access.MAKE_OF_CAR,
                                            car_reg_no = access.CAR_REG_NO,
                                            body_type = access.BODY_TYPE,
                                            cc_rating = access.CC_RATING,
                                            type_of_car_cost = access.TYPE_OF_CAR_COST,
                                            RECALC_NEEDED = access.RECALC_NEEDED,
                                            last_modified = access.BENEFIT_POSTING_LAST_MODIFIED.HasValue
                                                ? TruncateToSeconds(UtcOrNow(access.BENEFIT_POSTING_LAST_MODIFIED))
                                                : null
                                        });
                                    }
                                }
                                else if (access == null || onlineModified > accessModified)
                                {
                                    if (online != null)
                                    {
                                        // Both desktop timestamp fields are set to the online
                                        // time. Once stored, the next run's comparison should find
                                        // the two sides equal, so the row is not sent back online.
                                        updatesForAccess.Add(new BenefitPostings
                                        {
                                            CompanyKey = online.CompanyKey,
                                            DivisionKey = online.DivisionKey,
                                            EmployeeKey = online.EmployeeKey,
                                            NUM = online.NUM,
                                            YEARZ = online.YEARZ,
                                            MONTHZ = online.MONTHZ,
                                            CODE = online.CODE,
                                            VALUE = online.VALUE,
                                            CAR_VALUE = online.CAR_VALUE,
                                            MAKE_OF_CAR = online.MAKE_OF_CAR,
                                            CAR_REG_NO = online.CAR_REG_NO,
                                            BODY_TYPE = online.BODY_TYPE,
                                            CC_RATING = online.CC_RATING,
                                            TYPE_OF_CAR_COST = online.TYPE_OF_CAR_COST,
                                            BENEFIT_POSTING_LAST_MODIFIED = TruncateToSeconds(UtcOrMin(online.last_modified)),
                                            ONLINE_BENEFIT_POSTING_MODIFIED = TruncateToSeconds(UtcOrMin(online.last_modified))
                                        });

                                        // This is the online identity of the downloaded row. The
                                        // reset is sent only after the desktop batch write has
                                        // succeeded.
                                        syncResetRows.Add(new PostingSyncResetDto
                                        {
                                            CompanyKey = online.CompanyKey,
                                            DivisionKey = online.DivisionKey,
                                            EmployeeKey = online.EmployeeKey,
                                            num = online.NUM,
                                            YEARZ = online.YEARZ,
                                            MONTHZ = online.MONTHZ,
                                            CODE = online.CODE
                                        });
                                    }
                                }
                            }
                        }

                        // The desktop reset for the whole division runs only after the upload call
                        // returns. If the upload throws, the catch below is reached first and the
                        // desktop flags are left unchanged.
                        if (updatesForOnline.Any())
                        {
                            await _fastapiAppHelper.UpdateBenefitPostingsAsync(updatesForOnline);
                            LogActivity($"Uploaded {updatesForOnline.Count} benefit posting rows for {company.CompanyName}, division {division.DivisionName}");

                            await _melreriaApiHelper.ResetBenefitPostingAsync(company.CompanyKey, division.DivisionKey);
                        }

                        if (updatesForAccess.Any())
                        {
                            // In a locked division nothing is written to the desktop and the
                            // online flags are not reset, so the same rows are fetched again on a
                            // later run. The "no changes" message below is not logged in this case
                            // either.
                            if (division.Locked)
                            {
                                LogActivity($"BENEFIT POSTING - Skipped download to Access for {company.CompanyName}, " +
                                            $"division {division.DivisionName} because division is locked");
                            }
                            else
                            {
                                // The online flags are reset only if this batch write does not
                                // throw. Otherwise the rows stay flagged online and are offered
                                // again on a later run.
                                await _melreriaApiHelper.UpdateBenefitPostingsBatchAsync(updatesForAccess, company.DatabasePath, syncDateTime);
                                LogActivity($"Downloaded {updatesForAccess.Count} benefit posting rows for {company.CompanyName}, division {division.DivisionName}");

                                await _fastapiAppHelper.ResetBenefitPostingsSyncAsync(syncResetRows);
                                LogActivity($"Reset benefit posting sync flags for {company.CompanyName}, division {division.DivisionName}");
                            }
                        }

                        // This is logged only when both lists are empty, which includes the case
                        // where all keys compared equal.
                        if (!updatesForOnline.Any() && !updatesForAccess.Any())
                        {
                            LogActivity($"No benefit posting changes found to sync for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error goes to both the activity log and the error file for the
                        // company's database. The loop then continues into the deletion pass for
                        // this division.
                        LogActivity("Error during benefit posting sync: " + ex.Message);
                        LogErrorToFile(company.DatabasePath, syncDateTime, "Benefit posting sync failed: " + ex.Message);
                    }

                    // In online period-forward mode the deletion pass is skipped for every
                    // division.
                    if (mode == PayrollSyncMode.OnlinePeriodForwardFull)
                        continue;

                    // A locked division leaves its online deletion markers in place, so they are
                    // picked up again once it is unlocked.
                    if (division.Locked)
                    {
                        LogActivity($"BENEFIT POSTING - Skipped deleted-record download for {company.CompanyName}, " +
                                    $"division {division.DivisionName} because division is locked");
                        continue;
                    }

                    try
                    {
                        // This fetch takes no mode or period, so every recorded deletion for the
                        // division is returned, whichever mode is active.
                        var deletedPostings = await _fastapiAppHelper.GetDeletedBenefitPostingsAsync(
                            company.CompanyKey,
                            division.DivisionKey);

                        if (deletedPostings.Any())
                        {
                            foreach (var deletedPosting in deletedPostings)
                            {
                                // Each of the three steps has its own try. When the local delete
                                // fails, the online marker and the desktop marker are both kept, so
                                // the deletion is retried on the next run.
                                try
                                {
                                    // Unlike the comparison key, the delete request identifies the
                                    // row by company, division, employee, NUM, YEARZ, MONTHZ and
                                    // CODE.
                                    await _melreriaApiHelper.DeleteBenefitAsync(new BenefitPostingDeleteRequest
                                    {
                                        CompanyKey = deletedPosting.CompanyKey,
                                        DivisionKey = deletedPosting.DivisionKey,
                                        EmployeeKey = deletedPosting.EmployeeKey,
                                        NUM = deletedPosting.NUM,
                                        YEARZ = deletedPosting.YEARZ,
                                        MONTHZ = deletedPosting.MONTHZ,
                                        CODE = deletedPosting.CODE
                                    });
                                }
                                catch (Exception ex)
                                {
                                    LogActivity($"Error deleting Access benefit posting {deletedPosting.NUM}/{deletedPosting.YEARZ}/{deletedPosting.MONTHZ}/{deletedPosting.CODE}: {ex.Message}");
                                    LogErrorToFile(company.DatabasePath, syncDateTime, $"Delete Access benefit posting failed for {deletedPosting.NUM}/{deletedPosting.YEARZ}/{deletedPosting.MONTHZ}/{deletedPosting.CODE}: {ex.Message}");
                                    // Skipping here leaves both markers for this row, then the
                                    // loop moves on to the next deleted posting.
                                    continue;
                                }

                                try
                                {
                                    // If this step fails, it is only logged, and the desktop
                                    // marker step still runs for the same id.
                                    await _fastapiAppHelper.DeleteDeletedBenefitPostingAsync(deletedPosting.id);
                                }
                                catch (Exception ex)
                                {
                                    LogActivity($"Error clearing deleted online benefit posting marker id {deletedPosting.id}: {ex.Message}");
                                    LogErrorToFile(company.DatabasePath, syncDateTime, $"Clear deleted online benefit posting marker failed for id {deletedPosting.id}: {ex.Message}");
                                }

                                try
                                {
                                    // The desktop marker is found by the online id together with
                                    // the company and division keys.
                                    await _melreriaApiHelper.DeleteDeletedRecordAsync(
                                        company.CompanyKey,
                                        division.DivisionKey,
                                        deletedPosting.id);
                                }
                                catch (Exception ex)
                                {
                                    LogActivity($"Error clearing Melreria deleted-record marker for benefit posting id {deletedPosting.id}: {ex.Message}");
                                    LogErrorToFile(company.DatabasePath, syncDateTime, $"Clear Melreria deleted-record marker failed for benefit posting id {deletedPosting.id}: {ex.Message}");
                                }
                            }

                            // The count is the number of markers fetched, not the number of rows
                            // that were deleted without error.
                            LogActivity($"Processed {deletedPostings.Count} deleted online benefit posting rows for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogActivity("Error processing deleted benefit postings: " + ex.Message);
                        LogErrorToFile(company.DatabasePath, syncDateTime, "Deleted benefit posting sync failed: " + ex.Message);
                    }
                }
            }

            // This message is logged even when some divisions failed, since those errors were
            // caught and logged inside the loop.
            LogActivity("BENEFIT POSTING synchronization completed.");
        }
    }
}
