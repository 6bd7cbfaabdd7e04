/*
 * Reconciles notice-employee rows between a local Access database (through _melreriaApiHelper) and
 * an online service (through _fastapiAppHelper), one company and division at a time. For each
 * division it reads the Access notice headers to translate between Access notice ids (MESSAGE_ID)
 * and online notice ids (API_ID on the header, NOTICE_ID on an online employee row). It then pairs
 * rows first by online id and then by (MESSAGE_ID, EmployeeKey), and lets the side with the later
 * timestamp, truncated to seconds, win. Newer or Access-only rows are uploaded, and newer or
 * online-only rows are written into Access. The ids each side assigns are then written back to the
 * other side. Sync flags on both sides are cleared only when the whole division ran without an
 * exception, and an error in one division is logged without stopping the rest.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using NorreRio.Models;

namespace NorreRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Divisions are processed one after another, and each remote call is awaited before the
        /// next starts, so nothing here runs in parallel. syncDateTime is passed to every Access
        /// batch write and to the error log.
        /// </summary>
        private async Task SynchronizeNoticeEmployeesAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys)
        {
            LogActivity("NOTICE_EMPLOYEES - Starting sync...");

            foreach (var company in companies)
            {
                // Each division has its own try/catch/finally, so a failure in one division does
                // not stop the loop; it moves on to the next division and then the next company.
                foreach (var division in company.Divisions)
                {
                    // The online ids of the rows this run could not place in Access (no
                    // MESSAGE_ID). It stays null unless every step of the division succeeded; the
                    // finally block clears the sync flags only then, and leaves these rows'
                    // online flags set.
                    HashSet<int?>? unplacedOnlineIds = null;

                    // The try covers every read, match and write for the division. Any exception,
                    // including a duplicate key from one of the ToDictionary calls below, jumps to
                    // the catch while unplacedOnlineIds is still null, so the finally clears no
                    // flags.
                    try
                    {
                        // Prefetch the Access notice headers, which carry both ids
                        var accessHeaders =
                            await _melreriaApiHelper
                                .GetNoticesAsync(
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    "*");

                        // Only headers with both ids positive enter either map. A header with
                        // API_ID 12 and MESSAGE_ID 5 gives 12 -> 5 here and 5 -> 12 in the reverse
                        // map. ToDictionary throws if two such headers share an online id, which
                        // aborts the division.
                        var mapOnlineId_to_AccessId = accessHeaders
                            .Where(n =>
                                n.API_ID.GetValueOrDefault() > 0 &&
                                n.MESSAGE_ID.GetValueOrDefault() > 0)
                            .ToDictionary(
                                n => n.API_ID!.Value,
                                n => n.MESSAGE_ID!.Value);

                        // Used whenever an Access row is sent online, to fill the online NOTICE_ID
                        // from the Access MESSAGE_ID. Two headers with the same MESSAGE_ID make
                        // this throw as well.
                        var mapAccessId_to_OnlineId = accessHeaders
                            .Where(n =>
                                n.API_ID.GetValueOrDefault() > 0 &&
                                n.MESSAGE_ID.GetValueOrDefault() > 0)
                            .ToDictionary(
                                n => n.MESSAGE_ID!.Value,
                                n => n.API_ID!.Value);

                        // Access notice employees
                        var accessNE = await _melreriaApiHelper.GetNoticeEmployeesAsync(
                            company.CompanyKey, division.DivisionKey, "*");


                        // Unsynced online notice employees
                        var onlineNE =
                            await _fastapiAppHelper
                                .GetUnsyncedNoticeEmployeesAsync(
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    "*");

                        // (A) Normalize upload payload: ensure MESSAGE_ID is set (the online API is keyed by MESSAGE_ID)
                        int normOk = 0, normFail = 0;
                        // The online rows are changed in place, so a MESSAGE_ID filled here is
                        // seen by both lookups, both matching passes, the download lists and the
                        // unplaced check at the end of the try. normOk and normFail only count the
                        // outcomes.
                        foreach (var r in onlineNE)
                        {
                            // Zero and null both count as missing. A row that already has a
                            // positive MESSAGE_ID is left unchanged.
                            if (r.MESSAGE_ID.GetValueOrDefault() == 0)
                            {
                                int accessNoticeId = r.NOTICE_ID.GetValueOrDefault();
                                // An online row's NOTICE_ID is the online notice id, so it goes
                                // through the header map. With the header above, a row with
                                // NOTICE_ID 12 gets MESSAGE_ID 5. If no header has that id, the
                                // row keeps no MESSAGE_ID and counts as unplaced.
                                if (accessNoticeId > 0 && mapOnlineId_to_AccessId.TryGetValue(accessNoticeId, out int accessMsgId))
                                {
                                    r.MESSAGE_ID = accessMsgId;
                                    normOk++;
                                }
                                else
                                {
                                    normFail++;
                                }
                            }
                        }

                        // Build lookups and a three-way match (by API_ID when available, else by (MESSAGE_ID, EmployeeKey))
                        var mapOnlineById = onlineNE
                            .Where(o => o.API_ID.GetValueOrDefault() > 0)
                            .ToDictionary(o => o.API_ID!.Value, o => o);

                        // Grouping allows several online rows for the same notice and employee,
                        // and the most recently modified one stands for the group.
                        // OrderByDescending is stable, so when truncated times tie, the earliest
                        // row in fetched order wins. The ValueTuple key compares by value, so a
                        // tuple built later from an Access row finds the entry. mapOnlineById,
                        // just above, throws if two online rows share an API_ID.
                        var mapOnlineByMESG_Emp = onlineNE
                            .Where(o => o.MESSAGE_ID.GetValueOrDefault() > 0 && !string.IsNullOrWhiteSpace(o.EmployeeKey))
                            .GroupBy(o => (o.MESSAGE_ID!.Value, o.EmployeeKey!)) // ValueTuple key
                            .ToDictionary(
                                g => g.Key,
                                g => g.OrderByDescending(x => TruncateToSeconds(x.MESSAGE_EMPLOYEES_Last_Modified ?? DateTime.MinValue)).First());

                        // The seen sets record which row objects have been paired. The leftover
                        // lists below are built from them, and they stop the second pass from
                        // pairing an online row twice.
                        var matched = new List<(Notice_Employees Access, Notice_Employees Online)>();
                        var seenAccess = new HashSet<Notice_Employees>();
                        var seenOnline = new HashSet<Notice_Employees>();

                        // Pass 1: prefer API_ID match
                        foreach (var a in accessNE)
                        {
                            int apiId = a.API_ID.GetValueOrDefault();
                            // An Access row whose API_ID is zero or null never matches here and is
                            // left for the second pass.
                            if (apiId > 0 && mapOnlineById.TryGetValue(apiId, out var o))
                            {
                                matched.Add((a, o));
                                seenAccess.Add(a);
                                seenOnline.Add(o);
                            }
                        }

                        // Pass 2: for rows not matched by ID, match by (MESSAGE_ID, Employee)
                        foreach (var a in accessNE)
                        {
                            // Rows already paired by id are skipped, so the second pass never
                            // pairs an Access row twice.
                            if (seenAccess.Contains(a)) continue;

                            if (a.MESSAGE_ID.GetValueOrDefault() > 0 && !string.IsNullOrWhiteSpace(a.EmployeeKey))
                            {
                                var key = (a.MESSAGE_ID!.Value, a.EmployeeKey!);
                                if (mapOnlineByMESG_Emp.TryGetValue(key, out var o))
                                {
                                    // An online row that is already taken, by id in pass 1 or by
                                    // an earlier Access row here, is not paired again. The Access
                                    // row then falls into onlyAccess and is handled as a create.
                                    // For example, with two id-less Access rows for notice 5 and
                                    // employee E and one online row for that notice and employee,
                                    // the first Access row pairs and the second becomes a create.
                                    if (!seenOnline.Contains(o))
                                    {
                                        matched.Add((a, o));
                                        seenAccess.Add(a);
                                        seenOnline.Add(o);
                                    }
                                }
                            }
                        }

                        // Leftovers
                        var onlyAccess = accessNE.Where(a => !seenAccess.Contains(a)).ToList();
                        // onlyOnline can still hold rows without MESSAGE_ID. They are skipped when
                        // downloads are queued and are excluded again in the finally.
                        var onlyOnline = onlineNE.Where(o => !seenOnline.Contains(o)).ToList();

                        // Reconcile matched rows and collect creates
                        var toUploadOnline = new List<Notice_Employees>();
                        var toDownloadToAccess = new List<Notice_Employees>();
                        // resetOnline gets an entry only for an online row that is also queued for
                        // download, so its flag is cleared only together with that Access write.
                        var resetOnline = new List<SyncResetApiID>();

                        foreach (var pair in matched)
                        {
                            Notice_Employees a = pair.Access;
                            Notice_Employees o = pair.Online;

                            // A null timestamp becomes DateTime.MinValue and so loses to any real
                            // time on the other side. Both sides are truncated before they are
                            // compared.
                            var aTime = TruncateToSeconds(a.MESSAGE_EMPLOYEES_Last_Modified ?? DateTime.MinValue);
                            var oTime = TruncateToSeconds(o.MESSAGE_EMPLOYEES_Last_Modified ?? DateTime.MinValue);

                            // Truncation makes differences under a second count as equal. For
                            // example, Access 10:00:05.8 and online 10:00:05.1 both become
                            // 10:00:05, so neither branch runs and the pair is left alone.
                            if (aTime > oTime)
                            {
                                // Ensure we have a valid MESSAGE_ID to send (the online API is keyed by MESSAGE_ID)
                                if ((a.MESSAGE_ID ?? 0) > 0 &&
                                    mapAccessId_to_OnlineId.TryGetValue(a.MESSAGE_ID!.Value, out int onlineNoticeId))
                                {
                                    // The upload reuses the online API_ID, so it targets the
                                    // existing online row, and it carries the Access truncated
                                    // time and Melreria_id. If the Access MESSAGE_ID has no header
                                    // mapping, nothing is queued and the newer Access data is not
                                    // sent this run.
                                    toUploadOnline.Add(new Notice_Employees
                                    {
                                        CompanyKey = company.CompanyKey,
                                        DivisionKey = division.DivisionKey,

                                        // Resolved during prefetch
                                        NOTICE_ID = onlineNoticeId,

                                        // Critical: set this for the online lookup/update
                                        MESSAGE_ID = a.MESSAGE_ID,

                                        EmployeeKey = a.EmployeeKey,
                                        DATE_SENT = a.DATE_SENT,
                                        API_ID = o.API_ID,
                                        MESSAGE_EMPLOYEES_Last_Modified = aTime,
                                        Melreria_id = a.Melreria_id
                                    });
                                }
                            }
                            else if (oTime > aTime)
                            {
                                // An online row without a positive MESSAGE_ID cannot be placed in
                                // Access and is skipped. Its sync flag stays set.
                                var accessMsgId = o.MESSAGE_ID ?? 0; // Online NE has the Access MESSAGE_ID
                                if (accessMsgId > 0)
                                {
                                    // The Access row is written with the online API_ID, and both
                                    // timestamp columns are set to the truncated online time.
                                    toDownloadToAccess.Add(new Notice_Employees
                                    {
                                        CompanyKey = company.CompanyKey,
                                        DivisionKey = division.DivisionKey,
                                        MESSAGE_ID = accessMsgId,     // Access MESSAGE_ID
                                        EmployeeKey = o.EmployeeKey,
                                        DATE_SENT = o.DATE_SENT,
                                        API_ID = o.API_ID,
                                        MESSAGE_EMPLOYEES_Last_Modified = oTime,
                                        Online_MESSAGE_EMPLOYEES_Modified = oTime
                                    });

                                    // Online sync columns (sync bit + timestamp)
                                    resetOnline.Add(new SyncResetApiID
                                    {
                                        CompanyKey = company.CompanyKey,
                                        DivisionKey = division.DivisionKey,
                                        API_ID = o.API_ID,
                                        EmployeeKey = o.EmployeeKey
                                    });
                                }
                            }
                        }

                        // 4b) CREATES: resolve MESSAGE_ID and enqueue
                        foreach (var aOnly in onlyAccess)
                        {
                            // An Access-only row is uploaded only when its notice maps to an
                            // online notice; otherwise it is not queued this run. A positive
                            // API_ID is kept, and zero becomes null, so the row is counted among
                            // the new-row keys below.
                            if ((aOnly.MESSAGE_ID ?? 0) > 0 &&
                                mapAccessId_to_OnlineId.TryGetValue(aOnly.MESSAGE_ID!.Value, out int onlineNoticeId))
                            {
                                toUploadOnline.Add(new Notice_Employees
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    NOTICE_ID = onlineNoticeId,
                                    MESSAGE_ID = aOnly.MESSAGE_ID,
                                    EmployeeKey = aOnly.EmployeeKey,
                                    DATE_SENT = aOnly.DATE_SENT,
                                    API_ID = (aOnly.API_ID ?? 0) > 0 ? aOnly.API_ID : null,
                                    MESSAGE_EMPLOYEES_Last_Modified = TruncateToSeconds(aOnly.MESSAGE_EMPLOYEES_Last_Modified ?? DateTime.MinValue),
                                    Melreria_id = aOnly.Melreria_id
                                });
                            }
                        }

                        // Online-only rows are downloaded only when they have an Access
                        // MESSAGE_ID, either from the start or from normalization.
                        foreach (var oOnly in onlyOnline)
                        {
                            int accMsgId = oOnly.MESSAGE_ID ?? 0;
                            // When this check fails, nothing is queued for the row, so its online
                            // flag is not reset here either.
                            if (accMsgId > 0)
                            {
                                toDownloadToAccess.Add(new Notice_Employees
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    MESSAGE_ID = accMsgId,
                                    EmployeeKey = oOnly.EmployeeKey,
                                    DATE_SENT = oOnly.DATE_SENT,
                                    API_ID = oOnly.API_ID,
                                    MESSAGE_EMPLOYEES_Last_Modified = TruncateToSeconds(oOnly.MESSAGE_EMPLOYEES_Last_Modified ?? DateTime.MinValue),
                                    Online_MESSAGE_EMPLOYEES_Modified = TruncateToSeconds(oOnly.MESSAGE_EMPLOYEES_Last_Modified ?? DateTime.MinValue)
                                });

                                // As with matched rows, the online flag is cleared only after the
                                // Access batch write succeeds.
                                resetOnline.Add(new SyncResetApiID
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    API_ID = oOnly.API_ID,
                                    EmployeeKey = oOnly.EmployeeKey
                                });
                            }
                        }

                        // Keys of the rows uploaded as new online rows
                        var uploadCreatesKeys = toUploadOnline
                            .Where(x => x.API_ID.GetValueOrDefault() == 0)
                            .Select(x => new { x.MESSAGE_ID, x.EmployeeKey })
                            .Where(k => k.MESSAGE_ID.GetValueOrDefault() > 0 && !string.IsNullOrWhiteSpace(k.EmployeeKey))
                            .ToHashSet();

                        // This holds the API_ID of every queued download, matched rows included.
                        // After the Access write, it picks out the Access rows whose keys must be
                        // sent back online.
                        var downloadCreatesOnlineIds = toDownloadToAccess
                            .Where(x => x.API_ID.GetValueOrDefault() > 0)
                            .Select(x => x.API_ID!.Value)
                            .ToHashSet();

                        // Push uploads first (Access -> Online) and handle online-created rows
                        if (toUploadOnline.Any())
                        {
                            // The upload runs before any Access write, so the creates it makes
                            // online can be read back and linked in Access within the same run.
                            var _preview = JsonConvert.SerializeObject(new
                            {
                                Notice_Employees = toUploadOnline.Select(ShapeOnlineNoticeEmployeeUpload).ToList()
                            });
                            // uploadCreatesKeys holds anonymous objects with MESSAGE_ID and
                            // EmployeeKey. Anonymous objects with the same property names and
                            // types compare by value, so the Contains checks later, which build a
                            // new { MESSAGE_ID, EmployeeKey } from an Access row, match by value.
                            await _fastapiAppHelper.UpdateNoticeEmployeesAsync(toUploadOnline);
                            LogActivity($"Uploaded {toUploadOnline.Count} NE records to Online.");

                            // === SECOND PASS: create rows in Access for the rows we just created in Online
                            // Only process the rows we actually uploaded (uploadCreatesKeys: API_ID == 0 -> new online)
                            if (uploadCreatesKeys.Any())
                            {
                                // Pull fresh online NE for this division and index by (NOTICE_ID, EmployeeKey)
                                var freshOnlineNE = await _fastapiAppHelper
                                    .GetUnsyncedNoticeEmployeesAsync(company.CompanyKey, division.DivisionKey, "*");

                                // The online rows are fetched again because the API_IDs of the
                                // rows just created exist only on the service. They are indexed by
                                // online notice id and employee, a key the new rows share with
                                // their Access source. A duplicate key throws here, which aborts
                                // the division.
                                var mapOnlineNE_ByNoticeEmp = freshOnlineNE
                                    .Where(o => o.NOTICE_ID.GetValueOrDefault() > 0
                                                && !string.IsNullOrWhiteSpace(o.EmployeeKey)
                                                && o.API_ID.GetValueOrDefault() > 0)
                                    .ToDictionary(
                                        o => (NOTICE_ID: o.NOTICE_ID!.Value, EmployeeKey: o.EmployeeKey!),
                                        o => o.API_ID!.Value);

                                // Build create rows: MESSAGE_ID (local, Access id) must exist in Access.
                                var missingInAccess = accessNE
                                    .Where(a => a.MESSAGE_ID.GetValueOrDefault() > 0
                                                && !string.IsNullOrWhiteSpace(a.EmployeeKey)
                                                && a.API_ID.GetValueOrDefault() == 0
                                                && uploadCreatesKeys.Contains(new { MESSAGE_ID = a.MESSAGE_ID, EmployeeKey = a.EmployeeKey }))
                                    .Select(a =>
                                    {
                                        // We have the mapping from earlier: MESSAGE_ID -> API_ID
                                        if (mapAccessId_to_OnlineId.TryGetValue(a.MESSAGE_ID!.Value, out var onlineNoticeId))
                                        {
                                            // The chain runs: Access MESSAGE_ID 5 -> online notice
                                            // 12 through the header map -> key (12, "E") -> the
                                            // new online API_ID, for example 40, which the Access
                                            // row then receives.
                                            var key = (NOTICE_ID: onlineNoticeId, EmployeeKey: a.EmployeeKey!);
                                            if (mapOnlineNE_ByNoticeEmp.TryGetValue(key, out var apiId))
                                            {
                                                return new Notice_Employees
                                                {
                                                    CompanyKey = company.CompanyKey,
                                                    DivisionKey = division.DivisionKey,
                                                    MESSAGE_ID = a.MESSAGE_ID,        // Access notice id
                                                    EmployeeKey = a.EmployeeKey,
                                                    DATE_SENT = a.DATE_SENT,
                                                    Melreria_id = a.Melreria_id,
                                                    API_ID = apiId,                   // Online id we just created
                                                    MESSAGE_EMPLOYEES_Last_Modified = a.MESSAGE_EMPLOYEES_Last_Modified,
                                                    Online_MESSAGE_EMPLOYEES_Modified = a.Online_MESSAGE_EMPLOYEES_Modified
                                                };
                                            }
                                        }
                                        // A row whose notice mapping or new online row is not
                                        // found is dropped here, so no Access write is made for
                                        // it.
                                        return null;
                                    })
                                    .Where(x => x != null)!
                                    .Cast<Notice_Employees>()
                                    .ToList();

                                // The batch gets the Access ids plus the new API_ID. Its
                                // timestamps are passed as read from Access, without truncation.
                                // The Access flag reset after this block runs whenever anything
                                // was uploaded, even when no create was resolved.
                                if (missingInAccess.Count > 0)
                                {
                                    await _melreriaApiHelper.AddNoticeEmployeesBatchAsync(
                                        missingInAccess,
                                        company.DatabasePath,
                                        syncDateTime);
                                }
                            }

                            // Reset Access Sync + EmployeeUploaded so they don’t get re-uploaded next run
                            await _melreriaApiHelper.ResetNoticeEmployeesAsync(company.CompanyKey, division.DivisionKey);
                        }

                        // Pull creates into Access (Online -> Access)
                        if (toDownloadToAccess.Any())
                        {
                            // Downloads are written after the uploads and their Access write-back.
                            // This way, the Access read taken below for sending keys online
                            // includes both.
                            await _melreriaApiHelper.AddNoticeEmployeesBatchAsync(
                                toDownloadToAccess, company.DatabasePath, syncDateTime);

                            // The count covers downloaded updates and creates together.
                            LogActivity($"Downloaded {toDownloadToAccess.Count} notice employee records into Access.");

                            // Reset so they don’t echo back up
                            if (resetOnline.Any())
                            {
                                // Online flags are cleared only after the Access write succeeds.
                                // If the write throws, this step is skipped and the rows stay
                                // pending.
                                await _fastapiAppHelper.ResetNoticeEmployeesSyncAsync(resetOnline);
                            }

                            if (downloadCreatesOnlineIds.Any())
                            {
                                // Access is read again so the keys assigned on insert, Melreria_id
                                // and MESSAGE_ID, can be sent to the online rows created from it.
                                var allAccessNE = await _melreriaApiHelper.GetNoticeEmployeesAsync(
                                    company.CompanyKey, division.DivisionKey, "*");

                                // Only rows whose API_ID came from this download and that now have
                                // both Access keys are sent back online. The upload writes every
                                // field it sends, so the online NOTICE_ID and DATE_SENT go too.
                                var timestampsToWriteOnline = allAccessNE
                                    .Where(a => a.API_ID.GetValueOrDefault() > 0 && downloadCreatesOnlineIds.Contains(a.API_ID.Value))
                                    .Where(a => a.MESSAGE_ID.GetValueOrDefault() > 0 && a.Melreria_id.GetValueOrDefault() > 0)
                                    .Select(a => new Notice_Employees
                                    {
                                        CompanyKey = a.CompanyKey,
                                        DivisionKey = a.DivisionKey,
                                        API_ID = a.API_ID,
                                        NOTICE_ID = mapOnlineById.GetValueOrDefault(a.API_ID!.Value)?.NOTICE_ID,
                                        MESSAGE_ID = a.MESSAGE_ID,                     // Access notice ID
                                        DATE_SENT = a.DATE_SENT,
                                        Melreria_id = a.Melreria_id,               // Access NE PK
                                        MESSAGE_EMPLOYEES_Last_Modified = TruncateToSeconds(a.MESSAGE_EMPLOYEES_Last_Modified ?? DateTime.MinValue),
                                        EmployeeKey = a.EmployeeKey
                                    })
                                    .ToList();

                                // Rows that still lack MESSAGE_ID or Melreria_id after the write
                                // are not sent. NOTICE_ID comes from the online row as first
                                // fetched, and it is null if that API_ID was not in the first
                                // fetch.
                                if (timestampsToWriteOnline.Count > 0)
                                {
                                    // These go through the same update call as the uploads, keyed
                                    // by their existing API_ID.
                                    await _fastapiAppHelper.UpdateNoticeEmployeesAsync(timestampsToWriteOnline);
                                }
                            }
                        }

                        // Report exact batch upload targets and the post-write readback for this division

                        if ((toUploadOnline.Any() && uploadCreatesKeys.Any()))
                        {
                            // The read-back only builds a list of the created keys now found in
                            // Access with an API_ID. Any exception it throws is swallowed, so it
                            // cannot fail the division or block its flag resets.
                            try
                            {
                                var accessNowForKeys = await _melreriaApiHelper.GetNoticeEmployeesAsync(
                                        company.CompanyKey, division.DivisionKey, "*");

                                var check = accessNowForKeys
                                    .Where(v =>
                                        v.MESSAGE_ID.GetValueOrDefault() > 0 &&
                                        !string.IsNullOrWhiteSpace(v.EmployeeKey) &&
                                        v.API_ID.GetValueOrDefault() > 0 &&
                                        uploadCreatesKeys.Contains(new { v.MESSAGE_ID, v.EmployeeKey }))
                                    .Select(v => $"(MSG:{v.MESSAGE_ID}, Emp:{v.EmployeeKey}, API_ID:{v.API_ID.GetValueOrDefault()})")
                                    .ToList();
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // SUMMARY
                        if (!toUploadOnline.Any() && !toDownloadToAccess.Any())
                        {
                            // Logged only when both queues are empty. A division whose rows were
                            // all unplaced or unmapped logs this too.
                            LogActivity($"No notice employees changes for {company.CompanyName}/{division.DivisionName}");
                        }
                        // Set as the last step of the try, so a non-null set, even an empty one,
                        // marks a division that finished without an exception. It holds the
                        // API_IDs of online rows still missing a MESSAGE_ID after normalization,
                        // and a null API_ID goes into the set as null.
                        unplacedOnlineIds = onlineNE.Where(o => o.MESSAGE_ID.GetValueOrDefault() == 0).Select(o => o.API_ID).ToHashSet();
                    }
                    catch (Exception ex)
                    {
                        // Both the activity log and the company's error file get the message.
                        // unplacedOnlineIds stays null, so the finally skips both resets.
                        LogActivity($"ERROR in notice employees sync for {company.CompanyName}/{division.DivisionName}: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, "Notice_Employees sync error: " + ex.Message);
                    }
                    finally
                    {
                        // Clear Access Sync flags for this division once it synced
                        try
                        {
                            // This runs after every successful division, even when nothing was
                            // uploaded, so all Access flags for the division are cleared. An
                            // exception from the reset is ignored.
                            if (unplacedOnlineIds != null)
                                await _melreriaApiHelper.ResetNoticeEmployeesAsync(company.CompanyKey, division.DivisionKey);
                        }
                        catch { /* swallow */ }

                        // Clear any Online sync flags still pending for this division once it synced
                        try
                        {
                            // The "~" filter is passed through as given. Whatever it returns is
                            // cleared, except the rows that could not be placed in Access.
                            var stillPending = unplacedOnlineIds == null ? null : (await _fastapiAppHelper
                                .GetUnsyncedNoticeEmployeesAsync(company.CompanyKey, division.DivisionKey, "~"))
                                .Where(o => !unplacedOnlineIds.Contains(o.API_ID)).ToList();

                            // For example, if the "~" fetch returns rows with API_ID 7 and 9 and
                            // row 9 was unplaced, only 7 is reset. Because the set is
                            // HashSet<int?>, an unplaced row with a null API_ID also excludes
                            // every pending row whose API_ID is null.
                            if (stillPending != null && stillPending.Any())
                            {
                                // The reset entries take company and division from each online
                                // row, not from the loop variables.
                                await _fastapiAppHelper.ResetNoticeEmployeesSyncAsync(
                                    stillPending.Select(o => new SyncResetApiID
                                    {
                                        CompanyKey = o.CompanyKey,
                                        DivisionKey = o.DivisionKey,
                                        API_ID = o.API_ID,
                                        EmployeeKey = o.EmployeeKey
                                    }).ToList());
                            }
                        }
                        catch { /* swallow */ }
                    }
                }
            }

            // Logged once after all companies, whether or not any division failed.
            LogActivity("NOTICE_EMPLOYEES - Sync completed.");
        }
    }
}
