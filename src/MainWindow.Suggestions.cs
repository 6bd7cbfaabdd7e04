/*
 * Reconciles employee suggestions between the Access side, read and written through
 * _melreriaApiHelper, and the online side, read and written through _fastapiAppHelper, one company
 * division at a time. For each division both sides are read, rows are paired by (Suggestions_ID,
 * EmployeeKey) and by online id against the Access API_ID, and unpaired or changed rows are sorted
 * into a download queue and an upload queue, each deduplicated by payload. Downloads are written
 * to Access first, and the Access ids they received are then written back online. Uploads go next,
 * and the online ids are then written back to Access. The Access resets and the online sync reset
 * run only after both directions finish, and an exception abandons the rest of that division,
 * resets included, while later divisions still run.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Win32;
using Newtonsoft.Json;
using NorreRio.Helpers;
using NorreRio.Models;
using System.Windows.Media.Animation;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;


namespace NorreRio
{
    /// <summary>
    /// Two-way suggestion sync for the main window.
    /// </summary>
    public partial class MainWindow : Window
    {
        private async Task SynchronizeSuggestionsAsync(List<Company> companies, string syncDateTime, bool isManualSync, HashSet<string> onlineFullSyncKeys, HashSet<string> resetKeys)
        {
            LogActivity("SUGGESTIONS - Synchronizing employee (two-way)…");
            isManualSync = true;
            // Suggestions are always synced in full
            
            foreach (var company in companies)
            {
                // A company takes the manual path when the whole run is manual or when its
                // CompanyKey is in onlineFullSyncKeys. The flag is fixed per company and gates the
                // extra upload pass for unpaired Access rows below.
                bool isManualForThisCompany = isManualSync || onlineFullSyncKeys.Contains(company.CompanyKey);

                // Each division is reconciled inside its own try block, so a failure in one
                // division is logged and the loop moves on to the next division of the same
                // company.
                foreach (var division in company.Divisions)
                {
                    var onlineIdsToReset = new HashSet<int>();
                    try
                    {
                        string mode = isManualForThisCompany ? "*" : "*";

                        var isDelta = mode == "~";

                        // Both sides are read with the same company, division and mode. Everything
                        // below works on these two snapshots, and the online side is read again
                        // only after writes, to pick up ids the server assigned.
                        var accessSuggestions = await _melreriaApiHelper.GetSuggestion(company.CompanyKey, division.DivisionKey, mode);
                        var onlineSuggestions = await _fastapiAppHelper.GetUnsyncedSuggestionsAsync(company.CompanyKey, division.DivisionKey, mode);
                        foreach (var s in onlineSuggestions)
                            if (s.id.GetValueOrDefault() > 0)
                                onlineIdsToReset.Add(s.id.Value);

                        // Lookup maps, built once
                        var accessByApiId = accessSuggestions
                            .Where(s => s.API_ID.GetValueOrDefault() > 0)
                            .ToDictionary(s => s.API_ID!.Value, s => s);

                        // As with the map above, ToDictionary throws on a duplicate key. Two
                        // Access rows with the same API_ID, or with the same Suggestions_ID and
                        // EmployeeKey, raise an exception that the catch logs, and the whole
                        // division is skipped, resets included. Rows with no positive id or a
                        // blank employee simply stay out of these maps.
                        var accessBySugEmp = accessSuggestions
                            .Where(s => s.Suggestions_ID.GetValueOrDefault() > 0 &&
                                        !string.IsNullOrWhiteSpace(s.EmployeeKey))
                            .ToDictionary(s => (s.Suggestions_ID!.Value, s.EmployeeKey!), s => s);

                        // Online rows are keyed by their own id here. The same duplicate-key rule
                        // applies to both online maps, so a repeated id or a repeated
                        // (Suggestions_ID, EmployeeKey) pair ends the division in the catch.
                        var onlineById = onlineSuggestions
                            .Where(s => s.id.GetValueOrDefault() > 0)
                            .ToDictionary(s => s.id!.Value, s => s);

                        var onlineBySugEmp = onlineSuggestions
                            .Where(s => s.Suggestions_ID.GetValueOrDefault() > 0 &&
                                        !string.IsNullOrWhiteSpace(s.EmployeeKey))
                            .ToDictionary(s => (s.Suggestions_ID!.Value, s.EmployeeKey!), s => s);

                        // Access and online rows proven to be linked one to one
                        var pairedBySuggestionAndEmployee = new List<(Suggestion A, Suggestion O)>();
                        foreach (var kv in accessBySugEmp)
                        {
                            // Tuple keys compare EmployeeKey with default, case-sensitive string
                            // equality. An Access row for "E7" and an online row for "e7"
                            // therefore do not pair here and may each end up unpaired.
                            if (onlineBySugEmp.TryGetValue(kv.Key, out var o)) pairedBySuggestionAndEmployee.Add((kv.Value, o));
                        }

                        var pairedByApiId = new List<(Suggestion A, Suggestion O)>();
                        // The second pairing matches the online id against the API_ID an Access
                        // row keeps of its online record, so a row can appear in both pairing
                        // lists.
                        foreach (var kv in onlineById)
                        {
                            // Pairs come from walking the online ids and looking each one up among
                            // the Access API_IDs. An Access row whose API_ID names an online row
                            // absent from this read stays unpaired.
                            if (accessByApiId.TryGetValue(kv.Key, out var a)) pairedByApiId.Add((a, kv.Value));
                        }

                        // A row counts as paired when it appears in either list. These two sets
                        // are the only test used to split off the access-only and online-only rows
                        // below.
                        var pairedAccess = new HashSet<Suggestion>(pairedBySuggestionAndEmployee.Select(t => t.A).Concat(pairedByApiId.Select(t => t.A)));
                        var pairedOnline = new HashSet<Suggestion>(pairedBySuggestionAndEmployee.Select(t => t.O).Concat(pairedByApiId.Select(t => t.O)));

                        // Rows without a partner on the other side
                        var accessOnly = accessSuggestions
                            .Where(s => !pairedAccess.Contains(s)).ToList();

                        // These are the online rows that matched no Access row by either key. They
                        // feed three download passes: rows with no Suggestions_ID, rows with one
                        // plus an employee, and a final sweep for whatever is left.
                        var onlineOnly = onlineSuggestions
                            .Where(s => !pairedOnline.Contains(s)).ToList();

                        // New rows only (no API_ID on Access / no Suggestions_ID online)
                        var newAccessItems = accessOnly
                            .Where(s => !(s.API_ID.GetValueOrDefault() > 0)).ToList();

                        // Example: an online row with id 57 and no Suggestions_ID lands here and
                        // is downloaded without a Suggestions_ID. The back-map step after the
                        // download then reports online the Access id that row received.
                        var newOnlineItems = onlineOnly
                            .Where(s => !(s.Suggestions_ID.GetValueOrDefault() > 0)).ToList();

                        // Uploads and downloads are only collected here, and nothing is written
                        // until both queues are complete and deduplicated. The order in which
                        // passes add items decides which duplicate survives.
                        var itemsToUpload = new List<Suggestion>();
                        var itemsToDownload = new List<Suggestion>();

                        // Manual/full sync: unpaired access rows not present online go up as new
                        if (isManualForThisCompany)
                        {
                            // Only unpaired Access rows with a non-blank EmployeeKey are taken,
                            // and id is set to null. A row that also has no API_ID is queued again
                            // by the next pass with the same payload, and the upload dedupe keeps
                            // this first copy.
                            foreach (var a in accessOnly
                                .Where(s => !string.IsNullOrWhiteSpace(s.EmployeeKey)).ToList()
                                .Where(s => !(s.API_ID.GetValueOrDefault() > 0 && onlineById.ContainsKey(s.API_ID!.Value)))
                                .ToList())
                            {
                                itemsToUpload.Add(new Suggestion
                                {
                                    id = null,
                                    Suggestions_ID = a.Suggestions_ID,
                                    CompanyKey = a.CompanyKey,
                                    DivisionKey = a.DivisionKey,
                                    EmployeeKey = a.EmployeeKey,
                                    NUM = a.NUM,
                                    SUGGESTION_DATE = a.SUGGESTION_DATE,
                                    DESC = a.DESC,
                                    SUGGESTION = a.SUGGESTION,
                                    FOLLOWUP_DETAILS = a.FOLLOWUP_DETAILS,
                                    ACTION_REQUIRED = a.ACTION_REQUIRED,
                                    ACTION_REMINDER_DATE = a.ACTION_REMINDER_DATE,
                                    last_modified = TruncateToSeconds(a.SUGGESTIONS_Last_Modified)
                                });
                            }
                        }

                        // Access rows never uploaded -> UPLOAD
                        foreach (var acc in newAccessItems)
                        {
                            // Unlike the manual pass, this pass also includes rows with a blank
                            // EmployeeKey. API_ID is not positive for these rows, so the id sent
                            // is null, zero or negative.
                            itemsToUpload.Add(new Suggestion
                            {
                                id = acc.API_ID, // null so the API treats as new
                                Suggestions_ID = acc.Suggestions_ID,
                                CompanyKey = acc.CompanyKey,
                                DivisionKey = acc.DivisionKey,
                                EmployeeKey = acc.EmployeeKey,
                                NUM = acc.NUM,
                                SUGGESTION_DATE = acc.SUGGESTION_DATE,
                                DESC = acc.DESC,
                                SUGGESTION = acc.SUGGESTION,
                                FOLLOWUP_DETAILS = acc.FOLLOWUP_DETAILS,
                                ACTION_REQUIRED = acc.ACTION_REQUIRED,
                                ACTION_REMINDER_DATE = acc.ACTION_REMINDER_DATE,
                                last_modified = TruncateToSeconds(acc.SUGGESTIONS_Last_Modified)
                            });
                        }

                        // Online rows without an Access Suggestions_ID -> DOWNLOAD as new
                        foreach (var o in newOnlineItems)
                        {
                            // The same truncated online timestamp is written to both Access
                            // timestamp fields, so the two match for this row after the download.
                            var dt = TruncateToSeconds(o.last_modified);
                            // Suggestions_ID is left unset and API_ID carries the online id. The
                            // later GetSuggestionIdMapByApiIds lookup keys on that online id to
                            // learn the Access id.
                            itemsToDownload.Add(new Suggestion
                            {
                                CompanyKey = o.CompanyKey,
                                DivisionKey = o.DivisionKey,
                                EmployeeKey = o.EmployeeKey,
                                NUM = o.NUM,
                                SUGGESTION_DATE = o.SUGGESTION_DATE,
                                DESC = o.DESC,
                                SUGGESTION = o.SUGGESTION,
                                FOLLOWUP_DETAILS = o.FOLLOWUP_DETAILS,
                                ACTION_REQUIRED = o.ACTION_REQUIRED,
                                ACTION_REMINDER_DATE = o.ACTION_REMINDER_DATE,
                                SUGGESTIONS_Last_Modified = dt,
                                Online_SUGGESTIONS_Modified = dt,
                                API_ID = o.id
                            });
                        }

                        // Unpaired online rows tied to an Access suggestion and employee -> DOWNLOAD
                        foreach (var o in onlineOnly)
                        {
                            // An online row that names a Suggestions_ID and an employee but found
                            // no Access partner is downloaded under that Suggestions_ID. Rows with
                            // the id but a blank employee fall through to the sweep below.
                            if (o.Suggestions_ID.GetValueOrDefault() > 0 && !string.IsNullOrWhiteSpace(o.EmployeeKey))
                            {
                                var dt = TruncateToSeconds(o.last_modified);
                                itemsToDownload.Add(new Suggestion
                                {
                                    Suggestions_ID = o.Suggestions_ID,
                                    CompanyKey = o.CompanyKey,
                                    DivisionKey = o.DivisionKey,
                                    EmployeeKey = o.EmployeeKey,
                                    NUM = o.NUM,
                                    SUGGESTION_DATE = o.SUGGESTION_DATE,
                                    DESC = o.DESC,
                                    SUGGESTION = o.SUGGESTION,
                                    FOLLOWUP_DETAILS = o.FOLLOWUP_DETAILS,
                                    ACTION_REQUIRED = o.ACTION_REQUIRED,
                                    ACTION_REMINDER_DATE = o.ACTION_REMINDER_DATE,
                                    SUGGESTIONS_Last_Modified = dt,
                                    Online_SUGGESTIONS_Modified = dt,
                                    API_ID = o.id
                                });
                            }
                        }

                        // Full sync: any remaining unpaired online row not yet queued -> DOWNLOAD
                        if (!isDelta && onlineOnly.Any())
                        {
                            // Each remaining online row is queued only when no queued download
                            // already has an API_ID equal to its id. Nullable equality treats null
                            // as equal to null, so an online row without an id is skipped once any
                            // queued item has no API_ID.
                            foreach (var o in onlineOnly)
                            {
                                // Rows queued by the two passes above carry API_ID = o.id and are
                                // found here. This sweep therefore mainly adds online rows that
                                // have a Suggestions_ID but a blank employee.
                                if (!itemsToDownload.Any(d => d.API_ID == o.id))
                                {
                                    var dt = TruncateToSeconds(o.last_modified);
                                    itemsToDownload.Add(new Suggestion
                                    {
                                        Suggestions_ID = o.Suggestions_ID,
                                        CompanyKey = o.CompanyKey,
                                        DivisionKey = o.DivisionKey,
                                        EmployeeKey = o.EmployeeKey,
                                        NUM = o.NUM,
                                        SUGGESTION_DATE = o.SUGGESTION_DATE,
                                        DESC = o.DESC,
                                        SUGGESTION = o.SUGGESTION,
                                        FOLLOWUP_DETAILS = o.FOLLOWUP_DETAILS,
                                        ACTION_REQUIRED = o.ACTION_REQUIRED,
                                        ACTION_REMINDER_DATE = o.ACTION_REMINDER_DATE,
                                        SUGGESTIONS_Last_Modified = dt,
                                        Online_SUGGESTIONS_Modified = dt,
                                        API_ID = o.id
                                    });
                                }
                            }
                        }

                        // Both exist: paired by Suggestions_ID + EmployeeKey
                        foreach (var pair in pairedBySuggestionAndEmployee)
                        {
                            // ShouldUploadSuggestion is tried first, and the else keeps the two
                            // directions exclusive. When both checks would accept a pair, the
                            // Access version is uploaded and nothing is downloaded for it.
                            var A = pair.A; var O = pair.O;
                            if (ShouldUploadSuggestion(A, O, isDelta))
                            {
                                // id comes from the matched online row, so the upload updates
                                // that record even while the Access row has no API_ID yet.
                                itemsToUpload.Add(new Suggestion
                                {
                                    id = O.id,
                                    Suggestions_ID = A.Suggestions_ID,
                                    CompanyKey = A.CompanyKey,
                                    DivisionKey = A.DivisionKey,
                                    EmployeeKey = A.EmployeeKey,
                                    NUM = A.NUM,
                                    SUGGESTION_DATE = A.SUGGESTION_DATE,
                                    DESC = A.DESC,
                                    SUGGESTION = A.SUGGESTION,
                                    FOLLOWUP_DETAILS = A.FOLLOWUP_DETAILS,
                                    ACTION_REQUIRED = A.ACTION_REQUIRED,
                                    ACTION_REMINDER_DATE = A.ACTION_REMINDER_DATE,
                                    last_modified = TruncateToSeconds(A.SUGGESTIONS_Last_Modified)
                                });
                            }
                            else if (ShouldDownloadSuggestion(A, O, isDelta))
                            {
                                var dt = TruncateToSeconds(O.last_modified);
                                // Suggestions_ID is kept from the Access row, while the payload
                                // and API_ID come from the online row. The downloaded row
                                // therefore keeps the Access id it was paired under.
                                itemsToDownload.Add(new Suggestion
                                {
                                    Suggestions_ID = A.Suggestions_ID,
                                    CompanyKey = O.CompanyKey,
                                    DivisionKey = O.DivisionKey,
                                    EmployeeKey = O.EmployeeKey,
                                    NUM = O.NUM,
                                    SUGGESTION_DATE = O.SUGGESTION_DATE,
                                    DESC = O.DESC,
                                    SUGGESTION = O.SUGGESTION,
                                    FOLLOWUP_DETAILS = O.FOLLOWUP_DETAILS,
                                    ACTION_REQUIRED = O.ACTION_REQUIRED,
                                    ACTION_REMINDER_DATE = O.ACTION_REMINDER_DATE,
                                    SUGGESTIONS_Last_Modified = dt,
                                    Online_SUGGESTIONS_Modified = dt,
                                    API_ID = O.id
                                });
                            }
                        }

                        // Same treatment for the second pairing
                        foreach (var pair in pairedByApiId)
                        {
                            // An Access row can appear in both pairing lists. When it pairs with
                            // the same online row both times, the resulting second upload or
                            // download has the same payload key and is dropped by the dedupe
                            // below.
                            var A = pair.A; var O = pair.O;
                            if (ShouldUploadSuggestion(A, O, isDelta))
                            {
                                // As in the first pairing, id comes from the matched online row,
                                // so the upload updates that online record.
                                itemsToUpload.Add(new Suggestion
                                {
                                    id = O.id,
                                    Suggestions_ID = A.Suggestions_ID,
                                    CompanyKey = A.CompanyKey,
                                    DivisionKey = A.DivisionKey,
                                    EmployeeKey = A.EmployeeKey,
                                    NUM = A.NUM,
                                    SUGGESTION_DATE = A.SUGGESTION_DATE,
                                    DESC = A.DESC,
                                    SUGGESTION = A.SUGGESTION,
                                    FOLLOWUP_DETAILS = A.FOLLOWUP_DETAILS,
                                    ACTION_REQUIRED = A.ACTION_REQUIRED,
                                    ACTION_REMINDER_DATE = A.ACTION_REMINDER_DATE,
                                    last_modified = TruncateToSeconds(A.SUGGESTIONS_Last_Modified)
                                });
                            }
                            else if (ShouldDownloadSuggestion(A, O, isDelta))
                            {
                                var dt = TruncateToSeconds(O.last_modified);
                                // As in the first pairing, the Access Suggestions_ID is kept and
                                // API_ID is the matched online id, which also becomes part of the
                                // download dedupe key.
                                itemsToDownload.Add(new Suggestion
                                {
                                    Suggestions_ID = A.Suggestions_ID,
                                    CompanyKey = O.CompanyKey,
                                    DivisionKey = O.DivisionKey,
                                    EmployeeKey = O.EmployeeKey,
                                    NUM = O.NUM,
                                    SUGGESTION_DATE = O.SUGGESTION_DATE,
                                    DESC = O.DESC,
                                    SUGGESTION = O.SUGGESTION,
                                    FOLLOWUP_DETAILS = O.FOLLOWUP_DETAILS,
                                    ACTION_REQUIRED = O.ACTION_REQUIRED,
                                    ACTION_REMINDER_DATE = O.ACTION_REMINDER_DATE,
                                    SUGGESTIONS_Last_Modified = dt,
                                    Online_SUGGESTIONS_Modified = dt,
                                    API_ID = O.id
                                });
                            }
                        }

                        // Only Access present (with suggestion + employee)
                        foreach (var acc in accessOnly
                            .Where(s => s.Suggestions_ID.GetValueOrDefault() > 0 &&
                                        !string.IsNullOrWhiteSpace(s.EmployeeKey)))
                        {
                            // ShouldUploadSuggestion gets null for the online side here. The Any
                            // check compares EmployeeKey case-insensitively and Suggestions_ID
                            // exactly, so a row already queued by the manual or never-uploaded
                            // passes is not queued a second time.
                            if (ShouldUploadSuggestion(acc, null, isDelta) &&
                                !itemsToUpload.Any(u => string.Equals(u.EmployeeKey, acc.EmployeeKey, StringComparison.OrdinalIgnoreCase) &&
                                                        u.Suggestions_ID == acc.Suggestions_ID))
                            {
                                // id keeps the Access API_ID. A row that was once uploaded but is
                                // missing from this online read therefore goes up with its old
                                // online id.
                                itemsToUpload.Add(new Suggestion
                                {
                                    id = acc.API_ID,
                                    Suggestions_ID = acc.Suggestions_ID,
                                    CompanyKey = acc.CompanyKey,
                                    DivisionKey = acc.DivisionKey,
                                    EmployeeKey = acc.EmployeeKey,
                                    NUM = acc.NUM,
                                    SUGGESTION_DATE = acc.SUGGESTION_DATE,
                                    DESC = acc.DESC,
                                    SUGGESTION = acc.SUGGESTION,
                                    FOLLOWUP_DETAILS = acc.FOLLOWUP_DETAILS,
                                    ACTION_REQUIRED = acc.ACTION_REQUIRED,
                                    ACTION_REMINDER_DATE = acc.ACTION_REMINDER_DATE,
                                    last_modified = TruncateToSeconds(acc.SUGGESTIONS_Last_Modified)
                                });
                            }
                        }

                        // De-dupe downloads by payload
                        var seenDownloadKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        // The key is the online id|Suggestions_ID|EmployeeKey|trimmed
                        // SUGGESTION|trimmed FOLLOWUP_DETAILS, compared case-insensitively. The
                        // first entry wins. For example, "57|12|E7|Fix door|" and
                        // "57|12|e7|fix door |" collapse to one; two online rows with the same
                        // text keep their own ids and are both downloaded.
                        itemsToDownload = itemsToDownload.Where(x => seenDownloadKeys.Add(
                            $"{x.API_ID}|{x.Suggestions_ID}|{x.EmployeeKey}|{(x.SUGGESTION ?? "").Trim()}|{(x.FOLLOWUP_DETAILS ?? "").Trim()}"
                        )).ToList();

                        // De-dupe uploads by payload
                        var seenUploadKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        // The same key without the online id, and the same first-wins rule, for
                        // uploads. Order matters: items queued earlier, such as manual-sync new
                        // items, win over later updates with the same payload.
                        itemsToUpload = itemsToUpload.Where(x => seenUploadKeys.Add(
                            $"{x.Suggestions_ID}|{x.EmployeeKey}|{(x.SUGGESTION ?? "").Trim()}|{(x.FOLLOWUP_DETAILS ?? "").Trim()}"
                        )).ToList();

                        // Counts are taken after dedupe and reflect the items handed to the write
                        // calls. A direction with nothing queued leaves its count at zero, which
                        // drives the no-changes log below.
                        int downloadedCount = 0;
                        int uploadedCount = 0;
                        if (itemsToDownload.Any())
                        {
                            // Downloads are written to Access before any upload is sent. The
                            // back-map step that follows relies on this order, since it asks the
                            // Access side which Suggestions_ID each downloaded API_ID received.
                            await _melreriaApiHelper.UpdateSuggestionsBatchAsync(
                                itemsToDownload, company.DatabasePath, syncDateTime);

                            downloadedCount = itemsToDownload.Count;
                            LogActivity($"Downloaded {downloadedCount} suggestions to Access for {company.CompanyName}/{division.DivisionName}");

                            // Back-map downloads to Online by API_ID
                            var newDownloadApiIds = itemsToDownload
                                .Where(s => s.API_ID.HasValue)
                                .Select(s => s.API_ID!.Value)
                                .Distinct()
                                .ToHashSet();


                            // When no download carries an online id, the whole back-map step is
                            // skipped.
                            if (newDownloadApiIds.Count > 0)
                            {
                                // Ask backend for the *true* (API_ID → Suggestion_ID) assignments on Access
                                var backMap = await _melreriaApiHelper.GetSuggestionIdMapByApiIds(
                                    company.CompanyKey, division.DivisionKey, newDownloadApiIds);

                                // Entries with a non-positive API_ID or Suggestion_ID are ignored
                                // both in this test and in the loop below. If none qualify, no
                                // second online read is made.
                                if (backMap.Any(m => m.API_ID > 0 && m.Suggestion_ID > 0))
                                {
                                    // Grab the latest online rows but we'll only update by key
                                    var latestQueue = await _fastapiAppHelper.GetUnsyncedSuggestionsAsync(
                                        company.CompanyKey, division.DivisionKey, "*");

                                    // The online side is read again so that each update starts
                                    // from the current online payload, not the one read at the
                                    // start of the division. A repeated id in this read throws and
                                    // sends the division to the catch.
                                    var latestById = latestQueue
                                        .Where(s => s.id.GetValueOrDefault() > 0)
                                        .ToDictionary(s => s.id!.Value, s => s);

                                    var mapUpdates = new List<Suggestion>();
                                    // Example: a map entry with API_ID 57, Suggestion_ID 12 and
                                    // EmployeeKey E7, with online row 57 present, yields an update
                                    // that sets row 57 to Suggestions_ID 12 and employee E7 and
                                    // copies everything else from row 57. Entries whose id is not
                                    // in the fresh read are dropped.
                                    foreach (var m in backMap.Where(m => m.API_ID > 0 && m.Suggestion_ID > 0))
                                    {
                                        // latestOnline supplies the current online payload, so only the
                                        // Access id and employee are changed.
                                        if (latestById.TryGetValue(m.API_ID, out var latestOnline))
                                        {
                                            // The payload and last_modified are copied from latestOnline, so
                                            // the update does not look like a content edit.
                                            mapUpdates.Add(new Suggestion
                                            {
                                                id = m.API_ID,
                                                Suggestions_ID = m.Suggestion_ID,
                                                EmployeeKey = m.EmployeeKey,
                                                // keep original payload so no edit event
                                                SUGGESTION_DATE = latestOnline.SUGGESTION_DATE,
                                                DESC = latestOnline.DESC,
                                                SUGGESTION = latestOnline.SUGGESTION,
                                                FOLLOWUP_DETAILS = latestOnline.FOLLOWUP_DETAILS,
                                                ACTION_REQUIRED = latestOnline.ACTION_REQUIRED,
                                                ACTION_REMINDER_DATE = latestOnline.ACTION_REMINDER_DATE,
                                                last_modified = latestOnline.last_modified
                                            });

                                            onlineIdsToReset.Add(m.API_ID);
                                        }
                                    }

                                    if (mapUpdates.Count > 0)
                                    {
                                        // The id assignments are sent first and the sync reset
                                        // second. The reset uses the last_modified copied from the
                                        // fresh online row, so it refers to the same timestamp the
                                        // update carried.
                                        await _fastapiAppHelper.UpdateSuggestionsAsync(mapUpdates); // upserts Access_SUGGESTION_ID
                                        var resetList = mapUpdates
                                            .Select(s => new ResetOnlineSuggestions { API_ID = s.id!.Value, last_modified = s.last_modified })
                                            .ToList();
                                        await _fastapiAppHelper.ResetSuggestionsSyncAsync(resetList);
                                    }
                                }
                            }
                        }

                        // Nothing below runs when the deduplicated upload queue is empty. The key
                        // set built first holds the (Suggestions_ID, EmployeeKey) of queued items
                        // with no positive id, and these are the items whose server id must be
                        // fetched after the upload.
                        if (itemsToUpload.Any())
                        {
                            // pre-compute brand-new access SUG+EMP (no API_ID) we’re about to upload
                            var newAccessSugEmpKeysFinal = new HashSet<(int Sug, string Emp)>(
                                itemsToUpload.Where(x => !(x.id.GetValueOrDefault() > 0)
                                                      && x.Suggestions_ID.GetValueOrDefault() > 0
                                                      && !string.IsNullOrWhiteSpace(x.EmployeeKey))
                                             .Select(x => (x.Suggestions_ID!.Value, x.EmployeeKey!))
                            );
                            // The whole queue, new and updated items alike, goes up in one call.
                            // An exception here skips the back-links, the upload count and the
                            // resets for this division.
                            await _fastapiAppHelper.UpdateSuggestionsAsync(itemsToUpload);

                            uploadedCount = itemsToUpload.Count;
                            LogActivity($"Uploaded {uploadedCount} suggestions to Online for {company.CompanyName}/{division.DivisionName}");

                            foreach (var x in itemsToUpload)
                                if (x.id.GetValueOrDefault() > 0)
                                    onlineIdsToReset.Add(x.id.Value);

                            // Back-map new Access uploads so Access stores the generated API_ID
                            if (newAccessSugEmpKeysFinal.Count > 0)
                            {
                                // The online side is read again after the upload. New items are
                                // matched by (Suggestions_ID, EmployeeKey) because they had no id
                                // to match by.
                                var latestQueue = await _fastapiAppHelper.GetUnsyncedSuggestionsAsync(
                                    company.CompanyKey, division.DivisionKey, "*");

                                // A duplicate (Suggestions_ID, EmployeeKey) pair in this fresh
                                // read throws and sends the division to the catch.
                                var nowBySugEmp = latestQueue
                                    .Where(s => s.Suggestions_ID.GetValueOrDefault() > 0 &&
                                                !string.IsNullOrWhiteSpace(s.EmployeeKey))
                                    .ToDictionary(s => (s.Suggestions_ID!.Value, s.EmployeeKey!), s => s);

                                var mapUpdates = new List<Suggestion>();
                                foreach (var key in newAccessSugEmpKeysFinal)
                                {
                                    // Both lookups must succeed: the fresh online row supplies the
                                    // id, and accessBySugEmp, from the start-of-division read,
                                    // supplies the payload. The Access timestamps here come from
                                    // the Access row itself, unlike in the back-links further
                                    // down.
                                    if (nowBySugEmp.TryGetValue(key, out var owner) &&
                                        accessBySugEmp.TryGetValue(key, out var ownerAccess))
                                    {
                                        mapUpdates.Add(new Suggestion
                                        {
                                            Suggestions_ID = key.Sug,
                                            CompanyKey = ownerAccess.CompanyKey,
                                            DivisionKey = ownerAccess.DivisionKey,
                                            EmployeeKey = key.Emp,
                                            NUM = ownerAccess.NUM,
                                            SUGGESTION_DATE = ownerAccess.SUGGESTION_DATE,
                                            DESC = ownerAccess.DESC,
                                            SUGGESTION = ownerAccess.SUGGESTION,
                                            FOLLOWUP_DETAILS = ownerAccess.FOLLOWUP_DETAILS,
                                            ACTION_REQUIRED = ownerAccess.ACTION_REQUIRED,
                                            ACTION_REMINDER_DATE = ownerAccess.ACTION_REMINDER_DATE,
                                            SUGGESTIONS_Last_Modified = TruncateToSeconds(ownerAccess.SUGGESTIONS_Last_Modified),
                                            Online_SUGGESTIONS_Modified = TruncateToSeconds(ownerAccess.SUGGESTIONS_Last_Modified),
                                            API_ID = owner.id                       // API_ID from server
                                        });

                                        onlineIdsToReset.Add(owner.id.GetValueOrDefault());
                                    }
                                }

                                if (mapUpdates.Count > 0)
                                {
                                    // These rows are written to Access with the server id as
                                    // API_ID. The broader back-link step below covers the same
                                    // uploads again by key, and its batch is written later.
                                    await _melreriaApiHelper.UpdateSuggestionsBatchAsync(
                                        mapUpdates, company.DatabasePath, syncDateTime);
                                }
                            }

                            // Write the online API_ID and timestamps back to Access for every uploaded row
                            var uploadedQueue = await _fastapiAppHelper.GetUnsyncedSuggestionsAsync(
                                company.CompanyKey, division.DivisionKey, "*");

                            // Back-links are built from a third online read made after the upload.
                            // Access therefore records the online id and last_modified as the
                            // server now reports them, not its own timestamp.
                            var uploadedById = uploadedQueue
                                .Where(s => s.id.GetValueOrDefault() > 0)
                                .ToDictionary(s => s.id!.Value, s => s);

                            var uploadedBySugEmp = uploadedQueue
                                .Where(s => s.Suggestions_ID.GetValueOrDefault() > 0 &&
                                            !string.IsNullOrWhiteSpace(s.EmployeeKey))
                                .ToDictionary(s => (s.Suggestions_ID!.Value, s.EmployeeKey!), s => s);

                            var backLinks = new List<Suggestion>();
                            foreach (var up in itemsToUpload)
                            {
                                bool linked = false;
                                // An item with a positive id is first looked up by that id. When
                                // the id is missing from the fresh read, linked stays false and
                                // the item falls back to the (Suggestions_ID, EmployeeKey) lookup.
                                if (up.id.GetValueOrDefault() > 0)
                                {
                                    if (uploadedById.TryGetValue(up.id.Value, out var byId))
                                    {
                                        // The payload is the uploaded one, but both Access
                                        // timestamps and API_ID come from the online row as it now
                                        // stands.
                                        backLinks.Add(new Suggestion
                                        {
                                            Suggestions_ID = up.Suggestions_ID,
                                            CompanyKey = up.CompanyKey,
                                            DivisionKey = up.DivisionKey,
                                            EmployeeKey = up.EmployeeKey,
                                            NUM = up.NUM,
                                            SUGGESTION_DATE = up.SUGGESTION_DATE,
                                            DESC = up.DESC,
                                            SUGGESTION = up.SUGGESTION,
                                            FOLLOWUP_DETAILS = up.FOLLOWUP_DETAILS,
                                            ACTION_REQUIRED = up.ACTION_REQUIRED,
                                            ACTION_REMINDER_DATE = up.ACTION_REMINDER_DATE,
                                            SUGGESTIONS_Last_Modified = TruncateToSeconds(byId.last_modified),
                                            Online_SUGGESTIONS_Modified = TruncateToSeconds(byId.last_modified),
                                            API_ID = byId.id
                                        });
                                        linked = true;
                                    }
                                }

                                if (!linked)
                                {
                                    // Items with no usable Suggestions_ID or a blank employee
                                    // cannot be matched by key and produce no back-link, so Access
                                    // keeps whatever API_ID it had for them.
                                    if (up.Suggestions_ID.GetValueOrDefault() > 0 && !string.IsNullOrWhiteSpace(up.EmployeeKey))
                                    {
                                        // The string in this tuple key compares case-sensitively,
                                        // as in the pairing maps, so the employee must match the
                                        // online row exactly.
                                        var key = (up.Suggestions_ID.Value, up.EmployeeKey);
                                        if (uploadedBySugEmp.TryGetValue(key, out var byKey))
                                        {
                                            backLinks.Add(new Suggestion
                                            {
                                                Suggestions_ID = up.Suggestions_ID,
                                                CompanyKey = up.CompanyKey,
                                                DivisionKey = up.DivisionKey,
                                                EmployeeKey = up.EmployeeKey,
                                                NUM = up.NUM,
                                                SUGGESTION_DATE = up.SUGGESTION_DATE,
                                                DESC = up.DESC,
                                                SUGGESTION = up.SUGGESTION,
                                                FOLLOWUP_DETAILS = up.FOLLOWUP_DETAILS,
                                                ACTION_REQUIRED = up.ACTION_REQUIRED,
                                                ACTION_REMINDER_DATE = up.ACTION_REMINDER_DATE,
                                                SUGGESTIONS_Last_Modified = TruncateToSeconds(byKey.last_modified),
                                                Online_SUGGESTIONS_Modified = TruncateToSeconds(byKey.last_modified),
                                                API_ID = byKey.id
                                            });
                                        }
                                    }
                                }
                            }

                            if (backLinks.Count > 0)
                            {
                                // All back-links go to Access in one batch at the end of the
                                // upload branch, after the upload and the new-row mapping.
                                await _melreriaApiHelper.UpdateSuggestionsBatchAsync(
                                    backLinks, company.DatabasePath, syncDateTime);
                            }
                        }

                        // Both counts stay zero only when the two deduplicated queues were empty.
                        if (uploadedCount == 0 && downloadedCount == 0)
                            LogActivity("No new suggestion changes for " + company.CompanyName + "/" + division.DivisionName);


                        // Finalize reset
                        await _melreriaApiHelper.ResetSuggestionsAsync(company.CompanyKey, division.DivisionKey);
                        // This point is reached only when every earlier step in the division
                        // succeeded. The suggestion reset above and the employee reset here both
                        // run after the writes in both directions.
                        await _melreriaApiHelper.ResetSuggestionEmployeesAsync(company.CompanyKey, division.DivisionKey);

                        if (onlineSuggestions.Any())
                        {
                            // The online reset lists every online row from the start-of-division
                            // read, with the last_modified read then, not the timestamps of rows
                            // updated during this sync.
                            var resetOnline = onlineSuggestions
                                .Where(s => s.id.GetValueOrDefault() > 0)
                                .Select(s => new ResetOnlineSuggestions
                                {
                                    API_ID = s.id!.Value,
                                    last_modified = s.last_modified
                                }).ToList();
                            // Entries are built only for rows with a positive id, and an empty
                            // list makes no call.
                            if (resetOnline.Count > 0)
                                await _fastapiAppHelper.ResetSuggestionsSyncAsync(resetOnline);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged, and the loop continues with the next
                        // division. Writes already made for this division stay in place, and its
                        // resets do not run.
                        LogActivity($"ERROR during suggestion sync for {company.CompanyName}/{division.DivisionName}: {ex.Message}");
                    }
                }
            }
            // This is logged once after every company and division has been tried, whether or not
            // some divisions failed.
            LogActivity("Employee suggestions synchronization completed.");
        }
    }
}
