/*
 * Builds the list of companies to sync from the payroll INI file and their databases, checks each
 * company's subscription with the online service, and pushes division lists and local deletions
 * online. RetrieveCompanyAndDivisionDataAsync reads every database path named in the INI file and
 * merges companies that share a key. It keeps only those whose ProcessLeave flag ends up true,
 * fills the companies and divisions grids, and returns the kept companies with the keys flagged
 * online for full sync or reset. DeleteDeletedRecordsAsync takes such a list and turns each
 * locally deleted record into an online delete call, then acknowledges the record.
 * UploadDivisionsAsync sends each company's divisions in the same Item1/Item2/Item3 shape that
 * retrieval uses.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using Newtonsoft.Json;
using NorreRio.Helpers;
using NorreRio.Models;

namespace NorreRio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns an empty list and two empty sets when the INI file yields no database paths.
    /// Otherwise the list holds only companies that passed the subscription check, each carrying
    /// every division merged in from databases that share its CompanyKey. Both key sets compare
    /// case-insensitively. The subscription service is queried each time a company key is not
    /// already in the list, and the database reads run on a worker thread through Task.Run.
    /// </summary>
    private async Task<(List<Company> companies,
                            HashSet<string> onlineFullSyncKeys,
                            HashSet<string> resetKeys)>
        RetrieveCompanyAndDivisionDataAsync()
    {
        LogActivity("COMPANIES AND SUBSCRIPTIONS - Retrieving company and division data...");

        // The same INI file is read twice: once here for the list of database sections, and again
        // per section below for the company names.
        var iniFilePath = IniFileHelper.PayrollIniFilePath;

        var databasePaths = IniFileHelper.ReadIniFile(iniFilePath, LogActivity);
        // The loaded settings supply the ServerId that is sent with every subscription query.
        var settings = SettingsManager.LoadSettings();

        // Returning here happens before the grid binding at the end, so both grids keep whatever
        // they showed before this call.
        if (databasePaths.Count == 0)
        {
            LogActivity("No database paths found. Please check the INI file.");
            return (
                new List<Company>(),
                new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            );
        }

        // Keys of the companies flagged online for full sync or reset
        var onlineFullSyncKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both sets stay empty unless the subscription reply for a company sets full_sync or
        // reset.
        var resetKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var companies = new List<Company>();
        // The display lists are kept apart from companies so that a company blocked by the
        // subscription check still gets a grid row after it is removed from the sync list.
        var companyDisplays = new List<CompanyDisplay>();
        var divisionDisplays = new List<DivisionDisplay>();

        foreach (var databasePath in databasePaths)
        {
            // The database path doubles as the INI section name, so each path's section must hold
            // its own COMPANY NAME and SHORT COMPANY NAME entries.
            var companyName = IniFileHelper.GetIniValue(iniFilePath, databasePath, "COMPANY NAME");
            var shortCompanyName = IniFileHelper.GetIniValue(iniFilePath, databasePath, "SHORT COMPANY NAME");

            // The database read is blocking, so it runs on the thread pool. It can return several
            // companies for one path, and each is handled on its own below.
            var dbCompanies = await Task.Run(() =>
                DatabaseHelper.GetCompanyDetails(
                    databasePath, companyName, shortCompanyName, LogActivity));

            foreach (var dbCompany in dbCompanies)
            {
                // common DB fields
                dbCompany.DatabasePath = databasePath;

                // The key match here uses ==, so it is case-sensitive, unlike the two key sets. A
                // match only merges divisions. No second subscription check is made and no second
                // company row is added.
                var existing = companies.FirstOrDefault(c => c.CompanyKey == dbCompany.CompanyKey);
                if (existing is not null)
                {
                // Divisions are deduplicated by DivisionKey. For example, if the existing company
                // holds A and B and this database brings B and C, only C is added and logged.
                foreach (var div in dbCompany.Divisions)
                    if (!existing.Divisions.Any(d => d.DivisionKey == div.DivisionKey))
                    {
                        existing.Divisions.Add(div);
                        LogActivity($"Added division: {div.DivisionName} for company {existing.CompanyName}");
                    }
                    }
                    else
                    {
                        // The company joins the list before its subscription is checked. The
                        // ProcessLeave result then decides, after the grid row is added, whether
                        // it is removed again. A removed key is no longer found by the lookup
                        // above, so a later database with the same key is checked afresh.
                        companies.Add(dbCompany);
                        LogActivity("Added new company: " + dbCompany.CompanyName);
                        // Subscription check
                        string subscriptionStatus = "None";   // default if lookup fails

            // Any exception in this block, including one from the acknowledgement calls further
            // down, ends in ProcessLeave being false, so the company is dropped from the sync
            // list.
            try
            {
                            LogActivity("Getting subscription status for " + dbCompany.CompanyName);
                
                // The query sends the company key, the fixed product label, the current local
                // time, the configured server id and this machine's name.
                var subscriptionResult = await _fastapiAppHelper!.GetSubscriptionStatusAsync(dbCompany.CompanyKey, "HR MANAGEMENT", DateTime.Now,
                    settings.ServerId,
                    Environment.MachineName);

                // When the service refuses this server, the grid label becomes SERVER_BLOCKED and
                // the server's message is logged.
                if (!subscriptionResult.server_allowed)
                {
                    dbCompany.ProcessLeave = false;
                    subscriptionStatus = "SERVER_BLOCKED";
                    LogActivity(
                        $"Sync blocked for {dbCompany.CompanyName}: " + subscriptionResult.server_message);
                }
                else
                {
                                if (subscriptionStatus == "Live" || subscriptionStatus == "Trial" || subscriptionStatus == "Dunning")
                                {
                        dbCompany.ProcessLeave = true;
                        LogActivity("Subscription for company " + dbCompany.CompanyName + " is valid: " + subscriptionStatus);
                    }
                    else
                    {
                        dbCompany.ProcessLeave = false;
                    }
                }

                // When the reply carries a non-empty status, its dates, posting permission,
                // full-sync period and reset flag are copied onto the company, and that status
                // becomes the grid label in place of the default.
                if (subscriptionResult != null && !string.IsNullOrEmpty(subscriptionResult.SubscriptionStatus))
                {
                    subscriptionStatus = subscriptionResult.SubscriptionStatus;

                    dbCompany.SubscriptionStartDate = subscriptionResult.SubscriptionStartDate;
                    dbCompany.SubscriptionEndDate = subscriptionResult.SubscriptionEndDate;
                    dbCompany.SubscriptionStatus = subscriptionStatus;

                    dbCompany.can_sync_payroll_postings = subscriptionResult.can_sync_payroll_postings;
                    dbCompany.full_sync = subscriptionResult.full_sync;
                    dbCompany.reset = subscriptionResult.reset;
                    dbCompany.full_sync_yearx = subscriptionResult.full_sync_yearx;
                    dbCompany.full_sync_monthx = subscriptionResult.full_sync_monthx;

                    LogActivity("Received subscription status for company " + dbCompany.CompanyName + ": " + subscriptionStatus);

                    // Only these three exact, case-sensitive values let the company sync. For
                    // example, "Cancelled" or "live" sets ProcessLeave to false.
                    if (subscriptionStatus == "Live" || subscriptionStatus == "Trial" || subscriptionStatus == "Dunning")
                    {
                        dbCompany.ProcessLeave = true;
                        LogActivity("Subscription for company " + dbCompany.CompanyName + " is valid: " + subscriptionStatus);
                    }
                    else
                    {
                        dbCompany.ProcessLeave = false;           // block sync for other statuses
                    }
                                // Online full-sync and reset requests
                                if (subscriptionResult.full_sync)
                                {
                                    // The key is added before ResetFullSyncAsync is awaited. If
                                    // that call throws, the key is still returned, while the catch
                                    // sets ProcessLeave false and the company is removed.
                                    onlineFullSyncKeys.Add(dbCompany.CompanyKey);
                                    await _fastapiAppHelper!.ResetFullSyncAsync(dbCompany.CompanyKey);
                                    // The month is padded to two digits, so a year of 2023 and a
                                    // month of 3 log as 2023/03.
                                    LogActivity(
                                        $"FULL SYNC requested online for {dbCompany.CompanyName} " +
                                        $"from {dbCompany.full_sync_yearx}/{dbCompany.full_sync_monthx:00}");
                                }
                                // This check is independent of the full-sync check above, so one
                                // reply can put the same key in both sets.
                                if (subscriptionResult.reset)
                                {
                                    resetKeys.Add(dbCompany.CompanyKey);
                                    await _fastapiAppHelper!.ResetCompanyAsync(dbCompany.CompanyKey);
                                    LogActivity("FULL COMPANY RESET requested by online user");
                                }
                }
                else
                {
                    // With an empty status, the grid label stays at the default unless the server
                    // block above set SERVER_BLOCKED.
                    dbCompany.ProcessLeave = false;           // no valid status at all
                                    LogActivity("No valid subscription found for company " + dbCompany.CompanyName);
                                }
                            }
                            catch (HttpRequestException httpEx) when (httpEx.StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                // A 404 from any call in the try block is treated as having no
                                // subscription. This filter is checked before the general catch
                                // below.
                                LogActivity("Subscription not found for company " + dbCompany.CompanyName);
                                dbCompany.ProcessLeave = false;
                            }
            catch (Exception ex)
            {
                                // Only the message is logged. The grid row is still added with
                                // whatever label had been set before the failure.
                                LogActivity("Error checking subscription for company " + dbCompany.CompanyName + ": " + ex.Message);
                dbCompany.ProcessLeave = false;
            }

                        // Company row for the grid
                        companyDisplays.Add(new CompanyDisplay
            {
                CompanyName = dbCompany.CompanyName,
                SubscriptionStatus = subscriptionStatus,
                SubscriptionStartDate = dbCompany.SubscriptionStartDate,
                SubscriptionEndDate = dbCompany.SubscriptionEndDate
            });

                        // remove the company if NOT allowed to send leave records
                        if (!dbCompany.ProcessLeave) companies.Remove(dbCompany);
                    }

                        // add divisions
                        foreach (var division in dbCompany.Divisions)
                            {
                                // A division row is added for every division the database returned
                                // for this company. This includes blocked companies and divisions
                                // that were skipped as duplicates when merging, so the divisions
                                // grid can list the same division more than once.
                                divisionDisplays.Add(new DivisionDisplay
                {
                    CompanyName = dbCompany.CompanyName,
                                    DivisionName = division.DivisionName,
                    ApiAllowed = division.UseApi
                });
            }
                }
            }

            // The count is taken after blocked companies have been removed, so it covers only
            // companies that will sync.
            LogActivity($"Total companies for syncing: {companies.Count}");

            // Upload company divisions
        
            var allCompanyDivisions = new
            {
                CompanyDivisions = companies.SelectMany(c => c.Divisions.Select(d =>
                                   new
                                   {
                Item1 = c.CompanyKey,
                Item2 = d.DivisionKey,
                Item3 = d.DivisionName
                                   }))
            };

            // The payload is an object with a CompanyDivisions array of entries holding Item1
            // (company key), Item2 (division key) and Item3 (division name), covering every kept
            // company in one request.
            var allCompanyDivisionsJson = JsonConvert.SerializeObject(allCompanyDivisions, Formatting.Indented);

            // A failed upload is only logged. The grids are still bound and the companies are
            // still returned.
            try
            {
                await _fastapiAppHelper!.UpdateDivisionAsync(allCompanyDivisionsJson);
                LogActivity("Divisions updated");
            }
            catch (Exception ex)
            {
                LogActivity("Division update error: " + ex.Message);
            }


            // Bind the collections built above to the two grids
            CompaniesDataGrid.ItemsSource = companyDisplays;
            // The two lists are assigned as fresh collections on every call, replacing any earlier
            // rows.
            DivisionsDataGrid.ItemsSource = divisionDisplays;

            // Return the companies to sync and the flagged key sets
            return (companies, onlineFullSyncKeys, resetKeys);
    }

    /// <summary>
    /// For each company, the division list is fetched online instead of using company.Divisions,
    /// and the deleted-record log is read per division. Each record is sent to the delete call
    /// matching its DeletedFromTable value and then acknowledged by its ID. Errors are contained
    /// per record, and then per company, so one failure does not stop the run.
    /// </summary>
    private async Task DeleteDeletedRecordsAsync(List<Company> companies)
        {
        LogActivity("DELETING online records for those deleted locally...");
        foreach (var company in companies)
        {
            try
            {
                // If this lookup or a per-division lookup below fails, the outer catches end the
                // work for this company and the loop moves on to the next company.
                var divisions = await _melreriaApiHelper!.GetDivisionsAsync(company.CompanyKey);
                            localApiOk = true;
                foreach (var division in divisions)
                {
                    // Each division's deletions are fetched and processed fully before the next
                    // division is read.
                    var deletedRecords = await _melreriaApiHelper.GetDeletedRecordsAsync(
                        company.CompanyKey, division.DivisionKey);

                    // A null result is skipped silently, the same as an empty list.
                    if (deletedRecords != null)
                {
                        foreach (var record in deletedRecords)
                        {
                            // Each record has its own try, so a failed delete or acknowledgement
                            // is logged and the remaining records still run.
                            try
                            {
                            

                            // Table names are matched exactly, including case and spaces. Keys are
                            // chosen per table: code tables use record.Code, banks use MelreriaID
                            // as the bank, and postings use Yearz/Monthz/Code.
                            if (record.DeletedFromTable == "LEAVE")
                            {
                                // Leave records are identified by their leave application id,
                                // MelreriaID and employee, with no division key. The timestamp
                                // string is formatted as yyyyMMdd_HHmmss and built fresh on each
                                // call.
                                await _fastapiAppHelper!.DeleteLeaveRecordAsync(
                                    record.LeaveApplicationID,
                                    record.MelreriaID,
                                    record.EmployeeKey,
                                    company.DatabasePath,
                                    company.CompanyKey,
                                    DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    LogActivity,
                                    LogErrorToFile);
                            }
                            else if (record.DeletedFromTable == "HR_MASTER")

                            {
                                // An employee deletion needs only the employee key plus the
                                // company's database path and key.
                                await _fastapiAppHelper!.DeleteEmployeeAsync(
                                    record.EmployeeKey,
                                    company.DatabasePath,
                                    company.CompanyKey,
                                    DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    LogActivity,
                                    LogErrorToFile); 
                            }
                            else if (record.DeletedFromTable == "ADVANCES")
                            {
                                // This and the following per-employee record types all take the
                                // database path, company, division, employee and MelreriaID, along
                                // with the two logging callbacks.
                                await _fastapiAppHelper!.DeleteAdvanceRecordAsync(
                                    company.DatabasePath, 
                                    company.CompanyKey, 
                                    division.DivisionKey, 
                                    record.EmployeeKey,
                                    record.MelreriaID,
                                    DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    LogActivity,
                                    LogErrorToFile);
                            }
                            else if (record.DeletedFromTable == "GOAL_PROGRESS")
                            {
                                await _fastapiAppHelper!.DeleteGoalProgressAsync(
                                    company.DatabasePath,
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    record.MelreriaID,
                                    DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    LogActivity,
                                    LogErrorToFile);
                            }
                            else if (record.DeletedFromTable == "EMPLOYEE GOALS")
                            {
                                await _fastapiAppHelper!.DeleteEmployeeGoalAsync(
                                    company.DatabasePath,
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    record.EmployeeKey,
                                    record.MelreriaID,
                                    DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    LogActivity,
                                    LogErrorToFile);
                            }
                            else if (record.DeletedFromTable == "EMPLOYEE GOALS REVIEWS")
                            {
                                await _fastapiAppHelper!.DeleteEmployeeGoalReviewAsync(
                                    company.DatabasePath,
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    record.EmployeeKey,
                                    record.MelreriaID,
                                    DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    LogActivity,
                                    LogErrorToFile);
                            }
                            else if (record.DeletedFromTable == "DISCIPLINARY")
                            {
                                await _fastapiAppHelper!.DeleteDisciplinaryAsync(
                                    company.DatabasePath,
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    record.EmployeeKey,
                                    record.MelreriaID,
                                    DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    LogActivity,
                                    LogErrorToFile);
                            }
                            else if (record.DeletedFromTable == "COMMENDATIONS")
                            {
                                await _fastapiAppHelper!.DeleteCommendationAsync(
                                    company.DatabasePath,
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    record.EmployeeKey,
                                    record.MelreriaID,
                                    DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    LogActivity,
                                    LogErrorToFile);
                            }
                            else if (record.DeletedFromTable == "SUGGESTIONS")
                            {
                                await _fastapiAppHelper!.DeleteSuggestionAsync(
                                    company.DatabasePath,
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    record.EmployeeKey,
                                    record.MelreriaID,
                                    DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    LogActivity,
                                    LogErrorToFile);
                            }
                            else if (record.DeletedFromTable == "CONTRACTS")
                            {
                                await _fastapiAppHelper!.DeleteContractAsync(
                                    company.DatabasePath,
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    record.EmployeeKey,
                                    record.MelreriaID,
                                    DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    LogActivity,
                                    LogErrorToFile);
                            }
                            else if (record.DeletedFromTable == "EDUCATION")
                            {
                                await _fastapiAppHelper!.DeleteTrainingAsync(
                                    company.DatabasePath,
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    record.EmployeeKey,
                                    record.MelreriaID,
                                    DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    LogActivity,
                                    LogErrorToFile);
                            }
                            else if (record.DeletedFromTable == "MESSAGE")
                            {
                                await _fastapiAppHelper!.DeleteNoticeAsync(
                                    company.DatabasePath,
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    record.EmployeeKey,
                                    record.MelreriaID,
                                    DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    LogActivity,
                                    LogErrorToFile);
                            }
                            else if (record.DeletedFromTable == "MESSAGE EMPLOYEES")
                            {
                                await _fastapiAppHelper!.DeleteNoticeEmployeeAsync(
                                    company.DatabasePath,
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    record.EmployeeKey,
                                    record.MelreriaID,
                                    DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    LogActivity,
                                    LogErrorToFile);
                            }
                            else if (record.DeletedFromTable == "ED CODES")
                            {
                                // The code-table deletions below send request objects without
                                // logging callbacks, so their failures reach this method only as
                                // exceptions caught by the per-record catch.
                                await _fastapiAppHelper!.DeleteEDCodeAsync(new CompanyDivisionCodeDeleteRequest
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    code = record.Code
                                });
                            }
                            else if (record.DeletedFromTable == "BENEFIT CODES")
                            {
                                // Benefit codes are keyed by year as well as code, unlike the
                                // other code tables.
                                await _fastapiAppHelper!.DeleteBenefitCodeAsync(new BenefitCodeDeleteRequest{
                                        CompanyKey = company.CompanyKey,
                                        DivisionKey = division.DivisionKey,
                                        yearz = record.Yearz,
                                        code = record.Code
                                    });
                            }
                            else if (record.DeletedFromTable == "POSTING GROUP")
                            {
                                await _fastapiAppHelper!.DeletePostingGroupAsync(new CompanyDivisionCodeDeleteRequest
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    code = record.Code
                                });
                            }
                            else if (record.DeletedFromTable == "PAY POINT")
                            {
                                await _fastapiAppHelper!.DeletePaypointAsync(new CompanyDivisionCodeDeleteRequest
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    code = record.Code
                                });
                            }
                            else if (record.DeletedFromTable == "DEPARTMENT")
                            {
                                await _fastapiAppHelper!.DeleteDepartmentAsync(new CompanyDivisionCodeDeleteRequest
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    code = record.Code
                                });
                            }
                            else if (record.DeletedFromTable == "ED POSTING")
                            {
                                // Earning and deduction postings are identified by employee, year,
                                // month and code.
                                await _fastapiAppHelper!.DeleteTranAsync(new TranDeleteRequest
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    EmployeeKey = record.EmployeeKey,
                                    YEARZ = record.Yearz,
                                    MONTHZ = record.Monthz,  
                                    CODE = record.Code 
                                });
                            }
                            else if (record.DeletedFromTable == "BENEFIT POSTING")
                            {
                                // Benefit postings use the same key set as ED postings but go
                                // through their own endpoint.
                                await _fastapiAppHelper!.DeleteBenefitPostingAsync(new BenefitPostingDeleteRequest
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    EmployeeKey = record.EmployeeKey,
                                    YEARZ = record.Yearz,
                                    MONTHZ = record.Monthz,  
                                    CODE = record.Code 
                                });
                            }
                            else if (record.DeletedFromTable == "BANK")
                            {
                                // A bank is deleted by the MelreriaID alone within the company and
                                // division.
                                await _fastapiAppHelper!.DeleteBankAsync(new DeleteBankDto
                                {
                                    CompanyKey = company.CompanyKey, 
                                    DivisionKey = division.DivisionKey, 
                                    Bank = record.MelreriaID
                                });
                            }
                            else if (record.DeletedFromTable == "BRANCH")
                            {
                                // A branch is identified by its bank (MelreriaID) together with
                                // its branch ID (Code).
                                await _fastapiAppHelper!.DeleteBranchAsync(new DeleteBranchDto
                                {
                                    CompanyKey = company.CompanyKey, 
                                    DivisionKey = division.DivisionKey, 
                                    Bank = record.MelreriaID,
                                    BranchID = record.Code,
                                });
                            }
                            else if (record.DeletedFromTable == "PENSION PROVIDER")
                            {
                                await _fastapiAppHelper!.DeletePensionProvidersAsync(new CompanyDivisionCodeDeleteRequest
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    code = record.Code
                                });
                            }
                             else if (record.DeletedFromTable == "CURRENCY")
                            {
                                await _fastapiAppHelper!.DeleteCurrencyAsync(new CompanyDivisionCodeDeleteRequest
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    code = record.Code
                                });
                            }
                            else if (record.DeletedFromTable == "WORK ASSIGNMENT")
                            {
                                // The assignment lookup tables below are all deleted by company,
                                // division and MelreriaID, with no logging callbacks.
                                await _fastapiAppHelper!.DeleteWorkAssignmentAsync(
                                    company.CompanyKey, 
                                    division.DivisionKey, 
                                    record.MelreriaID);
                            }
                            else if (record.DeletedFromTable == "ASSIGNMENT CLIENT")
                            {
                                await _fastapiAppHelper!.DeleteAssignmentClientAsync(
                                    company.CompanyKey, 
                                    division.DivisionKey, 
                                    record.MelreriaID);
                            }
                            else if (record.DeletedFromTable == "ASSIGNMENT STATUS")
                            {
                                await _fastapiAppHelper!.DeleteAssignmentStatusAsync(
                                    company.CompanyKey, 
                                    division.DivisionKey, 
                                    record.MelreriaID);
                            }
                            else if (record.DeletedFromTable == "ASSIGNMENT TYPE")
                            {
                                await _fastapiAppHelper!.DeleteAssignmentTypeAsync(
                                    company.CompanyKey, 
                                    division.DivisionKey, 
                                    record.MelreriaID);
                            }
                            else if (record.DeletedFromTable == "ASSIGNMENT VEHICLE")
                            {
                                await _fastapiAppHelper!.DeleteAssignmentVehicleAsync(
                                    company.CompanyKey, 
                                    division.DivisionKey, 
                                    record.MelreriaID);
                            }
                            else if (record.DeletedFromTable == "GOALS")
                            {
                                // The GOALS table is passed to the goal type deletion.
                                await _fastapiAppHelper!.DeleteGoalTypeAsync(
                                    company.CompanyKey, 
                                    division.DivisionKey, 
                                    record.MelreriaID);
                            }
                            else if (record.DeletedFromTable == "GOAL_CATEGORY")
                            {
                                await _fastapiAppHelper!.DeleteGoalCategoryAsync(
                                    company.CompanyKey, 
                                    division.DivisionKey, 
                                    record.MelreriaID);
                            }
                            // The acknowledgement runs after whichever branch matched, and also
                            // when no table name matched, so unrecognised records are acknowledged
                            // without any delete call. It is skipped when the delete above throws.
                            await _melreriaApiHelper.DeleteDeletedRecordAsync(company.CompanyKey, division.DivisionKey, record.ID);
                            }
                            catch (Exception ex)
                            {
                                // The failure is written both to the activity log and to the error
                                // file under the company's database path.
                                LogActivity($"Error deleting record ID {record.ID} for company {company.CompanyName}, division {division.DivisionName}: {ex.Message}");
                                LogErrorToFile(company.DatabasePath, DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                                    $"Error deleting record ID {record.ID}: {ex.Message}");
                            }
                    }
                }
            }
            }
            catch (HttpRequestException httpEx) when (httpEx.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                // A 404 raised outside the per-record try, from the division lookup or a
                // deleted-record lookup, is reported as nothing to delete and ends this company. A
                // 404 inside a record's handling is caught by the per-record catch first.
                LogActivity("No deleted records found for company " + company.CompanyName);   
            }
            catch (Exception ex)
            {
                // Any other failure at company level is logged and the loop continues with the
                // next company.
                LogActivity("Error deleting records for company " + company.CompanyName + ": " + ex.Message);
            }
        }
            // This line is reached after every company has been attempted, whatever errors were
            // logged along the way.
            LogActivity("Deleted records processed.");
        }

    // Upload divisions
    private async Task UploadDivisionsAsync(List<Company> companies)
    {
        // Uploads each company's divisions in a separate request, using the same payload shape as
        // the combined upload during retrieval, and sets each division's CompanyKey from its
        // owning company along the way.
        LogActivity("DIVISIONS - Uploading records...");

        foreach (var company in companies)
        {
            // The projection writes CompanyKey onto each Division object. ToList makes it run
            // immediately, so the change is made even when the company has no upload or the upload
            // fails.
            var divisions = company.Divisions.Select(division =>
            {
                division.CompanyKey = company.CompanyKey;
                return new
                {
                    Item1 = division.CompanyKey,
                    Item2 = division.DivisionKey,
                    Item3 = division.DivisionName
                };
            }).ToList();
            // The wrapper gives the body a CompanyDivisions array whose entries carry Item1, Item2
            // and Item3, matching the retrieval payload.
            var wrapper = new { CompanyDivisions = divisions };
            string divisionsJson = JsonConvert.SerializeObject(wrapper, Formatting.Indented);
            // A company with no divisions is logged and skipped, so no empty request is sent.
            if (divisions.Any())
            {
                try
                {
                    // One request is made per company, so a failure affects only that company's
                    // divisions.
                    await _fastapiAppHelper!.UpdateDivisionAsync(divisionsJson);
                    LogActivity("Uploaded divisions for company " + company.CompanyName);
                }
                catch (Exception divEx)
                {
                    // The error is logged and the loop continues with the next company.
                    LogActivity("Error uploading divisions for company " + company.CompanyName + ": " + divEx.Message);
                }
            }
            else
            {
                LogActivity("No divisions to upload for company " + company.CompanyName);
            }
        }
        // This summary is logged once all companies have been tried, including any that failed.
        LogActivity("Divisions processed");
    }
}
