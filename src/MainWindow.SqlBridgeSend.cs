/*
 * Sends locally changed suggestions, notices and notice-employee rows from the local SQL Server
 * database to a remote database reached through the API's /querysql endpoints, then writes the
 * returned remote ids back to the local tables. The Get...ForSync methods refuse to run while
 * btnDownloadData is checked or without a refresh session id. They read candidate rows, ask the
 * API which already exist remotely by API id or by business key, and split them into new and
 * updated lists by SyncMode. They then store a payload hash per row and record each row in
 * dbo.SYNC_SEND_QUEUE. The Sync... methods turn rows into T-SQL MERGE scripts or a JSON batch,
 * post them, and pass the reply rows to the Update...ResetDataChanged methods, which set API_ID
 * and clear DATA_CHANGED locally. Status goes to txtResult and txtSummary, and events go to the
 * activity log through LogError, which carries the last logged payload forward between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Net.Http;
using NorreRio.Models;
using Path = System.IO.Path;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using NorreRio.Services;
using NorreRio.Helpers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace NorreRio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml.cs
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Retrieves suggestions from the database (without marking them as sent).
        /// </summary>
        private async Task<(List<Suggestion> New, List<Suggestion> Updated)> GetSuggestionsForSync(SyncMode mode, string refreshSessionId)
        {
            // Defensive guard: this method must never execute while sending already in progress.
            if (btnDownloadData.IsChecked == true)
                throw new InvalidOperationException("GetSuggestionsForSync must not run while sending is in progress.");

            // The id is written into every queue row staged at the end of this method, so an empty
            // or whitespace id is refused before any query runs.
            if (string.IsNullOrWhiteSpace(refreshSessionId))
                throw new InvalidOperationException("GetSuggestionsForSync requires a non-empty refreshSessionId.");

            // Every return path hands back these two lists, so callers get empty lists rather than
            // null when nothing qualifies.
            var newSuggestions = new List<Suggestion>();
            var updatedSuggestions = new List<Suggestion>();

            // Yields one row per local suggestion flagged DATA_CHANGED = 1. The LEFT JOINs keep
            // suggestions with no employee match, category or files. STRING_AGG folds the attached
            // file paths into one comma-separated Files value ordered by file AUTOKEY, e.g. two
            // files give 'a.pdf,b.png'; a suggestion with no files gets NULL.
            var query = @"
SELECT 
    su.[AUTOKEY]        AS Suggestions_ID,
    su.[EMPLOYEE]       AS Employee,     
    py.EmployeeKey,
    suc.[Name]          AS Category,        -- NEW: Category Name
    su.[SUGGESTION]     AS Suggestion_Note, 
    STRING_AGG(sfl.[FILE_PATH], ',') WITHIN GROUP (ORDER BY sfl.[AUTOKEY]) AS Files,
    su.API_ID,
    su.isUploading
FROM [dbo].[SUGGESTIONS] su
LEFT JOIN [dbo].[PYWEBEMPLOYEE] py ON su.EMPLOYEE = py.EmployeeNo
LEFT JOIN [dbo].[SUGGESTION_FILES] sfl ON su.AUTOKEY = sfl.SUGGESTIONS_ID 
-- Join to get the Name from the new table
LEFT JOIN [dbo].[SUGGESTIONS_CAT] suc ON su.SUGG_CAT = suc.[_key]
WHERE 
    su.DATA_CHANGED = 1
";

            // Every non-aggregated column of the SELECT must appear here; adding a column to the
            // query without adding it to this GROUP BY makes SQL Server reject the statement.
            var groupBy = @"
GROUP BY 
    su.[AUTOKEY], su.[EMPLOYEE], su.[SUGGESTION], su.API_ID, su.isUploading,
    py.EmployeeKey, suc.[Name];
";

            var data = await SqlHelper.QueryAsync<Suggestion>(query + groupBy);
            // A null result and an empty one are handled alike: the mode picks the status text and
            // two empty lists come back, so nothing is hashed or staged.
            if (data == null || data.Count < 1)
            {
                if (mode == SyncMode.Full)
                    txtResult.Text = "No suggestions to commit.";
                else if (mode == SyncMode.RetryFailed)
                    txtResult.Text = "No failed suggestions to retry.";
                else
                    txtResult.Text = "No new or updated suggestions found.";
                return (newSuggestions, updatedSuggestions);
            }

            // Local rows that already carry a remote id; these are looked up in
            // PERFORMMANAGE_Suggestions by id to tell a live remote row from a stale mapping.
            var apiIdSuggestions = data.Where(a => a.API_ID.GetValueOrDefault() > 0)
                .Select(a => a.API_ID!.Value).ToList();

            var existingRecords = new List<ExistingRecord>();

            if (apiIdSuggestions.Count > 0)
            {
                // The ids are joined into a literal IN list such as '900,901'; the lookup is
                // skipped when there are none, since an empty IN () is not valid SQL.
                var idParams = string.Join(",", apiIdSuggestions);
                var existenceQuery = $"SELECT id AS API_ID, Suggestion_ID AS Suggestions_ID FROM dbo.PERFORMMANAGE_Suggestions WHERE id IN ({idParams})";
                // A null reply from the API is read as no existing rows, which sends every
                // API_ID-bearing row down the new path below.
                existingRecords = await ApiHelper.QueryAsync<ExistingRecord>(CommonData.LocalUri + "/querysql", existenceQuery) ?? new List<ExistingRecord>();
            }

            // Business keys of every fetched row; a null Suggestions_ID becomes 0 here, so such
            // rows put a 0 into the IN list below.
            var localKeys = data.Select(d => (d.Suggestions_ID.GetValueOrDefault(), d.EmployeeKey)).ToList();
            var suggestionMatches = new List<Suggestion>();

            if (localKeys.Count > 0)
            {
                // The remote lookup filters by Suggestion_ID only; the EmployeeKey half of each
                // key is compared in memory during classification.
                var keyCheckQuery = @"SELECT id AS API_ID, Suggestion_ID AS Suggestions_ID, Employee_No AS EmployeeKey FROM dbo.PERFORMMANAGE_Suggestions WHERE Suggestion_ID IN (" + string.Join(",", localKeys.Select(k => k.Item1)) + ")";
                var apiData = await ApiHelper.QueryAsync<Suggestion>(CommonData.LocalUri + "/querysql", keyCheckQuery);

                if (apiData != null)
                {
                    // Remote rows with no positive id are dropped, so any match kept here carries
                    // the id that an adopted update will receive.
                    suggestionMatches = apiData.Where(a => a.API_ID.GetValueOrDefault() > 0).ToList();
                }
            }

            // RetryFailed and UpdatedOnly both take the new-row path here; a SyncMode value not
            // listed adds no new rows.
            bool shouldIncludeNew = mode == SyncMode.Full || mode == SyncMode.NewAndUpdated || mode == SyncMode.Intelligent || mode == SyncMode.RetryFailed || mode == SyncMode.UpdatedOnly;
            if (shouldIncludeNew)
            {
                // Three new-row cases, e.g. for a row with Suggestions_ID 42. First, no id at all,
                // with both ids below 1. Second, a remote id that PERFORMMANAGE_Suggestions no
                // longer returns. Third, a desktop id whose (Suggestions_ID, EmployeeKey) pair has
                // no remote match: 42 with EmployeeKey E7 is new when the only remote row for 42
                // names E8.
                newSuggestions.AddRange(data.Where(a => a.API_ID.GetValueOrDefault() < 1 && a.Suggestions_ID.GetValueOrDefault() < 1));
                newSuggestions.AddRange(data.Where(a => a.API_ID.GetValueOrDefault() > 0 && !existingRecords.Any(x => x.API_ID == a.API_ID)));
                newSuggestions.AddRange(data.Where(a => a.API_ID.GetValueOrDefault() < 1 && a.Suggestions_ID.GetValueOrDefault() > 0 && !suggestionMatches.Any(x => x.Suggestions_ID == a.Suggestions_ID && x.EmployeeKey == a.EmployeeKey)));
            }

            // RetryFailed is left out here, so a retry resends only rows classified as new.
            bool shouldIncludeUpdated = mode == SyncMode.Full || mode == SyncMode.NewAndUpdated || mode == SyncMode.Intelligent || mode == SyncMode.UpdatedOnly;
            if (shouldIncludeUpdated)
            {
                // Rows whose remote id was confirmed by the id lookup above.
                updatedSuggestions.AddRange(data.Where(d => d.API_ID.GetValueOrDefault() > 0 && existingRecords.Any(x => x.API_ID == d.API_ID)));

                // Rows with no usable remote id; they become updates only if a remote row shares
                // their business key.
                var unknownApiRows = data.Where(d => d.API_ID is null or < 1).ToList();

                // Adopts the remote id onto the local object and clears its send flags in memory
                // only, e.g. local (42, E7) matched to remote id 900 leaves with API_ID 900; the
                // local table is not written here and keeps DATA_CHANGED until the post-send
                // reset.
                void AddMatchedUpdated((Suggestion Suggestion, Suggestion Match) p, bool important)
                {
                    var s = p.Suggestion; var match = p.Match;
                    s.API_ID = match.API_ID;
                    s.NoAction = false;
                    s.NewSubmission = false;
                    s.isUploading = false;
                    s.ImportantUpdateFromTheOtherSide = false;
                    // success reset will clear DATA_CHANGED on PROD
                    updatedSuggestions.Add(s);
                }

                // Inner join on the (Suggestions_ID, EmployeeKey) tuple; a local row that matches
                // two remote rows with the same key yields two pairs and is added once per pair.
                foreach (var p in unknownApiRows.Join(suggestionMatches,
                                                      l => (l.Suggestions_ID, l.EmployeeKey),
                                                      r => (r.Suggestions_ID, r.EmployeeKey),
                                                      (l, r) => (l, r)))
                    AddMatchedUpdated(p, important: false);

                // Compares each positive API_ID with the id property of the business-key matches,
                // not with their API_ID; a row can meet this test and the id lookup above alike.
                updatedSuggestions.AddRange(
                    data.Where(d => d.API_ID.GetValueOrDefault() > 0)
                        .Where(l => suggestionMatches.Any(r => r.id == l.API_ID))
                );
            }

            // Checked again after classification because rows can be fetched yet fit neither list
            // for the chosen mode, e.g. a RetryFailed run whose rows all have a confirmed remote
            // id.
            if (!newSuggestions.Any() && !updatedSuggestions.Any())
            {
                if (mode == SyncMode.Full)
                    txtResult.Text = "No suggestions to commit.";
                else if (mode == SyncMode.RetryFailed)
                    txtResult.Text = "No failed suggestions to retry.";
                else
                    txtResult.Text = "No new or updated suggestions found.";
                return (newSuggestions, updatedSuggestions);
            }

            // Prepare payload-hash baselines for newly queued rows before staging.
            foreach (var item in newSuggestions.Concat(updatedSuggestions))
            {
                try
                {
                    // The key is read by reflection, Suggestions_ID before AUTOKEY, and must parse
                    // as int; a row with neither value gets no hash but is still staged below.
                    var type = item.GetType();

                    var autoKeyObj = type.GetProperty("Suggestions_ID")?.GetValue(item) ??
                                     type.GetProperty("AUTOKEY")?.GetValue(item);

                    if (autoKeyObj != null && int.TryParse(autoKeyObj.ToString(), out int autoKey))
                    {
                        // The hash covers the whole serialized model as it is now, and both hash
                        // columns get the same 32-character lowercase MD5 hex value; a later
                        // change to any serialized property changes the hash.
                        var snapshot = CaptureFullPayloadSnapshotJson(item);
                        if (!string.IsNullOrWhiteSpace(snapshot))
                        {
                            var rowHash = ComputeMd5Lower(snapshot);
                            // The WHERE matches a row whose AUTOKEY or _key equals the parsed key,
                            // and SYSUTCDATETIME stamps the detection time in UTC.
                            var snapshotUpdateSql = $@"
UPDATE dbo.SUGGESTIONS
SET LastSentPayloadHash = '{rowHash}',
    LastSeenPayloadHash = '{rowHash}',
    LastSeenAutoDetectedAtUtc = SYSUTCDATETIME()
WHERE AUTOKEY = {autoKey} OR _key = {autoKey};";

                            await SqlHelper.ExecuteNonQueryAsync(snapshotUpdateSql);
                        }
                    }
                }
                catch
                {
                    // Non-fatal: hash related operations should not block suggestion sync.
                }
            }

            // Stage queue rows per suggestion before upload to support controlled retries.
            await StageQueueRows("SUGGESTIONS", newSuggestions.Cast<object>().Concat(updatedSuggestions.Cast<object>()).ToList(), refreshSessionId);

            // Cleanup legacy sent rows across all POST_REFRESH_SEND stages.
            await CleanupLegacySentCompanionRows();

            // Staging and cleanup finish before returning, so the queue already lists these rows
            // when the caller starts uploading.
            return (newSuggestions, updatedSuggestions);
        }

        /// <summary>
        /// Retrieves Notices, Notice_Employees, and Notice_Attachments from the local database (without marking them as sent).
        /// </summary>
        private async Task<(List<Notices> New, List<Notices> Updated)> GetNoticesForSync(SyncMode mode, string refreshSessionId)
        {
            // Defensive guard: this method must never execute while sending already in progress.
            if (btnDownloadData.IsChecked == true)
                throw new InvalidOperationException("GetNoticesForSync must not run while sending is in progress.");

            // Same preconditions as GetSuggestionsForSync: the refresh session id is stored on
            // each staged queue row.
            if (string.IsNullOrWhiteSpace(refreshSessionId))
                throw new InvalidOperationException("GetNoticesForSync requires a non-empty refreshSessionId.");

            

            var newNotices = new List<Notices>();
            var updatedNotices = new List<Notices>();

            // With the clause empty, the notice query reads every NOTICE row whatever its
            // DATA_CHANGED, and the subquery in the employee query covers every notice key; any
            // text put here lands in both queries.
            var noticesWhereClause = "";
            
            var noticesQuery = $@"
SELECT 
    n.[Notice__key] AS Notice_ID,
    n.[Notice_no] AS Notice_No,
    n.[Notice_type] AS Notice_Type,
    n.[Notice_rsn] AS Notice_Reason,
    n.[Detail] AS Details,
    n.[Hide_Notice] AS Hide_Notice,
    n.[Noti_from] AS Noti_From,
    n.[Noti_date] AS Noti_Date,
    n.[Noti_time] AS Noti_Time,
    n.[User_status] AS User_Status,
    n.[Noti_author] AS Noti_Author,
    n.[DATA_CHANGED] AS Data_Changed,
    n.[API_ID] AS API_ID            
FROM [dbo].[NOTICE] n
{noticesWhereClause}
";

            // Note: Ensure that the SQL INJECTION cares, is prevented by ensuring valid input types
            var noticesData = await SqlHelper.QueryAsync<Notices>(noticesQuery);

            // A null or empty notice table ends the run with two empty lists before the employee
            // rows are read.
            if (noticesData == null || noticesData.Count < 1)
            {
                if (mode == SyncMode.Full)
                    txtResult.Text = "No notices to commit.";
                else if (mode == SyncMode.RetryFailed)
                    txtResult.Text = "No failed notices to retry.";
                else
                    txtResult.Text = "No new or updated notices found.";
                return (newNotices, updatedNotices);
            }

            // Only changed employee rows are read, and their notice keys drive the business-key
            // lookup below, so a notice with no changed employee rows is classified as if no
            // remote row shared its Notice_ID.
            var noticeEmployeesQuery = $@"
SELECT 
    ne.[NOTICE_key] AS Notice_ID,
    ne.[EMPLOYEEPK] AS EmployeeKey,
    ne.[Empl_No] AS EmployeeNumber,
    ne.[Is_read] AS Is_Read,
    ne.[Delivered] AS Delivered,
    ne.[Read_Date] AS Read_Date,
    ne.[Read_Time] AS Read_Time,
    ne.[API_ID] AS API_ID,
    ne.[DATA_CHANGED] AS Data_Changed
FROM [dbo].[NOTICE_EMPLOYEE] ne
WHERE 
    ne.[NOTICE_key] IN (SELECT n.[Notice__key] FROM [dbo].[NOTICE] n {noticesWhereClause})
    AND ne.[DATA_CHANGED] = 1
";

            var noticesEmployeesData = await SqlHelper.QueryAsync<Notice_Employees>(noticeEmployeesQuery);

            // Local entries:
            var localNoticeIds = noticesEmployeesData
                .Where(d => d.Notice_ID.GetValueOrDefault() > 0)
                .Select(d => d.Notice_ID!.Value)
                .Distinct()
                .ToList();

            // Existing API rows in PROD (upsert path must check existence by API_ID in WebAPI backend)
            var apiNoticesIds = noticesData
                .Where(a => a.API_ID.GetValueOrDefault() > 0)
                .Select(a => a.API_ID!.Value)
                .ToList();

            // The IN list text is built even when empty but is sent only when there are ids, as
            // the conditional below shows.
            var apiNoticesIdsParams = string.Join(",", apiNoticesIds);

            var apiNoticesQuery = $@"SELECT id AS API_ID, Notice_ID FROM dbo.PERFORMMANAGE_Notices WHERE id IN ({apiNoticesIdsParams});";

            // Either branch yields a list, so a missing or empty API reply reads as no remote row
            // confirmed by id.
            var noticesExistQInApi = apiNoticesIds.Count == 0 ? new List<ExistingRecord>() : await ApiHelper.QueryAsync<ExistingRecord>(
                CommonData.LocalUri + "/querysql",
                apiNoticesQuery
            ) ?? new List<ExistingRecord>();

            // For local rows WITHOUT API_ID, try business-key match in PROD: (Notice_ID)
            List<Notices> noticeMatches = new();

            if (localNoticeIds.Count > 0)
            {
                // Remote rows are looked up by the notice keys of the changed employee rows, e.g.
                // keys 5 and 9 give 'Notice_ID IN (5,9)'.
                var noticeKeyCheckQuery = $@"SELECT id AS API_ID, Notice_ID FROM dbo.PERFORMMANAGE_Notices WHERE Notice_ID IN ({string.Join(",", localNoticeIds)})";

                var apiNoticeMatches = await ApiHelper.QueryAsync<Notices>(
                    CommonData.LocalUri + "/querysql",
                    noticeKeyCheckQuery
                ) ?? new List<Notices>();

                // Only rows that exist remotely by business key
                noticeMatches = apiNoticeMatches.Where(a => a.API_ID.GetValueOrDefault() > 0).ToList();
            }

            // Build existence sets for fast classification
            var existingAPINoticesIds = noticesExistQInApi
                .Where(x => x.API_ID.GetValueOrDefault() > 0)
                .Select(x => x.API_ID!.Value)
                .ToHashSet();

            // Notice_IDs that exist remotely; the NEW and UPDATED rules below test local rows
            // against this set and the id set above.
            var existingBusinessKeys = noticeMatches
                .Where(x => x.Notice_ID.GetValueOrDefault() > 0)
                .Select(x => x.Notice_ID!.Value)
                .ToHashSet();

            // Classification:
            // NEW:
            // - local API_ID is missing and business key does NOT exist remotely
            // - PROD API already returned <1 for this local row
            // - local API_ID > 0 but remote row cannot be found by API_ID (stale local mapping)
            //   and also no business-key match exists remotely
            bool shouldIncludeNew =
                mode == SyncMode.Full ||
                mode == SyncMode.NewAndUpdated ||
                mode == SyncMode.Intelligent ||
                mode == SyncMode.RetryFailed ||
                mode == SyncMode.UpdatedOnly;

            // Under these rules a notice with no API_ID whose Notice_ID already exists remotely
            // lands in neither list; only rows with a positive but unconfirmed API_ID are attached
            // by business key below.
            if (shouldIncludeNew)
            {
                newNotices.AddRange(noticesData.Where(a =>
                    // local row does not have API id and business key does not exist remotely
                    (a.API_ID is null or < 1 &&
                     !(a.Notice_ID.GetValueOrDefault() > 0 && existingBusinessKeys.Contains(a.Notice_ID!.Value)))
                ));

                newNotices.AddRange(noticesData.Where(a =>
                    // local row has API id, but PROD did not return this exact API row
                    // and there is no business-key match => create new remote row
                    a.API_ID.GetValueOrDefault() > 0 && !existingAPINoticesIds.Contains(a.API_ID!.Value) &&
                    !(a.Notice_ID.GetValueOrDefault() > 0 && existingBusinessKeys.Contains(a.Notice_ID!.Value))
                ));
            }

            // UPDATED:
            // - local API_ID > 0 and that exact remote row exists
            // - OR local API_ID is stale but remote row exists via business key (then we attach)
            bool shouldIncludeUpdated =
                mode == SyncMode.Full ||
                mode == SyncMode.NewAndUpdated ||
                mode == SyncMode.Intelligent ||
                mode == SyncMode.UpdatedOnly;

            // RetryFailed skips this block, as it does for suggestions.
            if (shouldIncludeUpdated)
            {
                // 1) Local row has API_ID and remote row by that API_ID truly exists
                updatedNotices.AddRange(noticesData.Where(d =>
                    d.API_ID.GetValueOrDefault() > 0 &&
                    existingAPINoticesIds.Contains(d.API_ID!.Value)
                ));

                // 2) Local API_ID is stale, but remote row exists by business key (match by Notice_ID)
                var unknownLocalAPIFromNotices = noticesData.Where(d =>
                    d.API_ID.GetValueOrDefault() > 0 &&
                    !existingAPINoticesIds.Contains(d.API_ID!.Value) &&
                    d.Notice_ID.GetValueOrDefault() > 0 &&
                    existingBusinessKeys.Contains(d.Notice_ID!.Value)
                ).ToList();

                // Sets the remote id on the local object only; the local NOTICE row keeps its old
                // API_ID until the post-send update.
                void AddMatchedUpdatedNotice(Notices notice, Notices match, bool important)
                {
                    // Attach remote API id before update push, exactly like suggestions
                    notice.API_ID = match.API_ID;
                    updatedNotices.Add(notice);
                }

                // The left side was filtered to positive Notice_IDs; a notice is added once per
                // remote row sharing its Notice_ID.
                foreach (var pair in unknownLocalAPIFromNotices.Join(
                             noticeMatches,
                             l => l.Notice_ID!.Value,
                             r => r.Notice_ID!.Value,
                             (l, r) => (l, r)))
                {
                    AddMatchedUpdatedNotice(pair.l, pair.r, important: false);
                }
            }

            // Reached with both lists empty, e.g. when every notice has a confirmed remote id but
            // the mode is RetryFailed.
            if (!newNotices.Any() && !updatedNotices.Any())
            {
                if (mode == SyncMode.Full)
                    txtResult.Text = "No notices to commit.";
                else if (mode == SyncMode.RetryFailed)
                    txtResult.Text = "No failed notices to retry.";
                else
                    txtResult.Text = "No new or updated notices found.";
                return (newNotices, updatedNotices);
            }

            // Prepare payload-hash baselines for Notices before staging.
            foreach (var item in newNotices.Concat(updatedNotices))
            {
                try
                {
                    var typeN = item.GetType();

                    // Notice_ID is read first, then Notice__key; the value must parse as long and
                    // is the key used in the WHERE below.
                    var autoKeyObj = typeN.GetProperty("Notice_ID")?.GetValue(item) ??
                                     typeN.GetProperty("Notice__key")?.GetValue(item);

                    if (autoKeyObj != null && long.TryParse(autoKeyObj.ToString(), out long autoLong))
                    {
                        // Same baseline as for suggestions: one MD5 of the serialized model
                        // written to both hash columns of the NOTICE row.
                        var snapshot = CaptureFullPayloadSnapshotJson(item);
                        if (!string.IsNullOrWhiteSpace(snapshot))
                        {
                            var rowHash = ComputeMd5Lower(snapshot);
                            var snapshotUpdateSql = $@"
UPDATE dbo.NOTICE
SET LastSentPayloadHash = '{rowHash}',
    LastSeenPayloadHash = '{rowHash}',
    LastSeenAutoDetectedAtUtc = SYSUTCDATETIME()
WHERE Notice__key = {autoLong};";

                            await SqlHelper.ExecuteNonQueryAsync(snapshotUpdateSql);
                        }
                    }
                }
                catch
                {
                    // Non-fatal: hash related operations should not block notice sync.
                }
            }

            // UPDATE THE QUEUE WITH THE CORRECT DATA
            await StageQueueRows(
                "NOTICES",
                newNotices.Cast<object>()
                    .Concat(updatedNotices.Cast<object>())
                    .ToList(),
                refreshSessionId
            );



            // Cleanup legacy sent rows across all POST_REFRESH_SEND stages.
            await CleanupLegacySentCompanionRows();

            // Both lists are returned after staging under the NOTICES stage, whose queue keys are
            // the plain Notice_ID.
            return (newNotices, updatedNotices);
        }

        /// <summary>
        /// Retrieves Notice_Employees from the local database (without marking them as sent).
        /// </summary>
        private async Task<(List<Notice_Employees> New, List<Notice_Employees> Updated)> GetNoticeEmployeesForSync(SyncMode mode, string refreshSessionId)
        {
            // Defensive guard: this method must never execute while sending already in progress.
            if (btnDownloadData.IsChecked == true)
                throw new InvalidOperationException("GetNoticeEmployeesForSync must not run while sending is in progress.");

            // Same preconditions; unlike GetNoticesForSync this method reads only employee rows
            // and, near the end, checks their parent notices against the API.
            if (string.IsNullOrWhiteSpace(refreshSessionId))
                throw new InvalidOperationException("GetNoticeEmployeesForSync requires a non-empty refreshSessionId.");

            var newNoticeEmployees = new List<Notice_Employees>();
            var updatedNoticeEmployees = new List<Notice_Employees>();

            // Only DATA_CHANGED rows whose NOTICE_key exists in the local NOTICE table are read.
            var noticeEmployeesQuery = @"
SELECT 
    ne.[NOTICE_key] AS Notice_ID,
    ne.[EMPLOYEEPK] AS EmployeeKey,
    ne.[Empl_No] AS EmployeeNumber,
    ne.[Is_read] AS Is_Read,
    ne.[Delivered] AS Delivered,
    ne.[Read_Date] AS Read_Date,
    ne.[Read_Time] AS Read_Time,
    ne.[API_ID] AS API_ID,
    ne.[DATA_CHANGED] AS Data_Changed
FROM [dbo].[NOTICE_EMPLOYEE] ne
WHERE 
    ne.[NOTICE_key] IN (SELECT n.[Notice__key] FROM [dbo].[NOTICE] n)
    AND ne.[DATA_CHANGED] = 1
";

            var noticesEmployeesData = await SqlHelper.QueryAsync<Notice_Employees>(noticeEmployeesQuery);

            // The status texts reuse the notice wording; both lists come back empty.
            if (noticesEmployeesData == null || noticesEmployeesData.Count < 1)
            {
                if (mode == SyncMode.Full)
                    txtResult.Text = "No notices to commit.";
                else if (mode == SyncMode.RetryFailed)
                    txtResult.Text = "No failed notices to retry.";
                else
                    txtResult.Text = "No new or updated notices found.";
                return (newNoticeEmployees, updatedNoticeEmployees);
            }

            // Local entries:
            var localNoticeIds = noticesEmployeesData
                .Where(d => d.Notice_ID.GetValueOrDefault() > 0)
                .Select(d => d.Notice_ID!.Value)
                .Distinct()
                .ToList();

            // Existing API rows in PROD (upsert path must check existence by API_ID in WebAPI backend)
            var apiNoticeEmployeesIds = noticesEmployeesData
                .Where(a => a.API_ID.GetValueOrDefault() > 0)
                .Select(a => a.API_ID!.Value)
                .ToList();

            var apiNoticeEmployeesIdsParams = string.Join(",", apiNoticeEmployeesIds);

            var apiNoticeEmployeesQuery = $@"SELECT id AS API_ID, Notice_Employee_ID FROM dbo.PERFORMMANAGE_Notice_Employees WHERE id IN ({apiNoticeEmployeesIdsParams});";

            var noticesEmployeesExistQInApi = apiNoticeEmployeesIds.Count == 0 ? new List<ExistingRecord>() : await ApiHelper.QueryAsync<ExistingRecord>(
                CommonData.LocalUri + "/querysql",
                apiNoticeEmployeesQuery
            ) ?? new List<ExistingRecord>();

            // For local rows WITHOUT API_ID, try business-key match in PROD: (Notice_ID, employee)
            List<Notice_Employees> noticeEmployeeMatches = new();

            if (localNoticeIds.Count > 0)
            {
                // Remote rows are fetched by notice key only, with Empl_No aliased as EmployeeKey,
                // so the in-memory tuple match compares the local EMPLOYEEPK with the remote
                // Empl_No.
                var noticeEmployeeKeyCheckQuery = $@"SELECT id AS API_ID, Notice_ID, Empl_No AS EmployeeKey FROM dbo.PERFORMMANAGE_Notice_Employees WHERE Notice_ID IN ({string.Join(",", localNoticeIds)})";

                var apiNoticeEmployeeMatches = await ApiHelper.QueryAsync<Notice_Employees>(
                    CommonData.LocalUri + "/querysql",
                    noticeEmployeeKeyCheckQuery
                ) ?? new List<Notice_Employees>();

                // Only rows that exist remotely by business key
                noticeEmployeeMatches = apiNoticeEmployeeMatches
                    .Where(x => x.API_ID.GetValueOrDefault() > 0)
                    .ToList();
            }

            // Build existence sets for fast classification
            var existingNoticeEmployeesAPIIds = noticesEmployeesExistQInApi
                .Where(x => x.API_ID.GetValueOrDefault() > 0)
                .Select(x => x.API_ID!.Value)
                .ToHashSet();

            // Business keys are (Notice_ID, EmployeeKey) tuples: remote rows for notice 5 with E7
            // and E8 give two keys, and a local E9 row under notice 5 is still new.
            var existingBusinessKeys = noticeEmployeeMatches
                .Where(x => x.Notice_ID.GetValueOrDefault() > 0)
                .Select(x => (x.Notice_ID!.Value, x.EmployeeKey))
                .ToHashSet();

            // Classification:

            // NEW:
            // - local API_ID is missing and business key does NOT exist remotely
            // - PROD API exact lookup did not have this API_ID
            // - local API_ID > 0 but remote row cannot be found by API_ID
            //   and also no business-key match exists remotely
            bool shouldIncludeNew =
                mode == SyncMode.Full ||
                mode == SyncMode.NewAndUpdated ||
                mode == SyncMode.Intelligent ||
                mode == SyncMode.RetryFailed ||
                mode == SyncMode.UpdatedOnly;

            // As with notices, a row with no API_ID whose key already exists remotely falls into
            // neither list.
            if (shouldIncludeNew)
            {
                newNoticeEmployees.AddRange(noticesEmployeesData.Where(a =>
                    // local row does not have API id and business key does not exist remotely
                    (a.API_ID is null or < 1 &&
                     !(a.Notice_ID.GetValueOrDefault() > 0 && existingBusinessKeys.Contains((a.Notice_ID!.Value, a.EmployeeKey))))
                ));

                newNoticeEmployees.AddRange(noticesEmployeesData.Where(a =>
                    // local row has API id, but PROD did not return this exact API row
                    // and there is no business-key match => truly create remote row
                    a.API_ID.GetValueOrDefault() > 0 && !existingNoticeEmployeesAPIIds.Contains(a.API_ID!.Value) &&
                    !(a.Notice_ID.GetValueOrDefault() > 0 && existingBusinessKeys.Contains((a.Notice_ID!.Value, a.EmployeeKey)))
                ));
            }

            // UPDATED:
            // - local API_ID > 0 and that exact remote row exists
            bool shouldIncludeUpdated =
                mode == SyncMode.Full ||
                mode == SyncMode.NewAndUpdated ||
                mode == SyncMode.Intelligent ||
                mode == SyncMode.UpdatedOnly;

            // Only exact id matches count as updates; unlike notices and suggestions, an
            // unconfirmed API_ID is not re-attached by business key here.
            if (shouldIncludeUpdated)
            {
                updatedNoticeEmployees.AddRange(noticesEmployeesData.Where(d =>
                    d.API_ID.GetValueOrDefault() > 0 &&
                    existingNoticeEmployeesAPIIds.Contains(d.API_ID!.Value)
                ));
            }

            if (!newNoticeEmployees.Any() && !updatedNoticeEmployees.Any())
            {
                if (mode == SyncMode.Full)
                    txtResult.Text = "No notices to commit.";
                else if (mode == SyncMode.RetryFailed)
                    txtResult.Text = "No failed notices to retry.";
                else
                    txtResult.Text = "No new or updated notices found.";
                return (newNoticeEmployees, updatedNoticeEmployees);
            }

            // ---- Dependency-aware filtering by NOTICE (Notice_ID on Notice_Employees) ----
            try
            {
                // Remote Notice_ID values are read into API_ID and intersected with the positive
                // local NOTICE keys. An employee row survives only if its Notice_ID is in both,
                // e.g. a Notice_ID 5 present remotely but missing locally is dropped.
                var noticeApiIds = await ApiHelper.QueryAsync<ApiIdResponse>(CommonData.LocalUri + "/querysql", "SELECT DISTINCT Notice_ID AS API_ID from dbo.PERFORMMANAGE_Notices WHERE Notice_ID > 0");
                var noticeLocalIds = await SqlHelper.QueryAsync<long>("SELECT [Notice__key] FROM dbo.NOTICE WHERE [Notice__key] > 0");

                var localNotices = noticeLocalIds.ToList();

                var allowedNotices = noticeApiIds
                    .Select(x => x.API_ID)
                    .Where(x => localNotices.Contains(x))
                    .ToList();

                // Rows with a missing or zero Notice_ID pass neither filter, so they leave both
                // lists without being counted in the skipped total.
                var invalidNoticeAll = newNoticeEmployees.Where(x => x.Notice_ID.GetValueOrDefault() > 0 && !allowedNotices.Contains(x.Notice_ID.Value)).ToList();
                var validNoticeAll = newNoticeEmployees.Where(x => x.Notice_ID.GetValueOrDefault() > 0 && allowedNotices.Contains(x.Notice_ID.Value)).ToList();
                newNoticeEmployees = validNoticeAll;

                var invalidNoticeUpd = updatedNoticeEmployees.Where(x => x.Notice_ID.GetValueOrDefault() > 0 && !allowedNotices.Contains(x.Notice_ID.Value)).ToList();
                var validNoticeUpd = updatedNoticeEmployees.Where(x => x.Notice_ID.GetValueOrDefault() > 0 && allowedNotices.Contains(x.Notice_ID.Value)).ToList();
                updatedNoticeEmployees = validNoticeUpd;

                // Only positive-key rows with no allowed notice are counted and logged, and
                // includePriorPayload false keeps an earlier payload out of this entry.
                if (invalidNoticeAll.Count + invalidNoticeUpd.Count > 0)
                {
                    txtResult.Text = $"⚠️ {invalidNoticeAll.Count + invalidNoticeUpd.Count} notice employee rows skipped (no matching Notice in API) due to missing Notice_ID link.";

                    await LogError("NOTICES_POST_GUARD_FILTER",
                        $"Dropped {invalidNoticeAll.Count + invalidNoticeUpd.Count} notice employee rows missing Notice_ID or API NoticeID link.",
                        string.Empty, 0L, includePriorPayload: false);
                }
                else
                {
                    // The count shown is the size of the two id lists compared, not the number of
                    // employee rows kept.
                    txtResult.Text = $"Checked {localNotices.Count + noticeApiIds.Count} items against API.";
                }

            }
            catch (Exception invEx)
            {
                // Non-fatal: log and continue with whatever passed validation
                txtResult.Text = $"⚠️ Guard filtering failed: {invEx.Message}";

                // If a query or the filtering throws, the lists keep whatever was assigned before
                // the throw, and hashing and staging proceed with them.
                await LogError("NOTICES_POST_GUARD_FILTER_ERROR", invEx.Message, string.Empty, 0L, includePriorPayload: false);
            }

            // Prepare payload-hash baselines for Notice employees before staging.
            foreach (var item in newNoticeEmployees.Concat(updatedNoticeEmployees))
            {
                try
                {
                    var typeNE = item.GetType();

                    // The local row is identified by its notice key and employee key
                    var autoKeyObj = typeNE.GetProperty("Notice_ID")?.GetValue(item);

                    if (autoKeyObj != null && long.TryParse(autoKeyObj.ToString(), out long autoLong))
                    {
                        var snapshot = CaptureFullPayloadSnapshotJson(item);
                        if (!string.IsNullOrWhiteSpace(snapshot))
                        {
                            var rowHash = ComputeMd5Lower(snapshot);
                            
                            // A null EmployeeKey is sent as DBNull; under the default ANSI_NULLS
                            // setting, EMPLOYEEPK = NULL matches no row, so such rows get no hash.
                            var snapshotUpdateSql = $@"
UPDATE dbo.NOTICE_EMPLOYEE
SET LastSentPayloadHash = '{rowHash}',
    LastSeenPayloadHash = '{rowHash}',
    LastSeenAutoDetectedAtUtc = SYSUTCDATETIME()
WHERE NOTICE_key = {autoLong} AND EMPLOYEEPK = @employeeKey;";

                            await SqlHelper.ExecuteNonQueryAsync(snapshotUpdateSql, new SqlParameter("@employeeKey", (object?)item.EmployeeKey ?? DBNull.Value));
                        }
                    }
                }
                catch
                {
                    // Non-fatal: hash related operations should not block notice sync.
                }
            }

            // Stage queue rows per notice_employee keys.
            await StageQueueRows(
                "NOTICE_EMPLOYEES",
                newNoticeEmployees.Cast<object>().Concat(updatedNoticeEmployees.Cast<object>()).ToList(),
                refreshSessionId
            );

            // Cleanup legacy sent rows across all POST_REFRESH_SEND stages.
            await CleanupLegacySentCompanionRows();

            // Queue keys for this stage are 'Notice_ID|EmployeeKey', e.g. '5|E7', the same format
            // CleanupLegacySentCompanionRows builds with CONCAT.
            return (newNoticeEmployees, updatedNoticeEmployees);
        }

        /// <summary>
        /// Updates the Suggestions table in the local SQL SERVER.
        /// </summary>
        public async Task UpdateSuggestionAPIAndResetDataChanged(IEnumerable<object> updatedSuggestions)
        {
            // Accepts any objects and reads API_ID plus Suggestions_ID or Suggestion_ID by
            // reflection, so local Suggestion models and SuggestionIdResponse rows can both be
            // passed.
            if (updatedSuggestions is null) return;

            // Enumerate exactly once to avoid multiple iterations and confusing "ElementAt" usage
            var suggestionList = updatedSuggestions
                .Where(s => s is not null)
                .Select(s =>
                {
                    var t = s.GetType();
                    var idObj = t.GetProperty("Suggestions_ID")?.GetValue(s) ?? t.GetProperty("Suggestion_ID")?.GetValue(s);
                    // Values are parsed from their text; a missing, null or non-numeric property
                    // leaves 0, and the filter below drops pairs with either side below 1.
                    int.TryParse(t.GetProperty("API_ID")?.GetValue(s)?.ToString(), out var apiId);
                    int.TryParse(idObj?.ToString(), out var suggestionId);
                    return (ApiId: apiId, SuggestionId: suggestionId);
                })
                .Where(x => x.ApiId > 0 && x.SuggestionId > 0)
                .Distinct()
                .ToList();

            // Distinct removes only identical pairs; if one key arrives with two API ids, both
            // pairs join the same row and SQL Server decides which value it keeps.
            if (suggestionList.Count == 0) return;

            // One UPDATE joins a VALUES list of (API_ID, key) pairs, e.g. [(900,42),(901,43)]
            // gives VALUES (900,42),(901,43). Each matched SUGGESTIONS row gets its remote id and
            // has NEW_SENT and DATA_CHANGED set to 0.
            var query = $@"
UPDATE dbo.SUGGESTIONS
   SET API_ID = newVal.API_ID,
       NEW_SENT = 0,
       DATA_CHANGED = 0
FROM dbo.SUGGESTIONS s
JOIN (
    VALUES {string.Join(",", suggestionList.Select(x => $"({x.ApiId},{x.SuggestionId})"))}) AS newVal(API_ID, _key)
  ON s.AUTOKEY = newVal._key;";

            await SqlHelper.ExecuteNonQueryAsync(query);
        }

        /// <summary>
        /// Updates the Notices table in the local SQL SERVER.
        /// </summary>
        public async Task UpdateNoticesAPIAndResetDataChanged(IEnumerable<object> updatedNotices)
        {
            // Same shape as the suggestion update, keyed by Notice__key or else Notice_ID.
            if (updatedNotices is null) return;

            // Enumerate exactly once
            var noticeList = updatedNotices
                .Where(n => n is not null)
                .Select(n =>
                {
                    var t = n.GetType();
                    var keyObj = t.GetProperty("Notice__key")?.GetValue(n) ?? t.GetProperty("Notice_ID")?.GetValue(n);
                    int.TryParse(t.GetProperty("API_ID")?.GetValue(n)?.ToString(), out var apiId);
                    int.TryParse(keyObj?.ToString(), out var noticeKey);
                    return (ApiId: apiId, NoticeKey: noticeKey);
                })
                .Where(x => x.ApiId > 0 && x.NoticeKey > 0)
                .Distinct()
                .ToList();

            if (noticeList.Count == 0) return;

            // E.g. a reply row with API_ID 300 and Notice_ID 5 becomes (300,5), which sets NOTICE
            // 5's API_ID to 300 and its NEW_SENT and DATA_CHANGED to 0.
            var query = $@"
UPDATE dbo.NOTICE
   SET API_ID = newVal.API_ID,
       NEW_SENT = 0,
       DATA_CHANGED = 0
FROM dbo.NOTICE n
JOIN (
    VALUES {string.Join(",", noticeList.Select(x => $"({x.ApiId},{x.NoticeKey})"))}) AS newVal(API_ID, _key)
  ON n.Notice__key = newVal._key;";

            await SqlHelper.ExecuteNonQueryAsync(query);
        }

        /// <summary>
        /// Updates the Notice_Employees table in the local SQL SERVER.
        /// </summary>
        public async Task UpdateNoticeEmployeesAPIAndResetDataChanged(IEnumerable<object> updatedNoticeEmployees)
        {
            // Unlike the two methods above, values are pattern-matched, not parsed. API_ID must
            // hold a boxed long, and the local key comes from an id property that must also be a
            // long; otherwise that row gives 0 and is filtered out.
            if (updatedNoticeEmployees is null) return;

            var updateRows =
                updatedNoticeEmployees
                    .Select(n =>
                    {
                        if (n is null) return (0, 0, (long?)null);

                        var t = n.GetType();
                        var apiObj = t.GetProperty("API_ID")?.GetValue(n);
                        if (apiObj is not long apiLong) return (0, 0, (long?)null);

                        var localAutokeyObj = t.GetProperty("id")?.GetValue(n);
                        var localNoticeId = localAutokeyObj is long v ? v : 0;

                        // The long API id is cast to int for the VALUES list.
                        return ((int)apiLong, localNoticeId, (long?)null);
                    })
                    .Where(x => x.Item1 > 0 && x.Item2 > 0)
                    .Distinct()
                    .ToList();

            if (updateRows.Count == 0) return;

            var valuesSql = string.Join(",", updateRows.Select(r => $"({r.Item1},{r.Item2})"));
            // The join uses NOTICE_key alone, so every NOTICE_EMPLOYEE row under a given notice
            // key gets the same API_ID and has NEW_SENT and DATA_CHANGED cleared, e.g. (700,5)
            // updates all employee rows of notice 5.
            var sql = $@"
UPDATE ne
    SET ne.API_ID = v.ApiID,
        ne.NEW_SENT = 0,
        ne.DATA_CHANGED = 0
FROM dbo.NOTICE_EMPLOYEE AS ne
JOIN (VALUES {valuesSql})
    AS v(ApiID, NoticeID)
  ON ne.NOTICE_key = v.NoticeID;";

            await SqlHelper.ExecuteNonQueryAsync(sql);
        }

        /// <summary>
        /// Inserts or updates notices into the Notices, Notice_Employees, and Notice_Attachments tables.
        /// </summary>
        public async Task SyncNoticesAndEmployees(IEnumerable<object> newOrUpdatedNoticesData)
        {
            // Posts notices as one T-SQL batch run through the API's /querysql endpoint; an empty
            // input returns before anything is built.
            if (newOrUpdatedNoticesData == null || !newOrUpdatedNoticesData.Any())
                return;

            // NoticeDto must be a table type in the database that runs the batch, holding at least
            // these eleven columns for the INSERT to run.
            var sqlQuery = @"
DECLARE @Input NoticeDto;
INSERT INTO @Input (Notice_ID,Notice_No,Notice_Type,Notice_Reason,Details,Hide_Notice,Noti_From,Noti_Date,Noti_Time,User_Status,Noti_Author)
VALUES ";


            foreach (var newOrUpdatedNotice in newOrUpdatedNoticesData)
            {
                var noticeId = 0;
                // A Notice_ID property of any type enables the read. Without one the row is sent
                // with Notice_ID 0, and a value below 1 is also sent as 0.
                var keyProp = newOrUpdatedNotice.GetType().GetProperty("Notice_ID");
                var keyPropName = keyProp?.PropertyType.ToString();
                if (!string.IsNullOrWhiteSpace(keyPropName))
                {
                    noticeId = Convert.ToInt32(newOrUpdatedNotice.GetType().GetProperty("Notice_ID")?.GetValue(newOrUpdatedNotice, null));
                    if (noticeId < 1)
                    {
                        noticeId = 0;
                    }
                }

                // Convert values safely
                var valuesSql = $@"
({noticeId},'{EscapeSqlText(newOrUpdatedNotice.GetType().GetProperty("Notice_No")?.GetValue(newOrUpdatedNotice, null))}',
'{EscapeSqlText(newOrUpdatedNotice.GetType().GetProperty("Notice_Type")?.GetValue(newOrUpdatedNotice, null))}',
'{EscapeSqlText(newOrUpdatedNotice.GetType().GetProperty("Notice_Reason")?.GetValue(newOrUpdatedNotice, null))}',
'{EscapeSqlText(newOrUpdatedNotice.GetType().GetProperty("Details")?.GetValue(newOrUpdatedNotice, null))}',
{(Convert.ToInt32(newOrUpdatedNotice.GetType().GetProperty("Hide_Notice")?.GetValue(newOrUpdatedNotice, null)))},
'{EscapeSqlText(newOrUpdatedNotice.GetType().GetProperty("Noti_From")?.GetValue(newOrUpdatedNotice, null))}',
'{Convert.ToDateTime(newOrUpdatedNotice.GetType().GetProperty("Noti_Date")?.GetValue(newOrUpdatedNotice, null)):yyyy-MM-dd}',
'{EscapeSqlText((string)newOrUpdatedNotice.GetType().GetProperty("Noti_Time")?.GetValue(newOrUpdatedNotice, null))}',
'{EscapeSqlText(newOrUpdatedNotice.GetType().GetProperty("User_Status")?.GetValue(newOrUpdatedNotice, null))}',
'{EscapeSqlText(newOrUpdatedNotice.GetType().GetProperty("Noti_Author")?.GetValue(newOrUpdatedNotice, null))}'
)";

                // Append comma for multi-row VALUES clause
                sqlQuery += valuesSql + ",";

            }

            // Remove trailing comma
            sqlQuery = sqlQuery.TrimEnd(',') + ";";


            // The MERGE matches remote rows by Notice_ID, not API id: an existing Notice_ID is
            // overwritten, any other is inserted. OUTPUT collects each remote id with its
            // Notice_ID, and the UPDATE writes them into dbo.NOTICE of the database running the
            // batch. NEW_SENT takes the pre-update DATA_CHANGED, because SET expressions read the
            // old row values. The final SELECT returns @Result as the reply.
            sqlQuery += @"
DECLARE @Result TABLE (NoticeID int, Notice_ID int);
MERGE dbo.PERFORMMANAGE_Notices AS p
USING @Input AS i ON p.Notice_ID = i.Notice_ID
WHEN MATCHED THEN UPDATE SET Notice_No = i.Notice_No, Notice_Type = i.Notice_Type, Notice_Reason = i.Notice_Reason, Details = i.Details, Hide_Notice = i.Hide_Notice,
    Noti_From = i.Noti_From, Noti_Date = i.Noti_Date, Noti_Time = i.Noti_Time, User_Status = i.User_Status, Noti_Author = i.Noti_Author
WHEN NOT MATCHED THEN INSERT (Notice_ID,Notice_No,Notice_Type,Notice_Reason,Details,Hide_Notice,Noti_From,Noti_Date,Noti_Time,User_Status,Noti_Author)
    VALUES (i.Notice_ID,i.Notice_No,i.Notice_Type,i.Notice_Reason,i.Details,i.Hide_Notice,i.Noti_From,i.Noti_Date,i.Noti_Time,i.User_Status,i.Noti_Author)
OUTPUT inserted.id, inserted.Notice_ID INTO @Result;
UPDATE n
    SET n.API_ID = r.NoticeID,
        n.NEW_SENT = n.DATA_CHANGED,
        n.DATA_CHANGED = 0,
        n.UploadedOn = GETDATE()
FROM dbo.NOTICE AS n
INNER JOIN @Result AS r ON n.Notice__key = r.Notice_ID;
SELECT * FROM @Result;";



            try
            {
                // writeFullError is passed for this call; the second query below counts every
                // remote notice id after the merge, only for the summary text.
                var response = await ApiHelper.QueryAsync<ApiIdResponse>(
                                 CommonData.LocalUri + "/querysql", sqlQuery, writeFullError: true);

                    var completeResp = await ApiHelper.QueryAsync<ApiIdResponse>(CommonData.LocalUri + "/querysql", "SELECT DISTINCT id AS API_ID from dbo.PERFORMMANAGE_Notices WHERE id > 0");

                // A null or empty reply is the failure path, logged with the full script as
                // payload.
                if (response is not null && response.Count != 0)
                {
                    // Local NOTICE rows are updated from the reply first; the reset call below
                    // receives only rows with a positive API_ID.
                    await UpdateNoticesAPIAndResetDataChanged(response.Cast<object>().ToList());
                    var validResponses = response.Where(x => x.API_ID > 0).ToList();
                    if (validResponses.Any())
                    {
                        ResetOriginalAPIKeyAfterNoticeSent(validResponses.Cast<object>().ToList());
                    }

                        int completeCount = completeResp.Count;
                    // E.g. 3 reply rows from 4 sent notices with 120 remote ids reads '3/4
                    // affected on this sync; 120 items now ready on production platform'.
                    txtSummary.Text = $"✅ Notices synced successfully! {response.Count}/{newOrUpdatedNoticesData.Count()} affected on this sync; {completeCount} items now ready on production platform";
                    txtResult.Text = $"✅ Notices synced successfully! {response.Count}/{newOrUpdatedNoticesData.Count()} affected on this sync; {completeCount} items now ready on production platform";

                    await LogError("INFO",
                        $"✅ Notices synced successfully! {response.Count}/{newOrUpdatedNoticesData.Count()} affected on this sync; {completeCount} items now ready on production platform",
                        sqlQuery);

                    return;
                }

                // Passing the script as payload also makes it the payload that LogError attaches
                // to later calls without one.
                await LogError("NOTICE_SYNC_CLIENT_ERROR",
                    @"API returned empty response, HTTP status non-success (if previusly failed, it is now tried again), endpoint invalid",
                    sqlQuery);

                txtSummary.Text = $"❌ Notices update failed (verify read/write permissions to API).";
                txtResult.Text = $"❌ Notices update failed (verify read/write permissions to API).";
            }
            catch (Exception ex)
            {
                // No payload is passed, so LogError attaches whatever payload was last logged,
                // which may come from an earlier operation.
                await LogError("NOTICE_SYNC_ERROR", ex.Message);

                txtSummary.Text = $"❌ Notices sync error: {ex.Message}";
                txtResult.Text = $"❌ Notices sync error: {ex.Message}";
            }
        }

        /// <summary>
        /// Inserts or updates notices into the Notices, Notice_Employees, and Notice_Attachments tables.
        /// </summary>
        public async Task SyncNoticeEmployees(IEnumerable<object> newOrUpdatedNoticesEmployeesData)
        {
            // Start SQL with a multi-row VALUES clause
            var sql = @"
DECLARE @Input NoticeEmployeeDto;
INSERT INTO @Input
(
    API_ID,
    Notice_Employee_ID,
    Notice_ID,
    EmployeeNumber,
    Is_Read,
    Delivered,
    Read_Date,
    Read_Time
)
VALUES ";

            // Builds the same kind of batch for notice-employee rows against the NoticeEmployeeDto
            // table type; the input is enumerated here and again by Count() for the messages.
            foreach (object newOrUpdatedNoticeEmployee in newOrUpdatedNoticesEmployeesData)
            {
                var apiId = 0;

                // API_ID is read like Notice_ID in the notice method: missing, null or below 1
                // becomes 0, and a 0 is inserted by the MERGE unless a remote row has id 0.
                var apiIdProp = newOrUpdatedNoticeEmployee.GetType().GetProperty("API_ID");
                var propName = apiIdProp?.PropertyType.ToString();
                if (!string.IsNullOrWhiteSpace(propName))
                {
                    apiId = Convert.ToInt32(newOrUpdatedNoticeEmployee.GetType().GetProperty("API_ID")?.GetValue(newOrUpdatedNoticeEmployee, null));
                    if (apiId < 1)
                    {
                        apiId = 0;
                    }
                }

                var noticeId = 0;

                var noticeIdProp = newOrUpdatedNoticeEmployee.GetType().GetProperty("Notice_ID");
                var noticeIdName = noticeIdProp?.PropertyType.ToString();
                if (!string.IsNullOrWhiteSpace(noticeIdName))
                {
                    noticeId = Convert.ToInt32(newOrUpdatedNoticeEmployee.GetType().GetProperty("Notice_ID")?.GetValue(newOrUpdatedNoticeEmployee, null));
                    if (noticeId < 1)
                    {
                        noticeId = 0;
                    }
                }

                // A missing or null EmployeeKey becomes an empty string. A string longer than 50
                // characters keeps its first 50, fitting the nvarchar(50) EmployeeNumber column of
                // @Result, while non-string values pass through unchanged.
                var employeeKeyParam = newOrUpdatedNoticeEmployee.GetType().GetProperty("EmployeeKey")?.GetValue(newOrUpdatedNoticeEmployee, null) ?? "";
                if (employeeKeyParam is string eStr && eStr.Length > 50)
                {
                    eStr = eStr[..50];
                    employeeKeyParam = eStr;
                }

                // Define the row values
                var valuesSql = $@"
({apiId},{Convert.ToInt32(newOrUpdatedNoticeEmployee.GetType().GetProperty("Melreria_id")?.GetValue(newOrUpdatedNoticeEmployee, null))},{noticeId},'{EscapeSqlText(employeeKeyParam)}',{(Convert.ToInt32(newOrUpdatedNoticeEmployee.GetType().GetProperty("Is_Read")?.GetValue(newOrUpdatedNoticeEmployee, null)))},{(Convert.ToInt32(newOrUpdatedNoticeEmployee.GetType().GetProperty("Delivered")?.GetValue(newOrUpdatedNoticeEmployee, null)))},'{Convert.ToDateTime(newOrUpdatedNoticeEmployee.GetType().GetProperty("Read_Date")?.GetValue(newOrUpdatedNoticeEmployee, null)):yyyy-MM-dd}','{EscapeSqlText(newOrUpdatedNoticeEmployee.GetType().GetProperty("Read_Time")?.GetValue(newOrUpdatedNoticeEmployee, null))}')";

                // Rows are separated by newline and comma, and TrimEnd drops the last comma. The
                // appended MERGE matches remote rows by id: a matched row only has its read and
                // delivery fields updated, an unmatched one is inserted. The local-side UPDATE
                // joins on NOTICE_key and EMPLOYEEPK against the inserted Empl_No.
                sql += "\n" + valuesSql + ",";

            }

            // Remove trailing comma
            sql = sql.TrimEnd(',') + ";";

            // Append final UPDATE + SELECT
            sql += @"
DECLARE @Result TABLE (NoticeID int, Notice_ID int, EmployeeNumber nvarchar(50));
MERGE dbo.PERFORMMANAGE_Notice_Employees AS p
USING @Input AS i ON p.id = i.API_ID
WHEN MATCHED THEN UPDATE SET Is_Read = i.Is_Read, Delivered = i.Delivered, Read_Date = i.Read_Date, Read_Time = i.Read_Time
WHEN NOT MATCHED THEN INSERT (Notice_Employee_ID, Notice_ID, Empl_No, Is_Read, Delivered, Read_Date, Read_Time)
    VALUES (i.Notice_Employee_ID, i.Notice_ID, i.EmployeeNumber, i.Is_Read, i.Delivered, i.Read_Date, i.Read_Time)
OUTPUT inserted.id, inserted.Notice_ID, inserted.Empl_No INTO @Result;
UPDATE n
    SET n.API_ID = r.NoticeID,
        n.NEW_SENT = n.DATA_CHANGED,
        n.DATA_CHANGED = 0,
        n.UploadedOn = GETDATE()
FROM dbo.NOTICE_EMPLOYEE AS n
INNER JOIN @Result AS r ON n.NOTICE_key = r.Notice_ID AND n.EMPLOYEEPK = r.EmployeeNumber;
SELECT * FROM @Result;";


            // Execute the POST request
            try
            {
                var response = await ApiHelper.QueryAsync<ApiIdResponse>(
                                   CommonData.LocalUri + "/querysql", sql, writeFullError: true);

                // Used only for the count in the summary text; it is fetched before the reply is
                // checked.
                var completeResp = await ApiHelper.QueryAsync<ApiIdResponse>(CommonData.LocalUri + "/querysql", "SELECT DISTINCT id AS API_ID from dbo.PERFORMMANAGE_Notice_Employees WHERE id > 0");


                // As with notices, a null or empty reply is the failure path.
                if (response is not null && response.Count != 0)
                {
                    // The reply goes to UpdateNoticeEmployeesAPIAndResetDataChanged, which keeps
                    // only rows whose API_ID is a long and whose id property is a positive long.
                    await UpdateNoticeEmployeesAPIAndResetDataChanged(response.Cast<object>().ToList());
                    var validResponses = response.Where(x => x.API_ID > 0).ToList();
                    if (validResponses.Any())
                    {
                        ResetOriginalAPIKeyAfterNoticeEmployeesSent(validResponses.Cast<object>().ToList());
                    }


                    int completeCount = completeResp.Count;
                    txtSummary.Text = $"✅ Notice Employee synced successfully! {response.Count}/{newOrUpdatedNoticesEmployeesData.Count()} affected on this sync; {completeCount} items now ready on production platform";
                    txtResult.Text = $"✅ Notice Employee synced successfully! {response.Count}/{newOrUpdatedNoticesEmployeesData.Count()} affected on this sync; {completeCount} items now ready on production platform";

                    await LogError("INFO",
                        $"✅ Notices Employee synced successfully! {response.Count}/{newOrUpdatedNoticesEmployeesData.Count()} affected on this sync; {completeCount} items now ready on production platform",
                        sql);

                    return;
                }


                await LogError("NOTICE_EMPLOYEES_SYNC_CLIENT_ERROR",
                    @"API returned empty response, HTTP status non-success (if previusly failed, it is now tried again), endpoint invalid",
                    sql);

                txtSummary.Text = $"❌ Notices Employees update failed (verify read/write permissions to API).";
                txtResult.Text = $"❌ Notices Employee update failed (verify read/write permissions to API).";

            }
            catch (Exception ex)
            {

                await LogError("NOTICE_EMPLOYEES_SYNC_ERROR", ex.Message);

                txtSummary.Text = $"❌ Notices Employee sync error: {ex.Message}";
                txtResult.Text = $"❌ Notices Employee sync error: {ex.Message}";
            }
        }

        /// <summary>
        /// Inserts or updates suggestions and their attachments to the API.
        /// </summary>
        public async Task SyncSuggestions(List<Suggestion> suggestionList, Suggestion suggestionEntry, bool isEdit, SyncMode mode, bool inCoreface = false)
        {
            // Builds one JSON batch for the given suggestions and posts it to
            // /querysql/load-repeated-structure. Each row that does not throw goes into Sent with
            // its generated SQL, into unSent as a snapshot, or is skipped by the employee guard.
            // The debug folder is created first; CreateDirectory does nothing when it exists.
            string debugDir = Path.Combine(CommonData.AppDataFolder, "debug");
            Directory.CreateDirectory(debugDir);

            var suggestions = suggestionList;
            // A null or empty list falls back to the single suggestionEntry; with neither, nothing
            // is sent.
            if (suggestions == null || suggestions.Count < 1)
            {
                if (suggestionEntry != null)
                {
                    suggestions = new List<Suggestion>
                    {
                        suggestionEntry
                    };
                }
                else
                {
                    return;
                }
            }

            try
            {
                // Runtime-safe detection for the optional SUGG_TYPE column.
                string sugTypeNameCol = (await GetTableColumnTypeAsync("dbo.SUGGESTIONS", "SUGG_TYPE"))!;
                // GetTableColumnTypeAsync returns null when dbo.SUGGESTIONS has no SUGG_TYPE
                // column, so this flag is false there and every row is posted as a compliment.
                bool sugTypeExists = sugTypeNameCol != null;

                JArray suggestionArray = new JArray();
                JArray unsentSyncResult = new JArray();

                int insertCount = 0, updateCount = 0;

                // Rows are handled one at a time; each awaits the employee map resolver and up to
                // two SUGG_TYPE reads, and each read runs two local queries.
                foreach (var suggestion in suggestions)
                {
                    // Start capturing a deep, non-null snapshot
                    var snapshot = NormalizeSnapshotStrings(
                        JsonHelper.DeepNonNullWithPath(suggestion, pathLimit: 10) as JObject
                        ?? new JObject()
                    );

                    // Normalize the outlier field
                    if (snapshot.TryGetValue("SuggestionCategory", out var catTok) &&
                        (catTok.Type == JTokenType.Null ||
                         (catTok.Type == JTokenType.String && string.IsNullOrWhiteSpace(catTok.Value<string>()))))
                    {
                        // An empty or whitespace category becomes JSON null, so categoryVal below
                        // is null rather than an empty string.
                        snapshot["SuggestionCategory"] = JValue.CreateNull();
                    }

                    // A row already marked isUploading is not posted again; its snapshot goes into
                    // unSent.
                    if (suggestion.isUploading.GetValueOrDefault() == true)
                    {
                        unsentSyncResult.Add(snapshot);
                        continue;
                    }

                    // Pause and cancellation are checked per row. Rows already added to Sent stay
                    // there and the remaining ones move to unSent, and the post below still runs
                    // unless every row ended in unSent.
                    if (_sendProgressMode == SendProgressMode.Paused ||
                        _sendCts.IsCancellationRequested ||
                        SendOrchestration.ShouldHaltSending(btnDownloadData, this._cts))
                    {
                        unsentSyncResult.Add(snapshot);
                        continue;
                    }

                    // ---------- mapping with CapturedMap ----------
                    var categoryVal = snapshot["SuggestionCategory"]?.Type == JTokenType.Null ? null : snapshot["SuggestionCategory"];
                    var employeeNumVal = snapshot["Employee"];
                    var payloadEmployeeKeyVal = snapshot["EmployeeKey"];

                    // Choose best candidate by mode, then validate; otherwise fallback from PROSE[SUGGESTIONS] by key card.
                    var picked = await SuggestionSyncMapResolver.ResolveEmployeeMapAsync(
                        employeeNumVal,
                        payloadEmployeeKeyVal,
                        suggestion.Employee,
                        suggestion.EmployeeKey,
                        localKey: null,
                        suggestion.AUTOKEY,
                        SuggestionSyncMapResolver.AnchorSource.Suggestion);

                    // The row is skipped when the resolver returns no JSON object, or an object
                    // with neither EmployeeNo nor EmployeeKey; skipped rows are in neither Sent
                    // nor unSent.
                    if (picked.Employee is not JObject map ||
                        (map["EmployeeNo"] == null || map["EmployeeNo"].Type == JTokenType.Null) &&
                        (map["EmployeeKey"] == null || map["EmployeeKey"].Type == JTokenType.Null))
                    {
                        await LogError(
                            "SUGGESTIONS_POST_GUARD_FILTER",
                            $"SKIPPED suggestion Suggestions_ID={suggestion.Suggestions_ID}, EmployeeKey={suggestion.EmployeeKey} — verified map null (no employee key, employee number, nor map)."
                        );

                        UpdateSummaryResult(
                            $"SKIPPED suggestion Suggestions_ID={suggestion.Suggestions_ID}, EmployeeKey={suggestion.EmployeeKey} — verified map null (no employee key, employee number, nor map)."
                        );

                        continue;
                    }

                    var capturedMap = CapturedMap.FromJObject(map);
                    var suggestionText = suggestion.SUGGESTION;
                    // The note in the signature values is cut to 500 characters; the feedback
                    // field of the post body carries the full text.
                    if (suggestionText.Length > 500)
                    {
                        suggestionText = suggestionText[..500];
                    }

                    // The first element is the whole suggestion as JSON, the second the named
                    // values. SUGG_TYPE true gives 'Complaint', false gives 'Compliment', and a
                    // missing column or non-bool value gives an empty string. ApplySignatures gets
                    // both with the user-defined POST map from settings, and its first element
                    // becomes the signatures field.
                    var signatureValuesList = new JArray
                    {
                        JToken.Parse(JsonConvert.SerializeObject(suggestion)),
                        new JObject
                        {
                            ["SuggestionsId"] = suggestion.Suggestions_ID,
                            ["EmployeeKey"] = suggestion.EmployeeKey,
                            ["Employee"] = suggestion.Employee,
                            ["sugType"] = (await GetTableColumnValueAsync(suggestion.GetType(), suggestion, "SUGG_TYPE")) is bool b ? (b ? "Complaint" : "Compliment") : "",
                            ["CategoryId"] = categoryVal,
                            ["Note"] = suggestionText,
                            ["CompanyCode"] = capturedMap.CompanyCode,
                            ["EmployeeNo"] = capturedMap.EmployeeNo,
                            ["apiMapKey"] = capturedMap.EmployeeKey
                        }
                    };

                    // EmployeeNo must parse as an int; otherwise int.Parse throws and the outer
                    // catch ends the whole call, so no row of this batch is posted.
                    var empId = int.Parse(capturedMap.EmployeeNo);

                    // Use per-row SUGG_TYPE if present, default false
                    bool isComplaint = false;
                    // SUGG_TYPE is read again for the subject and feedback_type; only a stored
                    // true marks a complaint.
                    if (sugTypeExists)
                    {
                        isComplaint = await GetTableColumnValueAsync(suggestion.GetType(), suggestion, "SUGG_TYPE") is true;
                    }

                    // Prefer the dynamic destination explicitly requested by the user (e.g. "International")
                    string destinationDep = suggestion.Department ?? singleSelectedDepartment ?? "International";

                    // full_name and employee_full_name both take the FirstName of the first
                    // job-details entry with this employee number, or null when none matches;
                    // envphase follows CommonData.DebugMode.
                    var postObj = new JObject
                    {
                        ["full_name"]  = CommonData.JobDetailsItemSource?.FirstOrDefault(j => j.EmployeeNo == empId)?.FirstName,
                        ["department"] = destinationDep,
                        ["subject"] = isComplaint ? "Complaint from employee" : "Suggestion from employee",
                        ["feedback"] = suggestion.SUGGESTION,
                        ["feedback_type"] = isComplaint ? "Complaint" : "Compliment",
                        ["category"] = suggestion.SuggestionCategory,
                        ["employee_number"] = capturedMap.EmployeeNo,
                        ["is_anonymous"] = 0,
                        ["envphase"] = CommonData.DebugMode ? "STAGING" : "LIVE",
                        ["DB_NAME"] = CommonData.DatabaseName,
                        ["employee_full_name"] = CommonData.JobDetailsItemSource?.FirstOrDefault(j => j.EmployeeNo == empId)?.FirstName,
                        ["employee_full_name_delimiter"] = "firstname|middlename|lastname",                        
                        ["signatures"] = JSONMapper.ApplySignatures(signatureValuesList, CommonData.Settings.UserDefinedPOSTMapBody)[0],
                    };

                    // ==========================================================
                    // Clear IDs BEFORE building SQL scripts
                    // ==========================================================
                    var workAssignmentFilter = new[] { "id", "Employee_No", "Created_By", "Created_On" };
                    // The employee map without its id, Employee_No, Created_By and Created_On
                    // becomes the single row of the work-assignment insert; a null result throws
                    // into the outer catch and ends the batch.
                    var cleaned = JsonHelper.WithoutProps(map, workAssignmentFilter) as JObject;
                    if (cleaned is null) throw new InvalidOperationException("Failed to clean employee map.");

                    var users = new JArray(cleaned);

                    var dataArray = new JArray(postObj);
                    // ==========================================================

                    // PROCSUGGESTIONS Values
                    var procSQLScript = JSONMapper.Json2Sql(dataArray, "PROSE", "SUGGESTIONS", new[] { "Suggestions_ID" });
                    // The semicolon closes the generated statement; a Json2Sql failure is still
                    // detected further down by its leading '; Error generating SQL' text.
                    procSQLScript += ";";

                    // Pre-row migration for PERFORMMANAGE_USER_WorkAssignments to deduplicate and index
                    var workAssignmentsMigrationSql = $@"
/* Migrate PERFORMMANAGE_USER_WorkAssignments to support ON CONFLICT by deduplicating duplicates created by multiple instances */
IF EXISTS (SELECT 1 FROM sys.tables WHERE name='PERFORMMANAGE_USER_WorkAssignments' AND schema_id=SCHEMA_ID('dbo')) 
BEGIN
    -- Step 1: Deduplicate existing rows on EMPLOYEE_NO, WAkey, Company_Code by retaining only the row with maximum or minimum ID
    ;WITH dup AS (
        SELECT Employee_No, Company_Code, WAkey, MIN(id) AS keep_id
        FROM dbo.PERFORMMANAGE_USER_WorkAssignments
        GROUP BY Employee_No, Company_Code, WAkey
        HAVING COUNT(*) > 1
    )
    DELETE wa
    FROM dbo.PERFORMMANAGE_USER_WorkAssignments wa
    JOIN dup ON dup.Employee_No = wa.Employee_No
           AND (dup.Company_Code = wa.Company_Code OR (dup.Company_Code IS NULL AND wa.Company_Code IS NULL))
           AND dup.WAkey = wa.WAkey
    WHERE wa.id <> dup.keep_id;

    -- Step 2: Ensure the required uniqueness constraint exists
    IF NOT EXISTS (
        SELECT 1 FROM sys.indexes
        WHERE name = 'UQ_PERFORMMANAGE_USER_WorkAssignments_Employee_No_Company_Code_WAkey'
          AND object_id = OBJECT_ID('dbo.PERFORMMANAGE_USER_WorkAssignments')
    )
    BEGIN
        ALTER TABLE dbo.PERFORMMANAGE_USER_WorkAssignments
        ADD CONSTRAINT UQ_PERFORMMANAGE_USER_WorkAssignments_Employee_No_Company_Code_WAkey
        UNIQUE (Employee_No, Company_Code, WAkey);
    END
