/*
 * Moves employee HR records and payroll data between two stores for every company and division:
 * _fastapiAppHelper supplies the online copies, and _melreriaApiHelper reads and writes the copies
 * kept against each company's DatabasePath. For each record key, the two sides' last-modified
 * times are compared and the newer side wins. The side that received data has its sync state reset
 * through the matching Reset call, and only after the write call returns. Personal, job and family
 * sections flow only toward _melreriaApiHelper, banks and branches flow only toward
 * _fastapiAppHelper, and payroll goes either way per employee. Each division's work sits inside
 * try/catch blocks, so a failure is logged through LogActivity and LogErrorToFile and the loop
 * moves on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
using NorreRio.Models;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Controls;
using Path = System.IO.Path;
using System.Windows.Media.Animation;


namespace NorreRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Click handler for the update menu item. It is async void to match the event signature
        /// and awaits the same CheckForUpdatesAsync that InitializeAsync uses.
        /// </summary>
        private async void CheckForUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await CheckForUpdatesAsync();
        }

        /// <summary>
        /// Startup routine whose only step is the update check. Returning Task lets callers await
        /// it, unlike the async void click handler above.
        /// </summary>
        private async Task InitializeAsync()
        {
            await CheckForUpdatesAsync();
        }

        /// <summary>
        /// Copies employee Personal, Job Details and Family sections from _fastapiAppHelper into
        /// _melreriaApiHelper, one division at a time, then resets the online sync state for the
        /// keys it wrote. An employee is written when it is absent from the _melreriaApiHelper list
        /// or when any one online section is newer than its stored counterpart.
        /// </summary>
        private async Task DownloadUnsyncedEmployeeDataAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys)
        {
            LogActivity("HR DATA - Downloading unsynced Personal, Job Details, and Family records...");

            foreach (var company in companies)
            {
                // A company counts as manual when the whole run is manual or its key is in
                // onlineFullSyncKeys. That choice decides whether "*" or "~" is passed as the
                // filter argument to all four fetches below.
                bool isManualForThisCompany = isManualSync || onlineFullSyncKeys.Contains(company.CompanyKey);

                foreach (var division in company.Divisions)
                {
                    try
                    {
                        var accessEmployees = await _melreriaApiHelper.GetEmployeesAsync(
                            company.CompanyKey, division.DivisionKey, isManualForThisCompany ? "*" : "~");
                        // Indexed by EmployeeKey for the lookups in the loop. ToDictionary throws
                        // ArgumentException when two entries share a key; that lands in the catch
                        // below and skips this whole division.
                        var accessMap = accessEmployees.ToDictionary(e => e.EmployeeKey);

                        var onlinePersonal = await _fastapiAppHelper.GetUnsyncedPersonalDataAsync(
                            company.CompanyKey, division.DivisionKey, isManualForThisCompany ? "*" : "~");
                        var onlineJob = await _fastapiAppHelper.GetUnsyncedJobDetailsAsync(
                            company.CompanyKey, division.DivisionKey, isManualForThisCompany ? "*" : "~");
                        var onlineFamily = await _fastapiAppHelper.GetUnsyncedFamilyAsync(
                            company.CompanyKey, division.DivisionKey, isManualForThisCompany ? "*" : "~");

                        // Only keys returned by at least one online query are visited, so an
                        // employee present only in accessMap is never touched and nothing is
                        // pushed the other way here. Union already yields each key once.
                        var allEmployeeKeys = onlinePersonal.Select(p => p.EmployeeKey)
                            .Union(onlineJob.Select(j => j.EmployeeKey))
                            .Union(onlineFamily.Select(f => f.EmployeeKey))
                            .Distinct();

                        var employeesToDownload = new List<Employee>();
                        var resetInputs = new List<SyncResetInput>();

                        foreach (var key in allEmployeeKeys)
                        {
                            // TryGetValue leaves accessEntry null when the employee is not yet on
                            // the _melreriaApiHelper side, and that null forces a download below.
                            accessMap.TryGetValue(key, out var accessEntry);
                            var personal = onlinePersonal.FirstOrDefault(p => p.EmployeeKey == key);
                            var job = onlineJob.FirstOrDefault(j => j.EmployeeKey == key);
                            var family = onlineFamily.FirstOrDefault(f => f.EmployeeKey == key);

                            // A missing stored timestamp defaults to DateTime.MinValue, so any
                            // real online timestamp counts as newer. A missing online section also
                            // starts from MinValue before it passes through TruncateToSeconds.
                            var localPersonalModified = accessEntry?.Personal_Last_Modified ?? DateTime.MinValue;
                            var onlinePersonalModified = TruncateToSeconds(personal?.last_Modified ?? DateTime.MinValue);

                            var localJobModified = accessEntry?.JobDetails_Last_Modified ?? DateTime.MinValue;
                            var onlineJobModified = TruncateToSeconds(job?.last_Modified ?? DateTime.MinValue);

                            var localFamilyModified = accessEntry?.Family_Last_Modified ?? DateTime.MinValue;
                            var onlineFamilyModified = TruncateToSeconds(family?.last_Modified ?? DateTime.MinValue);

                            // SpecifyKind only relabels each value as UTC without shifting its
                            // clock value, so the comparisons below work on the times as stored.
                            var localPersonalUtc = DateTime.SpecifyKind(localPersonalModified, DateTimeKind.Utc);
                            var onlinePersonalUtc = DateTime.SpecifyKind(onlinePersonalModified, DateTimeKind.Utc);
                            var localJobUtc = DateTime.SpecifyKind(localJobModified, DateTimeKind.Utc);
                            var onlineJobUtc = DateTime.SpecifyKind(onlineJobModified, DateTimeKind.Utc);
                            var localFamilyUtc = DateTime.SpecifyKind(localFamilyModified, DateTimeKind.Utc);
                            var onlineFamilyUtc = DateTime.SpecifyKind(onlineFamilyModified, DateTimeKind.Utc);


                            // A download is triggered when the employee is new to the
                            // _melreriaApiHelper side or any of the three online sections is
                            // strictly newer. For example, stored personal 10:00:00 against online
                            // personal 10:00:05 triggers it even if job and family are unchanged,
                            // while equal times do not.
                            if (accessEntry == null ||
                                onlinePersonalUtc > localPersonalUtc ||
                                onlineJobUtc > localJobUtc ||
                                onlineFamilyUtc > localFamilyUtc)
                            {
                                // The record carries all three sections together, so a section
                                // with no online row here is filled with nulls. For each section,
                                // the Last_Modified and Online_*_Modified pair both receive the
                                // same online timestamp.
                                employeesToDownload.Add(new Employee
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    EmployeeKey = key,
                                    Date_Of_Birth = personal?.Date_Of_Birth,
                                    Sex = personal?.Sex,
                                    Marital_Status = personal?.Marital_Status,
                                    Ethnicity = personal?.Ethnicity,
                                    Physical_Address = personal?.Physical_Address,
                                    Po_Box = personal?.Po_Box,
                                    Town = personal?.Town,
                                    Country = personal?.Country,
                                    Tel_Home = personal?.Tel_Home,
                                    Tel_Mobile = personal?.Tel_Mobile,
                                    Tel_Office = personal?.Tel_Office,
                                    Residential_Address = personal?.Residential_Address,
                                    Blood_Group = personal?.Blood_Group,
                                    Allergies = personal?.Allergies,
                                    Health_Notes = personal?.Health_Notes,

                                    Personal_Last_Modified = TruncateToSeconds(personal?.last_Modified),
                                    Online_Personal_Modified = TruncateToSeconds(personal?.last_Modified),

                                    Eng_Date = job?.Eng_Date,
                                    Leave_Anniv = job?.Leave_Anniv,
                                    Sick_Anniv = job?.Sick_Anniv,
                                    Mat_Anniv = job?.Mat_Anniv,
                                    On_Probation = job?.On_Probation,
                                    Probation_Report = job?.Probation_Report,
                                    Confirmation_Date = job?.Confirmation_Date,
                                    Terms_Of_Service = job?.Terms_Of_Service,
                                    Is_Expat = job?.Is_Expat,
                                    Passport_Country = job?.Passport_Country,
                                    Passport_No = job?.Passport_No,
                                    Visa_Expiry = job?.Visa_Expiry,
                                    Work_Permit_No = job?.Work_Permit_No,
                                    Work_Permit_Expiry = job?.Work_Permit_Expiry,
                                    Visa_Terms = job?.Visa_Terms,
                                    Immigration_Notes = job?.Immigration_Notes,

                                    JobDetails_Last_Modified = TruncateToSeconds(job?.last_Modified),
                                    Online_JobDetails_Modified = TruncateToSeconds(job?.last_Modified),

                                    Spouse = family?.Spouse,
                                    Spouse_Id = family?.Spouse_Id,
                                    Spouse_Id_Date = family?.Spouse_Id_Date,
                                    Spouse_Id_Place = family?.Spouse_Id_Place,
                                    Spouse_Emp = family?.Spouse_Emp,
                                    Spouse_Add = family?.Spouse_Add,
                                    Spouse_Tel = family?.Spouse_Tel,
                                    No_Of_Children = family?.No_Of_Children,
                                    Childrens_Names = family?.Childrens_Names,
                                    Next_Of_Kin = family?.Next_Of_Kin,
                                    Next_Of_Kin_Address = family?.Next_Of_Kin_Address,
                                    Next_Of_Kin_Tel = family?.Next_Of_Kin_Tel,
                                    Next_Of_Kin_Rel = family?.Next_Of_Kin_Rel,
                                    Emerg_Contact = family?.Emerg_Contact,
                                    Emerg_Rel = family?.Emerg_Rel,
                                    Emerg_Add = family?.Emerg_Add,
                                    Emerg_Tel = family?.Emerg_Tel,

                                    Family_Last_Modified = TruncateToSeconds(family?.last_Modified),
                                    Online_Family_Modified = TruncateToSeconds(family?.last_Modified)
                                });

                                // One reset entry is queued for each employee written, which keeps
                                // resetInputs aligned with employeesToDownload.
                                resetInputs.Add(new SyncResetInput
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    EmployeeKey = key
                                });
                            }
                        }

              

                        if (employeesToDownload.Any())
                        {
                            LogActivity($"Downloading and resetting sync for {employeesToDownload.Count} employees in {company.CompanyName}, {division.DivisionName}");
                            // The write comes first and the resets second. The three reset calls
                            // run only after AddEmployeeRecordsBatchAsync returns, so if the write
                            // throws, the catch is reached and no online sync state is reset for
                            // this division.
                            await _melreriaApiHelper.AddEmployeeRecordsBatchAsync(employeesToDownload, company.DatabasePath, syncDateTime);
                            // The same resetInputs list goes to all three section resets,
                            // including sections that had no online change for that employee.
                            await _fastapiAppHelper.ResetPersonalSyncAsync(resetInputs);
                            await _fastapiAppHelper.ResetJobSyncAsync(resetInputs);
                            await _fastapiAppHelper.ResetFamilySyncAsync(resetInputs);
                            LogActivity("Done");
                        }
                        else
                        {
                            LogActivity($"No eligible employee records for download in {company.CompanyName}, {division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are contained per division. The message is logged and written to
                        // the company's error file, and the loop continues with the next division;
                        // writes already made for earlier divisions remain.
                        LogActivity($"Error syncing employee data for {company.CompanyName}, division {division.DivisionName}: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Employee download error: {ex.Message}");
                    }
                }
            }

            // Logged once every company and division has been attempted, whether or not any
            // division failed.
            LogActivity("Employee download sync completed.");
        }



        /// <summary>
        /// For each division, pushes changed banks and branches from _melreriaApiHelper to
        /// _fastapiAppHelper, then reconciles payroll per employee in both directions by comparing
        /// last-modified times. Banks/branches and payroll sit in separate try blocks, so a bank
        /// failure still lets payroll run for the same division.
        /// </summary>
        private async Task SynchronizePayrollDataAsync(
    List<Company> companies,
    string syncDateTime,
    bool isManualSync,
    HashSet<string> onlineFullSyncKeys,
    HashSet<string> resetKeys)
        {
            LogActivity("PAYROLL - Synchronizing data (two-way)...");

            foreach (var company in companies)
            {

                bool isManualForThisCompany = isManualSync || onlineFullSyncKeys.Contains(company.CompanyKey);

                foreach (var division in company.Divisions)
                {

                    // Both branches of this conditional give "*", so the bank, branch and payroll
                    // reads use "*" whatever the sync mode.
                    var retrievalWildcard = isManualForThisCompany ? "*" : "*";

                    //------- Banks and Branches ------------

                    try
                    {
                        var accessBanks = await _melreriaApiHelper.GetBanksAsync(company.CompanyKey, division.DivisionKey, retrievalWildcard);
                        var accessBranches = await _melreriaApiHelper.GetBankBranchesAsync(company.CompanyKey, division.DivisionKey, retrievalWildcard);

                        // Fetch from FastAPI
                        var onlineBanks = await _fastapiAppHelper.GetBanksAsync(company.CompanyKey, division.DivisionKey);
                        // The online bank and branch lists are fetched without a filter argument
                        // and are matched below on key fields.
                        var onlineBranches = await _fastapiAppHelper.GetBranchesAsync(company.CompanyKey, division.DivisionKey);

                        // A bank is uploaded when no online bank matches on bankID, CompanyKey and
                        // DivisionKey, or when the match has no last_modified. It is also uploaded
                        // when the local time is strictly newer. A null Banks_Last_Modified
                        // becomes MinValue, so it never wins against an existing dated online row.
                        var toUploadBanks = accessBanks.Where(ab =>
                        {
                            var existing = onlineBanks.FirstOrDefault(x =>
                                x.bankID == ab.bankID &&
                                x.CompanyKey == ab.CompanyKey &&
                                x.DivisionKey == ab.DivisionKey);

                            if (existing == null || existing.last_modified == null)
                                return true;

                            var local = DateTime.SpecifyKind(ab?.Banks_Last_Modified ?? DateTime.MinValue, DateTimeKind.Utc);
                            var online = DateTime.SpecifyKind(existing.last_modified.Value, DateTimeKind.Utc);

                            // Equal times are not uploaded. Rows that pass take last_modified from
                            // Banks_Last_Modified, or from DateTime.UtcNow when that is null; the
                            // null case can only reach here through a missing or undated online
                            // match.
                            return local > online;

                        }).Select(ab => new Banks
                        {
                            CompanyKey = ab.CompanyKey,
                            DivisionKey = ab.DivisionKey,
                            bankID = ab.bankID,
                            bankName = ab.bankName,
                            last_modified = DateTime.SpecifyKind(ab.Banks_Last_Modified ?? DateTime.UtcNow, DateTimeKind.Utc)
                        }).ToList();

                        // Branches follow the same rule as banks. They are matched on Bank against
                        // the local bankID, plus BranchID, CompanyKey and DivisionKey, and fall
                        // back to UtcNow for a null Branches_Last_Modified.
                        var toUploadBranches = accessBranches.Where(ab =>
                        {
                            var existing = onlineBranches.FirstOrDefault(x =>
                                x.Bank == ab.bankID &&
                                x.BranchID == ab.BranchID &&
                                x.CompanyKey == ab.CompanyKey &&
                                x.DivisionKey == ab.DivisionKey);

                            if (existing == null || existing.last_modified == null)
                                return true;

                            var local = DateTime.SpecifyKind(ab?.Branches_Last_Modified ?? DateTime.MinValue, DateTimeKind.Utc);
                            var online = DateTime.SpecifyKind(existing.last_modified.Value, DateTimeKind.Utc);

                            return local > online;

                        }).Select(ab => new Branches
                        {
                            CompanyKey = ab.CompanyKey,
                            DivisionKey = ab.DivisionKey,
                            Bank = ab.bankID,
                            BranchID = ab.BranchID,
                            BranchName = ab.BranchName,
                            last_modified = DateTime.SpecifyKind(ab.Branches_Last_Modified ?? DateTime.UtcNow, DateTimeKind.Utc)
                        }).ToList();

                        if (toUploadBanks.Any())
                        {
                            // The upload comes before the reset. ResetBanksAsync receives only the
                            // company and division keys, not the uploaded list, and is reached
                            // only if UpdateBanksAsync did not throw.
                            await _fastapiAppHelper.UpdateBanksAsync(toUploadBanks);
                            LogActivity($"Uploaded {toUploadBanks.Count} banks for {company.CompanyName}, division {division.DivisionName}");

                            await _melreriaApiHelper.ResetBanksAsync(company.CompanyKey, division.DivisionKey);
                        }
                        else
                        {
                            LogActivity($"No bank changes to upload for {company.CompanyName}, division {division.DivisionName}");
                        }

                        if (toUploadBranches.Any())
                        {
                            await _fastapiAppHelper.UpdateBankBranchesAsync(toUploadBranches);
                            LogActivity($"Uploaded {toUploadBranches.Count} branches for {company.CompanyName}, division {division.DivisionName}");

                            // As with banks, this reset covers the whole division and follows a
                            // successful branch upload.
                            await _melreriaApiHelper.ResetBranchesAsync(company.CompanyKey, division.DivisionKey);
                        }
                        else
                        {
                            LogActivity($"No branch changes to upload for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (Exception exBanks)
                    {
                        LogActivity("Error uploading banks/branches: " + exBanks.Message);
                        LogErrorToFile(company.DatabasePath, syncDateTime, "Bank sync error: " + exBanks.Message);

                    }

                    //------- Payroll -----------

                    try
                    {
                        // Payroll keys are drawn from both sides, so an employee present on only
                        // one side is still visited.
                        var accessPayroll = await _melreriaApiHelper.GetPayrollAsync(company.CompanyKey, division.DivisionKey, retrievalWildcard);


                        var onlinePayroll = await _fastapiAppHelper.GetUnsyncedPayrollAsync(company.CompanyKey, division.DivisionKey, retrievalWildcard);
                        var payrollEmployeeKeys = accessPayroll.Select(p => p.EmployeeKey)
                     .Union(onlinePayroll.Select(p => p.EmployeeKey))
                     .Distinct();

                        var toUpload = new List<PayrollData>();
                        var toDownload = new List<PayrollData>();
                        var resetList = new List<SyncResetInput>();
                        foreach (var key in payrollEmployeeKeys)
                        {
                            // Each lookup takes the first match for the EmployeeKey; any later
                            // duplicate on either side is ignored.
                            var accessItem = accessPayroll.FirstOrDefault(p => p.EmployeeKey == key);
                            var onlineItem = onlinePayroll.FirstOrDefault(p => p.EmployeeKey == key);

                            var localModified = accessItem?.Payroll_Last_Modified ?? DateTime.MinValue;
                            var onlineModified = TruncateToSeconds(onlineItem?.last_modified ?? DateTime.MinValue);

                            // Cases per key: a missing online row means upload, and a strictly
                            // newer local time means upload. A strictly newer online time means
                            // download; a missing local record counts as MinValue here. Equal
                            // times mean neither. For example, local 09:15:00 against online
                            // 09:14:59 uploads, and the reverse downloads.
                            var localUtc = DateTime.SpecifyKind(localModified, DateTimeKind.Utc);
                            var onlineUtc = DateTime.SpecifyKind(onlineModified, DateTimeKind.Utc);

                            // If no online copy, or local is newer → upload whole payroll record
                            if (onlineItem == null || (accessItem != null && localUtc > onlineUtc))
                            {
                                // When onlineItem is null, the key can only have come from
                                // accessPayroll, so this check always passes there; it protects
                                // the dereferences below.
                                if (accessItem != null)
                                {
                                    // The upload copies the identification and bank fields, and
                                    // sends the local timestamp as last_modified after relabelling
                                    // it UTC and passing it through TruncateToSeconds.
                                    toUpload.Add(new PayrollData
                                    {
                                        CompanyKey = accessItem.CompanyKey,
                                        DivisionKey = accessItem.DivisionKey,
                                        Num = accessItem.Num,
                                        EmployeeKey = accessItem.EmployeeKey,
                                        Bank = accessItem.Bank,
                                        Branch = accessItem.Branch,
                                        BankAc = accessItem.BankAc,
                                        Mobile = accessItem.Mobile,
                                        IDNO = accessItem.IDNO,
                                        PIN = accessItem.PIN,
                                        NSSFNO = accessItem.NSSFNO,
                                        NHIFNO = accessItem.NHIFNO,
                                        last_modified = TruncateToSeconds(DateTime.SpecifyKind(accessItem.Payroll_Last_Modified ?? DateTime.MinValue, DateTimeKind.Utc))


                                    });
                                }
                            }
                            else
                            {
                                // Reached when an online row exists and the local one is missing
                                // or not newer. Only a strictly newer online time downloads, and
                                // each download gets a matching reset entry so the two lists stay
                                // aligned.
                                if (onlineUtc > localUtc)

                                {
                                    toDownload.Add(onlineItem);
                                    resetList.Add(new SyncResetInput
                                    {
                                        CompanyKey = company.CompanyKey,
                                        DivisionKey = division.DivisionKey,
                                        EmployeeKey = key
                                    });
                                }
                            }
                        }

                        // --- Upload ---
                        if (toUpload.Any())
                        {
                            // Uploads are sent before downloads are written. ResetPayrollAsync is
                            // called for the whole division, not per uploaded key, and only after
                            // UpdatePayrollAsync returns.
                            await _fastapiAppHelper.UpdatePayrollAsync(toUpload);
                            LogActivity($"Uploaded {toUpload.Count} payroll records for {company.CompanyName}, division {division.DivisionName}");
                            await _melreriaApiHelper.ResetPayrollAsync(company.CompanyKey, division.DivisionKey);
                        }

                        // --- Download ---
                        if (toDownload.Any())
                        {
                            // Online rows are re-projected so that Payroll_Last_Modified and
                            // Online_Payroll_Modified both carry the online timestamp. A null
                            // timestamp becomes MinValue before TruncateToSeconds.
                            var downloadPayload = toDownload.Select(a => new PayrollData
                            {
                                CompanyKey = a.CompanyKey,
                                DivisionKey = a.DivisionKey,
                                Num = a.Num,
                                EmployeeKey = a.EmployeeKey,
                                Bank = a.Bank,
                                Branch = a.Branch,
                                BankAc = a.BankAc,
                                Mobile = a.Mobile,
                                IDNO = a.IDNO,
                                PIN = a.PIN,
                                NSSFNO = a.NSSFNO,
                                NHIFNO = a.NHIFNO,
                                Payroll_Last_Modified = TruncateToSeconds(a.last_modified ?? DateTime.MinValue),

                                Online_Payroll_Modified = TruncateToSeconds(a.last_modified ?? DateTime.MinValue)

                            }).ToList();

                            // The reset below runs only after this batch write returns. A write
                            // that throws goes straight to the catch and leaves the online payroll
                            // sync state untouched for these keys.
                            await _melreriaApiHelper.AddPayrollBatchAsync(downloadPayload, company.DatabasePath, syncDateTime);


                            LogActivity($"Downloaded {downloadPayload.Count} payroll records for {company.CompanyName}, division {division.DivisionName}");

                            // Confirm pulled payroll as synced
                            await _fastapiAppHelper.ResetPayrollSyncAsync(resetList);

                            LogActivity($"Reset payroll sync flags for {company.CompanyName}, division {division.DivisionName}");


                        }

                        // Logged only when both lists are empty; a division with changes logs
                        // per-direction messages instead.
                        if (!toUpload.Any() && !toDownload.Any())
                        {
                            LogActivity($"No payroll changes found to sync for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }

                    catch (Exception ex)
                    {
                        // Payroll errors are contained per division, as in the bank block: logged,
                        // appended through LogErrorToFile, and then the next division runs.
                        LogActivity($"Error during payroll sync: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Payroll sync failed: {ex.Message}");

                    }

                }



            }

            // Logged once every company and division has been attempted, whether or not any bank
            // or payroll block failed.
            LogActivity("Payroll synchronization completed.");
        }
    }
}
