/*
 * Wraps a remote JSON API as typed async calls. Each public method builds a request body, usually
 * CompanyKey and DivisionKey plus a filter or id, or else a list of records, and POSTs it to the
 * base URL plus a fixed path. It then either deserializes a JSON list or only checks the status
 * code. Most record kinds have fetch, reset, batch-upload and delete calls, and the assignment doc
 * comments pair each reset with a later batch update. Many fetches turn failures into empty lists,
 * uploads log and rethrow, and resets and deletes throw.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NorreRio.Models;

/// <summary>
/// Holds no per-call state beyond its four readonly fields, so each method builds its own request
/// and response objects and no call depends on another having run first. Every request is an HTTP
/// POST, including fetches and deletes. The methods repeat a few shapes. A fetch returns a
/// deserialized List&lt;T&gt;. A reset sends only the two keys. A batch upload sends a JSON array
/// of records. A delete sends the keys plus one or two ids and lets 404 pass.
/// </summary>
public class MelreriaApiHelper
{
    /// <summary>
    /// Supplied by the caller and never disposed here, so timeouts, default headers and connection
    /// reuse all come from how the caller set it up. Every request in the class goes through
    /// PostAsync on this one instance.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Each use strips trailing slashes before appending a path that begins with '/'. A base ending
    /// in "api/" and one ending in "api" therefore both produce "api/divisions" and never a double
    /// slash.
    /// </summary>
    private readonly string _baseApiUrl;
    /// <summary>
    /// Called only by AddAdvancesBatchAsync, to report that there was nothing to post; every call
    /// site uses ?. so a null delegate is tolerated.
    /// </summary>
    private readonly Action<string> _logActivity;
    /// <summary>
    /// Takes (databasePath, syncDateTime, message). Every call site invokes it with ?., so passing
    /// null silences error logging without causing exceptions. GetSuggestionIdMapByApiIds passes a
    /// fixed label and the current UTC time in place of the first two values.
    /// </summary>
    private readonly Action<string, string, string> _logErrorToFile;

    /// <summary>
    /// Stores the four arguments without validation. A null httpClient or baseApiUrl only fails
    /// later, with a NullReferenceException on the first request, because every method dereferences
    /// both.
    /// </summary>
    public MelreriaApiHelper(HttpClient httpClient, string baseApiUrl, Action<string> logActivity, Action<string, string, string> logErrorToFile)
    {
        _httpClient = httpClient;
        _baseApiUrl = baseApiUrl;
        _logActivity = logActivity;
        _logErrorToFile = logErrorToFile;
    }

    /// <summary>
    /// Has no try/catch: a non-2xx reply throws HttpRequestException from EnsureSuccessStatusCode,
    /// and malformed JSON throws from the deserializer, so callers must handle failures themselves.
    /// </summary>
    public async Task<List<Division>> GetDivisionsAsync(string companyKey)
    {
        // The anonymous object serializes with its property names as written, so the wire key is
        // "CompanyKey"; renaming the property changes what the server receives.
        var req = new { CompanyKey = companyKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/divisions", content);
        // Throws before the body is read, so on failure the response text is not available to the
        // caller beyond the status in the exception message.
        resp.EnsureSuccessStatusCode();
        // Newtonsoft returns null for a body that is the JSON literal null, and there is no
        // fallback here, so callers can receive null as well as a list.
        return JsonConvert.DeserializeObject<List<Division>>(await resp.Content.ReadAsStringAsync());
    }

    // Search employees via API
    public async Task<List<Employee>> GetEmployeesAsync(string companyKey, string divisionKey, string employeeKey)
    {
        // Both catch blocks below return an empty list. An empty result can therefore mean no
        // matching employees, a non-2xx status, a network error, a timeout or malformed JSON, and
        // the caller cannot tell these apart.
        try
        {
            // All three keys are always sent; a null argument is serialized as a JSON null value
            // because no NullValueHandling setting is applied to this object.
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, EmployeeKey = employeeKey };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            // Shares the "/hrmaster" path prefix with ResetHRMasterAsync, which posts to
            // "/hrmaster/reset".
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/hrmaster", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<Employee>>(await resp.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<Employee>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<Employee>();
        }
    }

    /// <summary>
    /// Sends only the company and division keys and ignores the response body; any non-2xx status
    /// surfaces as HttpRequestException to the caller.
    /// </summary>
    public async Task ResetHRMasterAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/hrmaster/reset", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Follows the same swallow-to-empty pattern as GetEmployeesAsync.
    /// </summary>
    public async Task<List<LeaveBalance>> GetLeaveBalancesAsync(string companyKey, string divisionKey, string employeeKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, EmployeeKey = employeeKey };
        // Built outside the try block, so an exception while serializing the request would
        // propagate instead of becoming an empty list; only the send, status check and
        // deserialization are guarded.
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");

        try
        {
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/leavebals", content);
            resp.EnsureSuccessStatusCode();

            // The body is read into a local before deserializing only to keep the steps separate;
            // the result is the same as deserializing the awaited string directly.
            var respString = await resp.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<List<LeaveBalance>>(respString);
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<LeaveBalance>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<LeaveBalance>();
        }
    }

    /// <summary>
    /// Same shape as the other resets: two keys in, status checked, body ignored.
    /// </summary>
    public async Task ResetLeaveBals(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/leavebals/reset", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns an empty list on any failure, so callers that compare this result against local
    /// leave records cannot distinguish "server has none" from "request failed".
    /// </summary>
    public async Task<List<LeaveRecord>> GetLeaveRecordsAsync(string companyKey, string divisionKey, string employeeKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, EmployeeKey = employeeKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        try
        {
            // Posts to "/leavedays", the same path prefix used by AddLeaveApplicationAsync
            // ("/leavedays/application").
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/leavedays", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<LeaveRecord>>(await resp.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<LeaveRecord>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<LeaveRecord>();
        }
    }

    /// <summary>
    /// Truncate a DateTime to whole seconds (remove sub-seconds).
    /// Preserves Kind (Utc/Local/Unspecified).
    /// </summary>
    private static DateTime TruncateToSeconds(DateTime dt)
    {
        // Subtracts the remainder of Ticks modulo TicksPerSecond (10,000,000). For example,
        // 25,000,000 ticks (2.5 s) loses 5,000,000 and becomes 20,000,000 (2.0 s). The Kind passed
        // to the constructor is the original one.
        return new DateTime(dt.Ticks - (dt.Ticks % TimeSpan.TicksPerSecond), dt.Kind);
    }

    /// <summary>
    /// Relabels the time as UTC, truncates it to whole seconds, serializes it in a fixed "Z" format
    /// and posts it. Unlike the simpler resets, a failure produces an exception whose message
    /// carries the status code, reason phrase and response body.
    /// </summary>
    public async Task ResetLeaveDaysAsync(string companyKey, string divisionKey, int melreriaId, DateTime copiedTime)
    {
        // Ensure Kind is UTC for consistent comparisons/filtering.
        if (copiedTime.Kind != DateTimeKind.Utc)
        {
            // SpecifyKind changes only the label and leaves the clock value as it is. A Local or
            // Unspecified 08:00 therefore becomes 08:00 UTC rather than being converted, so
            // callers are expected to pass a value that already holds UTC clock time.
            copiedTime = DateTime.SpecifyKind(copiedTime, DateTimeKind.Utc);
        }

        // Truncate to whole seconds to avoid millisecond mismatches in filters/formatting.
        copiedTime = TruncateToSeconds(copiedTime);

        // The keys mix casing: CompanyKey and DivisionKey as elsewhere, with melreria_id and
        // copied_time in snake case. They are sent exactly as spelled here.
        var req = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            melreria_id = melreriaId,
            copied_time = copiedTime
        };

        // In this custom format, T and Z are not format specifiers, so they are copied literally.
        // The seconds-only pattern matches the truncation above. Tracing 08:15:42.600 Local: it is
        // relabelled to 08:15:42.600 Utc, truncated to 08:15:42, and written with the date
        // followed by "T08:15:42Z". The invariant culture keeps digits and separators independent
        // of the machine's regional settings.
        var serializerSettings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            DateFormatString = "yyyy-MM-ddTHH:mm:ssZ",
            Culture = System.Globalization.CultureInfo.InvariantCulture
        };

        var json = JsonConvert.SerializeObject(req, serializerSettings);
        // The using declaration disposes the content when the method exits, whether it returns
        // normally or throws.
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        var url = _baseApiUrl.TrimEnd('/') + "/reset_leave_days";
        using var resp = await _httpClient.PostAsync(url, content);
        // The body is read before the status check so that the error path can include the server's
        // explanation in the exception message.
        var body = await resp.Content.ReadAsStringAsync();

        if (!resp.IsSuccessStatusCode)
        {
            // Uses the constructor overload that also carries the status code, so callers can
            // inspect ex.StatusCode instead of parsing the message text.
            throw new HttpRequestException(
                $"ResetLeaveDays failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}",
                null,
                resp.StatusCode);
        }
    }

    /// <summary>
    /// Uploads one leave application as a single JSON object. The databasePath and syncDateTime
    /// arguments are only used as context for the error logger.
    /// </summary>
    public async Task AddLeaveApplicationAsync(LeaveApplication leaveApplication, string databasePath, string syncDateTime)
    {
        // Ignore means a null property is left out of the JSON entirely rather than sent as "key":
        // null.
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore // ignore nulls only
        };

        var request = new StringContent(JsonConvert.SerializeObject(leaveApplication, jsonSettings), Encoding.UTF8, "application/json");

        try
        {
            var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/leavedays/application", request);
            // Read before the status check so that the log line and exception below can quote the
            // server's reply.
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // This logs the status and body. The HttpRequestException thrown next is then
                // caught by the first catch block, which logs it again with its own prefix. A
                // single rejected request therefore writes two entries to the error log before
                // propagating.
                _logErrorToFile?.Invoke(databasePath, syncDateTime, $"Error adding leave application: {response.StatusCode} - {responseContent}");
                throw new HttpRequestException($"API Error: {response.StatusCode} - {responseContent}");
            }
        }
        catch (HttpRequestException ex)
        {
            // Also catches transport-level failures from PostAsync, such as an unreachable host.
            // The bare throw that follows preserves the original stack trace.
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "HTTP Request Exception: " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            // Receives anything that is not an HttpRequestException, including the
            // TaskCanceledException that HttpClient raises on timeout, logs its message and
            // rethrows it unchanged.
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "Unexpected Error: " + ex.Message);
            throw;
        }
    }
    #region Delete Logic
    // Get deleted records via API
    public async Task<List<DeletedRecord>> GetDeletedRecordsAsync(string companyKey, string divisionKey)
    {
        // Has no try/catch; non-2xx statuses and JSON errors propagate to the caller.
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/deleted_records", content);
        resp.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<DeletedRecord>>(await resp.Content.ReadAsStringAsync());
    }

    public async Task DeleteDeletedRecordAsync(string companyKey, string divisionKey, int? id)
    {
        // id is int?, and no NullValueHandling is set, so a null id is sent as "id": null. The
        // server then decides what a null id matches.
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, id = id, };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/delete_deleted_records", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Takes the id as a string, unlike the int? ids of the other delete calls, and sends it under
    /// the key "id".
    /// </summary>
    public async Task DeleteLeaveRecordAsync(string companyKey, string divisionKey, string id)
    {
        var req = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            id = id
        };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/delete_leave_record", content);
        // The body is read and discarded; nothing in this method inspects it.
        await resp.Content.ReadAsStringAsync();
        // Returning on 404 makes the delete repeatable. Deleting a row the server no longer has
        // counts as done, while every other non-2xx status still throws on the next line.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return; // acceptable
        resp.EnsureSuccessStatusCode();
    }

    public async Task DeleteAdvanceRecordAsync(string companyKey, string divisionKey, int melreriaId, int apiId)
    {
        // melreria_id and api_id are both sent; the server decides which one identifies the row.
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, melreria_id = melreriaId, api_id = apiId };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/delete_advance_record", content);
        // As in DeleteLeaveRecordAsync, the body is drained but not used, and 404 is treated as
        // success.
        await resp.Content.ReadAsStringAsync();
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return; // acceptable
        resp.EnsureSuccessStatusCode();
    }
    #endregion

    // Methods to get contracts and trainings
    public async Task<List<Contracts>> GetContractsAsync(string companyKey, string divisionKey, string employeeKey)
    {
        // The try wraps the request construction too, so every failure inside, serialization
        // included, becomes an empty list.
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, EmployeeKey = employeeKey };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            // Posts the three keys to "/contracts"; an empty result can mean either no contracts
            // or a failed call.
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/contracts", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<Contracts>>(await resp.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<Contracts>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<Contracts>();
        }
    }

    /// <summary>
    /// Same pattern as GetContractsAsync, against "/trainings".
    /// </summary>
    public async Task<List<Trainings>> GetTrainingsAsync(string companyKey, string divisionKey, string employeeKey)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, EmployeeKey = employeeKey };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/trainings", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<Trainings>>(await resp.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<Trainings>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<Trainings>();
        }
    }

    /// <summary>
    /// Sends the employee filter under the lower-case key "num". The nullable return type allows
    /// null, which this method can only produce when the server replies with the JSON literal null.
    /// </summary>
    public async Task<List<PayrollData>?> GetPayrollAsync(string companyKey, string divisionKey, string num)
    {
        try
        {
            // The anonymous property is named "num", so the wire key is "num"; compare
            // GetNoticesAsync, which sends its num argument under "code".
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, num = num };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/payrolldata", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<PayrollData>>(await resp.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<PayrollData>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<PayrollData>();
        }
    }

    /// <summary>
    /// Treats 404 as an ordinary empty result before checking other statuses, and falls back to an
    /// empty list if the body deserializes to null. As a result, every path through this method
    /// returns a non-null list.
    /// </summary>
    public async Task<List<AdvancesData>?> GetAdvancesAsync(string companyKey, string divisionKey, string num)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, num = num };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/advances", content);

            // Read before the 404 check; on a 404 the body is simply dropped.
            var body = await response.Content.ReadAsStringAsync();
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new List<AdvancesData>();

            response.EnsureSuccessStatusCode();
            // The ?? fallback covers a body of JSON null. Other failures are covered by the two
            // catch blocks, which both return empty lists.
            return JsonConvert.DeserializeObject<List<AdvancesData>>(body)
                   ?? new List<AdvancesData>();
        }
        catch (HttpRequestException) { return new List<AdvancesData>(); }
        catch (Exception) { return new List<AdvancesData>(); }
    }

    /// <summary>
    /// Posts one Employee object to "/hrupdate". The batch method posts a JSON array to that same
    /// path. Unlike the batch path, this one does not run NormalizeEmployee, so empty strings are
    /// sent as "" rather than omitted.
    /// </summary>
    public async Task AddEmployeeRecordAsync(
    Employee employee,
    string databasePath,
    string syncDateTime)
    {
        // Null properties are dropped from the JSON; empty strings are not null and so are still
        // sent.
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore // drop null keys
        };
        var request = new StringContent(JsonConvert.SerializeObject(employee, jsonSettings), Encoding.UTF8, "application/json");

        try
        {
            // The same path as AddEmployeeRecordsBatchAsync; only the body shape differs, a single
            // object here versus an array there.
            var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/hrupdate", request);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // As in AddLeaveApplicationAsync, this entry is followed by a second one from the
                // HttpRequestException catch below.
                _logErrorToFile?.Invoke(databasePath, syncDateTime, $"Error saving employee record: {response.StatusCode} - {responseContent}");
                throw new HttpRequestException($"API Error: {response.StatusCode} - {responseContent}");
            }
        }
        catch (HttpRequestException ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "HTTP Request Exception: " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "Unexpected Error: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Normalize an Employee before posting:
    /// - Converts all empty-string (string.Empty) properties to SQL NULL (C# null)
    /// - Leaves non-empty strings untouched
    /// - Leaves non-string properties (int?, DateTime?, decimal?) untouched
    /// </summary>
    private static void NormalizeEmployee(Employee e)
    {
        // Uses reflection over Employee's public properties, keeping only those declared exactly
        // as string; nullable numeric and date properties are filtered out here and never touched.
        var props = typeof(Employee).GetProperties()
            .Where(p => p.PropertyType == typeof(string));

        foreach (var p in props)
        {
            // The cast is to string? so a property already holding null passes through without
            // error.
            var val = (string?)p.GetValue(e);
            // Only zero-length strings are changed. A value of " " (one space) has Length 1 and is
            // sent unchanged, and null stays null.
            if (val is not null && val.Length == 0)
                p.SetValue(e, null); // empty string -> SQL NULL
        }
    }

    /// <summary>
    /// Normalizes every employee, serializes the whole list as one JSON array and posts it in a
    /// single request, so the server receives all records or the call fails as a whole from this
    /// side.
    /// </summary>
    public async Task AddEmployeeRecordsBatchAsync(
    List<Employee> employees,
    string databasePath,
    string syncDateTime)
    {
        // Mutates the caller's Employee objects in place. After this call, any property that was
        // "" is null in the caller's list too, whether or not the upload succeeds.
        foreach (var e in employees)
            NormalizeEmployee(e);

        // Combined with the normalization above, an empty string becomes null and is then omitted
        // from the JSON. An Employee with a string property set to "" is therefore sent with that
        // key absent.
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        // Indented formatting only adds whitespace; it makes the payload larger but leaves its
        // JSON content unchanged.
        var request = new StringContent(JsonConvert.SerializeObject(employees, Formatting.Indented, jsonSettings), Encoding.UTF8, "application/json");

        try
        {
            var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/hrupdate", request);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // The first of two log entries for a rejected batch; the catch below adds the
                // second.
                _logErrorToFile?.Invoke(databasePath, syncDateTime, $"Error in batch employee upload to HR_MASTER: {response.StatusCode} - {responseContent}");
                throw new HttpRequestException($"API Error: {response.StatusCode} - {responseContent}");
            }
        }
        catch (HttpRequestException ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "HTTP Request Exception: " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "Unexpected Error: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Posts the whole payroll list as one JSON array to "/payrollupdate". Nulls are dropped, but
    /// there is no string normalization, so empty strings are sent as "".
    /// </summary>
    public async Task AddPayrollBatchAsync(
    List<PayrollData> payroll,
    string databasePath,
    string syncDateTime)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var request = new StringContent(JsonConvert.SerializeObject(payroll, Formatting.Indented, jsonSettings), Encoding.UTF8, "application/json");

        try
        {
            // A single request carries the entire list, so its size grows with the number of
            // payroll rows passed in.
            var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/payrollupdate", request);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Like the other uploads, a non-2xx status is logged here and then logged again by
                // the HttpRequestException catch before it is rethrown.
                _logErrorToFile?.Invoke(databasePath, syncDateTime, $"Error in batch payroll upload to MASTER: {response.StatusCode} - {responseContent}");
                throw new HttpRequestException($"API Error: {response.StatusCode} - {responseContent}");
            }
        }
        catch (HttpRequestException ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "HTTP Request Exception: " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "Unexpected Error: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Uses the path "/hrmaster-payroll/reset", distinct from the "/hrmaster/reset" used by
    /// ResetHRMasterAsync.
    /// </summary>
    public async Task ResetPayrollAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/hrmaster-payroll/reset", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends the filter under the lower-case key "code"; every failure yields an empty list.
    /// </summary>
    public async Task<List<Banks>?> GetBanksAsync(string companyKey, string divisionKey, string code)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/banks", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<Banks>>(await resp.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<Banks>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<Banks>();
        }
    }

    /// <summary>
    /// Same request shape as GetBanksAsync, posted to "/branches".
    /// </summary>
    public async Task<List<Branches>?> GetBankBranchesAsync(string companyKey, string divisionKey, string code)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/branches", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<Branches>>(await resp.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<Branches>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<Branches>();
        }
    }

    /// <summary>
    /// Two-key reset posted to "/resetbanks"; non-2xx throws.
    /// </summary>
    public async Task ResetBanksAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetbanks", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetbranches"; non-2xx throws.
    /// </summary>
    public async Task ResetBranchesAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetbranches", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetadvances"; non-2xx throws.
    /// </summary>
    public async Task ResetAdvancesAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetadvances", content);
        resp.EnsureSuccessStatusCode();
    }



    /// <summary>
    /// Upload a single advance (wrapped in the expected array shape) and apply Kind/null rules.
    /// </summary>
    public async Task AddAdvanceAsync(AdvanceUploadToAccess advance, string databasePath, string syncDateTime, CancellationToken ct = default)
    {
        // Dates are written through the converter in the "yyyy-MM-dd'T'HH:mm:ss" pattern, which
        // has neither fractional seconds nor an offset. A value of 08:15:42.600, whatever its
        // Kind, is written with time 08:15:42 and no Z or offset suffix. Null properties are
        // omitted.
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore, // ignore nulls only
            DateTimeZoneHandling = DateTimeZoneHandling.Unspecified,
            Converters = { new Newtonsoft.Json.Converters.IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss" } }
        };

        // The endpoint expects an array even for a single record
        var payload = JsonConvert.SerializeObject(new[] { advance }, Formatting.Indented, jsonSettings);
        // Disposed when the method exits; the payload string stays available for the failure log
        // below.
        using var request = new StringContent(payload, Encoding.UTF8, "application/json");

        try
        {
            // The token is passed through, so cancelling it aborts the send and raises
            // OperationCanceledException.
            using var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/updateadvances", request, ct);
            // The cancellable overload lets a cancellation during the body read stop the call as
            // well.
            var responseContent = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                // The full indented payload is written to the log, so a rejected row can be
                // inspected exactly as it was sent.
                _logErrorToFile?.Invoke(databasePath, syncDateTime, $"Error updating single ADVANCE via list: {response.StatusCode} - {responseContent}\nPayload:\n{payload}");
                throw new HttpRequestException($"API Error (advance via list): {response.StatusCode} - {responseContent}");
            }
        }
        catch (OperationCanceledException)
        {
            // HttpClient timeouts surface as TaskCanceledException, which derives from
            // OperationCanceledException. A timeout therefore lands here too and is logged as
            // cancelled.
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "Advance update cancelled.");
            throw;
        }
        catch (HttpRequestException ex)
        {
            // Also reached by the exception thrown for a non-2xx status a few lines up, which
            // gives a second log entry for the same failure.
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "HTTP Request Exception (advance): " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            // Catches everything else, such as serialization errors, logs the message and rethrows
            // it.
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "Unexpected Error (advance): " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Post many advances sequentially. Set continueOnError=false to fail fast.
    /// </summary>
    public async Task AddAdvancesBatchAsync(List<AdvanceUploadToAccess> advances, string databasePath, string syncDateTime, bool continueOnError = false, CancellationToken ct = default)
    {
        // A null or empty list is not an error: it writes an activity message and returns without
        // any request.
        if (advances == null || advances.Count == 0)
        {
            _logActivity?.Invoke("No advances to post.");
            return;
        }

        // Collects each failed row together with its exception; failures are only collected when
        // continueOnError is true, because otherwise the first failure rethrows.
        var failures = new List<(AdvanceUploadToAccess Row, Exception Ex)>();
        int ok = 0;

        foreach (var adv in advances)
        {
            // This check sits outside the try, so a cancellation seen here escapes the method even
            // when continueOnError is true.
            if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
            try
            {
                // Rows are posted one request at a time, in list order. A cancellation raised
                // inside AddAdvanceAsync is an ordinary exception to the catch below. With
                // continueOnError true it is recorded as a failure, and the next iteration's check
                // then throws.
                await AddAdvanceAsync(adv, databasePath, syncDateTime, ct);
                ok++;
            }
            catch (Exception ex)
            {
                // Fail-fast rethrows the first error. Rows posted before it stay posted, because
                // nothing here undoes earlier requests.
                if (!continueOnError) throw;
                failures.Add((adv, ex));
            }
        }

        // Only partial failure is reported. For example, five rows with two rejections log "OK=3,
        // Failed=2" followed by two summary lines. A fully successful batch logs nothing here.
        if (failures.Count > 0)
        {
            // Each line identifies the row by Num, Yearz-Monthz, API_ID and Melreria_id (printed
            // as WMID), followed by the exception message.
            var summary = string.Join("\n",
                failures.Select(f => $"Num={f.Row.Num}, {f.Row.Yearz}-{f.Row.Monthz}, API_ID={f.Row.API_ID}, WMID={f.Row.Melreria_id} :: {f.Ex.Message}"));
            _logErrorToFile?.Invoke(databasePath, syncDateTime, $"Partial failure posting advances. OK={ok}, Failed={failures.Count}\n{summary}");
        }
    }

    /// <summary>
    /// Posts the filter as "code" to "/goalprogress"; every failure returns an empty list.
    /// </summary>
    public async Task<List<GoalProgress>?> GetGoalProgress(string companyKey, string divisionKey, string code)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/goalprogress", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<GoalProgress>>(await resp.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<GoalProgress>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<GoalProgress>();
        }
    }

    /// <summary>
    /// Same pattern as GetGoalProgress, against "/employeegoals".
    /// </summary>
    public async Task<List<EmployeeGoal>?> GetEmployeeGoals(string companyKey, string divisionKey, string code)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/employeegoals", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<EmployeeGoal>>(await resp.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<EmployeeGoal>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<EmployeeGoal>();
        }
    }

    /// <summary>
    /// Same pattern, against "/employeegoalsreviews".
    /// </summary>
    public async Task<List<EmployeeGoalReview>?> GetEmployeeGoalsReviews(string companyKey, string divisionKey, string code)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/employeegoalsreviews", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<EmployeeGoalReview>>(await resp.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<EmployeeGoalReview>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<EmployeeGoalReview>();
        }
    }

    /// <summary>
    /// Same pattern, against the path "/disciplinarys" exactly as spelled.
    /// </summary>
    public async Task<List<Disciplinary>?> GetDisciplinary(string companyKey, string divisionKey, string code)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/disciplinarys", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<Disciplinary>>(await resp.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<Disciplinary>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<Disciplinary>();
        }
    }

    /// <summary>
    /// Same pattern, against "/commendations".
    /// </summary>
    public async Task<List<Commendation>?> GetCommendation(string companyKey, string divisionKey, string code)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/commendations", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<Commendation>>(await resp.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<Commendation>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<Commendation>();
        }
    }

    /// <summary>
    /// Same pattern, against "/suggestions".
    /// </summary>
    public async Task<List<Suggestion>?> GetSuggestion(string companyKey, string divisionKey, string code)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/suggestions", content);
            resp.EnsureSuccessStatusCode();

            var respString = await resp.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<List<Suggestion>>(respString);
        }
        catch (HttpRequestException)
        {
            // e.g. 404
            return new List<Suggestion>();
        }
        catch (Exception)
        {
            // Any other unexpected error
            return new List<Suggestion>();
        }
    }


    /// <summary>
    /// Two-key reset posted to "/resetgoalprogress"; non-2xx throws.
    /// </summary>
    public async Task ResetGoalProgressAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetgoalprogress", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetemployeegoals".
    /// </summary>
    public async Task ResetEmployeeGoalsAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetemployeegoals", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetemployeegoalsreview", singular "review" at the end, unlike
    /// the fetch path.
    /// </summary>
    public async Task ResetEmployeeGoalsReviewsAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetemployeegoalsreview", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetdisciplinarys".
    /// </summary>
    public async Task ResetDisciplinarysAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetdisciplinarys", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resettrainings".
    /// </summary>
    public async Task ResetTrainingsAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resettrainings", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetcontracts".
    /// </summary>
    public async Task ResetContractsAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetcontracts", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetcommendations".
    /// </summary>
    public async Task ResetCommendationsAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetcommendations", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetsuggestions".
    /// </summary>
    public async Task ResetSuggestionsAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetsuggestions", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetsuggestionemployees"; no fetch or upload for that path
    /// appears in this class.
    /// </summary>
    public async Task ResetSuggestionEmployeesAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetsuggestionemployees", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Posts all goals as one JSON array, with nulls omitted. A non-2xx reply is logged twice, once
    /// here and once by the catch, and then rethrown.
    /// </summary>
    public async Task UpdateEmployeeGoalsBatchAsync(
    List<EmployeeGoal> goals,
    string databasePath,
    string syncDateTime)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var request = new StringContent(JsonConvert.SerializeObject(goals, Formatting.Indented, jsonSettings), Encoding.UTF8, "application/json");

        try
        {
            // The whole list goes in one request to "/employeegoalsupdate".
            var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/employeegoalsupdate", request);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                _logErrorToFile?.Invoke(databasePath, syncDateTime, $"Error in batch update to GOALS: {response.StatusCode} - {responseContent}");
                throw new HttpRequestException($"API Error: {response.StatusCode} - {responseContent}");
            }
        }
        catch (HttpRequestException ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "HTTP Request Exception: " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "Unexpected Error: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Same flow as UpdateEmployeeGoalsBatchAsync, posting reviews to
    /// "/employeegoalsreviewsupdate".
    /// </summary>
    public async Task UpdateEmployeeGoalsReviewsBatchAsync(
    List<EmployeeGoalReview> reviews,
    string databasePath,
    string syncDateTime)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var request = new StringContent(JsonConvert.SerializeObject(reviews, Formatting.Indented, jsonSettings), Encoding.UTF8, "application/json");

        try
        {
            var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/employeegoalsreviewsupdate", request);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                _logErrorToFile?.Invoke(databasePath, syncDateTime, $"Error in batch update to GOALS REVIEWS: {response.StatusCode} - {responseContent}");
                throw new HttpRequestException($"API Error: {response.StatusCode} - {responseContent}");
            }
        }
        catch (HttpRequestException ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "HTTP Request Exception: " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "Unexpected Error: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Same flow again for suggestions; the path string below is sent exactly as written.
    /// </summary>
    public async Task UpdateSuggestionsBatchAsync(
    List<Suggestion> suggestions,
    string databasePath,
    string syncDateTime)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var request = new StringContent(JsonConvert.SerializeObject(suggestions, Formatting.Indented, jsonSettings), Encoding.UTF8, "application/json");

        try
        {
            var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/suggestionssupdate", request);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                _logErrorToFile?.Invoke(databasePath, syncDateTime, $"Error in batch update to SUGGESTIONS: {response.StatusCode} - {responseContent}");
                throw new HttpRequestException($"API Error: {response.StatusCode} - {responseContent}");
            }
        }
        catch (HttpRequestException ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "HTTP Request Exception: " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "Unexpected Error: " + ex.Message);
            throw;
        }
    }
    /// <summary>
    /// Sends the id as int?, so null goes out as "id": null. A 404 returns normally, and other
    /// non-2xx statuses throw.
    /// </summary>
    public async Task DeleteGoalsReviewsAsync(string companyKey, string divisionKey, int? id)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, id = id, };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/delete_goal_review", content);
        await resp.Content.ReadAsStringAsync();
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return; // acceptable
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends both api_id and id. Either may be null and is then serialized as null, and the server
    /// decides which one selects the row.
    /// </summary>
    public async Task DeleteSuggestionAsync(string companyKey, string divisionKey, int? apiId, int? id)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, api_id = apiId, id = id, };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/delete_suggestion", content);
        await resp.Content.ReadAsStringAsync();
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return; // acceptable
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Turns a set of API ids into id mappings with one request, returning an empty list without
    /// contacting the server when no usable ids remain.
    /// </summary>
    public async Task<List<ReviewIdResponse>> GetReviewIdMapByApiIds(string companyKey, string divisionKey, IEnumerable<int> apiIds, CancellationToken cancellationToken = default)
    {
        // Null input becomes an empty list, duplicates are removed, and zero or negative ids are
        // dropped. For example, [5, 5, 0, -1, 7] becomes [5, 7], and [0, -3] becomes empty, so no
        // request is made.
        var distinct = apiIds?.Distinct().Where(i => i > 0).ToList() ?? new List<int>();
        if (distinct.Count == 0)
            return new List<ReviewIdResponse>();

        var request = new ReviewIdRequest
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            ApiIds = distinct
        };

        var json = JsonConvert.SerializeObject(request);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        var url = _baseApiUrl.TrimEnd('/') + "/goalreviewids";

        try
        {
            using var response = await _httpClient.PostAsync(url, content, cancellationToken);
            // 204 counts as a success code, so it is handled before EnsureSuccessStatusCode to
            // avoid deserializing an empty body.
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                return new List<ReviewIdResponse>();

            // Throws HttpRequestException on non-2xx, which the catch below turns into an empty
            // list.
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The ?? fallback covers a JSON null body.
            return JsonConvert.DeserializeObject<List<ReviewIdResponse>>(body) ?? new List<ReviewIdResponse>();
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException is caught here. Malformed JSON, cancellation and timeouts
            // propagate to the caller, unlike the broader catches in most fetch methods.
            return new List<ReviewIdResponse>();
        }
    }

    /// <summary>
    /// Same filtering and 204 handling as GetReviewIdMapByApiIds. This version also logs failures,
    /// and it returns an empty list for errors other than those caused by this method's own
    /// cancellation.
    /// </summary>
    public async Task<List<SuggestionIdResponse>> GetSuggestionIdMapByApiIds(string companyKey, string divisionKey, IEnumerable<int> apiIds, CancellationToken cancellationToken = default)
    {
        var distinct = apiIds?.Distinct().Where(i => i > 0).ToList() ?? new List<int>();
        if (distinct.Count == 0)
            return new List<SuggestionIdResponse>();

        var request = new SuggestionIdRequest
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            ApiIds = distinct
        };

        // Indented output is whitespace only; the server receives the same keys and values.
        var json = JsonConvert.SerializeObject(request, Formatting.Indented);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        var url = _baseApiUrl.TrimEnd('/') + "/suggestionids";

        try
        {
            using var response = await _httpClient.PostAsync(url, content, cancellationToken);
            // Read before the status checks; for a 204 reply the read body is ignored.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                return new List<SuggestionIdResponse>();

            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<List<SuggestionIdResponse>>(body)
                ?? new List<SuggestionIdResponse>();
        }
        catch (HttpRequestException ex)
        {
            // The logger's first two parameters receive a fixed label and the current UTC time in
            // sortable "s" form, because this method has no databasePath or syncDateTime of its
            // own.
            _logErrorToFile?.Invoke("SuggestionSync", DateTime.UtcNow.ToString("s"),
                "HTTP error in GetSuggestionIdMapByApiIds: " + ex.Message);
            return new List<SuggestionIdResponse>();
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The when-filter on this catch stops matching once the token is cancelled. A
            // cancellation therefore propagates as OperationCanceledException, while other
            // failures, such as a timeout with the token still live, are logged and turned into an
            // empty list.
            _logErrorToFile?.Invoke("SuggestionSync", DateTime.UtcNow.ToString("s"),
                "Unexpected error in GetSuggestionIdMapByApiIds: " + ex.Message);
            return new List<SuggestionIdResponse>();
        }
    }

    /// <summary>
    /// Sends the num argument under the key "code". A 404 or any exception yields an empty list,
    /// and a JSON null body is also replaced by an empty list.
    /// </summary>
    public async Task<List<Notices>?> GetNoticesAsync(string companyKey, string divisionKey, string num)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = num };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/notices", content);

            var body = await response.Content.ReadAsStringAsync();
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new List<Notices>();

            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<Notices>>(body)
                   ?? new List<Notices>();
        }
        catch (HttpRequestException) { return new List<Notices>(); }
        catch (Exception) { return new List<Notices>(); }

    }

    /// <summary>
    /// Posts all notices as one JSON array to "/updatenotices", with nulls omitted; a non-2xx reply
    /// is logged twice and rethrown.
    /// </summary>
    public async Task AddNoticesBatchAsync(
    List<Notices> notices,
    string databasePath,
    string syncDateTime)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var request = new StringContent(JsonConvert.SerializeObject(notices, Formatting.Indented, jsonSettings), Encoding.UTF8, "application/json");

        try
        {
            var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/updatenotices", request);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                _logErrorToFile?.Invoke(databasePath, syncDateTime, $"Error in batch notice upload : {response.StatusCode} - {responseContent}");
                throw new HttpRequestException($"API Error: {response.StatusCode} - {responseContent}");
            }
        }
        catch (HttpRequestException ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "HTTP Request Exception: " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "Unexpected Error: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Two-key reset posted to "/resetnotices".
    /// </summary>
    public async Task ResetNoticesAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetnotices", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends melreria_id and api_id, each possibly null. A 404 is accepted as already deleted, and
    /// other non-2xx statuses throw.
    /// </summary>
    public async Task DeleteNoticeRecordAsync(string companyKey, string divisionKey, int? melreriaId, int? apiId)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, melreria_id = melreriaId, api_id = apiId };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/delete_notice", content);
        await resp.Content.ReadAsStringAsync();
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return; // acceptable
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same as DeleteNoticeRecordAsync, posted to "/delete_notice_employee".
    /// </summary>
    public async Task DeleteNoticeEmployeesRecordAsync(string companyKey, string divisionKey, int? melreriaId, int? apiId)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, melreria_id = melreriaId, api_id = apiId };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/delete_notice_employee", content);
        await resp.Content.ReadAsStringAsync();
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return; // acceptable
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same shape as GetNoticesAsync: num is sent as "code", and 404, a null body or any exception
    /// gives an empty list.
    /// </summary>
    public async Task<List<Notice_Employees>?> GetNoticeEmployeesAsync(string companyKey, string divisionKey, string num)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = num };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/notice_employees", content);

            var body = await response.Content.ReadAsStringAsync();
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new List<Notice_Employees>();

            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<Notice_Employees>>(body)
                   ?? new List<Notice_Employees>();
        }
        catch (HttpRequestException) { return new List<Notice_Employees>(); }
        catch (Exception) { return new List<Notice_Employees>(); }
    }

    /// <summary>
    /// Posts the list as one array to "/updatenotice_employees", with the same logging and rethrow
    /// flow as AddNoticesBatchAsync.
    /// </summary>
    public async Task AddNoticeEmployeesBatchAsync(
    List<Notice_Employees> noticeEmployees,
    string databasePath,
    string syncDateTime)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var request = new StringContent(JsonConvert.SerializeObject(noticeEmployees, Formatting.Indented, jsonSettings), Encoding.UTF8, "application/json");

        try
        {
            var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/updatenotice_employees", request);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // The log text matches AddNoticesBatchAsync word for word, so the two uploads can
                // only be told apart in the log by surrounding entries.
                _logErrorToFile?.Invoke(databasePath, syncDateTime, $"Error in batch notice upload : {response.StatusCode} - {responseContent}");
                throw new HttpRequestException($"API Error: {response.StatusCode} - {responseContent}");
            }
        }
        catch (HttpRequestException ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "HTTP Request Exception: " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "Unexpected Error: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Two-key reset posted to "/resetnotice_employees".
    /// </summary>
    public async Task ResetNoticeEmployeesAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetnotice_employees", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends a lower-case "mode" key. The bare catch turns every exception into an empty list, and
    /// a JSON null body is replaced as well.
    /// </summary>
    public async Task<List<CompanyFiles>?> GetCompanyFilesAsync(string companyKey, string divisionKey, string mode)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, mode = mode };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            // AddCompanyFilesBatchAsync posts to this same path; here the body is a single filter
            // object, while the upload sends an array of records.
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/companyfiles", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<CompanyFiles>>(await resp.Content.ReadAsStringAsync()) ?? new List<CompanyFiles>();
        }
        catch { return new List<CompanyFiles>(); }
    }

    /// <summary>
    /// Same pattern as GetCompanyFilesAsync, against "/edcodes", which AddEDCodesBatchAsync also
    /// uses for uploads.
    /// </summary>
    public async Task<List<EDCodes>?> GetEDCodesAsync(string companyKey, string divisionKey, string mode)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, mode = mode };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/edcodes", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<EDCodes>>(await resp.Content.ReadAsStringAsync()) ?? new List<EDCodes>();
        }
        catch { return new List<EDCodes>(); }
    }

    /// <summary>
    /// Same pattern, against "/postinggroups", also the upload path for posting groups.
    /// </summary>
    public async Task<List<PostingGroups>?> GetPostingGroupsAsync(string companyKey, string divisionKey, string mode)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, mode = mode };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/postinggroups", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<PostingGroups>>(await resp.Content.ReadAsStringAsync()) ?? new List<PostingGroups>();
        }
        catch { return new List<PostingGroups>(); }
    }

    /// <summary>
    /// Same pattern, against "/benefitcodes", also the upload path for benefit codes.
    /// </summary>
    public async Task<List<BenefitCodes>?> GetBenefitCodesAsync(string companyKey, string divisionKey, string mode)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, mode = mode };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/benefitcodes", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<BenefitCodes>>(await resp.Content.ReadAsStringAsync()) ?? new List<BenefitCodes>();
        }
        catch { return new List<BenefitCodes>(); }
    }

    /// <summary>
    /// Builds the body from the CompanyDivisionMode type rather than an anonymous object. The JSON
    /// key names therefore come from that type's properties and any serialization attributes on
    /// them.
    /// </summary>
    public async Task<List<MasterData>?> GetMasterDataAsync(string companyKey, string divisionKey, string mode)
    {
        try
        {
            var req = new CompanyDivisionMode { CompanyKey = companyKey, DivisionKey = divisionKey, Mode = mode };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            // Also the upload path used by AddMasterDataBatchAsync; the request body's shape is
            // what differs.
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/masterdata", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<MasterData>>(await resp.Content.ReadAsStringAsync()) ?? new List<MasterData>();
        }
        catch { return new List<MasterData>(); }
    }

    /// <summary>
    /// Same typed request, posted to "/benefitposting"; uploads go to the separate
    /// "/updatebenefitpostings" path.
    /// </summary>
    public async Task<List<BenefitPostings>?> GetBenefitPostingsAsync(string companyKey, string divisionKey, string mode)
    {
        try
        {
            var req = new CompanyDivisionMode { CompanyKey = companyKey, DivisionKey = divisionKey, Mode = mode };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/benefitposting", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<BenefitPostings>>(await resp.Content.ReadAsStringAsync()) ?? new List<BenefitPostings>();
        }
        catch { return new List<BenefitPostings>(); }
    }

    /// <summary>
    /// Same typed request, posted to "/tranposting"; uploads go to "/updatetranpostings".
    /// </summary>
    public async Task<List<TranPostings>?> GetTranPostingsAsync(string companyKey, string divisionKey, string mode)
    {
        try
        {
            var req = new CompanyDivisionMode { CompanyKey = companyKey, DivisionKey = divisionKey, Mode = mode };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/tranposting", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<TranPostings>>(await resp.Content.ReadAsStringAsync()) ?? new List<TranPostings>();
        }
        catch { return new List<TranPostings>(); }
    }

    /// <summary>
    /// Two-key reset posted to "/resetcompanyfiles".
    /// </summary>
    public async Task ResetCompanyFilesAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetcompanyfiles", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetedcodes".
    /// </summary>
    public async Task ResetEDCodesAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetedcodes", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetpostinggroups".
    /// </summary>
    public async Task ResetPostingGroupsAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetpostinggroups", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetbenefitcodes".
    /// </summary>
    public async Task ResetBenefitCodesAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetbenefitcodes", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetmasterdata".
    /// </summary>
    public async Task ResetMasterDataAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetmasterdata", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetbenefitposting".
    /// </summary>
    public async Task ResetBenefitPostingAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetbenefitposting", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resettranposting".
    /// </summary>
    public async Task ResetTranPostingAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resettranposting", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Delegates to PostBatchAsync with the same path the fetch uses; the label only changes the
    /// log text.
    /// </summary>
    public async Task AddCompanyFilesBatchAsync(List<CompanyFiles> records, string databasePath, string syncDateTime)
        => await PostBatchAsync(records, "companyfiles", databasePath, syncDateTime, "company files");

    public async Task AddEDCodesBatchAsync(List<EDCodes> records, string databasePath, string syncDateTime)
        => await PostBatchAsync(records, "edcodes", databasePath, syncDateTime, "ed codes");

    public async Task AddPostingGroupsBatchAsync(List<PostingGroups> records, string databasePath, string syncDateTime)
        => await PostBatchAsync(records, "postinggroups", databasePath, syncDateTime, "posting groups");

    public async Task AddBenefitCodesBatchAsync(List<BenefitCodes> records, string databasePath, string syncDateTime)
        => await PostBatchAsync(records, "benefitcodes", databasePath, syncDateTime, "benefit codes");

    public async Task AddMasterDataBatchAsync(List<MasterData> records, string databasePath, string syncDateTime)
        => await PostBatchAsync(records, "masterdata", databasePath, syncDateTime, "master data");

    /// <summary>
    /// Unlike the Add wrappers above, this one posts to a dedicated update path rather than to the
    /// fetch path.
    /// </summary>
    public async Task UpdateBenefitPostingsBatchAsync(List<BenefitPostings> records, string databasePath, string syncDateTime)
        => await PostBatchAsync(records, "updatebenefitpostings", databasePath, syncDateTime, "benefit postings");

    public async Task UpdateTranPostingsBatchAsync(List<TranPostings> records, string databasePath, string syncDateTime)
        => await PostBatchAsync(records, "updatetranpostings", databasePath, syncDateTime, "tran postings");

    /// <summary>
    /// The generic upload used by the wrappers above. It serializes the list as one indented JSON
    /// array with nulls omitted and posts it to the given endpoint. On a non-2xx reply it logs with
    /// the label and throws, and the catch blocks log again and rethrow.
    /// </summary>
    private async Task PostBatchAsync<T>(List<T> records, string endpoint, string databasePath, string syncDateTime, string label)
    {
        var jsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        var request = new StringContent(JsonConvert.SerializeObject(records, Formatting.Indented, jsonSettings), Encoding.UTF8, "application/json");

        try
        {
            // The endpoint is passed without a leading slash, so one is added here. For example,
            // "edcodes" becomes base + "/edcodes".
            var response = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/" + endpoint, request);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // The label appears in every log line this method writes. For example, a rejected
                // call from AddEDCodesBatchAsync logs "Error in batch ed codes upload: ...".
                _logErrorToFile?.Invoke(databasePath, syncDateTime, $"Error in batch {label} upload: {response.StatusCode} - {responseContent}");
                throw new HttpRequestException($"API Error: {response.StatusCode} - {responseContent}");
            }
        }
        catch (HttpRequestException ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "HTTP Request Exception (" + label + "): " + ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime, "Unexpected Error (" + label + "): " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Deletes a TRAN posting described by the request via the API.
    /// </summary>
    public async Task DeleteTranAsync(TranDeleteRequest request)
    {
        // Serializes the request object with default settings, so null properties are sent as JSON
        // null. There is no catch, and a non-2xx reply throws to the caller.
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/deletetran", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Deletes benefit postings described by the request via the API.
    /// </summary>
    public async Task DeleteBenefitAsync(BenefitPostingDeleteRequest request)
    {
        // Same as DeleteTranAsync, posted to "/deletebenefit"; a 404 throws here as well, because
        // there is no not-found exemption.
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/deletebenefit", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Uses the typed CompanyDivisionMode request; every failure returns an empty list.
    /// </summary>
    public async Task<List<Departments>?> GetDepartmentsAsync(string companyKey, string divisionKey, string mode)
    {
        try
        {
            var req = new CompanyDivisionMode { CompanyKey = companyKey, DivisionKey = divisionKey, Mode = mode };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/departments", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<Departments>>(await resp.Content.ReadAsStringAsync()) ?? new List<Departments>();
        }
        catch { return new List<Departments>(); }
    }

    /// <summary>
    /// Two-key reset posted to "/resetdepartments".
    /// </summary>
    public async Task ResetDepartmentsAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetdepartments", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same typed request, posted to "/paypoints".
    /// </summary>
    public async Task<List<Paypoints>?> GetPayPointsAsync(string companyKey, string divisionKey, string mode)
    {
        try
        {
            var req = new CompanyDivisionMode { CompanyKey = companyKey, DivisionKey = divisionKey, Mode = mode };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/paypoints", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<Paypoints>>(await resp.Content.ReadAsStringAsync()) ?? new List<Paypoints>();
        }
        catch { return new List<Paypoints>(); }
    }

    /// <summary>
    /// Two-key reset posted to "/resetpaypoints".
    /// </summary>
    public async Task ResetPayPointsAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetpaypoints", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same typed request, posted to "/pensionproviders".
    /// </summary>
    public async Task<List<PensionProviders>?> GetPensionProvidersAsync(string companyKey, string divisionKey, string mode)
    {
        try
        {
            var req = new CompanyDivisionMode { CompanyKey = companyKey, DivisionKey = divisionKey, Mode = mode };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/pensionproviders", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<PensionProviders>>(await resp.Content.ReadAsStringAsync()) ?? new List<PensionProviders>();
        }
        catch { return new List<PensionProviders>(); }
    }

    /// <summary>
    /// Two-key reset posted to "/resetpensionproviders".
    /// </summary>
    public async Task ResetPensionProvidersAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetpensionproviders", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same typed request, posted to "/currencies".
    /// </summary>
    public async Task<List<Currency>?> GetCurrencyAsync(string companyKey, string divisionKey, string mode)
    {
        try
        {
            var req = new CompanyDivisionMode { CompanyKey = companyKey, DivisionKey = divisionKey, Mode = mode };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/currencies", content);
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<Currency>>(await resp.Content.ReadAsStringAsync()) ?? new List<Currency>();
        }
        catch { return new List<Currency>(); }
    }

    /// <summary>
    /// Two-key reset posted to "/resetcurrencies".
    /// </summary>
    public async Task ResetCurrencyAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetcurrencies", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Checks 404 before EnsureSuccessStatusCode, so a missing resource returns an empty list
    /// without reading the body. The bare catch turns any other failure into an empty list too.
    /// </summary>
    public async Task<List<AssignmentClient>> GetAssignmentClients(string companyKey, string divisionKey, string code)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/assignmentclients", content);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new List<AssignmentClient>();
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<AssignmentClient>>(await resp.Content.ReadAsStringAsync()) ?? new List<AssignmentClient>();
        }
        catch { return new List<AssignmentClient>(); }
    }

    /// <summary>
    /// Same flow as GetAssignmentClients, against "/workassignments".
    /// </summary>
    public async Task<List<WorkAssignment>> GetWorkAssignments(string companyKey, string divisionKey, string code)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/workassignments", content);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new List<WorkAssignment>();
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<WorkAssignment>>(await resp.Content.ReadAsStringAsync()) ?? new List<WorkAssignment>();
        }
        catch { return new List<WorkAssignment>(); }
    }

    /// <summary>
    /// Has no try/catch. A non-2xx reply is logged exactly once and thrown, while transport
    /// failures and timeouts propagate without any log entry.
    /// </summary>
    public async Task UpdateAssignmentClientsBatchAsync(
        List<AssignmentClient> records, string databasePath, string syncDateTime)
    {
        var jsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        var request = new StringContent(
            JsonConvert.SerializeObject(records, Formatting.Indented, jsonSettings),
            Encoding.UTF8, "application/json");
        // One request carries the whole list, serialized as an indented array with nulls omitted.
        var response = await _httpClient.PostAsync(
            _baseApiUrl.TrimEnd('/') + "/assignmentclientsupdate", request);
        var responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime,
                $"Error updating ASSIGNMENT_CLIENTS: {response.StatusCode} - {responseContent}");
            throw new HttpRequestException($"API Error: {response.StatusCode} - {responseContent}");
        }
    }

    /// <summary>
    /// Treats a reply as failed in three cases: a 207 status, any non-2xx status, or a body that
    /// mentions an errors key. It logs once and throws in each case.
    /// </summary>
    public async Task UpdateWorkAssignmentsBatchAsync(
        List<WorkAssignment> records, string databasePath, string syncDateTime)
    {
        const string endpoint = "workassignmentsupdate";
        // For this method, the endpoint is kept in a constant and joined with a slash, the same
        // way PostBatchAsync builds its URL.
        var url = _baseApiUrl.TrimEnd('/') + "/" + endpoint;

        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var request = new StringContent(
            JsonConvert.SerializeObject(records, Formatting.Indented, jsonSettings),
            Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync(url, request);
        var responseContent = await response.Content.ReadAsStringAsync();

        // Fail on 207, non-2xx or explicit errors in body
        var isMultiStatus = response.StatusCode == System.Net.HttpStatusCode.MultiStatus; // 207
        // A plain case-insensitive substring test on the raw text, with no JSON parsing. A body
        // such as {"Errors":[]} counts as an error even though the array is empty, while a body
        // without that quoted word passes.
        var hasErrorJson = !string.IsNullOrWhiteSpace(responseContent) &&
                           responseContent.Contains("\"errors\"", StringComparison.OrdinalIgnoreCase);

        // IsSuccessStatusCode is true for 207 because it lies in the 2xx range, so multi-status
        // replies need the separate check to be treated as failures.
        if (isMultiStatus || !response.IsSuccessStatusCode || hasErrorJson)
        {
            _logErrorToFile?.Invoke(databasePath, syncDateTime,
                $"Error updating WORK_ASSIGNMENTS: {response.StatusCode} - {responseContent}");
            // The message includes both the numeric code and the enum name, for example "207
            // MultiStatus", followed by the body.
            throw new HttpRequestException(
                $"WORK_ASSIGNMENTS update failed: {(int)response.StatusCode} {response.StatusCode} - {responseContent}");
        }
    }

    /// <summary>
    /// Whole-table replace for ASSIGNMENT_CLIENTS — mirrors ResetHRMasterAsync.
    /// Call <see cref="UpdateAssignmentClientsBatchAsync"/> afterwards.
    /// </summary>
    public async Task ResetAssignmentClientsAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(
            JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        // Any non-2xx status throws, so the batch update the doc comment pairs with it is never
        // reached when the reset fails.
        var resp = await _httpClient.PostAsync(
            _baseApiUrl.TrimEnd('/') + "/resetassignmentclients", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Whole-table replace for WORK_ASSIGNMENTS — mirrors ResetHRMasterAsync.
    /// Call <see cref="UpdateWorkAssignmentsBatchAsync"/> afterwards.
    /// </summary>
    public async Task ResetWorkAssignmentsAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(
            JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(
            _baseApiUrl.TrimEnd('/') + "/resetworkassignments", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Deletes one ASSIGNMENT_CLIENTS row by id.
    /// </summary>
    public async Task<bool> DeleteAssignmentClientAsync(string companyKey, string divisionKey, int? id)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, id = id };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/delete_assignment_client", content);
        // The result reports whether the server held the row. False means 404, already absent.
        // True means any other 2xx, and all other statuses throw.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return false;   // already absent — acceptable
        resp.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary>
    /// Deletes one WORK_ASSIGNMENTS row by id.
    /// </summary>
    public async Task<bool> DeleteWorkAssignmentAsync(string companyKey, string divisionKey, int? id)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, id = id };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/delete_work_assignment", content);
        // Same true/false contract as DeleteAssignmentClientAsync, posted to
        // "/delete_work_assignment".
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return false;   // already absent — acceptable
        resp.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary>
    /// 404 and every exception give an empty list, as does a JSON null body.
    /// </summary>
    public async Task<List<AssignmentStatus>> GetAssignmentStatus(string companyKey, string divisionKey, string code)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/assignmentstatus", content);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new List<AssignmentStatus>();
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<AssignmentStatus>>(
                await resp.Content.ReadAsStringAsync()) ?? new List<AssignmentStatus>();
        }
        catch { return new List<AssignmentStatus>(); }
    }

    /// <summary>
    /// Same pattern, against "/assignmenttypes".
    /// </summary>
    public async Task<List<AssignmentType>> GetAssignmentTypes(string companyKey, string divisionKey, string code)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/assignmenttypes", content);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new List<AssignmentType>();
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<AssignmentType>>(
                await resp.Content.ReadAsStringAsync()) ?? new List<AssignmentType>();
        }
        catch { return new List<AssignmentType>(); }
    }

    /// <summary>
    /// Same pattern, against "/assignmentvehicles".
    /// </summary>
    public async Task<List<AssignmentVehicle>> GetAssignmentVehicles(string companyKey, string divisionKey, string code)
    {
        try
        {
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code = code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/assignmentvehicles", content);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new List<AssignmentVehicle>();
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<AssignmentVehicle>>(
                await resp.Content.ReadAsStringAsync()) ?? new List<AssignmentVehicle>();
        }
        catch { return new List<AssignmentVehicle>(); }
    }

    /// <summary>
    /// Two-key reset posted to "/resetassignmentstatus".
    /// </summary>
    public async Task ResetAssignmentStatusAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(
            JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(
            _baseApiUrl.TrimEnd('/') + "/resetassignmentstatus", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetassignmenttypes".
    /// </summary>
    public async Task ResetAssignmentTypesAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(
            JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(
            _baseApiUrl.TrimEnd('/') + "/resetassignmenttypes", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Two-key reset posted to "/resetassignmentvehicles".
    /// </summary>
    public async Task ResetAssignmentVehiclesAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(
            JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(
            _baseApiUrl.TrimEnd('/') + "/resetassignmentvehicles", content);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<List<EmployeeGoalGrade>?> GetEmployeeGoalGrades(string companyKey, string divisionKey, string code)
    {
        try
        {
            // The shorthand member `code` takes the parameter's name, so the wire key is "code",
            // the same as the explicit form elsewhere.
            var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code };
            var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/employeegoalgrades", content);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new List<EmployeeGoalGrade>();
            resp.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<List<EmployeeGoalGrade>>(
                await resp.Content.ReadAsStringAsync()) ?? new List<EmployeeGoalGrade>();
        }
        catch { return new List<EmployeeGoalGrade>(); }
    }

    /// <summary>
    /// Two-key reset posted to "/resetemployeegoalgrades".
    /// </summary>
    public async Task ResetEmployeeGoalGradesAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetemployeegoalgrades", content);
        resp.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Saves the API postings sync time and next sync duration via the API.
    /// </summary>
    public async Task SaveApiPostingSyncTimeAsync(
        string companyKey, string divisionKey, DateTime lastSyncAt, int nextSyncMinutes)
    {
        // LastSyncAt is serialized with Newtonsoft's default date handling, which keeps the
        // value's Kind. A Utc value gets a trailing Z, a Local value gets its offset, and an
        // Unspecified value gets no suffix. NextSyncDuration carries the minutes as a plain
        // integer.
        var req = new
        {
            CompanyKey         = companyKey,
            DivisionKey        = divisionKey,
            LastSyncAt         = lastSyncAt,
            NextSyncDuration   = nextSyncMinutes
        };
        var url  = _baseApiUrl.TrimEnd('/') + "/saveapipostingsynctime";
        var json = JsonConvert.SerializeObject(req, Formatting.Indented);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(url, content);
        // The body is drained and dropped before the status check; a non-2xx reply then throws
        // without including it.
        await resp.Content.ReadAsStringAsync();
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Accepts 404 as an empty result. There is no try/catch, so other non-2xx statuses, network
    /// errors and malformed JSON propagate to the caller.
    /// </summary>
    public async Task<List<GoalCategory>> GetGoalCategories(
    string companyKey, string divisionKey, string code)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/goalcategories", content);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return new List<GoalCategory>();
        resp.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<GoalCategory>>(
            await resp.Content.ReadAsStringAsync()) ?? new List<GoalCategory>();
    }

    /// <summary>
    /// Truncates a DateTime to whole seconds before JSON serialisation.
    /// Prevents round-trip mismatches between the DB value and the API response.
    /// </summary>
    private static DateTime? TruncateDateTimeToSeconds(DateTime? value)
    {
        // Null passes straight through, so records without a last-modified time keep it null.
        if (!value.HasValue) return null;
        var d = value.Value;
        // Rebuilds the value from its components up to whole seconds, dropping milliseconds and
        // any smaller ticks while keeping the Kind. For example, 14:05:09.999 becomes
        // 14:05:09.000.
        return new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, d.Kind);
    }
    /// <summary>
    /// Truncates each record's last_modified in place, then posts the whole list as one array. A
    /// non-2xx reply throws with the status and body and writes nothing to the error log.
    /// </summary>
    public async Task UpdateGoalCategoriesBatchAsync(
        List<GoalCategory> records, string databasePath, string syncDateTime)
    {
        // Truncate last_modified to seconds — prevents ms round-trip mismatch
        foreach (var r in records)
            r.last_modified = TruncateDateTimeToSeconds(r.last_modified);

        // Uses default serializer settings, so null properties are sent as JSON null instead of
        // being omitted as in most other uploads.
        var request = new StringContent(
            JsonConvert.SerializeObject(records, Formatting.Indented),
            Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync(
            _baseApiUrl.TrimEnd('/') + "/goalcategoriesupdate", request);
        var responseContent = await response.Content.ReadAsStringAsync();
        // The exception message is the only place the server's reply is kept on failure.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Goal categories API Error: {response.StatusCode} - {responseContent}");
    }

    /// <summary>
    /// Two-key reset posted to "/resetgoalcategories".
    /// </summary>
    public async Task ResetGoalCategoriesAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetgoalcategories", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same contract as GetGoalCategories: 404 gives an empty list, and other failures propagate.
    /// </summary>
    public async Task<List<GoalType>> GetGoalTypes(string companyKey, string divisionKey, string code)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey, code };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/goaltypes", content);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return new List<GoalType>();
        resp.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<GoalType>>(
            await resp.Content.ReadAsStringAsync()) ?? new List<GoalType>();
    }

    /// <summary>
    /// Same flow as UpdateGoalCategoriesBatchAsync. Each record's last_modified is truncated in
    /// place before the records are posted to "/goaltypesupdate", with nulls included in the JSON.
    /// </summary>
    public async Task UpdateGoalTypesBatchAsync(
        List<GoalType> records, string databasePath, string syncDateTime)
    {
        // Truncate last_modified to seconds — prevents ms round-trip mismatch
        foreach (var r in records)
            r.last_modified = TruncateDateTimeToSeconds(r.last_modified);

        var request = new StringContent(
            JsonConvert.SerializeObject(records, Formatting.Indented),
            Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync(
            _baseApiUrl.TrimEnd('/') + "/goaltypesupdate", request);
        var responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Goal types API Error: {response.StatusCode} - {responseContent}");
    }

    /// <summary>
    /// Two-key reset posted to "/resetgoaltypes".
    /// </summary>
    public async Task ResetGoalTypesAsync(string companyKey, string divisionKey)
    {
        var req = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/resetgoaltypes", content);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Deletes a single EMPLOYEE_GOALS row via the API.
    /// Treats "not found" as acceptable (row may already be absent on the server).
    ///
    /// POST {baseApiUrl}/deleteemployeegoal
    /// </summary>
    public async Task DeleteEmployeeGoalAsync(
        string companyKey, string divisionKey, int? employeeGoalId, int? apiId)
    {
        // Sends employee_goal_id and api_id together; either may be null and is serialized as
        // null.
        var req = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            employee_goal_id = employeeGoalId,
            api_id = apiId,
        };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/deleteemployeegoal", content);
        // The body is not read on any path; 2xx returns, and any status other than 404 or 2xx
        // throws.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return; // already absent — acceptable
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Deletes a single GOALS_TYPE row via the API.
    /// Treats "not found" as acceptable.
    ///
    /// POST {baseApiUrl}/deletegoaltype
    /// </summary>
    public async Task DeleteGoalTypeAsync(
        string companyKey, string divisionKey, int? melreriaId, int? apiId)
    {
        // Identifies the row by melreria_id and api_id, both nullable and both sent.
        var req = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            melreria_id = melreriaId,
            api_id = apiId,
        };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        // Posts to "/deletegoaltype"; a 404 falls through to a normal return on the next line.
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/deletegoaltype", content);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return;
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Deletes a single GOALS_CATEGORY row via the API.
    /// Treats "not found" as acceptable.
    ///
    /// POST {baseApiUrl}/deletegoalcategory
    /// </summary>
    public async Task DeleteGoalCategoryAsync(
        string companyKey, string divisionKey, int? melreriaId, int? apiId)
    {
        // Same request shape as DeleteGoalTypeAsync.
        var req = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            melreria_id = melreriaId,
            api_id = apiId,
        };
        var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
        // Posts to "/deletegoalcategory"; a 404 is accepted, and other non-2xx statuses throw.
        var resp = await _httpClient.PostAsync(_baseApiUrl.TrimEnd('/') + "/deletegoalcategory", content);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return;
        resp.EnsureSuccessStatusCode();
    }
}
