/*
 * Synchronizes employee goal reviews in both directions between each company's Access database,
 * reached through _melreriaApiHelper, and the online service, reached through _fastapiAppHelper.
 * For each division it loads the changed rows from both sides and pairs them by REVIEW_ID, and
 * also by Access API_ID against the online id. It then sorts unpaired and paired rows into an
 * upload list and a download list, leaving paired conflicts to IsAccessWinner and IsOnlineWinner.
 * Downloads are written first, then uploads, and each write is followed by a step that carries the
 * identifier the other side assigned back across. The finally block clears change flags on both
 * sides, and it does so only for divisions that finished. One watermark time is taken per company
 * and shared by all its divisions, while the set of skipped online ids lives for a single
 * division.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Data.OleDb;
using System.Linq;
using System.Net.Http.Json;
using System.Web;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorreRio.Models;

namespace NorreRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Two-way sync of goal reviews, run company by company and division by division. A failure
        /// in one division is logged and the loop moves on to the next. Flag resets in the finally
        /// block run only when the division succeeded.
        /// </summary>
        private async Task SynchronizeEmployeeGoalsReviewsAsync(List<Company> companies, string syncDateTime, bool isManualSync, HashSet<string> onlineFullSyncKeys, HashSet<string> resetKeys)
        {
            LogActivity("GOAL REVIEWS - Synchronizing employee (two-way)…");

            // Companies are handled one at a time in list order, and every await completes before
            // the next division starts, so two divisions are never synced at once.
            foreach (var company in companies)
            {
                // A company runs in full mode when the whole run is manual or its key is in either
                // the online-full-sync set or the reset set; full mode switches both loads below
                // from "~" to "*" for every division of that company.
                bool isManualForThisCompany = isManualSync || onlineFullSyncKeys.Contains(company.CompanyKey) || resetKeys.Contains(company.CompanyKey);
                // Taken once per company before its divisions loop, so every downloaded row in
                // this company is stamped with the same instant. Every upload whose Access row has
                // no last-modified time falls back to that same instant, passed through
                // TruncateToSeconds.
                DateTime syncWatermarkUtc = TruncateToSeconds(DateTime.UtcNow);

                // Each division gets its own try/finally, so the indexes, buckets and
                // skippedApiIds built below start fresh for every division, and one division's
                // failure does not reach the next.
                foreach (var division in company.Divisions)
                {
                    // Set only by the last statement of the try block; the finally block reads it
                    // to decide whether any change flags may be cleared, so an exception anywhere
                    // above leaves both sides flagged.
                    bool divisionSynced = false;
                    // Collects the online ids of download rows dropped for a blank NUM, so the
                    // online-flag reset in the finally block can leave exactly those rows out.
                    var skippedApiIds = new HashSet<int>();
                    try
                    {
                        // Load all rows from both sources
                        // Use "*" in manual mode so NEW rows (API_ID==0) are included
                        var reviewsModeAccess = isManualForThisCompany ? "*" : "~";
                        // Both loads run even when one side turns out empty; an exception from
                        // either jumps to the catch before anything is written to either side.
                        var accessReviews = await _melreriaApiHelper.GetEmployeeGoalsReviews(
                            company.CompanyKey,
                            division.DivisionKey,
                            code: reviewsModeAccess
                        );

                        // Online: manual=true -> Sync_Status_Online='*', else '~'
                        var onlineReviews = await _fastapiAppHelper.GetUnsyncedEmployeeGoalsReviewsAsync(
                            company.CompanyKey,
                            division.DivisionKey,
                            syncmode: isManualForThisCompany ? "*" : "~"
                        );

                        // ToDictionary throws on a repeated key, so two Access rows with the same
                        // positive REVIEW_ID fail the whole division through the catch below; rows
                        // whose REVIEW_ID is null or zero are left out of this index.
                        var accessByReviewId = accessReviews
                            .Where(a => a.REVIEW_ID.GetValueOrDefault() > 0)
                            .ToDictionary(a => a.REVIEW_ID.Value, a => a);

                        // Same rule for API_ID: only positive values are indexed, and a duplicate
                        // makes the division fail.
                        var accessByApiId = accessReviews
                            .Where(a => a.API_ID.GetValueOrDefault() > 0)
                            .ToDictionary(a => a.API_ID.Value, a => a);

                        // Online rows are indexed by their own id, which is the value Access
                        // stores as API_ID; that shared number is what the second pairing below
                        // relies on.
                        var onlineByOnlineId = onlineReviews
                            .Where(o => o.id.GetValueOrDefault() > 0)
                            .ToDictionary(o => o.id.Value, o => o);

                        // Online rows that already carry an Access REVIEW_ID are indexed by it; a
                        // repeated REVIEW_ID among online rows also throws.
                        var onlineByReviewId = onlineReviews
                            .Where(o => o.REVIEW_ID.GetValueOrDefault() > 0)
                            .ToDictionary(o => o.REVIEW_ID.Value, o => o);

                        // Pairs found through a common REVIEW_ID, meaning both sides already know
                        // the review under the Access key.
                        var pairedByReviewId = new List<(EmployeeGoalReview Access, EmployeeGoalReview Online)>();
                        foreach (var kv in accessByReviewId)
                            if (onlineByReviewId.TryGetValue(kv.Key, out var onlineMatch))
                                pairedByReviewId.Add((kv.Value, onlineMatch));

                        // Pairs found by matching the online id to an Access API_ID. A row that
                        // matches by both keys lands in this list as well as in the one above.
                        var pairedByApiId = new List<(EmployeeGoalReview Access, EmployeeGoalReview Online)>();
                        foreach (var kv in onlineByOnlineId)
                            if (accessByApiId.TryGetValue(kv.Key, out var accessMatch))
                                pairedByApiId.Add((accessMatch, kv.Value));

                        // Gathers every Access row that took part in either pairing, whichever key
                        // matched, so the filter below needs only one membership test.
                        var pairedAccess = new HashSet<EmployeeGoalReview>(
                            pairedByReviewId.Select(p => p.Access)
                                .Concat(pairedByApiId.Select(p => p.Access))
                        );

                        var pairedOnline = new HashSet<EmployeeGoalReview>(
                            pairedByReviewId.Select(p => p.Online)
                                .Concat(pairedByApiId.Select(p => p.Online))
                        );

                        // Each loaded row ends up either paired or one-sided. For example, with
                        // Access rows R1 (REVIEW_ID 5) and R2 (REVIEW_ID 6) and one online row
                        // carrying REVIEW_ID 5, R1 is paired and only R2 lands in accessOnly.
                        var accessOnly = accessReviews.Where(a => !pairedAccess.Contains(a)).ToList();
                        var onlineOnly = onlineReviews.Where(o => !pairedOnline.Contains(o)).ToList();


                        // Build direction-specific buckets

                        // ACCESS -> ONLINE (upload): Access row has REVIEW_ID, Online has no API_ID yet
                        var toUpload = new List<EmployeeGoalReview>();
                        // Unpaired Access rows are uploaded only when they have a REVIEW_ID and no
                        // positive API_ID; an unpaired Access row that already has an API_ID goes
                        // into neither list in this run.
                        foreach (var a in accessOnly.Where(aRow =>
                                     aRow.REVIEW_ID.GetValueOrDefault() > 0 &&
                                     !(aRow.API_ID.GetValueOrDefault() > 0)))
                        {
                            // The id sent here is the row's own API_ID, which the filter leaves
                            // null or non-positive, so every such upload is later picked up in
                            // newAccessReviewIds. last_modified falls back to the company
                            // watermark when Access holds no modification time.
                            toUpload.Add(new EmployeeGoalReview
                            {
                                id = a.API_ID,
                                REVIEW_ID = a.REVIEW_ID,
                                EMPLOYEE_GOAL_ID = a.EMPLOYEE_GOAL_ID,

                                CompanyKey = a.CompanyKey,
                                DivisionKey = a.DivisionKey,
                                EmployeeKey = a.EmployeeKey,
                                REVIEW_DATE = a.REVIEW_DATE,
                                REVIEWER = a.REVIEWER,
                                PROGRESS = a.PROGRESS,
                                COMMENTS = a.COMMENTS,
                                SCORE = a.SCORE,
                                GRADE = a.GRADE,
                                EMPLOYEE_COMMENTS = a.EMPLOYEE_COMMENTS,
                                EMPLOYEE_COMMENTS_DATE = a.EMPLOYEE_COMMENTS_DATE,
                                NUM = a.NUM,
                                NEXT_REVIEW_DATE = a.NEXT_REVIEW_DATE,
                                last_modified = TruncateToSeconds(a.EMPLOYEE_GOALS_REVIEWS_Last_Modified ?? syncWatermarkUtc)
                            });
                        }


                        // ONLINE -> ACCESS (download): Online row has no REVIEW_ID yet (and has id)
                        var toDownload = new List<EmployeeGoalReview>();
                        // The filter requires a positive online id and a positive goal. The object
                        // built below sets no REVIEW_ID, so each row from this loop reaches the
                        // Access write without one, and that is how the reset step after the write
                        // picks them out.
                        foreach (var o in onlineOnly.Where(oRow =>
                                     oRow.id.GetValueOrDefault() > 0 &&
                                     oRow.goal.HasValue && oRow.goal.Value > 0))
                        {
                            // All foreign-key fields travel on the same object sent down
                            toDownload.Add(new EmployeeGoalReview
                            {
                                EMPLOYEE_GOAL_ID = o.goal,

                                CompanyKey = o.CompanyKey,
                                DivisionKey = o.DivisionKey,
                                EmployeeKey = o.EmployeeKey,
                                NUM = o.NUM,

                                REVIEW_DATE = o.REVIEW_DATE,
                                REVIEWER = o.REVIEWER,
                                PROGRESS = o.PROGRESS,
                                COMMENTS = o.COMMENTS,
                                NEXT_REVIEW_DATE = o.NEXT_REVIEW_DATE,
                                SCORE = o.SCORE,
                                GRADE = o.GRADE,
                                EMPLOYEE_COMMENTS = o.EMPLOYEE_COMMENTS,
                                EMPLOYEE_COMMENTS_DATE = o.EMPLOYEE_COMMENTS_DATE,

                                EMPLOYEE_GOALS_REVIEWS_Last_Modified = syncWatermarkUtc,
                                Online_EMPLOYEE_GOALS_REVIEWS_Modified = syncWatermarkUtc,

                                API_ID = o.id
                            });
                        }


                        // Last writer wins for paired rows (Access matched to Online via REVIEW_ID)
                        foreach (var pair in pairedByReviewId)
                        {
                            var a = pair.Access;
                            var o = pair.Online;

                            // IsAccessWinner is tried first, so it decides whenever both checks
                            // would be true; a pair for which neither returns true adds nothing to
                            // either list and is left as it is on both sides.
                            if (IsAccessWinner(a, o))
                            {
                                toUpload.Add(new EmployeeGoalReview
                                {
                                    id = a.API_ID,
                                    REVIEW_ID = a.REVIEW_ID,
                                    EMPLOYEE_GOAL_ID = a.EMPLOYEE_GOAL_ID,

                                    CompanyKey = a.CompanyKey,
                                    DivisionKey = a.DivisionKey,
                                    EmployeeKey = a.EmployeeKey,
                                    REVIEW_DATE = a.REVIEW_DATE,
                                    REVIEWER = a.REVIEWER,
                                    PROGRESS = a.PROGRESS,
                                    COMMENTS = a.COMMENTS,
                                    NUM = a.NUM,
                                    NEXT_REVIEW_DATE = a.NEXT_REVIEW_DATE,
                                    SCORE = a.SCORE,
                                    GRADE = a.GRADE,
                                    EMPLOYEE_COMMENTS = a.EMPLOYEE_COMMENTS,
                                    EMPLOYEE_COMMENTS_DATE = a.EMPLOYEE_COMMENTS_DATE,
                                    last_modified = TruncateToSeconds(a.EMPLOYEE_GOALS_REVIEWS_Last_Modified ?? syncWatermarkUtc)
                                });
                            }
                            else if (IsOnlineWinner(a, o))
                            {
                                // REVIEW_ID is taken from the Access row, which marks this
                                // download as one for a review Access already has and keeps it out
                                // of the post-write reset step that handles rows without one. Both
                                // modification stamps become the company watermark.
                                toDownload.Add(new EmployeeGoalReview
                                {
                                    REVIEW_ID = a.REVIEW_ID,
                                    EMPLOYEE_GOAL_ID = o.goal,

                                    CompanyKey = o.CompanyKey,
                                    DivisionKey = o.DivisionKey,
                                    EmployeeKey = o.EmployeeKey,
                                    NUM = o.NUM,

                                    REVIEW_DATE = o.REVIEW_DATE,
                                    REVIEWER = o.REVIEWER,
                                    PROGRESS = o.PROGRESS,
                                    COMMENTS = o.COMMENTS,
                                    NEXT_REVIEW_DATE = o.NEXT_REVIEW_DATE,
                                    SCORE = o.SCORE,
                                    GRADE = o.GRADE,
                                    EMPLOYEE_COMMENTS = o.EMPLOYEE_COMMENTS,
                                    EMPLOYEE_COMMENTS_DATE = o.EMPLOYEE_COMMENTS_DATE,

                                    EMPLOYEE_GOALS_REVIEWS_Last_Modified = syncWatermarkUtc,
                                    Online_EMPLOYEE_GOALS_REVIEWS_Modified = syncWatermarkUtc,

                                    API_ID = o.id
                                });
                            }
                        }


                        // Last writer wins for paired-by-API rows (Online matched to Access via API_ID)
                        foreach (var pair in pairedByApiId)
                        {
                            var a = pair.Access;
                            var o = pair.Online;

                            if (IsAccessWinner(a, o))
                            {
                                // Unlike the REVIEW_ID pairs, the id sent up is the online row's
                                // own id, which is positive by construction of this pairing, so
                                // these uploads never enter newAccessReviewIds.
                                toUpload.Add(new EmployeeGoalReview
                                {
                                    id = o.id,
                                    REVIEW_ID = a.REVIEW_ID,
                                    EMPLOYEE_GOAL_ID = a.EMPLOYEE_GOAL_ID,

                                    CompanyKey = a.CompanyKey,
                                    DivisionKey = a.DivisionKey,
                                    EmployeeKey = a.EmployeeKey,
                                    REVIEW_DATE = a.REVIEW_DATE,
                                    REVIEWER = a.REVIEWER,
                                    PROGRESS = a.PROGRESS,
                                    COMMENTS = a.COMMENTS,
                                    NUM = a.NUM,
                                    NEXT_REVIEW_DATE = a.NEXT_REVIEW_DATE,
                                    GRADE = a.GRADE,
                                    SCORE = a.SCORE,
                                    EMPLOYEE_COMMENTS = a.EMPLOYEE_COMMENTS,
                                    EMPLOYEE_COMMENTS_DATE = a.EMPLOYEE_COMMENTS_DATE,
                                    last_modified = TruncateToSeconds(a.EMPLOYEE_GOALS_REVIEWS_Last_Modified ?? syncWatermarkUtc)
                                });
                            }
                            else if (IsOnlineWinner(a, o))
                            {
                                // Built the same way as the REVIEW_ID-pair download; when the
                                // Access row's REVIEW_ID is null this object carries none, so the
                                // reset step after the write treats it like a newly downloaded
                                // review.
                                toDownload.Add(new EmployeeGoalReview
                                {
                                    REVIEW_ID = a.REVIEW_ID,
                                    EMPLOYEE_GOAL_ID = o.goal,

                                    CompanyKey = o.CompanyKey,
                                    DivisionKey = o.DivisionKey,
                                    EmployeeKey = o.EmployeeKey,
                                    NUM = o.NUM,

                                    REVIEW_DATE = o.REVIEW_DATE,
                                    REVIEWER = o.REVIEWER,
                                    PROGRESS = o.PROGRESS,
                                    COMMENTS = o.COMMENTS,
                                    NEXT_REVIEW_DATE = o.NEXT_REVIEW_DATE,
                                    SCORE = o.SCORE,
                                    GRADE = o.GRADE,
                                    EMPLOYEE_COMMENTS = o.EMPLOYEE_COMMENTS,
                                    EMPLOYEE_COMMENTS_DATE = o.EMPLOYEE_COMMENTS_DATE,

                                    EMPLOYEE_GOALS_REVIEWS_Last_Modified = syncWatermarkUtc,
                                    Online_EMPLOYEE_GOALS_REVIEWS_Modified = syncWatermarkUtc,

                                    API_ID = o.id
                                });
                            }
                        }


                        // Push changes to both sides
                        int downloadedCount = 0;
                        int uploadedCount = 0;
                        // Downloads are applied before uploads, so Access already holds the online
                        // winners by the time the upload step and its API_ID round-trip run.
                        if (toDownload.Any())
                        {
                            // A blank or whitespace NUM removes only that row, and the rest still
                            // goes down. For example, five download rows of which two have a blank
                            // NUM, with API_IDs 17 and null, log "Skipping 2 review(s)… API_ID(s):
                            // 17, 0". Only 17 is added to skippedApiIds, and three rows are left
                            // to write.
                            var badNumReviews = toDownload
                                .Where(x => string.IsNullOrWhiteSpace(x.NUM))
                                .ToList();
                            if (badNumReviews.Any())
                            {
                                var badApiIds = string.Join(", ", badNumReviews.Select(m => (m.API_ID ?? 0).ToString()));
                                LogActivity($"[WARN] Skipping {badNumReviews.Count} review(s) missing NUM for Access. API_ID(s): {badApiIds}");
                                skippedApiIds.UnionWith(badNumReviews.Where(m => (m.API_ID ?? 0) > 0).Select(m => m.API_ID!.Value));
                                toDownload = toDownload
                                    .Where(x => !string.IsNullOrWhiteSpace(x.NUM))
                                    .ToList();
                            }


                            // Checked again because the NUM filter can empty the list, in which
                            // case no write, no count and no online reset happen for downloads.
                            if (toDownload.Any())
                            {
                                // One batch call writes every remaining download row using the
                                // company's DatabasePath, together with the run-wide syncDateTime
                                // string.
                                await _melreriaApiHelper.UpdateEmployeeGoalsReviewsBatchAsync(
                                    toDownload,
                                    databasePath: company.DatabasePath,
                                    syncDateTime: syncDateTime
                                );

                                // Counts rows after NUM filtering, so the log and the "no changes"
                                // check below reflect only rows actually sent.
                                downloadedCount = toDownload.Count;
                                LogActivity($"Downloaded {downloadedCount} review(s) to Access for {company.CompanyName}/{division.DivisionName}");

                                // Reset downloaded Online rows
                                var appliedApiIds = toDownload
                                    .Where(x => (x.API_ID ?? 0) > 0 && (x.REVIEW_ID ?? 0) <= 0)
                                    .Select(x => x.API_ID!.Value)
                                    .Distinct()
                                    .ToHashSet();

                                // Only downloads that went down without a REVIEW_ID qualify, that
                                // is, reviews Access has just received as new. Downloads of paired
                                // rows carry a REVIEW_ID and are left to the finally block.
                                if (appliedApiIds.Count > 0)
                                {
                                    // The lookup runs after the batch write so it returns the
                                    // REVIEW_IDs Access now holds for those API_IDs; the last
                                    // argument is passed as default.
                                    var apiToReviewMap = await _melreriaApiHelper.GetReviewIdMapByApiIds(
                                        company.CompanyKey,
                                        division.DivisionKey,
                                        appliedApiIds,
                                        default
                                    );

                                    // A null map, an empty map, or one whose entries all have
                                    // REVIEW_ID zero or less sends nothing. Otherwise every map
                                    // entry is sent, giving the online service the REVIEW_ID and
                                    // EmployeeKey now linked to each API_ID.
                                    if (apiToReviewMap != null && apiToReviewMap.Any(m => m.REVIEW_ID > 0))
                                    {
                                        // Company and division keys come from the loop rather than
                                        // from the map, so each reset entry is scoped to the
                                        // division being synced.
                                        await _fastapiAppHelper.ResetEmployeeGoalsReviewsSyncAsync(
                                            apiToReviewMap.Select(m => new SyncResetInputIDReview
                                            {
                                                CompanyKey = company.CompanyKey,
                                                DivisionKey = division.DivisionKey,
                                                EmployeeKey = m.EmployeeKey,
                                                API_ID = m.API_ID,
                                                REVIEW_ID = m.REVIEW_ID
                                            })
                                            .ToList()
                                        );
                                    }
                                }
                            }
                        }


                        if (toUpload.Any())
                        {
                            // A missing EmployeeKey aborts the whole division, download included,
                            // unlike the NUM check above, which only skips rows. The finally block
                            // then leaves the flags set.
                            var bad = toUpload
                            .Where(x => string.IsNullOrWhiteSpace(x.EmployeeKey))
                            .ToList();

                            // Checked before anything is sent, so no partial upload batch reaches
                            // the online service.
                            if (bad.Any())
                            {
                                // Null REVIEW_IDs appear as 0 in the message because
                                // GetValueOrDefault is used.
                                var badIds = string.Join(", ", bad.Select(s => s.REVIEW_ID.GetValueOrDefault().ToString()));
                                throw new InvalidOperationException(
                                    "Cannot upload reviews missing EmployeeKey. " +
                                    "REVIEW_ID(s): " + badIds
                                );
                            }

                            // capture new Access-only goal-reviews to push their API_IDs back into Access
                            var newAccessReviewIds = toUpload
                                .Where(x => (x.id is null || x.id.Value <= 0) && (x.REVIEW_ID ?? 0) > 0)
                                .Select(x => x.REVIEW_ID!.Value)
                                .Distinct()
                                .ToHashSet();

                            // push Access → Online
                            await _fastapiAppHelper.UpdateEmployeeGoalsReviewsAsync(toUpload);
                            // Counts every row sent, new reviews and changed ones alike.
                            uploadedCount = toUpload.Count;
                            LogActivity($"Uploaded {uploadedCount} review(s) to Online for {company.CompanyName}/{division.DivisionName}");

                            // Access change flags are cleared right after the upload. The finally
                            // block clears them again when the division succeeds, so this call is
                            // redundant then.
                            await _melreriaApiHelper.ResetEmployeeGoalsReviewsAsync(
                                company.CompanyKey,
                                division.DivisionKey
                            );

                            // after uploading, immediately pull the just-assigned API_IDs back into Access
                            if (newAccessReviewIds.Count > 0)
                            {
                                // Re-reads this division's online rows with "*", the mode the
                                // initial load uses for full runs, so the reviews just uploaded
                                // can be matched back by REVIEW_ID to the ids the service gave
                                // them.
                                var freshOnlineAfterUpload = await _fastapiAppHelper.GetUnsyncedEmployeeGoalsReviewsAsync(
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    "*"
                                );

                                // Only rows carrying both a REVIEW_ID and an id are indexed; a
                                // repeated REVIEW_ID here throws, and because this lies outside
                                // the inner try it fails the whole division.
                                var onlineByReviewIdFresh = freshOnlineAfterUpload
                                    .Where(o => (o.REVIEW_ID ?? 0) > 0 && (o.id ?? 0) > 0)
                                    .ToDictionary(o => o.REVIEW_ID!.Value, o => o);

                                // Each entry copies the Access row loaded at the start of the
                                // division and differs from it only by the API_ID the service
                                // assigned.
                                var returnBatch = new List<EmployeeGoalReview>();
                                foreach (var reviewId in newAccessReviewIds)
                                {
                                    // A review the service did not return, or returned without an
                                    // id, is skipped, so Access receives no API_ID for it in this
                                    // run.
                                    if (onlineByReviewIdFresh.TryGetValue(reviewId, out var o) && (o.id ?? 0) > 0)
                                    {
                                        // Every id in newAccessReviewIds came from an Access row
                                        // with a positive REVIEW_ID, so this lookup always finds
                                        // it. Modification stamps are copied as loaded, not
                                        // replaced by the watermark.
                                        if (accessByReviewId.TryGetValue(reviewId, out var sentAccess))
                                        {
                                            returnBatch.Add(new EmployeeGoalReview
                                            {
                                                EMPLOYEE_GOAL_ID = sentAccess.EMPLOYEE_GOAL_ID,
                                                REVIEW_ID = reviewId,
                                                CompanyKey = sentAccess.CompanyKey,
                                                DivisionKey = sentAccess.DivisionKey,
                                                EmployeeKey = sentAccess.EmployeeKey,
                                                NUM = sentAccess.NUM,

                                                REVIEW_DATE = sentAccess.REVIEW_DATE,
                                                REVIEWER = sentAccess.REVIEWER,
                                                PROGRESS = sentAccess.PROGRESS,
                                                COMMENTS = sentAccess.COMMENTS,
                                                NEXT_REVIEW_DATE = sentAccess.NEXT_REVIEW_DATE,
                                                SCORE = sentAccess.SCORE,
                                                GRADE = sentAccess.GRADE,
                                                EMPLOYEE_COMMENTS = sentAccess.EMPLOYEE_COMMENTS,
                                                EMPLOYEE_COMMENTS_DATE = sentAccess.EMPLOYEE_COMMENTS_DATE,

                                                EMPLOYEE_GOALS_REVIEWS_Last_Modified = sentAccess.EMPLOYEE_GOALS_REVIEWS_Last_Modified,
                                                Online_EMPLOYEE_GOALS_REVIEWS_Modified = sentAccess.Online_EMPLOYEE_GOALS_REVIEWS_Modified,

                                                API_ID = o.id!.Value
                                            });
                                        }
                                    }
                                }

                                if (returnBatch.Count > 0)
                                {
                                    // A failure writing these ids is only logged and not rethrown,
                                    // so the division still counts as synced and the finally block
                                    // clears its flags.
                                    try
                                    {
                                        await _melreriaApiHelper.UpdateEmployeeGoalsReviewsBatchAsync(
                                            returnBatch,
                                            databasePath: company.DatabasePath,
                                            syncDateTime: syncDateTime
                                        );
                                    }
                                    catch (Exception exCall)
                                    {
                                        LogActivity("ERROR updating API_IDs in Access: " + exCall.Message);
                                    }
                                }
                            }
                        }

                        // Both counts stay zero when nothing passed the filters, including a run
                        // where every download was dropped for a blank NUM.
                        if (uploadedCount == 0 && downloadedCount == 0)
                        {
                            LogActivity($"No new goal review changes for {company.CompanyName}/{division.DivisionName}");
                        }

                        // Reaching this line is the only way a division counts as synced for the
                        // flag resets that follow.
                        divisionSynced = true;
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is logged; divisionSynced stays false and the
                        // loop continues with the next division.
                        LogActivity($"ERROR during goal review sync for {company.CompanyName}/{division.DivisionName}: {ex.Message}");
                    }
                    finally
                    {
                        // The Access flags are cleared only when the division succeeded, so rows
                        // that failed to sync are retried on the next run.
                        try
                        {
                            // A 404 from this reset is caught by the filtered clause below and
                            // ignored, and any other error is logged; neither one stops the online
                            // reset that follows.
                            if (divisionSynced)
                                await _melreriaApiHelper.ResetEmployeeGoalsReviewsAsync(company.CompanyKey, division.DivisionKey);
                        }
                        catch (HttpRequestException hx) when (hx.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            // Tolerate server returning 404; not a sync failure.
                        }
                        catch (Exception ex2)
                        {
                            LogActivity($"[Reset] ERROR resetting Access flags for {company.CompanyName}/{division.DivisionName}: {ex2.Message}");
                        }

                        // When the division succeeded, online rows still flagged "~" are cleared,
                        // except rows skipped for a missing NUM, which a later incremental sync
                        // sees again.
                        try
                        {
                            // When the division failed, no online query is made, freshOnline stays
                            // null and the rest of this block does nothing.
                            var freshOnline = divisionSynced
                                ? await _fastapiAppHelper.GetUnsyncedEmployeeGoalsReviewsAsync(
                                    company.CompanyKey,
                                    division.DivisionKey,
                                    "~"
                                )
                                : null;

                            if (freshOnline != null && freshOnline.Any())
                            {
                                // A row needs a positive id or REVIEW_ID to be addressed. o.id ??
                                // 0 turns a missing id into 0, which is never in skippedApiIds, so
                                // such a row is still reset when it has a REVIEW_ID.
                                var resetBatch = freshOnline
                                    .Where(o => ((o.id ?? 0) > 0 || (o.REVIEW_ID ?? 0) > 0) && !skippedApiIds.Contains(o.id ?? 0))
                                    .Select(o => new SyncResetInputIDReview
                                    {
                                        CompanyKey = company.CompanyKey,
                                        DivisionKey = division.DivisionKey,
                                        EmployeeKey = o.EmployeeKey,
                                        API_ID = o.id,
                                        REVIEW_ID = o.REVIEW_ID
                                    })
                                    .ToList();

                                // The filter above can remove every row, for example when all
                                // flagged rows were skipped for NUM, and then no reset call is
                                // made.
                                if (resetBatch.Count > 0)
                                {
                                    await _fastapiAppHelper.ResetEmployeeGoalsReviewsSyncAsync(resetBatch);
                                }
                            }
                        }
                        catch (HttpRequestException hx) when (hx.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            // Tolerate server returning 404; not a sync failure.
                        }
                        catch (Exception ex3)
                        {
                            LogActivity($"[Reset] ERROR resetting Online flags for {company.CompanyName}/{division.DivisionName}: {ex3.Message}");
                        }
                    }
                }
            }

            // Logged once after all companies, whether or not any division failed.
            LogActivity("Employee goal reviews synchronization completed.");
        }

    }
}
