/*
 * Synchronises benefit postings and tran postings between the desktop payroll database and an
 * online API, one active company at a time. RunSyncAsync checks connectivity first. For each
 * company it uploads benefit postings; on manual runs it also pushes local deletion records and
 * applies deletions reported online. It then uploads tran postings and handles tran deletions, and
 * finally downloads both kinds division by division. Local rows are cleared and pruned only when
 * the full online set was fetched. Network and database calls go through the ExecuteWithRetryAsync
 * overloads, and each stage catches its own errors, records counts on the Company object and lets
 * the loop go on. The _cancelRequested flag is polled between companies, divisions and deletion
 * records.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using PayrollSync.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using NorreRio.Models;
using NorreRio.Services;
using NorreRio.Views;
using Application = System.Windows.Application;

namespace NorreRio
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Runs operation until it returns a value, retrying after any exception. attempts counts
        /// failures only. With the defaults 5 and 300, the operation runs at most five times, with
        /// four 300 ms waits between runs, and the fifth failure is rethrown. This overload has no
        /// cancellation branch, so an OperationCanceledException counts as one more failed attempt.
        /// A maxAttempts of 0 or 1 both mean a single try, because attempts is already 1 after the
        /// first failure.
        /// </summary>
        private async Task<T> ExecuteWithRetryAsync<T>(Func<Task<T>> operation, int maxAttempts = 5, int delayMs = 300)
        {
            int attempts = 0;

            while (true)
            {
                try
                {
                    return await operation();
                }
                catch (Exception ex)
                {
                    attempts++;

                    if (attempts >= maxAttempts)
                    {
                        Log($" Operation failed after {attempts} attempts: {ex.Message}");
                        // A bare throw keeps the original exception and its stack trace for the
                        // caller's catch block.
                        throw;
                    }

                    Log($" Operation failed, retrying ({attempts}/{maxAttempts})...");
                    // The wait is the same on every attempt and takes no token, so a pending retry
                    // sits out the full delay even after a stop was requested.
                    await Task.Delay(delayMs);
                }
            }
        }
        
        // Execute with retry and explicit cancellation exception
        private async Task ExecuteWithRetryAsync(Func<Task> operation, int maxAttempts = 5, int delayMs = 300)
        {
            // Same loop as the generic overload, with two differences. An
            // OperationCanceledException thrown by the operation is rethrown at once without
            // counting as an attempt. Once _cancelRequested is set, the next failure of any kind
            // ends the loop instead of being retried.
            int attempts = 0;

            while (true)
            {
                try
                {
                    await operation();
                    return;  // Success - exit the retry loop
                }
                catch (OperationCanceledException)
                {
                    throw;  // Re-throw cancellation - don't treat as an error
                }
                catch (Exception ex)
                {
                    // Don't retry if this is a cancellation
                    if (_cancelRequested)
                    {
                        // The original failure is kept as InnerException, so the log and any catch
                        // above still see what went wrong, while the loop stops without using its
                        // remaining attempts.
                        throw new OperationCanceledException("Sync was cancelled during retry", ex);
                    }

                    attempts++;

                    if (attempts >= maxAttempts)
                    {
                        Log($"  ✗ Operation failed after {attempts} attempts: {ex.Message}");
                        throw;
                    }

                    Log($"  ⚠️ Operation failed, retrying ({attempts}/{maxAttempts})...");
                    await Task.Delay(delayMs);
                }
            }
        }

        /// <summary>
        /// Runs one full pass over all active companies. Each company gets its upload stages, then
        /// its download stages, inside the same loop iteration. A failure in one stage is logged
        /// and added to warnings, and the next stage or company still runs. Only exceptions outside
        /// those stage catches reach the critical handler at the end.
        /// </summary>
        public async Task RunSyncAsync(bool isManualSync)
        {
            // The probe waits at most five seconds. When it fails, the run stops before any flag
            // is set: Start is re-enabled and Stop hidden, so the user can simply start again.
            if (!InternetHelper.IsInternetAvailable(TimeSpan.FromSeconds(5)))
            {
                // The notice window is opened with Show, not ShowDialog, so it does not block and
                // the method returns straight after.
                OfflineNoticeWindow _offline = new();
                _offline.Show();
                btnStart.IsEnabled = true;
                btnStop.Visibility = Visibility.Collapsed;
                return;
            }

            // The flag is cleared at the start of each run because every loop below polls it. A
            // stop left over from an earlier run would otherwise end this one at its first
            // company.
            _cancelRequested = false;
            _isSyncRunning = true;
            btnStop.IsEnabled = true;
            btnStart.IsEnabled = false;

            // The run only ever reports steps 0, 1 and 2, plus 10 on error, so with ten steps the
            // bar shows 0%, 10% and 20% while working and 100% only after a critical error.
            int totalSteps = 10;

            try
            {
                SetProgress(0, totalSteps);
                Log(isManualSync ? " Starting manual sync..." : " Starting scheduled sync...");

                var coRepo = new CompaniesRepository(_access.ConnectionString);
                // A null company list becomes empty, so a database with no active companies logs a
                // count of 0 and the loop body never runs.
                var companies = coRepo.GetActiveCompanies() ?? new List<Company>();
                var warnings = new List<string>();
                string syncDateTime = "";
                // A failed server time is not fatal: syncDateTime is only logged.
                try
                {
                    // Uses the generic overload's five attempts. A null server reply becomes "",
                    // so the log line never prints a null.
                    syncDateTime = await ExecuteWithRetryAsync(() => _fastapiAppHelper.GetCurrentDateTimeAsync()) ?? "";
                    Log($" Server datetime: {syncDateTime}");
                }
                catch (Exception ex)
                {
                    Log($" Server datetime fetch failed (using local time): {ex.Message}");
                }

                Log($" Found {companies.Count} active companies");

                for (int index = 0; index < companies.Count; index++)
                {
                    // Checked once per company. Breaking here skips the remaining companies
                    // entirely; a company already started finishes its stages, except where inner
                    // loops check the flag themselves.
                    if (_cancelRequested) break;
                    var company = companies[index];

                    // The header uses the one-based index, so the second of three companies logs
                    // as 2/3.
                    Log($"\n===== Company {index + 1}/{companies.Count}: {company.CompanyKey} (ID: {company.id}) =====");
                    Log($" Last sync: {company.update_completed:yyyy-MM-dd HH:mm}");

                    // The mode is only logged. Every branch below tests isManualSync directly.
                    var mode = DeterminePayrollSyncMode(company, isManualSync);
                    Log($" Sync mode: {mode}");

                    SetCurrentStep(0, totalSteps, $"Company {index + 1}/{companies.Count}: {company.CompanyKey}");

                    // ── UPLOAD ────────────────────────────────────────────────────
                    Log($"\n [1/2] Uploading Benefit Postings to Online...");
                    SetCurrentStep(1, totalSteps, "Prepping Online for Benefit Postings Upload");

                    // Any exception from the benefit upload or deletion work lands in this catch.
                    // The tran stage below still runs for the same company.
                    try
                    {
                        // Fetch Access Benefit Postings for this company
                        var accessPostings = _access.GetBenefitPostings(company.CompanyKey) ?? [];
                        // Set after mapping, so it holds the number of postings offered for
                        // upload, not the number the server accepted.
                        int postingPrepCount = 0;

                        List<BenefitPostingOnlineDto> onlinePostings;
                        if (isManualSync)
                        {
                            // Copies each local row into the online DTO. A null
                            // BENEFIT_POSTING_LAST_MODIFIED stays null rather than passing through
                            // UtcOrNow and TruncateToSeconds.
                            onlinePostings = accessPostings
                                .Select(access => new BenefitPostingOnlineDto
                                {
                                    // Identity
                                    CompanyKey = access.CompanyKey,
                                    DivisionKey = access.DivisionKey,
                                    EmployeeKey = access.EmployeeKey,
                                    NUM = access.NUM,
                                    YEARZ = access.YEARZ,
                                    MONTHZ = access.MONTHZ,
                                    CODE = access.CODE,

                                    // Payroll values
                                    VALUE = access.VALUE,

                                    // Car totals
                                    car_value = access.CAR_VALUE,

                                    // Car benefit details
                                    make_of_car = access.MAKE_OF_CAR,
                                    car_reg_no = access.CAR_REG_NO,
                                    body_type = access.BODY_TYPE,
                                    cc_rating = access.CC_RATING,
                                    type_of_car_cost = access.TYPE_OF_CAR_COST,

                                    // Flags / timestamps
                                    RECALC_NEEDED = access.RECALC_NEEDED,
                                    last_modified = access.BENEFIT_POSTING_LAST_MODIFIED is {} payrollDateTime
                                        ? TruncateToSeconds(UtcOrNow(access.BENEFIT_POSTING_LAST_MODIFIED))
                                        : null
                                })
                                .ToList();

                            // On manual runs, the full list built here is sent, together with the
                            // window key set built below.
                            Log($"  📤 Manual sync: uploading {onlinePostings.Count} total postings");
                        }
                        else
                        {
                            // No timestamp filtering for upload, upload everything for this company
                            onlinePostings = accessPostings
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
                                    last_modified = access.BENEFIT_POSTING_LAST_MODIFIED.HasValue ? TruncateToSeconds(UtcOrNow(access.BENEFIT_POSTING_LAST_MODIFIED)) : null,
                                    car_value = access.CAR_VALUE,
                                    make_of_car = access.MAKE_OF_CAR,
                                    car_reg_no = access.CAR_REG_NO,
                                    body_type = access.BODY_TYPE,
                                    cc_rating = access.CC_RATING,
                                    type_of_car_cost = access.TYPE_OF_CAR_COST,
                                    RECALC_NEEDED = access.RECALC_NEEDED
                                })
                                .ToList();

                            // The scheduled branch maps the same fields as the manual branch; the
                            // two differ only in the log text and in the key set passed to the
                            // upload.
                            Log($"  📤 Automated sync: uploading {onlinePostings.Count} total postings");
                        }
                        // A null result from GetBenefitPostings became an empty list above, so
                        // this count is 0 rather than an exception.
                        postingPrepCount = onlinePostings.Count;

                        Log($"  📊 Uploading {onlinePostings.Count} total postings to online");

                        // Upload rows are matched on NUM, year, month and code, the same key the
                        // set below is built from.
                        string onlineFullSyncKey(BenefitPostingOnlineDto x) => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE);

                        // A second read of the local postings, kept only inside the full-sync
                        // window. A row is in if its YEARZ is past full_sync_yearx, or equal to it
                        // with MONTHZ at or after full_sync_monthx. With yearx 10 and monthx 11,
                        // year 10 month 11 and year 11 month 1 are in, and year 10 month 10 is
                        // out. The ordinal comparer makes key matching case-sensitive.
                        var onlineFullSyncKeys = new HashSet<string>(
                            _access.GetBenefitPostings(company.CompanyKey)
                                .Where(x => x.YEARZ > company.full_sync_yearx ||
                                            (x.YEARZ == company.full_sync_yearx && x.MONTHZ >= company.full_sync_monthx))
                                .Select(x => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE)),
                            StringComparer.Ordinal);

                        Log($"  📤 Prepared {onlinePostings.Count} postings - uploading now...");
                        // The window key set is passed only on manual runs; scheduled runs pass
                        // null. The generic retry overload is used, so a cancelled token surfaces
                        // as an exception that counts as a failed attempt like any other.
                        var upsertResult = await ExecuteWithRetryAsync(
                            () => _fastapiAppHelper.BulkUpsertBenefitPostingsAsync(
                                onlinePostings,
                                batchSize: _settings.BatchSize,
                                cancellationToken: _cancelTokenSource!.Token,
                                onlyTheseKeys: isManualSync ? onlineFullSyncKeys : null,
                                keyMatcher: onlineFullSyncKey));

                        // A null result counts as zero on both sides. For example, 3 new and 4
                        // updated rows give 7.
                        int bePostUpserted = (upsertResult?.Upserted ?? 0) + (upsertResult?.Updated ?? 0);
                        Log($"  ✅ Uploaded: {upsertResult?.Upserted ?? 0} new, {upsertResult?.Updated ?? 0} updated");
                            
                        // The tran stage writes this same field again, so after both stages
                        // succeed it holds the tran count.
                        company.branch_sync_posting_count = postingPrepCount;
                        company.be_post_upserted = bePostUpserted;

                        // A null result leaves the company marked as having made no sync call,
                        // with 0 rows.
                        company.sync_benefits_call_made = upsertResult?.SyncCallMade ?? false;
                        company.sync_benefits_rows_upserted = upsertResult?.SyncRowsUpserted ?? 0;
                        // The tran upload below writes this same field only when it reports an
                        // error of its own.
                        company.branch_update_error = upsertResult?.SyncError ?? "";

                        Log($"  📌 Progress indicator: {onlinePostings.Count} Benefit Postings uploaded");

                        // ============ DELETIONS (ALWAYS when manual, downloads from API) ============
                        if (isManualSync)
                        {
                            // This block runs on manual runs only. Its outer retry uses the
                            // configured RetryCount. An attempt fails as a whole only on
                            // exceptions outside the per-record catches, such as GetDeletedRecords
                            // throwing. A configured count of 0 or 1 gives one attempt.
                            try
                            {
                                // These two counters live outside the retried lambda, so a second
                                // attempt adds to the first attempt's totals instead of restarting
                                // at zero. beDelRecords, declared inside, does restart.
                                int beDelUploaded = 0;
                                int beDelErrors = 0;
                                
                                Log($"\n  🔍 Checking for deleted BenefitPostings...");
                                await ExecuteWithRetryAsync(async () =>
                                {
                                    // Check for access deletions
                                    var accessDelEntries = _access.GetDeletedRecords(_access.tableBePostDel, company.CompanyKey);
                                    int beDelRecords = 0;

                                    // A stop request breaks out of the local pass. The API pass
                                    // below still runs and checks the flag itself, and the summary
                                    // fields are still written.
                                    foreach (var deletedRecord in accessDelEntries)
                                    {
                                        if (_cancelRequested)
                                        {
                                            Log($"  ⏹️ Benefit deletions cancelled before completion");
                                            break;
                                        }

                                        try
                                        {
                                            // The company key is stamped onto each record before
                                            // it is sent, so the API call always carries the
                                            // company being processed.
                                            deletedRecord.CompanyKey = company.CompanyKey;
                                            // The local entry is removed only after the API call
                                            // returns, so a failed call leaves the entry for a
                                            // later run. A Num that int.Parse rejects also ends in
                                            // the catch and counts as an error.
                                            await _fastapiAppHelper.DeleteBenefitPostingAsync(deletedRecord);
                                            _access.DeleteProcessedRecord(_access.tableBePostDel, int.Parse(deletedRecord.Num));
                                            beDelUploaded++;
                                            beDelRecords++;
                                            Log($"     ✅ Processed deleted benefit posting (ID {deletedRecord.Num} )");
                                        }
                                        catch (Exception ex)
                                        {
                                            Log($"     ❌ Failed to process benefit posting deletion: {ex.Message}");
                                            beDelErrors++;
                                        }
                                    }

                                    Log($"  ✅ Processed {beDelRecords} BenefitPosting deletions");

                                    // ============ DOWNLOAD AND DELETE FROM API ============
                                    Log($"  🔍 Downloading deleted benefit postings from API...");
                                    try
                                    {

                                        // Gets five attempts of its own inside the outer attempt.
                                        // If all five fail, the exception is caught just below and
                                        // counted as one error, and the local deletions already
                                        // pushed stay done.
                                        var benefitDeletions = await ExecuteWithRetryAsync(() => _fastapiAppHelper.GetBenefitPostingDeletionsAsync(company.CompanyKey));
                                        int apiDelRecords = 0;

                                        foreach (var apiDeletedRecord in benefitDeletions)
                                        {
                                            if (_cancelRequested)
                                            {
                                                Log($"  ⏹️ API benefit deletion processing cancelled");
                                                break;
                                            }

                                            try
                                            {
                                                // Record this deletion in local Access database
                                                var accessBenefitDeletion = new BenefitPostingDel_AccessDto
                                                {
                                                    CompanyKey = apiDeletedRecord.CompanyKey,
                                                    NUM = apiDeletedRecord.NUM,
                                                    YEARZ = apiDeletedRecord.YEARZ,
                                                    MONTHZ = apiDeletedRecord.MONTHZ,
                                                    Deleted_At = apiDeletedRecord.DELETED_AT,
                                                    bp_deletion_processed = false
                                                };
                                                _access.AddBenefitDeletionRecord(accessBenefitDeletion);
                                                
                                                // If this delete throws, the deletion record added
                                                // just above stays in the table, and the error is
                                                // counted below.
                                                _access.DeleteBenefitPostingByKey(company.CompanyKey, apiDeletedRecord.NUM, apiDeletedRecord.MONTHZ, apiDeletedRecord.YEARZ, apiDeletedRecord.CODE);
                                                // Remove the processed deletion record from local Access database
                                                _access.DeleteProcessedRecord(_access.tableBePostDelApi, int.Parse(apiDeletedRecord.NUM));
                                                
                                                apiDelRecords++;
                                                Log($"     ✅ Deleted benefit posting using web API (ID {apiDeletedRecord.NUM} )");
                                            }
                                            catch (Exception ex)
                                            {
                                                Log($"     ⚠️ Error processing API benefit deletion: {ex.Message}");
                                                beDelErrors++;
                                            }
                                        }

                                        Log($"  ✅ Processed {apiDelRecords} benefit posting deletions from API");
                                    }
                                    catch (Exception ex)
                                    {
                                        Log($"  ⚠️ Failed to process benefit posting deletions: {ex.Message}");
                                        beDelErrors++;
                                    }
                                    // Benefit deletions flags for summary
                                    company.benefit_deletions_found = accessDelEntries.Count;
                                    // found is the Access list size from the attempt that reached
                                    // this point. uploaded and errors are running totals across
                                    // attempts, for the reason noted where they are declared.
                                    company.benefit_deletions_uploaded = beDelUploaded;
                                    company.benefit_deletions_errors = beDelErrors;
                                }, maxAttempts: (int)_settings.RetryCount);
                              
                            }
                            catch (Exception ex)
                            {
                                Log($"  ⚠️ Benefit deletion failed: {ex.Message}");
                                // Reached only when every outer attempt failed. The error count is
                                // forced to 1, and the found and uploaded fields keep whatever
                                // values they held before this run's block.
                                company.benefit_deletions_errors = 1;
                            }
                        }
                        else
                        {
                            // Automated sync: deletion flags set to zero for summary
                            company.benefit_deletions_found = 0;
                            company.benefit_deletions_uploaded = 0;
                            company.benefit_deletions_errors = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The message is both logged and added to warnings.
                        Log($"  ❌ Benefit postings: {ex.Message}");
                        warnings.Add(ex.Message);
                    }

                   

                    // ── UPLOAD ────────────────────────────────────────────────────
                    Log($"\n [1/2] Uploading Tran Postings to Online for comapny - {company.CompanyKey}...");
                    // The same step number as the benefit upload, so the bar stays at 10% and only
                    // the tooltip changes.
                    SetCurrentStep(1, totalSteps, "Prepping Online for Tran Postings Upload");

                    try
                    {
                        // Fetch Access Tran Postings for this company
                        var accessPostings = _access.GetTranPostings(company.CompanyKey) ?? [];
                        // This is the count of postings offered, as in the benefit stage, and it
                        // overwrites that stage's value in branch_sync_posting_count.
                        int postingPrepCount = 0;

                        List<TranPostingOnlineDto> onlinePostings;
                        if (isManualSync)
                        {
                            // Copies each local tran row into the online DTO. A null
                            // TRAN_LAST_MODIFIED stays null.
                            onlinePostings = accessPostings.Select(access => new TranPostingOnlineDto
                            {
                                // Identity
                                CompanyKey = access.CompanyKey,
                                DivisionKey = access.DivisionKey,
                                EmployeeKey = access.EmployeeKey,
                                NUM = access.NUM,
                                YEARZ = access.YEARZ,
                                MONTHZ = access.MONTHZ,
                                CODE = access.CODE,

                                // Payroll values
                                POSTING_AMOUNT  = access.POSTING_AMOUNT,
                                POSTING_RATE    = access.POSTING_RATE,
                                POSTING_BALANCE = access.POSTING_BALANCE,
                                POSTING_INTEREST = access.POSTING_INTEREST,
                                RECALC_NEEDED   = access.RECALC_NEEDED,
                                last_modified   = access.TRAN_LAST_MODIFIED is {} transDateTime
                                    ? TruncateToSeconds(UtcOrNow(access.TRAN_LAST_MODIFIED)) : null,
                                DEPARTMENT      = access.DEPARTMENT,
                            }).ToList();

                            // The manual branch and the scheduled branch build identical DTOs;
                            // only the log text differs.
                            Log($"  📤 Full sync: uploading {onlinePostings.Count} total postings");
                        }
                        else
                        {
                            // Prepare TranPostings DTOs 
                            onlinePostings = accessPostings.Select(access => new TranPostingOnlineDto
                            {
                                // Identity
                                CompanyKey = access.CompanyKey,
                                DivisionKey = access.DivisionKey,
                                EmployeeKey = access.EmployeeKey,
                                NUM = access.NUM,
                                YEARZ = access.YEARZ,
                                MONTHZ = access.MONTHZ,
                                CODE = access.CODE,

                                // Payroll values
                                POSTING_AMOUNT  = access.POSTING_AMOUNT,
                                POSTING_RATE    = access.POSTING_RATE,
                                POSTING_BALANCE = access.POSTING_BALANCE,
                                POSTING_INTEREST = access.POSTING_INTEREST,
                                RECALC_NEEDED   = access.RECALC_NEEDED,
                                last_modified   = access.TRAN_LAST_MODIFIED is {} transDateTime
                                    ? TruncateToSeconds(UtcOrNow(access.TRAN_LAST_MODIFIED))
                                    : null,
                                DEPARTMENT      = access.DEPARTMENT,
                            }).ToList();

                            Log($"  📤 Automated sync: uploading {onlinePostings.Count} total postings");
                        }
                        postingPrepCount = onlinePostings.Count;

                        Log($"  📊 Uploading {onlinePostings.Count} total postings to online");

                        // Matched on the same NUM key as the benefit upload.
                        string fullSyncKey(TranPostingOnlineDto x) => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE);

                        // Same window test and key shape as the benefit key set, built from a
                        // fresh read of the local tran postings.
                        var onlineFullSyncKeys = new HashSet<string>(
                            _access.GetTranPostings(company.CompanyKey)
                                .Where(x => x.YEARZ > company.full_sync_yearx ||
                                            (x.YEARZ == company.full_sync_yearx && x.MONTHZ >= company.full_sync_monthx))
                                .Select(x => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE)),
                            StringComparer.Ordinal);

                        Log($"  📤 Prepared {onlinePostings.Count} postings - uploading now...");
                        // As with benefits, the key set is passed only on manual runs, and the
                        // generic overload's five attempts apply.
                        var upsertResult = await ExecuteWithRetryAsync(
                            () => _fastapiAppHelper.BulkUpsertTransactionsAsync(
                                onlinePostings,
                                batchSize: _settings.BatchSize,
                                cancellationToken: _cancelTokenSource!.Token,
                                onlyTheseKeys: isManualSync ? onlineFullSyncKeys : null,
                                keyMatcher: fullSyncKey));

                        // Counted the same way as bePostUpserted: new rows plus updated rows, with
                        // null read as zero.
                        int tranPostUpserted = (upsertResult?.Upserted ?? 0) + (upsertResult?.Updated ?? 0);
                        Log($"  ✅ Uploaded: {upsertResult?.Upserted ?? 0} new, {upsertResult?.Updated ?? 0} updated");
                            
                        company.branch_sync_posting_count = postingPrepCount;
                        company.tran_post_upserted = tranPostUpserted;

                        // A null result records no sync call and 0 rows for the tran upload.
                        company.sync_trans_call_made = upsertResult?.SyncCallMade ?? false;
                        company.sync_trans_rows_upserted = upsertResult?.SyncRowsUpserted ?? 0;
                        // A tran upload with no error keeps the benefit stage's error.
                        if (!string.IsNullOrEmpty(upsertResult?.SyncError))
                            company.branch_update_error = upsertResult.SyncError;

                        // Reports the number of DTOs sent, not the number the server accepted.
                        Log($"  📌 Progress indicator: {onlinePostings.Count} Tran Postings uploaded");

                        // Unlike the benefit deletions, this block runs on every run, manual or
                        // scheduled. All its counters are declared inside the lambda, so a retried
                        // attempt starts them at zero again.
                        await ExecuteWithRetryAsync(async () =>
                        {
                            // Check for Tran Postings deletions in Access database
                            Log($"  🔍 Checking for deleted TranPostings");
                            var accessDelEntries = _access.GetDeletedRecords(_access.tableTranPostDel, company.CompanyKey);
                            // found counts only the local deletion entries; deletions downloaded
                            // from the API are not included here.
                            int tranDelFound = accessDelEntries.Count;
                            int tranDelUploaded = 0;
                            int tranDelSkipped = 0;
                            int tranDelErrors = 0;

                            // With no local entries, the API pass below still runs.
                            if (accessDelEntries.Count > 0)
                            {
                                Log($"     Found {accessDelEntries.Count} tran postings in _DEL table");

                                foreach (var deletedRecord in accessDelEntries)
                                {
                                    if (_cancelRequested)
                                    {
                                        Log($"  ⏹️ Tran posting deletions cancelled before completion");
                                        break;
                                    }

                                    try
                                    {
                                        // The record is tagged with the current company before the
                                        // API call, then removed locally only after that call
                                        // returns.
                                        deletedRecord.CompanyKey = company.CompanyKey;
                                        await _fastapiAppHelper.DeleteTransactionAsync(deletedRecord);
                                        _access.DeleteProcessedRecord(_access.tableTranPostDel, int.Parse(deletedRecord.Num));
                                        Log($"     ✅ Processed Tran posting deletion (NUM {deletedRecord.Num}) from Access");
                                        tranDelUploaded++;
                                    }
                                    catch (Exception ex)
                                    {
                                        Log($"     ❌ Failed: {ex.Message}");
                                        tranDelErrors++;
                                    }
                                }
                            }
                            else
                            {
                                Log($"     No pending Tran posting deletions in Access");
                                // skipped is 0 on every path, so the summary field always ends up
                                // 0.
                                tranDelSkipped = 0;
                            }

                            // Check for Tran Postings deletions from web API
                            Log($"  🔍 Downloading deletedTran Postings from API...");
                            // This fetch has no local catch. After five failed attempts it escapes
                            // to the outer retry, which reruns the whole block from the Access
                            // read. If those attempts run out too, the catch below logs it under
                            // "Payroll sync".
                            var tranDeletions = await ExecuteWithRetryAsync(() => _fastapiAppHelper.GetTranPostingDeletionsAsync(company.CompanyKey));
                            int processedApiDelRecords = 0;

                            foreach (var tranDeletionRecord in tranDeletions)
                            {
                                // A stop request ends the API pass. The summary fields below are
                                // still written with the counts reached so far.
                                if (_cancelRequested)
                                {
                                    Log($"  ⏹️ API Tran posting deletion processing cancelled");
                                    break;
                                }

                                try
                                {
                                    // Record this deletion in local Access database
                                    var accessTranDeletion = new TranPostingDel_AccessDto
                                    {
                                        CompanyKey = tranDeletionRecord.CompanyKey,
                                        NUM = tranDeletionRecord.NUM,
                                        YEARZ = tranDeletionRecord.YEARZ,
                                        MONTHZ = tranDeletionRecord.MONTHZ,
                                        Deleted_At = tranDeletionRecord.DELETED_AT,
                                        tp_deletion_processed = false
                                    };

                                     // The deletion is recorded locally as not yet processed
                                     // before the tran posting itself is removed by key.
                                     _access.AddTranDeletionRecord(accessTranDeletion);

                                    var deletionSummary = _access.DeleteTranPostingByKey(
                                        company.CompanyKey,
                                        tranDeletionRecord.NUM,
                                        tranDeletionRecord.YEARZ,
                                        tranDeletionRecord.MONTHZ,
                                        tranDeletionRecord.CODE);

                                    // Remove the processed deletion record from local Access database
                                    _access.DeleteProcessedRecord(_access.tableTranPostDelApi, int.Parse(tranDeletionRecord.NUM));
                                    
                                    // Counted only when the add, the delete and the
                                    // processed-record removal all returned without throwing.
                                    processedApiDelRecords++;
                                    Log($"     ✅ Deleted Tran posting using web API (ID {tranDeletionRecord.NUM})");
                                }
                                catch (Exception ex)
                                {
                                    Log($"     ⚠️ Error processing API deletion for Tran Posting {tranDeletionRecord.NUM}: {ex.Message}");
                                    tranDelErrors++;
                                }
                            }
                            Log($"  ✅ Processed {processedApiDelRecords} Tran Posting deletions from API");
                            
                            // Count API deletions as uploaded
                            tranDelUploaded += processedApiDelRecords;
                            
                            // Set summary flags
                            company.tran_deletions_found = tranDelFound;
                            // uploaded combines both directions. For example, 2 local entries
                            // pushed and 3 API deletions applied give 5, while found stays 2.
                            company.tran_deletions_uploaded = tranDelUploaded;
                            company.tran_deletions_skipped = tranDelSkipped;
                            company.tran_deletions_errors = tranDelErrors;
                        }, maxAttempts: (int)_settings.RetryCount);

                    }
                    catch (Exception ex)
                    {
                        // The same warnings list as the benefit stage. The log label reads
                        // "Payroll sync" even though the failure came from the tran stage.
                        Log($"  ❌ Payroll sync: {ex.Message}");
                        warnings.Add(ex.Message);
                    }

                // ── DOWNLOAD ──────────────────────────────────────────────────
                Log($"\n{new string('-', 60)}");
                // The download section is still inside the company loop, so each company is
                // downloaded right after its own uploads.
                Log($" [2/2] Downloading from online...");
                Log($"{new string('-', 60)}");
                // Two captions at the same step follow each other, so the bar stays at 20% and
                // only the tooltip text changes.
                SetCurrentStep(2, totalSteps, "PREP  - Benefits Postings resets");

                // Process all resets BEFORE updating UseLocal
                Log($" [2/2] Retrieving benefit posting resets to clear outdated / erroneous data...");
                SetCurrentStep(2, totalSteps, "Prepping benefit posting resets");

                // Grab reset keys for this company
                var resetKeys = new HashSet<string>(StringComparer.Ordinal);
                // A failed reset fetch is logged and leaves resetKeys empty; the download below
                // goes ahead either way.
                try
                {
                    // Reset keys use EmployeeKey where the posting keys use NUM. Null parts become
                    // "" or 0, so a reset with no year and no month is keyed with year 0 and month
                    // 0.
                    var resets = await ExecuteWithRetryAsync(() => _fastapiAppHelper.GetPostingResetsAsync(company.CompanyKey, _cancelTokenSource!.Token));
                    foreach (var r in resets)
                        resetKeys.Add(BuildPostingKey(r.EmployeeKey ?? "" , r.YEARZ ?? 0, r.MONTHZ ?? 0 , r.CODE ?? ""));

                    // Every key is joined into one log line, so a large reset list gives a long
                    // line.
                    Log($" 🔎 Reset keys for {company.CompanyKey}: {string.Join(", ", resetKeys)}");
                    Log($" ✅ Found {resetKeys.Count} benefit postings resets to process");
                }
                catch (Exception ex)
                {
                    Log($" ⚠️ Failed to get benefit reset records: {ex.Message}");
                }

                // A scheduled run downloads only the rows changed since the company's last
                // completed update; a manual run, or a company never updated, gets the full set.
                // Only the full set clears or prunes local rows.
                string? since = isManualSync ? null : company.update_completed?.ToString("s");

                // ============ DOWNLOAD BENEFIT POSTINGS ============
                try
                {
                    // The outer retry reruns the whole benefit download whenever something outside
                    // the per-division catches throws, such as the division read or the key-set
                    // download. A rerun on a full run repeats the per-division clears that had
                    // already happened.
                    await ExecuteWithRetryAsync(async () =>
                    {
                        Log($" Processing Benefit Postings...");
                        SetCurrentStep(2, totalSteps, "Processing Benefit Postings");

                        // Divisions come from the desktop database. Each division supplies the
                        // YEARZ and MONTHZ period that it is filtered and cleared on.
                        var divRepo = new DivisionsRepository(_access.ConnectionString);
                        var divisions = divRepo.GetCompanyDivisions(company.CompanyKey);
                        Log($"   Found {divisions.Count} divisions for this company");

                        // The online key set is read once for the company. With no since-time it
                        // is the full set, which the prune below needs.
                        var serverFullSyncKeys = new HashSet<string>(
                            (await _fastapiAppHelper.GetBenefitPostingsAsync(company.id, since, divisionId: null, _cancelTokenSource?.Token ?? default))
                                .Where(x => x.YEARZ > company.full_sync_yearx ||
                                            (x.YEARZ == company.full_sync_yearx && x.MONTHZ >= company.full_sync_monthx))
                                .Select(x => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE)),
                            StringComparer.Ordinal);

                         // Writes a blank separator line to the log.
                         Log($"");
                        foreach (var division in divisions)
                        {

                            // 🛑 CANCEL CHECK
                            if (_cancelRequested)
                            {
                                Log($"  ⏹️ Sync halted by user");
                                break;
                            }

                            Log($" 🏢 Processing company {company.CompanyKey} - Division: {division.DivisionKey}");

                            // Each caption keeps the bar at 20%; only the tooltip shows the
                            // current sub-step.
                            SetCurrentStep(2, totalSteps, $"Delete Benefit Postings From Online");

                            // A failure here affects only this division. It is logged, added to
                            // warnings and stored in download_error_message, and the loop moves
                            // on. If several divisions fail, the last message stays.
                            try
                            {
                                // Each division downloads the company's whole benefit set again,
                                // with divisionId null, and filters it locally below. A retry here
                                // repeats only this download, not the clear that follows.
                                Log($" Downloading Benefit Postings for {company.CompanyKey}/{division.DivisionKey}...");
                                // Download API and filter by company and division
                                SetCurrentStep(2, totalSteps, "Downloading Benefit Postings");

                                // Download from API
                                var postings = await ExecuteWithRetryAsync(() => _fastapiAppHelper.GetBenefitPostingsAsync(
                                    company.id,
                                    since,
                                    divisionId: null,
                                    _cancelTokenSource?.Token ?? default
                                ));

                                // Local rows for the division's period are cleared only after the
                                // download, and only when it is the full set; changed rows alone
                                // replace their local copies below.
                                int benefitDeleted = since == null ? await ExecuteWithRetryAsync(() => _access.DeleteBenefitPostingsForCompany(company.CompanyKey, division.DivisionKey, division.YEARZ, division.MONTHZ, _settings.BatchSize)) : 0;
                                // On scheduled runs no clear happens, so this always logs 0.
                                Log($"  🗑️ Deleted {benefitDeleted} old benefit postings");

                                // Filter for this division
                                var filteredPostings = postings
                                    .Where(p => string.Equals(p.DivisionKey, division.DivisionKey, StringComparison.OrdinalIgnoreCase))
                                    .ToList();  // Fully materialize filtered results.

                                // Keep only one row per posting identity
                                var periodPostings = filteredPostings
                                    .Where(x => x.YEARZ == division.YEARZ && x.MONTHZ == division.MONTHZ)
                                    .GroupBy(x => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE))
                                    .Select(g => g.First())
                                    .ToList();

                                // Example: 500 fetched, 120 with this DivisionKey, 40 in the
                                // division's period after one row per key is kept. The division
                                // match ignores case, while the keys used for deduplication
                                // compare ordinally.
                                Log($"  Fetched {postings.Count} total, {filteredPostings.Count} match, {periodPostings.Count} for this division (YEARZ {division.YEARZ}, MONTHZ {division.MONTHZ})");
                                Log($"  📌 Count in live API: {periodPostings.Count} Benefit Postings for divison {division.DivisionKey}");

                                // An empty match is only logged. On full runs the division's
                                // period has already been cleared above, and the call below still
                                // runs with an empty list.
                                if (filteredPostings.Count == 0)
                                {
                                    Log($" ⚠️ No postings for {company.CompanyKey}/{division.DivisionKey}");
                                }

                                // Receives only the deduplicated period rows and the company's
                                // full-sync window. The progress callback is marshalled to the UI
                                // thread through Dispatcher.Invoke, so it can run from any thread.
                                // Batch 3 of 4 sets the bar to 75, and the value is capped at 100.
                                int benposDeleted = await ExecuteWithRetryAsync(() => _access.DeleteBenefitPostingsForThisDivision(
                                    periodPostings,
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    company.full_sync_yearx,
                                    company.full_sync_monthx,
                                    _settings.BatchSize,
                                    onProgress: (batchNum, totalBatches) =>
                                        Dispatcher.Invoke(() => ProgressBarBE.Value = Math.Min(100, (double)batchNum / totalBatches * 100))
                                ));

                                // Reports the count returned by the division call. The clear
                                // earlier was logged with its own count.
                                Log($"  🗑️ Deleted {benposDeleted} old benefit postings");
                                Log($"  📌 Progress indicator: {filteredPostings.Count} Benefit Postings downloaded");
                            }
                            catch (Exception ex)
                            {
                                // The error is logged, added to warnings and stored on the
                                // company, so it can be read from the company after the run.
                                Log($"  ❌ Benefit postings download error: {ex.Message}");
                                warnings.Add(ex.Message);
                                company.download_error_message = ex.Message;
                            }
                            // Writes a 40-dash separator between divisions in the log.
                            Log($"\n{new string('-', 40)}\n");
                        }

                        // Runs once per company after the division loop, and is skipped after a
                        // stop request. Single quotes in the key are doubled, as SQL string
                        // literals require, so a key A'B is written as A''B. The log line appears
                        // only when the update reports success.
                        if (!_cancelRequested && _access.ExecuteUpdateQuery($"UPDATE Company SET use_local = FALSE WHERE company_key = '{company.CompanyKey?.Replace("'", "''")}'"))
                            Log($" 🤘 Metal — updated use_local to FALSE for {company.CompanyKey}");

                        // Pruning needs the full online set, and is skipped when that set is empty.
                        // Otherwise an empty or failed response would remove every local row in
                        // the full-sync window.
                        if (since == null && serverFullSyncKeys.Count > 0)
                        {
                            // Builds the same NUM, year, month and CODE key as serverFullSyncKeys,
                            // so local rows and online rows compare directly.
                            string postKey(BenefitPostings x) => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE);

                            var localRows = _access.GetBenefitPostings(company.CompanyKey)
                                .Where(x => x.YEARZ > company.full_sync_yearx ||
                                            (x.YEARZ == company.full_sync_yearx && x.MONTHZ >= company.full_sync_monthx))
                                .ToList();

                            // Local rows in the window whose key is missing online are removed.
                            var onlineOnlyRows = localRows.Where(x => !serverFullSyncKeys.Contains(postKey(x))).ToList();
                            // For example, with local window keys K1, K2 and K3 and online keys K1
                            // and K3, only the row with K2 is deleted. Rows outside the full-sync
                            // window are never considered.
                            int pruned = _access.DeleteBenefitPostingRowsByPostingKeys(company.CompanyKey, onlineOnlyRows, batchSize: _settings.BatchSize);
                            Log($"  🧹 Full-sync prune online ghosts: removed {pruned} Access BP rows missing on online");
                        }
                    }, maxAttempts: (int)_settings.RetryCount);
                }

                catch (Exception ex) { Log($"Benefit postings download error: {ex.Message}"); }

                // ============ DOWNLOAD TRAN POSTINGS ============
                try
                {
                    // Same structure as the benefit download: one outer retry over the whole
                    // block, with its own per-division catches inside it.
                    await ExecuteWithRetryAsync(async () =>
                    {
                        Log($" Processing Tran Postings...");
                        SetCurrentStep(2, totalSteps, "Processing Tran Postings");

                        // A separate read of the divisions, so the tran download does not depend
                        // on the benefit block having succeeded.
                        var divRepoTran = new DivisionsRepository(_access.ConnectionString);
                        var divisionsTran = divRepoTran.GetCompanyDivisions(company.CompanyKey);
                        // Lists the number of divisions the tran loop will walk for this company.
                        Log($"   Found {divisionsTran.Count} divisions for this company");

                        // Same since-time rule as serverFullSyncKeys.
                        var serverTranFullSyncKeys = new HashSet<string>(
                            (await _fastapiAppHelper.GetTransactionsAsync(company.id, since, divisionId: null, _cancelTokenSource?.Token ?? default))
                                .Where(x => x.YEARZ > company.full_sync_yearx ||
                                            (x.YEARZ == company.full_sync_yearx && x.MONTHZ >= company.full_sync_monthx))
                                .Select(x => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE)),
                            StringComparer.Ordinal);

                        foreach (var division in divisionsTran)
                        {
                            // 🛑 CANCEL CHECK
                            if (_cancelRequested)
                            {
                                Log($"  ⏹️ Sync halted by user");
                                break;
                            }

                            // A stop request checked just before this line ends the loop. The
                            // use_local update and the prune below check their own conditions.
                            Log($" >> Processing company {company.CompanyKey} - Division: {division.DivisionKey}");

                            // As in the benefit loop, these captions keep the bar at 20% and only
                            // the tooltip changes.
                            SetCurrentStep(2, totalSteps, $"Delete Tran Postings From Online");

                            try
                            {
                                Log($" Downloading Tran Postings for {company.CompanyKey}/{division.DivisionKey}...");
                                // Download API and filter by company and division
                                SetCurrentStep(2, totalSteps, "Downloading Tran Postings");

                                // Downloads the company's whole transaction set once for each
                                // division, with divisionId null, and filters it locally. On
                                // scheduled runs since limits the download to rows changed since
                                // the last completed update.
                                var postings = await ExecuteWithRetryAsync(() => _fastapiAppHelper.GetTransactionsAsync(
                                    company.id,
                                    since,
                                    divisionId: null,
                                    _cancelTokenSource?.Token ?? default
                                ));

                                // Clears the division's period after the download, on the same
                                // rule as the benefit download.
                                int tranDeleted = since == null ? await ExecuteWithRetryAsync(() => _access.DeleteTranPostingsForCompany(company.CompanyKey, division.DivisionKey, division.YEARZ, division.MONTHZ, _settings.BatchSize)) : 0;
                                // Always logs 0 on scheduled runs, because no clear happens.
                                Log($"  🗑️ Deleted {tranDeleted} old Tran postings");

                                // DivisionKey is matched ignoring case, so a row keyed "d1" is
                                // kept for division "D1".
                                var filteredPostings = postings
                                    .Where(p => string.Equals(p.DivisionKey, division.DivisionKey, StringComparison.OrdinalIgnoreCase))
                                    .ToList();   // Fully materialize filtered results.

                                // Keep only one row per posting identity
                                var periodPostings = filteredPostings
                                    .Where(x => x.YEARZ == division.YEARZ && x.MONTHZ == division.MONTHZ)
                                    .GroupBy(x => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE))
                                    .Select(g => g.First())
                                    .ToList();

                                // The three counts narrow step by step: the full download, the
                                // rows for this division, then the rows in the division's period
                                // after deduplication.
                                Log($"  Fetched {postings.Count} total, {filteredPostings.Count} match, {periodPostings.Count} for this division (YEARZ {division.YEARZ}, MONTHZ {division.MONTHZ})");

                                Log($"  📌 Count in live API: {periodPostings.Count} Tran Postings for divison {division.DivisionKey}");

                                // An empty match is only logged; the division call below still
                                // runs with an empty list.
                                if (filteredPostings.Count == 0)
                                {
                                    Log($" ⚠️ No tran postings for {company.CompanyKey}/{division.DivisionKey}");
                                }

                                // Same contract as the benefit division call. Its progress goes to
                                // ProgressBarTran, capped at 100.
                                int tranpostDeleted = await ExecuteWithRetryAsync(() => _access.DeleteTranPostingsForThisDivision(
                                    periodPostings,
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    company.full_sync_yearx,
                                    company.full_sync_monthx,
                                    _settings.BatchSize,
                                    onProgress: (batchNum, totalBatches) =>
                                        Dispatcher.Invoke(() => ProgressBarTran.Value = Math.Min(100, (double)batchNum / totalBatches * 100))
                                ));

                                // Logs the count returned by the division call.
                                Log($"  🗑️ Deleted {tranpostDeleted} old tran postings");
                                Log($"  📌 Progress indicator: {filteredPostings.Count} Tran Postings downloaded");
                            }
                            catch (Exception ex)
                            {
                                // Tran errors share download_error_message with benefit errors, so
                                // a tran failure replaces any benefit message stored for this
                                // company.
                                Log($"  ❌ Tran postings download error: {ex.Message}");
                                warnings.Add(ex.Message);
                                company.download_error_message = ex.Message;
                            }
                            // Writes the separator between divisions.
                            Log($"\n{new string('-', 40)}\n");
                        }

                        // Repeats the same update as the benefit block, so use_local is set to
                        // FALSE even if that block failed.
                        if (!_cancelRequested && _access.ExecuteUpdateQuery($"UPDATE Company SET use_local = FALSE WHERE company_key = '{company.CompanyKey?.Replace("'", "''")}'"))
                            Log($" 🤘 Metal — updated use_local to FALSE for {company.CompanyKey}");

                        // Pruned on the same rule as the benefit postings.
                        if (since == null && serverTranFullSyncKeys.Count > 0)
                        {
                            // The local key function matches serverTranFullSyncKeys, so local and
                            // online tran rows compare directly.
                            string postKey(TranPostings x) => BuildPostingKey(x.NUM ?? "", x.YEARZ, x.MONTHZ, x.CODE);

                            var localTranRows = _access.GetTranPostings(company.CompanyKey)
                                .Where(x => x.YEARZ > company.full_sync_yearx ||
                                            (x.YEARZ == company.full_sync_yearx && x.MONTHZ >= company.full_sync_monthx))
                                .ToList();

                            // Any local window row whose key is absent from the online set counts
                            // as a local-only row.
                            var onlineOnlyTranRows = localTranRows.Where(x => !serverTranFullSyncKeys.Contains(postKey(x))).ToList();
                            // Skipped on scheduled runs and when the online set is empty, as for
                            // benefits. Rows before the full-sync window are never touched.
                            int prunedTran = _access.DeleteTranPostingRowsByPostingKeys(company.CompanyKey, onlineOnlyTranRows, batchSize: _settings.BatchSize);
                            Log($"  🧹 Full-sync prune online ghosts: removed {prunedTran} Access TP rows missing on online");
                        }
                    }, maxAttempts: (int)_settings.RetryCount);
                }
                catch (Exception ex) { Log($" Tran postings download error: {ex.Message}"); } 
            }
            }
            catch (Exception ex)
            {
                // Reached only by exceptions outside the stage catches, such as opening the
                // company repository or reading active companies. The bar is set to 100% with an
                // error caption, and a tray notification shows the message.
                Log($"❌ Critical error: {ex.Message}");
                SetCurrentStep(10, 10, "Error during sync");
                ShowNotificationWindow($"❌ Sync failed: {ex.Message}");
            }
        }

        // ── State and helpers of RunSyncAsync ─────────────────────────────────

        private bool _cancelRequested;
        /// <summary>
        /// Set when a run starts.
        /// </summary>
        private bool _isSyncRunning;
        // Created with the window, so the uploads and the reset fetch always have a token.
        private CancellationTokenSource? _cancelTokenSource = new();
        /// <summary>
        /// Backing field for _settings; it stays null until _settings is first read.
        /// </summary>
        private AppSettings? _loadedSettings;
        /// <summary>
        /// The settings are loaded on first access and then reused for every later read, including
        /// RetryCount and BatchSize.
        /// </summary>
        private AppSettings _settings => _loadedSettings ??= SettingsManager.LoadSettings();
        /// <summary>
        /// Backing field for _access; the repository is created once, on first use.
        /// </summary>
        private AccessPostingsRepository? _accessRepository;

        /// <summary>
        /// The desktop payroll database, read directly: the first database listed in the payroll
        /// INI file, opened as DatabaseHelper opens it.
        /// </summary>
        private AccessPostingsRepository _access => _accessRepository ??= new AccessPostingsRepository(
            NorreRio.Helpers.DatabaseHelper.GetConnectionString(
                NorreRio.Helpers.IniFileHelper.ReadIniFile(NorreRio.Helpers.IniFileHelper.PayrollIniFilePath, LogActivity).FirstOrDefault() ?? "",
                LogActivity));

        /// <summary>
        /// Every run message goes through LogActivity.
        /// </summary>
        private void Log(string message) => LogActivity(message);

        /// <summary>
        /// Integer arithmetic: 3 of 10 gives 30, and 1 of 3 gives 33. A total of 0 throws
        /// DivideByZeroException.
        /// </summary>
        private void SetProgress(int current, int total) => UpdateProgress(current * 100 / total);

        /// <summary>
        /// Shows the step on the main progress bar, with the caption as the bar's tooltip.
        /// </summary>
        private void SetCurrentStep(int step, int totalSteps, string text)
        {
            // Uses the same integer formula as SetProgress, so step 2 of 10 shows 20.
            UpdateProgress(step * 100 / totalSteps);
            // The caption is shown only as the tooltip; the bar itself shows the percentage.
            SyncProgressBar.ToolTip = text;
        }

        /// <summary>
        /// Always uses the error icon, whatever the message says.
        /// </summary>
        private void ShowNotificationWindow(string message) =>
            MyNotifyIcon.ShowNotification("NorreRio", message, H.NotifyIcon.Core.NotificationIcon.Error);

        /// <summary>
        /// The companies of this run come from the desktop database with no online full-sync or
        /// reset requests, so only isManualSync decides the mode.
        /// </summary>
        private PayrollSyncMode DeterminePayrollSyncMode(Company company, bool isManualSync) =>
            GetPayrollSyncMode(company, isManualSync, [], []);
    }
}
