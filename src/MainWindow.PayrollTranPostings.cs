/*
 * Runs a two-way sync of tran posting rows between a desktop store, reached through
 * _melreriaApiHelper, and an online store, reached through _fastapiAppHelper, for each company and
 * division. For each company with posting sync enabled, GetPayrollSyncMode picks a mode, and the
 * mode sets the fetch flag, the period filter, and whether online rows are cleared from a start
 * period first. Within a division, rows are either matched by key and timestamp or, in forward
 * full mode, pushed up wholesale; newer desktop rows are uploaded and newer online rows are
 * downloaded unless the division is locked. Online deletion markers are then applied to the
 * desktop side. Failures inside a division are logged, and the remaining work goes on.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Threading;
using NorreRio.Models;

namespace NorreRio;

/// <summary>
/// Partial MainWindow implementation for tran posting synchronization.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// isManualSync, onlineFullSyncKeys and resetKeys are only passed through to
    /// GetPayrollSyncMode. syncDateTime labels the batch write and every error file entry. Errors
    /// inside a division are caught, but an exception from the two period deletes below is not
    /// caught here and ends the whole call.
    /// </summary>
    private async Task SyncPayrollTranPostings(
        List<Company> companies,
        bool isManualSync,
        HashSet<string> onlineFullSyncKeys,
        HashSet<string> resetKeys,
        string syncDateTime)
    {
        LogActivity("TRAN POSTING - Synchronizing data (two-way)...");

        foreach (var company in companies)
        {
            // When the flag is off, none of the company's divisions are touched, including the
            // deletion-marker step.
            if (!company.can_sync_payroll_postings)
            {
                LogActivity($"TRAN POSTING - Skipped for {company.CompanyName} (payroll sync disabled)");
                continue;
            }

            PayrollSyncMode syncMode = GetPayrollSyncMode(
                company,
                isManualSync,
                onlineFullSyncKeys,
                resetKeys);

            // Only Incremental and any unlisted mode map to "~"; the three full modes all map to
            // "*". The same flag goes to both the desktop fetch and the online fetch.
            string postingSyncFlag = syncMode switch
            {
                PayrollSyncMode.Incremental => "~",
                PayrollSyncMode.DesktopCurrentPeriodFull => "*",
                PayrollSyncMode.OnlinePeriodForwardFull => "*",
                PayrollSyncMode.Reset => "*",
                _ => "~"
            };

            // The online clear runs once per company, before any division is processed, because
            // both delete calls take only the company key and the start period. The forward branch
            // below then re-uploads the desktop rows for that range.
            if (syncMode == PayrollSyncMode.OnlinePeriodForwardFull)
            {
                LogActivity(
                    $"TRAN POSTING - Clearing online rows for {company.CompanyName} " +
                    $"from {company.full_sync_yearx}/{company.full_sync_monthx:00} forward");

                await _fastapiAppHelper.DeleteDeletedTranPeriodAsync(
                    company.CompanyKey,
                    company.full_sync_yearx,
                    company.full_sync_monthx);

                await _fastapiAppHelper.DeleteTranPeriodAsync(
                    company.CompanyKey,
                    company.full_sync_yearx,
                    company.full_sync_monthx);

            }

            foreach (var division in company.Divisions)
            {
                // && binds tighter than ||, so a row passes when its year is 0, or when both its
                // year and month match the division's current period. For example, with the
                // division at 2024/03, rows for 2024/03 and year 0 pass and a 2024/02 row is
                // dropped.
                bool ShouldIncludeInDesktopCurrentPeriodSync(TranPostings p) =>
                    p.YEARZ == 0 || p.YEARZ == division.YEARZ && p.MONTHZ == division.MONTHZ;
                // Keeps year-0 rows and every period from the company's full-sync start onward.
                // With a start of 2023/11, rows for 2023/11, 2023/12 and 2024/01 pass and a
                // 2023/10 row is dropped.
                bool ShouldIncludeInOnlineForwardPeriodSync(TranPostings p) =>
                    p.YEARZ == 0 || p.YEARZ > company.full_sync_yearx ||
                    (p.YEARZ == company.full_sync_yearx && p.MONTHZ >= company.full_sync_monthx);

                try
                {
                    // The desktop rows carry TRAN_LAST_MODIFIED, and the online rows carry
                    // last_modified. The two are compared below.
                    var desktopPostings = await _melreriaApiHelper.GetTranPostingsAsync(
                        company.CompanyKey,
                        division.DivisionKey,
                        postingSyncFlag);

                    var onlinePostings = await _fastapiAppHelper.GetUnsyncedTranPostingsAsync(
                        company.CompanyKey,
                        division.DivisionKey,
                        postingSyncFlag);

                    // Both sides are filtered, so rows outside the division's current period are
                    // neither uploaded nor downloaded in this mode.
                    if (syncMode == PayrollSyncMode.DesktopCurrentPeriodFull)
                    {
                        onlinePostings = onlinePostings
                            .Where(ShouldIncludeInDesktopCurrentPeriodSync)
                            .ToList();

                        desktopPostings = desktopPostings
                            .Where(ShouldIncludeInDesktopCurrentPeriodSync)
                            .ToList();

                        LogActivity(
                            $"TRAN POSTING - Desktop full sync limited to {division.YEARZ}/{division.MONTHZ:00} " +
                            $"for {company.CompanyName}, division {division.DivisionName}");
                    }
                    else if (syncMode == PayrollSyncMode.OnlinePeriodForwardFull)
                    {
                        onlinePostings = onlinePostings
                            .Where(ShouldIncludeInOnlineForwardPeriodSync)
                            .ToList();

                        desktopPostings = desktopPostings
                            .Where(ShouldIncludeInOnlineForwardPeriodSync)
                            .ToList();

                        LogActivity(
                            $"TRAN POSTING - Online full sync limited from {company.full_sync_yearx}/{company.full_sync_monthx:00} forward " +
                            $"for {company.CompanyName}, division {division.DivisionName}");
                    }

                    // The reset list runs parallel to the download list, with one entry added for
                    // each downloaded row.
                    List<TranPostingOnlineDto> postingsToUploadToOnline = new();
                    List<TranPostings> postingsToDownloadToAccess = new();
                    List<PostingSyncResetDto> resetPostings = new();

                    // There is no comparison here: the online range was cleared above, so every
                    // filtered desktop row is uploaded and nothing is downloaded. last_modified
                    // stays null when the desktop row has no time.
                    if (syncMode == PayrollSyncMode.OnlinePeriodForwardFull)
                    {
                        postingsToUploadToOnline = desktopPostings
                            .Select(access => new TranPostingOnlineDto
                            {
                                CompanyKey = access.CompanyKey,
                                DivisionKey = access.DivisionKey,
                                EmployeeKey = access.EmployeeKey,
                                NUM = access.NUM,
                                YEARZ = access.YEARZ,
                                MONTHZ = access.MONTHZ,
                                CODE = access.CODE,
                                POSTING_AMOUNT = access.POSTING_AMOUNT,
                                POSTING_RATE = access.POSTING_RATE,
                                POSTING_BALANCE = access.POSTING_BALANCE,
                                POSTING_INTEREST = access.POSTING_INTEREST,
                                RECALC_NEEDED = access.RECALC_NEEDED,
                                DEPARTMENT = access.DEPARTMENT,
                                last_modified = access.TRAN_LAST_MODIFIED.HasValue
                                    ? TruncateToSeconds(UtcOrNow(access.TRAN_LAST_MODIFIED))
                                    : null
                            })
                            .ToList();
                    }
                    else
                    {
                    // The key is built from NUM, with null taken as "", plus YEARZ, MONTHZ and
                    // CODE. When several rows share a key, only the first is kept and the rest are
                    // ignored.
                    var accessLookup = desktopPostings
                        .GroupBy(x => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE))
                        .ToDictionary(g => g.Key, g => g.First());

                    var onlineLookup = onlinePostings
                        .GroupBy(x => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE))
                        .ToDictionary(g => g.Key, g => g.First());

                    // Each key present on either side is visited once, so a row that exists on
                    // only one side is still handled.
                    var allKeys = accessLookup.Keys.Union(onlineLookup.Keys).Distinct();

                    foreach (var key in allKeys)
                    {
                        // An absent key leaves the row null. The null then drives the new-row
                        // cases in the branches below.
                        accessLookup.TryGetValue(key, out TranPostings? accessRow);
                        onlineLookup.TryGetValue(key, out TranPostings? onlineRow);

                        // Missing rows and null timestamps become the minimum date, and both sides
                        // are cut to whole seconds so sub-second drift does not make an unchanged
                        // row look newer. For example, 10:00:05.900 and 10:00:05.100 compare
                        // equal. The online side's edit time is its last_modified.
                        DateTime accessModified = TruncateToSeconds(UtcOrMin(accessRow?.TRAN_LAST_MODIFIED));
                        DateTime onlineModified = TruncateToSeconds(UtcOrMin(onlineRow?.last_modified));

                        // Upload to online when Access is newer, or row is new in Access
                        if (accessRow is not null && (onlineRow is null || accessModified > onlineModified))
                        {
                            // UtcOrNow is reached only when the desktop time has a value, so the
                            // uploaded time is that value truncated to seconds.
                            postingsToUploadToOnline.Add(new TranPostingOnlineDto
                            {
                                CompanyKey = accessRow.CompanyKey,
                                DivisionKey = accessRow.DivisionKey,
                                EmployeeKey = accessRow.EmployeeKey,
                                NUM = accessRow.NUM,
                                YEARZ = accessRow.YEARZ,
                                MONTHZ = accessRow.MONTHZ,
                                CODE = accessRow.CODE,
                                POSTING_AMOUNT = accessRow.POSTING_AMOUNT,
                                POSTING_RATE = accessRow.POSTING_RATE,
                                POSTING_BALANCE = accessRow.POSTING_BALANCE,
                                POSTING_INTEREST = accessRow.POSTING_INTEREST,
                                DEPARTMENT = accessRow.DEPARTMENT,
                                RECALC_NEEDED = accessRow.RECALC_NEEDED,
                                last_modified = accessRow.TRAN_LAST_MODIFIED.HasValue
                                    ? TruncateToSeconds(UtcOrNow(accessRow.TRAN_LAST_MODIFIED))
                                    : null
                            });
                        }
                        // Download to Access when online is newer, or row is new online
                        else if (onlineRow is not null && (accessRow is null || onlineModified > accessModified))
                        {
                            // When the truncated times are equal, neither branch runs and the row
                            // is left as it is on both sides. The desktop copy gets the online
                            // edit time in both time fields, and a null online time becomes the
                            // minimum date.
                            postingsToDownloadToAccess.Add(new TranPostings
                            {
                                CompanyKey = onlineRow.CompanyKey,
                                DivisionKey = onlineRow.DivisionKey,
                                EmployeeKey = onlineRow.EmployeeKey,
                                NUM = onlineRow.NUM,
                                YEARZ = onlineRow.YEARZ,
                                MONTHZ = onlineRow.MONTHZ,
                                CODE = onlineRow.CODE,
                                POSTING_AMOUNT = onlineRow.POSTING_AMOUNT,
                                POSTING_RATE = onlineRow.POSTING_RATE,
                                POSTING_BALANCE = onlineRow.POSTING_BALANCE,
                                POSTING_INTEREST = onlineRow.POSTING_INTEREST,
                                DEPARTMENT = onlineRow.DEPARTMENT,
                                TRAN_LAST_MODIFIED = TruncateToSeconds(UtcOrMin(onlineRow.last_modified)),
                                ONLINE_TRAN_MODIFIED = TruncateToSeconds(UtcOrMin(onlineRow.last_modified))
                            });

                            // The online field is named num here, not NUM. These entries are only
                            // sent after the desktop batch write has returned.
                            resetPostings.Add(new PostingSyncResetDto
                            {
                                CompanyKey = onlineRow.CompanyKey,
                                DivisionKey = onlineRow.DivisionKey,
                                EmployeeKey = onlineRow.EmployeeKey,
                                num = onlineRow.NUM,
                                YEARZ = onlineRow.YEARZ,
                                MONTHZ = onlineRow.MONTHZ,
                                CODE = onlineRow.CODE
                            });
                        }
                    }
                    }

                    // The upload comes first. ResetTranPostingAsync then runs for the whole
                    // division rather than for each row. If the upload throws, the reset is
                    // skipped and the catch below logs the failure.
                    if (postingsToUploadToOnline.Any())
                    {
                        await _fastapiAppHelper.UpdateTranAsync(postingsToUploadToOnline);

                        LogActivity(
                            $"Uploaded {postingsToUploadToOnline.Count} tran posting rows for {company.CompanyName}, division {division.DivisionName}");

                        await _melreriaApiHelper.ResetTranPostingAsync(
                            company.CompanyKey,
                            division.DivisionKey);
                    }

                    if (postingsToDownloadToAccess.Any())
                    {
                        // For a locked division, the downloads are dropped and the reset list is
                        // not sent either, so the online reset for those rows does not happen in
                        // this run.
                        if (division.Locked)
                        {
                            LogActivity(
                                $"TRAN POSTING - Skipped download to Access for {company.CompanyName}, " +
                                $"division {division.DivisionName} because division is locked");
                        }
                        else
                        {
                            // The batch writes into the company's database path and is labelled
                            // with this run's syncDateTime.
                            await _melreriaApiHelper.UpdateTranPostingsBatchAsync(
                                postingsToDownloadToAccess,
                                company.DatabasePath,
                                syncDateTime);

                            LogActivity(
                                $"Downloaded {postingsToDownloadToAccess.Count} tran posting rows for {company.CompanyName}, division {division.DivisionName}");

                            // The reset is reached only when the batch write did not throw, so the
                            // online flags are not reset for rows that failed to arrive on the
                            // desktop side.
                            await _fastapiAppHelper.ResetTranSyncAsync(resetPostings);

                            LogActivity(
                                $"Reset tran sync flags for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }

                    // The message is logged only when both lists are empty, which also covers
                    // forward full mode with no desktop rows in range.
                    if (!postingsToUploadToOnline.Any() && !postingsToDownloadToAccess.Any())
                    {
                        LogActivity(
                            $"No tran posting changes found to sync for {company.CompanyName}, division {division.DivisionName}");
                    }
                }
                catch (Exception ex)
                {
                    // The failure is written both to the activity log and to the company's error
                    // file. The deletion step below still runs for this division.
                    LogActivity($"Error during tran posting sync: {ex.Message}");
                    LogErrorToFile(company.DatabasePath, syncDateTime, $"Tran posting sync failed: {ex.Message}");
                }

                // Deletion markers are skipped in forward full mode, without a log entry, because
                // the online range was rebuilt from the desktop. A locked division logs its skip
                // in the branch below.
                if (syncMode != PayrollSyncMode.OnlinePeriodForwardFull && !division.Locked)
                {
                    try
                    {
                        // If fetching the markers fails, the outer catch logs it once and no
                        // markers are processed for this division.
                        var deletedTranPostings = await _fastapiAppHelper.GetDeletedTranAsync(
                            company.CompanyKey,
                            division.DivisionKey);

                        if (deletedTranPostings.Any())
                        {
                            foreach (var posting in deletedTranPostings)
                            {
                                // Each of the three steps per marker has its own try block, so one
                                // failing step does not stop the remaining markers. When the desktop
                                // delete fails, both markers are kept, so the deletion is retried on
                                // the next run.
                                try
                                {
                                    // The desktop delete uses the full row identity, including
                                    // EmployeeKey, taken from the marker.
                                    await _melreriaApiHelper.DeleteTranAsync(new TranDeleteRequest
                                    {
                                        CompanyKey = posting.CompanyKey,
                                        DivisionKey = posting.DivisionKey,
                                        EmployeeKey = posting.EmployeeKey,
                                        NUM = posting.NUM,
                                        YEARZ = posting.YEARZ,
                                        MONTHZ = posting.MONTHZ,
                                        CODE = posting.CODE
                                    });
                                }
                                catch (Exception ex)
                                {
                                    LogActivity(
                                        $"Error deleting Access tran posting {posting.NUM}/{posting.YEARZ}/{posting.MONTHZ}/{posting.CODE}: {ex.Message}");

                                    LogErrorToFile(
                                        company.DatabasePath,
                                        syncDateTime,
                                        $"Delete Access tran posting failed for {posting.NUM}/{posting.YEARZ}/{posting.MONTHZ}/{posting.CODE}: {ex.Message}");
                                    // Skipping ahead leaves both markers in place, so a failed
                                    // desktop delete is retried on a later run.
                                    continue;
                                }

                                try
                                {
                                    // The online marker is cleared by its id. If this throws, the
                                    // desktop marker is still cleared in the next step.
                                    await _fastapiAppHelper.DeleteDeletedTranAsync(posting.id);
                                }
                                catch (Exception ex)
                                {
                                    LogActivity(
                                        $"Error clearing deleted online tran marker id {posting.id}: {ex.Message}");

                                    LogErrorToFile(
                                        company.DatabasePath,
                                        syncDateTime,
                                        $"Clear deleted online tran marker failed for id {posting.id}: {ex.Message}");
                                }

                                try
                                {
                                    // The company and division keys come from the loop variables,
                                    // not from the marker, together with the marker's id.
                                    await _melreriaApiHelper.DeleteDeletedRecordAsync(
                                        company.CompanyKey,
                                        division.DivisionKey,
                                        posting.id);
                                }
                                catch (Exception ex)
                                {
                                    LogActivity(
                                        $"Error clearing Melreria deleted-record marker for tran posting id {posting.id}: {ex.Message}");

                                    LogErrorToFile(
                                        company.DatabasePath,
                                        syncDateTime,
                                        $"Clear Melreria deleted-record marker failed for tran posting id {posting.id}: {ex.Message}");
                                }
                            }

                            // The count covers every fetched marker, including those whose steps
                            // failed and were logged above.
                            LogActivity(
                                $"Processed {deletedTranPostings.Count} deleted online tran posting rows for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // This catch handles the marker fetch and anything that escapes the
                        // per-marker blocks. Each step's own failures are already logged inside
                        // the loop.
                        LogActivity($"Error processing deleted tran postings: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Deleted tran sync failed: {ex.Message}");
                    }
                }
                else if (syncMode != PayrollSyncMode.OnlinePeriodForwardFull && division.Locked)
                {
                    // The locked branch is logged here so a skipped deletion pass shows up in the
                    // activity log.
                    LogActivity(
                        $"TRAN POSTING - Skipped deleted-record download for {company.CompanyName}, " +
                        $"division {division.DivisionName} because division is locked");
                }
            }
        }

        // The completion message is written even when some divisions failed, since their errors
        // were caught. It is not written if a period delete throws.
        LogActivity("TRAN POSTING synchronization completed.");
    }
}
