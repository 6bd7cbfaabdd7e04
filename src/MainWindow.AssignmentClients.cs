/*
 * Runs a two-way sync of assignment client rows between each company's Access database, reached
 * through _melreriaApiHelper, and the online service, reached through _fastapiAppHelper, one
 * division at a time. For each division both sides are fetched and rows are paired by local ID
 * against online Melreria_id, or by online ID against local API_ID, and second-truncated
 * modification times decide whether a row goes up, comes down, or stays. Downloads are written to
 * Access first; if any of them are new rows, Access is read again so the IDs it assigned can be
 * sent online with the uploads. After uploading, the online side is reset with the local IDs for
 * every downloaded API_ID, and then the Access side is reset. A failure in one division is logged
 * and the loop moves on to the next division.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using NorreRio.Models;

namespace NorreRio
{
    public partial class MainWindow : Window
    {
        #region Sync Helper Methods


        /// <summary>
        /// syncDateTime is not compared here; it is only passed to the Access batch write and to
        /// the error log file.
        /// </summary>
        private async Task SynchronizeAssignmentClientsAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys
        )
        {
            LogActivity("ASSIGNMENT CLIENTS - Synchronizing two-way...");

            foreach (var company in companies)
            {
                // Full mode applies when the whole run is manual or this company's key is in
                // either set, e.g. isManualSync false but the key in resetKeys still gives "*".
                var isManualForThisCompany =
                    isManualSync
                    || onlineFullSyncKeys.Contains(company.CompanyKey)
                    || resetKeys.Contains(company.CompanyKey);
                // Taken once per company, so every division of the company shares one watermark
                // for downloaded timestamps and for rows with no local modification time.
                var syncWatermarkUtc = TruncateToSeconds(DateTime.UtcNow);

                foreach (var division in company.Divisions)
                {
                    try
                    {
                        // The same mode string is sent to the Access read, the online read and the
                        // later Access re-read.
                        var mode = isManualForThisCompany ? "*" : "~";

                        var accessRows = await _melreriaApiHelper.GetAssignmentClients(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode
                        );

                        var onlineRows = await _fastapiAppHelper.GetUnsyncedAssignmentClientsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode
                        );

                        // Rows with a null or non-positive ID are left out of the lookup, and for
                        // a duplicated ID only the first row is kept; all rows are still walked in
                        // the loops below.
                        var accessById = accessRows
                            .Where(x => x.ID is > 0)
                            .GroupBy(x => x.ID!.Value)
                            .ToDictionary(group => group.Key, group => group.First());

                        // Lets an online row with no Melreria_id be paired with a local row that
                        // already stores its online ID.
                        var accessByApiId = accessRows
                            .Where(x => x.API_ID is > 0)
                            .GroupBy(x => x.API_ID!.Value)
                            .ToDictionary(group => group.Key, group => group.First());

                        // Keyed by the local ID that the online row carries, so local rows can
                        // find their online counterpart.
                        var onlineByMelreriaId = onlineRows
                            .Where(x => x.Melreria_id is > 0)
                            .GroupBy(x => x.Melreria_id!.Value)
                            .ToDictionary(group => group.Key, group => group.First());

                        var toUpload = new List<AssignmentClient>();
                        var toDownload = new List<AssignmentClient>();

                        foreach (var accessRow in accessRows)
                        {
                            // A local row with no positive ID never finds a match and is therefore
                            // always queued for upload.
                            AssignmentClient? match = null;

                            if (accessRow.ID is > 0)
                                onlineByMelreriaId.TryGetValue(accessRow.ID.Value, out match);

                            // Three times are compared: the local edit time, the online edit time
                            // of the match, and the online time that Access recorded at the last
                            // sync; missing values become DateTime.MinValue.
                            var accessModified = TruncateToSeconds(
                                accessRow.ASSIGNMENT_CLIENTS_LAST_MODIFIED ?? DateTime.MinValue
                            );
                            var onlineModified = TruncateToSeconds(
                                match?.last_modified ?? DateTime.MinValue
                            );
                            var onlineModifiedLocal = TruncateToSeconds(
                                accessRow.ONLINE_ASSIGNMENT_CLIENTS_MODIFIED ?? DateTime.MinValue
                            );

                            // && binds tighter than ||, so a matched row uploads only when its
                            // local time beats both other times, e.g. local 10:05, online 10:03,
                            // recorded 10:04 uploads, while local 10:05 with online 10:06 does
                            // not.
                            if (match == null || accessModified > onlineModified && accessModified > onlineModifiedLocal)
                            {
                                accessRow.CompanyKey = company.CompanyKey;
                                accessRow.DivisionKey = division.DivisionKey;
                                // A row with no local time is stamped with the watermark so the
                                // upload carries a usable last_modified.
                                accessRow.last_modified =
                                    accessModified == DateTime.MinValue ? syncWatermarkUtc : accessModified;
                                toUpload.Add(accessRow);
                            }
                        }

                        foreach (var onlineRow in onlineRows)
                        {
                            AssignmentClient? match = null;

                            // Matching tries the local ID first and falls back to the API_ID link
                            // only when that fails.
                            if (onlineRow.Melreria_id is > 0)
                                accessById.TryGetValue(onlineRow.Melreria_id!.Value, out match);

                            if (match == null && onlineRow.ID is > 0)
                                accessByApiId.TryGetValue(onlineRow.ID!.Value, out match);

                            var accessModified = TruncateToSeconds(
                                match?.ASSIGNMENT_CLIENTS_LAST_MODIFIED ?? DateTime.MinValue
                            );
                            var onlineModified = TruncateToSeconds(
                                onlineRow.last_modified ?? DateTime.MinValue
                            );
                            var onlineModifiedLocal = TruncateToSeconds(
                                match?.ONLINE_ASSIGNMENT_CLIENTS_MODIFIED ?? DateTime.MinValue
                            );

                            // Mirror of the upload rule: an unmatched online row always downloads,
                            // and a matched one only when its online time is newer than both local
                            // times.
                            if (match == null || onlineModified > accessModified && onlineModified > onlineModifiedLocal)
                            {
                                // ID comes from Melreria_id and may be null for rows Access has
                                // never seen; both local time fields get the watermark, so both
                                // start from the sync time on the next comparison.
                                toDownload.Add(
                                    new AssignmentClient
                                    {
                                        ID = onlineRow.Melreria_id,
                                        API_ID = onlineRow.ID,
                                        CompanyKey = company.CompanyKey,
                                        DivisionKey = division.DivisionKey,
                                        CLIENT_NAME = onlineRow.CLIENT_NAME,
                                        LOCATION = onlineRow.LOCATION,
                                        GEO_LOCATION = onlineRow.GEO_LOCATION,
                                        ACTIVE = onlineRow.ACTIVE,
                                        ASSIGNMENT_CLIENTS_LAST_MODIFIED = syncWatermarkUtc,
                                        ONLINE_ASSIGNMENT_CLIENTS_MODIFIED = syncWatermarkUtc,
                                    }
                                );
                            }
                        }

                        // Null or non-positive IDs mark rows that Access will insert rather than
                        // update.
                        var containsNewOnlineRecords = toDownload.Any(x =>
                            x.ID == null || x.ID.Value <= 0
                        );

                        if (toDownload.Any())
                        {
                            LogActivity(
                                $"Downloading {toDownload.Count} " + $"assignment client(s) to Access"
                            );
                            // Downloads are written before anything is uploaded, so the re-read
                            // below can see the inserted rows.
                            await _melreriaApiHelper.UpdateAssignmentClientsBatchAsync(
                                toDownload,
                                company.DatabasePath,
                                syncDateTime
                            );

                            if (containsNewOnlineRecords)
                            {
                                // Re-read to obtain the IDs Access assigned to the newly inserted
                                // rows.
                                var refreshedAccessRows = await _melreriaApiHelper.GetAssignmentClients(
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    mode
                                );

                                // Each refreshed row gets the same keys and last_modified fallback
                                // as rows queued in the upload loop.
                                foreach (var refreshedAccess in refreshedAccessRows)
                                {
                                    refreshedAccess.CompanyKey = company.CompanyKey;
                                    refreshedAccess.DivisionKey = division.DivisionKey;

                                    var refreshedModified = TruncateToSeconds(
                                        refreshedAccess.ASSIGNMENT_CLIENTS_LAST_MODIFIED
                                            ?? DateTime.MinValue
                                    );

                                    refreshedAccess.last_modified =
                                        refreshedModified == DateTime.MinValue
                                            ? syncWatermarkUtc
                                            : refreshedModified;
                                }

                                // A new download counts as unresolved when no refreshed row with a
                                // positive ID carries its API_ID; a download without API_ID can
                                // never be resolved.
                                var unresolvedDownloads = toDownload
                                    .Where(x =>
                                        (x.ID == null || x.ID.Value <= 0)
                                        && (
                                            x.API_ID == null
                                            || !refreshedAccessRows.Any(a =>
                                                a.API_ID == x.API_ID
                                                && a.ID is > 0
                                            )
                                        )
                                    )
                                    .ToList();

                                if (unresolvedDownloads.Any())
                                {
                                    // Each unresolved row is labelled by API_ID, else by client
                                    // name, else "Unknown".
                                    var unresolvedIds = string.Join(
                                        ", ",
                                        unresolvedDownloads.Select(x =>
                                            x.API_ID?.ToString()
                                            ?? x.CLIENT_NAME
                                            ?? "Unknown"
                                        )
                                    );

                                    // The throw lands in the catch below, so this division skips
                                    // its upload and both resets even though the Access write has
                                    // already happened.
                                    throw new InvalidOperationException(
                                        "Access did not return the newly inserted "
                                            + "assignment client record(s) with valid IDs. " +
                                        $"Online IDs: {unresolvedIds}"
                                    );
                                }

                                // The upload set becomes every refreshed row of the division, not
                                // only changed ones, so the new local IDs reach the online side.
                                toUpload.Clear();
                                toUpload.AddRange(refreshedAccessRows);
                            }
                        }

                        // Duplicates collapse by API_ID, else local ID, else trimmed upper-case
                        // name, keeping the newest last_modified; e.g. two rows with API_ID 7
                        // leave one, and unlinked rows named "acme " and "ACME" merge.
                        toUpload = toUpload
                            .GroupBy(x =>
                                x.API_ID is > 0
                                    ? $"API:{x.API_ID.Value}"
                                    : x.ID is > 0
                                        ? $"WG:{x.ID.Value}"
                                        : $"NEW:{x.CLIENT_NAME?.Trim().ToUpperInvariant()}"
                            )
                            .Select(group => group
                                .OrderByDescending(x =>
                                    x.last_modified ?? DateTime.MinValue
                                )
                                .First()
                            )
                            .ToList();

                        if (toUpload.Any())
                        {
                            LogActivity(
                                $"Uploading {toUpload.Count} " +
                                $"assignment client(s) to Online"
                            );
                            // Sent as one call after deduplication; an exception here also skips
                            // both resets.
                            await _fastapiAppHelper.UpdateAssignmentClientsAsync(toUpload);
                        }

                        if (toDownload.Any())
                        {
                            // Built from the uploaded set, so after a re-read it holds the IDs
                            // Access just assigned; the first row per API_ID wins.
                            var accessIdByApiId = toUpload
                                .Where(x => x.API_ID is > 0 && x.ID is > 0)
                                .GroupBy(x => x.API_ID!.Value)
                                .ToDictionary(group => group.Key, group => group.First().ID);

                            // The online reset is sent once per API_ID. When a download had no
                            // local ID, the ID is taken from the rebuilt upload set. If none is
                            // found, Melreria_id stays unset.
                            var onlineResetRows = toDownload
                                .Where(x => x.API_ID is > 0)
                                .GroupBy(x => x.API_ID!.Value)
                                .Select(group =>
                                {
                                    var row = group.First();
                                    var localClientId = row.ID;

                                    if (localClientId is not > 0)
                                    {
                                        if (accessIdByApiId.TryGetValue(row.API_ID!.Value, out var waitingId))
                                            localClientId = waitingId;
                                    }

                                    return new AssignmentClientSyncReset
                                    {
                                        CompanyKey = company.CompanyKey,
                                        DivisionKey = division.DivisionKey,
                                        API_ID = row.API_ID!.Value,
                                        Melreria_id = localClientId,
                                    };
                                })
                                .ToList();

                            // Empty only when no downloaded row had a positive API_ID.
                            if (onlineResetRows.Any())
                            {
                                await _fastapiAppHelper.ResetAssignmentClientsSyncAsync(
                                    onlineResetRows
                                );
                            }
                            else
                            {
                                LogActivity(
                                    "[WARN] No assignment client online reset payload generated."
                                );
                            }
                        }

                        // Access is reset only after the upload call has completed, so a failed
                        // upload leaves the Access markers untouched.
                        if (toUpload.Any())
                        {
                            await _melreriaApiHelper.ResetAssignmentClientsAsync(
                                company.CompanyKey,
                                division.DivisionKey
                            );
                        }

                        // Logged only when this division had nothing to move in either direction.
                        if (!toUpload.Any() && !toDownload.Any())
                        {
                            LogActivity(
                                "No assignment client changes for " +
                                $"{company.CompanyName}/" +
                                $"{division.DivisionName}"
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are caught per division, so later divisions and companies still
                        // sync; any writes made before the failure stay in place.
                        LogActivity(
                            $"ERROR syncing assignment clients for " +
                            $"{company.CompanyName}/{division.DivisionName}: " +
                            $"{ex.Message}"
                        );
                        LogErrorToFile(
                            company.DatabasePath,
                            syncDateTime,
                            "Assignment Clients Sync Error: " +
                            ex.Message
                        );
                    }
                }
            }

            // Logged after every company and division has been visited, including those whose sync
            // failed.
            LogActivity("Assignment clients synchronization completed.");
        }

        #endregion
    }
}
