/*
 * Moves work-assignment data between the Access side, reached through _melreriaApiHelper, and the
 * online side, reached through _fastapiAppHelper, looping over every company and each of its
 * divisions. Work assignments sync both ways: both sides' rows are fetched, matched by ID, and
 * compared by timestamps truncated to whole seconds. The winning rows are then uploaded or
 * downloaded, and each side is acknowledged. Deletions recorded online for assignment clients and
 * work assignments are applied to Access, and the online record is cleared only after Access
 * reports success. Assignment status, types, vehicles and employee goal grades are pushed one way
 * from Access to online and then reset on the Access side. Every method catches errors per
 * division, logs them and moves on, so one failing division does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Timers;
using NorreRio.Models;
using System.Windows.Controls;

namespace NorreRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs the two-way work assignment sync. For each division it fetches Access rows,
        /// unsynced online rows and online assignment clients, builds lookups, then decides in two
        /// passes which rows go up and which come down. Uploads are sent before downloads, and each
        /// side is acknowledged only after the matching write has returned without throwing.
        /// </summary>
        private async Task SynchronizeWorkAssignmentsAsync(List<Company> companies, string syncDateTime, bool isManualSync,
    HashSet<string> onlineFullSyncKeys, HashSet<string> resetKeys)
        {
            LogActivity("WORK ASSIGNMENTS - Synchronizing two-way...");

            foreach (var company in companies)
            {
                // The "*" mode is used for a company when the run is manual or its key is in
                // either set; otherwise "~" is used. The same choice holds for all of that
                // company's divisions.
                bool isManualForThisCompany = isManualSync ||
                                              onlineFullSyncKeys.Contains(company.CompanyKey) ||
                                              resetKeys.Contains(company.CompanyKey);

                // Taken once per company, before the division loop, so all divisions of a company
                // share one watermark. Truncating to whole seconds keeps it comparable with the
                // other truncated timestamps below.
                var syncWatermarkUtc = TruncateToSeconds(DateTime.UtcNow);

                foreach (var division in company.Divisions)
                {
                    try
                    {
                        // Computed inside the division loop but depends only on the company, so it
                        // is the same for every division.
                        string mode = isManualForThisCompany ? "*" : "~";

                        var accessRows = await _melreriaApiHelper!.GetWorkAssignments(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        // An Access row whose counterpart is not among these online rows counts as
                        // unmatched in Pass 1 and is uploaded.
                        var onlineRows = await _fastapiAppHelper!.GetUnsyncedWorkAssignmentsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        // Clients are always fetched with "*", regardless of the mode used for the
                        // assignment rows, so the client lookups below are built from that fetch.
                        var onlineClients = await _fastapiAppHelper.GetUnsyncedAssignmentClientsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            "*");

                        // Maps an online client row ID to its Melreria_id. Rows without both IDs
                        // are dropped, and for a duplicate ID the first row wins. Pass 2 uses this
                        // to turn an online CLIENT reference back into the value Access expects.
                        var melreriaIdByOnlineClientId = onlineClients
                            .Where(x => x.ID.GetValueOrDefault() > 0 && x.Melreria_id.GetValueOrDefault() > 0)
                            .GroupBy(x => x.ID!.Value)
                            .ToDictionary(group => group.Key, group => group.First().Melreria_id!.Value);

                        // Every positive Melreria_id among the online clients, including clients
                        // without an online ID. Pass 2 uses it to accept a CLIENT value that is
                        // already in Access terms.
                        var allOnlineClientMelreriaIds = onlineClients
                            .Where(x => x.Melreria_id.GetValueOrDefault() > 0)
                            .Select(x => x.Melreria_id!.Value)
                            .ToHashSet();

                        // Access rows keyed by their own ID. Rows with a null or non-positive ID
                        // are left out, and the first of any duplicates wins. Pass 2 looks here
                        // first.
                        var accessByMelreriaId = accessRows
                            .Where(x => x.ID.GetValueOrDefault() > 0)
                            .GroupBy(x => x.ID!.Value)
                            .ToDictionary(group => group.Key, group => group.First());

                        // Access rows keyed by the online ID they carry, for the Pass 2 fallback
                        // when an online row has no Melreria_id.
                        var accessByApiId = accessRows
                            .Where(x => x.API_ID.GetValueOrDefault() > 0)
                            .GroupBy(x => x.API_ID!.Value)
                            .ToDictionary(group => group.Key, group => group.First());

                        // Online rows keyed by Melreria_id, which Pass 1 matches against the
                        // Access ID.
                        var onlineByMelreriaId = onlineRows
                            .Where(x => x.Melreria_id.GetValueOrDefault() > 0)
                            .GroupBy(x => x.Melreria_id!.Value)
                            .ToDictionary(group => group.Key, group => group.First());

                        // Filled by Pass 1 and sent online only after both passes have run.
                        var toUpload = new List<WorkAssignment>();
                        // Filled by Pass 2 with new objects built from online rows, then written
                        // to Access.
                        var toDownload = new List<WorkAssignment>();

                        // ── PASS 1: Find Access rows that need to go Online ──
                        foreach (var access in accessRows)
                        {
                            WorkAssignment? online = null;

                            // An Access row without a positive ID is never matched, so online
                            // stays null and the row is always uploaded.
                            if (access.ID.GetValueOrDefault() > 0)
                                onlineByMelreriaId.TryGetValue(access.ID!.Value, out online);

                            // Missing timestamps become DateTime.MinValue, so a missing value
                            // never counts as later than a set one.
                            var accessModified = TruncateToSeconds(access.WORK_ASSIGNMENTS_LAST_MODIFIED ?? DateTime.MinValue);
                            var onlineObserved = TruncateToSeconds(online?.last_modified ?? DateTime.MinValue);
                            var accessPushed = TruncateToSeconds(access.ONLINE_WORK_ASSIGNMENTS_MODIFIED ?? DateTime.MinValue);

                            // Uploads when there is no online match, or when the Access edit is
                            // strictly later than both the online row's time and the last push
                            // Access recorded. Example: Access 10:00:05.700 truncates to 10:00:05;
                            // with online 10:00:03 and pushed 10:00:04 the row is uploaded. With
                            // pushed 10:00:05 it is not, since equal times never count as newer.
                            if (online == null || (accessModified > onlineObserved && accessModified > accessPushed))
                            {
                                // The Access row object itself is stamped and queued, so the same
                                // instance is sent online.
                                access.CompanyKey = company.CompanyKey;
                                access.DivisionKey = division.DivisionKey;

                                // A row with no Access modified time is sent with the watermark
                                // instead of DateTime.MinValue.
                                access.last_modified = accessModified == DateTime.MinValue ? syncWatermarkUtc : accessModified;

                                toUpload.Add(access);
                            }
                        }

                        // ── PASS 2: Find Online rows that need to come Down ──
                        foreach (var onlineRow in onlineRows)
                        {
                            WorkAssignment? access = null;

                            // Primary match: the online Melreria_id against the Access ID.
                            if (onlineRow.Melreria_id.GetValueOrDefault() > 0)
                                accessByMelreriaId.TryGetValue(onlineRow.Melreria_id!.Value, out access);

                            // Falls back to API_ID when Melreria_id is not set. This covers a row
                            // created in Access, pushed online, and not yet linked back by
                            // Melreria_id.
                            if (access == null && onlineRow.API_ID.GetValueOrDefault() > 0)
                                accessByApiId.TryGetValue(onlineRow.API_ID!.Value, out access);

                            // Same truncation and DateTime.MinValue defaults as Pass 1, with the
                            // roles of the two sides swapped.
                            var accessObserved = TruncateToSeconds(access?.WORK_ASSIGNMENTS_LAST_MODIFIED ?? DateTime.MinValue);
                            var onlineModified = TruncateToSeconds(onlineRow.last_modified ?? DateTime.MinValue);
                            var accessPushed = TruncateToSeconds(access?.ONLINE_WORK_ASSIGNMENTS_MODIFIED ?? DateTime.MinValue);
                            // A missing DATE_CREATED becomes DateTime.MinValue and is written to
                            // Access as that value.
                            var onlineCreated = TruncateToSeconds(onlineRow.DATE_CREATED ?? DateTime.MinValue);

                            // Downloads when Access has no match, or when the online edit is
                            // strictly later than both the Access edit and the last push. Example:
                            // online 09:30:10, Access 09:30:08 and pushed 09:30:09 give a
                            // download. An Access edit at 09:30:10 would tie, and then nothing
                            // comes down.
                            if (access == null || (onlineModified > accessObserved && onlineModified > accessPushed))
                            {
                                int downloadedClientId = 0;

                                if (onlineRow.CLIENT.GetValueOrDefault() > 0)
                                {
                                    // CLIENT is resolved in order: first as an online client ID
                                    // mapped to its Melreria_id, then as a value that is already a
                                    // known Melreria_id, kept as is. If neither applies, the whole
                                    // row is skipped so no assignment is written with a client
                                    // Access cannot match. A CLIENT of zero or null is not looked
                                    // up and is written as 0.
                                    if (melreriaIdByOnlineClientId.TryGetValue(onlineRow.CLIENT.Value, out int mappedMelreriaId))
                                        downloadedClientId = mappedMelreriaId;
                                    else if (allOnlineClientMelreriaIds.Contains(onlineRow.CLIENT.Value))
                                        downloadedClientId = onlineRow.CLIENT.Value;
                                    else
                                    {
                                        LogActivity(
                                            $"[WARN] Skipping work assignment " +
                                            $"API_ID={onlineRow.ID?.ToString() ?? "NULL"}: " +
                                            $"assignment client ID={onlineRow.CLIENT.Value} " +
                                            $"has no Access Melreria_id.");

                                        // Skips only this online row. It is not marked as synced,
                                        // so it comes back on the next run and is retried once its
                                        // client has a Melreria_id.
                                        continue;
                                    }
                                }

                                // ID carries the online Melreria_id, which is null when the online
                                // row has none, and API_ID carries the online row's own ID. Both
                                // Access-side timestamps get the same watermark. If Access stores
                                // them as given, the next Pass 1 finds the modified time equal to
                                // the pushed time and does not send the row straight back up.
                                toDownload.Add(new WorkAssignment
                                {
                                    ID = onlineRow.Melreria_id,
                                    API_ID = onlineRow.ID,
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    EmployeeKey = onlineRow.EmployeeKey,
                                    NUM = onlineRow.NUM,
                                    ASSIGNMENT_TYPE = onlineRow.ASSIGNMENT_TYPE,
                                    ASSIGNMENT = onlineRow.ASSIGNMENT,
                                    ASSIGNMENT_DETAILS = onlineRow.ASSIGNMENT_DETAILS,
                                    VEHICLE = onlineRow.VEHICLE,
                                    EQUIPMENT = onlineRow.EQUIPMENT,
                                    SHIFT = onlineRow.SHIFT,
                                    START_DATE = onlineRow.START_DATE,
                                    END_DATE = onlineRow.END_DATE,
                                    LOCATION = onlineRow.LOCATION,
                                    GEO_LOCATION = onlineRow.GEO_LOCATION,
                                    CLIENT = downloadedClientId,
                                    ASSIGNED_BY = onlineRow.ASSIGNED_BY,
                                    STATUS = onlineRow.STATUS,
                                    CHECKED_BY_AT = onlineRow.CHECKED_BY_AT,
                                    CHECKED_BY = onlineRow.CHECKED_BY,
                                    COMPLETION_NOTES = onlineRow.COMPLETION_NOTES,
                                    EMPLOYEE_COMPLETED = onlineRow.EMPLOYEE_COMPLETED,
                                    EMPLOYEE_COMPLETED_AT = onlineRow.EMPLOYEE_COMPLETED_AT,
                                    EMPLOYEE_FEEDBACK = onlineRow.EMPLOYEE_FEEDBACK,
                                    DATE_CREATED = onlineCreated,
                                    CREATED_BY = onlineRow.CREATED_BY,
                                    CREATED_SOURCE = onlineRow.CREATED_SOURCE,
                                    WORK_ASSIGNMENTS_LAST_MODIFIED = syncWatermarkUtc,
                                    ONLINE_WORK_ASSIGNMENTS_MODIFIED = syncWatermarkUtc
                                });
                            }
                        }

                        // The Access reset is awaited only after the upload returns, and only with
                        // company and division keys. If the upload throws, the catch below skips
                        // the reset and the whole download step for this division.
                        if (toUpload.Any())
                        {
                            LogActivity(
                                $"Uploading {toUpload.Count} " +
                                $"work assignment(s) to Online");

                            await _fastapiAppHelper.UpdateWorkAssignmentsAsync(toUpload);

                            await _melreriaApiHelper.ResetWorkAssignmentsAsync(
                                company.CompanyKey,
                                division.DivisionKey);
                        }

                        // Filtered after Pass 2, so the count logged here covers only rows that
                        // already passed the client check.
                        var missingEmployee = toDownload
                            .Where(x => string.IsNullOrWhiteSpace(x.EmployeeKey)).ToList();

                        if (missingEmployee.Any())
                        {
                            LogActivity(
                                $"[WARN] Skipping {missingEmployee.Count} " +
                                $"work assignment(s) missing EmployeeKey.");

                            // The dropped rows are never written to Access and are not included in
                            // the online acknowledgement below.
                            toDownload = toDownload
                                .Where(x => !string.IsNullOrWhiteSpace(x.EmployeeKey)).ToList();
                        }

                        if (toDownload.Any())
                        {
                            LogActivity(
                                $"Downloading {toDownload.Count} " +
                                $"work assignment(s) to Access");

                            // syncDateTime is passed through as given; the rows themselves already
                            // carry the per-company watermark in their timestamp fields.
                            await _melreriaApiHelper.UpdateWorkAssignmentsBatchAsync(
                                toDownload,
                                company.DatabasePath,
                                syncDateTime);

                            // Only rows that carry an online ID can be reported back. Duplicate
                            // API_IDs are sent once. Melreria_id stays null for rows that are new
                            // to Access.
                            var downloadedIds = toDownload
                                .Where(x => x.API_ID.GetValueOrDefault() > 0)
                                .GroupBy(x => x.API_ID!.Value)
                                .Select(group => new WorkAssignmentSyncReset
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    API_ID = group.Key,
                                    Melreria_id = group.First().ID
                                }).ToList();

                            // Reached only when the Access batch write returned without throwing,
                            // so online rows are acknowledged only after Access has taken them.
                            if (downloadedIds.Any())
                                await _fastapiAppHelper.ResetWorkAssignmentsSyncAsync(downloadedIds);
                        }

                        // Checked after the EmployeeKey filter, so a division whose downloads were
                        // all dropped also logs no changes.
                        if (!toUpload.Any() && !toDownload.Any())
                            LogActivity($"No work assignment changes for {company.CompanyName}/{division.DivisionName}");
                    }
                    catch (Exception ex)
                    {
                        // Errors are handled per division. The next division still runs, and the
                        // message goes both to the activity log and to the company's error file
                        // under syncDateTime.
                        LogActivity($"ERROR syncing work assignments for {company.CompanyName}/{division.DivisionName}: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Work Assignments Sync Error: {ex.Message}");
                    }
                }
            }

            LogActivity("Work assignments synchronization completed.");
        }

        /// <summary>
        /// Applies assignment-client deletions recorded online to Access. Each deleted record has
        /// its own try, so one failure does not stop the rest. The online deletion record is
        /// removed only when Access reports the delete as done; otherwise it is left in place.
        /// </summary>
        private async Task SynchronizeDeletedAssignmentClientsAsync(List<Company> companies)
        {
            foreach (var company in companies)
            {
                foreach (var division in company.Divisions)
                {
                    try
                    {
                        var deletedRows = await _fastapiAppHelper!.GetDeletedAssignmentClientsAsync(
                            company.CompanyKey,
                            division.DivisionKey);

                        foreach (var deleted in deletedRows)
                        {
                            try
                            {
                                // Without a Melreria_id there is no Access row to target. The
                                // record is left online untouched.
                                if (deleted.Melreria_id is null)
                                    continue;

                                // A false result leaves the online deletion record in place, just
                                // as a skipped record is left.
                                bool deletedInAccess = await _melreriaApiHelper!.DeleteAssignmentClientAsync(
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    deleted.Melreria_id);

                                if (deletedInAccess)
                                {
                                    await _fastapiAppHelper.DeleteDeletedAssignmentClientAsync(
                                        company.CompanyKey,
                                        division.DivisionKey,
                                        deleted.Melreria_id);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one record is logged to the activity log only, and
                                // the loop goes on to the next deleted record.
                                LogActivity($"Delete Assignment Client Sync Error: {ex.Message}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches a failed fetch of the deleted list for this division; the next
                        // division still runs.
                        LogActivity($"Deleted Assignment Clients Sync Error: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the assignment-client deletion above, applied to work assignments: delete
        /// in Access first, then remove the online deletion record only on success.
        /// </summary>
        private async Task SynchronizeDeletedWorkAssignmentsAsync(List<Company> companies)
        {
            foreach (var company in companies)
            {
                foreach (var division in company.Divisions)
                {
                    try
                    {
                        var deletedRows = await _fastapiAppHelper!.GetDeletedWorkAssignmentsAsync(
                            company.CompanyKey,
                            division.DivisionKey);

                        foreach (var deleted in deletedRows)
                        {
                            try
                            {
                                // A record without Melreria_id has no Access row to target and is
                                // left online untouched.
                                if (deleted.Melreria_id is null)
                                    continue;

                                bool deletedInAccess = await _melreriaApiHelper!.DeleteWorkAssignmentAsync(
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    deleted.Melreria_id);

                                if (deletedInAccess)
                                {
                                    await _fastapiAppHelper.DeleteDeletedWorkAssignmentAsync(
                                        company.CompanyKey,
                                        division.DivisionKey,
                                        deleted.Melreria_id);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Per-record failure: logged, and the remaining deleted records
                                // are still processed.
                                LogActivity($"Delete Work Assignment Sync Error: {ex.Message}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogActivity($"Deleted Work Assignments Sync Error: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Pushes assignment status rows one way from Access to online, choosing the mode per
        /// company as the two-way sync does. Nothing comes back down and no timestamps are
        /// compared; which rows a mode returns is decided by GetAssignmentStatus.
        /// </summary>
        private async Task SynchronizeAssignmentStatusAsync(List<Company> companies, string syncDateTime, bool isManualSync, HashSet<string> onlineFullSyncKeys,
    HashSet<string> resetKeys)
        {
            LogActivity("ASSIGNMENT STATUS - Synchronizing one-way Access to Online...");

            foreach (var company in companies)
            {
                bool isManualForThisCompany = isManualSync ||
                                      onlineFullSyncKeys.Contains(company.CompanyKey) ||
                                      resetKeys.Contains(company.CompanyKey);
                foreach (var division in company.Divisions)
                {
                    try
                    {
                        string mode = isManualForThisCompany ? "*" : "~";

                        var records = await _melreriaApiHelper!.GetAssignmentStatus(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        if (records.Any())
                        {
                            await _fastapiAppHelper!.UpdateAssignmentStatusAsync(records);
                            LogActivity($"Uploaded {records.Count} assignment status record(s) for {company.CompanyName}/{division.DivisionName}");
                        }

                        // The Access reset runs even when no records were returned. It is skipped
                        // whenever the fetch or upload throws, because the catch below takes over.
                        await _melreriaApiHelper.ResetAssignmentStatusAsync(
                            company.CompanyKey,
                            division.DivisionKey);
                    }
                    catch (Exception ex)
                    {
                        LogActivity($"ERROR syncing assignment status for {company.CompanyName}/{division.DivisionName}: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Assignment Status Sync Error: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Same one-way flow as the status sync, for assignment types: fetch from Access in the
        /// chosen mode, upload if any, then reset on Access.
        /// </summary>
        private async Task SynchronizeAssignmentTypesAsync(List<Company> companies, string syncDateTime, bool isManualSync, HashSet<string> onlineFullSyncKeys,
    HashSet<string> resetKeys)
        {
            LogActivity("ASSIGNMENT TYPES - Synchronizing one-way Access to Online...");

            foreach (var company in companies)
            {
                bool isManualForThisCompany = isManualSync ||
                                              onlineFullSyncKeys.Contains(company.CompanyKey) ||
                                              resetKeys.Contains(company.CompanyKey);

                foreach (var division in company.Divisions)
                {
                    try
                    {
                        string mode = isManualForThisCompany ? "*" : "~";

                        var records = await _melreriaApiHelper!.GetAssignmentTypes(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        if (records.Any())
                        {
                            await _fastapiAppHelper!.UpdateAssignmentTypesAsync(records);
                            LogActivity($"Uploaded {records.Count} assignment type record(s) for {company.CompanyName}/{division.DivisionName}");
                        }

                        // As for status, the reset also runs after an empty fetch and is skipped
                        // when the upload fails.
                        await _melreriaApiHelper.ResetAssignmentTypesAsync(
                            company.CompanyKey,
                            division.DivisionKey);
                    }
                    catch (Exception ex)
                    {
                        LogActivity($"ERROR syncing assignment types for {company.CompanyName}/{division.DivisionName}: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Assignment Types Sync Error: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Same one-way flow for assignment vehicles, with the same per-company mode choice and the
        /// same reset order.
        /// </summary>
        private async Task SynchronizeAssignmentVehiclesAsync(List<Company> companies, string syncDateTime, bool isManualSync, HashSet<string> onlineFullSyncKeys,
                                                    HashSet<string> resetKeys)
        {
            LogActivity("ASSIGNMENT VEHICLES - Synchronizing one-way Access to Online...");

            foreach (var company in companies)
            {
                bool isManualForThisCompany = isManualSync ||
                                              onlineFullSyncKeys.Contains(company.CompanyKey) ||
                                              resetKeys.Contains(company.CompanyKey);

                foreach (var division in company.Divisions)
                {
                    try
                    {
                        string mode = isManualForThisCompany ? "*" : "~";

                        var records = await _melreriaApiHelper!.GetAssignmentVehicles(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        if (records.Any())
                        {
                            await _fastapiAppHelper!.UpdateAssignmentVehiclesAsync(records);
                            LogActivity($"Uploaded {records.Count} assignment vehicle record(s) for {company.CompanyName}/{division.DivisionName}");
                        }

                        // Runs after a successful upload or an empty fetch; a thrown upload skips
                        // it.
                        await _melreriaApiHelper.ResetAssignmentVehiclesAsync(
                            company.CompanyKey,
                            division.DivisionKey);
                    }
                    catch (Exception ex)
                    {
                        LogActivity($"ERROR syncing assignment vehicles for {company.CompanyName}/{division.DivisionName}: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Assignment Vehicles Sync Error: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Same one-way flow for employee goal grades, with two differences: a division with no
        /// records logs a no-changes line, and the method logs a completion line at the end.
        /// </summary>
        private async Task SynchronizeEmployeeGoalGradesAsync(
    List<Company> companies,
    string syncDateTime,
    bool isManualSync,
    HashSet<string> onlineFullSyncKeys,
    HashSet<string> resetKeys)
        {
            LogActivity("EMPLOYEE GOAL GRADES - Synchronizing one-way Access to Online...");

            foreach (var company in companies)
            {
                bool isManualForThisCompany = isManualSync ||
                    onlineFullSyncKeys.Contains(company.CompanyKey) ||
                    resetKeys.Contains(company.CompanyKey);

                foreach (var division in company.Divisions)
                {
                    try
                    {
                        string mode = isManualForThisCompany ? "*" : "~";

                        var records = await _melreriaApiHelper!.GetEmployeeGoalGrades(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode);

                        if (records.Any())
                        {
                            await _fastapiAppHelper!.UpdateEmployeeGoalGradesAsync(records);

                            LogActivity(
                                $"Uploaded {records.Count} employee goal grade record(s) " +
                                $"for {company.CompanyName}/{division.DivisionName}");
                        }
                        else
                        {
                            LogActivity(
                                $"No employee goal grade changes for " +
                                $"{company.CompanyName}/{division.DivisionName}");
                        }

                        // Runs after either branch above, so an empty fetch still resets Access; a
                        // thrown fetch or upload skips it.
                        await _melreriaApiHelper.ResetEmployeeGoalGradesAsync(
                            company.CompanyKey,
                            division.DivisionKey);
                    }
                    catch (Exception ex)
                    {
                        LogActivity(
                            $"ERROR syncing employee goal grades for " +
                            $"{company.CompanyName}/{division.DivisionName}: {ex.Message}");

                        // The company's DatabasePath selects where the error file entry goes,
                        // tagged with this run's syncDateTime.
                        LogErrorToFile(
                            company.DatabasePath,
                            syncDateTime,
                            $"Employee Goal Grades Sync Error: {ex.Message}");
                    }
                }
            }

            LogActivity("Employee goal grades synchronization completed.");
        }
    }
}
