/*
 * Part of the main window that moves records between a local service (_melreriaApiHelper) and an
 * online one (_fastapiAppHelper), and also handles the window, the tray icon, the activity log and
 * the settings form. Each deletion pass walks every company and division. It fetches the records
 * marked as deleted online, deletes each one locally, and only then clears the online marker, so a
 * failed local delete leaves the marker in place for a later run. The leave balance pass reads
 * local balances and uploads them, and the application pass downloads online leave applications
 * that are newer than their local copy. Errors are written to the window log through LogActivity
 * and to a per-run file through LogErrorToFile, which share the syncDateTime string passed down
 * from the click handlers. _reallyClose decides whether closing the window exits or hides it, and
 * RestartApplication sets it only after a new process has started.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorreRio.Helpers;
using NorreRio.Models;

namespace NorreRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Removes local notice records whose online copy was deleted. For each company and
        /// division it fetches the deleted list from the online service, deletes each notice
        /// locally by MESSAGE_ID and ORIGINAL_ID, and then clears the online entry by its id. An
        /// HttpRequestException on one record is logged and the loop moves on to the next record. A
        /// 404 on the list is treated as nothing to delete, and any other failure is logged before
        /// the next division is processed.
        /// </summary>
        private async Task DeleteNoticesRecordsAsync(List<Company> companies, string syncDateTime)
        {
            LogActivity("DELETING - Removing local notice records for those deleted online...");

            foreach (var company in companies)
            {
                foreach (var division in company.Divisions)
                {
                    try
                    {
                        LogActivity("Retrieving deleted notice records");
                        // A 404 here is caught below as "nothing to delete" for this division
                        // only. Any other exception ends this division, and processing continues
                        // with the next one.
                        var deletedNoticeRecords = await _fastapiAppHelper.GetDeletedNoticesRecordsAsync(
                            company.CompanyKey,
                            division.DivisionKey
                        );

                        // An empty list and a 404 lead to the same log message, so the log cannot
                        // tell them apart.
                        if (deletedNoticeRecords.Count > 0)
                        {
                            foreach (var noticeRecord in deletedNoticeRecords)
                            {
                                LogActivity($"Deleting record for message {noticeRecord.ORIGINAL_ID}");
                                try
                                {
                                    // The local delete needs both MESSAGE_ID and ORIGINAL_ID. If
                                    // it throws, the next statement is skipped and the online
                                    // entry stays listed for the next run.
                                    await _melreriaApiHelper.DeleteNoticeRecordAsync(
                                        company.CompanyKey,
                                        division.DivisionKey,
                                        noticeRecord.MESSAGE_ID,
                                        noticeRecord.ORIGINAL_ID
                                    );

                                    // Reached only after the local delete returned. The online
                                    // marker is cleared by the record's own id, not by the keys
                                    // used locally.
                                    await _fastapiAppHelper.DeleteDeletedNoticeRecordAsync(
                                        noticeRecord.id
                                    );
                                }
                                catch (HttpRequestException ex)
                                {
                                    // The whole record is serialized into the error file so the
                                    // failed row can be inspected later. Only HttpRequestException
                                    // is caught per record; other exception types go to the
                                    // division-level catch and skip this division's remaining
                                    // records.
                                    var noticePayload = JsonConvert.SerializeObject(noticeRecord, Formatting.Indented);
                                    LogActivity($"Error deleting notice record {noticeRecord.ORIGINAL_ID}");
                                    // The error file is named from syncDateTime, so every error
                                    // from one run lands in one file inside the company's database
                                    // folder.
                                    LogErrorToFile(company.DatabasePath, syncDateTime, $"{company.CompanyName} Deleting Advance Record for notice: {noticeRecord.DESC}, Error: {ex.Message}\nPayload: {noticePayload}");
                                }
                            }
                        }
                        else
                        {
                            LogActivity("No notice records to delete for company " + company.CompanyName + ", division " + division.DivisionName);
                        }
                    }
                    catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                    {
                        // The when filter matches only a 404 status; other HTTP errors fall
                        // through to the general catch below.
                        LogActivity("No notice records to delete for " + company.CompanyName + ", division " + division.DivisionName);
                    }
                    catch (Exception ex)
                    {
                        // Only the message is shown in the window here; unlike the per-record
                        // failures, nothing is written to the error file.
                        LogActivity("Error deleting notice records : " + ex.Message);
                    }
                }
            }

            LogActivity("Deleted notice records processed");
        }

        /// <summary>
        /// Works like the notice pass but for notice employee rows, keyed locally by Melreria_id
        /// and ORIGINAL_ID. The local delete again comes before clearing the online entry.
        /// </summary>
        private async Task DeleteNoticeEmployeesRecordsAsync(List<Company> companies, string syncDateTime)
        {
            LogActivity("DELETING - Removing local notice employee records for those deleted online...");

            foreach (var company in companies)
            {
                foreach (var division in company.Divisions)
                {
                    try
                    {
                        LogActivity("Retrieving deleted notice employee records");
                        // The notice employee list is fetched per company and division, the same
                        // way as the notice list.
                        var deletedNoticeRecords = await _fastapiAppHelper.GetDeletedNoticeEmployeesRecordsAsync(
                            company.CompanyKey,
                            division.DivisionKey
                        );

                        if (deletedNoticeRecords.Count > 0)
                        {
                            foreach (var noticeRecord in deletedNoticeRecords)
                            {
                                LogActivity($"Deleting notice employee record for original id {noticeRecord.ORIGINAL_ID}");
                                try
                                {
                                    // The local delete is keyed by Melreria_id and ORIGINAL_ID,
                                    // not by MESSAGE_ID. MESSAGE_ID is used only in the error
                                    // messages below.
                                    await _melreriaApiHelper.DeleteNoticeEmployeesRecordAsync(
                                        company.CompanyKey,
                                        division.DivisionKey,
                                        noticeRecord.Melreria_id,
                                        noticeRecord.ORIGINAL_ID
                                    );

                                    LogActivity($"Notice record deleted");

                                    // Runs only if the local delete returned, so a local failure
                                    // keeps the online entry for the next run.
                                    await _fastapiAppHelper.DeleteDeletedNoticeEmployeesRecordAsync(
                                        noticeRecord.id
                                    );

                                    LogActivity($"Online deleted notice employee record reset");
                                }
                                catch (HttpRequestException ex)
                                {
                                    // The full row is serialized for the error file, as in the
                                    // notice pass.
                                    var noticePayload = JsonConvert.SerializeObject(noticeRecord, Formatting.Indented);
                                    LogActivity($"Error deleting notice employee record {noticeRecord.MESSAGE_ID}");
                                    LogErrorToFile(company.DatabasePath, syncDateTime, $"{company.CompanyName} Deleting notice employee record for notice: {noticeRecord.MESSAGE_ID}, Error: {ex.Message}\nPayload: {noticePayload}");
                                }
                            }
                        }
                        else
                        {
                            LogActivity("No notice employee records to delete for company " + company.CompanyName + ", division " + division.DivisionName);
                        }
                    }
                    catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                    {
                        // A 404 on the list means nothing is pending for this division; the loop
                        // continues with the next one.
                        LogActivity("No notice employee records to delete for " + company.CompanyName + ", division " + division.DivisionName);
                    }
                    catch (Exception ex)
                    {
                        LogActivity("Error deleting notice employee records : " + ex.Message);
                    }
                }
            }

            LogActivity("Deleted notice employee records processed");
        }

        /// <summary>
        /// Works like the notice pass for advance records. The online entry is cleared by employee,
        /// Melreria_id and original_id rather than by its own id.
        /// </summary>
        private async Task DeleteAdvanceRecordsAsync(List<Company> companies, string syncDateTime)
        {
            LogActivity("DELETING - Removing local advance records for those deleted online...");

            foreach (var company in companies)
            {
                foreach (var division in company.Divisions)
                {
                    try
                    {
                        // The "*" string is sent in the employee position of the request. The
                        // leave passes below use the same marker to select full mode.
                        string allEmployees = "*";
                        LogActivity("Retrieving deleted advance records");
                        // One request per company and division returns the deleted advance rows
                        // for that division.
                        var deletedAdvanceRecords = await _fastapiAppHelper.GetDeletedAdvanceRecordsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            allEmployees
                        );

                        if (deletedAdvanceRecords.Count > 0)
                        {
                            foreach (var advanceRecord in deletedAdvanceRecords)
                            {
                                LogActivity($"Deleting record for employee {advanceRecord.StaffNo} in month {advanceRecord.Monthz}");
                                try
                                {
                                    // The local delete is keyed by Melreria_id and original_id. A
                                    // throw here skips the online clear below, so the row is
                                    // listed again on the next run.
                                    await _melreriaApiHelper.DeleteAdvanceRecordAsync(
                                        company.CompanyKey,
                                        division.DivisionKey,
                                        advanceRecord.Melreria_id,
                                        advanceRecord.original_id

                                    );

                                    LogActivity($"Advance record deleted");

                                    // Clears the online entry using the employee key together with
                                    // both ids, and only after the local delete has succeeded.
                                    await _fastapiAppHelper.DeleteDeletedAdvanceRecordAsync(
                                        advanceRecord.EmployeeKey,
                                        advanceRecord.Melreria_id,
                                        advanceRecord.original_id
                                    );

                                    LogActivity($"Online deleted leave record reset");
                                }
                                catch (HttpRequestException ex)
                                {
                                    var advancePayload = JsonConvert.SerializeObject(advanceRecord, Formatting.Indented);
                                    // StaffNo and Monthz identify the failed row in both logs, and
                                    // the serialized payload carries the rest of its fields.
                                    LogActivity($"Error deleting advance record for employee {advanceRecord.StaffNo} advance in {advanceRecord.Monthz}");
                                    LogErrorToFile(company.DatabasePath, syncDateTime, $"{company.CompanyName} Deleting Advance Record for Employee: {advanceRecord.StaffNo} advance in month {advanceRecord.Monthz}, Error: {ex.Message}\nPayload: {advancePayload}");
                                }
                            }
                        }
                        else
                        {
                            LogActivity("No advance records to delete for company " + company.CompanyName + ", division " + division.DivisionName);
                        }
                    }
                    catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                    {
                        // A 404 is treated as an empty list for this division.
                        LogActivity("No advance records to delete for " + company.CompanyName + ", division " + division.DivisionName);
                    }
                    catch (Exception ex)
                    {
                        LogActivity("Error deleting advance records : " + ex.Message);
                    }
                }
            }

            LogActivity("Deleted advance records processed");
        }

        /// <summary>
        /// Uploads local leave balances to the online service for each company and division, and
        /// then clears the local upload requirement. A company runs in full mode ("*") when the
        /// whole sync is manual, or when its key is in onlineFullSyncKeys or resetKeys; otherwise
        /// it runs in "~" mode. The try block wraps the whole division loop, so an HTTP failure
        /// while retrieving one division's balances skips that company's remaining divisions.
        /// </summary>
        private async Task UploadLeaveBalancesAsync(List<Company> companies, string syncDateTime, bool isManualSync, HashSet<string> onlineFullSyncKeys, HashSet<string> resetKeys)
        {
            LogActivity("LEAVE BALANCES - Uploading ...");

            foreach (var company in companies)
            {
                // Example: in an automatic run, a company whose key is only in resetKeys still
                // gets full mode here. The application download pass further down does not check
                // resetKeys at all.
                bool isManualForThisCompany = isManualSync || onlineFullSyncKeys.Contains(company.CompanyKey) || resetKeys.Contains(company.CompanyKey);

                try
                {
                    foreach (var division in company.Divisions)
                    {
                        // This value depends only on the company, so it is the same for every
                        // division of that company.
                        string mode = isManualForThisCompany ? "*" : "~";

                        LogActivity("Retrieving leave balances for " + company.CompanyName + ", division " + division.DivisionName);
                        // An HttpRequestException here is caught by the company-level handlers at
                        // the end, not by the upload handlers inside this loop.
                        var leaveBalances = await _melreriaApiHelper.GetLeaveBalancesAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            mode
                        );

                        // An empty result uploads nothing, calls no reset, and writes no log line
                        // for this division.
                        if (leaveBalances.Count > 0)
                        {
                            // Maps local fields to the upload shape. Maternity and paternity
                            // values are added together: with maternity_Bfwd 3 and paternity_Bfwd
                            // 2, MaternityBfwd is sent as 5. last_modified is the current UTC time
                            // cut to whole seconds, computed separately for each row.
                            var leaveBalanceUpdates = leaveBalances.Select(lb => new LeaveBalanceUpdate
                            {
                                EmployeeKey = lb.employeeKey,
                                Yearz = lb.yearz,
                                Monthz = lb.monthz,
                                AnnualBfwd = lb.annual_Bfwd,
                                AnnualCfwd = lb.annual_Cfwd,
                                Earned = lb.earned,
                                Taken = lb.taken,
                                Sold = lb.sold,
                                Adjustment = lb.adjustment,
                                Absence = lb.absence,
                                MaternityBfwd = lb.maternity_Bfwd + lb.paternity_Bfwd,
                                MaternityCfwd = lb.maternity_Cfwd + lb.paternity_Cfwd,
                                SickFull = lb.full_Sick_Bal,
                                SickHalf = lb.half_Sick_Bal,
                                last_modified = TruncateToSeconds(DateTime.UtcNow)
                            }).ToList();


                            try
                            {
                                // All rows for the division go up in a single call.
                                await _fastapiAppHelper.UpdateLeaveBalancesAsync(
                                        leaveBalanceUpdates
                                );
                                LogActivity($"Uploaded {leaveBalances.Count} leave balances for company {company.CompanyName}, division {division.DivisionName}");

                                // Reset upload requirement
                                try
                                {
                                    LogActivity($"Resetting upload requirement...");
                                    // Runs only after the upload returned, so a failed upload
                                    // leaves the local upload requirement in place. A failed reset
                                    // does not undo the upload and is logged only in the window.
                                    await _melreriaApiHelper.ResetLeaveBals(
                                        company.CompanyKey,
                                        division.DivisionKey
                                    );
                                    LogActivity($"Upload requirement reset.");
                                }
                                catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                                {
                                    LogActivity("No leave balances to reset for company " + company.CompanyName);
                                }
                                catch (HttpRequestException ex)
                                {
                                    LogActivity("Error resetting upload requirement: " + ex.Message);
                                }
                            }
                            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                            {
                                // A 404 from the upload call is logged as nothing new; nothing is
                                // written to the error file.
                                LogActivity("No new leave balances to upload for company " + company.CompanyName);
                            }
                            catch (HttpRequestException ex)
                            {
                                LogActivity($"Failed to upload leave balances for company {company.CompanyName}, division {division.DivisionName}: {ex.Message}");
                                // Only this non-404 upload failure is written to the company's
                                // error file for the run.
                                LogErrorToFile(company.DatabasePath, syncDateTime, "Error uploading leave Balances for Division: " + division.DivisionName + ", Error: " + ex.Message);
                            }
                        }
                    }
                }
                catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    LogActivity("No leave balances to upload for company " + company.CompanyName);
                }
                catch (HttpRequestException ex)
                {
                    // This catch handles a retrieval failure and ends all remaining divisions for
                    // this company.
                    LogActivity("Error retrieving leave balances for company " + company.CompanyName + ": " + ex.Message);
                }
            }

            LogActivity("Leave balances processing completed.");
        }

        /// <summary>
        /// Asks the online service, once per company, to remove divisions it considers unused. No
        /// sync time is passed in, so failures go only to the window log and never to an error
        /// file.
        /// </summary>
        private async Task DeleteUnusedDivisionsAsync(List<Company> companies)
        {
            LogActivity("DELETING - unused divisions...");

            foreach (var company in companies)
            {
                try
                {
                    // The call is keyed only by the company; this pass has no division loop.
                    await _fastapiAppHelper.DeleteUnusedDivisionsAsync(
                       company.CompanyKey
                    );
                }
                catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    LogActivity("No unused divisions to delete for company " + company.CompanyName);
                }
                catch (Exception ex)
                {
                    LogActivity("Error deleting unused divisions for company " + company.CompanyName + ": " + ex.Message);
                }
            }

            LogActivity("Unused divisions processed");
        }

        /// <summary>
        /// Downloads online leave applications into the local system. Full mode ("*") applies when
        /// the run is manual or the company key is in onlineFullSyncKeys; unlike the balance
        /// upload, resetKeys is not checked. Online and local records are fetched in the same mode
        /// and paired. Only new or newer online rows are added locally, and each one is marked
        /// synced online only after its local add succeeds.
        /// </summary>
        private async Task DownloadUnsyncedApplicationsAsync(List<Company> companies, string syncDateTime, bool isManualSync, HashSet<string> onlineFullSyncKeys, HashSet<string> resetKeys)
        {
            LogActivity("LEAVE APPLICATIONS Downloading unsynced...");
            foreach (var company in companies)
            {
                // Example: a company that appears only in resetKeys runs in "~" mode here, even
                // though the balance upload ran it in full mode.
                bool isManualForThisCompany = isManualSync || onlineFullSyncKeys.Contains(company.CompanyKey);

                foreach (var division in company.Divisions)
                {
                    try
                    {
                        // Get online applications
                        List<LeaveApplication> onlineApplications = await _fastapiAppHelper.GetUnsyncedLeaveRecordsAsync(company.CompanyKey, division.DivisionKey, isManualForThisCompany ? "*" : "~");

                        // Get all local applications
                        List<LeaveRecord> allLocalApplications = await _melreriaApiHelper.GetLeaveRecordsAsync(company.CompanyKey, division.DivisionKey, isManualForThisCompany ? "*" : "~");

                        // Filter out applications that exist locally and are up-to-date
                        var unsyncedLeaveApplications = onlineApplications
                            .Where(onlineApp =>
                            {
                                // The lookup pairs rows by EmployeeKey and Melreria_id. It scans
                                // the local list once per online row.
                                var localApp = allLocalApplications.FirstOrDefault(x => x.EmployeeKey == onlineApp.EmployeeKey && x.Melreria_id == onlineApp.Melreria_ID);

                                // An online row with no local match, or whose match has no
                                // Online_Leave_Modified, is always downloaded.
                                if (localApp == null || localApp.Online_Leave_Modified == null)
                                    return true; // Not existing or no modification on local: include

                                // SpecifyKind only relabels the value as UTC; it does not convert
                                // it, so both timestamps are compared exactly as stored.
                                var localModified = DateTime.SpecifyKind(localApp?.Online_Leave_Modified ?? DateTime.MinValue, DateTimeKind.Utc);

                                // Example: local 10:00:00 and online 10:00:05 means the row is
                                // downloaded, while equal times skip it. A null online
                                // last_modified becomes MinValue, so such a row is never newer
                                // than a local time that is set.
                                return DateTime.SpecifyKind(onlineApp.last_modified ?? DateTime.MinValue, DateTimeKind.Utc) > localModified;
                            })
                            .Select(ol => new LeaveApplication
                            {
                                Yearx = ol.Yearx,
                                Period = ol.Period,
                                Staffno = ol.Staffno,
                                Num = ol.Staffno,
                                StartDate = ol.StartDate,
                                StopDate = ol.StopDate,
                                LeaveType = ol.LeaveType,
                                CompanyKey = company.CompanyKey,
                                DivisionKey = division.DivisionKey,
                                EmployeeKey = ol.EmployeeKey,
                                id = ol.id,
                                Melreria_ID = ol.Melreria_ID,
                                Approved = ol.Approved,
                                NotApproved = ol.NotApproved,
                                Notified = ol.Notified,
                                Taken = ol.Taken,
                                ApplicationDate = ol.ApplicationDate,
                                Memo = ol.Memo,
                                Reliever = ol.Reliever,
                                last_modified = TruncateToSeconds(ol.last_modified ?? DateTime.MinValue)
                            })
                            .ToList();

                        // The projection above copies Staffno into Num, attaches the current
                        // company and division keys, and cuts last_modified to whole seconds.
                        // These are the values that the rest of the loop works with.
                        if (unsyncedLeaveApplications.Count > 0)
                        {
                            foreach (var leaveApplication in unsyncedLeaveApplications)
                            {
                                try
                                {
                                    // This second copy does not set Num, so the log lines read Num
                                    // from leaveApplication instead of from leaveApp.
                                    LeaveApplication leaveApp = new LeaveApplication
                                    {
                                        Yearx = leaveApplication.Yearx,
                                        Period = leaveApplication.Period,
                                        Staffno = leaveApplication.Staffno,
                                        StartDate = leaveApplication.StartDate,
                                        StopDate = leaveApplication.StopDate,
                                        LeaveType = leaveApplication.LeaveType,
                                        CompanyKey = company.CompanyKey,
                                        DivisionKey = division.DivisionKey,
                                        EmployeeKey = leaveApplication.EmployeeKey,
                                        id = leaveApplication.id,
                                        Melreria_ID = leaveApplication.Melreria_ID,
                                        Approved = leaveApplication.Approved,
                                        NotApproved = leaveApplication.NotApproved,
                                        Notified = leaveApplication.Notified,
                                        Taken = leaveApplication.Taken,
                                        ApplicationDate = leaveApplication.ApplicationDate,
                                        Memo = leaveApplication.Memo,
                                        Reliever = leaveApplication.Reliever,
                                        last_modified = leaveApplication.last_modified,
                                    };

                                    // Add to MelreriaSQL first
                                    try
                                    {
                                        // The local add also receives the database path and run
                                        // time, which match the values used to name the error
                                        // file.
                                        await _melreriaApiHelper.AddLeaveApplicationAsync(
                                            leaveApp,
                                            company.DatabasePath,
                                            syncDateTime
                                        );

                                        // Reset sync flag after success
                                        try
                                        {
                                            // Marks the row synced online only after the local add
                                            // returned. If this fails, the row stays unmarked, and
                                            // on a later run the filter above decides again
                                            // whether to add it.
                                            await _fastapiAppHelper.SetLeaveApplicationsSyncedAsync(leaveApplication.id);
                                        }
                                        catch (HttpRequestException ex)
                                        {
                                            LogActivity($"Failed to reset sync for employee {leaveApplication.Num}: {ex.Message}");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed local add leaves the online row unmarked and
                                        // writes the full exception text, including the stack
                                        // trace, to the run's error file.
                                        LogActivity($"Download failed for leave melreria_id={leaveApp.Melreria_ID}. NOT deleting online. Error: {ex.Message}");
                                        LogErrorToFile(company.DatabasePath, syncDateTime, ex.ToString());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Catches exceptions raised outside the inner add block, such
                                    // as while building leaveApp. It writes a field-by-field dump
                                    // of the application to the error file.
                                    LogActivity($"Failed to process leave application for employee {leaveApplication.Num} for {leaveApplication.StartDate}: {ex.Message}");

                                    var applicationDetails = new System.Text.StringBuilder();
                                    applicationDetails.AppendLine("---------------------------------------------------");
                                    applicationDetails.AppendLine($"ERROR: Failed to process leave application for Employee: {leaveApplication.Num}");
                                    applicationDetails.AppendLine($"Company: {company.CompanyName}");
                                    applicationDetails.AppendLine($"Division: {division.DivisionName}");
                                    applicationDetails.AppendLine($"Employee Staff No: {leaveApplication.Staffno}");
                                    applicationDetails.AppendLine($"API ID: {leaveApplication.id}");
                                    applicationDetails.AppendLine($"Melreria ID: {leaveApplication.Melreria_ID}");
                                    applicationDetails.AppendLine($"Leave Type: {leaveApplication.LeaveType}");
                                    applicationDetails.AppendLine($"Application Date: {leaveApplication.ApplicationDate}");
                                    applicationDetails.AppendLine($"Start Date: {leaveApplication.StartDate}");
                                    applicationDetails.AppendLine($"Stop Date: {leaveApplication.StopDate}");
                                    applicationDetails.AppendLine($"Year: {leaveApplication.Yearx}");
                                    applicationDetails.AppendLine($"Period: {leaveApplication.Period}");
                                    applicationDetails.AppendLine($"Approved: {leaveApplication.Approved}");
                                    applicationDetails.AppendLine($"Not Approved: {leaveApplication.NotApproved}");
                                    applicationDetails.AppendLine($"Taken: {leaveApplication.Taken}");
                                    applicationDetails.AppendLine($"Notified: {leaveApplication.Notified}");
                                    applicationDetails.AppendLine($"Memo: {leaveApplication.Memo}");
                                    applicationDetails.AppendLine($"Reliever: {leaveApplication.Reliever}");
                                    applicationDetails.AppendLine($"Leave_Last_Modified: {leaveApplication.Leave_Last_Modified}");
                                    applicationDetails.AppendLine($"Online_Leave_Modified: {leaveApplication.Online_Leave_Modified}");
                                    applicationDetails.AppendLine($"last_modified: {leaveApplication.last_modified}");
                                    applicationDetails.AppendLine($"Error Message: {ex.Message}");
                                    applicationDetails.AppendLine("---------------------------------------------------");

                                    LogErrorToFile(company.DatabasePath, syncDateTime, applicationDetails.ToString());
                                }
                            }
                            // The count is the number of rows selected for download, including any
                            // that failed above.
                            LogActivity($"Downloaded {unsyncedLeaveApplications.Count} leave applications for company {company.CompanyName}, division {division.DivisionName}");
                        }
                        else
                        {
                            LogActivity("No unsynced leave applications for company " + company.CompanyName + ", division " + division.DivisionName);
                        }
                    }
                    catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                    {
                        // A 404 from either fetch ends this division with a "nothing to sync"
                        // message.
                        LogActivity("No unsynced applications for company " + company.CompanyName);
                    }
                    catch (Exception ex)
                    {
                        LogActivity("Error downloading unsynced applications for company " + company.CompanyName + ": " + ex.Message);
                    }
                }
            }
            LogActivity("Unsynced leave applications processed");
        }



        private void ResyncButton_Click(object sender, RoutedEventArgs e)
        {
            // Local time in a format without spaces or colons, so it can be used as the suffix of
            // the SyncErrors_ file name in LogErrorToFile.
            string syncDateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // The title bar resync button passes isManualSync false, so full mode applies only to
            // companies listed in the key sets.
            PerformSync(syncDateTime, isManualSync: false);
        }

        private void ResyncButtonFull_Click(object sender, RoutedEventArgs e)
        {
            string syncDateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // Passing isManualSync true is what makes the upload and download passes use "*" for
            // every company.
            PerformSync(syncDateTime, isManualSync: true);
        }


        private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Show undoes the Hide done in OnClosing, and setting Normal restores the window if it
            // was minimized.
            this.Show();
            this.WindowState = WindowState.Normal;
        }

        private void MyNotifyIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            this.Show();
            this.WindowState = WindowState.Normal;
            // Unlike the Open menu item, a double-click also calls Activate to bring the window to
            // the foreground.
            this.Activate();
        }

        private void ResyncMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string syncDateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // The tray resync runs the same non-manual sync as the resync button.
            PerformSync(syncDateTime, isManualSync: false);
        }

        private void QuitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Must be set before Shutdown so that OnClosing takes the base path instead of
            // cancelling the close and hiding the window.
            _reallyClose = true;
            Application.Current.Shutdown();
        }
        /// <summary>
        /// While _reallyClose is false, closing the window only hides it and the process keeps
        /// running. Exiting needs the Quit menu item or a restart.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_reallyClose)
            {
                e.Cancel = true;
                Hide();
            }
            else
            {
                base.OnClosing(e);
            }
        }

        /// <summary>
        /// Returns true when the last visible line is within toleranceLines of the last line.
        /// Example: with 100 lines the last index is 99, so a tolerance of 4 needs a visible index
        /// of 95 or more. A negative tolerance is treated as 0.
        /// </summary>
        private static bool IsUserViewingBottom(TextBox tb, int toleranceLines = 4)
        {
            var last = tb.GetLastVisibleLineIndex();
            var total = tb.LineCount - 1;
            return last >= total - Math.Max(0, toleranceLines);
        }

        // Pause stick if user interacts
        private void OnUserInteracted(object? sender, EventArgs e)
        {
            // Turns auto-scroll off at once. Calling Stop and then Start restarts the timer's full
            // interval, so each new interaction pushes the next tick further away.
            _autoStick = false;
            _stickResumeTimer.Stop();
            _stickResumeTimer.Start();
        }

        private void ActivityLogTextBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            var tb = ActivityLogTextBox;
            // Auto-scrolls only when sticking is on, the caret is at the end of the text, and the
            // view is within the default four lines of the bottom.
            if (_autoStick && tb.CaretIndex == tb.Text.Length && IsUserViewingBottom(tb))
            {
                tb.ScrollToEnd();
            }
        }


        /// <summary>
        /// Dispatcher.Invoke runs the append synchronously on the UI thread, so the async passes
        /// can log from any thread. The caller waits until the line has been appended.
        /// </summary>
        private void LogActivity(string message)
        {
            Dispatcher.Invoke(() =>
            {
                var tb = ActivityLogTextBox;

                // should we stick before appending?
                bool atBottom = _autoStick || (tb.CaretIndex == tb.Text.Length && IsUserViewingBottom(tb, 1));

                tb.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");

                if (atBottom)
                {
                    // Moving the caret to the end keeps the caret check true for the next line, so
                    // the log keeps following new output.
                    tb.CaretIndex = tb.Text.Length;
                    tb.ScrollToEnd();
                }
            });
        }


        private void LogErrorToFile(string databasePath, string syncDateTime, string errorMessage)
        {
            // Runs on the UI thread, which makes appends from concurrent callers happen one at a
            // time.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Example: a run started by a click with syncDateTime S writes to SyncErrors_S.log
                // in the company's database folder, and every later error in the same run appends
                // to that file.
                var errorLogFilePath = Path.Combine(
                    databasePath,
                    $"SyncErrors_{syncDateTime}.log"
                );

                // Save errors to text file
                File.AppendAllText(errorLogFilePath, $"{DateTime.Now}: {errorMessage}\n");
            });
        }

        private void ChangeServerId_Click(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes leaves the ID and settings unchanged.
            var result = MessageBox.Show(
                "Changing the Server ID will make this installation appear as a different synchronisation server.\n\n" +
                "This can affect existing synchronisation relationships.\n\n" +
                "Are you sure you want to change the Server ID?",
                "Change Server ID",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (result != MessageBoxResult.Yes)
                return;

            AppSettings currentSettings = SettingsManager.LoadSettings();
            string oldServerId = currentSettings.ServerId;

            // The new ID is read back from the same settings object afterwards, so this call is
            // expected to update currentSettings itself.
            SettingsManager.ChangeServerId(currentSettings);

            ServerIdTextBox.Text = currentSettings.ServerId;

            MessageBox.Show(
                $"Server ID changed successfully.\n\n" +
                $"Old Server ID:\n{oldServerId}\n\n" +
                $"New Server ID:\n{currentSettings.ServerId}\n\n" +
                $"The application will now restart.",
                "Server ID Changed",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );

            // The change takes effect through a restart; if the restart cannot launch a new
            // process, this instance keeps running.
            RestartApplication();
        }

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            AppSettings currentSettings = SettingsManager.LoadSettings();

            // Only the interval is validated, and only as an integer, so zero or negative values
            // are accepted. Server and port text are not checked.
            if (!int.TryParse(SyncIntervalTextBox.Text, out int intervalMinutes))
            {
                MessageBox.Show("Please enter a valid sync interval.", "Invalid Setting", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            AppSettings settingsToSave =
            new AppSettings
            {
                LocalServer = LocalServerTextBox.Text.Trim(),
                LocalPort = LocalPortTextBox.Text.Trim(),
                LocalApiUrl = "http://" + LocalServerTextBox.Text.Trim() + ":" + LocalPortTextBox.Text.Trim() + "/api/melreria/",
                RemoteApiUrl = RemoteApiUrlTextBox.Text.Trim(),
                SyncIntervalMinutes = intervalMinutes,

                // preserve
                ServerId = currentSettings.ServerId,
                MachineId = currentSettings.MachineId,
                BatchSize = currentSettings.BatchSize,
                RetryCount = currentSettings.RetryCount,
                DatabaseName = currentSettings.DatabaseName,
                UserDefinedPOSTMapBody = currentSettings.UserDefinedPOSTMapBody
            };

            SettingsManager.SaveSettings(settingsToSave);

            ServerIdTextBox.Text = settingsToSave.ServerId;

            MessageBox.Show(
                "Settings saved. The application will now restart.",
                "Settings Saved",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );

            // Settings are already saved before the restart is attempted, so a failed restart
            // still leaves them stored.
            RestartApplication();
        }

        /// <summary>
        /// Only fills the form fields; nothing is saved until the user presses save, and the server
        /// ID shown is the stored one.
        /// </summary>
        private void DefaultSettings_Click(object sender, RoutedEventArgs e)
        {
            AppSettings current = SettingsManager.LoadSettings();
            LocalServerTextBox.Text = "localhost";
            LocalPortTextBox.Text = "7080";
            RemoteApiUrlTextBox.Text = "https://payroll-portal.example/api/";
            // The value is in minutes, because SaveSettings stores it as SyncIntervalMinutes.
            SyncIntervalTextBox.Text = "180";
            LocalApiUrlTextBox.Text = "http://" + LocalServerTextBox.Text.Trim() + ":" + LocalPortTextBox.Text.Trim() + "/api/melreria/";
            ServerIdTextBox.Text = current.ServerId;
        }


        private void RestartApplication()
        {
            // Written directly without going through the dispatcher, so this method must run on
            // the UI thread.
            ActivityLogTextBox.AppendText($"{DateTime.Now}: === Restart requested ===\n");

            // Candidate paths
            var asm = Assembly.GetExecutingAssembly();
            // For a single-file publish this is an empty string, and the existence check below
            // then stops the restart while this instance keeps running.
            string? asmLocation = asm.Location;
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string friendlyName = AppDomain.CurrentDomain.FriendlyName;

            LogActivity($"Assembly.Location = {asmLocation}");
            LogActivity($"BaseDirectory     = {baseDir}");
            LogActivity($"FriendlyName      = {friendlyName}");

            // Prefer Assembly.Location
            string? exePath = asmLocation;

            // If someone ever flips to a FrameworkDependent build, Location may be a .dll
            if (exePath?.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) == true)
            {
                // The .exe path is used only if that file exists next to the .dll; otherwise the
                // .dll path is kept.
                var maybeExe = Path.ChangeExtension(exePath, ".exe");
                if (File.Exists(maybeExe))
                {
                    exePath = maybeExe;
                    LogActivity($"Adjusted exePath (dll->exe) => {exePath}");
                }
            }

            // On a missing path the method returns before any cleanup, leaving the timers, HTTP
            // client and tray icon in place.
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                LogActivity($"ERROR: exePath does not exist: {exePath}");
                return;
            }

            try
            {
                // Start the real apphost
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exePath)!
                };

                LogActivity($"Launching new process: {exePath}");
                // With UseShellExecute true, Process.Start can return null when no new process is
                // started; the check below handles that case.
                _restartProcess = Process.Start(psi);

                if (_restartProcess == null)
                {
                    LogActivity("Process.Start returned null (launch failed).");
                    return;
                }

                // Cleanup, only once the new copy is running, so a failed launch leaves this one
                // working
                _syncTimer?.Stop();
                _updateTimer?.Stop();
                _httpClient?.Dispose();
                MyNotifyIcon?.Dispose();

                LogActivity("New PID=" + _restartProcess.Id);
                // EnableRaisingEvents is needed for Exited to fire. The handler logs an early exit
                // of the new copy, and any exception from reading its exit data or logging is
                // swallowed.
                _restartProcess.EnableRaisingEvents = true;
                _restartProcess.Exited += (s, ev) =>
                {
                    try { LogActivity($"New process PID={_restartProcess!.Id} exited early. ExitCode={_restartProcess.ExitCode}"); }
                    catch { }
                };
            }
            catch (Win32Exception w32)
            {
                // A launch exception happens before cleanup and before _reallyClose is set, so
                // this instance continues unchanged.
                LogActivity($"Win32Exception launching: {w32.Message} NativeError={w32.NativeErrorCode}");
                LogActivity("Stack: " + w32.StackTrace);
                return;
            }
            catch (Exception ex)
            {
                LogActivity("General exception launching new process: " + ex);
                return;
            }

            // Only close me if the new one actually started
            LogActivity("Proceeding to shutdown this instance.");
            // Set before Shutdown so OnClosing lets the window close instead of hiding it.
            _reallyClose = true;
            Application.Current.Shutdown();
        }

        // Update checking / download / install
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                LogActivity("Checking for updates...");
                // The download runs only when the check returns true. A false check logs nothing
                // further, and this method does not stop timers or close the window after an
                // install.
                if (await _updateChecker.CheckForUpdatesAsync())
                {
                    LogActivity("Update found! Downloading and installing...");
                    if (await _updateChecker.DownloadAndInstallUpdateAsync())
                    {
                        LogActivity("Update downloaded. Installation will now start...");
                    }
                    else
                    {
                        LogActivity("Update download or installation failed.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only, so a failed check leaves the caller running normally.
                LogActivity("Error during update check: " + ex.Message);
                // Don't surface errors as blocking dialogs; quietly continue
            }
        }
    }

}
