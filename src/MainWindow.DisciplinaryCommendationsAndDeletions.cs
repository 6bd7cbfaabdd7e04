/*
 * Pushes locally changed disciplinary and commendation records up to the online service, then
 * applies online deletions of goal reviews and suggestions to the local store. Each of the four
 * methods walks every division of every company and runs one try block per division, so a failure
 * in one division is logged and the loop moves on to the next. The two upload methods read local
 * records through _melreriaApiHelper and compare them with the online copies from
 * _fastapiAppHelper. They send only new or newer rows and then clear the local change markers. The
 * two delete methods work the other way round: they delete each record locally and only then
 * remove its online deletion marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Data.OleDb;
using Application = System.Windows.Application;
using NorreRio.Models;
using Newtonsoft.Json;
using System.Text.Json;
using System.Net.Http;
using System.Net;
using NorreRio.Helpers;

namespace NorreRio
{
    public partial class MainWindow : System.Windows.Window
    {
        #region Disciplinary

        /// <summary>
        /// Uploads new or changed disciplinary records per company and division. onlineFullSyncKeys
        /// may be null, which counts as no company being flagged, and resetKeys is not read here.
        /// Errors are caught per division, so the awaited Task completes normally even when every
        /// division fails.
        /// </summary>
        private async Task SynchronizeDisciplinarysAsync(List<Company> companies, string syncDateTime, bool isManualSync = false, HashSet<string> onlineFullSyncKeys = null, HashSet<string> resetKeys = null)
        {
            LogActivity("DISCIPLINARY - Uploading records...");

            // A company counts as manual when the whole sync is manual or when its CompanyKey is
            // in onlineFullSyncKeys.
            foreach (var company in companies)
            {
                // Check if this company needs full sync
                bool isManualForThisCompany = isManualSync || (onlineFullSyncKeys?.Contains(company.CompanyKey) ?? false);

                foreach (var division in company.Divisions)
                {
                    // Determine last modified value
                    string syncFlag = isManualForThisCompany ? "*" : "*";
                    // Both the fetch and the upload run inside this try, so a failed call skips
                    // only this division and is recorded in the activity log and in the company's
                    // error file.
                    try
                    {
                        // Local records and online records are fetched for the same company and
                        // division so they can be matched by Disciplinary_ID below.
                        var accessDisciplinary = await _melreriaApiHelper.GetDisciplinary(company.CompanyKey, division.DivisionKey, syncFlag); // Get disciplinary records from local database
                        var onlineDisciplinary = await _fastapiAppHelper.GetDisciplinarysAsync(company.CompanyKey, division.DivisionKey);

                        // An empty local result skips both the upload and the local reset.
                        if (accessDisciplinary.Any())
                        {
                            // Find records that are either new or have been updated
                            var payload = accessDisciplinary
                                .Where(ap =>
                                {
                                    // A local record is sent if no online record has its ID, or if
                                    // the match has no timestamp. If several online records share
                                    // an ID, only the first is compared.
                                    var existing = onlineDisciplinary.FirstOrDefault(x => x.Disciplinary_ID == ap.Disciplinary_ID);

                                    if (existing == null || existing.last_modified == null)
                                        return true; // New record

                                    // SpecifyKind only relabels both values as UTC and does not
                                    // shift them, so the comparison is on raw clock values. A null
                                    // local timestamp becomes DateTime.MinValue and is never newer
                                    // than a matched online row, so such a row is sent only when
                                    // it has no timestamped online match.
                                    var localLastModified = DateTime.SpecifyKind(ap?.DISCIPLINARYS_Last_Modified ?? DateTime.MinValue, DateTimeKind.Utc);
                                    var onlineLastModified = DateTime.SpecifyKind(existing.last_modified.Value, DateTimeKind.Utc);

                                    // Only a strictly later local time qualifies. For example,
                                    // local 10:05 against online 10:00 is uploaded, while an equal
                                    // 10:00 against 10:00 is skipped. In the mapped payload, a
                                    // null local timestamp stays null in last_modified.
                                    return localLastModified > onlineLastModified;
                                })
                                .Select(ap => new Disciplinary
                                {
                                    CompanyKey = ap.CompanyKey,
                                    DivisionKey = ap.DivisionKey,
                                    EmployeeKey = ap.EmployeeKey,
                                    DATEZ = ap.DATEZ,
                                    RECORD = ap.RECORD,
                                    OFFENCE = ap.OFFENCE,
                                    ENTERED_BY = ap.ENTERED_BY,
                                    DATE_SIGNED = ap.DATE_SIGNED,
                                    EMPLOYEE_SIGNED = ap.EMPLOYEE_SIGNED,
                                    IS_REPRIMAND = ap.IS_REPRIMAND,
                                    IS_WARNING = ap.IS_WARNING,
                                    OFFENCE_TYPE = ap.OFFENCE_TYPE,
                                    Disciplinary_ID = ap.Disciplinary_ID,
                                    DISMISSED = ap.DISMISSED,
                                    SUSPENSION = ap.SUSPENSION,
                                    SUSPENSION_DAYS = ap.SUSPENSION_DAYS,
                                    ACTION = ap.ACTION,
                                    last_modified = ap.DISCIPLINARYS_Last_Modified == null
                                        ? null
                                        : DateTime.SpecifyKind(ap.DISCIPLINARYS_Last_Modified.Value, DateTimeKind.Utc)
                                })
                                .ToList();

                            // Every upload candidate goes out in a single UpdateDisciplinarysAsync
                            // call rather than one call per record.
                            if (payload.Any())
                            {
                                // If this upload throws, control jumps to the catch and the local
                                // reset below is skipped, so the local change markers are kept.
                                await _fastapiAppHelper.UpdateDisciplinarysAsync(payload);
                                LogActivity($"Uploaded {payload.Count} disciplinary records for {company.CompanyName}, division {division.DivisionName}");
                            }
                            else
                            {
                                // The reset below still runs in this branch, because every fetched
                                // row was already matched online and was not newer.
                                LogActivity($"No new disciplinary records found for {company.CompanyName}, division {division.DivisionName}");
                            }

                            // Reset DISCIPLINARYS_Last_Modified for all records just processed
                            await _melreriaApiHelper.ResetDisciplinarysAsync(company.CompanyKey, division.DivisionKey);
                        }
                        else
                        {
                            LogActivity($"No new disciplinary records found for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is recorded. The company's DatabasePath and
                        // the sync time passed in choose where and under which run the error file
                        // entry is written.
                        LogActivity($"Error uploading disciplinary records: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Disciplinary upload failed: {ex.Message}");
                    }
                }
            }

            LogActivity("Disciplinary upload completed.");
        }
        #endregion

        #region Commendation

        /// <summary>
        /// Works like the disciplinary upload, but matches local and online records on
        /// Commendation_ID and maps the commendation fields. resetKeys is not read here either, and
        /// a null onlineFullSyncKeys counts as no company being flagged.
        /// </summary>
        private async Task SynchronizeCommendationsAsync(List<Company> companies, string syncDateTime, bool isManualSync = false, HashSet<string> onlineFullSyncKeys = null, HashSet<string> resetKeys = null)
        {
            LogActivity("COMMENDATION - Uploading records...");

            // The manual test is computed once per company and shared by all of its divisions.
            foreach (var company in companies)
            {
                // Check if this company needs full sync
                bool isManualForThisCompany = isManualSync || (onlineFullSyncKeys?.Contains(company.CompanyKey) ?? false);

                foreach (var division in company.Divisions)
                {
                    // Determine last modified value
                    string syncFlag = isManualForThisCompany ? "*" : "*";
                    try
                    {
                        // Local commendations for this division are read first, then the online
                        // list is fetched for the comparison.
                        var accessCommendations = await _melreriaApiHelper.GetCommendation(company.CompanyKey, division.DivisionKey, syncFlag); // Get commendation records from local database
                        var onlineCommendations = await _fastapiAppHelper.GetCommendationsAsync(company.CompanyKey, division.DivisionKey);

                        // With no local rows, neither the upload nor ResetCommendationsAsync is
                        // called.
                        if (accessCommendations.Any())
                        {
                            // Find records that are either new or have been updated
                            var payload = accessCommendations
                                .Where(ap =>
                                {
                                    // The first online commendation with the same ID is the one
                                    // compared. A missing match, or a match with no last_modified,
                                    // makes the record count as new.
                                    var existing = onlineCommendations.FirstOrDefault(x => x.Commendation_ID == ap.Commendation_ID);

                                    if (existing == null || existing.last_modified == null)
                                        return true; // New record

                                    // A null local timestamp falls back to DateTime.MinValue, so
                                    // it loses every comparison against a timestamped online row.
                                    // In the payload, though, a null timestamp is sent as
                                    // DateTime.UtcNow rather than null, which differs from the
                                    // disciplinary mapping.
                                    var localLastModified = DateTime.SpecifyKind(ap?.COMMENDATIONS_Last_Modified ?? DateTime.MinValue, DateTimeKind.Utc);
                                    var onlineLastModified = DateTime.SpecifyKind(existing.last_modified.Value, DateTimeKind.Utc);

                                    // Strictly newer only. For example, local 09:30 against online
                                    // 09:00 is sent, while 09:00 against 09:00 is not.
                                    return localLastModified > onlineLastModified;
                                })
                                .Select(acomms => new Commendation
                                {
                                    CompanyKey = acomms.CompanyKey,
                                    DivisionKey = acomms.DivisionKey,
                                    EmployeeKey = acomms.EmployeeKey,
                                    Commendation_ID = acomms.Commendation_ID,
                                    DATEZ = acomms.DATEZ,
                                    DETAILS = acomms.DETAILS,
                                    MANAGER=acomms.MANAGER,
                                    last_modified = acomms.COMMENDATIONS_Last_Modified == null
                                        ? DateTime.UtcNow
                                        : DateTime.SpecifyKind(acomms.COMMENDATIONS_Last_Modified.Value, DateTimeKind.Utc)
                                })
                                .ToList();

                            // All qualifying commendations go in one UpdateCommendationsAsync call
                            // for this division.
                            if (payload.Any())
                            {
                                // An exception here skips ResetCommendationsAsync, so the local
                                // markers stay in place.
                                await _fastapiAppHelper.UpdateCommendationsAsync(payload);
                                LogActivity($"Uploaded {payload.Count} commendation records for {company.CompanyName}, division {division.DivisionName}");
                            }
                            else
                            {
                                LogActivity($"No new commendation records found for {company.CompanyName}, division {division.DivisionName}");
                            }

                            // Reset COMMENDATIONS_Last_Modified for all records just processed
                            await _melreriaApiHelper.ResetCommendationsAsync(company.CompanyKey, division.DivisionKey);
                        }
                        else
                        {
                            LogActivity($"No new commendation records found for {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is written both to the activity log and to the error file
                        // for this company's database path and sync time.
                        LogActivity($"Error uploading commendation records: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Commendation upload failed: {ex.Message}");
                    }
                }
            }

            LogActivity("Commendation upload completed.");
        }
        #endregion

        #region Delete Goal Review
        /// <summary>
        /// For each division, fetches the goal reviews marked deleted online and removes each one
        /// locally. It then clears the online marker for that REVIEW_ID.
        /// </summary>
        private async Task DeleteGoalReviewAsync(List<Company> companies, string syncDateTime)
        {
            LogActivity("DELETING - Removing local Goal Review records for those deleted online...");

            foreach (var company in companies)
            {
                foreach (var division in company.Divisions)
                {
                    try
                    {
                        // One fetch is made per division. A 404 from this call is treated as
                        // having nothing to delete rather than as an error.
                        LogActivity("Retrieving deleted Goal Review records");
                        var deletedGoalReviews = await _fastapiAppHelper.GetDeletedGoalReviewsAsync(company.CompanyKey, division.DivisionKey);

                        if (deletedGoalReviews.Count > 0)
                        {
                            // Each record gets its own try, so an HTTP failure on one review does
                            // not stop the rest of the list.
                            foreach (var goalreviewRecord in deletedGoalReviews)
                            {
                                LogActivity($"Deleting record for Review ID {goalreviewRecord.REVIEW_ID}");
                                try
                                {
                                    // The local delete runs before the online marker is removed.
                                    // If it throws, the marker is left online.
                                    await _melreriaApiHelper.DeleteGoalsReviewsAsync(company.CompanyKey, division.DivisionKey, goalreviewRecord.REVIEW_ID);
                                    LogActivity("Goal Review record deleted");
                                    // The online marker is addressed by company, division and
                                    // REVIEW_ID.
                                    await _fastapiAppHelper.DeleteDeletedGoalsReviewAsync(company.CompanyKey, division.DivisionKey, goalreviewRecord.REVIEW_ID);
                                    LogActivity("Online deleted Goal Review record reset");
                                }
                                catch (HttpRequestException httpEx)
                                {
                                    // The failing record is serialised as indented JSON with
                                    // Newtonsoft, so the error file holds the full payload.
                                    var failedPayload = JsonConvert.SerializeObject(goalreviewRecord, Formatting.Indented);
                                    LogActivity($"Error deleting Goal Review record for REVIEW_ID {goalreviewRecord.REVIEW_ID}");
                                    LogErrorToFile(company.DatabasePath, syncDateTime, $"{company.CompanyName} Deleting Goal Review Record for Employee: {goalreviewRecord.REVIEW_ID}, Error: {httpEx.Message}\nPayload: {failedPayload}");
                                }
                            }
                        }
                        else
                        {
                            LogActivity($"No Goal Review records to delete for company {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                    {
                        LogActivity($"No Goal Review records to delete for {company.CompanyName}, division {division.DivisionName}");
                    }
                    catch (Exception ex)
                    {
                        // Unlike the per-record catch, this one writes only to the activity log
                        // and not to the error file.
                        LogActivity($"Error deleting Goal Review records : {ex.Message}");
                    }
                }
            }
            LogActivity("Deleted Goal Review records processed");
        }
        #endregion

        #region Delete Suggestion
        /// <summary>
        /// Same flow as the goal review deletion, but for suggestions. Each deletion record carries
        /// three identifiers used by different calls.
        /// </summary>
        private async Task DeleteSuggestionAsync(List<Company> companies, string syncDateTime)
        {
            LogActivity("DELETING - Removing local Suggestion records for those deleted online...");

            foreach (var company in companies)
            {
                foreach (var division in company.Divisions)
                {
                    try
                    {
                        LogActivity("Retrieving deleted Suggestion records");
                        // A 404 from this fetch is handled by the NotFound catch below and logged
                        // as nothing to delete.
                        var deletedSuggestions = await _fastapiAppHelper.GetDeletedSuggestionsAsync(company.CompanyKey, division.DivisionKey);

                        if (deletedSuggestions.Count > 0)
                        {
                            // Records are handled one at a time with their own try, so one HTTP
                            // failure only skips that suggestion.
                            foreach (var suggestionRecord in deletedSuggestions)
                            {
                                LogActivity($"Deleting record for Suggestion ID {suggestionRecord.Suggestions_ID}");
                                try
                                {
                                    // The local delete takes both original_id and Suggestions_ID.
                                    // The online marker removal below takes only the record's own
                                    // id.
                                    await _melreriaApiHelper.DeleteSuggestionAsync(company.CompanyKey, division.DivisionKey, suggestionRecord.original_id, suggestionRecord.Suggestions_ID);
                                    LogActivity("Suggestion record deleted");
                                    // This runs only after the local delete succeeds, so a failed
                                    // local delete leaves the online marker in place.
                                    await _fastapiAppHelper.DeleteDeletedSuggestionAsync(suggestionRecord.id);
                                    LogActivity("Online deleted Suggestion record reset");
                                }
                                catch (HttpRequestException httpEx)
                                {
                                    // The whole deletion record is serialised into the error entry
                                    // along with the HTTP error message.
                                    var failedPayload = JsonConvert.SerializeObject(suggestionRecord, Formatting.Indented);
                                    LogActivity($"Error deleting Suggestion record for SUGGESTION_ID {suggestionRecord.Suggestions_ID}");
                                    LogErrorToFile(company.DatabasePath, syncDateTime, $"{company.CompanyName} Deleting Suggestion Record for Employee: {suggestionRecord.Suggestions_ID}, Error: {httpEx.Message}\nPayload: {failedPayload}");
                                }
                            }
                        }
                        else
                        {
                            LogActivity($"No Suggestion records to delete for company {company.CompanyName}, division {division.DivisionName}");
                        }
                    }
                    catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                    {
                        LogActivity($"No Suggestion records to delete for {company.CompanyName}, division {division.DivisionName}");
                    }
                    catch (Exception ex)
                    {
                        // Errors at this level are logged to the activity log only, and processing
                        // continues with the next division.
                        LogActivity($"Error deleting Suggestion records : {ex.Message}");
                    }
                }
            }
            LogActivity("Deleted Suggestion records processed");
        }
        #endregion
    }
}
