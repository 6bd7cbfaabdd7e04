/*
 * Uploads local training and contract records to the remote service, one division at a time for
 * each company. For each division a fetch flag is chosen, local records come from the Melreria API
 * and the remote set from the FastAPI helper, and only records that are new remotely or newer than
 * their remote timestamp are sent in one batch. After that, the Melreria reset call runs for the
 * division. A failure in one division is written to the activity log and the company's error file,
 * and the loops go on. Both methods follow the same steps through the same two helpers and logging
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NorreRio.Models;
using Newtonsoft.Json;

namespace NorreRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Calls are awaited one after another, so divisions are handled strictly in list order and
        /// never in parallel.
        /// </summary>
        private async Task SynchronizeTrainingsAsync(
            List<Company> companies, 
            string syncDateTime, 
            bool isManualSync, 
            HashSet<string> onlineFullSyncKeys, 
            HashSet<string> resetKeys)
        {
            LogActivity("TRAINING - Uploading records...");
            
            // Full or partial sync is decided once per company, so every division of that company
            // gets the same flag.
            foreach (var company in companies)
            {
                // Check if manual forces full, otherwise check online flag safely
                bool isManualForThisCompany = isManualSync || onlineFullSyncKeys.Contains(company.CompanyKey);

                foreach (var division in company.Divisions)
                {
                    // For example, with isManualSync false and the company key in
                    // onlineFullSyncKeys, the flag is "*".
                    string syncFlag = isManualForThisCompany ? "*" : "~";

                    // The try covers a single division, so an exception here skips only the rest
                    // of this division.
                    try
                    {
                        // Fetch local trainings filtered by the sync flag
                        var accessTrainings = await _melreriaApiHelper.GetTrainingsAsync(company.CompanyKey, division.DivisionKey, syncFlag);

                        // Fetch remote trainings from FastAPI
                        var onlineTrainings = await _fastapiAppHelper.GetTrainingsAsync(company.CompanyKey, division.DivisionKey);

                        // With no local records, neither the upload nor the reset is called, and
                        // only a log line is written.
                        if (accessTrainings.Any())
                        {
                            // Kept records are copied into Trainings objects, and a missing local
                            // timestamp is replaced with the current UTC time.
                            var payload = accessTrainings
                                .Where(ap =>
                                {
                                    // Each local record scans the whole online list, so the cost
                                    // is local count times online count. If an online
                                    // Melreria_id appears twice, the first match decides.
                                    var onlineTrainingsMatch = onlineTrainings.FirstOrDefault(x => x.Melreria_id == ap.Melreria_id);
                                    
                                    // With no remote match the record is new, and with no remote
                                    // timestamp nothing can be compared, so both cases are
                                    // uploaded.
                                    if (onlineTrainingsMatch == null || onlineTrainingsMatch.last_modified == null)
                                        return true;

                                    // SpecifyKind only labels the value as UTC without shifting
                                    // its clock time. A null local timestamp becomes MinValue,
                                    // which never beats a remote time, so such a record goes up
                                    // only when the remote copy is missing or has no timestamp.
                                    var localTime = System.DateTime.SpecifyKind(ap?.Education_Last_Modified ?? System.DateTime.MinValue, System.DateTimeKind.Utc);
                                    var onlineTime = System.DateTime.SpecifyKind(onlineTrainingsMatch.last_modified.Value, System.DateTimeKind.Utc);
                                    
                                    // The comparison is strict: local 10:05 against online 10:00
                                    // is sent, but both at 10:00 is skipped.
                                    return localTime > onlineTime;
                                })
                                .Select(ap => new Trainings
                                {
                                    CompanyKey = ap.CompanyKey,
                                    DivisionKey = ap.DivisionKey,
                                    EmployeeKey = ap.EmployeeKey,
                                    Completed = ap.Completed,
                                    From_Date = ap.From_Date,
                                    To_Date = ap.To_Date,
                                    Course = ap.Course,
                                    Venue = ap.Venue,
                                    Desc = ap.Desc,
                                    Melreria_id = ap.Melreria_id,
                                    last_modified = ap.Education_Last_Modified.HasValue
                                        ? System.DateTime.SpecifyKind(ap.Education_Last_Modified.Value, System.DateTimeKind.Utc)
                                        : DateTime.UtcNow
                                })
                                .ToList();

                            // The payload can be empty even when local records exist, if all are
                            // already current remotely. The reset below still runs in that case.
                            if (payload.Any())
                            {
                                // The whole division goes up in one call. If it throws, control
                                // jumps to the catch and the reset below is skipped.
                                await _fastapiAppHelper.UpdateTrainingsAsync(payload);
                                LogActivity($"Uploaded {payload.Count} training records for {company.CompanyName}, division {division.DivisionName}");
                            }
                            else
                            {
                                LogActivity($"No new training records found for {company.CompanyName}, division {division.DivisionName}");
                            }

                            // Reset via Melreria API
                            await _melreriaApiHelper.ResetTrainingsAsync(company.CompanyKey, division.DivisionKey);
                        }
                        else
                        {
                            LogActivity($"No new training records found for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogActivity($"Error uploading training records: {ex.Message}");
                        // The error goes to a file tied to the company's DatabasePath and tagged
                        // with this run's syncDateTime.
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Training upload failed: {ex.Message}");
                    }
                }
            }
            // Logged after every company has been visited, even if some divisions failed.
            LogActivity("Training upload completed.");
        }

        /// <summary>
        /// Mirrors the training upload with Contracts records, Contracts_Last_Modified as the
        /// timestamp, and Stop_Date mapped to End_Date.
        /// </summary>
        private async Task SynchronizeContractsAsync(
            List<Company> companies, 
            string syncDateTime, 
            bool isManualSync, 
            HashSet<string> onlineFullSyncKeys, 
            HashSet<string> resetKeys)
        {
            LogActivity("CONTRACT - Uploading records...");
            
            foreach (var company in companies)
            {
                // Either a manual run or the company's presence in onlineFullSyncKeys forces a
                // full sync for all its divisions.
                bool isManualForThisCompany = isManualSync || onlineFullSyncKeys.Contains(company.CompanyKey);

                foreach (var division in company.Divisions)
                {
                    // "*" is passed for a full sync and "~" otherwise, and that flag selects which
                    // local contracts the Melreria API returns.
                    string syncFlag = isManualForThisCompany ? "*" : "~";

                    try
                    {
                        var accessContracts = await _melreriaApiHelper.GetContractsAsync(company.CompanyKey, division.DivisionKey, syncFlag);

                        // The remote list is fetched even for a full sync, because the filter
                        // below still compares timestamps against it.
                        var onlineContracts = await _fastapiAppHelper.GetContractsAsync(company.CompanyKey, division.DivisionKey);

                        if (accessContracts.Any())
                        {
                            // In the copy, a null local timestamp falls back to the current UTC
                            // time before being labelled UTC.
                            var payload = accessContracts
                                .Where(ap => 
                                {
                                    // Matching uses Melreria_id only. Company and division keys
                                    // are not compared, because the online list was already
                                    // fetched for this company and division.
                                    var onlineContractMatch = onlineContracts.FirstOrDefault(x => x.Melreria_id == ap.Melreria_id);
                                    
                                    if (onlineContractMatch == null || onlineContractMatch.last_modified == null)
                                        return true; 

                                    // A null local timestamp becomes MinValue, so it is never
                                    // newer than a remote timestamp that is present.
                                    var localTime = System.DateTime.SpecifyKind(ap?.Contracts_Last_Modified ?? System.DateTime.MinValue, System.DateTimeKind.Utc);
                                    var onlineTime = System.DateTime.SpecifyKind(onlineContractMatch.last_modified.Value, System.DateTimeKind.Utc);
                                    // Equal timestamps are not re-sent. Only a strictly later
                                    // local time counts as a change.
                                    return localTime > onlineTime;
                                })
                                .Select(ap => new Contracts 
                                {
                                    CompanyKey = ap.CompanyKey,
                                    DivisionKey = ap.DivisionKey,
                                    EmployeeKey = ap.EmployeeKey,
                                    Current = ap.Current,
                                    Start_Date = ap.Start_Date,
                                    End_Date = ap.Stop_Date,
                                    Position = ap.Position,
                                    Responsibilities = ap.Responsibilities,
                                    Contract_Details = ap.Contract_Details,
                                    Melreria_id = ap.Melreria_id,
                                    last_modified = System.DateTime.SpecifyKind(ap.Contracts_Last_Modified ?? System.DateTime.UtcNow, System.DateTimeKind.Utc)
                                })
                                .ToList();

                            // All contracts may be filtered out as up to date, leaving nothing to
                            // send.
                            if (payload.Any())
                            {
                                await _fastapiAppHelper.UpdateContractsAsync(payload);
                                LogActivity($"Uploaded {payload.Count} contract records for {company.CompanyName}, division {division.DivisionName}");
                            }
                            else
                            {
                                LogActivity($"No new contract records found for {company.CompanyName}, division {division.DivisionName}");
                            }

                            // Runs whenever local contracts were returned, whether or not any were
                            // uploaded, but not after a failed upload.
                            await _melreriaApiHelper.ResetContractsAsync(company.CompanyKey, division.DivisionKey);
                        }
                        else
                        {
                            LogActivity($"No new contract records found for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogActivity($"Error uploading contract records: {ex.Message}");
                        // The error is logged against this company's database path, and the loop
                        // continues with the next division.
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Contract upload failed: {ex.Message}");
                    }
                }
            }
            // Printed once at the end, regardless of how many divisions failed.
            LogActivity("Contract upload completed.");
        }
    }
}
