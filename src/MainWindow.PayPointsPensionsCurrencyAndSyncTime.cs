/*
 * Uploads pay points, pension providers and currencies from the desktop side to the online side,
 * then records a sync time per division. The three upload methods share one shape: skip companies
 * whose payroll sync flag is off, turn the payroll sync mode into a "~" or "*" string, and fetch
 * desktop and online lists for each division. They build a payload of records that are missing
 * online or newer locally, push it, and then call the matching desktop reset. Errors are caught
 * per division, so one failing division is logged and the loop moves on.
 */
using System;
using System.Timers;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.Versioning;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.Windows.Input;
using System.Data.OleDb;
using System.Linq;
using NorreRio.Models;
using System.Security.Cryptography;


namespace NorreRio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Uses the shared sync-mode selection and per-division error handling; the results are a
    /// pushed payload and log lines, and nothing is returned to the caller.
    /// </summary>
    private async Task SynchronizePayPointsAsync(
        List<Company> companies,
        string syncDateTime,
        bool isManualSync,
        HashSet<string> onlineFullSyncKeys,
        HashSet<string> resetKeys)
    {
        LogActivity("PAY POINTS - Uploading records...");

        foreach (var company in companies)
        {
            // Checked before the mode is worked out, so a company with payroll sync disabled makes
            // no fetch, upload or reset calls for any of its divisions.
            if (!company.can_sync_payroll_postings)
            {
                LogActivity($"PAY POINTS - Skipped for {company.CompanyName} (payroll sync disabled)");
                continue;
            }

            // The mode depends on whether this is a manual run and on whether the company appears
            // in the online full-sync or reset key sets; those sets are passed through to
            // GetPayrollSyncMode.
            var mode = GetPayrollSyncMode(company, isManualSync, onlineFullSyncKeys, resetKeys);
            // Incremental maps to "~" and the three full or reset modes map to "*". Any other enum
            // value falls back to "~", so a new mode added later is treated as incremental until
            // it is listed here.
            var syncMode = mode switch
            {
                PayrollSyncMode.Incremental => "~",
                PayrollSyncMode.DesktopCurrentPeriodFull => "*",
                PayrollSyncMode.OnlinePeriodForwardFull => "*",
                PayrollSyncMode.Reset => "*",
                _ => "~"
            };

            // Each division has its own try block, so an exception in one division is logged and
            // the next division is still processed.
            foreach (var division in company.Divisions)
            {
                try
                {
                    // Desktop Paypoints
                    var accessRecords = await _melreriaApiHelper.GetPayPointsAsync(
                        company.CompanyKey, division.DivisionKey, syncMode);

                    // Online Paypoints (for compare)
                    var onlineList = await _fastapiAppHelper.GetPayPointsAsync(
                        company.CompanyKey, division.DivisionKey, syncMode);

                    // When the desktop list is empty, no online comparison, upload or reset
                    // happens; only the "No new pay points" line is logged.
                    if (accessRecords.Any())
                    {
                        // Grouping before ToDictionary lets duplicate online keys through without
                        // an exception; the first record in onlineList order wins for each key.
                        var onlineMap = onlineList
                            .GroupBy(x => BuildPayPointKey(x.code))
                            .ToDictionary(g => g.Key, g => g.First());

                        // A desktop record is kept when its key has no online match, when the
                        // online match has no last_modified, or when the local time compares
                        // strictly later. For example, local 10:05 against online 10:00 is
                        // uploaded, while 10:00 against 10:00 is skipped.
                        var payload = accessRecords
                            .Where(ap =>
                            {
                                var key = BuildPayPointKey(ap.CODE);

                                if (!onlineMap.TryGetValue(key, out var online) || !online.last_modified.HasValue)
                                    return true; // missing online -> upload

                                // Both sides go through UtcOrMin before the comparison, so the
                                // same conversion is applied to each.
                                var localUtc = UtcOrMin(ap.PAYPOINT_Last_Modified);
                                var onlineUtc = UtcOrMin(online.last_modified);

                                return localUtc > onlineUtc; // upload only newer
                            })
                            .Select(ap => new PayPointOnlineDto
                            {
                                CompanyKey = ap.CompanyKey,
                                DivisionKey = ap.DivisionKey,
                                code = ap.CODE,
                                pay_point = ap.PAY_POINT,
                                last_modified = ap.PAYPOINT_Last_Modified.HasValue
                                    ? UtcOrNow(ap.PAYPOINT_Last_Modified)
                                    : (DateTime?)null
                            })
                            .ToList();

                        // An upload call is made only when at least one record passed the filter,
                        // so an all-current division sends nothing online but still reaches the
                        // reset below.
                        if (payload.Any())
                        {
                            await _fastapiAppHelper.UpdatePayPointsAsync(payload);
                            LogActivity($"Uploaded {payload.Count} pay points for {company.CompanyName}, division {division.DivisionName}");
                        }
                        else
                        {
                            LogActivity($"No new pay points found for {company.CompanyName}, division {division.DivisionName}");
                        }

                        // Runs only after the upload call has returned. If UpdatePayPointsAsync
                        // throws, control jumps to the catch and this reset is skipped for the
                        // division.
                        await _melreriaApiHelper.ResetPayPointsAsync(company.CompanyKey, division.DivisionKey);
                        continue;
                    }
                    else
                    {
                        LogActivity($"No new pay points found for {company.CompanyName}, division {division.DivisionName}");
                    }
                }
                catch (Exception ex)
                {
                    LogActivity($"Error uploading pay points: {ex.Message}");
                    // The failure is also written to a file keyed by the company's database path
                    // and this run's syncDateTime, so errors from one run can be grouped.
                    LogErrorToFile(company.DatabasePath, syncDateTime, $"Pay point upload failed: {ex.Message}");
                }
            }
        }

        LogActivity("PAY POINTS upload completed.");
    }



    /// <summary>
    /// Same flow as the pay point method, but it uses the pension provider endpoints, the
    /// PENSION_PROVIDER timestamp and PensionProvidersOnlineDto.
    /// </summary>
    private async Task SynchronizePensionProvidersAsync(List<Company> companies, string syncDateTime, bool isManualSync,
    HashSet<string> onlineFullSyncKeys,
    HashSet<string> resetKeys)
    {
        LogActivity("PENSION PROVIDERS - Uploading records...");

        foreach (var company in companies)
        {
            if (!company.can_sync_payroll_postings)
            {
                LogActivity($"PENSION PROVIDERS - Skipped for {company.CompanyName} (payroll sync disabled)");
                continue;
            }

            var mode = GetPayrollSyncMode(company, isManualSync, onlineFullSyncKeys, resetKeys);
            // Uses the same mode-to-string table as the other uploads: "*" for the full and reset
            // modes and "~" for incremental or any unlisted mode.
            var syncMode = mode switch
            {
                PayrollSyncMode.Incremental => "~",
                PayrollSyncMode.DesktopCurrentPeriodFull => "*",
                PayrollSyncMode.OnlinePeriodForwardFull => "*",
                PayrollSyncMode.Reset => "*",
                _ => "~"
            };

            foreach (var division in company.Divisions)
            {
                try
                {
                    // Desktop PensionProviders
                    var accessRecords = await _melreriaApiHelper.GetPensionProvidersAsync(
                        company.CompanyKey, division.DivisionKey, syncMode);

                    // Online PensionProviders (for compare)
                    var onlineList = await _fastapiAppHelper.GetPensionProvidersAsync(
                        company.CompanyKey, division.DivisionKey, syncMode);

                    if (accessRecords.Any())
                    {
                        // Online pension providers are keyed with the same BuildPayPointKey helper
                        // as pay points and matched on code; if an online key repeats, its first
                        // entry is used.
                        var onlineMap = onlineList
                            .GroupBy(x => BuildPayPointKey(x.code))
                            .ToDictionary(g => g.Key, g => g.First());

                        // A record is uploaded if it is absent online, if the online copy has no
                        // last_modified, or if the local PENSION_PROVIDER_Last_Modified compares
                        // strictly later.
                        var payload = accessRecords
                            .Where(ap =>
                            {
                                var key = BuildPayPointKey(ap.CODE);

                                if (!onlineMap.TryGetValue(key, out var online) || !online.last_modified.HasValue)
                                    return true; // missing online -> upload

                                var localUtc = UtcOrMin(ap.PENSION_PROVIDER_Last_Modified);
                                var onlineUtc = UtcOrMin(online.last_modified);

                                return localUtc > onlineUtc; // upload only newer
                            })
                            .Select(ap => new PensionProvidersOnlineDto
                            {
                                CompanyKey = ap.CompanyKey,
                                DivisionKey = ap.DivisionKey,
                                code = ap.CODE,
                                pension_provider = ap.PENSION_PROVIDER,
                                last_modified = ap.PENSION_PROVIDER_Last_Modified.HasValue
                                    ? UtcOrNow(ap.PENSION_PROVIDER_Last_Modified)
                                    : (DateTime?)null
                            })
                            .ToList();

                        if (payload.Any())
                        {
                            await _fastapiAppHelper.UpdatePensionProvidersAsync(payload);
                            LogActivity($"Uploaded {payload.Count} pension providers for {company.CompanyName}, division {division.DivisionName}");
                        }
                        else
                        {
                            LogActivity($"No new pension providers found for {company.CompanyName}, division {division.DivisionName}");
                        }

                        // This reset is reached only when the desktop list was non-empty and no
                        // exception was thrown earlier in this division.
                        await _melreriaApiHelper.ResetPensionProvidersAsync(company.CompanyKey, division.DivisionKey);
                        continue;
                    }
                    else
                    {
                        LogActivity($"No new pension providers found for {company.CompanyName}, division {division.DivisionName}");
                    }
                }
                catch (Exception ex)
                {
                    LogActivity($"Error uploading pension providers: {ex.Message}");
                    LogErrorToFile(company.DatabasePath, syncDateTime, $"pension provider upload failed: {ex.Message}");
                }
            }
        }

        LogActivity("PENSION PROVIDERS upload completed.");
    }

    /// <summary>
    /// Follows the pay point pattern for currencies. The payload carries year, month, symbol,
    /// currency name and rate as well as the key and timestamp.
    /// </summary>
    private async Task SynchronizeCurrencyAsync(List<Company> companies, string syncDateTime, bool isManualSync,
    HashSet<string> onlineFullSyncKeys,
    HashSet<string> resetKeys)
    {

        LogActivity("CURRENCIES - Uploading records...");

        foreach (var company in companies)
        {

            if (!company.can_sync_payroll_postings)
            {
                LogActivity($"CURRENCIES - Skipped for {company.CompanyName} (payroll sync disabled)");
                continue;
            }

            var mode = GetPayrollSyncMode(company, isManualSync, onlineFullSyncKeys, resetKeys);
            // Uses the same mode-to-string mapping as the pay point and pension provider uploads.
            var syncMode = mode switch
            {
                PayrollSyncMode.Incremental => "~",
                PayrollSyncMode.DesktopCurrentPeriodFull => "*",
                PayrollSyncMode.OnlinePeriodForwardFull => "*",
                PayrollSyncMode.Reset => "*",
                _ => "~"
            };


            foreach (var division in company.Divisions)
            {

                try
                {

                    // Desktop currencies
                    var accessRecords = await _melreriaApiHelper.GetCurrencyAsync(
                company.CompanyKey, division.DivisionKey, syncMode);

                    // Online currencies (for compare)
                    var onlineList = await _fastapiAppHelper.GetCurrencyAsync(
                        company.CompanyKey, division.DivisionKey, syncMode);

                    if (accessRecords.Any())
                    {

                        // The online side is keyed from its code field, while the desktop side
                        // below is keyed from ID. A desktop currency matches only when both
                        // produce the same BuildPayPointKey result.
                        var onlineMap = onlineList
                            .GroupBy(x => BuildPayPointKey(x.code))
                            .ToDictionary(g => g.Key, g => g.First());

                        var payload = accessRecords
                            .Where(ap =>
                            {
                                // The desktop ID is the matching key, and the DTO below also sends
                                // it as code, so a later run looks up the same key on both sides.
                                var key = BuildPayPointKey(ap.ID);
                                if (!onlineMap.TryGetValue(key, out var online) || !online.last_modified.HasValue)
                                    return true; // missing online -> upload

                                // Only the timestamps are compared; a changed rate with an
                                // unchanged or older CURRENCY_LAST_MODIFIED does not pass this
                                // filter.
                                var localUtc = UtcOrMin(ap.CURRENCY_LAST_MODIFIED);
                                var onlineUtc = UtcOrMin(online.last_modified);

                                return localUtc > onlineUtc; // upload only newer
                            })
                            .Select(ap => new CurrencyOnlineDto
                            {
                                CompanyKey = ap.CompanyKey,
                                DivisionKey = ap.DivisionKey,
                                code = ap.ID,
                                yearz = ap.YEARZ,
                                monthz = ap.MONTHZ,
                                symbol = ap.SYMBOL,
                                currency = ap.CURRENCY,
                                rate = ap.RATE,
                                last_modified = ap.CURRENCY_LAST_MODIFIED.HasValue
                                    ? UtcOrNow(ap.CURRENCY_LAST_MODIFIED)
                                    : (DateTime?)null
                            })
                            .ToList();

                        // A non-empty payload goes to UpdateCurrencyAsync in a single call
                        // covering the whole division.
                        if (payload.Any())
                        {
                            await _fastapiAppHelper.UpdateCurrencyAsync(payload);
                            LogActivity($"Uploaded {payload.Count} currency for {company.CompanyName}, division {division.DivisionName}");
                        }
                        else
                        {
                            LogActivity($"No new currency found for {company.CompanyName}, division {division.DivisionName}");
                        }

                        // Skipped if the currency upload throws, because the exception moves
                        // control straight to the catch block.
                        await _melreriaApiHelper.ResetCurrencyAsync(company.CompanyKey, division.DivisionKey);
                        continue;
                    }
                    else
                    {
                        LogActivity($"No new currency found for {company.CompanyName}, division {division.DivisionName}");
                    }
                }
                catch (Exception ex)
                {
                    LogActivity($"Error uploading currency: {ex.Message}");
                    LogErrorToFile(company.DatabasePath, syncDateTime, $"currency upload failed: {ex.Message}");
                }

            }
        }

        LogActivity("CURRENCIES upload completed.");
    }

    /// <summary>
    /// Writes the same syncDateTime string to every division of every company in the list. Unlike
    /// the uploads above, it does not check can_sync_payroll_postings.
    /// </summary>
    private async Task UpdateLastSyncTimeAsync(
    List<Company> companies,
    string syncDateTime,
    bool isManualSync,
    HashSet<string> onlineFullSyncKeys,
    HashSet<string> resetKeys)
    {
        LogActivity("Saving sync time...");
        foreach (var company in companies)
        {


            foreach (var division in company.Divisions)
            {
                // The try block is per division, so a failed write for one division does not stop
                // the rest; each failure is logged on screen and to the company's error file.
                try
                {
                    await _fastapiAppHelper.UpdateDivisionLastSyncAsync(company.CompanyKey, division.DivisionKey, syncDateTime);
                }
                catch (Exception ex)
                {
                    LogActivity($"Error saving last sync time: {ex.Message}");
                    LogErrorToFile(company.DatabasePath, syncDateTime, $"last sync time upload failed: {ex.Message}");
                }
            }
        }

        // Logged once after all companies are processed, even when some division writes failed and
        // were logged above.
        LogActivity("Sync time saved");
    }
}
