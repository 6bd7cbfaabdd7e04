/*
 * Runs a two-way sync of employee goals for every division of every company, between an
 * Access-side helper and an online helper. For each division it fetches records from both sides
 * and matches them by GetEmployeeGoalKey. It compares last-modified timestamps per key to decide
 * whether a record moves up, moves down or is left alone. It then sends each direction in one bulk
 * call and resets sync state on the sides that were touched. Errors are caught per division, so
 * one failure does not stop the rest.
 */
using System;
using System.Linq;

namespace NorreRio
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// The method works through companies and divisions one at a time, awaiting each call in
        /// turn. syncDateTime is not compared here; it is passed unchanged to the Access batch
        /// update.
        /// </summary>
        private async System.Threading.Tasks.Task SynchronizeEmployeeGoalsAsync(
            System.Collections.Generic.List<NorreRio.Models.Company> companies,
            string                                                         syncDateTime,
            bool                                                           isManualSync,
            System.Collections.Generic.HashSet<string>                     onlineFullSyncKeys,
            System.Collections.Generic.HashSet<string>                     resetKeys)
        {
            LogActivity("GOALS - Starting employee sync…");

            foreach (var company in companies)
            {
                // A company is treated as manual when the global flag is set or its key is in
                // either set. For example, with isManualSync false and the key only in resetKeys,
                // both fetches still get "*" instead of "~".
                bool isManualForThisCompany =
                    isManualSync ||
                    onlineFullSyncKeys.Contains(company.CompanyKey) ||
                    resetKeys.Contains(company.CompanyKey);

                foreach (var division in company.Divisions)
                {
                    // Anything thrown inside a division is logged, and the loop moves on to the
                    // next division. Bulk calls that finished before the exception are not undone.
                    try
                    {
                        // Fetch both sides (Access + Online)
                        var accessEmployeeGoals = await _melreriaApiHelper
                            .GetEmployeeGoals(company.CompanyKey, division.DivisionKey,
                                              isManualForThisCompany ? "*" : "~");
                        // Both sides are fetched with the same filter argument, so a manual
                        // company is compared in the same mode on each side.
                        var onlineEmployeeGoals = await _fastapiAppHelper
                            .GetUnsyncedEmployeeGoalsAsync(company.CompanyKey, division.DivisionKey,
                                                          isManualForThisCompany ? "*" : "~");

                        // Union of every key on either side
                        var allKeys = accessEmployeeGoals
                            .Select(GetEmployeeGoalKey)
                            .Union(onlineEmployeeGoals.Select(GetEmployeeGoalKey))
                            .Distinct()
                            .ToList();

                        var toUpload = new System.Collections.Generic.List<NorreRio.Models.EmployeeGoal>();
                        var toDownload = new System.Collections.Generic.List<NorreRio.Models.EmployeeGoal>();
                        var resetList = new System.Collections.Generic.List<NorreRio.Models.SyncResetInputID>();

                        // Compare timestamps and decide direction
                        foreach (var key in allKeys)
                        {
                            // accessRecord is taken from the Access list and onlineRecord from
                            // the online list.
                            var accessRecord = accessEmployeeGoals
                                .FirstOrDefault(a => GetEmployeeGoalKey(a) == key);
                            // If a key occurs more than once on one side, only the first match is
                            // used. Each lookup scans the whole list.
                            var onlineRecord = onlineEmployeeGoals
                                .FirstOrDefault(o => GetEmployeeGoalKey(o) == key);

                            // Raw timestamps
                            var accessDate = accessRecord?.EMPLOYEE_GOALS_Last_Modified ?? DateTime.MinValue;
                            // A side with no record, or a null last_modified, counts as
                            // DateTime.MinValue, so any real timestamp beats it.
                            var onlineDate = onlineRecord?.last_modified ?? DateTime.MinValue;
                            // This value is read from the Access record, so it is MinValue
                            // whenever the key exists only online.
                            var onlineModified = accessRecord?.Online_EMPLOYEE_GOALS_Modified ?? DateTime.MinValue;

                            // Truncate onlineDate to seconds
                            var onlineDateTrunc = TruncateToSeconds(onlineDate);

                            // Normalize as UTC
                            var accessUtc = DateTime.SpecifyKind(accessDate, DateTimeKind.Utc);
                            // Only the online time is truncated, and the Access time keeps its
                            // sub-second part. SpecifyKind relabels the values as UTC and does not
                            // shift the clock.
                            var onlineUtc = DateTime.SpecifyKind(onlineDateTrunc, DateTimeKind.Utc);
                            // Example: access 12:00:05, online 12:00:03, stored online 12:00:03
                            // gives accessNewer, because 12:00:05 is greater than both. After a
                            // download, access and stored online both equal the truncated online
                            // time. A later run with online still at 12:00:03 then finds neither
                            // side strictly newer and skips the key.
                            var onlineModifiedUtc = DateTime.SpecifyKind(onlineModified, DateTimeKind.Utc);

                            // accessNewer = Access record exists and is strictly newer than both the online copy and its last online timestamp
                            bool accessNewer = (accessRecord != null)
                                                 && (onlineRecord == null
                                                     || (accessUtc > onlineUtc
                                                         && accessUtc > onlineModifiedUtc));

                            // onlineNewer = online record exists and is strictly newer than both the Access copy and its last online timestamp
                            bool onlineNewer = (onlineRecord != null)
                                                 && (accessRecord == null
                                                     || (onlineUtc > accessUtc
                                                         && onlineUtc > onlineModifiedUtc));

                            // If neither side is strictly newer, for example on equal timestamps,
                            // the key is skipped. accessNewer is tested first, so it wins if both
                            // flags were ever true.
                            if (accessNewer && accessRecord != null)
                            {
                                // Build the Online-bound object with Access’s timestamp
                                toUpload.Add(new NorreRio.Models.EmployeeGoal
                                {
                                    id = accessRecord.id,
                                    EMPLOYEE_GOAL_ID = accessRecord.EMPLOYEE_GOAL_ID,
                                    CompanyKey = accessRecord.CompanyKey,
                                    DivisionKey = accessRecord.DivisionKey,
                                    EmployeeKey = accessRecord.EmployeeKey,
                                    goal_type = accessRecord.goal_type,
                                    ASSIGNED_DATE = accessRecord.ASSIGNED_DATE,
                                    REVIEW_DATE = accessRecord.REVIEW_DATE,
                                    PROGRESS = accessRecord.PROGRESS,
                                    COMMENTS = accessRecord.COMMENTS,
                                    COMPLETED = accessRecord.COMPLETED,
                                    WEIGHT = accessRecord.WEIGHT,
                                    SCORE = accessRecord.SCORE,
                                    PERIOD_START_DATE = accessRecord.PERIOD_START_DATE,
                                    PERIOD_END_DATE = accessRecord.PERIOD_END_DATE,
                                    last_modified = accessUtc
                                });
                            }
                            else if (onlineNewer && onlineRecord != null)
                            {
                                // Download the onlineRecord into Access
                                toDownload.Add(onlineRecord);
                                // Each entry carries the online id as API_ID, together with the
                                // company, division and employee keys of the downloaded record.
                                resetList.Add(new NorreRio.Models.SyncResetInputID
                                {
                                    CompanyKey = company.CompanyKey,
                                    DivisionKey = division.DivisionKey,
                                    EmployeeKey = onlineRecord.EmployeeKey,
                                    API_ID = onlineRecord.id
                                });
                            }
                        }

                        // Perform sync in one bulk call each
                        if (toUpload.Any())
                        {
                            // Upload runs before the Access reset. If the upload throws, the reset
                            // is skipped for this division.
                            LogActivity($"Uploading {toUpload.Count} goals to Online");
                            await _fastapiAppHelper.UpdateEmployeeGoalsAsync(toUpload);
                            // This reset covers the whole division, not only the uploaded keys.
                            await _melreriaApiHelper.ResetEmployeeGoalsAsync(
                                company.CompanyKey, division.DivisionKey);
                        }

                        if (toDownload.Any())
                        {
                            // Download runs after upload, so a division can send records in both
                            // directions in the same pass.
                            LogActivity($"Downloading {toDownload.Count} goals to Access");
                            // Each clone sets both Access timestamps to the online time truncated
                            // to seconds. This equality is what makes the next comparison skip the
                            // key until one side changes again. A null last_modified becomes
                            // MinValue.
                            var downloadClones = toDownload.Select(o =>
                                new NorreRio.Models.EmployeeGoal
                                {
                                    id = o.id,
                                    EMPLOYEE_GOAL_ID = o.EMPLOYEE_GOAL_ID,
                                    CompanyKey = o.CompanyKey,
                                    DivisionKey = o.DivisionKey,
                                    EmployeeKey = o.EmployeeKey,
                                    goal_type = o.goal_type,
                                    ASSIGNED_DATE = o.ASSIGNED_DATE,
                                    REVIEW_DATE = o.REVIEW_DATE,
                                    PROGRESS = o.PROGRESS,
                                    COMMENTS = o.COMMENTS,
                                    COMPLETED = o.COMPLETED,
                                    WEIGHT = o.WEIGHT,
                                    SCORE = o.SCORE,
                                    PERIOD_START_DATE = o.PERIOD_START_DATE,
                                    PERIOD_END_DATE = o.PERIOD_END_DATE,
                                    Online_EMPLOYEE_GOALS_Modified = TruncateToSeconds(o.last_modified ?? DateTime.MinValue),
                                    EMPLOYEE_GOALS_Last_Modified = TruncateToSeconds(o.last_modified ?? DateTime.MinValue)
                                }
                            ).ToList();

                            // The Access write targets the company's DatabasePath. The online
                            // reset below is only reached if this write succeeds.
                            await _melreriaApiHelper.UpdateEmployeeGoalsBatchAsync(
                                downloadClones, company.DatabasePath, syncDateTime);

                            if (resetList.Any())
                            {
                                // The online reset names each downloaded record separately, while
                                // the Access reset below covers the whole division.
                                await _fastapiAppHelper.ResetEmployeeGoalsSyncAsync(resetList);
                            }
                            // When a division both uploads and downloads, the Access reset is
                            // called once after each block.
                            await _melreriaApiHelper.ResetEmployeeGoalsAsync(
                                company.CompanyKey, division.DivisionKey);
                        }

                        // Together with the blocks above, this branch means every division that
                        // finishes without an exception gets at least one Access reset.
                        if (!toUpload.Any() && !toDownload.Any())
                        {
                            await _melreriaApiHelper.ResetEmployeeGoalsAsync(
                                company.CompanyKey, division.DivisionKey);
                            // Keys that were skipped because neither side was newer also end up
                            // here when nothing else changed.
                            LogActivity("No new goal changes to sync for " +
                                        company.CompanyName + "/" + division.DivisionName);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is logged, and the stack trace is dropped.
                        LogActivity($"ERROR syncing goals for {company.CompanyName}/{division.DivisionName}: {ex.Message}");
                    }
                }
            }

            // This message is logged even when some divisions failed, because their errors were
            // caught inside the loop.
            LogActivity("Employee-goals sync completed.");
        }
    }
}
