/*
 * Keeps payroll advances in step between a desktop database, reached through _melreriaApiHelper,
 * and an online service, reached through _fastapiAppHelper, one company and division at a time.
 * For each division it loads both sides. It copies online rows that have never reached the desktop
 * into it, then links them back by matching their content. Next it pairs rows by API_ID and then
 * by Melreria_id, and the newer last-modified time decides whether a pair is uploaded or
 * downloaded. Unpaired desktop rows are uploaded, and unpaired online rows are downloaded unless
 * the division is locked. An error is logged for its own division and the loop moves on to the
 * next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using NorreRio.Models;

namespace NorreRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// isManualSync, onlineFullSyncKeys and resetKeys are only passed to GetPayrollSyncMode to
        /// choose the fetch mode. syncDateTime is passed to the desktop batch inserts and to the
        /// error file log.
        /// </summary>
        private async Task SynchronizeAdvancesAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys)
        {
            LogActivity("ADVANCES - Starting sync...");

            foreach (var company in companies)
            {
                // Incremental and any mode not listed map to "~", and the three full modes map to
                // "*". The same string is passed to both fetches of the division, and later to the
                // online re-fetch.
                var mode = GetPayrollSyncMode(company, isManualSync, onlineFullSyncKeys, resetKeys) switch
                {
                    PayrollSyncMode.Incremental => "~",
                    PayrollSyncMode.DesktopCurrentPeriodFull => "*",
                    PayrollSyncMode.OnlinePeriodForwardFull => "*",
                    PayrollSyncMode.Reset => "*",
                    _ => "~"
                };

                foreach (var division in company.Divisions)
                {
                    LogActivity($"Advances sync for {company.CompanyName}/{division.DivisionName}");
                    // Set to true only as the last step of the try block, so the finally block can
                    // tell a division that completed from one that threw.
                    bool divisionSynced = false;
                    try
                    {
                        // Desktop rows and online rows are fetched separately. Every decision
                        // below compares these two lists.
                        var accessAdvances = await _melreriaApiHelper.GetAdvancesAsync(company.CompanyKey, division.DivisionKey, mode);
                        var onlineAdvances = await _fastapiAppHelper.GetUnsyncedAdvancesAsync(company.CompanyKey, division.DivisionKey, mode);

                        // Rows whose id is null or not positive are left out of these lookups. If
                        // two rows share a key, ToDictionary throws, and the catch below then
                        // skips the whole division.
                        var onlineByApiId = onlineAdvances.Where(a => a.id.GetValueOrDefault() > 0).ToDictionary(a => a.id!.Value, a => a);
                        var onlineByMelreriaId = onlineAdvances.Where(a => a.Melreria_id.GetValueOrDefault() > 0).ToDictionary(a => a.Melreria_id!.Value, a => a);
                        var accessByApiId = accessAdvances.Where(a => a.API_ID.GetValueOrDefault() > 0).ToDictionary(a => a.API_ID!.Value, a => a);
                        var accessByMelreriaId = accessAdvances.Where(a => a.Melreria_id.GetValueOrDefault() > 0).ToDictionary(a => a.Melreria_id!.Value, a => a);

                        // An online row with no Melreria_id, or with 0, has never been written
                        // to the desktop database. This set is worked out once and is not
                        // refreshed after the download below.
                        var newOnline = onlineAdvances.Where(o => o.Melreria_id.GetValueOrDefault() == 0).ToList();
                        // Runs only when at least one online row has no desktop link. When the
                        // division is locked, these rows are neither inserted nor linked.
                        if (newOnline.Any())
                        {
                            if (division.Locked)
                            {
                                LogActivity(
                                    $"ADVANCES - Skipped download of {newOnline.Count} new online advances " +
                                    $"for {company.CompanyName}/{division.DivisionName} because period is locked");
                            }
                            else
                            {
                                // New rows are inserted with Melreria_id 0, which leaves the
                                // desktop database to assign the real id. Both timestamps take the
                                // online last_modified, so the next comparison sees them as equal.
                                var newAccessEntries = newOnline.Select(o => new AdvanceUploadToAccess
                                {
                                    CompanyKey = o.CompanyKey,
                                    DivisionKey = o.DivisionKey,
                                    Num = o.Num,
                                    Yearz = o.Yearz,
                                    Monthz = o.Monthz,
                                    Amount = o.Amount,
                                    Approved = o.Approved,
                                    Denied = o.Denied,
                                    Melreria_id = 0,
                                    Advance_Last_Modified = TruncateToSeconds(o.last_modified ?? DateTime.MinValue),
                                    Online_Advance_Modified = TruncateToSeconds(o.last_modified ?? DateTime.MinValue),
                                    API_ID = o.id
                                }).ToList();

                                // The insert may leave rows flagged as unsynced.
                                await _melreriaApiHelper.AddAdvancesBatchAsync(newAccessEntries, company.DatabasePath, syncDateTime);
                                // After the insert, the online sync flags are cleared for these
                                // rows. They still carry the Melreria_id they had before the
                                // insert, which is null or 0.
                                var resetEntries = newOnline.Select(o => new SyncResetAdvancesInput
                                {
                                    CompanyKey = o.CompanyKey, DivisionKey = o.DivisionKey, EmployeeKey = o.EmployeeKey,
                                    Yearz = o.Yearz, Monthz = o.Monthz, Melreria_id = o.Melreria_id, id = o.id
                                }).ToList();
                                // If the batch insert above throws, this reset is never reached,
                                // so the online rows keep their unsynced flags.
                                await _fastapiAppHelper.ResetAdvancesSyncAsync(resetEntries);

                                // The desktop side is re-read with "*" rather than the division's
                                // mode, so the matching below works on the rows as they stand
                                // after the insert.
                                accessAdvances = await _melreriaApiHelper.GetAdvancesAsync(company.CompanyKey, division.DivisionKey, "*");
                                var linkUpdates = new List<AdvanceUploadToOnline>();
                                // Holds the Melreria_id of each desktop row already paired in this
                                // pass, across all groups, so one desktop row is never linked to
                                // two online rows.
                                var usedAccess = new HashSet<int>();

                                // The insert does not hand back the new ids, so each new desktop
                                // row is found by its content; a desktop row already linked to
                                // another online row is never taken. Identical requests fall into
                                // one group and are paired newest with newest. For example, two
                                // online rows and three matching desktop rows give two pairs, and
                                // the oldest desktop row is left unpaired.
                                foreach (var grp in newOnline.GroupBy(o => (o.EmployeeKey, o.Yearz, o.Monthz, o.Amount, o.Approved, o.Denied)))
                                {
                                    // A candidate must match the group on every content field. It
                                    // must also have a desktop id, and its API_ID must be empty or
                                    // belong to one of this group's own online rows.
                                    var accs = accessAdvances
                                        .Where(a => a.EmployeeKey == grp.Key.EmployeeKey &&
                                                    a.Yearz == grp.Key.Yearz &&
                                                    a.Monthz == grp.Key.Monthz &&
                                                    a.Amount == grp.Key.Amount &&
                                                    a.Approved == grp.Key.Approved &&
                                                    a.Denied == grp.Key.Denied &&
                                                    a.Melreria_id.GetValueOrDefault() > 0 &&
                                                    (a.API_ID.GetValueOrDefault() == 0 || grp.Any(o => o.id == a.API_ID)) &&
                                                    !usedAccess.Contains(a.Melreria_id!.Value))
                                        .OrderByDescending(a => a.Advance_Last_Modified ?? DateTime.MinValue)
                                        .ToList();
                                    // The online rows are sorted newest first, in the same
                                    // direction as the desktop candidates, so index j pairs the
                                    // j-th newest on each side.
                                    var onls = grp.OrderByDescending(o => o.last_modified ?? DateTime.MinValue).ToList();

                                    // When there are fewer desktop candidates than online rows,
                                    // for example one against two, only the newest online row gets
                                    // a link here. The other keeps its empty Melreria_id.
                                    var pairs = Math.Min(accs.Count, onls.Count);
                                    for (int j = 0; j < pairs; j++)
                                    {
                                        var acc = accs[j];
                                        var onl = onls[j];
                                        usedAccess.Add(acc.Melreria_id!.Value);
                                        // Writes the desktop-assigned Melreria_id and timestamp
                                        // onto the online row with that id, which completes the
                                        // link in both directions.
                                        linkUpdates.Add(new AdvanceUploadToOnline
                                        {
                                            EmployeeKey = acc.EmployeeKey,
                                            Yearz = acc.Yearz,
                                            Monthz = acc.Monthz,
                                            Amount = acc.Amount,
                                            Approved = acc.Approved,
                                            Denied = acc.Denied,
                                            Melreria_id = acc.Melreria_id,
                                            last_modified = TruncateToSeconds(acc.Advance_Last_Modified ?? DateTime.MinValue),
                                            id = onl.id
                                        });
                                    }
                                }

                                // The online update is called only when at least one link was
                                // formed.
                                if (linkUpdates.Any())
                                {
                                    await _fastapiAppHelper.UpdateAdvancesAsync(linkUpdates);
                                }

                                // The online rows are re-fetched and both online lookups rebuilt,
                                // so the id pairing below sees the Melreria_id values just
                                // written. The newOnline list is not rebuilt.
                                onlineAdvances = await _fastapiAppHelper.GetUnsyncedAdvancesAsync(company.CompanyKey, division.DivisionKey, mode);
                                onlineByApiId = onlineAdvances.Where(a => a.id.GetValueOrDefault() > 0).ToDictionary(a => a.id!.Value, a => a);
                                onlineByMelreriaId = onlineAdvances.Where(a => a.Melreria_id.GetValueOrDefault() > 0).ToDictionary(a => a.Melreria_id!.Value, a => a);
                            }
                        }

                        // Pair rows by ID first.
                        var matched = new List<(AdvancesData Access, AdvancesData Online)>();
                        // These two sets record which rows have been paired, so that unpaired rows
                        // on each side can be collected afterwards.
                        var seenAccess = new HashSet<AdvancesData>();
                        var seenOnline = new HashSet<AdvancesData>();

                        // An API_ID match comes first, and the Melreria_id pass only covers what
                        // is left. An online row matched here is never claimed again in the second
                        // pass.
                        foreach (var acc in accessAdvances)
                        {
                            // A null API_ID is treated as 0, which never matches.
                            var apiId = acc.API_ID ?? 0;
                            if (apiId > 0 && onlineByApiId.TryGetValue(apiId, out var onl))
                            {
                                matched.Add((acc, onl));
                                seenAccess.Add(acc);
                                seenOnline.Add(onl);
                            }
                        }

                        // The second pass skips desktop rows already paired by API_ID.
                        foreach (var acc in accessAdvances)
                        {
                            if (seenAccess.Contains(acc)) continue;
                            var melreriaId = acc.Melreria_id ?? 0;
                            // The seenOnline check stops an online row already claimed by an
                            // API_ID match from being paired a second time through its
                            // Melreria_id.
                            if (melreriaId > 0 && onlineByMelreriaId.TryGetValue(melreriaId, out var onl) && !seenOnline.Contains(onl))
                            {
                                matched.Add((acc, onl));
                                seenAccess.Add(acc);
                                seenOnline.Add(onl);
                            }
                        }

                        // Whatever is left unpaired on each side becomes a one-sided row. Desktop
                        // leftovers are uploaded and online leftovers are downloaded below.
                        var extraAccess = accessAdvances.Where(a => !seenAccess.Contains(a)).ToList();
                        var extraOnline = onlineAdvances.Where(o => !seenOnline.Contains(o)).ToList();

                        var toUpload = new List<AdvanceUploadToOnline>();
                        var toDownload = new List<AdvancesData>();
                        var onlineResets = new List<SyncResetAdvancesInput>();

                        // For each pair only the newer side wins. When the two timestamps are
                        // equal after TruncateToSeconds, neither branch runs and the pair is left
                        // as it is.
                        foreach (var (acc, onl) in matched)
                        {
                            // A null timestamp becomes DateTime.MinValue, so a side that has any
                            // timestamp counts as newer than a side with none.
                            var aLast = TruncateToSeconds(acc.Advance_Last_Modified ?? DateTime.MinValue);
                            var oLast = TruncateToSeconds(onl.last_modified ?? DateTime.MinValue);

                            // Both values get the same kind before they are compared.
                            var aUtc = DateTime.SpecifyKind(aLast, DateTimeKind.Utc);
                            var oUtc = DateTime.SpecifyKind(oLast, DateTimeKind.Utc);

                            // When the desktop copy is newer, it is sent with the online row's id,
                            // so the existing online row is updated in place.
                            if (aUtc > oUtc)
                            {
                                toUpload.Add(new AdvanceUploadToOnline
                                {
                                    EmployeeKey = acc.EmployeeKey,
                                    Yearz = acc.Yearz,
                                    Monthz = acc.Monthz,
                                    Amount = acc.Amount,
                                    Approved = acc.Approved,
                                    Denied = acc.Denied,
                                    Melreria_id = acc.Melreria_id,
                                    last_modified = TruncateToSeconds(acc.Advance_Last_Modified ?? DateTime.MinValue),
                                    id = onl.id
                                });
                            }
                            else if (oUtc > aUtc)
                            {
                                // A newer online copy in a locked division is only logged. Its
                                // online flag is not queued for reset here.
                                if (division.Locked)
                                {
                                    LogActivity(
                                        $"ADVANCES - Skipped download of newer online advance {onl.Num}/{onl.Yearz}/{onl.Monthz} for {company.CompanyName}/{division.DivisionName} " +
                                        $"because period is locked");
                                }
                                else
                                {
                                    // The download and the reset of the online sync flag are
                                    // queued together, so every downloaded row has a matching
                                    // reset entry.
                                    toDownload.Add(onl);
                                    onlineResets.Add(new SyncResetAdvancesInput
                                    {
                                        CompanyKey = onl.CompanyKey,
                                        DivisionKey = onl.DivisionKey,
                                        EmployeeKey = onl.EmployeeKey,
                                        Yearz = onl.Yearz,
                                        Monthz = onl.Monthz,
                                        Melreria_id = onl.Melreria_id,
                                        id = onl.id
                                    });
                                }
                            }
                        }

                        // A desktop-only row is sent with its API_ID only when that id is
                        // positive. Otherwise id is null, because the comparison with a null
                        // API_ID is false.
                        foreach (var acc in extraAccess)
                        {
                            toUpload.Add(new AdvanceUploadToOnline
                            {
                                EmployeeKey = acc.EmployeeKey,
                                Yearz = acc.Yearz,
                                Monthz = acc.Monthz,
                                Amount = acc.Amount,
                                Approved = acc.Approved,
                                Denied = acc.Denied,
                                Melreria_id = acc.Melreria_id,
                                last_modified = TruncateToSeconds(acc.Advance_Last_Modified ?? DateTime.MinValue),
                                id = acc.API_ID > 0 ? acc.API_ID : null
                            });
                        }
                        foreach (var onl in extraOnline)
                        {
                            // A locked period skips the download and leaves the sync flag
                            // untouched, so the row is tried again on a later run.
                            if (division.Locked)
                            {
                                LogActivity(
                                    $"ADVANCES - Skipped download of online-only advance {onl.Num}/{onl.Yearz}/{onl.Monthz} for {company.CompanyName}/{division.DivisionName} " +
                                    $"because period is locked");
                            }
                            else
                            {
                                toDownload.Add(onl);
                                onlineResets.Add(new SyncResetAdvancesInput
                                {
                                    CompanyKey = onl.CompanyKey,
                                    DivisionKey = onl.DivisionKey,
                                    EmployeeKey = onl.EmployeeKey,
                                    Yearz = onl.Yearz,
                                    Monthz = onl.Monthz,
                                    Melreria_id = onl.Melreria_id,
                                    id = onl.id
                                });
                            }
                        }

                        // The desktop reset is called with only the company and division keys,
                        // after the online update has returned. If the update throws, the reset is
                        // skipped.
                        if (toUpload.Any())
                        {
                            await _fastapiAppHelper.UpdateAdvancesAsync(toUpload);
                            LogActivity($"Uploaded {toUpload.Count} advances to Online.");
                            await _melreriaApiHelper.ResetAdvancesAsync(company.CompanyKey, division.DivisionKey);
                        }

                        // Existing desktop rows keep their Melreria_id and rows without one are
                        // sent as 0. The online flags are cleared only after the insert returns.
                        if (toDownload.Any())
                        {
                            // The downloaded rows are converted into desktop insert entries, in
                            // the same shape as the new-row insert above, but each one keeps its
                            // existing Melreria_id.
                            var downloadEntries = toDownload.Select(o => new AdvanceUploadToAccess
                            {
                                CompanyKey = o.CompanyKey,
                                DivisionKey = o.DivisionKey,
                                Num = o.Num,
                                Yearz = o.Yearz,
                                Monthz = o.Monthz,
                                Amount = o.Amount,
                                Approved = o.Approved,
                                Denied = o.Denied,
                                Melreria_id = o.Melreria_id ?? 0,
                                Advance_Last_Modified = TruncateToSeconds(o.last_modified ?? DateTime.MinValue),
                                Online_Advance_Modified = TruncateToSeconds(o.last_modified ?? DateTime.MinValue),
                                API_ID = o.id
                            }).ToList();

                            // The online flags are cleared by the reset that follows. They stay
                            // set if this insert throws.
                            await _melreriaApiHelper.AddAdvancesBatchAsync(downloadEntries, company.DatabasePath, syncDateTime);
                            LogActivity($"Downloaded {downloadEntries.Count} advances into Access.");
                            await _fastapiAppHelper.ResetAdvancesSyncAsync(onlineResets);
                        }

                        if (!newOnline.Any() && toUpload.Count == 0 && toDownload.Count == 0)
                        {
                            LogActivity($"No advance changes to sync for {company.CompanyName}/{division.DivisionName}");
                        }

                        // This line is reached only when every fetch, insert, update and reset
                        // above has succeeded.
                        divisionSynced = true;
                    }
                    catch (Exception ex)
                    {
                        // The message goes both to the activity log and to the error file for the
                        // company database. The outer loop then carries on with the next division.
                        LogActivity($"ERROR in sync for {company.CompanyName}/{division.DivisionName}: {ex.Message}");
                        LogErrorToFile(company.DatabasePath, syncDateTime, $"Advance sync error: {ex.Message}");
                    }
                    finally
                    {
                        // Online rows still flagged as unsynced in "~" mode have their flags
                        // cleared only when the division ran through without an error and was not
                        // locked, so failed or skipped downloads are tried again. Errors from this
                        // cleanup are ignored so the remaining divisions still run.
                        try
                        {
                            // When the division failed or is locked, no re-fetch is made and
                            // unsync stays null, so nothing is reset.
                            var unsync = divisionSynced && !division.Locked
                                ? await _fastapiAppHelper.GetUnsyncedAdvancesAsync(company.CompanyKey, division.DivisionKey, "~")
                                : null;
                            if (unsync != null && unsync.Any())
                            {
                                // The reset entries are built from the freshly fetched rows, so
                                // they clear every online row still flagged at this point,
                                // including rows that were never downloaded.
                                var rs = unsync.Select(o => new SyncResetAdvancesInput
                                {
                                    CompanyKey = o.CompanyKey, DivisionKey = o.DivisionKey, EmployeeKey = o.EmployeeKey,
                                    Yearz = o.Yearz, Monthz = o.Monthz, Melreria_id = o.Melreria_id, id = o.id
                                }).ToList();
                                await _fastapiAppHelper.ResetAdvancesSyncAsync(rs);
                            }
                        }
                        catch { }
                    }
                }
            }
            // Logged after every company has been handled, whether or not some divisions failed.
            LogActivity("Advance synchronization completed.");
        }
    }
}
