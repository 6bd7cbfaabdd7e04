/*
 * Moves goal progress, goal category and goal type records between the Access side, reached
 * through _melreriaApiHelper, and the online side, reached through _fastapiAppHelper, one company
 * and division at a time. Goal progress flows only upward: Access rows newer than their online
 * match are uploaded. Categories and types are reconciled both ways. Rows are paired by Key and
 * their last-modified times compared, and the newer row is written to the other side. Reset calls
 * then go to each side that supplied data. Each division runs in its own try block, so a failure
 * is logged to the activity log and to the company's error file, and the loop moves on to the next
 * division.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Windows.Threading;
using Microsoft.Win32; // Needed for Registry access
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Windows.Shapes;
using Path = System.IO.Path;
using NorreRio.Models;
using Point = System.Windows.Point;
using Microsoft.VisualBasic;
using System.Text.Json;
using System.Windows.Media.Effects;
using System.Diagnostics.Eventing.Reader;
using System.Text.Json.Nodes;

namespace NorreRio
{
    /*
     * NorreRio Application
     *
     * WPF GUI application for the Melreria-Fastapi synchronization service.
     */

    public partial class MainWindow : Window
    {

        /// <summary>
        /// Uploads goal progress rows that are newer in Access than online, and never downloads.
        /// The mode character sent to Access comes from GetPayrollSyncMode. That call is given the
        /// same manual-sync flag and key sets that the category and type methods test directly.
        /// </summary>
        private async Task SynchronizeGoalProgressAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys)
        {
            LogActivity("GOAL PROGRESS - Uploading records...");

            foreach (var company in companies)
            {
                var payrollSyncMode = GetPayrollSyncMode(
                    company,
                    isManualSync,
                    onlineFullSyncKeys,
                    resetKeys);

                // Incremental and any unlisted mode map to "~". The two full modes and Reset map
                // to "*". The character is only forwarded to GetGoalProgress.
                var mode = payrollSyncMode switch
                {
                    PayrollSyncMode.Incremental => "~",
                    PayrollSyncMode.DesktopCurrentPeriodFull => "*",
                    PayrollSyncMode.OnlinePeriodForwardFull => "*",
                    PayrollSyncMode.Reset => "*",
                    _ => "~"
                };

                // Each division gets its own fetch, upload and reset, so an exception in one
                // division is caught below and the remaining divisions still run.
                foreach (var division in company.Divisions)
                {
                    try
                    {
                        // Access rows are requested with the mode character. Online rows are
                        // requested without one. Both reads are awaited before any comparison
                        // starts.
                        var accessProgress = await _melreriaApiHelper.GetGoalProgress(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);
                        var onlineProgress = await _fastapiAppHelper.GetGoalProgressAsync(
                            company.CompanyKey,
                            division.DivisionKey);

                        if (accessProgress.Any())
                        {
                            // Builds the upload list in two steps: it keeps Access rows newer than
                            // their online match, then copies them into new GoalProgress objects.
                            // Each copy's last_modified is the Access time marked UTC, or the
                            // current UTC time when Access has none.
                            var payload = accessProgress
                                .Where(ap =>
                                {
                                    // Online rows are matched by GoalProgressID alone; if several
                                    // share an ID, the first one returned is used.
                                    var onlineResult = onlineProgress.FirstOrDefault(x =>
                                        x.GoalProgressID == ap.GoalProgressID);

                                    // A record with no online counterpart, or whose counterpart
                                    // has no timestamp, is always uploaded.
                                    if (onlineResult is null || onlineResult.last_modified is null)
                                        return true;

                                    // Both times are relabelled as UTC without conversion, so raw
                                    // clock values are compared. A missing Access time becomes
                                    // DateTime.MinValue and so never beats a present online time.
                                    var accessModified = DateTime.SpecifyKind(
                                        ap?.GOAL_PROGRESS_Last_Modified ?? DateTime.MinValue,
                                        DateTimeKind.Utc);

                                    var onlineModified = DateTime.SpecifyKind(
                                        onlineResult.last_modified!.Value,
                                        DateTimeKind.Utc);

                                    // The test is strictly greater. Access 10:00:05 against online
                                    // 10:00:03 is uploaded, while 10:00:03 against 10:00:03 is
                                    // skipped.
                                    return accessModified > onlineModified;
                                })
                                .Select(ap => new GoalProgress
                                {
                                    GoalProgressID = ap.GoalProgressID,
                                    CompanyKey = ap.CompanyKey,
                                    DivisionKey = ap.DivisionKey,
                                    PROGRESS_STATUS = ap.PROGRESS_STATUS,
                                    last_modified = ap.GOAL_PROGRESS_Last_Modified is null
                                        ? DateTime.UtcNow
                                        : DateTime.SpecifyKind(
                                            ap.GOAL_PROGRESS_Last_Modified.Value,
                                            DateTimeKind.Utc)
                                })
                                .ToList();

                            if (payload.Any())
                            {
                                await _fastapiAppHelper.UpdateGoalProgressAsync(payload);
                                LogActivity(
                                    $"Uploaded {payload.Count} goal progress records for {company.CompanyName}, division {division.DivisionName}");
                            }
                            else
                            {
                                LogActivity(
                                    $"No new goal progress records found for {company.CompanyName}, division {division.DivisionName}");
                            }

                            // Runs whenever Access returned rows, even when none were newer and
                            // nothing was uploaded. If the upload throws, this call is skipped
                            // because control jumps to the catch below.
                            await _melreriaApiHelper.ResetGoalProgressAsync(
                                company.CompanyKey,
                                division.DivisionKey);
                        }
                        else
                        {
                            LogActivity(
                                $"No new goal progress records found for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged on screen and to the company's database error file
                        // under syncDateTime, and the next division is processed.
                        LogActivity($"Error uploading goal progress records: {ex.Message}");
                        LogErrorToFile(
                            company.DatabasePath,
                            syncDateTime,
                            $"goal progress upload failed: {ex.Message}");
                    }
                }
            }

            LogActivity("Goal progress upload completed.");
        }

        /// <summary>
        /// Two-way reconciliation of goal categories. A company-wide flag picks the mode character
        /// sent to both reads. Rows are then paired by Key and the newer side wins: online-only
        /// rows are written into Access and Access-only rows are sent online. Reset calls
        /// afterwards close out each side that was used.
        /// </summary>
        private async Task SynchronizeGoalCategoriesAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys
        )
        {
            LogActivity("GOAL CATEGORIES - Starting sync…");

            foreach (Company company in companies)
            {
                // A manual sync, membership in onlineFullSyncKeys or membership in resetKeys each
                // selects "*"; otherwise "~" is sent. Unlike goal progress, the payroll mode is
                // not consulted.
                bool forceFullForThisCompany =
                       isManualSync
                    || onlineFullSyncKeys.Contains(company.CompanyKey)
                    || resetKeys.Contains(company.CompanyKey);

                foreach (var division in company.Divisions)
                {
                    try
                    {
                        string syncMode = forceFullForThisCompany ? "*" : "~";

                        var accessRows =
                            await _melreriaApiHelper.GetGoalCategories(
                                company.CompanyKey,
                                division.DivisionKey,
                                syncMode);

                        // Only the rows this call returns take part. An online record not returned
                        // here counts as absent online, so a matching Access row goes into the
                        // upload list.
                        var fastapiRows =
                            await _fastapiAppHelper.GetUnsyncedGoalCategoriesAsync(
                                company.CompanyKey,
                                division.DivisionKey,
                                syncMode);

                        // Combines the keys of both sides, so each record is visited once whether
                        // it exists on one side or on both.
                        var allKeys =
                            accessRows
                                .Select(Key)
                                .Union(fastapiRows.Select(Key))
                                .Distinct()
                                .ToList();

                        var toUpload = new List<GoalCategory>();
                        var toDownload = new List<GoalCategory>();

                        foreach (string key in allKeys)
                        {
                            // FirstOrDefault takes the first row with a matching key on each side;
                            // further rows sharing that key are not paired in this loop.
                            var accessRow = accessRows.FirstOrDefault(x => Key(x) == key);
                            var onlineRow = fastapiRows.FirstOrDefault(x => Key(x) == key);

                            // Only the online time passes through TruncateToSeconds before
                            // comparison, and both are marked UTC without conversion. The
                            // DateTime.MinValue fallback never decides anything, because the times
                            // are compared only when both rows exist.
                            DateTime accessTs = DateTime.SpecifyKind(accessRow?.last_modified ?? DateTime.MinValue, DateTimeKind.Utc);
                            DateTime onlineTs = DateTime.SpecifyKind(
                                TruncateToSeconds(onlineRow?.last_modified ?? DateTime.MinValue),
                                DateTimeKind.Utc);

                            // There are three cases: a row only in Access is uploaded, a row only
                            // online is downloaded, and a row on both sides goes to a time
                            // comparison.
                            if (accessRow != null && onlineRow == null)
                            {
                                toUpload.Add(accessRow);
                            }
                            else if (onlineRow != null && accessRow == null)
                            {
                                toDownload.Add(onlineRow);
                            }
                            else if (accessRow != null && onlineRow != null)
                            {
                                // Equal timestamps put the key in neither list. Example: Access
                                // 09:15:42 against online 09:15:40 uploads the Access row, while
                                // online 09:15:45 against Access 09:15:42 downloads the online
                                // row.
                                if (accessTs > onlineTs)
                                {
                                    toUpload.Add(accessRow);
                                }
                                else if (onlineTs > accessTs)
                                {
                                    toDownload.Add(onlineRow);
                                }
                            }
                        }

                        // Evaluated before the download writes to Access, using the online rows'
                        // own Melreria_id. A null, zero or negative value marks a row as not yet
                        // known to Access.
                        var containsNewOnlineRecords = toDownload.Any(x => !x.Melreria_id.HasValue || x.Melreria_id.Value <= 0);

                        if (toDownload.Any())
                        {
                            LogActivity($"Downloading {toDownload.Count} " +
                                $"goal categories to Access");

                            // Writes the online rows into the company's Access database. If this
                            // throws, nothing is uploaded or reset for this division.
                            await _melreriaApiHelper.UpdateGoalCategoriesBatchAsync(
                                toDownload,
                                company.DatabasePath,
                                syncDateTime);

                            // When Access created rows from online records that had no positive
                            // Melreria_id, the ids Access assigned must go back online, so
                            // Access is re-read and the whole refreshed set replaces the upload
                            // list.
                            if (containsNewOnlineRecords)
                            {
                                var refreshedAccessRows =
                                    await _melreriaApiHelper.GetGoalCategories(
                                        company.CompanyKey,
                                        division.DivisionKey,
                                        syncMode);

                                // A downloaded row counts as unresolved when it had no positive
                                // Melreria_id and no refreshed Access row with the same id now
                                // carries one; a row without an id is always unresolved.
                                var unresolvedInserts = toDownload
                                    .Where(x =>
                                        (!x.Melreria_id.HasValue || x.Melreria_id.Value <= 0) &&
                                        (!x.id.HasValue ||
                                        !refreshedAccessRows.Any(a => a.id == x.id && a.Melreria_id.HasValue && a.Melreria_id.Value > 0)))
                                    .ToList();

                                // Example: a downloaded row with id 7 and no Melreria_id is
                                // resolved when the refreshed Access rows include id 7 with
                                // Melreria_id 42. If no such row exists, the message lists "7". A
                                // row without an id is listed by its CATEGORY, or by "Unknown"
                                // when that is null.
                                if (unresolvedInserts.Any())
                                {
                                    var onlineIds = string.Join(
                                        ", ",
                                        unresolvedInserts.Select(x => x.id?.ToString() ?? x.CATEGORY ?? "Unknown"));

                                    // The exception reaches the catch below before any upload or
                                    // reset runs for this division.
                                    throw new InvalidOperationException(
                                        $"Access did not return the newly inserted goal category record(s) with valid IDs. Online IDs: {onlineIds}");
                                }

                                toUpload.Clear();
                                toUpload.AddRange(refreshedAccessRows);
                            }
                        }

                        // Grouping runs after any replacement by the refreshed Access rows. A row
                        // with no last_modified sorts as DateTime.MinValue and loses to any dated
                        // row in its group. Among equal times the first in list order is kept,
                        // because OrderByDescending is stable.
                        if (toUpload.Any())
                        {
                            // Remove duplicate keys, if any, keeping the most recently modified row
                            toUpload = toUpload
                            .GroupBy(Key)
                            .Select(group => group
                                .OrderByDescending(x => x.last_modified ?? DateTime.MinValue)
                                .First())
                            .ToList();

                            LogActivity($"Uploading {toUpload.Count} " +
                                $"goal categories to Online");

                            // The upload runs after the Access write, so any Melreria_id values
                            // assigned by Access go online in the same pass.
                            await _fastapiAppHelper.UpdateGoalCategoriesAsync(toUpload);
                        }

                        // Resets run only after both transfers finished without throwing. The
                        // online side is reset when it supplied downloaded rows, and Access is
                        // reset when it supplied uploaded rows.
                        if (toDownload.Any())
                        {
                            await _fastapiAppHelper.ResetGoalCategoriesAsync(
                                company.CompanyKey,
                                division.DivisionKey);
                        }

                        if (toUpload.Any())
                        {
                            await _melreriaApiHelper.ResetGoalCategoriesAsync(
                                company.CompanyKey,
                                division.DivisionKey);
                        }

                        // When nothing moves in either direction, Access is still reset before the
                        // no-change message is written.
                        if (!toUpload.Any() && !toDownload.Any())
                        {
                            await _melreriaApiHelper.ResetGoalCategoriesAsync(
                                company.CompanyKey,
                                division.DivisionKey);

                            LogActivity($"No goal category changes to sync for {company.CompanyName}/{division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The division's error is logged on screen and to the company's error
                        // file, and the loop continues with the next division.
                        LogActivity(
                            $"ERROR syncing goal categories for {company.CompanyName}/{division.DivisionName}: {ex.Message}");
                        LogErrorToFile(
                            company.DatabasePath,
                            syncDateTime,
                            $"Goal Categories Sync Error: {ex.Message}");
                    }
                }
            }

            LogActivity("Goal categories sync completed.");
        }

        /// <summary>
        /// Applies the goal category reconciliation to GoalType rows through the goal type read,
        /// batch write, update and reset calls. Unresolved rows without an id are listed by
        /// GOAL_NAME.
        /// </summary>
        private async Task SynchronizeGoalTypesAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys
        )
        {
            LogActivity("GOAL TYPES - Starting sync…");

            foreach (Company company in companies)
            {
                // Uses the same rule as for categories: any one of the three conditions selects
                // "*".
                bool forceFullForThisCompany =
                       isManualSync
                    || onlineFullSyncKeys.Contains(company.CompanyKey)
                    || resetKeys.Contains(company.CompanyKey);

                foreach (var division in company.Divisions)
                {
                    try
                    {
                        string syncMode = forceFullForThisCompany ? "*" : "~";

                        var accessRows =
                            await _melreriaApiHelper.GetGoalTypes(
                                company.CompanyKey,
                                division.DivisionKey,
                                syncMode);

                        var fastapiRows =
                            await _fastapiAppHelper.GetUnsyncedGoalTypesAsync(
                                company.CompanyKey,
                                division.DivisionKey,
                                syncMode);

                        var allKeys =
                            accessRows
                                .Select(Key)
                                .Union(fastapiRows.Select(Key))
                                .Distinct()
                                .ToList();

                        var toUpload = new List<GoalType>();
                        var toDownload = new List<GoalType>();

                        // Pairing follows the category loop. Rows present on one side move to the
                        // other, and paired rows move only when one time is strictly later after
                        // the online time passes through TruncateToSeconds.
                        foreach (string key in allKeys)
                        {
                            var accessRow = accessRows.FirstOrDefault(x => Key(x) == key);
                            var onlineRow = fastapiRows.FirstOrDefault(x => Key(x) == key);

                            DateTime accessTs = DateTime.SpecifyKind(accessRow?.last_modified ?? DateTime.MinValue, DateTimeKind.Utc);
                            DateTime onlineTs = DateTime.SpecifyKind(
                                TruncateToSeconds(onlineRow?.last_modified ?? DateTime.MinValue),
                                DateTimeKind.Utc);

                            if (accessRow != null && onlineRow == null)
                            {
                                toUpload.Add(accessRow);
                            }
                            else if (onlineRow != null && accessRow == null)
                            {
                                toDownload.Add(onlineRow);
                            }
                            else if (accessRow != null && onlineRow != null)
                            {
                                if (accessTs > onlineTs)
                                {
                                    toUpload.Add(accessRow);
                                }
                                else if (onlineTs > accessTs)
                                {
                                    toDownload.Add(onlineRow);
                                }
                            }
                        }

                        // Computed before UpdateGoalTypesBatchAsync runs, so it reflects the
                        // online rows as they were fetched.
                        var containsNewOnlineRecords = toDownload.Any(x => !x.Melreria_id.HasValue || x.Melreria_id.Value <= 0);

                        if (toDownload.Any())
                        {
                            LogActivity($"Downloading {toDownload.Count} " +
                                $"goal types to Access");

                            await _melreriaApiHelper.UpdateGoalTypesBatchAsync(
                                toDownload,
                                company.DatabasePath,
                                syncDateTime);

                            if (containsNewOnlineRecords)
                            {
                                // As with goal categories, this re-read uses the sync mode
                                // chosen for the company.
                                var refreshedAccessRows =
                                    await _melreriaApiHelper.GetGoalTypes(
                                        company.CompanyKey,
                                        division.DivisionKey,
                                        syncMode);

                                // A downloaded row without a positive Melreria_id is resolved only
                                // if the refreshed Access rows hold the same id with a positive
                                // Melreria_id. A row with no id can never be resolved, so it
                                // always triggers the exception.
                                var unresolvedInserts = toDownload
                                    .Where(onlineRow =>
                                        (!onlineRow.Melreria_id.HasValue || onlineRow.Melreria_id.Value <= 0) &&
                                        (!onlineRow.id.HasValue ||
                                        !refreshedAccessRows.Any(accessRow =>
                                            accessRow.id == onlineRow.id &&
                                            accessRow.Melreria_id.HasValue &&
                                            accessRow.Melreria_id.Value > 0)))
                                    .ToList();

                                if (unresolvedInserts.Any())
                                {
                                    var onlineIds = string.Join(
                                        ", ",
                                        unresolvedInserts.Select(x => x.id?.ToString() ?? x.GOAL_NAME ?? "Unknown"));

                                    // The exception reaches the catch below, which skips the
                                    // upload and both resets for this division.
                                    throw new InvalidOperationException(
                                        $"Access did not return the newly inserted goal type record(s) with valid GoalIDs. Online IDs: {onlineIds}");
                                }

                                toUpload.Clear();
                                // The earlier upload candidates are discarded in favour of
                                // whatever the re-read returns.
                                toUpload.AddRange(refreshedAccessRows);
                            }
                        }

                        // Duplicates by Key are collapsed to the row with the latest
                        // last_modified, with a null time treated as DateTime.MinValue.
                        if (toUpload.Any())
                        {
                            // Remove duplicate keys, if any, keeping the most recently modified row
                            toUpload = toUpload
                            .GroupBy(Key)
                            .Select(group => group
                                .OrderByDescending(x => x.last_modified ?? DateTime.MinValue)
                                .First())
                            .ToList();

                            LogActivity($"Uploading {toUpload.Count} " +
                                $"goal types to Online");

                            await _fastapiAppHelper.UpdateGoalTypesAsync(toUpload);
                        }

                        // The online reset follows a download and the Access reset follows an
                        // upload. Both run only after the upload call returns without error.
                        if (toDownload.Any())
                        {
                            await _fastapiAppHelper.ResetGoalTypesAsync(
                                company.CompanyKey,
                                division.DivisionKey);
                        }

                        if (toUpload.Any())
                        {
                            await _melreriaApiHelper.ResetGoalTypesAsync(
                                company.CompanyKey,
                                division.DivisionKey);
                        }

                        // When nothing moved, only the message is written and neither side
                        // receives a reset call.
                        if (!toUpload.Any() && !toDownload.Any())
                        {
                            LogActivity($"No goal type changes to sync for {company.CompanyName}/{division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogActivity(
                            $"ERROR syncing goal types for {company.CompanyName}/{division.DivisionName}: {ex.Message}");

                        // The error file entry is written to the company's DatabasePath under
                        // syncDateTime, and the remaining divisions still run.
                        LogErrorToFile(
                            company.DatabasePath,
                            syncDateTime,
                            $"Goal Types Sync Error: {ex.Message}");
                    }
                }
            }

            LogActivity("Goal types sync completed.");
        }
    }
}
