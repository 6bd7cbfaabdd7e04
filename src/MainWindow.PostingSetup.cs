/*
 * Uploads payroll posting setup data (posting periods, posting groups, ED codes and benefit codes)
 * from each company's local source, read through _melreriaApiHelper, to the online service behind
 * _fastapiAppHelper, and supplies the small date and key helpers those steps use. Each upload
 * method walks companies and then divisions, skips companies whose can_sync_payroll_postings flag
 * is off, and turns the PayrollSyncMode from GetPayrollSyncMode into a one-character fetch token.
 * Posting periods are sent whole, while the other three are first filtered against the online
 * copies by last-modified time. When a division returned local records, the matching local Reset
 * call runs once the upload step finishes without error. A failure in one division is logged and
 * the loop moves on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Windows.Controls;
using System.Windows.Threading;
using NorreRio.Models;

namespace NorreRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Marks the value as UTC without shifting its clock time. Null becomes DateTime.MinValue,
        /// so in the newer-than comparisons below a local record with no timestamp never counts as
        /// newer than a stamped online copy.
        /// </summary>
        private static DateTime UtcOrMin(DateTime? value) =>
        value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

        /// <summary>
        /// Same relabelling as UtcOrMin, but null becomes the current UTC time, so an outgoing
        /// record with no local timestamp is stamped as modified now.
        /// </summary>
        private static DateTime UtcOrNow(DateTime? value) =>
            value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);

        /// <summary>
        /// Null is mapped to DateTime.MinValue before TruncateToSeconds is applied, so the result
        /// is never null.
        /// </summary>
        private static DateTime TruncUtc(DateTime? value) => TruncateToSeconds(UtcOrMin(value));

        /// <summary>
        /// Joins year and month with a pipe and no zero padding, so year 7 and month 3 give "7|3",
        /// and that key never matches a "7|03" key.
        /// </summary>
        private static string BuildPostingPeriodKey(int yearx, int monthx)
        {
            return $"{yearx}|{monthx}";
        }

        private static string BuildPostingGroupKey(int postingGroupId)
        {
            // The key is only the decimal text of the id, so id 42 gives "42".
            return postingGroupId.ToString();
        }

        private static string BuildEDCodeKey(int code)
        {
            return code.ToString();
        }

        /// <summary>
        /// Year comes first and code second, so year 5 and code 12 give "5|12". Keys must be built
        /// in this same order wherever they are compared.
        /// </summary>
        private static string BuildBenefitCodeKey(int yearz, int code)
        {
            return $"{yearz}|{code}";
        }

        private static string BuildMasterDataKey(string num, int yearz, int monthz)
        {
            // num is inserted as given, so "A1", 5 and 3 give "A1|5|3". Any trimming or case
            // change has to happen before the call.
            return $"{num}|{yearz}|{monthz}";
        }

        private static string BuildPostingKey(string num, int yearz, int monthz, int code)
        {
            // With code 9 this overload produces the same text as the string overload called with
            // "9", so both forms address the same entry.
            return $"{num}|{yearz}|{monthz}|{code}";
        }

        private static string BuildPostingKey(string num, int yearz, int monthz, string code)
        {
            // The code text is inserted unchanged, so "09" and the int 9 produce different keys.
            return $"{num}|{yearz}|{monthz}|{code}";
        }

        /// <summary>
        /// Pushes every posting period the local source returns, with no last-modified comparison
        /// against the online copy, so the fetch token alone decides how much is sent. syncDateTime
        /// only tags error log entries, and isManualSync and the two key sets only feed
        /// GetPayrollSyncMode.
        /// </summary>
        private async Task SynchronizePostingPeriodsAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys)
        {
            LogActivity("POSTING PERIOD - Uploading records...");
            foreach (Company company in companies)
            {
                // A skipped company gets no mode lookup, and none of its divisions are fetched,
                // uploaded or reset.
                if (!company.can_sync_payroll_postings)
                {
                    LogActivity($"POSTING PERIOD - Skipped for {company.CompanyName} (payroll sync disabled)");
                    continue;
                }
                PayrollSyncMode mode = GetPayrollSyncMode(company, isManualSync, onlineFullSyncKeys, resetKeys);
                string payrollMode;
                // The three full-style modes map to "*", and Incremental or any other value maps
                // to "~". The token is passed unchanged to the fetch. A mode not listed here falls
                // back to "~".
                switch (mode)
                {
                    case PayrollSyncMode.Incremental:
                        payrollMode = "~";
                        break;
                    case PayrollSyncMode.DesktopCurrentPeriodFull:
                    case PayrollSyncMode.OnlinePeriodForwardFull:
                    case PayrollSyncMode.Reset:
                        payrollMode = "*";
                        break;
                    default:
                        payrollMode = "~";
                        break;
                }
                foreach (Division division in company.Divisions)
                {
                    // The try covers one division, so an exception from the fetch, the upload or
                    // the reset is logged and the remaining divisions and companies still run.
                    try
                    {
                        var accessRecords = await _melreriaApiHelper.GetCompanyFilesAsync(
                            company.CompanyKey, division.DivisionKey, payrollMode);

                        // An empty result skips both the upload and the ResetCompanyFilesAsync
                        // call for this division.
                        if (!accessRecords.Any())
                        {
                            LogActivity(
                                $"No new or edited posting periods for {company.CompanyName}, division {division.DivisionName}");
                            continue;
                        }

                        // The date-paid fields keep only their date part, with the time set to
                        // midnight, and stay null when the source value is null. last_modified is
                        // read from the clock for each record as the list is built, so records in
                        // one batch can carry slightly different times, and none carry the local
                        // edit time.
                        var payload = accessRecords.Select(ap => new PostingPeriodOnlineDto
                        {
                            CompanyKey = ap.CompanyKey,
                            DivisionKey = ap.DivisionKey,
                            yearx = ap.YEARX,
                            monthx = ap.MONTHX,
                            locked = ap.LOCKED,
                            closed = ap.CLOSED,
                            show_pension_provider = ap.SHOW_PENSION_PROVIDER,
                            show_payslip_emppen = ap.SHOW_PAYSLIP_EMPPEN,
                            show_nssf_cumm = ap.SHOW_NSSF_CUMM,
                            show_zero_taxes = ap.SHOW_ZERO_TAXES,
                            summarize_benefits = ap.SUMMARIZE_BENEFITS,
                            show_bank_payslip = ap.SHOW_BANK_PAYSLIP,
                            show_leave_payslip = ap.SHOW_LEAVE_PAYSLIP,
                            show_payslip_comppen = ap.SHOW_PAYSLIP_COMPPEN,
                            payslip_paye_calc = ap.PAYSLIP_PAYE_CALC,
                            payslip_combine_loan_int = ap.PAYSLIP_COMBINE_LOAN_INT,
                            show_full_leave_calc = ap.SHOW_FULL_LEAVE_CALC,
                            show_off_days = ap.SHOW_OFF_DAYS,
                            show_payslip_totalpen = ap.SHOW_PAYSLIP_TOTALPEN,
                            nssf_date_paid = ap.NSSF_DATE_PAID?.Date,
                            sha_date_paid = ap.SHA_DATE_PAID?.Date,
                            ahl_date_paid = ap.AHL_DATE_PAID?.Date,
                            paye_date_paid = ap.PAYE_DATE_PAID?.Date,
                            helb_ed_code = ap.HELB_ED_CODE,
                            pension_date_paid = ap.PENSION_DATE_PAID?.Date,
                            helb_date_paid = ap.HELB_DATE_PAID?.Date,
                            advances_date_paid = ap.ADVANCES_DATE_PAID?.Date,
                            final_salaries_date_paid = ap.FINAL_SALARIES_DATE_PAID?.Date,
                            memo = ap.MEMO,
                            last_modified = DateTime.UtcNow
                        }).ToList();

                        // The upload must finish before the reset. If it throws, control goes to
                        // the catch and ResetCompanyFilesAsync is not called for this division.
                        await _fastapiAppHelper.UpdatePostingPeriodsAsync(payload);
                        LogActivity($"Uploaded {payload.Count} posting periods for {company.CompanyName}, division {division.DivisionName}");
                        await _melreriaApiHelper.ResetCompanyFilesAsync(company.CompanyKey, division.DivisionKey);
                    }
                    catch (Exception ex)
                    {
                        LogActivity($"Error uploading posting periods for {company.CompanyName}, " +
                                    $"division {division.DivisionName}: {ex.Message}");
                        // Unlike the other three uploads, this error file entry gets the full
                        // exception text, including the stack trace, rather than just the message.
                        LogErrorToFile(company.DatabasePath, syncDateTime,
                            $"Posting period upload failed: {ex}");
                    }
                }
            }

            LogActivity("POSTING PERIOD upload completed.");
        }

        /// <summary>
        /// Uploads posting groups that are missing online or newer locally. For each division, the
        /// local and online lists are both fetched with the same token before filtering.
        /// </summary>
        private async Task SynchronizePostingGroupsAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys)
        {
            LogActivity("POSTING GROUP - Uploading records...");
            foreach (Company company in companies)
            {
                if (!company.can_sync_payroll_postings)
                {
                    LogActivity($"POSTING GROUP - Skipped for {company.CompanyName} (payroll sync disabled)");
                    continue;
                }
                PayrollSyncMode mode = GetPayrollSyncMode(company, isManualSync, onlineFullSyncKeys, resetKeys);
                string payrollMode;
                switch (mode)
                {
                    case PayrollSyncMode.Incremental:
                        payrollMode = "~";
                        break;
                    case PayrollSyncMode.DesktopCurrentPeriodFull:
                    case PayrollSyncMode.OnlinePeriodForwardFull:
                    case PayrollSyncMode.Reset:
                        payrollMode = "*";
                        break;
                    default:
                        payrollMode = "~";
                        break;
                }

                foreach (Division division in company.Divisions)
                {
                    try
                    {
                        var accessRecords = await _melreriaApiHelper.GetPostingGroupsAsync(
                            company.CompanyKey, division.DivisionKey, payrollMode);
                        // The online list is fetched even when the local list turns out to be
                        // empty.
                        var onlineRecords = await _fastapiAppHelper.GetPostingGroupsAsync(
                            company.CompanyKey, division.DivisionKey, payrollMode);

                        if (accessRecords.Any())
                        {
                            // Sent records carry their local timestamp, or the current UTC time
                            // when the local one is null.
                            var payload = accessRecords
                                .Where(ap =>
                                {
                                    // The lookup scans the online list once for each local record,
                                    // so the cost grows with the product of both list sizes. If
                                    // several online rows share an id, only the first is compared.
                                    var online = onlineRecords.FirstOrDefault(x =>
                                        x.PostingGroupID == ap.PostingGroupID);
                                    // A record with no online match, or whose online copy has no
                                    // timestamp, is always sent.
                                    if (online == null || online.last_modified == null) return true;
                                    var dbtime = UtcOrMin(ap.POSTING_GROUP_Last_Modified);
                                    var appTime = UtcOrMin(online.last_modified);
                                    // Strictly newer wins, so equal times are not sent. For
                                    // example, local 10:00:05 against online 10:00:05 is skipped,
                                    // while local 10:00:06 is sent. A null local time becomes
                                    // MinValue and is skipped.
                                    return dbtime > appTime;
                                })
                                .Select(ap => new PostingGroupOnlineDto
                                {
                                    CompanyKey = ap.CompanyKey,
                                    DivisionKey = ap.DivisionKey,
                                    code = ap.PostingGroupID,
                                    desc = ap.PostingGroupDesc,
                                    last_modified = UtcOrNow(ap.POSTING_GROUP_Last_Modified)
                                })
                                .ToList();

                            if (payload.Any())
                            {
                                await _fastapiAppHelper.UpdatePostingGroupsAsync(payload);
                                LogActivity($"Uploaded {payload.Count} posting groups for {company.CompanyName}, division {division.DivisionName}");
                            }
                            else
                            {
                                LogActivity("No new posting groups found for " + company.CompanyName + ", division " + division.DivisionName);
                            }

                            // ResetPostingGroupsAsync runs whenever the local fetch returned
                            // records, even if the filter left nothing to upload.
                            await _melreriaApiHelper.ResetPostingGroupsAsync(company.CompanyKey, division.DivisionKey);
                        }
                        else
                        {
                            LogActivity("No new posting groups found for " + company.CompanyName + ", division " + division.DivisionName);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is kept, both in the activity log and in the
                        // company error file.
                        LogActivity("Error uploading posting groups: " + ex.Message);
                        LogErrorToFile(company.DatabasePath, syncDateTime, "Posting group upload failed: " + ex.Message);
                    }
                }
            }
            LogActivity("POSTING GROUP upload completed.");
        }

        /// <summary>
        /// Follows the same flow as the posting-group upload, but matches records on CODE and
        /// allows a null outgoing timestamp.
        /// </summary>
        private async Task SynchronizeEDCodesAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys)
        {
            LogActivity("ED CODE - Uploading records...");
            foreach (Company company in companies)
            {
                if (!company.can_sync_payroll_postings)
                {
                    LogActivity($"ED CODE - Skipped for {company.CompanyName} (payroll sync disabled)");
                    continue;
                }
                PayrollSyncMode mode = GetPayrollSyncMode(company, isManualSync, onlineFullSyncKeys, resetKeys);
                string payrollMode;
                switch (mode)
                {
                    case PayrollSyncMode.Incremental:
                        payrollMode = "~";
                        break;
                    case PayrollSyncMode.DesktopCurrentPeriodFull:
                    case PayrollSyncMode.OnlinePeriodForwardFull:
                    case PayrollSyncMode.Reset:
                        payrollMode = "*";
                        break;
                    default:
                        payrollMode = "~";
                        break;
                }

                foreach (Division division in company.Divisions)
                {
                    try
                    {
                        var accessRecords = await _melreriaApiHelper.GetEDCodesAsync(
                            company.CompanyKey, division.DivisionKey, payrollMode);
                        var onlineRecords = await _fastapiAppHelper.GetEDCodesAsync(
                            company.CompanyKey, division.DivisionKey, payrollMode);

                        if (accessRecords.Any())
                        {
                            // last_modified stays null when the local value is null. Because of
                            // the HasValue guard, UtcOrNow's current-time fallback is never
                            // reached here, unlike in the posting-group upload.
                            var payload = accessRecords
                                .Where(ap =>
                                {
                                    // Matching is on CODE alone within this company and division
                                    // fetch. Only the first online row with that code is used.
                                    var online = onlineRecords.FirstOrDefault(x => x.CODE == ap.CODE);
                                    // A missing online copy, or a missing online timestamp, means
                                    // the record is sent regardless of its local time.
                                    if (online == null || online.EDCODES_Last_Modified == null) return true;
                                    var dbtime = UtcOrMin(ap.EDCODES_Last_Modified);
                                    var appTime = UtcOrMin(online.EDCODES_Last_Modified);
                                    // Uses the same strict comparison as posting groups. A local
                                    // null becomes MinValue and loses to any stamped online copy.
                                    return dbtime > appTime;
                                })
                                .Select(ap => new EDCodeOnlineDto
                                {
                                    CompanyKey = ap.CompanyKey,
                                    DivisionKey = ap.DivisionKey,
                                    code = ap.CODE,
                                    desc = ap.DESC,
                                    type = ap.TYPE,
                                    input = ap.INPUT,
                                    disp_units = ap.DISP_UNITS,
                                    allow_api_update = ap.ALLOW_API_UPDATE,
                                    last_modified = ap.EDCODES_Last_Modified.HasValue ? UtcOrNow(ap.EDCODES_Last_Modified) : null
                                })
                                .ToList();

                            if (payload.Any())
                            {
                                await _fastapiAppHelper.UpdateEDCodesAsync(payload);
                                LogActivity($"Uploaded {payload.Count} ed codes for {company.CompanyName}, division {division.DivisionName}");
                            }
                            else
                            {
                                LogActivity("No new ed codes found for " + company.CompanyName + ", division " + division.DivisionName);
                            }

                            // The reset follows even when every record was filtered out. It is
                            // skipped only when the fetch, filter or upload throws.
                            await _melreriaApiHelper.ResetEDCodesAsync(company.CompanyKey, division.DivisionKey);
                        }
                        else
                        {
                            LogActivity("No new ed codes found for " + company.CompanyName + ", division " + division.DivisionName);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogActivity("Error uploading ed codes: " + ex.Message);
                        LogErrorToFile(company.DatabasePath, syncDateTime, "ED code upload failed: " + ex.Message);
                    }
                }
            }
            LogActivity("ED CODE upload completed.");
        }

        /// <summary>
        /// Follows the same flow again, but a benefit code is identified by its year and code pair.
        /// </summary>
        private async Task SynchronizeBenefitCodesAsync(
            List<Company> companies,
            string syncDateTime,
            bool isManualSync,
            HashSet<string> onlineFullSyncKeys,
            HashSet<string> resetKeys)
        {
            LogActivity("BENEFIT CODE - Uploading records...");
            foreach (Company company in companies)
            {
                if (!company.can_sync_payroll_postings)
                {
                    LogActivity($"BENEFIT CODE - Skipped for {company.CompanyName} (payroll sync disabled)");
                    continue;
                }
                PayrollSyncMode mode = GetPayrollSyncMode(company, isManualSync, onlineFullSyncKeys, resetKeys);
                string payrollMode;
                switch (mode)
                {
                    case PayrollSyncMode.Incremental:
                        payrollMode = "~";
                        break;
                    case PayrollSyncMode.DesktopCurrentPeriodFull:
                    case PayrollSyncMode.OnlinePeriodForwardFull:
                    case PayrollSyncMode.Reset:
                        payrollMode = "*";
                        break;
                    default:
                        payrollMode = "~";
                        break;
                }

                foreach (Division division in company.Divisions)
                {
                    try
                    {
                        var accessRecords = await _melreriaApiHelper.GetBenefitCodesAsync(
                            company.CompanyKey, division.DivisionKey, payrollMode);
                        var onlineRecords = await _fastapiAppHelper.GetBenefitCodesAsync(
                            company.CompanyKey, division.DivisionKey, payrollMode);

                        if (accessRecords.Any())
                        {
                            // As with ED codes, a null local timestamp is sent as null rather than
                            // as the current time.
                            var payload = accessRecords
                                .Where(ap =>
                                {
                                    // Both YEARZ and CODE must match, so code 12 in year 5 and
                                    // code 12 in year 6 are compared with different online rows.
                                    var online = onlineRecords.FirstOrDefault(x =>
                                        x.YEARZ == ap.YEARZ && x.CODE == ap.CODE);
                                    if (online == null || online.BENEFIT_CODES_Last_Modified == null) return true;
                                    var dbtime = UtcOrMin(ap.BENEFIT_CODES_Last_Modified);
                                    var appTime = UtcOrMin(online.BENEFIT_CODES_Last_Modified);
                                    // This is the same strictly-newer test, so equal timestamps
                                    // are not re-sent.
                                    return dbtime > appTime;
                                })
                                .Select(ap => new BenefitCodeOnlineDto
                                {
                                    CompanyKey = ap.CompanyKey,
                                    DivisionKey = ap.DivisionKey,
                                    yearz = ap.YEARZ,
                                    code = ap.CODE,
                                    desc = ap.DESC,
                                    kra_value = ap.KRA_VALUE,
                                    two_percent = ap.TWO_PERCENT,
                                    car_benefit = ap.CAR_BENEFIT,
                                    meal_benefit = ap.MEAL_BENEFIT,
                                    allow_api_update = ap.ALLOW_API_UPDATE,
                                    last_modified = ap.BENEFIT_CODES_Last_Modified.HasValue ? UtcOrNow(ap.BENEFIT_CODES_Last_Modified) : null
                                })
                                .ToList();

                            if (payload.Any())
                            {
                                await _fastapiAppHelper.UpdateBenefitCodesAsync(payload);
                                LogActivity($"Uploaded {payload.Count} benefit codes for {company.CompanyName}, division {division.DivisionName}");
                            }
                            else
                            {
                                LogActivity("No new benefit codes found for " + company.CompanyName + ", division " + division.DivisionName);
                            }

                            // The reset runs after the filter and any upload, whether or not
                            // anything passed the filter.
                            await _melreriaApiHelper.ResetBenefitCodesAsync(company.CompanyKey, division.DivisionKey);
                        }
                        else
                        {
                            LogActivity("No new benefit codes found for " + company.CompanyName + ", division " + division.DivisionName);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogActivity("Error uploading benefit codes: " + ex.Message);
                        LogErrorToFile(company.DatabasePath, syncDateTime, "Benefit code upload failed: " + ex.Message);
                    }
                }
            }
            LogActivity("BENEFIT CODE upload completed.");
        }
    }
}
