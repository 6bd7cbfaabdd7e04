/*
 * Two-way sync of notices between an Access store, reached through _melreriaApiHelper, and an
 * Online store, reached through _fastapiAppHelper, run for each division of each company. For each
 * division it reads both sides and pairs rows by API_ID first, then MESSAGE_ID. The side with the
 * later modified time wins, and rows found on one side only are copied across. Uploads go out
 * first, then new Online IDs are written back into Access. Downloads follow, then the Online sync
 * flags are reset and Access MESSAGE_IDs are sent back to Online. The divisionSynced flag lets the
 * finally block clear pending flags only after a division finished without error. A small helper
 * shapes notice-employee rows for upload.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using NorreRio.Models;


namespace NorreRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs the divisions one after another. Each division's work sits in its own try, so an
        /// exception is logged and the loop moves on to the next division; it never stops the whole
        /// run.
        /// </summary>
        private async Task SynchronizeNoticesAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys)
        {
            LogActivity("NOTICES - Starting sync...");

            foreach (var company in companies)
            {
                // A manual sync forces full mode for every company. Otherwise only companies whose
                // CompanyKey is in onlineFullSyncKeys get it.
                bool companyRequestsFullSync = isManualSync || onlineFullSyncKeys.Contains(company.CompanyKey);

                foreach (var division in company.Divisions)
                {
                    // "*" asks both helpers for all rows and "~" for the narrower set. The same
                    // mode is used for the Access read and the narrow Online read.
                    string onlineMode = companyRequestsFullSync ? "*" : "~";
                    // Set once every step of the division has succeeded. The finally block clears
                    // the sync flags only then.
                    bool divisionSynced = false;

                    try
                    {
                        // Pull Access by mode, all Online rows and Online rows by mode
                        var noticesAccessFull = await _melreriaApiHelper.GetNoticesAsync(company.CompanyKey, division.DivisionKey, onlineMode);
                        // The full Online set is always fetched, whatever the mode. This lets
                        // pairing find a match even when the Online row falls outside the narrow
                        // set.
                        var onlineAll = await _fastapiAppHelper.GetUnsyncedNoticesAsync(company.CompanyKey, division.DivisionKey, "*");
                        // Only this narrow set can produce Online-only downloads. A row that is in
                        // onlineAll but not in this set is never downloaded on its own.
                        var onlineNarrow = await _fastapiAppHelper.GetUnsyncedNoticesAsync(company.CompanyKey, division.DivisionKey, onlineMode);

                        // Build indexes from all Online rows
                        var onlineByApi = onlineAll
                            .Where(o => o.API_ID is > 0)
                            .ToDictionary(o => o.API_ID!.Value, o => o);
                        // ToDictionary throws if two Online rows share a positive MESSAGE_ID, as
                        // the API_ID index above does for API_ID. The catch then logs the error
                        // and the division's flags stay set.
                        var onlineByMsg = onlineAll
                            .Where(o => o.MESSAGE_ID is > 0)
                            .ToDictionary(o => o.MESSAGE_ID!.Value, o => o);

                        // Build matched pairs (by API first, then MESSAGE_ID)
                        var pairs = new List<(Notices A, Notices O)>();
                        // These sets record rows already claimed, so that the MESSAGE_ID pass
                        // below cannot pair a row a second time.
                        var seenAccess = new HashSet<Notices>();
                        var seenOnline = new HashSet<Notices>();

                        // First pass, by API_ID. Any Access row with a positive API_ID found in
                        // the Online index is paired and marked as seen on both sides.
                        foreach (var a in noticesAccessFull)
                        {
                            if (a.API_ID is int apiIdA && apiIdA > 0 &&
                                onlineByApi.TryGetValue(apiIdA, out var o))
                            {
                                pairs.Add((a, o));
                                seenAccess.Add(a); seenOnline.Add(o);
                                continue;
                            }
                        }
                        // Second pass, by MESSAGE_ID, for Access rows the first pass left over. An
                        // Online row already claimed by API_ID is skipped. So if Access row X has
                        // API_ID 7 paired with Online row R, an Access row Y with R's MESSAGE_ID
                        // stays unmatched.
                        foreach (var a in noticesAccessFull)
                        {
                            if (seenAccess.Contains(a)) continue;
                            if (a.MESSAGE_ID is int msgId && msgId > 0 &&
                                onlineByMsg.TryGetValue(msgId, out var o) &&
                                !seenOnline.Contains(o))
                            {
                                pairs.Add((a, o));
                                seenAccess.Add(a); seenOnline.Add(o);
                            }
                        }

                        // Unmatched on either side
                        var unmatchedAccess = noticesAccessFull.Where(a => !seenAccess.Contains(a)).ToList();
                        // The ID check also drops narrow rows whose positive API_ID or MESSAGE_ID
                        // appears on any Access row, paired or not. Only rows with no Access
                        // counterpart at all are kept.
                        var unmatchedOnline = onlineNarrow.Where(o => !seenOnline.Contains(o))
                            .Where(o =>
                            {
                                // Both checks scan the whole Access list for each narrow row, so
                                // the cost grows with the product of the two list sizes.
                                bool hasMatchByApi = o.API_ID is > 0 && noticesAccessFull.Any(a => a.API_ID == o.API_ID);
                                bool hasMatchByMsg = o.MESSAGE_ID is > 0 && noticesAccessFull.Any(a => a.MESSAGE_ID == o.MESSAGE_ID);
                                return !(hasMatchByApi || hasMatchByMsg);
                            })
                            .ToList();

                        var toUploadOnline = new List<Notices>();
                        var toDownloadToAccess = new List<Notices>();
                        var resetOnline = new List<SyncResetApiID>();

                        // Compare matched pairs
                        foreach (var (A, O) in pairs)
                        {
                            // Equal times fall through both branches, so an unchanged pair
                            // produces no work in either direction.
                            var accessLM = NoticeModifiedTime(A);
                            var onlineLM = NoticeModifiedTime(O);

                            if (accessLM > onlineLM)
                            {
                                // Content comes from Access but API_ID comes from the Online row,
                                // so the upload targets the existing Online record. DATEZ is cut
                                // to its date part.
                                toUploadOnline.Add(new Notices
                                {
                                    CompanyKey = A.CompanyKey,
                                    DivisionKey = A.DivisionKey,
                                    MESSAGE_ID = A.MESSAGE_ID,
                                    DATEZ = A.DATEZ?.Date,
                                    DESC = A.DESC,
                                    MESSAGE_SUBJECT = A.MESSAGE_SUBJECT,
                                    MESSAGE = A.MESSAGE,
                                    API_ID = O.API_ID,
                                    MESSAGE_Last_Modified = accessLM
                                });
                            }
                            else if (onlineLM > accessLM)
                            {
                                // A newer Online row is queued for download, and its API_ID is
                                // queued for a flag reset. That reset only happens after the
                                // Access write succeeds.
                                toDownloadToAccess.Add(O);
                                resetOnline.Add(new SyncResetApiID
                                {
                                    CompanyKey = O.CompanyKey,
                                    DivisionKey = O.DivisionKey,
                                    API_ID = O.API_ID
                                });
                            }
                        }

                        // Unmatched Access -> try link by API/MESSAGE_ID; else create online
                        foreach (var accessRow in unmatchedAccess)
                        {
                            // Rows reaching this loop found no API_ID hit in the first pass. A
                            // MESSAGE_ID hit here can only be an Online row already claimed by
                            // another Access row, because this lookup does not check seenOnline.
                            Notices? matched = null;

                            if (accessRow.API_ID is > 0)
                                onlineByApi.TryGetValue(accessRow.API_ID.Value, out matched);
                            if (matched is null && accessRow.MESSAGE_ID is > 0)
                                onlineByMsg.TryGetValue(accessRow.MESSAGE_ID.Value, out matched);

                            // With no Online counterpart, the row is uploaded with a null API_ID.
                            // Those null IDs later mark which rows need their new Online ID
                            // written back into Access.
                            if (matched is null)
                            {
                                toUploadOnline.Add(new Notices
                                {
                                    CompanyKey = accessRow.CompanyKey,
                                    DivisionKey = accessRow.DivisionKey,
                                    MESSAGE_ID = accessRow.MESSAGE_ID,
                                    DATEZ = accessRow.DATEZ?.Date,
                                    DESC = accessRow.DESC,
                                    MESSAGE_SUBJECT = accessRow.MESSAGE_SUBJECT,
                                    MESSAGE = accessRow.MESSAGE,
                                    API_ID = null,
                                    MESSAGE_Last_Modified = NoticeModifiedTime(accessRow)
                                });
                                continue;
                            }

                            // When linked to an already-claimed Online row, the Access row is
                            // uploaded only if it is strictly newer. Otherwise nothing happens
                            // here; no download is queued.
                            var accessLM = NoticeModifiedTime(accessRow);
                            var onlineLM = NoticeModifiedTime(matched);

                            // For example, Access time 10:05 against Online 10:00 uploads the row
                            // under the matched API_ID. With the times swapped, the row is left
                            // alone.
                            if (accessLM > onlineLM)
                            {
                                toUploadOnline.Add(new Notices
                                {
                                    CompanyKey = accessRow.CompanyKey,
                                    DivisionKey = accessRow.DivisionKey,
                                    MESSAGE_ID = accessRow.MESSAGE_ID,
                                    DATEZ = accessRow.DATEZ?.Date,
                                    DESC = accessRow.DESC,
                                    MESSAGE_SUBJECT = accessRow.MESSAGE_SUBJECT,
                                    MESSAGE = accessRow.MESSAGE,
                                    API_ID = matched.API_ID,
                                    MESSAGE_Last_Modified = accessLM
                                });
                            }
                        }

                        // Unmatched Online only -> download to Access
                        foreach (var on in unmatchedOnline)
                        {
                            // Online-only rows join the download list. The list is then
                            // deduplicated by (API_ID ?? 0, MESSAGE_ID ?? 0), keeping the first
                            // entry of each key. A row from a pair and the same row from here
                            // collapse to one, and rows with neither ID all share the key (0,0).
                            toDownloadToAccess.Add(on);
                            resetOnline.Add(new SyncResetApiID
                            {
                                CompanyKey = on.CompanyKey,
                                DivisionKey = on.DivisionKey,
                                API_ID = on.API_ID
                            });
                        }

                        // Dedupe download list
                        toDownloadToAccess = toDownloadToAccess
                            .DistinctBy(x => (x.API_ID ?? 0, x.MESSAGE_ID ?? 0))
                            .ToList();

                        // ---------- WRITE 1: Apply to Online (only if there's something to do) ----------
                        if (toUploadOnline.Any())
                        {
                            // This one call sends updates to existing rows and new rows together.
                            // New rows are the ones carrying a null API_ID.
                            await _fastapiAppHelper.UpdateNoticesAsync(toUploadOnline);
                            LogActivity($"Uploaded {toUploadOnline.Count} records to Online.");

                            // back-fill Access with the Online IDs of rows just inserted
                            var uploadCreatesMessageIds = toUploadOnline
                                .Where(x => x.API_ID is null)
                                .Select(x => x.MESSAGE_ID ?? 0)
                                .Where(x => x > 0)
                                .ToHashSet();

                            // Only uploads with a null API_ID and a positive MESSAGE_ID need a
                            // write-back. If there are none, the second Online read is skipped.
                            if (uploadCreatesMessageIds.Any())
                            {
                                var onlineAfterUpload = await _fastapiAppHelper.GetUnsyncedNoticesAsync(company.CompanyKey, division.DivisionKey, "*");
                                // Keyed by company, division and MESSAGE_ID. A duplicate key among
                                // the re-read Online rows makes ToDictionary throw into the
                                // division's catch.
                                var mapMsgToApi = onlineAfterUpload.Where(o => o.MESSAGE_ID is > 0 && o.API_ID is > 0)
                                                    .ToDictionary(o => (o.CompanyKey, o.DivisionKey, o.MESSAGE_ID!.Value), o => o.API_ID!.Value);

                                // Only Access rows with no API_ID (null or 0) whose MESSAGE_ID was
                                // just uploaded are rewritten. Their content and times are kept,
                                // and Online_MESSAGE_Modified falls back to MESSAGE_Last_Modified
                                // when it is empty.
                                var accessBackfill = noticesAccessFull
                                    .Where(a => a.MESSAGE_ID is > 0 && (a.API_ID ?? 0) == 0 && uploadCreatesMessageIds.Contains(a.MESSAGE_ID!.Value))
                                    .Select(a =>
                                    {
                                        var key = (a.CompanyKey, a.DivisionKey, a.MESSAGE_ID!.Value);
                                        if (mapMsgToApi.TryGetValue(key, out var newApi))
                                        {
                                            return new Notices
                                            {
                                                CompanyKey = a.CompanyKey,
                                                DivisionKey = a.DivisionKey,
                                                MESSAGE_ID = a.MESSAGE_ID,
                                                DATEZ = a.DATEZ,
                                                DESC = a.DESC,
                                                MESSAGE_SUBJECT = a.MESSAGE_SUBJECT,
                                                MESSAGE = a.MESSAGE,
                                                MESSAGE_Last_Modified = a.MESSAGE_Last_Modified,
                                                Online_MESSAGE_Modified = a.Online_MESSAGE_Modified ?? a.MESSAGE_Last_Modified,
                                                API_ID = newApi
                                            };
                                        }
                                        // If no Online row carries the MESSAGE_ID, the Access row
                                        // is left without an API_ID. The null is filtered out two
                                        // steps below.
                                        return null;
                                    })
                                    .Where(x => x != null)
                                    .Cast<Notices>()
                                    .ToList();

                                if (accessBackfill.Count > 0)
                                {
                                    // The write-back goes through the same batch add used for
                                    // downloads, with the company's DatabasePath and the run's
                                    // syncDateTime.
                                    await _melreriaApiHelper.AddNoticesBatchAsync(accessBackfill, company.DatabasePath, syncDateTime);
                                }
                            }

                            // Access sync flags are cleared only after the upload and back-fill.
                            await _melreriaApiHelper.ResetNoticesAsync(company.CompanyKey, division.DivisionKey);
                        }

                        // ---------- WRITE 2: Apply to Access (only if there's something to do) ----------
                        if (toDownloadToAccess.Any())
                        {
                            // Both Access time fields get the Online modified time, so the two
                            // sides match right after the download. A missing MESSAGE_ID is
                            // written as 0.
                            var uploadToAccess = toDownloadToAccess.Select(o => new Notices
                            {
                                CompanyKey = o.CompanyKey,
                                DivisionKey = o.DivisionKey,
                                MESSAGE_ID = o.MESSAGE_ID ?? 0,
                                DATEZ = o.DATEZ?.Date,
                                DESC = o.DESC,
                                MESSAGE_SUBJECT = o.MESSAGE_SUBJECT,
                                MESSAGE = o.MESSAGE,
                                MESSAGE_Last_Modified = NoticeModifiedTime(o),
                                Online_MESSAGE_Modified = NoticeModifiedTime(o),
                                API_ID = o.API_ID
                            }).ToList();

                            // If this write throws, control jumps to the catch. The Online reset
                            // below and the Access flag clear in finally are both skipped.
                            await _melreriaApiHelper.AddNoticesBatchAsync(uploadToAccess, company.DatabasePath, syncDateTime);
                            LogActivity($"Downloaded {uploadToAccess.Count} records into Access.");

                            // Online flags are reset only after the Access write completes. If
                            // that write throws, the reset is skipped and the rows stay pending.
                            await _fastapiAppHelper.ResetNoticesSyncAsync(resetOnline);

                            // back-fill Online with the Access rows just downloaded
                            var downloadCreatesOnlineIds = toDownloadToAccess
                                .Select(x => x.API_ID ?? 0)
                                .Where(x => x > 0)
                                .ToHashSet();

                            // Access is read again in full to send each downloaded row's
                            // MESSAGE_ID back to Online, keyed by its API_ID. The upload writes
                            // every field it sends, so the notice's content is sent too.
                            if (downloadCreatesOnlineIds.Any())
                            {
                                // Access is read again in "*" mode so that it includes the rows
                                // just written. Only rows whose API_ID was downloaded and that now
                                // hold a positive MESSAGE_ID are sent back.
                                var fullFromAccess = await _melreriaApiHelper.GetNoticesAsync(company.CompanyKey, division.DivisionKey, "*");
                                var toBackfill = fullFromAccess
                                    .Where(a => a.API_ID is > 0 && downloadCreatesOnlineIds.Contains(a.API_ID!.Value) && a.MESSAGE_ID is > 0)
                                    .Select(a => new Notices
                                    {
                                        CompanyKey = a.CompanyKey,
                                        DivisionKey = a.DivisionKey,
                                        API_ID = a.API_ID,
                                        MESSAGE_ID = a.MESSAGE_ID,
                                        DATEZ = a.DATEZ?.Date,
                                        DESC = a.DESC,
                                        MESSAGE_SUBJECT = a.MESSAGE_SUBJECT,
                                        MESSAGE = a.MESSAGE,
                                        MESSAGE_Last_Modified = NoticeModifiedTime(a)
                                    })
                                    .ToList();

                                if (toBackfill.Count > 0)
                                    await _fastapiAppHelper.UpdateNoticesAsync(toBackfill);
                            }
                        }
                        else if (!toUploadOnline.Any() && !toDownloadToAccess.Any())
                        {
                            // Because this branch follows the download check, it only runs when
                            // the download list is empty. It therefore fires exactly when neither
                            // direction had work.
                            LogActivity($"No changes for {company.CompanyName}/{division.DivisionName}");
                        }
                        // This is reached only when every step above completed without throwing.
                        // Setting it here is what lets the finally block clear the flags.
                        divisionSynced = true;
                    }
                    catch (Exception ex)
                    {
                        // The message goes to the activity log and, through the company's
                        // DatabasePath, to the error file. The division's flags are left set for
                        // the next run.
                        LogActivity($"ERROR in notice sync for {company.CompanyName}/{division.DivisionName}: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Notice sync error: {ex.Message}");
                    }
                    finally
                    {
                        // Flags are cleared only when the division synced; after an error they
                        // stay set, so the pending changes are taken up again next run.
                        try { if (divisionSynced) await _melreriaApiHelper.ResetNoticesAsync(company.CompanyKey, division.DivisionKey); } catch { }
                        // Any Online rows still marked "~" are reset here. Errors in both cleanup
                        // steps are swallowed, so a failed reset never stops the loop.
                        try
                        {
                            // The "~" rows are fetched only after a successful division; after an
                            // error, marked stays null and nothing is reset. An Online row left in
                            // "~" outside the narrow set is reset here too.
                            var marked = divisionSynced ? await _fastapiAppHelper.GetUnsyncedNoticesAsync(company.CompanyKey, division.DivisionKey, "~") : null;
                            if (marked?.Any() == true)
                            {
                                // CompanyKey and DivisionKey are taken from the rows with the
                                // null-forgiving operator. A null coming back is passed straight
                                // into SyncResetApiID.
                                await _fastapiAppHelper.ResetNoticesSyncAsync(
                                    marked.Select(o => new SyncResetApiID
                                    {
                                        CompanyKey = o.CompanyKey!,
                                        DivisionKey = o.DivisionKey!,
                                        API_ID = o.API_ID
                                    }).ToList());
                            }
                        }
                        catch { }
                    }
                }
            }

            // Reached once every company and division has been tried, whether or not some
            // divisions failed.
            LogActivity("NOTICES - Sync completed.");
        }
        /// <summary>
        /// Projects a Notice_Employees row into an anonymous object whose property names are the
        /// member names. Only these nine members are carried.
        /// </summary>
        private static object ShapeOnlineNoticeEmployeeUpload(Notice_Employees ne) => new
        {
            ne.CompanyKey,
            ne.DivisionKey,
            ne.NOTICE_ID,
            ne.MESSAGE_ID,
            ne.EmployeeKey,
            ne.DATE_SENT,
            ne.MESSAGE_EMPLOYEES_Last_Modified,
            ne.API_ID,
            ne.Melreria_id
        };
    }
}