END;";
                    // The migration runs ahead of every work-assignment insert. It keeps the
                    // lowest id of each (Employee_No, Company_Code, WAkey) group, treating two
                    // NULL company codes as equal, e.g. ids 3, 8 and 11 leave 3. It then adds the
                    // unique constraint if it is missing.
                    var workAssignmentsSql = workAssignmentsMigrationSql + "\n" + JSONMapper.Json2Sql(users, "PROSE" , "PERFORMMANAGE_USER_WorkAssignments", new[] { "id", "UserID", "API_ID", "_key" }) + ";";

                    // PERFORMMANAGE_Suggestions
                    var postDataArray = new JArray(postObj);
                    // isEdit applies to every row of the call; an edit adds Employee_No,
                    // CompanyCode, Suggestion_ID and API_ID to the posted data row.
                    if (isEdit)
                    {
                        updateCount++;
                        postDataArray[0]["Employee_No"] = capturedMap.EmployeeNo;
                        postDataArray[0]["CompanyCode"] = capturedMap.CompanyCode;
                        postDataArray[0]["Suggestion_ID"] = suggestion.Suggestions_ID;
                        postDataArray[0]["API_ID"] = suggestion.API_ID;
                    }
                    else
                    {
                        insertCount++;
                    }

                    // Rows whose proc script failed are logged and moved to unSent, after having
                    // been counted as inserts or updates above.
                    if (procSQLScript.StartsWith("; Error generating SQL"))
                    {
                        await LogError("SQL_SUGGESTIONS_CLIENT_ERROR", procSQLScript);

                        unsentSyncResult.Add(snapshot);
                        continue;
                    }

                    // Each Sent entry carries both SQL scripts and the data row; Ids holds this
                    // suggestion's id as text, e.g. '42'.
                    suggestionArray.Add(new JObject
                    {
                        ["procSQL"] = procSQLScript,
                        ["Ids"] = string.Join(",", new JArray { suggestion.Suggestions_ID }),
                        ["insertSQL"] = workAssignmentsSql,
                        ["data"] = postDataArray
                    });

                }

                // Returns without posting only when every row went to unSent; if some rows were
                // skipped by the employee guard and the rest went to unSent, an empty Sent list is
                // still posted.
                if (unsentSyncResult.Count == suggestions.Count)
                {
                    if (mode == SyncMode.Full)
                        txtResult.Text = "⚠️ No suggestions to commit.";
                    else if (mode == SyncMode.RetryFailed)
                        txtResult.Text = "⚠️ No failed suggestions to retry.";
                    else
                        txtResult.Text = "⚠️ No suggestions to sync.";
                    return;
                }

                // Every input suggestion with a positive id is marked isUploading before the POST,
                // including rows put into unSent, e.g. ids 42 and 43 give 'IN (42,43)'. On a later
                // run, the loop above moves rows read with this mark straight to unSent.
                var updatableIds = suggestions.Select(a => a.Suggestions_ID.GetValueOrDefault()).Where(id => id > 0).ToList();
                var idParams = string.Join(",", updatableIds);

                if (updatableIds.Count > 0)
                {
                    // Emit staging markers before POST so retry logic can select only true pending rows.
                    await SqlHelper.ExecuteNonQueryAsync(
                        $"UPDATE dbo.SUGGESTIONS SET isUploading = 1 WHERE AUTOKEY IN ({idParams})");
                }

                var postPayload = new
                {
                    Sent = suggestionArray,
                    unSent = unsentSyncResult
                };

                // JSON debug output
                var json = JsonConvert.SerializeObject(postPayload, Newtonsoft.Json.Formatting.Indented);
                // The payload is logged, which also makes it the payload LogError remembers, and
                // is written under the debug folder as suggestion_post_payload_ plus a
                // yyyyMMddHHmmssfff timestamp.
                await LogError("POST_PAYLOAD", json, json);
                var filePath = Path.Combine(debugDir, $"suggestion_post_payload_{DateTime.Now:yyyyMMddHHmmssfff}.json");
                await File.WriteAllTextAsync(filePath, json);

                // The anonymous object with Sent and unSent is the request body; the reply is read
                // as SuggestionIdResponse rows.
                var response = await ApiHelper.QueryAsync<SuggestionIdResponse>(
                                 CommonData.LocalUri + "/querysql/load-repeated-structure", postPayload, writeFullError: true);

                // Audit trail: insert HTTP response log with ACTUAL response
                string actualJson;
                try
                {
                    if (response is not null)
                        actualJson = JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented);
                    else
                        actualJson = "NO RESPONSE";
                }
                catch (Exception ser)
                {
                    // A reply that cannot be serialized is logged as a quoted error text instead.
                    actualJson = $"\"Error_serializing_object_({ser.Message})\"";
                }

                await LogError("API_RESPONSE_PAYLOAD", actualJson, actualJson);

                // Reply rows are matched against the whole input list, including rows put into
                // unSent; unmatched rows are dropped and missing ids are filled from the matching
                // suggestion.
                if (response is not null)
                    response = (await ReconcileSuggestionsWithApiAsync(suggestions, response, mode)).ToList();

                // Any non-null reply, even one with no rows, takes the success path; the failure
                // text below is reached only when the API returns null.
                if (response is not null && response.Count >= 0)
                {
                    // Local rows are updated first, clearing DATA_CHANGED. Only rows with both ids
                    // positive go on to the key reset, whose database work runs without being
                    // awaited.
                    await UpdateSuggestionAPIAndResetDataChanged(response.Cast<object>().ToList());
                    var validResponses = response.Where(x => x.API_ID > 0 && x.Suggestion_ID > 0).ToList();

                    if (validResponses.Any())
                    {
                        ResetOriginalAPIKeyAfterSuggestionSent(validResponses.Cast<object>().ToList());
                    }


                    // The first figure compares confirmed rows with every input row, e.g. 3/5. The
                    // last figure is insertCount + updateCount, which includes rows whose proc
                    // script failed.
                    txtSummary.Text = $"✅ Suggestions synced successfully! {validResponses.Count}/{suggestions.Count} affected on this sync; {insertCount + updateCount} now ready on production platform";
                    txtResult.Text = $"✅ Suggestions synced successfully! {validResponses.Count}/{suggestions.Count} affected on this sync; {insertCount + updateCount} now ready on production platform";

                    await LogError("INFO",
                        $"✅ Suggestions synced successfully! {validResponses.Count}/{suggestions.Count} affected on this sync; {insertCount + updateCount} now ready on production platform",
                        json);

                    return;
                }

                txtResult.Text = $"❌ Suggestions sync failed: (check write permissions or empl_no linkage to user profile)";

                await LogError("SUGGESTIONS_SYNC_CLIENT_ERROR",
                    @"Unknown error, API returned empty response, HTTP status non-success (if previusly failed, it is now tried again), endpoint invalid",
                    json);

            }

            catch (Exception ex)
            {
                // Any exception from the steps above, including a non-integer employee number,
                // ends here; rows marked isUploading before the throw stay marked.
                txtSummary.Text = $"❌ Error: {ex.Message}";
                txtResult.Text = $"❌  {ex.Message}";

                await LogError("SUGGESTIONS_SYNC_ERROR", ex.Message, null);

            }

        }

        private void ResetOriginalAPIKeyAfterNoticeSent(IEnumerable<object> patchedAPIIds)
        {
            var originalKeys = patchedAPIIds.Select(a =>
            {
                var APIID = a.GetType().GetProperty("API_ID")?.GetValue(a, null) ?? "";
                if (Convert.ToInt32(APIID) > 1)
                {
                    return $"({APIID}, '" + a.GetType().GetProperty("Notice_ID")?.GetValue(a, null) + "')";
                }

                return "";
            }).ToList();

            UpdateApiReferencesAfterPost(originalKeys);
        }

        private async void UpdateApiReferencesAfterPost(List<string> originalKeys)
        {
            var verified = new List<int>();

            foreach (var key in originalKeys)
            {

                if (string.IsNullOrWhiteSpace(key) || key.Length < 7)
                {
                    continue;
                }

                var split = key.Split(',');

                var sqlID = split[0].Trim();

                if (!int.TryParse(sqlID, out int sqlIDInt))
                    continue;

                verified.Add(sqlIDInt);
            }
        }

        private async void ResetOriginalAPIKeyAfterNoticeEmployeesSent(IEnumerable<object> patchedAPIIds)
        {
            var originalKeys = patchedAPIIds.Select(a =>
            {
                var API_ID = a.GetType().GetProperty("API_ID")?.GetValue(a, null) ?? "";
                if (Convert.ToInt32(API_ID) > 1)
                {
                    var NEID = a.GetType().GetProperty("NEID")?.GetValue(a, null) ?? "";
                    var NotID = a.GetType().GetProperty("NotID")?.GetValue(a, null) ?? "";
                    return $"({API_ID},{NEID},{NotID})";
                }

                return "";
            }).ToList();

            var verified = new List<int>();

            foreach (var key in originalKeys)
            {

                if (string.IsNullOrWhiteSpace(key) || key.Length < 7)
                {
                    continue;
                }

                var split = key.Split(',');

                var sqlID = split[0].Trim();

                if (!int.TryParse(sqlID, out int sqlIDInt))
                    continue;

                verified.Add(sqlIDInt);
            }
        }


        /// <summary>
        /// Updates the Suggestions table in the local SQL SERVER.
        /// </summary>
        public async Task UpdateSuggestionAttachments(List<Suggestion> apiResponse)
        {

            // Runs one UPDATE per given suggestion, setting API_ID, DATA_CHANGED 0 and NEW_SENT 1
            // on the row whose AUTOKEY equals its Suggestions_ID; the batch update used after a
            // send sets NEW_SENT to 0 instead.
            foreach (var sentSuggestion in apiResponse)
            {
                await SqlHelper.ExecuteNonQueryAsync($"UPDATE dbo.SUGGESTIONS SET API_ID={sentSuggestion.API_ID},DATA_CHANGED=0,NEW_SENT=1 WHERE AUTOKEY = {sentSuggestion.Suggestions_ID}" + @"
DECLARE @AffectedUsers INT;
SELECT @AffectedUsers = @@ROWCOUNT;
SELECT @AffectedUsers AS RowsAffected;");
            }
        }



        /// <summary>
        /// Builds two parallel string lists from the same rows, ('desktop id', 'employee key') and
        /// ('API id', 'employee key'), e.g. ('42', 'E7') and ('900', 'E7'). Suggestions_ID is tried
        /// before Suggestion_ID, so SuggestionIdResponse rows also work. The overload below zips
        /// the lists by position.
        /// </summary>
        private void ResetOriginalAPIKeyAfterSuggestionSent(IEnumerable<object> patchedAPIIds)
        {
            var originalKeys = patchedAPIIds.Select(a => "('" + EscapeSqlText((a.GetType().GetProperty("Suggestions_ID") ?? a.GetType().GetProperty("Suggestion_ID"))?.GetValue(a, null)) + "', '" +
            EscapeSqlText(a.GetType().GetProperty("EmployeeKey")?.GetValue(a, null)) + "')").ToList();
            var updatedKeys = patchedAPIIds.Select(a => "('" + EscapeSqlText(a.GetType().GetProperty("API_ID")?.GetValue(a, null)) + "', '" +
            EscapeSqlText(a.GetType().GetProperty("EmployeeKey")?.GetValue(a, null)) + "')").ToList();

            UpdateApiReferencesAfterPost(
                originalKeys,
                updatedKeys
                );
        }

        /// <summary>
        /// Declared async void, so callers cannot await it; each of its two database calls sits in
        /// its own try and reports failures to the log and the status texts.
        /// </summary>
        private async void UpdateApiReferencesAfterPost(List<string> originalKeys, List<string> updatedKeys)
        {
            string JoinCondition(IEnumerable<string> keys)
            {
                // Keeps trimmed, non-blank keys of at least six characters; an empty result gives
                // an empty string instead of a VALUES clause.
                var list = keys
                    .Where(k => !string.IsNullOrWhiteSpace(k))
                    .Select(k => k.Trim())
                    .Where(k => k.Length >= 6)
                    .ToList();

                if (list.Count == 0)
                    return string.Empty;

                var verified = new List<(int sqlIDInt, string sqlKey)>();

                foreach (var key in list)
                {
                    // E.g. "('42', 'it''s')" loses its parentheses, splits at the comma into
                    // "'42'" and " 'it''s'", and yields id 42 and key it's once the quotes are
                    // stripped and doubled apostrophes undone. An employee key containing a comma
                    // is cut at that comma.
                    var clean = key.Trim('(', ')');
                    var split = clean.Split(',');

                    var sqlID = split[0].Trim().Trim('\'');
                    var sqlKey = split[1].Trim();
                    if (sqlKey.Length >= 2 && sqlKey[0] == '\'' && sqlKey[^1] == '\'')
                        sqlKey = sqlKey[1..^1];
                    sqlKey = sqlKey.Replace("''", "'");

                    // Entries whose first field is not an int are skipped.
                    if (!int.TryParse(sqlID, out int sqlIDInt))
                        continue;

                    verified.Add((sqlIDInt, sqlKey));
                }

                // Produces e.g. (VALUES (42,'E7'), (43,'E8')) AS v(Suggestions_ID,EmployeeKey),
                // with apostrophes doubled again, as the join source of the remote update.
                var valuesClause = $@"(VALUES {string.Join(",\n", verified.Select(v => $"({v.sqlIDInt},'{EscapeSqlText(v.sqlKey)}')"))}) AS v(Suggestions_ID,EmployeeKey)";

                return valuesClause;
            }

            // IdOf reads the first field of a key string: ('900', 'E7') gives 900, and anything
            // unparsable gives 0. Zip pairs the lists by position and stops at the shorter one.
            static int IdOf(string key) => int.TryParse(key.Trim('(', ')').Split(',')[0].Trim().Trim('\''), out var id) ? id : 0;
            var pairs = originalKeys.Zip(updatedKeys, (org, upd) => (ApiId: IdOf(upd), SuggestionId: IdOf(org))).ToList();

            // The local update uses numbered parameters @api0, @id0, @api1 and so on for each
            // pair. When reached from SyncSuggestions, UpdateSuggestionAPIAndResetDataChanged has
            // already cleared DATA_CHANGED for these rows, so the CASE leaves their NEW_SENT
            // unchanged.
            var sql = @"
UPDATE t
SET t.API_ID = v.API_ID,
    t.NEW_SENT = CASE WHEN t.DATA_CHANGED = 1 THEN 0 ELSE t.NEW_SENT END
FROM dbo.SUGGESTIONS AS t
JOIN (VALUES
    " + string.Join(",\n    ", pairs.Select((_, i) => $"(@api{i}, @id{i})")) + @"
) AS v(API_ID, Suggestions_ID)
  ON t.AUTOKEY = v.Suggestions_ID;
SELECT @@ROWCOUNT AS RowsAffected;";

            try
            {
                await SqlHelper.ExecuteNonQueryAsync(sql, pairs.SelectMany((p, i) => new[] { new SqlParameter($"@api{i}", p.ApiId), new SqlParameter($"@id{i}", p.SuggestionId) }).ToArray());
            }
            catch (Exception ex)
            {
                await LogError("SUGGESTION_KEY_UPDATE_ERROR", ex.Message);
                txtSummary.Text = $"❌ Suggestion update error: {ex.Message}";
                txtResult.Text = $"❌ Suggestion update error: {ex.Message}";
            }

            // The remote update copies the desktop id into SUGGESTIONS_key on every
            // PERFORMMANAGE_Suggestions row whose Suggestion_ID equals it, duplicates included;
            // the EmployeeKey column of the VALUES list takes no part in the join.
            var apiSql = $@"
DECLARE @AffectedUsers INT;

;WITH Data AS
(
    /* UPDATE: mark sent by matching the desktop suggestion key (sent rows or duplicates) */
    SELECT 
        pms.id,
        v.Suggestions_ID AS SUGGESTIONS_key
    FROM dbo.PERFORMMANAGE_Suggestions AS pms
    JOIN {JoinCondition(originalKeys)}
      ON pms.Suggestion_ID = v.Suggestions_ID
)
UPDATE pms
SET 
    pms.SUGGESTIONS_key = data.SUGGESTIONS_key
FROM dbo.PERFORMMANAGE_Suggestions AS pms
JOIN Data ON data.id = pms.id;

SELECT @AffectedUsers = @@ROWCOUNT;
SELECT @AffectedUsers AS RowsAffected;";
            try
            {
                await ApiHelper.QueryAsync<List<string>>(CommonData.LocalUri + "/querysql", apiSql);
            }
            catch (Exception ex)
            {
                await LogError("SUGGESTION_KEY_UPDATE_ERROR", ex.Message);
                txtSummary.Text = $"❌ Suggestion comparison error: {ex.Message}";
                txtResult.Text = $"❌ Suggestion comparison error: {ex.Message}";
            }

        }

        /// <summary>
        /// Doubles every apostrophe so the text can sit inside a T-SQL string literal, e.g. it's
        /// becomes it''s; null becomes an empty string, and non-strings are written as ToString
        /// gives them.
        /// </summary>
        private static string EscapeSqlText(object value) => value?.ToString()?.Replace("'", "''") ?? string.Empty;

        // Send state: the loop skips rows while paused or once either token source is cancelled.
        private SendProgressMode _sendProgressMode;
        /// <summary>
        /// Readonly, so it cannot be replaced after construction; once cancelled, it stays
        /// cancelled for every later SyncSuggestions call.
        /// </summary>
        private readonly CancellationTokenSource _sendCts = new();
        /// <summary>
        /// May be null; it is handed to SendOrchestration.ShouldHaltSending together with
        /// btnDownloadData.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>
        /// The department picked for suggestions that carry none; nothing picks one yet.
        /// </summary>
        private string? singleSelectedDepartment;

        /// <summary>
        /// Last non-empty payload passed to LogError; later calls without a payload reuse it unless
        /// includePriorPayload is false.
        /// </summary>
        private string? _lastErrorPayload;

        /// <summary>
        /// Writes the event to the activity log, with its payload when one is given; without one,
        /// includePriorPayload repeats the payload of the last event that had one. The callers
        /// always pass 0 for rowId.
        /// </summary>
        private Task LogError(string code, string message, string? payload = null, long rowId = 0, bool includePriorPayload = true)
        {
            // E.g. LogError("A", "m", "p") writes 'A: m' with p on the next line, and a following
            // LogError("B", "n") writes 'B: n' with p again. The returned task is already
            // complete, because LogActivity is called synchronously.
            if (!string.IsNullOrEmpty(payload))
                _lastErrorPayload = payload;
            else if (includePriorPayload)
                payload = _lastErrorPayload;

            LogActivity(string.IsNullOrEmpty(payload) ? $"{code}: {message}" : $"{code}: {message}{Environment.NewLine}{payload}");
            return Task.CompletedTask;
        }

        private void UpdateSummaryResult(string message)
        {
            txtSummary.Text = message;
            txtResult.Text = message;
        }

        /// <summary>
        /// Serializes with Json.NET defaults, so the hash built from it changes whenever any
        /// serialized property value changes.
        /// </summary>
        private string CaptureFullPayloadSnapshotJson(object row) => JsonConvert.SerializeObject(row);

        /// <summary>
        /// UTF-8 bytes are hashed with MD5 and written as 32 lowercase hex characters, the form
        /// stored in the LastSentPayloadHash and LastSeenPayloadHash columns.
        /// </summary>
        private static string ComputeMd5Lower(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

        /// <summary>
        /// Trims string values and turns a literal "null" or "undefined" into a JSON null.
        /// </summary>
        private JObject NormalizeSnapshotStrings(JObject snapshot)
        {
            // Only top-level string properties are touched, and nested objects keep their strings.
            // E.g. '  abc ' becomes 'abc' and ' NULL ' becomes null, while 'Null' stays text
            // because the match is case-sensitive.
            foreach (var property in snapshot.Properties().Where(p => p.Value.Type == JTokenType.String).ToList())
            {
                var text = ((string)property.Value!).Trim();
                property.Value = text is "null" or "NULL" or "undefined" ? JValue.CreateNull() : new JValue(text);
            }
            return snapshot;
        }

        /// <summary>
        /// The SQL type name of a column of a local table ("dbo.SUGGESTIONS"), or null when the
        /// column does not exist.
        /// </summary>
        private async Task<string?> GetTableColumnTypeAsync(string table, string column) =>
            (await SqlHelper.QueryAsync<string>(
                "SELECT TYPE_NAME(user_type_id) FROM sys.columns WHERE object_id = OBJECT_ID(@table) AND name = @column;",
                new SqlParameter("@table", table), new SqlParameter("@column", column))).FirstOrDefault();

        /// <summary>
        /// A column of the row's local record that the model does not carry. Only suggestions are
        /// read this way (dbo.SUGGESTIONS by AUTOKEY); null when the column does not exist.
        /// </summary>
        private async Task<object?> GetTableColumnValueAsync(Type rowType, object row, string column)
        {
            // Each call runs the column check and then the value query, two round trips; the
            // column name is bracketed in the second query.
            if (rowType != typeof(Suggestion) || ((Suggestion)row).Suggestions_ID is not int key
                || await GetTableColumnTypeAsync("dbo.SUGGESTIONS", column) == null)
                return null;

            // The column name is checked against sys.columns above.
            var values = await SqlHelper.QueryAsync<object>($"SELECT [{column}] FROM dbo.SUGGESTIONS WHERE AUTOKEY = @key;",
                new SqlParameter("@key", key));
            // First value of the result, or null when no row has this AUTOKEY.
            return values.FirstOrDefault();
        }

        /// <summary>
        /// Queues one row per record in dbo.SYNC_SEND_QUEUE under the stage
        /// "POST_REFRESH_SEND_" + tableKey, marked with this refresh session, so a retry can tell
        /// which records the refresh picked. The table is created on first use.
        /// </summary>
        private async Task StageQueueRows(string tableKey, List<object> rows, string refreshSessionId)
        {
            // Each row costs one round trip, and that batch also checks that the queue table
            // exists.
            foreach (var row in rows)
            {
                // Record keys are a suggestion's Suggestions_ID, a notice's Notice_ID, or
                // 'Notice_ID|EmployeeKey' for an employee row, e.g. '42', '5' and '5|E7'. A null
                // id gives an empty or partial key, and any other type gives ''.
                // CleanupLegacySentCompanionRows rebuilds these formats, so both must change
                // together.
                var recordKey = row switch
                {
                    Suggestion s => $"{s.Suggestions_ID}",
                    Notices n => $"{n.Notice_ID}",
                    Notice_Employees ne => $"{ne.Notice_ID}|{ne.EmployeeKey}",
                    _ => ""
                };

                // The MERGE keeps one queue row per (Stage, RecordKey), so staging a record again
                // only moves it to the new session and time, e.g. suggestion 42 staged in two
                // refreshes keeps one row with the later session id.
                await SqlHelper.ExecuteNonQueryAsync(@"
IF OBJECT_ID(N'dbo.SYNC_SEND_QUEUE') IS NULL
    CREATE TABLE dbo.SYNC_SEND_QUEUE (
        Stage nvarchar(64) NOT NULL,
        RecordKey nvarchar(200) NOT NULL,
        RefreshSessionId nvarchar(64) NOT NULL,
        QueuedAtUtc datetime2 NOT NULL,
        PRIMARY KEY (Stage, RecordKey));
MERGE dbo.SYNC_SEND_QUEUE AS q
USING (SELECT @stage AS Stage, @recordKey AS RecordKey) AS r
   ON q.Stage = r.Stage AND q.RecordKey = r.RecordKey
WHEN MATCHED THEN UPDATE SET RefreshSessionId = @session, QueuedAtUtc = SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT (Stage, RecordKey, RefreshSessionId, QueuedAtUtc)
    VALUES (@stage, @recordKey, @session, SYSUTCDATETIME());",
                    new SqlParameter("@stage", "POST_REFRESH_SEND_" + tableKey),
                    new SqlParameter("@recordKey", recordKey),
                    new SqlParameter("@session", refreshSessionId));
            }
        }

        /// <summary>
        /// Removes the queue rows of every POST_REFRESH_SEND stage whose record has been sent
        /// (its DATA_CHANGED is back to 0); nothing to do before the queue table exists.
        /// </summary>
        private async Task CleanupLegacySentCompanionRows()
        {
            // RETURN leaves the batch when the queue table is missing. Each DELETE joins its
            // stage's keys in the format StageQueueRows writes, so queue rows whose key matches no
            // local record stay.
            await SqlHelper.ExecuteNonQueryAsync(@"
IF OBJECT_ID(N'dbo.SYNC_SEND_QUEUE') IS NULL RETURN;
DELETE q FROM dbo.SYNC_SEND_QUEUE q
JOIN dbo.SUGGESTIONS s ON q.Stage = 'POST_REFRESH_SEND_SUGGESTIONS' AND q.RecordKey = CONVERT(nvarchar(200), s.AUTOKEY)
WHERE s.DATA_CHANGED = 0;
DELETE q FROM dbo.SYNC_SEND_QUEUE q
JOIN dbo.NOTICE n ON q.Stage = 'POST_REFRESH_SEND_NOTICES' AND q.RecordKey = CONVERT(nvarchar(200), n.Notice__key)
WHERE n.DATA_CHANGED = 0;
DELETE q FROM dbo.SYNC_SEND_QUEUE q
JOIN dbo.NOTICE_EMPLOYEE ne ON q.Stage = 'POST_REFRESH_SEND_NOTICE_EMPLOYEES' AND q.RecordKey = CONCAT(ne.NOTICE_key, '|', ne.EMPLOYEEPK)
WHERE ne.DATA_CHANGED = 0;");
        }

        /// <summary>
        /// Keeps the API's id rows that belong to a sent suggestion, matched by desktop id or else
        /// by API id, and fills a missing API id, desktop id or employee key from that suggestion.
        /// The mode does not change the matching.
        /// </summary>
        private Task<IEnumerable<SuggestionIdResponse>> ReconcileSuggestionsWithApiAsync(List<Suggestion> sent, List<SuggestionIdResponse> response, SyncMode mode)
        {
            // Reply rows are changed in place and collected in reply order.
            var reconciled = new List<SuggestionIdResponse>();
            foreach (var row in response)
            {
                // The desktop id is tried first, then the API id. E.g. a reply row (API_ID 900,
                // Suggestion_ID 0) matches the suggestion whose API_ID is 900, while one with
                // Suggestion_ID 42 matches suggestion 42 whatever its API_ID. Rows with no match
                // are dropped.
                var match = sent.FirstOrDefault(s => row.Suggestion_ID > 0 && s.Suggestions_ID == row.Suggestion_ID)
                            ?? sent.FirstOrDefault(s => row.API_ID > 0 && s.API_ID == row.API_ID);
                if (match == null)
                    continue;

                // Fills only missing values: with a match of (API_ID null, Suggestions_ID 42), a
                // reply (900, 0) becomes (900, 42); a positive value in the reply is kept.
                if (row.API_ID < 1) row.API_ID = match.API_ID.GetValueOrDefault();
                if (row.Suggestion_ID < 1) row.Suggestion_ID = match.Suggestions_ID.GetValueOrDefault();
                if (string.IsNullOrEmpty(row.EmployeeKey)) row.EmployeeKey = match.EmployeeKey ?? "";
                reconciled.Add(row);
            }
            // Completes synchronously; the Task wrapper only lets SyncSuggestions await it.
            return Task.FromResult<IEnumerable<SuggestionIdResponse>>(reconciled);
        }
    }
}
