/*
 * Syncs employees and leave between two stores: the local side is reached through
 * _melreriaApiHelper and the online side through _fastapiAppHelper. UploadEmployeesAsync walks
 * each company and division, uploads master employee rows that are new or newer than online, then
 * does the same for the personal, job and family tables. Those dependent tables go through
 * UploadInBatchesWithRetry, which wraps each batch in RetryAsync. Local HR master flags are reset
 * only after every needed upload succeeded. UploadLeaveRecordsAsync pushes newer local leave and
 * falls back to one-by-one upload when the batch call fails. DeleteLeaveRecordsAsync applies
 * online leave deletions to the local side and then clears each online deletion entry.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Threading;
using NorreRio.Models;
using System.Linq;
using Newtonsoft.Json;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Security.Policy;

namespace NorreRio
{
    /// <summary>
    /// Employee upload and leave record sync for the main window.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// For each company and division, fetches the local employees and the online employees,
        /// personal data, job details and family data. It uploads the master rows first and then
        /// the three dependent tables. All failures are caught and logged per division, so one bad
        /// division never stops the others. syncDateTime is used only to tag entries written by
        /// LogErrorToFile.
        /// </summary>
        private async Task UploadEmployeesAsync(List<Company> companies, string syncDateTime, bool isManualSync, HashSet<string> onlineFullSyncKeys, HashSet<string> resetKeys)
        {
            LogActivity("EMPLOYEES - Uploading records (two-way sync)...");

            foreach (var company in companies)
            {
                bool isManualForThisCompany = isManualSync || onlineFullSyncKeys.Contains(company.CompanyKey);
                // Taken once per company, so every division of that company sends the same
                // watermark with its employee, personal, job and family uploads.
                var syncWatermarkUtc = TruncateToSeconds(DateTime.UtcNow);

                foreach (var division in company.Divisions)
                {
                    // These four flags start false for each division and decide whether
                    // ResetHRMasterAsync runs at the end. personal_ok, job_ok and family_ok are
                    // set only by the UploadInBatchesWithRetry callbacks.
                    bool personal_ok = false;
                    bool job_ok = false;
                    bool family_ok = false;
                    bool employees_ok = false;

                    try
                    {
                        // Wildcard selection
                        string employeeKeyWildcard = isManualForThisCompany ? "*" : "*";

                        // -------- Core employee data (MASTER TABLE) --------
                        var accessEmployees = await _melreriaApiHelper.GetEmployeesAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            employeeKeyWildcard);

                        // All four online lists are fetched before the empty check below, so these
                        // calls run even for a division that then gets skipped.
                        var onlineEmployees = await _fastapiAppHelper.GetEmployeesAsync(
                            company.CompanyKey,
                            division.DivisionKey);

                        var onlinePersonal = await _fastapiAppHelper.GetUnsyncedPersonalDataAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            employeeKeyWildcard);

                        var onlineJob = await _fastapiAppHelper.GetUnsyncedJobDetailsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            employeeKeyWildcard);

                        var onlineFamily = await _fastapiAppHelper.GetUnsyncedFamilyAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            employeeKeyWildcard);

                        // Master table sync
                        try
                        {
                            // Past this check accessEmployees is known to be non-null and
                            // non-empty. The dependent-table code further down relies on that when
                            // it calls Select and FirstOrDefault on it.
                            if (accessEmployees == null || !accessEmployees.Any())
                            {
                                LogActivity($"No new employee records found for {company.CompanyName}, {division.DivisionName}");
                                // Continuing here skips the rest of this division, so
                                // dependent tables are not uploaded and HR master flags are not
                                // reset when Melreria returns no employees; processing moves on
                                // to the next division.
                                continue;
                            }
                            else
                            {
                                var toUploadEmployees = new List<Employee>();

                                foreach (var access in accessEmployees)
                                {
                                    // Matches on EmployeeKey only. If the online list holds
                                    // several rows with the same key, the first one found is
                                    // compared.
                                    var online = onlineEmployees.FirstOrDefault(o => o.EmployeeKey == access.EmployeeKey);

                                    // A missing timestamp becomes DateTime.MinValue. So a local
                                    // row without Employee_Last_Modified is never newer than an
                                    // existing online row and is skipped; it is sent only when
                                    // there is no online match at all.
                                    var accessTime = DateTime.SpecifyKind(access?.Employee_Last_Modified ?? DateTime.MinValue, DateTimeKind.Utc);
                                    var onlineTime = DateTime.SpecifyKind(online?.last_modified ?? DateTime.MinValue, DateTimeKind.Utc);

                                    // Both sides are only relabelled as UTC, not converted.
                                    // Example: local 09:15:30 against online 09:15:20 queues the
                                    // row, while equal times do not.
                                    if (online == null || accessTime > onlineTime)
                                        toUploadEmployees.Add(access);
                                }

                                if (toUploadEmployees.Any())
                                {
                                    try
                                    {
                                        EmployeeBatchResponse uploadResult = null;
                                        // RetryAsync re-runs the lambda only after a timeout.
                                        // uploadResult keeps the value from the last attempt that
                                        // completed.
                                        await RetryAsync(async () =>
                                        {
                                            uploadResult = await _fastapiAppHelper.UpdateEmployeesAsync(toUploadEmployees, syncWatermarkUtc);
                                        }, maxAttempts: 2, delayMs: 1000);

                                        // Throwing here sends control to the catch below, so
                                        // employees_ok stays false and the HR master flags are not
                                        // reset for this division.
                                        if (uploadResult == null)
                                            throw new Exception("Employee upload completed without returning a result.");

                                        // This is set as soon as any result comes back, even when
                                        // some rows were skipped by the server. Partial rejections
                                        // therefore do not block the flag reset.
                                        employees_ok = true;

                                        LogActivity($"Uploaded {uploadResult.ProcessedCount} " +
                                                    $"employee records to online for {company.CompanyName}, {division.DivisionName}");

                                        // A server that reports zero received is treated as having
                                        // received the whole batch. Example: 10 sent,
                                        // ReceivedCount 0 and ProcessedCount 8 gives 10 received
                                        // and 2 skipped.
                                        var receivedCount = uploadResult.ReceivedCount;
                                        if (receivedCount == 0 && toUploadEmployees.Count > 0)
                                            receivedCount = toUploadEmployees.Count;

                                        // Math.Max keeps the count at zero if the server reports
                                        // more processed than received, so no negative warning is
                                        // logged.
                                        var skippedCount = Math.Max(0, receivedCount - uploadResult.ProcessedCount);

                                        if (skippedCount > 0)
                                        {
                                            LogActivity($"WARNING - {skippedCount} of {receivedCount} employee record(s) " +
                                                        $"were not uploaded for {company.CompanyName}, {division.DivisionName}");

                                            // Validation errors, duplicate emails and server
                                            // messages are logged only when skippedCount is
                                            // positive. A fully processed batch prints none of
                                            // them.
                                            if (uploadResult.ValidationErrors != null)
                                            {
                                                foreach (var validationError in uploadResult.ValidationErrors)
                                                {
                                                    // An entry with no field errors still gets one line
                                                    // naming the staff member, so every skipped record
                                                    // shows up in the log.
                                                    if (validationError.Errors == null || validationError.Errors.Count == 0)
                                                    {
                                                        LogActivity($"EMPLOYEE SKIPPED - {validationError.StaffNo} - {validationError.StaffName}");
                                                        continue;
                                                    }

                                                    foreach (var fieldError in validationError.Errors)
                                                    {
                                                        // The rejected value is appended only when the
                                                        // server returned one. A null Input leaves the
                                                        // suffix empty.
                                                        var inputSuffix = fieldError.Input != null ? $" Value: '{fieldError.Input}'" : "";
                                                        LogActivity($"EMPLOYEE SKIPPED - {validationError.StaffNo} - {validationError.StaffName} - {fieldError.Field}: {fieldError.Message}{inputSuffix}");
                                                    }
                                                }
                                            }

                                            if (uploadResult.DuplicateEmails != null)
                                            {
                                                foreach (var duplicateEmail in uploadResult.DuplicateEmails)
                                                {
                                                    if (!string.IsNullOrWhiteSpace(duplicateEmail))
                                                        LogActivity($"EMPLOYEE WARNING - Duplicate email: {duplicateEmail}");
                                                }
                                            }

                                            if (uploadResult.Responses != null)
                                            {
                                                foreach (var serverMsg in uploadResult.Responses)
                                                {
                                                    if (string.IsNullOrWhiteSpace(serverMsg))
                                                        continue;

                                                    // A message counts as a warning if it starts with
                                                    // "Skipped" or contains "error" or "failed",
                                                    // ignoring case. Other informational messages are
                                                    // dropped.
                                                    var isWarning = serverMsg.StartsWith("Skipped", StringComparison.OrdinalIgnoreCase)
                                                        || serverMsg.Contains("error", StringComparison.OrdinalIgnoreCase)
                                                        || serverMsg.Contains("failed", StringComparison.OrdinalIgnoreCase);

                                                    // Suppress structured validation entries; they are already
                                                    // logged with field/input detail from ValidationErrors above.
                                                    var isStructuredValidation = serverMsg.StartsWith(
                                                        "Skipped invalid employee",
                                                        StringComparison.OrdinalIgnoreCase);

                                                    if (isWarning && !isStructuredValidation)
                                                        LogActivity($"EMPLOYEE WARNING - {serverMsg}");
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Logged here rather than rethrown, so the dependent-table
                                        // uploads below still run with employees_ok false.
                                        LogActivity("Error uploading base employee records: " + ex.Message);
                                        LogErrorToFile(
                                            company.DatabasePath,
                                            syncDateTime,
                                            $"Employee table upload error: {ex.Message}"
                                        );
                                    }
                                }
                                else
                                {
                                    // Nothing needed uploading, which counts as success so the
                                    // flag reset can still happen.
                                    employees_ok = true;
                                    LogActivity($"No new or updated employee records to upload " +
                                                $"for {company.CompanyName}, {division.DivisionName}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catches failures outside the inner upload try, such as the
                            // comparison loop. Execution then carries on to the dependent tables.
                            LogActivity($"Error uploading employees for {company.CompanyName}, {division.DivisionName}: {ex.Message}");
                            LogErrorToFile(
                                company.DatabasePath,
                                syncDateTime,
                                $"Error uploading employees: {ex.Message}"
                            );
                        }

                        // Dependent table sync
                        var allEmployeeKeys = accessEmployees
                            .Select(e => e.EmployeeKey)
                            .Union(onlinePersonal.Select(p => p.EmployeeKey))
                            .Union(onlineJob.Select(j => j.EmployeeKey))
                            .Union(onlineFamily.Select(f => f.EmployeeKey))
                            .Distinct();

                        // These three lists decide both what is uploaded and, through their
                        // counts, whether ResetHRMasterAsync is allowed to run.
                        var toUploadPersonal = new List<Employee>();
                        var toUploadJob = new List<Employee>();
                        var toUploadFamily = new List<Employee>();

                        // The keys merge the local list with the three online lists. Keys found
                        // only online are dropped at the next check, so only employees present
                        // locally are ever queued.
                        foreach (var key in allEmployeeKeys)
                        {
                            // The same local Employee object is queued for each dependent table it
                            // needs. Each table's upload call receives the full Employee.
                            var access = accessEmployees.FirstOrDefault(e => e.EmployeeKey == key);
                            if (access == null)
                                continue;
                            var onlinePersonalData = onlinePersonal.FirstOrDefault(p => p.EmployeeKey == key);
                            var onlineJobDetails = onlineJob.FirstOrDefault(j => j.EmployeeKey == key);
                            var onlineFamilyData = onlineFamily.FirstOrDefault(f => f.EmployeeKey == key);

                            // Local timestamps are compared as they are, while online ones pass
                            // through TruncateToSeconds first. A missing local value becomes
                            // DateTime.MinValue, which loses to any existing online row.
                            var accPersonalModified = access?.Personal_Last_Modified ?? DateTime.MinValue;
                            var onlPersonalModified = TruncateToSeconds(onlinePersonalData?.last_Modified ?? DateTime.MinValue);

                            var accJobModified = access?.JobDetails_Last_Modified ?? DateTime.MinValue;
                            var onlJobModified = TruncateToSeconds(onlineJobDetails?.last_Modified ?? DateTime.MinValue);

                            var accFamilyModified = access?.Family_Last_Modified ?? DateTime.MinValue;
                            var onlFamilyModified = TruncateToSeconds(onlineFamilyData?.last_Modified ?? DateTime.MinValue);

                            var accPersonalModifiedUtc = DateTime.SpecifyKind(accPersonalModified, DateTimeKind.Utc);
                            var onlPersonalModifiedUtc = DateTime.SpecifyKind(onlPersonalModified, DateTimeKind.Utc);

                            var accJobModifiedUtc = DateTime.SpecifyKind(accJobModified, DateTimeKind.Utc);
                            var onlJobModifiedUtc = DateTime.SpecifyKind(onlJobModified, DateTimeKind.Utc);

                            var accFamilyModifiedUtc = DateTime.SpecifyKind(accFamilyModified, DateTimeKind.Utc);
                            var onlFamilyModifiedUtc = DateTime.SpecifyKind(onlFamilyModified, DateTimeKind.Utc);

                            // Each table is decided separately. An employee can be queued for
                            // family data but not personal data when only the family timestamp is
                            // newer.
                            if (onlinePersonalData == null || accPersonalModifiedUtc > onlPersonalModifiedUtc)
                                toUploadPersonal.Add(access);

                            if (onlineJobDetails == null || accJobModifiedUtc > onlJobModifiedUtc)
                                toUploadJob.Add(access);

                            if (onlineFamilyData == null || accFamilyModifiedUtc > onlFamilyModifiedUtc)
                                toUploadFamily.Add(access);
                        }

                        // Upload personal data
                        if (toUploadPersonal.Count > 0)
                        {
                            LogActivity($"PERSONAL DATA - Uploading {toUploadPersonal.Count} records for {company.CompanyName}, {division.DivisionName}");
                            // A failed batch is logged and the remaining batches still run; the
                            // success flag is set only when every batch succeeds.
                            await UploadInBatchesWithRetry(toUploadPersonal, batchSize: 50,
                                uploadFunc: async batch => await _fastapiAppHelper.UpdatePersonalAsync(batch, syncWatermarkUtc),
                                onSuccessFlag: () => personal_ok = true,
                                label: "personal", company, division, syncDateTime);
                        }

                        // Upload job data
                        if (toUploadJob.Count > 0)
                        {
                            // Runs whether or not the personal upload succeeded. Each table
                            // reports success only through its own flag.
                            LogActivity($"JOB DETAILS - Uploading {toUploadJob.Count} records for {company.CompanyName}, {division.DivisionName}");
                            await UploadInBatchesWithRetry(toUploadJob, batchSize: 50,
                                uploadFunc: async batch => await _fastapiAppHelper.UpdateJobDetailsAsync(batch, syncWatermarkUtc),
                                onSuccessFlag: () => job_ok = true,
                                label: "job", company, division, syncDateTime);
                        }

                        // Upload family data
                        if (toUploadFamily.Count > 0)
                        {
                            // After this upload all three flags are final, and the reset check
                            // below reads them.
                            LogActivity($"FAMILY - Uploading {toUploadFamily.Count} records for {company.CompanyName}, {division.DivisionName}");
                            await UploadInBatchesWithRetry(toUploadFamily, batchSize: 50,
                                uploadFunc: async batch => await _fastapiAppHelper.UpdateFamilyAsync(batch, syncWatermarkUtc),
                                onSuccessFlag: () => family_ok = true,
                                label: "family", company, division, syncDateTime);
                        }

                        // Mark as synced in Melreria
                        try
                        {
                            // Flags are reset only when the employee upload and every dependent
                            // upload that had records succeeded, so failed data stays marked for
                            // the next run. A 404 here is ignored silently.
                            if (employees_ok
                                && (toUploadPersonal.Count == 0 || personal_ok)
                                && (toUploadJob.Count == 0 || job_ok)
                                && (toUploadFamily.Count == 0 || family_ok))
                                await _melreriaApiHelper.ResetHRMasterAsync(company.CompanyKey, division.DivisionKey);
                        }
                        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                        }
                        catch (Exception ex)
                        {
                            // A reset failure other than 404 is logged and written to the error
                            // file. The flags then stay set, so the same records qualify again on
                            // the next run.
                            LogActivity("Error resetting Access HR master flags: " + ex.Message);
                            LogErrorToFile(
                                company.DatabasePath,
                                syncDateTime,
                                $"ResetHRMaster error: {ex.Message}"
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures from the four fetches and the key merge. For example, a
                        // null online list would throw here and the division is logged and
                        // skipped.
                        LogActivity($"General error for {company.CompanyName}, {division.DivisionName}: {ex.Message}");
                        LogErrorToFile(
                            company.DatabasePath,
                            syncDateTime,
                            $"Employee sync error: {ex.Message}"
                        );
                    }
                }
            }

            LogActivity("Employee upload sync completed.");
        }

        /// <summary>
        /// Runs operation up to maxAttempts times, but only a TaskCanceledException triggers a
        /// retry; any other exception is rethrown at once. The wait doubles each time. With
        /// maxAttempts 2 and delayMs 1000, one timeout waits 1000 ms before the second try, and a
        /// second timeout is rethrown. With maxAttempts 3 the waits would be 1000 then 2000 ms.
        /// </summary>
        private async Task RetryAsync(Func<Task> operation, int maxAttempts, int delayMs)
        {
            int attempt = 0;
            while (true)
            {
                attempt++;
                try
                {
                    await operation();
                    return;
                }
                catch (TaskCanceledException) when (attempt < maxAttempts)
                {
                    LogActivity($"Request timed out (attempt {attempt} of {maxAttempts}). Retrying in {delayMs}ms...");
                    await Task.Delay(delayMs);
                    // delayMs is a local copy, so doubling it never affects the caller's value or
                    // later calls.
                    delayMs *= 2;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Splits source into slices of batchSize and sends each through RetryAsync. A failing
        /// batch is logged and does not stop the rest. onSuccessFlag is invoked only when no batch
        /// failed. With an empty source the loop never runs and the flag is still invoked, but the
        /// callers here only call it with at least one record.
        /// </summary>
        private async Task UploadInBatchesWithRetry(
            List<Employee> source,
            int batchSize,
            Func<List<Employee>, Task> uploadFunc,
            Action onSuccessFlag,
            string label,
            Company company,
            Division division,
            string syncDateTime)
        {
            bool allBatchesOk = true;
            for (int i = 0; i < source.Count; i += batchSize)
            {
                // Example: 120 records with batchSize 50 give batches of 50, 50 and 20, starting
                // at indexes 0, 50 and 100.
                var batch = source.Skip(i).Take(batchSize).ToList();
                try
                {
                    await RetryAsync(() => uploadFunc(batch), maxAttempts: 2, delayMs: 1000);
                }
                catch (Exception ex)
                {
                    // One failed batch is enough to withhold the success flag, which in turn keeps
                    // the HR master flags from being reset.
                    allBatchesOk = false;
                    LogActivity($"Error uploading {label} batch: {ex.Message}");
                    LogErrorToFile(company.DatabasePath, syncDateTime, $"{label} upload error: {ex.Message}");
                }
            }

            if (allBatchesOk)
                onSuccessFlag();
        }
        /// <summary>
        /// Uploads local leave records that are new or newer than their online match, then asks
        /// Melreria to reset the upload flags; errors are logged per division and do not stop
        /// other divisions.
        /// </summary>
        private async Task UploadLeaveRecordsAsync(List<Company> companies, bool isManualSync, string syncDateTime, HashSet<string> onlineFullSyncKeys, HashSet<string> resetKeys)
        {
            // Within each division, a fetch that returns 404 is logged as "no records". Any other
            // error is logged to the activity log only and is not written with LogErrorToFile.
            LogActivity("LEAVE - Uploading records...");
            foreach (var company in companies)
            {
                bool isManualForThisCompany = isManualSync || onlineFullSyncKeys.Contains(company.CompanyKey);

                foreach (var division in company.Divisions)
                {
                    try
                    {
                        string employeeKeyWildcard = isManualForThisCompany ? "*" : "*";
                        // Get leave records from Melreria
                        LogActivity($"Retrieving leave records");
                        // Both leave lists are fetched before any comparison. A failure in either
                        // fetch lands in the outer catch for this division.
                        List<LeaveRecord> accessLeave = await _melreriaApiHelper.GetLeaveRecordsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            employeeKeyWildcard
                        );

                        // Get recently modified unsynchronised Leave records from online system
                        var onlineLeave = await _fastapiAppHelper.GetUnsyncedLeaveRecordsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            employeeKeyWildcard
                        );



                        // Compare records and filter out those that need uploading
                        List<LeaveRecord> toUpload = new List<LeaveRecord>();


                        // A null result from GetLeaveRecordsAsync would throw on Count here and be
                        // caught by the general catch below.
                        if (accessLeave.Count > 0)
                        {
                            try

                            {
                                // Filters to the records that need uploading and copies each one
                                // into a fresh LeaveRecord. The copy's last_modified comes from
                                // the local Leave_Last_Modified passed through TruncateToSeconds.
                                toUpload = accessLeave
                                    // Only include leave records where the local Leave_Last_Modified > online last_modified
                                    .Where(al =>
                                    {
                                        // Online and local leave are matched on both employee key
                                        // and Melreria id; a record with no match, or a match
                                        // without a timestamp, is always uploaded.
                                        var onlineMatch = onlineLeave.FirstOrDefault(x =>
                                            x.EmployeeKey == al.EmployeeKey && x.Melreria_ID == al.Melreria_id
                                        );
                                        // Example: a local record whose EmployeeKey matches but
                                        // whose Melreria_id differs from every online Melreria_ID
                                        // has no match, so it is uploaded.
                                        if (onlineMatch == null || onlineMatch.last_modified == null)
                                            return true; // No corresponding online record, so upload

                                        // A local record without Leave_Last_Modified becomes
                                        // DateTime.MinValue and is never newer than a timestamped
                                        // online match.
                                        DateTime localModified = DateTime.SpecifyKind(
                                            al?.Leave_Last_Modified ?? DateTime.MinValue, DateTimeKind.Utc);

                                        DateTime onlineModified = DateTime.SpecifyKind(
                                            onlineMatch.last_modified.Value, DateTimeKind.Utc);

                                        return localModified > onlineModified;
                                    })
                                    .Select(a => new LeaveRecord
                                    {
                                        Yearx = a.Yearx,
                                        Period = a.Period,
                                        num = a.num,
                                        EmployeeKey = a.EmployeeKey,
                                        LeaveType = a.LeaveType,
                                        StartDate = a.StartDate,
                                        StopDate = a.StopDate,
                                        Approved = a.Approved,
                                        NotApproved = a.NotApproved,
                                        Taken = a.Taken,
                                        Melreria_id = a.Melreria_id,
                                        Api_id = a.Api_id,
                                        Days = a.Days,
                                        ApplicationDate = a.ApplicationDate,
                                        Memo = a.Memo,
                                        Reliever = a.Reliever,
                                        last_modified = TruncateToSeconds(a.Leave_Last_Modified ?? DateTime.MinValue)
                                    })
                                    .ToList();

                                // Upload only new records
                                if (toUpload.Count > 0)
                                {
                                    // Captured before the upload call and passed to
                                    // ResetLeaveDaysAsync, so the reset is tied to the moment this
                                    // upload began.
                                    var uploadStartUtc = DateTime.UtcNow;
                                    // An HttpRequestException here skips the reset and goes to the
                                    // one-by-one fallback below. Any other exception goes to the
                                    // outer general catch.
                                    await _fastapiAppHelper.UpdateLeaveRecordsAsync(toUpload);
                                    LogActivity($"Uploaded {toUpload.Count} leave records for company {company.CompanyName}, division {division.DivisionName}");
                                    // Reset errors are caught in this inner block. Because of
                                    // that, a reset failure after a successful upload never
                                    // triggers the one-by-one re-upload.
                                    try
                                    {
                                        await _melreriaApiHelper.ResetLeaveDaysAsync(company.CompanyKey, division.DivisionKey, 0, uploadStartUtc);
                                    }
                                    catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                                    {
                                        LogActivity($"No leave records to reset for company {company.CompanyName}");
                                    }
                                    catch (HttpRequestException ex)
                                    {
                                        LogActivity($"Error resetting upload requirement {ex.Message}");
                                    }
                                }
                                else
                                {
                                    LogActivity($"No new leave records to upload for company {company.CompanyName}, division {division.DivisionName}");
                                }
                            }
                            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                LogActivity($"No leave records to upload for company {company.CompanyName}");
                            }
                            catch (HttpRequestException ex)
                            {
                                // toUpload is already filled, since the comparison makes no HTTP
                                // calls. Each record is retried with AddLeaveRecordAsync, and
                                // ResetLeaveDaysAsync is not called on this path.
                                LogActivity($"Batch upload failed for {company.CompanyName}, division {division.DivisionName}. Attempting to upload individually.");
                                // Upload record one-by-one if the batch fails
                                foreach (var leaveRecord in toUpload)
                                {
                                    try
                                    {
                                        // A failure here is handled per record, so the remaining
                                        // records are still attempted.
                                        await _fastapiAppHelper.AddLeaveRecordAsync(leaveRecord);
                                    }
                                    catch (HttpRequestException e)
                                    {
                                        // Log the error and save the record JSON to the errors file
                                        string recordJson = JsonConvert.SerializeObject(leaveRecord, Formatting.Indented);
                                        // The full record is written as indented JSON to the error
                                        // file, so the failed record can be found later.
                                        LogActivity($"Failed to upload leave record for employee {leaveRecord.num} leave starting {leaveRecord.StartDate?.ToShortDateString()}");
                                        LogErrorToFile(
                                            company.DatabasePath,
                                            syncDateTime,
                                            $"{company.CompanyName} Leave Record for Employee: {leaveRecord.num} leave starting {leaveRecord.StartDate?.ToShortDateString()}, Error: {e.Message}\nPayload: {recordJson}"
                                        );
                                    }
                                }
                            }
                        }
                        else
                        {
                            LogActivity($"No new leave records to upload for company {company.CompanyName}, division {division.DivisionName}");
                        }

                    }
                    catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // A 404 from either leave fetch is treated as an empty result, not as an
                        // error.
                        LogActivity($"No new leave records found for {company.CompanyName}, division {division.DivisionName}");
                    }
                    catch (Exception ex)
                    {
                        LogActivity("Error retrieving leave records : " + ex.Message);
                    }
                }
            }
            LogActivity("Leave records processed");
        }
        /// <summary>
        /// Fetches leave records marked deleted online for each division and deletes each one
        /// locally by id. After each successful local delete it removes the online deletion entry.
        /// Errors are logged per record and per division.
        /// </summary>
        private async Task DeleteLeaveRecordsAsync(List<Company> companies, bool isManualSync, string syncDateTime, HashSet<string> onlineFullSyncKeys, HashSet<string> resetKeys)
        {
            LogActivity("DELETING - Removing local leave records for those deleted online...");
            foreach (var company in companies)
            {
                bool isManualForThisCompany = isManualSync || onlineFullSyncKeys.Contains(company.CompanyKey);
                foreach (var division in company.Divisions)
                {
                    try
                    {
                        string employeeKeyWildcard = isManualForThisCompany ? "*" : "*";
                        LogActivity($"Retrieving deleted leave records");
                        // The returned list drives the loop below. A null list would throw on
                        // Count and be logged by the general catch.
                        List<DeletedLeaveRecord> deletedRecords = await _fastapiAppHelper.GetDeletedLeaveRecordsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            employeeKeyWildcard
                        );

                        if (deletedRecords.Count > 0)
                        {
                            // Delete record one-by-one
                            foreach (var leaveRecord in deletedRecords)
                            {
                                try
                                {
                                    // The local delete comes first. If it throws, the online
                                    // deletion entry is left in place and the record is picked up
                                    // again on the next run.
                                    await _melreriaApiHelper.DeleteLeaveRecordAsync(company.CompanyKey, division.DivisionKey, leaveRecord.id);
                                    // Runs only after the local delete succeeded. If this call
                                    // fails, the same record comes back next run and its local
                                    // delete is attempted again.
                                    await _fastapiAppHelper.DeleteDeletedLeaveRecordAsync(leaveRecord.id);
                                }
                                catch (HttpRequestException e)
                                {
                                    // Log the error and save the record JSON to the errors file
                                    string recordJson = JsonConvert.SerializeObject(leaveRecord, Formatting.Indented);
                                    // Only HttpRequestException is handled per record. Any other
                                    // exception leaves the loop and skips the rest of this
                                    // division's records.
                                    LogActivity($"Error deleting leave record for employee {leaveRecord.StaffNo} leave starting {leaveRecord.StartDate?.ToShortDateString()}");
                                    LogErrorToFile(
                                        company.DatabasePath,
                                        syncDateTime,
                                        $"{company.CompanyName} Deleting Leave Record for Employee: {leaveRecord.StaffNo} leave starting {leaveRecord.StartDate?.ToShortDateString()}, Error: {e.Message}\nPayload: {recordJson}"
                                    );
                                }
                            }
                        }
                        else
                        {
                            LogActivity($"No leave records to delete for company {company.CompanyName}, division {division.DivisionName}");
                        }

                    }
                    catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        LogActivity($"No leave records to delete for {company.CompanyName}, division {division.DivisionName}");
                    }
                    catch (Exception ex)
                    {
                        // The message goes to the activity log only, with no error-file entry,
                        // unlike the per-record failures above.
                        LogActivity("Error deleting leave records : " + ex.Message);
                    }
                }
            }
            // Logged once after all companies and divisions, whatever errors occurred along the
            // way.
            LogActivity("Deleted leave records processed");
        }

    }
}
