/*
 * Wraps a remote sync service reached over HTTP: every public method builds an anonymous object or
 * takes a list of DTOs, serializes it with Newtonsoft.Json, POSTs it to a path under the base URL,
 * and then returns nothing, returns the raw reply text, or deserializes a list or object from the
 * reply. All calls share the one HttpClient and the base URL fixed in the constructor, and the
 * class keeps no other state, so its methods are independent and can run in any order. Many get
 * calls have matching reset-sync or delete-deleted posts that send back keys or ids taken from
 * rows the get returned, so those round trips need the get first. Many reads turn a 404 into an
 * empty list and many item deletes treat a 404 as already done, while other failure codes throw
 * HttpRequestException, sometimes with the reply body in Data["responseContent"].
 * GetSubscriptionStatusAsync is the only method that retries a request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorreRio;
using NorreRio.Models;

public class FastapiAppHelper
{
    /// <summary>
    /// Shared client for every request. The class never disposes it, so whoever built it owns its
    /// lifetime, timeout and default headers, and all calls made on one helper go through this same
    /// instance.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Base URL without trailing slashes, set once in the constructor. Each endpoint path is
    /// appended with a leading '/', so no '//' can appear; the later TrimEnd('/') calls on this
    /// field leave it unchanged.
    /// </summary>
    private readonly string _baseApiUrl;
    /// <summary>
    /// Logger delegate from the constructor; it may be null, which LogActivity tolerates.
    /// </summary>
    private readonly Action<string> _logActivity;
    /// <summary>
    /// Envelope for replies shaped as { success, count, records }. The lowercase property names
    /// mirror the JSON keys; the deleted goal, goal type and goal category reads use records, and
    /// ReceiveTranAsync uses only count.
    /// </summary>
    public class RecordsResponse<T>
    {
        public bool success { get; set; }
        public int count { get; set; }
        /// <summary>
        /// The initializer gives an empty list when the reply has no records key, but an explicit
        /// JSON null overwrites it with null, which is why every reader still applies ?? to
        /// records.
        /// </summary>
        public List<T> records { get; set; } = new List<T>();
    }
    /// <summary>
    /// Stores the three dependencies without checking them. A null baseApiUrl fails right here with
    /// a NullReferenceException from TrimEnd, while a null client fails only at the first request.
    /// </summary>
    public FastapiAppHelper(HttpClient httpClient, string baseApiUrl, Action<string> logActivity)
    {
        _httpClient = httpClient;
        // Example: a base ending in "/api//" is stored ending in "/api", so appending
        // "/employees/batch/" gives a single slash between the parts.
        _baseApiUrl = baseApiUrl.TrimEnd('/');
        _logActivity = logActivity;
    }



    /// <summary>
    /// Asks the service for a company's subscription status for one product, date and server, and
    /// deserializes the reply into CompanySubscriptionStatus. At most two requests are made; a
    /// reply of JSON null gives null.
    /// </summary>
    public async Task<CompanySubscriptionStatus> GetSubscriptionStatusAsync(string companyKey, string product, DateTime date, string serverId, string serverName)
    {
        // The request keys use PascalCase exactly as the anonymous property names, since no naming
        // settings are passed to the serializer.
        var requestBody = new
        {
            CompanyKey = companyKey,
            Product = product,
            Date = date.ToString("yyyy-MM-dd"),
            ServerId = serverId,
            ServerName = serverName
        };

        var json = JsonConvert.SerializeObject(requestBody);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        // attempt is 1 for the first request and 2 for the retry. The 5xx branch and both catch
        // filters require attempt < 2, so on the second request every failure goes straight to the
        // caller.
        int attempt = 1;
        while (attempt <= 2) // 1 initial try + 1 retry
        {
            try
            {
                var response = await _httpClient.PostAsync($"{_baseApiUrl}/get-latest-subscription/", content);

                // A non-success reply is handled in two ways: a 5xx on the first request loops for
                // a retry, while everything else falls through to EnsureSuccessStatusCode.
                if (!response.IsSuccessStatusCode)
                {
                    // Example: a 503 on attempt 1 waits 300 ms and loops with attempt 2; a 503 on
                    // attempt 2 skips this branch and throws below.
                    if ((int)response.StatusCode >= 500 && attempt < 2)
                    {
                        await Task.Delay(300); // quick retry
                        attempt++;
                        continue;
                    }

                    // Throws HttpRequestException. On attempt 1 the first catch clause takes it,
                    // so a 4xx such as 400 is also sent once more; on attempt 2 no filter matches
                    // and it propagates.
                    response.EnsureSuccessStatusCode();
                }

                // The body is read only once the status is success or the 5xx branch has been
                // passed.
                var responseString = await response.Content.ReadAsStringAsync();
                // Deserialization errors are not caught by either catch clause, so a malformed
                // success body fails at once with no retry.
                return JsonConvert.DeserializeObject<CompanySubscriptionStatus>(responseString);
            }
            catch (HttpRequestException) when (attempt < 2)
            {
                // Covers network failures and the status exception thrown above while attempt is
                // 1: it pauses, bumps the counter, and lets the while loop send again.
                await Task.Delay(300); // small pause before retry
                attempt++;
            }
            catch (TaskCanceledException) when (attempt < 2) // timeout
            {
                // HttpClient reports its own timeout as TaskCanceledException. The first one also
                // earns a single retry after 300 ms; a second one reaches the caller unchanged.
                await Task.Delay(300);
                attempt++;
            }
        }

        throw new Exception("Subscription check failed after retrying.");
    }


    /// <summary>
    /// Posts a JSON string built by the caller unchanged and returns the reply body. The string is
    /// not validated or parsed here, so it must already be the JSON the batch_update endpoint
    /// expects.
    /// </summary>
    public async Task<string> UpdateDivisionAsync(string divisionsPayload)
    {
        var jsonStringContent = new StringContent(divisionsPayload, Encoding.UTF8, "application/json");

        // No retry or 404 handling here: one request, and its outcome decides the result.
        HttpResponseMessage response = await _httpClient.PostAsync($"{_baseApiUrl}/divisions/batch_update/", jsonStringContent);
        // The body is read before the status check; on success it is returned, on failure
        // EnsureSuccessStatusCode throws with a message holding the status only.
        string responseContent = await response.Content.ReadAsStringAsync();

        response.EnsureSuccessStatusCode();

        return responseContent;
    }




    /// <summary>
    /// Uploads core employee fields as one batch and returns the server's EmployeeBatchResponse.
    /// Rows are filtered and their timestamps normalized to whole seconds before sending.
    /// </summary>
    public async Task<EmployeeBatchResponse> UpdateEmployeesAsync(List<Employee> employees, DateTime syncWatermarkUtc)
    {
        // Drops sub-second ticks while keeping Kind. With TicksPerSecond = 10,000,000,
        // 12:30:45.6781234 loses 6,781,234 ticks and becomes 12:30:45.0000000, which Newtonsoft
        // writes with no fraction; a UTC value still gets its trailing Z.
        static DateTime TruncateToSeconds(DateTime dt) => new DateTime(dt.Ticks - dt.Ticks % TimeSpan.TicksPerSecond, dt.Kind);

        // Employees with a blank or whitespace Num or EmpName are left out without notice, so
        // fewer rows can be sent than given; if none remain an empty employees array is still
        // posted. Last_Modified uses Employee_Last_Modified, or syncWatermarkUtc when that is
        // null.
        var payload = new
        {
            employees = employees
                    .Where(e => !string.IsNullOrWhiteSpace(e.Num) && !string.IsNullOrWhiteSpace(e.EmpName))
                .Select(e => new
                {
e.CompanyKey,
e.DivisionKey,
e.EmployeeKey,
e.Num,
e.EmpName,
e.Employed,
e.Email,
e.Position,
e.Department,
Last_Modified = TruncateToSeconds(e.Employee_Last_Modified ?? syncWatermarkUtc),
                })
                .ToList()
        };

        // NullValueHandling.Ignore leaves null properties such as a missing Email out of each row
        // instead of sending null; Indented only adds whitespace.
        var json = JsonConvert.SerializeObject(payload, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });

        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl}/employees/batch/", content);
        // The body is read before the status check so that it can be put into the exception
        // message on failure.
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // The message holds the numeric and named status and the body, e.g. "Employee upload
            // failed: 422 UnprocessableEntity. Response: ..." for a 422 reply.
            throw new HttpRequestException(
                $"Employee upload failed: {(int)response.StatusCode} {response.StatusCode}. " +
                $"Response: {responseBody}");
        }

        // A reply body of JSON null deserializes to null, which the check below turns into an
        // exception rather than returning it.
        var responseObject = JsonConvert.DeserializeObject<EmployeeBatchResponse>(responseBody);

        if (responseObject == null)
        {
            throw new Exception("Unable to read employee upload response: " + responseBody);
        }

        return responseObject;
    }


    /// <summary>
    /// Uploads the personal-data fields of every employee in the list, with no filtering, each
    /// stamped with its own personal timestamp or the watermark.
    /// </summary>
    public async Task UpdatePersonalAsync(List<Employee> employees, DateTime syncWatermarkUtc)
    {
        // Same whole-second truncation as in UpdateEmployeesAsync, declared again as a local
        // function here.
        static DateTime TruncateToSeconds(DateTime dt) => new DateTime(dt.Ticks - dt.Ticks % TimeSpan.TicksPerSecond, dt.Kind);

        // Last_Modified takes Personal_Last_Modified, or syncWatermarkUtc when that is null, so
        // every row carries a timestamp. Example: a null personal stamp and a watermark of
        // 08:00:00.9 UTC give 08:00:00 UTC.
        var payload = new
        {
            employees = employees.Select(e => new
            {
                e.EmployeeKey,
                e.Date_Of_Birth,   // already nullable
                e.Sex,
                e.Marital_Status,
                e.Ethnicity,
                e.Physical_Address,
                e.Po_Box,
                e.Town,
                e.Country,
                e.Tel_Home,
                e.Tel_Mobile,
                e.Tel_Office,
                e.Residential_Address,
                e.Blood_Group,
                e.Allergies,
                e.Health_Notes,
                Last_Modified = TruncateToSeconds(e.Personal_Last_Modified ?? syncWatermarkUtc)
            }).ToList()
        };

        // Null fields such as a missing Date_Of_Birth are omitted from the row rather than sent as
        // null.
        var json = JsonConvert.SerializeObject(payload, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        // On success the reply body is never read, so nothing the server returns reaches the
        // caller.
        var response = await _httpClient.PostAsync($"{_baseApiUrl}/personal-data/update/", content);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure and attached under Data["responseContent"]; the
            // message itself carries only the status name, e.g. "API error: BadRequest".
            var body = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException(
                message: $"API error: {response.StatusCode}")
            {
                Data = { ["responseContent"] = body }
            };
        }
    }
    /// <summary>
    /// Uploads the job-detail fields of every employee in the list, with JobDetails_Last_Modified,
    /// or the watermark when it is null, as the row's Last_Modified.
    /// </summary>
    public async Task UpdateJobDetailsAsync(List<Employee> employees, DateTime syncWatermarkUtc)
    {
        static DateTime TruncateToSeconds(DateTime dt) => new DateTime(dt.Ticks - dt.Ticks % TimeSpan.TicksPerSecond, dt.Kind);

        // Null nullable fields such as an unset Visa_Expiry or On_Probation are dropped by the
        // Ignore setting below, so the row omits them rather than carrying null.
        var payload = new
        {
            employees = employees.Select(e => new
            {
                e.EmployeeKey,
                e.Eng_Date,            // DateTime?
                e.Leave_Anniv,         // int?
                e.Sick_Anniv,          // int?
                e.Mat_Anniv,           // int?
                e.On_Probation,        // bool?
                e.Probation_Report,    // string
                e.Confirmation_Date,   // DateTime?
                e.Terms_Of_Service,    // string
                e.Is_Expat,            // bool?
                e.Passport_Country,    // string
                e.Passport_No,         // string
                e.Visa_Expiry,         // DateTime?
                e.Work_Permit_No,      // string
                e.Work_Permit_Expiry,  // DateTime?
                e.Visa_Terms,          // string
                e.Immigration_Notes,    // string                                                                    
                Last_Modified = TruncateToSeconds(e.JobDetails_Last_Modified ?? syncWatermarkUtc)
            }).ToList()
        };

        var json = JsonConvert.SerializeObject(payload, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/job-details/update/", content);
        // Failure throws through EnsureSuccessStatusCode without the body being read, so the
        // server's error text is not part of the exception.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Uploads the family and emergency-contact fields of every employee in the list, with
    /// Family_Last_Modified or the watermark as Last_Modified.
    /// </summary>
    public async Task UpdateFamilyAsync(List<Employee> employees, DateTime syncWatermarkUtc)
    {
        static DateTime TruncateToSeconds(DateTime dt) => new DateTime(dt.Ticks - dt.Ticks % TimeSpan.TicksPerSecond, dt.Kind);

        // Each row is keyed by EmployeeKey alone; company and division do not appear in the
        // payload.
        var payload = new
        {
            employees = employees.Select(e => new
            {
                e.EmployeeKey,
                e.Spouse,
                e.Spouse_Id,
                e.Spouse_Id_Date,        // DateTime?
                e.Spouse_Id_Place,
                e.Spouse_Emp,
                e.Spouse_Add,
                e.Spouse_Tel,
                e.No_Of_Children,        // int?
                e.Childrens_Names,
                e.Next_Of_Kin,
                e.Next_Of_Kin_Address,
                e.Next_Of_Kin_Tel,
                e.Next_Of_Kin_Rel,
                e.Emerg_Contact,
                e.Emerg_Rel,
                e.Emerg_Add,
                e.Emerg_Tel,
                Last_Modified = TruncateToSeconds(e.Family_Last_Modified ?? syncWatermarkUtc)
            }).ToList()
        };

        // Null fields such as an unset No_Of_Children are omitted from the JSON.
        var json = JsonConvert.SerializeObject(payload, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/family/update/", content);
        // As with the job-detail upload, a failure surfaces only as the status exception from
        // EnsureSuccessStatusCode.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Wraps the caller's LeaveBalanceUpdate objects unchanged under leave_balances; their own
    /// property names decide the JSON keys, and null properties are left out.
    /// </summary>
    public async Task UpdateLeaveBalancesAsync(List<LeaveBalanceUpdate> leaveBalances)
    {
        var payload = new
        {
            leave_balances = leaveBalances
        };

        var json = JsonConvert.SerializeObject(payload, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/leave-balances/", content);
        // The reply body is never read; only the status decides success.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends whole LeaveRecord objects under leave_records. Dates use Newtonsoft's default ISO form
    /// here, unlike AddLeaveRecordAsync, which turns each date into text itself.
    /// </summary>
    public async Task UpdateLeaveRecordsAsync(List<LeaveRecord> leaveRecords)
    {
        var payload = new
        {
            leave_records = leaveRecords
        };

        // Null properties of each LeaveRecord are left out of the JSON.
        var json = JsonConvert.SerializeObject(payload, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });



        var content = new StringContent(json, Encoding.UTF8, "application/json");

        HttpResponseMessage response = await _httpClient.PostAsync($"{_baseApiUrl}/leave-records/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        // Success or failure is decided by the status alone; the body read above does not enter
        // the exception.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Posts one leave record to the same leave-records endpoint as the batch upload, as a
    /// one-element leave_records array.
    /// </summary>
    public async Task AddLeaveRecordAsync(LeaveRecord leaveRecord)
    {
        // Dates go out as text: StartDate, StopDate and ApplicationDate as yyyy-MM-dd with no
        // time, last_modified as yyyy-MM-ddTHH:mm:ss with no fraction or zone. Example: a
        // StartDate at 08:30 on some day keeps only its day part. A null date yields null through
        // ?., which the Ignore setting then drops.
        var payload = new
        {
            leave_records = new[]
            {
                new
                {
Yearx = leaveRecord.Yearx,
Period = leaveRecord.Period,
EmployeeKey = leaveRecord.EmployeeKey,
LeaveType = leaveRecord.LeaveType,
StartDate = leaveRecord.StartDate?.ToString("yyyy-MM-dd"),
StopDate = leaveRecord.StopDate?.ToString("yyyy-MM-dd"),
Approved = leaveRecord.Approved,
NotApproved = leaveRecord.NotApproved,
Taken = leaveRecord.Taken,
Melreria_id = leaveRecord.Melreria_id,
ApplicationDate = leaveRecord.ApplicationDate?.ToString("yyyy-MM-dd"),
Api_id = leaveRecord.Api_id,
Memo = leaveRecord.Memo,
Reliever = leaveRecord.Reliever,
Days = leaveRecord.Days,
last_modified = leaveRecord.last_modified?.ToString("yyyy-MM-ddTHH:mm:ss")
                }
            }
        };

        // With Ignore, an unset Memo or Reliever does not appear in the record at all.
        var json = JsonConvert.SerializeObject(payload, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });

        



        var content = new StringContent(json, Encoding.UTF8, "application/json");

        HttpResponseMessage response = await _httpClient.PostAsync($"{_baseApiUrl}/leave-records/", content);
        string responseContent = await response.Content.ReadAsStringAsync();




        // Failure throws the standard status exception; the body is not attached.
        response.EnsureSuccessStatusCode();
    }





    /// <summary>
    /// Asks the server to delete one employee, sending only EmployeeKey. A 404 returns normally, so
    /// deleting an employee the server no longer has counts as success.
    /// </summary>
    public async Task DeleteEmployeeAsync(
        string employeeKey,
        string databasePath,
        string companyKey,
        string syncDateTime,
        Action<string> logActivity,
        Action<string, string, string> logErrorToFile)
    {
        try
        {
            var payload = new
            {
                EmployeeKey = employeeKey,
            };
            // No NullValueHandling is set, so a null employeeKey goes out as JSON null rather than
            // being omitted.
            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete-employee/", content);
            // The 404 check comes before the body is read, so that reply is discarded unread.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
        catch (Exception)
        {
            // throw; rethrows the caught exception with its original stack, so every failure
            // reaches the caller unchanged.
            throw;
        }
    }

    /// <summary>
    /// Asks the server to delete a leave record by online id, Melreria id and employee key. Any
    /// of these may arrive empty.
    /// </summary>
    public async Task DeleteLeaveRecordAsync(
        string? id,
        int? melreria_id,
        string employeekey,
        string databasePath,
        string companyKey,
        string syncDateTime,
        Action<string> logActivity,
        Action<string, string, string> logErrorToFile)
    {
        // A blank or whitespace id, e.g. "  ", becomes null so the server receives JSON null
        // rather than an empty string; the next line does the same for employeekey.
        var cleanId = string.IsNullOrWhiteSpace(id) ? null : id;
        var cleanEmployeeKey = string.IsNullOrWhiteSpace(employeekey) ? null : employeekey;
        try
        {
            // melreria_id is passed through as given, null included; the keys here are lowercase,
            // unlike the PascalCase keys of most payloads in this class.
            var payload = new
            {
                id = cleanId,
                melreria_id = melreria_id,
                employeekey = cleanEmployeeKey,
            };
            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete-leave-record/", content);
            // 404 is treated as already deleted and returns before the body is read.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
        catch (Exception)
        {
            // Rethrows unchanged; this method does no logging of its own.
            throw;
        }
    }

    /// <summary>
    /// Asks the server to delete one advance by company, division, employee and API_ID. A 404
    /// counts as already deleted, and all other errors reach the caller.
    /// </summary>
    public async Task DeleteAdvanceRecordAsync(
        string databasePath,
        string companyKey,
        string divisionKey,
        string employeeKey,
        int? API_ID,
        string syncDateTime,
        Action<string> logActivity,
        Action<string, string, string> logErrorToFile)
    {
        try
        {
            // Keys are sent as given; a null API_ID goes out as JSON null since no Ignore setting
            // is used.
            var payload = new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                EmployeeKey = employeeKey,
                API_ID = API_ID
            };
            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/advance/", content);
            // A 404 returns at once without reading the body.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
        catch (Exception)
        {
            // Rethrows with the original stack; no logging happens here.
            throw;
        }
    }





    /// <summary>
    /// Fetches leave applications for one company and division under the given Mode. A 404 gives an
    /// empty list; other failures throw.
    /// </summary>
    public async Task<List<LeaveApplication>> GetUnsyncedLeaveRecordsAsync(string companyKey, string divisionKey, string syncmode)
    {
        var payload = new { CompanyKey = companyKey, DivisionKey = divisionKey, Mode = syncmode };
        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var resp = await _httpClient.PostAsync($"{_baseApiUrl}/get-unsynced-leave-records/", content);
        // The 404 check runs before the body is read, so that reply's content is never used.
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<LeaveApplication>();
        }

        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync();
        // A body of JSON null yields null here, not an empty list, since there is no ?? fallback
        // on this read.
        return JsonConvert.DeserializeObject<List<LeaveApplication>>(json);
    }

    /// <summary>
    /// Marks one leave application on the server by its id, one request per application; the key is
    /// sent as leaveApplicationId exactly as spelled.
    /// </summary>
    public async Task SetLeaveApplicationsSyncedAsync(string leaveApplicationId)
    {
        var payload = new
        {
            leaveApplicationId = leaveApplicationId
        };

        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync($"{_baseApiUrl}/set-unsynced-leave-records-synced/", content);
        // Any non-success status throws; a 404 is not treated specially here.
        resp.EnsureSuccessStatusCode();
    }



    /// <summary>
    /// Fetches deleted-leave entries for one company, division and employee. Unlike the unsynced
    /// reads, a 404 here throws rather than giving an empty list.
    /// </summary>
    public async Task<List<DeletedLeaveRecord>> GetDeletedLeaveRecordsAsync(string companyKey, string divisionKey, string employeeKey)
    {
        var payload = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            EmployeeKey = employeeKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl}/get-all-deleted-leave-records/", content);
        string responseContent = await response.Content.ReadAsStringAsync();



        response.EnsureSuccessStatusCode();

        // A body of JSON null returns null, so callers must handle a null list.
        return JsonConvert.DeserializeObject<List<DeletedLeaveRecord>>(responseContent);
    }




    /// <summary>
    /// Fetches deleted advance entries for one company, division and employee; as with deleted
    /// leave, a 404 throws and a JSON null body returns null.
    /// </summary>
    public async Task<List<DeletedAdvanceRecord>> GetDeletedAdvanceRecordsAsync(string companyKey, string divisionKey, string employeeKey)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            EmployeeKey = employeeKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl}/get-deleted-advances/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        response.EnsureSuccessStatusCode();

        // No ?? fallback: null is returned as is.
        return JsonConvert.DeserializeObject<List<DeletedAdvanceRecord>>(responseContent);
    }





    /// <summary>
    /// Removes an entry from the online deleted-leave list once the deletion has been applied
    /// locally. Only deletedLeaveRecordId identifies the row, and melreria_id is always sent as
    /// 0.
    /// </summary>
    public async Task DeleteDeletedLeaveRecordAsync(string deletedLeaveRecordId)
    {
        // The (string?)null cast gives the anonymous property a type, which C# requires for a null
        // value; it is serialized as JSON null.
        var payload = new
        {
            id = deletedLeaveRecordId,
            melreria_id = 0,
            employeekey = (string?)null,
        };

        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete-deleted-leave-records/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        // A 404 throws here, unlike the item deletes that treat it as done.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Removes an entry from the online deleted-advances list, identified by employee, Melreria
    /// id and original id together.
    /// </summary>
    public async Task DeleteDeletedAdvanceRecordAsync(string employeeKey, int melreria_id, int Original_id)
    {
        // The server receives the key ORIGINAL_ID in upper case; JSON keys come from the anonymous
        // property names, not from the parameter names.
        var payload = new
        {
            EmployeeKey = employeeKey,
            Melreria_id = melreria_id,
            ORIGINAL_ID = Original_id
        };

        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete-deleted-advance/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        // Non-success, 404 included, throws the standard status exception.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends only CompanyKey to delete-empty-divisions/; no division is named and no reply body is
    /// read.
    /// </summary>
    public async Task DeleteUnusedDivisionsAsync(string companyKey)
    {
        var payload = new
        {
            CompanyKey = companyKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete-empty-divisions/", content);

        // Any failure throws; success returns nothing.
        response.EnsureSuccessStatusCode();
    }


    /// <summary>
    /// Writes through the constructor's logger; the null-conditional call makes logging a no-op
    /// when no logger was given. The delete methods that catch and log use this, not their own
    /// logActivity arguments.
    /// </summary>
    private void LogActivity(string message)
    {
        _logActivity?.Invoke(message);
    }




    /// <summary>
    /// Reads PersonalData rows for one company and division under the given Mode. A 404 gives an
    /// empty list, other failures throw, and a body of JSON null gives null.
    /// </summary>
    public async Task<List<PersonalData>> GetUnsyncedPersonalDataAsync(string companyKey, string divisionKey, string syncmode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncmode
        };


        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl}/personal-data/get-unsynced/", content);
        // The body is read before the 404 check; on a 404 it is simply discarded.
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<PersonalData>();
        }

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<PersonalData>>(responseContent);
    }



    /// <summary>
    /// Reads JobDetails rows for the division under Mode, with the same outcomes as the
    /// personal-data read: empty on 404, throw on other failures, null on a JSON null body.
    /// </summary>
    public async Task<List<JobDetails>> GetUnsyncedJobDetailsAsync(string companyKey, string divisionKey, string syncmode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncmode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl}/job-details/get-unsynced/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<JobDetails>();
        }


        response.EnsureSuccessStatusCode();
        // No ?? fallback, so a JSON null body returns null.
        return JsonConvert.DeserializeObject<List<JobDetails>>(responseContent);
    }

    /// <summary>
    /// Reads Family rows for the division under Mode, following the same pattern as the personal
    /// and job-detail reads.
    /// </summary>
    public async Task<List<Family>> GetUnsyncedFamilyAsync(string companyKey, string divisionKey, string syncmode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncmode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl}/family/get-unsynced/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<Family>();
        }


        response.EnsureSuccessStatusCode();
        // A body of JSON null returns null here.
        return JsonConvert.DeserializeObject<List<Family>>(responseContent);
    }

    /// <summary>
    /// Reads advances for the division under Mode. Unlike the three reads above, the ?? fallback
    /// makes a JSON null body an empty list as well.
    /// </summary>
    public async Task<List<AdvancesData>> GetUnsyncedAdvancesAsync(string companyKey, string divisionKey, string syncmode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncmode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        // TrimEnd repeats the constructor's trim and leaves the URL unchanged.
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/advances/get-unsynced/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<AdvancesData>();
        }


        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<AdvancesData>>(responseContent) ?? new List<AdvancesData>();
    }

    // Payroll GET (FastAPI)
    public async Task<List<PayrollData>> GetUnsyncedPayrollAsync(string companyKey, string divisionKey, string syncmode)
    {
        // Reads payroll rows for the division under Mode; 404 gives an empty list and a JSON null
        // body gives null.
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncmode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl}/payroll-data/get-unsynced/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<PayrollData>();
        }

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<PayrollData>>(responseContent);
    }

    /// <summary>
    /// Posts the list as a bare JSON array of SyncResetInput with no wrapper object; an empty list
    /// still posts [].
    /// </summary>
    public async Task ResetPersonalSyncAsync(List<SyncResetInput> employees)
    {
        var json = JsonConvert.SerializeObject(employees);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/reset-sync/personal/", content);
        // The reply body is not read; only the status matters.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same bare-array post as the personal reset, to reset-sync/job/.
    /// </summary>
    public async Task ResetJobSyncAsync(List<SyncResetInput> employees)
    {
        var json = JsonConvert.SerializeObject(employees);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/reset-sync/job/", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same bare-array post, to reset-sync/family/.
    /// </summary>
    public async Task ResetFamilySyncAsync(List<SyncResetInput> employees)
    {
        var json = JsonConvert.SerializeObject(employees);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/reset-sync/family/", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same bare-array post, to reset-sync/payroll/.
    /// </summary>
    public async Task ResetPayrollSyncAsync(List<SyncResetInput> employees)
    {
        var json = JsonConvert.SerializeObject(employees);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/reset-sync/payroll/", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Takes SyncResetAdvancesInput rows rather than SyncResetInput; the shape comes from that
    /// type.
    /// </summary>
    public async Task ResetAdvancesSyncAsync(List<SyncResetAdvancesInput> employees)
    {
        var json = JsonConvert.SerializeObject(employees);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/reset-sync/advances/", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Wraps the rows under Payroll and leaves null properties out. On failure the body goes into
    /// Data["responseContent"] and the message holds only the status name.
    /// </summary>
    public async Task UpdatePayrollAsync(List<PayrollData> payroll)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var json = JsonConvert.SerializeObject(new { Payroll = payroll }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/payroll-data/update/", content);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on the failure path; a success reply is never read.
            var body = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException(
                message: $"API error: {response.StatusCode}")
            {
                Data = { ["responseContent"] = body }
            };
        }
    }
    /// <summary>
    /// Wraps the advances under LoanAdvances, drops null properties, and reports failure as the
    /// payroll upload does, with the body in Data.
    /// </summary>
    public async Task UpdateAdvancesAsync(List<AdvanceUploadToOnline> advances)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var json = JsonConvert.SerializeObject(new { LoanAdvances = advances }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/advances/update/", content);
        if (!response.IsSuccessStatusCode)
        {
            // Reading the body only on failure keeps successful uploads to one status check.
            var body = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException(
                message: $"API error: {response.StatusCode}")
            {
                Data = { ["responseContent"] = body }
            };
        }
    }

    /// <summary>
    /// Wraps the contracts under Contracts with nulls omitted; failure throws the standard status
    /// exception without the body.
    /// </summary>
    public async Task UpdateContractsAsync(List<Contracts> contracts)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var json = JsonConvert.SerializeObject(new { Contracts = contracts }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/contracts/update/", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Wraps the trainings under Trainings; same null handling and failure reporting as the
    /// contracts upload.
    /// </summary>
    public async Task UpdateTrainingsAsync(List<Trainings> trainings)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var json = JsonConvert.SerializeObject(new { Trainings = trainings }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/trainings/update/", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Wraps the banks under Banks; nulls omitted, body unread.
    /// </summary>
    public async Task UpdateBanksAsync(List<Banks> banks)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var json = JsonConvert.SerializeObject(new { Banks = banks }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/banks/update/", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Wraps the branches under Branches and posts to bank-branches/update/.
    /// </summary>
    public async Task UpdateBankBranchesAsync(List<Branches> branches)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var json = JsonConvert.SerializeObject(new { Branches = branches }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/bank-branches/update/", content);
        response.EnsureSuccessStatusCode();
    }


    /// <summary>
    /// Wraps the goal-progress rows under GoalProgress with nulls omitted.
    /// </summary>
    public async Task UpdateGoalProgressAsync(List<GoalProgress> goalProgress)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var json = JsonConvert.SerializeObject(new { GoalProgress = goalProgress }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/goal-progress/update/", content);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Projects each goal to an explicit field list under employee_goals. last_modified falls back
    /// to DateTime.UtcNow, so an unstamped goal is sent as changed at upload time; with no
    /// NullValueHandling, null fields go out as JSON null.
    /// </summary>
    public async Task UpdateEmployeeGoalsAsync(List<EmployeeGoal> goals)
    {
        var payload = new
        {
            employee_goals = goals.Select(p => new
            {
id = p.id,
EMPLOYEE_GOAL_ID = p.EMPLOYEE_GOAL_ID,
CompanyKey = p.CompanyKey,
DivisionKey = p.DivisionKey,
EmployeeKey = p.EmployeeKey,
goal_type = p.goal_type,
ASSIGNED_DATE = p.ASSIGNED_DATE,
REVIEW_DATE = p.REVIEW_DATE,
PROGRESS = p.PROGRESS,
COMMENTS = p.COMMENTS,
COMPLETED = p.COMPLETED,
WEIGHT = p.WEIGHT,
SCORE = p.SCORE,
PERIOD_START_DATE = p.PERIOD_START_DATE,
PERIOD_END_DATE = p.PERIOD_END_DATE,
last_modified = p.last_modified ?? DateTime.UtcNow
            }).ToList()
        };

        // Default Newtonsoft dates apply: a UtcNow fallback of 09:15:02.345 is written with its
        // fraction and a trailing Z.
        var json = JsonConvert.SerializeObject(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/employee-goals/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // The body is included in the message text only; Data is not filled here.
            throw new HttpRequestException($"Goal upload failed: {response.StatusCode} - {responseContent}");
        }
    }

    /// <summary>
    /// Projects each EmployeeGoalReview row under employee_goal_reviews, with the same UtcNow
    /// fallback for last_modified as the goal upload.
    /// </summary>
    public async Task UpdateEmployeeGoalsReviewsAsync(List<EmployeeGoalReview> reviews)
    {
        var payload = new
        {
            employee_goal_reviews = reviews.Select(p => new
            {
id = p.id,
REVIEW_ID = p.REVIEW_ID,
CompanyKey = p.CompanyKey,
DivisionKey = p.DivisionKey,
EmployeeKey = p.EmployeeKey,
EMPLOYEE_GOAL_ID = p.EMPLOYEE_GOAL_ID,
REVIEW_DATE = p.REVIEW_DATE,
REVIEWER = p.REVIEWER,
PROGRESS = p.PROGRESS,
COMMENTS = p.COMMENTS,
NEXT_REVIEW_DATE = p.NEXT_REVIEW_DATE,
SCORE = p.SCORE,
GRADE = p.GRADE,
EMPLOYEE_COMMENTS = p.EMPLOYEE_COMMENTS,
EMPLOYEE_COMMENTS_DATE = p.EMPLOYEE_COMMENTS_DATE,
last_modified = p.last_modified ?? DateTime.UtcNow
            }).ToList()
        };

        var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/employee-goal-reviews/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // On failure the body appears both in the message and in Data["responseContent"].
            var ex = new HttpRequestException($"Goal reviews upload failed: {response.StatusCode} - {responseContent}");
            ex.Data["responseContent"] = responseContent;
            throw ex;
        }
    }

    /// <summary>
    /// Wraps the records under Disciplinarys with nulls omitted; the failure message and Data both
    /// carry the body.
    /// </summary>
    public async Task UpdateDisciplinarysAsync(List<Disciplinary> disciplinarys)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var json = JsonConvert.SerializeObject(new { Disciplinarys = disciplinarys }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/disciplinarys/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Disciplinary upload failed: {response.StatusCode} - {responseContent}")
            {
                Data = { ["responseContent"] = responseContent }
            };
        }
    }

    /// <summary>
    /// Wraps the records under Commendations; reporting matches the disciplinary upload.
    /// </summary>
    public async Task UpdateCommendationsAsync(List<Commendation> commendations)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        var json = JsonConvert.SerializeObject(new { Commendations = commendations }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/commendations/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Commendations upload failed: {response.StatusCode} - {responseContent}")
            {
                Data = { ["responseContent"] = responseContent }
            };
        }
    }


    /// <summary>
    /// Unlike the other uploads, the suggestions are sent as a bare JSON array. last_modified is
    /// passed through as stored, so a null stays null and is written as JSON null.
    /// </summary>
    public async Task UpdateSuggestionsAsync(List<Suggestion> suggestions)
    {
        var payload = suggestions.Select(p => new
        {
id = p.id,
Suggestions_ID = p.Suggestions_ID,
EmployeeKey = p.EmployeeKey,
SUGGESTION_DATE = p.SUGGESTION_DATE,
DESC = p.DESC,
SUGGESTION = p.SUGGESTION,
FOLLOWUP_DETAILS = p.FOLLOWUP_DETAILS,
ACTION_REQUIRED = p.ACTION_REQUIRED,
ACTION_REMINDER_DATE = p.ACTION_REMINDER_DATE,
last_modified = p.last_modified   // matches DB, no transformation
        }).ToList();

        var json = JsonConvert.SerializeObject(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");



        string url = $"{_baseApiUrl.TrimEnd('/')}/suggestions/upload/";
        try
        {
            // using disposes the response once the body has been read.
            using var response = await _httpClient.PostAsync(url, content);
            string responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                var ex = new HttpRequestException(
                    $"Suggestion upload failed: {response.StatusCode}");
                // The body goes into Data only; the message carries just the status name.
                ex.Data["responseContent"] = responseContent;
                throw ex;
            }
        }
        catch (Exception ex)
        {
            // Logs through LogActivity and rethrows the same exception, so both network errors and
            // the status exception built above are logged once and still reach the caller.
            LogActivity($"Suggestion upload failed: {ex.Message}");
            throw;
        }

    }



    /// <summary>
    /// Reads goals for the division under Mode. 404 gives an empty list, and ?? turns a JSON null
    /// body into an empty list too.
    /// </summary>
    public async Task<List<EmployeeGoal>> GetUnsyncedEmployeeGoalsAsync(string companyKey, string divisionKey, string syncmode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncmode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/employee-goals/get-unsynced/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<EmployeeGoal>();
        }

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<EmployeeGoal>>(responseContent) ?? new List<EmployeeGoal>();
    }

    /// <summary>
    /// Reads EmployeeGoalReview rows under Mode, with the same empty-list outcomes for 404 and a
    /// JSON null body.
    /// </summary>
    public async Task<List<EmployeeGoalReview>> GetUnsyncedEmployeeGoalsReviewsAsync(string companyKey, string divisionKey, string syncmode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncmode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/employee-goal-reviews/get-unsynced/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<EmployeeGoalReview>();
        }

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<EmployeeGoalReview>>(responseContent) ?? new List<EmployeeGoalReview>();
    }

    /// <summary>
    /// Reads suggestions under Mode; 404 and a JSON null body both give an empty list.
    /// </summary>
    public async Task<List<Suggestion>> GetUnsyncedSuggestionsAsync(string companyKey, string divisionKey, string syncmode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncmode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/suggestions/get-unsynced/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<Suggestion>();
        }

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<Suggestion>>(responseContent) ?? new List<Suggestion>();
    }

    /// <summary>
    /// Reads all employees the server returns for one company and division; no Mode is sent. 404
    /// and JSON null give an empty list.
    /// </summary>
    public async Task<List<EmployeeRead>> GetEmployeesAsync(string companyKey, string divisionKey)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/employees/get-all/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<EmployeeRead>();
        }

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<EmployeeRead>>(responseContent) ?? new List<EmployeeRead>();
    }

    /// <summary>
    /// Posts SyncResetInputID rows as a bare array to reset-sync/employee-goals/.
    /// </summary>
    public async Task ResetEmployeeGoalsSyncAsync(List<SyncResetInputID> employees)
    {
        var json = JsonConvert.SerializeObject(employees);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/reset-sync/employee-goals/", content);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Posts SyncResetInputIDReview rows as a bare array to the goal-review reset path.
    /// </summary>
    public async Task ResetEmployeeGoalsReviewsSyncAsync(List<SyncResetInputIDReview> employees)
    {
        var json = JsonConvert.SerializeObject(employees);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/reset-sync/employee-goal-reviews/", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Posts ResetOnlineSuggestions rows as an indented bare array; indenting only adds whitespace.
    /// </summary>
    public async Task ResetSuggestionsSyncAsync(List<ResetOnlineSuggestions> employees)
    {
        var json = JsonConvert.SerializeObject(employees, Formatting.Indented);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/reset-sync/suggestions/", content);
        response.EnsureSuccessStatusCode();
    }



    /// <summary>
    /// Asks the server to delete one goal-progress row by company, division and API_ID. No employee
    /// key is sent. A 404 counts as done, and other failures are logged and thrown.
    /// </summary>
    public async Task DeleteGoalProgressAsync(

        string databasePath,
        string companyKey,
        string divisionKey,
        int? API_ID,
        string syncDateTime,
        Action<string> logActivity,
        Action<string, string, string> logErrorToFile)
    {
        try
        {
            // A null API_ID is sent as JSON null; the payload names no employee.
            var payload = new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                API_ID = API_ID
            };

            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            HttpResponseMessage response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/goal-progress/", content);
            // A 404 returns before the body is read.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }
            string responseContent = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // The log line names the id, e.g. "Error deleting goal progress record ID 42: ..."; a
            // null API_ID interpolates as an empty string.
            LogActivity($"Error deleting goal progress record ID {API_ID}: {ex.Message}");
            throw;
        }
    }


    /// <summary>
    /// Asks the server to delete one employee goal. A 404 counts as done; other errors are logged
    /// and thrown.
    /// </summary>
    public async Task DeleteEmployeeGoalAsync(

         string databasePath,
         string companyKey,
         string divisionKey,
         string employeeKey,
         int? API_ID,
         string syncDateTime,
         Action<string> logActivity,
         Action<string, string, string> logErrorToFile)
    {
        try
        {
            // Adds EmployeeKey to the company, division and API_ID keys.
            var payload = new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                EmployeeKey = employeeKey,
                API_ID = API_ID
            };
            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/employee-goal/", content);
            // A 404 returns at once, reading nothing.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // Logs "Error deleting goal record ID" with the id, then rethrows the same exception.
            LogActivity($"Error deleting goal record ID {API_ID}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Asks the server to delete one goal review. A 404 counts as done; other errors are logged and
    /// thrown.
    /// </summary>
    public async Task DeleteEmployeeGoalReviewAsync(

        string databasePath,
        string companyKey,
        string divisionKey,
        string employeeKey,
        int? API_ID,
        string syncDateTime,
        Action<string> logActivity,
        Action<string, string, string> logErrorToFile)
    {
        try
        {
            // Same four keys as the goal delete, posted to the goal-review delete path.
            var payload = new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                EmployeeKey = employeeKey,
                API_ID = API_ID
            };

            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/employee-goal-review/", content);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // The log line names the id in the same form as the other deletes.
            LogActivity($"Error deleting goal review record ID {API_ID}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Asks the server to delete one disciplinary record. A 404 counts as done; other errors are
    /// logged and thrown.
    /// </summary>
    public async Task DeleteDisciplinaryAsync(

    string databasePath,
    string companyKey,
    string divisionKey,
    string employeeKey,
    int? API_ID,
    string syncDateTime,
    Action<string> logActivity,
    Action<string, string, string> logErrorToFile)
    {
        try
        {
            // Company, division, employee and API_ID identify the row to delete.
            var payload = new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                EmployeeKey = employeeKey,
                API_ID = API_ID
            };

            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/disciplinary/", content);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 counts as done.
                return;
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // Logs the id and message, then rethrows.
            LogActivity($"Error deleting disciplinary record ID {API_ID}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Asks the server to delete one commendation. A 404 counts as done; other errors are logged
    /// and thrown.
    /// </summary>
    public async Task DeleteCommendationAsync(

    string databasePath,
    string companyKey,
    string divisionKey,
    string employeeKey,
    int? API_ID,
    string syncDateTime,
    Action<string> logActivity,
    Action<string, string, string> logErrorToFile)
    {
        try
        {
            // Same four keys as the disciplinary delete.
            var payload = new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                EmployeeKey = employeeKey,
                API_ID = API_ID
            };
            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/commendation/", content);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // Logs "Error deleting commendation record ID" with the id, then rethrows.
            LogActivity($"Error deleting commendation record ID {API_ID}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Asks the server to delete one suggestion. A 404 counts as done; other errors are logged and
    /// thrown.
    /// </summary>
    public async Task DeleteSuggestionAsync(

    string databasePath,
    string companyKey,
    string divisionKey,
    string employeeKey,
    int? API_ID,
    string syncDateTime,
    Action<string> logActivity,
    Action<string, string, string> logErrorToFile)
    {
        try
        {
            // Same four keys, posted to delete/suggestion/.
            var payload = new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                EmployeeKey = employeeKey,
                API_ID = API_ID
            };
            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/suggestion/", content);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // Logs the id and message, then rethrows.
            LogActivity($"Error deleting suggestion record ID {API_ID}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Asks the server to delete one training record. A 404 counts as done; other errors are logged
    /// and thrown.
    /// </summary>
    public async Task DeleteTrainingAsync(

        string databasePath,
        string companyKey,
        string divisionKey,
        string employeeKey,
        int? API_ID,
        string syncDateTime,
        Action<string> logActivity,
        Action<string, string, string> logErrorToFile)
    {
        try
        {
            // Same four keys, posted to delete/training/.
            var payload = new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                EmployeeKey = employeeKey,
                API_ID = API_ID
            };
            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/training/", content);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // Logs the id and message, then rethrows.
            LogActivity($"Error deleting training record ID {API_ID}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Asks the server to delete one contract. A 404 counts as done; other errors are logged and
    /// thrown.
    /// </summary>
    public async Task DeleteContractAsync(

    string databasePath,
    string companyKey,
    string divisionKey,
    string employeeKey,
    int? API_ID,
    string syncDateTime,
    Action<string> logActivity,
    Action<string, string, string> logErrorToFile)
    {
        try
        {
            // Same four keys, posted to delete/contract/.
            var payload = new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                EmployeeKey = employeeKey,
                API_ID = API_ID
            };
            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/contract/", content);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }
            var responseContent = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // Logs the id and message, then rethrows.
            LogActivity($"Error deleting contract record ID {API_ID}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Reads deleted EmployeeGoalReview rows for one company and division. A 404 throws, and a JSON
    /// null body returns null.
    /// </summary>
    public async Task<List<EmployeeGoalReview>> GetDeletedGoalReviewsAsync(string companyKey, string divisionKey)
    {
        var payload = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var json = JsonConvert.SerializeObject(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/employee-goal-reviews/deleted/", content);
        string responseContent = await response.Content.ReadAsStringAsync();
        response.EnsureSuccessStatusCode();

        // No ?? fallback here.
        return JsonConvert.DeserializeObject<List<EmployeeGoalReview>>(responseContent);
    }

    /// <summary>
    /// Reads deleted suggestions for one company and division; a 404 throws and a JSON null body
    /// returns null.
    /// </summary>
    public async Task<List<Suggestion>> GetDeletedSuggestionsAsync(string companyKey, string divisionKey)
    {
        var payload = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var json = JsonConvert.SerializeObject(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/suggestions/deleted/", content);
        string responseContent = await response.Content.ReadAsStringAsync();
        response.EnsureSuccessStatusCode();

        return JsonConvert.DeserializeObject<List<Suggestion>>(responseContent);
    }

    /// <summary>
    /// Removes one entry from the deleted-suggestions list by ID alone; a null ID is sent as JSON
    /// null, and a 404 throws, unlike the item deletes.
    /// </summary>
    public async Task DeleteDeletedSuggestionAsync(int? ID)
    {
        var payload = new
        {
            ID = ID
        };

        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete-deleted-suggestion/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Removes an entry from the online deleted-goal-reviews list, keyed by company, division and
    /// Melreria id.
    /// </summary>
    public async Task DeleteDeletedGoalsReviewAsync(string companyKey, string divisionKey, int? melreria_id)
    {
        // A null melreria_id is sent as JSON null; a 404 throws.
        var payload = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            melreria_id = melreria_id
        };

        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete-deleted-goalreviews/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Reads all trainings for the division without a Mode; 404 and a JSON null body both give an
    /// empty list.
    /// </summary>
    public async Task<List<Trainings>> GetTrainingsAsync(string companyKey, string divisionKey)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/trainings/get-all/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<Trainings>();
        }

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<Trainings>>(responseContent) ?? new List<Trainings>();
    }

    /// <summary>
    /// Reads all contracts for the division, with the same empty-list outcomes.
    /// </summary>
    public async Task<List<Contracts>> GetContractsAsync(string companyKey, string divisionKey)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/contracts/get-all/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<Contracts>();
        }

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<Contracts>>(responseContent) ?? new List<Contracts>();
    }

    /// <summary>
    /// Reads all disciplinary records for the division, with the same empty-list outcomes.
    /// </summary>
    public async Task<List<Disciplinary>> GetDisciplinarysAsync(string companyKey, string divisionKey)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/disciplinarys/get-all/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<Disciplinary>();
        }

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<Disciplinary>>(responseContent) ?? new List<Disciplinary>();
    }

    /// <summary>
    /// Reads all banks for the division.
    /// </summary>
    public async Task<List<Banks>> GetBanksAsync(string companyKey, string divisionKey)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/banks/get-all/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<Banks>();
        }

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<Banks>>(responseContent) ?? new List<Banks>();
    }

    /// <summary>
    /// Reads all bank branches for the division from bank-branches/get-all/.
    /// </summary>
    public async Task<List<Branches>> GetBranchesAsync(string companyKey, string divisionKey)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/bank-branches/get-all/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<Branches>();
        }

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<Branches>>(responseContent) ?? new List<Branches>();
    }

    /// <summary>
    /// Reads all commendations for the division.
    /// </summary>
    public async Task<List<Commendation>> GetCommendationsAsync(string companyKey, string divisionKey)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/commendations/get-all/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<Commendation>();
        }

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<Commendation>>(responseContent) ?? new List<Commendation>();
    }

    /// <summary>
    /// Reads all goal-progress rows for the division.
    /// </summary>
    public async Task<List<GoalProgress>> GetGoalProgressAsync(string companyKey, string divisionKey)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/goal-progress/get-all/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<GoalProgress>();
        }

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<GoalProgress>>(responseContent) ?? new List<GoalProgress>();
    }
    /// <summary>
    /// Sends only CompanyKey to reset-db/; the reply is not read and any failure throws.
    /// </summary>
    public async Task ResetCompanyAsync(string companyKey)
    {
        var payload = new { CompanyKey = companyKey };
        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/reset-db/", content);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// Sends only CompanyKey to reset-full-sync/; same handling as the reset-db call.
    /// </summary>
    public async Task ResetFullSyncAsync(string companyKey)
    {
        var payload = new { CompanyKey = companyKey };
        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/reset-full-sync/", content);
        response.EnsureSuccessStatusCode();
    }



    /// <summary>
    /// Deletes one notice identified by company, division and API_ID. A 404 counts as done; other
    /// failures are logged and rethrown.
    /// </summary>
    public async Task DeleteNoticeAsync(

         string databasePath,
         string companyKey,
         string divisionKey,
         string employeeKey,
         int? API_ID,
        string syncDateTime,
        Action<string> logActivity,
        Action<string, string, string> logErrorToFile)
    {
        try
        {
            var payload = new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                API_ID = API_ID
            };

            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            HttpResponseMessage response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/notices/", content);
            // A 404 returns before the body is read.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }
            string responseContent = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // Logs "Error deleting notice record ID" with the id, then rethrows.
            LogActivity($"Error deleting notice record ID {API_ID}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Deletes one notice-employee row identified by company, division, employee and API_ID, with
    /// the same 404 and failure handling as the notice delete.
    /// </summary>
    public async Task DeleteNoticeEmployeeAsync(

        string databasePath,
        string companyKey,
        string divisionKey,
        string employeeKey,
        int? API_ID,
        string syncDateTime,
        Action<string> logActivity,
        Action<string, string, string> logErrorToFile)
    {
        try
        {
            // Unlike the notice delete, EmployeeKey is part of this payload.
            var payload = new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                EmployeeKey = employeeKey,
                API_ID = API_ID
            };
            var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/notice_employees/", content);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return;
            }

            string responseContent = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // Logs the same "notice record" wording as DeleteNoticeAsync, so both kinds of failure
            // read alike in the log.
            LogActivity($"Error deleting notice record ID {API_ID}: {ex.Message}");
            throw;
        }
    }





    /// <summary>
    /// Reads notices for the division under the given Mode and maps them by hand from JSON. Unlike
    /// most reads, a 404 gets no special case.
    /// </summary>
    public async Task<List<Notices>> GetUnsyncedNoticesAsync(string companyKey, string divisionKey, string syncMode)
    {
        var payload = new { CompanyKey = companyKey, DivisionKey = divisionKey, Mode = syncMode };

        var payloadJson = JsonConvert.SerializeObject(payload);
        // using disposes the request content when the method returns.
        using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync($"{_baseApiUrl}/notices/get-unsynced/", content);

        var respJson = await resp.Content.ReadAsStringAsync();
        // Every non-success, 404 included, throws with the numeric status and body, e.g. "HTTP
        // 404: ...".
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)resp.StatusCode}: {respJson}");

        // JArray.Parse throws if the body is not a JSON array. Key lookups are case-sensitive and
        // a missing key casts to null; CompanyKey and DivisionKey fall back to the arguments,
        // last_modified fills both modified fields, and the online id becomes API_ID.
        return JArray.Parse(respJson).Select(j => new Notices
        {
            CompanyKey = (string)j["CompanyKey"] ?? companyKey,
            DivisionKey = (string)j["DivisionKey"] ?? divisionKey,
            MESSAGE_ID = (int?)j["MESSAGE_ID"],
            DATEZ = (DateTime?)j["DATEZ"],
            DESC = (string?)j["DESC"],
            MESSAGE_SUBJECT = (string?)j["MESSAGE_SUBJECT"],
            MESSAGE = (string?)j["MESSAGE"],
            MESSAGE_Last_Modified = (DateTime?)j["last_modified"],
            Online_MESSAGE_Modified = (DateTime?)j["last_modified"],
            API_ID = (int?)j["id"]
        }).ToList();
    }

    /// <summary>
    /// Posts SyncResetApiID rows as a bare array; on failure the exception message is the bare
    /// reply body.
    /// </summary>
    public async Task ResetNoticesSyncAsync(List<SyncResetApiID> rows)
    {
        var url = $"{_baseApiUrl}/reset-sync/notices/";
        var rowsJson = JsonConvert.SerializeObject(rows);
        using var content = new StringContent(rowsJson, Encoding.UTF8, "application/json");
        // using disposes the response when the method returns.
        using var resp = await _httpClient.PostAsync(url, content);
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(body);
    }



    /// <summary>
    /// Projects a notice to the fields the upload sends. DATEZ?.Date keeps the day and sets the
    /// time to midnight, so 17:45 on a day becomes 00:00 of that day with its Kind unchanged; null
    /// stays null.
    /// </summary>
    private object ToOnlineNoticeUpload(Notices n) => new
    {
        n.CompanyKey,
        n.DivisionKey,
        n.MESSAGE_ID,
        DATEZ = n.DATEZ?.Date, // strip time at source
        n.DESC,
        n.MESSAGE_SUBJECT,
        n.MESSAGE,
        n.MESSAGE_Last_Modified,
        n.API_ID
    };

    /// <summary>
    /// Projects each notice through ToOnlineNoticeUpload and posts them under notices. No
    /// NullValueHandling is set, so null fields go out as JSON null.
    /// </summary>
    public async Task UpdateNoticesAsync(List<Notices> notices)
    {
        var notificationList = notices
    .Select(n => ToOnlineNoticeUpload(n))
    .ToList();

        var payload = JsonConvert.SerializeObject(new
        {
            notices = notificationList
        }, Formatting.Indented);

        var content = new StringContent(payload, Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync($"{_baseApiUrl}/notices/update/", content);

        var body = await resp.Content.ReadAsStringAsync();

        if (!resp.IsSuccessStatusCode)
        {
            // On failure both the reply body and the full payload JSON are attached in Data, so
            // the caller can log what was sent.
            var ex = new HttpRequestException($"API error: {resp.StatusCode}");
            ex.Data["responseContent"] = body;
            ex.Data["payload"] = payload;
            throw ex;
        }
    }


    /// <summary>
    /// Reads deleted notices for one company and division straight into Notices; a 404 throws and a
    /// JSON null body returns null.
    /// </summary>
    public async Task<List<Notices>> GetDeletedNoticesRecordsAsync(string companyKey, string divisionKey)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl}/notices/deleted/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        response.EnsureSuccessStatusCode();

        return JsonConvert.DeserializeObject<List<Notices>>(responseContent);
    }

    /// <summary>
    /// Removes an entry from the online deleted-notices list. A null deletedId is sent as JSON null.
    /// </summary>
    public async Task DeleteDeletedNoticeRecordAsync(int? deletedId)
    {
        // A 404 throws here; only a success status returns normally.
        var payload = new
        {
            id = deletedId,
        };

        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete-deleted-notice/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        response.EnsureSuccessStatusCode();
    }



    /// <summary>
    /// Reads deleted notice-employee rows for the division; a 404 throws and a JSON null body
    /// returns null.
    /// </summary>
    public async Task<List<Notice_Employees>> GetDeletedNoticeEmployeesRecordsAsync(string companyKey, string divisionKey)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl}/notice_employees/deleted/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        response.EnsureSuccessStatusCode();

        return JsonConvert.DeserializeObject<List<Notice_Employees>>(responseContent);
    }

    /// <summary>
    /// Removes one entry from the deleted notice-employee list by id; a null id is sent as JSON
    /// null.
    /// </summary>
    public async Task DeleteDeletedNoticeEmployeesRecordAsync(int? deletedId)
    {
        var payload = new
        {
            id = deletedId,
        };

        var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete-deleted-notice_employees/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        response.EnsureSuccessStatusCode();
    }


    /// <summary>
    /// Reads notice-employee rows under Mode and maps them by hand; as with the notices read, every
    /// non-success throws.
    /// </summary>
    public async Task<List<Notice_Employees>> GetUnsyncedNoticeEmployeesAsync(string companyKey, string divisionKey, string syncMode)
    {
        var payload = new { CompanyKey = companyKey, DivisionKey = divisionKey, Mode = syncMode };

        var payloadJson = JsonConvert.SerializeObject(payload);
        using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");

        var resp = await _httpClient.PostAsync($"{_baseApiUrl}/notice_employees/get-unsynced/", content);
        var respJson = await resp.Content.ReadAsStringAsync();

        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)resp.StatusCode}: {respJson}");

        // CompanyKey and DivisionKey always come from the arguments, not the row. The online id
        // fills both API_ID and id, last_modified fills both modified fields, and MELRERIA_ID must
        // arrive in that exact case, since key lookups are case-sensitive.
        return JArray.Parse(respJson).Select(j => new Notice_Employees
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            API_ID = (int?)j["id"],
            NOTICE_ID = (int?)j["NOTICE_ID"],
            MESSAGE_ID = (int?)j["MESSAGE_ID"],
            EmployeeKey = (string?)j["EmployeeKey"],
            DATE_SENT = (DateTime?)j["DATE_SENT"],
            MESSAGE_EMPLOYEES_Last_Modified = (DateTime?)j["last_modified"],
            Online_MESSAGE_EMPLOYEES_Modified = (DateTime?)j["last_modified"],

            Melreria_id = (int?)j["MELRERIA_ID"],
            id = (int?)j["id"],
            ORIGINAL_ID = (int?)j["ORIGINAL_ID"]

        }).ToList();
    }

    /// <summary>
    /// Posts SyncResetApiID rows as a bare array. Unlike ResetNoticesSyncAsync, failure throws
    /// through EnsureSuccessStatusCode, so the body read here does not enter the exception.
    /// </summary>
    public async Task ResetNoticeEmployeesSyncAsync(List<SyncResetApiID> rows)
    {
        var url = $"{_baseApiUrl}/reset-sync/notice-employees/";
        var rowsJson = JsonConvert.SerializeObject(rows);
        var content = new StringContent(rowsJson, Encoding.UTF8, "application/json");
        using var resp = await _httpClient.PostAsync(url, content);

        var body = await resp.Content.ReadAsStringAsync();
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Projects a notice-employee row for upload with no company or division keys. DATE_SENT?.Date
    /// sets the time to midnight, and a null date stays null.
    /// </summary>
    private object ToOnlineNoticeEmployeeUpload(Notice_Employees ne)
    {
        return new
        {
            ne.NOTICE_ID,
            ne.MESSAGE_ID,
            ne.EmployeeKey,
            DATE_SENT = ne.DATE_SENT?.Date, // strip time
            ne.Melreria_id,
            ne.MESSAGE_EMPLOYEES_Last_Modified,
            ne.API_ID
        };
    }

    /// <summary>
    /// Posts the projected rows under notice_employees; null fields are sent as JSON null. On
    /// failure the body and the payload JSON are both attached in Data.
    /// </summary>
    public async Task UpdateNoticeEmployeesAsync(List<Notice_Employees> noticeEmployees)
    {
        var rows = noticeEmployees.Select(ToOnlineNoticeEmployeeUpload).ToList();
        var payload = JsonConvert.SerializeObject(new { notice_employees = rows }, Formatting.Indented);

        var content = new StringContent(payload, Encoding.UTF8, "application/json");
        var resp = await _httpClient.PostAsync($"{_baseApiUrl}/notice_employees/update/", content);

        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            var ex = new HttpRequestException($"API error: {resp.StatusCode}");
            ex.Data["responseContent"] = body;
            ex.Data["payload"] = payload;
            throw ex;
        }
    }




    // GET posting periods (unsynced)
    public async Task<List<CompanyFiles>> GetPostingPeriodsAsync(string companyKey, string divisionKey, string syncmode)
    {
        // Reads posting periods as CompanyFiles under Mode; 404 and a JSON null body both give an
        // empty list, other failures throw the standard status exception.
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncmode
        };
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/posting-period/get/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<CompanyFiles>();

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<CompanyFiles>>(responseContent) ?? new List<CompanyFiles>();
    }



    // GET posting groups (unsynced)
    public async Task<List<PostingGroups>> GetPostingGroupsAsync(string companyKey, string divisionKey, string syncMode)
    {
        // Reads posting groups under Mode. A 404 gives an empty list; other failures throw with
        // the numeric and named status and the body.
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncMode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/posting-group/get/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<PostingGroups>();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"posting-group/get/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }

        return JsonConvert.DeserializeObject<List<PostingGroups>>(responseContent) ?? new List<PostingGroups>();
    }

    /// <summary>
    /// Reads ED codes under Mode, with the same 404 and error-message handling as the posting-group
    /// read.
    /// </summary>
    public async Task<List<EDCodes>> GetEDCodesAsync(string companyKey, string divisionKey, string syncMode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncMode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/edcode/get/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<EDCodes>();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"edcode/get/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }

        return JsonConvert.DeserializeObject<List<EDCodes>>(responseContent) ?? new List<EDCodes>();
    }

    /// <summary>
    /// Reads benefit codes under Mode; the error text names the benefitcode/get/ path.
    /// </summary>
    public async Task<List<BenefitCodes>> GetBenefitCodesAsync(string companyKey, string divisionKey, string syncMode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncMode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/benefitcode/get/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<BenefitCodes>();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"benefitcode/get/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }

        return JsonConvert.DeserializeObject<List<BenefitCodes>>(responseContent) ?? new List<BenefitCodes>();
    }


    /// <summary>
    /// Reads master data under Mode; a 404 or JSON null body gives an empty list.
    /// </summary>
    public async Task<List<MasterData>> GetMasterDataAsync(string companyKey, string divisionKey, string mode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = mode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/masterdata/get/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<MasterData>();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"masterdata/get/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }

        return JsonConvert.DeserializeObject<List<MasterData>>(responseContent) ?? new List<MasterData>();
    }
    /// <summary>
    /// Reads benefit postings under Mode; failures name the path, the status and the body.
    /// </summary>
    public async Task<List<BenefitPostings>> GetUnsyncedBenefitPostingsAsync(string companyKey, string divisionKey, string mode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = mode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/benefit-postings/get-unsynced/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<BenefitPostings>();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"benefit-postings/get-unsynced/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }

        return JsonConvert.DeserializeObject<List<BenefitPostings>>(responseContent) ?? new List<BenefitPostings>();
    }
    /// <summary>
    /// Reads tran postings under Mode, with the same handling as the benefit-posting read.
    /// </summary>
    public async Task<List<TranPostings>> GetUnsyncedTranPostingsAsync(string companyKey, string divisionKey, string mode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = mode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/tran/get-unsynced/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<TranPostings>();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"tran/get-unsynced/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }

        return JsonConvert.DeserializeObject<List<TranPostings>>(responseContent) ?? new List<TranPostings>();
    }




    /// <summary>
    /// Posts periods under Periods. DateFormatString overrides Newtonsoft's ISO default: fraction
    /// and zone marker are dropped, so a UTC 10:20:30.5 is written as ...T10:20:30 and the server
    /// sees no zone.
    /// </summary>
    public async Task UpdatePostingPeriodsAsync(List<PostingPeriodOnlineDto> records)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss"
        };

        var json = JsonConvert.SerializeObject(new { Periods = records }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/posting-period/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"POSTING PERIOD update failed: {(int)response.StatusCode} {response.StatusCode}\n{responseContent}");
    }

    /// <summary>
    /// Posts posting groups under Groups with nulls omitted and dates in the fixed second-precision
    /// form.
    /// </summary>
    public async Task UpdatePostingGroupsAsync(List<PostingGroupOnlineDto> records)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss"
        };

        var json = JsonConvert.SerializeObject(new { Groups = records }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/posting-group/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"posting-group/update/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }
    }


    /// <summary>
    /// Posts ED codes under the singular key EDCode with the same date form and null handling.
    /// </summary>
    public async Task UpdateEDCodesAsync(List<EDCodeOnlineDto> records)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss"
        };

        var json = JsonConvert.SerializeObject(new { EDCode = records }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/edcode/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"edcode/update/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }
    }

    /// <summary>
    /// Posts benefit codes under the key Code.
    /// </summary>
    public async Task UpdateBenefitCodesAsync(List<BenefitCodeOnlineDto> records)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss"
        };

        var json = JsonConvert.SerializeObject(new { Code = records }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/benefitcode/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"benefitcode/update/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }
    }

    /// <summary>
    /// Posts master data under MasterData.
    /// </summary>
    public async Task UpdateMasterDataAsync(List<MasterDataOnlineDto> records)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss"
        };

        var json = JsonConvert.SerializeObject(new { MasterData = records }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/masterdata/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"masterdata/update/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }
    }

    /// <summary>
    /// Posts tran postings under Tran; UpdateTranAsync is also the send step used by
    /// BulkUpsertTransactionsAsync.
    /// </summary>
    public async Task UpdateTranAsync(List<TranPostingOnlineDto> records)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss"
        };

        var json = JsonConvert.SerializeObject(new { Tran = records }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/tran/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"tran/update/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }
    }
    /// <summary>
    /// Posts benefit postings under BenefitPosting; this is the send step used by
    /// BulkUpsertBenefitPostingsAsync.
    /// </summary>
    public async Task UpdateBenefitPostingsAsync(List<BenefitPostingOnlineDto> records)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss"
        };

        var json = JsonConvert.SerializeObject(new { BenefitPosting = records }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/benefit-postings/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"benefit-postings/update/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }
    }


    /// <summary>
    /// Posts PostingSyncResetDto rows as a bare array; failure throws with the path, status and
    /// body.
    /// </summary>
    public async Task ResetBenefitPostingsSyncAsync(List<PostingSyncResetDto> records)
    {
        var content = new StringContent(JsonConvert.SerializeObject(records), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/reset-sync/benefit-postings/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"reset-sync/benefit-postings/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }
    }

    /// <summary>
    /// Same bare-array reset post, to reset-sync/tran/.
    /// </summary>
    public async Task ResetTranSyncAsync(List<PostingSyncResetDto> records)
    {
        var content = new StringContent(JsonConvert.SerializeObject(records), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/reset-sync/tran/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"reset-sync/tran/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }

    }

    /// <summary>
    /// Reads deleted benefit postings for a company and division. A null divisionKey, as passed by
    /// GetBenefitPostingDeletionsAsync, is serialized as "DivisionKey": null.
    /// </summary>
    public async Task<List<DeletedBenefitPostingDto>> GetDeletedBenefitPostingsAsync(string companyKey, string divisionKey)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/get-deleted-benefit-postings/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        // 404 and a JSON null body both give an empty list.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<DeletedBenefitPostingDto>();

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<DeletedBenefitPostingDto>>(responseContent) ?? new List<DeletedBenefitPostingDto>();
    }
    /// <summary>
    /// Reads deleted tran postings; a null divisionKey from GetTranPostingDeletionsAsync is written
    /// as JSON null.
    /// </summary>
    public async Task<List<DeletedTranDto>> GetDeletedTranAsync(string companyKey, string divisionKey)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/get-deleted-tran/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<DeletedTranDto>();

        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<List<DeletedTranDto>>(responseContent) ?? new List<DeletedTranDto>();
    }

    // DELETES
    public async Task DeletePostingPeriodAsync(PostingPeriodDeleteRequest request)
    {
        // Serializes the request DTO as is; its properties decide the keys. A 404 throws here,
        // unlike the item deletes earlier in the class.
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete/posting-period/", content);
        response.EnsureSuccessStatusCode();
    }




    public async Task DeleteEDCodeAsync(CompanyDivisionCodeDeleteRequest request)
    {
        // Posts the company-division-code request to delete/edcode/; any non-success throws.
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete/edcode/", content);
        response.EnsureSuccessStatusCode();
    }
    public async Task DeletePostingGroupAsync(PostingGroupDeleteRequest request)
    {
        // Takes PostingGroupDeleteRequest; a second overload below takes
        // CompanyDivisionCodeDeleteRequest, and C# picks between them by argument type.
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete/posting-group/", content);
        response.EnsureSuccessStatusCode();
    }


    public async Task DeleteBenefitCodeAsync(BenefitCodeDeleteRequest request)
    {
        // Posts the benefit-code request as is; any non-success throws.
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete/benefitcode/", content);
        response.EnsureSuccessStatusCode();
    }


    public async Task DeleteTranAsync(TranDeleteRequest request)
    {
        // Also the target of DeleteTransactionAsync, which builds the request from a
        // DeletedRecord.
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete/tran/", content);
        response.EnsureSuccessStatusCode();
    }


    public async Task DeleteBenefitPostingAsync(BenefitPostingDeleteRequest request)
    {
        // Also the target of the DeletedRecord overload of DeleteBenefitPostingAsync.
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete/benefit-posting/", content);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteDeletedBenefitPostingAsync(int id)
    {
        // Removes one entry from the deleted benefit-posting list by id; failure throws with the
        // path, status and body.
        var content = new StringContent(JsonConvert.SerializeObject(new { id = id }), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete-deleted-benefit-postings/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"delete-deleted-benefit-postings/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }
    }

    public async Task DeleteDeletedTranAsync(int id)
    {
        // Removes one entry from the deleted tran list by id, reporting failure the same way.
        var content = new StringContent(JsonConvert.SerializeObject(new { id = id }), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete-deleted-tran/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"delete-deleted-tran/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }
    }

    /// <summary>
    /// Posts departments under Departments with nulls omitted and second-precision dates.
    /// </summary>
    public async Task UpdateDepartmentsAsync(List<DepartmentOnlineDto> records)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss"
        };

        var json = JsonConvert.SerializeObject(new { Departments = records }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/department/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"department/update/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }
    }

    /// <summary>
    /// Reads departments under Mode; the body is not read until after the 404 check.
    /// </summary>
    public async Task<List<DepartmentReadDto>> GetDepartmentsAsync(string companyKey, string divisionKey, string syncMode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncMode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/department/get/", content);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<DepartmentReadDto>();

        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"department/get/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }

        // A JSON null body gives an empty list.
        return JsonConvert.DeserializeObject<List<DepartmentReadDto>>(responseContent) ?? new List<DepartmentReadDto>();
    }

    /// <summary>
    /// Posts pay points under PayPoints with nulls omitted.
    /// </summary>
    public async Task UpdatePayPointsAsync(List<PayPointOnlineDto> records)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss"
        };

        var json = JsonConvert.SerializeObject(new { PayPoints = records }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/pay-point/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"pay-point/update/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }
    }

    /// <summary>
    /// Reads pay points under Mode; 404 gives an empty list before any body is read.
    /// </summary>
    public async Task<List<PayPointReadDto>> GetPayPointsAsync(string companyKey, string divisionKey, string syncMode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncMode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/pay-point/get/", content);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<PayPointReadDto>();

        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"pay-point/get/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }

        return JsonConvert.DeserializeObject<List<PayPointReadDto>>(responseContent) ?? new List<PayPointReadDto>();
    }

    /// <summary>
    /// Same endpoint as the PostingGroupDeleteRequest overload; the request type decides which keys
    /// reach the server.
    /// </summary>
    public async Task DeletePostingGroupAsync(CompanyDivisionCodeDeleteRequest request)
    {
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete/posting-group/", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Posts the company-division-code request to delete/pay-point/; any non-success throws.
    /// </summary>
    public async Task DeletePaypointAsync(CompanyDivisionCodeDeleteRequest request)
    {
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete/pay-point/", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same request shape, posted to delete/department/.
    /// </summary>
    public async Task DeleteDepartmentAsync(CompanyDivisionCodeDeleteRequest request)
    {
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete/department/", content);
        response.EnsureSuccessStatusCode();
    }



    /// <summary>
    /// Serializes DeleteBankDto as is to delete/bank/.
    /// </summary>
    public async Task DeleteBankAsync(DeleteBankDto request)
    {
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete/bank/", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Serializes DeleteBranchDto as is to delete/bank-branch/.
    /// </summary>
    public async Task DeleteBranchAsync(DeleteBranchDto request)
    {
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete/bank-branch/", content);
        response.EnsureSuccessStatusCode();
    }


    /// <summary>
    /// Posts pension providers under Pension with nulls omitted.
    /// </summary>
    public async Task UpdatePensionProvidersAsync(List<PensionProvidersOnlineDto> records)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss"
        };

        var json = JsonConvert.SerializeObject(new { Pension = records }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/pension-provider/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"pension-provider/update/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }
    }

    /// <summary>
    /// Reads pension providers under Mode, with 404 and JSON null giving an empty list.
    /// </summary>
    public async Task<List<PensionProvidersReadDto>> GetPensionProvidersAsync(string companyKey, string divisionKey, string syncMode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncMode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/pension-provider/get/", content);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<PensionProvidersReadDto>();

        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"pension-provider/get/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }

        return JsonConvert.DeserializeObject<List<PensionProvidersReadDto>>(responseContent) ?? new List<PensionProvidersReadDto>();
    }

    /// <summary>
    /// Same company-division-code request shape, posted to delete/pension-provider/.
    /// </summary>
    public async Task DeletePensionProvidersAsync(CompanyDivisionCodeDeleteRequest request)
    {
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete/pension-provider/", content);
        response.EnsureSuccessStatusCode();
    }


    /// <summary>
    /// Posts currencies under Currency with nulls omitted.
    /// </summary>
    public async Task UpdateCurrencyAsync(List<CurrencyOnlineDto> records)
    {
        var jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss"
        };

        var json = JsonConvert.SerializeObject(new { Currency = records }, Formatting.Indented, jsonSettings);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/currency/update/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"currency/update/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }
    }

    /// <summary>
    /// Reads currencies under Mode into the same CurrencyOnlineDto type the upload uses.
    /// </summary>
    public async Task<List<CurrencyOnlineDto>> GetCurrencyAsync(string companyKey, string divisionKey, string syncMode)
    {
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncMode
        };

        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/currency/get/", content);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<CurrencyOnlineDto>();

        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"currency/get/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }

        return JsonConvert.DeserializeObject<List<CurrencyOnlineDto>>(responseContent) ?? new List<CurrencyOnlineDto>();
    }

    /// <summary>
    /// Posts the company-division-code request to delete/currency/.
    /// </summary>
    public async Task DeleteCurrencyAsync(CompanyDivisionCodeDeleteRequest request)
    {
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/delete/currency/", content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Records on the server when this division last synced. The run stamp is read in the
    /// callers' yyyyMMdd_HHmmss form; text in any other form records the time of this call.
    /// </summary>
    public async Task UpdateDivisionLastSyncAsync(string companyKey, string divisionKey, string syncedAt)
    {
        // Parse and format the exact DateTime string
        if (!DateTime.TryParseExact(syncedAt, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedSyncTime))
        {
            parsedSyncTime = DateTime.Now; // Fallback
        }

        // Example: a stamp whose time part is _142305 is sent as ...T14:23:05 with no zone, since
        // TryParseExact with DateTimeStyles.None gives an Unspecified Kind; the fallback is local
        // time.
        var payload = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            LastSync = parsedSyncTime.ToString("yyyy-MM-ddTHH:mm:ss") // Send as FastAPI-compatible datetime
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(payload),
            Encoding.UTF8,
            "application/json"
        );

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/division/last-sync/update/",
            content
        );

        // Failure throws the standard status exception; success returns nothing.
        response.EnsureSuccessStatusCode();
    }


    /// <summary>
    /// Sends yearz and monthz under the keys Yearx and Period and returns the raw reply body;
    /// failure throws with the status, ReasonPhrase and body.
    /// </summary>
    public async Task<string> DeleteMasterDataPeriodAsync(string companyKey, int yearz, int monthz)
    {
        var payload = new
        {
            CompanyKey = companyKey,
            Yearx = yearz,
            Period = monthz
        };

        var json = JsonConvert.SerializeObject(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/master-data-period-forward/", content);
        string responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"DeleteMasterDataPeriodAsync failed. Status={(int)response.StatusCode} {response.ReasonPhrase}. Body={responseContent}");

        return responseContent;
    }

    /// <summary>
    /// Same Yearx and Period keys, posted to the tran period path; the raw body is returned.
    /// </summary>
    public async Task<string> DeleteTranPeriodAsync(string companyKey, int yearz, int monthz)
    {
        var payload = new { CompanyKey = companyKey, Yearx = yearz, Period = monthz };
        var json = JsonConvert.SerializeObject(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/tran-period-forward/", content);
        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"DeleteTranPeriodAsync failed. Status={(int)response.StatusCode} {response.ReasonPhrase}. Body={responseContent}");
        return responseContent;
    }

    /// <summary>
    /// Same payload shape for the benefit-posting period path, also returning the raw body.
    /// </summary>
    public async Task<string> DeleteBenefitPostingPeriodAsync(string companyKey, int yearz, int monthz)
    {
        var payload = new { CompanyKey = companyKey, Yearx = yearz, Period = monthz };
        var json = JsonConvert.SerializeObject(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/benefit-posting-period-forward/", content);
        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"DeleteBenefitPostingPeriodAsync failed. Status={(int)response.StatusCode} {response.ReasonPhrase}. Body={responseContent}");
        return responseContent;
    }

    /// <summary>
    /// Same payload shape for the deleted-tran period path.
    /// </summary>
    public async Task<string> DeleteDeletedTranPeriodAsync(string companyKey, int yearz, int monthz)
    {
        var payload = new { CompanyKey = companyKey, Yearx = yearz, Period = monthz };
        var json = JsonConvert.SerializeObject(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/deleted-tran-period-forward/", content);
        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"DeleteDeletedTranPeriodAsync failed. Status={(int)response.StatusCode} {response.ReasonPhrase}. Body={responseContent}");
        return responseContent;
    }

    /// <summary>
    /// Same payload shape for the deleted benefit-posting period path.
    /// </summary>
    public async Task<string> DeleteDeletedBenefitPostingPeriodAsync(string companyKey, int yearz, int monthz)
    {
        var payload = new { CompanyKey = companyKey, Yearx = yearz, Period = monthz };
        var json = JsonConvert.SerializeObject(payload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync($"{_baseApiUrl}/delete/deleted-benefit-posting-period-forward/", content);
        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"DeleteDeletedBenefitPostingPeriodAsync failed. Status={(int)response.StatusCode} {response.ReasonPhrase}. Body={responseContent}");
        return responseContent;
    }

    public async Task<List<AssignmentClient>> GetUnsyncedAssignmentClientsAsync(
        string companyKey, string divisionKey, string syncmode)
    {
        // Reads assignment clients under Mode; 404 and JSON null both give an empty list.
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncmode
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(request),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/assignment-clients/get-unsynced/",
            content);

        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<AssignmentClient>();

        response.EnsureSuccessStatusCode();

        return JsonConvert.DeserializeObject<List<AssignmentClient>>(responseContent)
            ?? new List<AssignmentClient>();
    }

    public async Task<List<WorkAssignment>> GetUnsyncedWorkAssignmentsAsync(
        string companyKey, string divisionKey, string syncmode)
    {
        // Reads work assignments under Mode, with the same empty-list outcomes.
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncmode
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(request),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/work-assignments/get-unsynced/",
            content);

        string responseContent = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<WorkAssignment>();

        response.EnsureSuccessStatusCode();

        return JsonConvert.DeserializeObject<List<WorkAssignment>>(responseContent)
            ?? new List<WorkAssignment>();
    }

    // UPDATE

    public async Task UpdateAssignmentClientsAsync(List<AssignmentClient> clients)
    {
        // ID falls back to Melreria_id when null, and the timestamp to last_modified and then
        // DateTime.UtcNow. Example: ID null and Melreria_id 15 send ID 15; both null send JSON
        // null, as no Ignore setting is used.
        var payload = new
        {
            assignment_clients = clients.Select(p => new
            {
ID = p.ID ?? p.Melreria_id,
CompanyKey = p.CompanyKey,
DivisionKey = p.DivisionKey,
CLIENT_NAME = p.CLIENT_NAME,
LOCATION = p.LOCATION,
GEO_LOCATION = p.GEO_LOCATION,
ACTIVE = p.ACTIVE,
ASSIGNMENT_CLIENTS_LAST_MODIFIED = p.ASSIGNMENT_CLIENTS_LAST_MODIFIED ?? p.last_modified ?? DateTime.UtcNow
            }).ToList()
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(payload),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/assignment-clients/update/",
            content);

        string responseContent = await response.Content.ReadAsStringAsync();

        // On failure the message holds the status name and the body.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Assignment clients upload failed: {response.StatusCode} - {responseContent}");
    }

    public async Task UpdateWorkAssignmentsAsync(List<WorkAssignment> assignments)
    {
        // Same ID and timestamp fallbacks as the client upload, here with
        // WORK_ASSIGNMENTS_LAST_MODIFIED first in the chain.
        var payload = new
        {
            work_assignments = assignments.Select(p => new
            {
ID = p.ID ?? p.Melreria_id,
CompanyKey = p.CompanyKey,
DivisionKey = p.DivisionKey,
EmployeeKey = p.EmployeeKey,
NUM = p.NUM,
ASSIGNMENT_TYPE = p.ASSIGNMENT_TYPE,
ASSIGNMENT = p.ASSIGNMENT,
ASSIGNMENT_DETAILS = p.ASSIGNMENT_DETAILS,
VEHICLE = p.VEHICLE,
EQUIPMENT = p.EQUIPMENT,
SHIFT = p.SHIFT,
START_DATE = p.START_DATE,
END_DATE = p.END_DATE,
LOCATION = p.LOCATION,
GEO_LOCATION = p.GEO_LOCATION,
CLIENT = p.CLIENT,
ASSIGNED_BY = p.ASSIGNED_BY,
STATUS = p.STATUS,
CHECKED_BY_AT = p.CHECKED_BY_AT,
CHECKED_BY = p.CHECKED_BY,
COMPLETION_NOTES = p.COMPLETION_NOTES,
EMPLOYEE_COMPLETED = p.EMPLOYEE_COMPLETED,
EMPLOYEE_COMPLETED_AT = p.EMPLOYEE_COMPLETED_AT,
EMPLOYEE_FEEDBACK = p.EMPLOYEE_FEEDBACK,
DATE_CREATED = p.DATE_CREATED,
CREATED_BY = p.CREATED_BY,
CREATED_SOURCE = p.CREATED_SOURCE,
WORK_ASSIGNMENTS_LAST_MODIFIED = p.WORK_ASSIGNMENTS_LAST_MODIFIED ?? p.last_modified ?? DateTime.UtcNow
            }).ToList()
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(payload),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/work-assignments/update/",
            content);

        string responseContent = await response.Content.ReadAsStringAsync();

        // Failure message carries the status name and body.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Work assignments upload failed: {response.StatusCode} - {responseContent}");
    }

    // RESET

    public async Task ResetAssignmentClientsSyncAsync(List<AssignmentClientSyncReset> records)
    {
        // Posts AssignmentClientSyncReset rows as a bare array.
        var content = new StringContent(
            JsonConvert.SerializeObject(records),
            Encoding.UTF8,
            "application/json");

        string url = $"{_baseApiUrl.TrimEnd('/')}/reset-sync/assignment-clients/";
        var response = await _httpClient.PostAsync(url, content);
        string responseContent = await response.Content.ReadAsStringAsync();

        // Throws a plain Exception rather than HttpRequestException, so a caller catching only
        // HttpRequestException will not catch it.
        if (!response.IsSuccessStatusCode)
            throw new Exception(
                $"Assignment clients reset failed: {response.StatusCode} - {responseContent}");
    }

    public async Task ResetWorkAssignmentsSyncAsync(List<WorkAssignmentSyncReset> records)
    {
        // Posts WorkAssignmentSyncReset rows as a bare array.
        var content = new StringContent(
            JsonConvert.SerializeObject(records),
            Encoding.UTF8,
            "application/json");

        string url = $"{_baseApiUrl.TrimEnd('/')}/reset-sync/work-assignments/";
        var response = await _httpClient.PostAsync(url, content);
        string responseContent = await response.Content.ReadAsStringAsync();

        // Also throws a plain Exception on failure.
        if (!response.IsSuccessStatusCode)
            throw new Exception(
                $"Work assignments reset failed: {response.StatusCode} - {responseContent}");
    }

    // DELETE

    public async Task DeleteAssignmentClientAsync(
        string companyKey, string divisionKey, int? melreriaId)
    {
        // Keyed by company, division and Melreria_id; a null id is sent as JSON null.
        var content = new StringContent(
            JsonConvert.SerializeObject(new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                Melreria_id = melreriaId
            }),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/delete/assignment-client/",
            content);

        // A 404 counts as already deleted; the body is never read.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return;

        response.EnsureSuccessStatusCode();
    }



    // DELETE mutations

    public async Task DeleteWorkAssignmentAsync(
        string companyKey, string divisionKey, int? melreriaId)
    {
        // Same three keys, posted to delete/work-assignment/.
        var content = new StringContent(
            JsonConvert.SerializeObject(new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                Melreria_id = melreriaId
            }),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/delete/work-assignment/",
            content);

        // A 404 counts as done.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return;

        response.EnsureSuccessStatusCode();
    }

    public async Task<List<DeletedAssignmentClient>> GetDeletedAssignmentClientsAsync(
        string companyKey, string divisionKey)
    {
        // Reads deleted assignment clients for the division; 404 gives an empty list before the
        // body is read.
        var content = new StringContent(
            JsonConvert.SerializeObject(new { CompanyKey = companyKey, DivisionKey = divisionKey }),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/assignment-clients/deleted/",
            content);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<DeletedAssignmentClient>();

        response.EnsureSuccessStatusCode();

        // ?? turns a JSON null body into an empty list.
        return JsonConvert.DeserializeObject<List<DeletedAssignmentClient>>(
            await response.Content.ReadAsStringAsync())
            ?? new List<DeletedAssignmentClient>();
    }

    public async Task<List<DeletedWorkAssignment>> GetDeletedWorkAssignmentsAsync(
        string companyKey, string divisionKey)
    {
        // Reads deleted work assignments with the same 404 and null handling.
        var content = new StringContent(
            JsonConvert.SerializeObject(new { CompanyKey = companyKey, DivisionKey = divisionKey }),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/work-assignments/deleted/",
            content);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<DeletedWorkAssignment>();

        response.EnsureSuccessStatusCode();

        return JsonConvert.DeserializeObject<List<DeletedWorkAssignment>>(
            await response.Content.ReadAsStringAsync())
            ?? new List<DeletedWorkAssignment>();
    }

    public async Task DeleteDeletedAssignmentClientAsync(
        string companyKey, string divisionKey, int? melreriaId)
    {
        // Removes a deleted-client entry by company, division and Melreria_id.
        var content = new StringContent(
            JsonConvert.SerializeObject(new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                Melreria_id = melreriaId
            }),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/delete-deleted-assignment-client/",
            content);

        // Unlike the leave, notice and suggestion delete-deleted calls, a 404 here returns
        // normally.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return;

        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteDeletedWorkAssignmentAsync(
        string companyKey, string divisionKey, int? melreriaId)
    {
        // Same three keys, for the deleted work-assignment list.
        var content = new StringContent(
            JsonConvert.SerializeObject(new
            {
                CompanyKey = companyKey,
                DivisionKey = divisionKey,
                Melreria_id = melreriaId
            }),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/delete-deleted-work-assignment/",
            content);

        // A 404 returns normally here as well.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return;

        response.EnsureSuccessStatusCode();
    }

    // UPDATE Sync (Melreria → Mobile App)

    public async Task UpdateAssignmentStatusAsync(List<AssignmentStatus> records)
    {
        // Projects each status row under assignment_statuses; a null
        // ASSIGNMENT_STATUS_LAST_MODIFIED becomes DateTime.UtcNow, and null fields go out as JSON
        // null.
        var payload = new
        {
            assignment_statuses = records.Select(p => new
            {
ID = p.ID,
CompanyKey = p.CompanyKey,
DivisionKey = p.DivisionKey,
ASSIGNMENT_STATUS = p.ASSIGNMENT_STATUS,
IS_OPEN = p.IS_OPEN,
IS_COMPLETED = p.IS_COMPLETED,
IS_CANCELLED = p.IS_CANCELLED,
DEFAULT_STATUS = p.DEFAULT_STATUS,
DISPLAY_ORDER = p.DISPLAY_ORDER,
ASSIGNMENT_STATUS_LAST_MODIFIED = p.ASSIGNMENT_STATUS_LAST_MODIFIED ?? DateTime.UtcNow
            }).ToList()
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/assignment-status/update/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        // Failure throws with the status name and body.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Assignment status upload failed: {response.StatusCode} - {responseContent}");
    }

    public async Task UpdateAssignmentTypesAsync(List<AssignmentType> records)
    {
        // Projects each assignment type with its SHOW_ flags; a null ASSIGNMENT_TYPE_LAST_MODIFIED
        // becomes DateTime.UtcNow.
        var payload = new
        {
            assignment_types = records.Select(p => new
            {
ID = p.ID,
CompanyKey = p.CompanyKey,
DivisionKey = p.DivisionKey,
ASSIGNMENT_TYPE = p.ASSIGNMENT_TYPE,
SHOW_EQUIPMENT = p.SHOW_EQUIPMENT,
SHOW_VEHICLE = p.SHOW_VEHICLE,
SHOW_SHIFT = p.SHOW_SHIFT,
SHOW_END_DATE = p.SHOW_END_DATE,
SHOW_LOCATION = p.SHOW_LOCATION,
SHOW_GEO_LOCATION = p.SHOW_GEO_LOCATION,
SHOW_CLIENT = p.SHOW_CLIENT,
SHOW_EMPLOYEE_COMPLETED = p.SHOW_EMPLOYEE_COMPLETED,
SHOW_EMPLOYEE_COMPLETED_AT = p.SHOW_EMPLOYEE_COMPLETED_AT,
SHOW_EMPLOYEE_FEEDBACK = p.SHOW_EMPLOYEE_FEEDBACK,
ACTIVE = p.ACTIVE,
DEFAULT_STATUS = p.DEFAULT_STATUS,
DISPLAY_ORDER = p.DISPLAY_ORDER,
ASSIGNMENT_TYPE_LAST_MODIFIED = p.ASSIGNMENT_TYPE_LAST_MODIFIED ?? DateTime.UtcNow
            }).ToList()
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/assignment-types/update/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Assignment types upload failed: {response.StatusCode} - {responseContent}");
    }

    public async Task UpdateAssignmentVehiclesAsync(List<AssignmentVehicle> records)
    {
        // Projects each vehicle row; a null ASSIGNMENT_VEHICLE_LAST_MODIFIED becomes
        // DateTime.UtcNow.
        var payload = new
        {
            assignment_vehicles = records.Select(p => new
            {
ID = p.ID,
CompanyKey = p.CompanyKey,
DivisionKey = p.DivisionKey,
VEHICLE_REG = p.VEHICLE_REG,
VEHICLE_TYPE = p.VEHICLE_TYPE,
VEHICLE_DESC = p.VEHICLE_DESC,
ACTIVE = p.ACTIVE,
ASSIGNMENT_VEHICLE_LAST_MODIFIED = p.ASSIGNMENT_VEHICLE_LAST_MODIFIED ?? DateTime.UtcNow
            }).ToList()
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/assignment-vehicles/update/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Assignment vehicles upload failed: {response.StatusCode} - {responseContent}");
    }

    // Melreria → cloud DELETE

    public async Task DeleteAssignmentStatusAsync(string companyKey, string divisionKey, int? melreriaId)
    {
        // Keyed by company, division and Melreria_id; a 404 counts as done.
        var content = new StringContent(
            JsonConvert.SerializeObject(new { CompanyKey = companyKey, DivisionKey = divisionKey, Melreria_id = melreriaId }),
            Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/delete/assignment-status/", content);

        if (response.StatusCode == HttpStatusCode.NotFound) return;
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteAssignmentTypeAsync(string companyKey, string divisionKey, int? melreriaId)
    {
        // Same three keys, posted to delete/assignment-type/.
        var content = new StringContent(
            JsonConvert.SerializeObject(new { CompanyKey = companyKey, DivisionKey = divisionKey, Melreria_id = melreriaId }),
            Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/delete/assignment-type/", content);

        if (response.StatusCode == HttpStatusCode.NotFound) return;
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteAssignmentVehicleAsync(string companyKey, string divisionKey, int? melreriaId)
    {
        // Same three keys, posted to delete/assignment-vehicle/.
        var content = new StringContent(
            JsonConvert.SerializeObject(new { CompanyKey = companyKey, DivisionKey = divisionKey, Melreria_id = melreriaId }),
            Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/delete/assignment-vehicle/", content);

        if (response.StatusCode == HttpStatusCode.NotFound) return;
        response.EnsureSuccessStatusCode();
    }


    /// <summary>
    /// Sends goal grades. Each row's Melreria_id is the first non-null of ID, Melreria_id and
    /// API_ID.
    /// </summary>
    public async Task UpdateEmployeeGoalGradesAsync(List<EmployeeGoalGrade> records)
    {
        // The Where runs after projection, so a row whose three ids are all null is dropped.
        // Example: ID and Melreria_id null with API_ID 9 is sent with Melreria_id 9; all three
        // null is not sent.
        var payload = new
        {
            employee_goal_grades = records
                .Select(p => new
                {
                    Melreria_id = p.ID ?? p.Melreria_id ?? p.API_ID,
                    CompanyKey = p.CompanyKey,
                    DivisionKey = p.DivisionKey,
                    GRADE = p.GRADE,
                    DESC = p.DESC,
                    GOAL_GRADES_LAST_MODIFIED = p.GOAL_GRADES_LAST_MODIFIED ?? DateTime.UtcNow
                })
                .Where(x => x.Melreria_id.HasValue)
                .ToList()
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/employee-goal-grades/update/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        // Failure throws with the status name and body.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Employee goal grades upload failed: {response.StatusCode} - {responseContent}");
    }


    // GET — unsynced goal categories from cloud
    public async Task<List<GoalCategory>> GetUnsyncedGoalCategoriesAsync(
        string companyKey, string divisionKey, string syncmode)
    {
        // Reads goal categories under Mode; the reply is an object, not a bare list.
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncmode
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(request),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/goal-categories/get/",
            content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<GoalCategory>();

        response.EnsureSuccessStatusCode();

        // The list comes from goal_categories; a JSON null body or a null list gives an empty
        // list.
        var parsed = JsonConvert.DeserializeObject<GoalCategoriesResponse>(responseContent);
        return parsed?.goal_categories ?? new List<GoalCategory>();
    }

    // UPDATE — push goal category changes to cloud
    public async Task UpdateGoalCategoriesAsync(List<GoalCategory> categories)
    {
        // Sends the categories unchanged under goal_categories; null properties are written as
        // JSON null.
        var payload = new { goal_categories = categories };

        var content = new StringContent(
            JsonConvert.SerializeObject(payload),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/goal-categories/update/",
            content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Goal category upload failed: {response.StatusCode} - {responseContent}");
        }
    }

    // GET — unsynced goal types from cloud
    public async Task<List<GoalType>> GetUnsyncedGoalTypesAsync(
        string companyKey, string divisionKey, string syncmode)
    {
        // Reads goal types under Mode from a wrapping object.
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Mode = syncmode
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(request),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/goal-types/get/",
            content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<GoalType>();

        response.EnsureSuccessStatusCode();

        // The list comes from goal_types, with the same empty-list fallbacks.
        var parsed = JsonConvert.DeserializeObject<GoalTypesResponse>(responseContent);
        return parsed?.goal_types ?? new List<GoalType>();
    }

    // UPDATE — push goal type changes to cloud
    public async Task UpdateGoalTypesAsync(List<GoalType> goalTypes)
    {
        // Sends the goal types unchanged under goal_types.
        var payload = new { goal_types = goalTypes };

        var content = new StringContent(
            JsonConvert.SerializeObject(payload),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/goal-types/update/",
            content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Goal type upload failed: {response.StatusCode} - {responseContent}");
        }
    }



    // GET - deleted employee goals visible from cloud (DeletedEmployeeGoals mirror table)
    public async Task<List<DeletedEmployeeGoal>> GetDeletedEmployeeGoalsAsync(string companyKey, string divisionKey)
    {
        // Reads deleted employee goals from a RecordsResponse envelope; 404 gives an empty list.
        var request = new { CompanyKey = companyKey, DivisionKey = divisionKey };

        var content = new StringContent(
            JsonConvert.SerializeObject(request),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/deleted-employee-goals/get/",
            content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<DeletedEmployeeGoal>();

        response.EnsureSuccessStatusCode();

        // Only records is used; success and count are ignored.
        var parsed = JsonConvert.DeserializeObject<RecordsResponse<DeletedEmployeeGoal>>(responseContent);
        return parsed?.records ?? new List<DeletedEmployeeGoal>();
    }

    // DELETE - remove a specific deleted employee goal from the cloud visibility table
    public async Task DeleteDeletedEmployeeGoalAsync(string companyKey, string divisionKey, int? employeeGoalId, int? apiId)
    {
        // Keyed by company, division, EmployeeGoalId and ApiId; null ids are sent as JSON null.
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            EmployeeGoalId = employeeGoalId,
            ApiId = apiId
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(request),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/deleted-employee-goals/delete/",
            content);

        // A 404 returns normally.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return;

        response.EnsureSuccessStatusCode();
    }


    // GET - deleted goal types visible from cloud
    public async Task<List<DeletedGoalType>> GetDeletedGoalTypesAsync(string companyKey, string divisionKey)
    {
        // Reads deleted goal types from a RecordsResponse envelope.
        var request = new { CompanyKey = companyKey, DivisionKey = divisionKey };

        var content = new StringContent(
            JsonConvert.SerializeObject(request),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/deleted-goal-types/get/",
            content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<DeletedGoalType>();

        response.EnsureSuccessStatusCode();

        var parsed = JsonConvert.DeserializeObject<RecordsResponse<DeletedGoalType>>(responseContent);
        return parsed?.records ?? new List<DeletedGoalType>();
    }

    // DELETE - remove a deleted goal type from the cloud visibility table
    public async Task DeleteDeletedGoalTypeAsync(string companyKey, string divisionKey, int? melreriaId, int? apiId)
    {
        // Keyed by company, division, Melreria_id and ApiId.
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Melreria_id = melreriaId,
            ApiId = apiId
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(request),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/deleted-goal-types/delete/",
            content);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return;

        response.EnsureSuccessStatusCode();
    }

    // GET - deleted goal categories visible from cloud
    public async Task<List<DeletedGoalCategory>> GetDeletedGoalCategoriesAsync(string companyKey, string divisionKey)
    {
        // Reads deleted goal categories from a RecordsResponse envelope.
        var request = new { CompanyKey = companyKey, DivisionKey = divisionKey };

        var content = new StringContent(
            JsonConvert.SerializeObject(request),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/deleted-goal-categories/get/",
            content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<DeletedGoalCategory>();

        response.EnsureSuccessStatusCode();

        var parsed = JsonConvert.DeserializeObject<RecordsResponse<DeletedGoalCategory>>(responseContent);
        return parsed?.records ?? new List<DeletedGoalCategory>();
    }

    // DELETE - remove a deleted goal category from the cloud visibility table
    public async Task DeleteDeletedGoalCategoryAsync(string companyKey, string divisionKey, int? melreriaId, int? apiId)
    {
        // Same four keys as the deleted goal-type removal.
        var request = new
        {
            CompanyKey = companyKey,
            DivisionKey = divisionKey,
            Melreria_id = melreriaId,
            ApiId = apiId
        };

        var content = new StringContent(
            JsonConvert.SerializeObject(request),
            Encoding.UTF8,
            "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/deleted-goal-categories/delete/",
            content);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return;

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Keyed by company, division and Melreria_id; a 404 counts as done.
    /// </summary>
    public async Task DeleteGoalTypeAsync(string companyKey, string divisionKey, int? melreriaId)
    {
        var content = new StringContent(
            JsonConvert.SerializeObject(new { CompanyKey = companyKey, DivisionKey = divisionKey, Melreria_id = melreriaId }),
            Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/delete/goal-type/", content);

        if (response.StatusCode == HttpStatusCode.NotFound) return;
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same three keys, posted to delete/goal-category/.
    /// </summary>
    public async Task DeleteGoalCategoryAsync(string companyKey, string divisionKey, int? melreriaId)
    {
        var content = new StringContent(
            JsonConvert.SerializeObject(new { CompanyKey = companyKey, DivisionKey = divisionKey, Melreria_id = melreriaId }),
            Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/delete/goal-category/", content);

        if (response.StatusCode == HttpStatusCode.NotFound) return;
        response.EnsureSuccessStatusCode();
    }

    public async Task ResetGoalCategoriesAsync(string companyKey, string divisionKey)
    {
        // Sends only company and division to goal-categories/reset-sync/; failure throws with the
        // status name and body.
        var request = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/goal-categories/reset-sync/", content);
        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Goal category reset failed: {response.StatusCode} - {responseContent}");
    }

    public async Task ResetGoalTypesAsync(string companyKey, string divisionKey)
    {
        // Same request, posted to goal-types/reset-sync/.
        var request = new { CompanyKey = companyKey, DivisionKey = divisionKey };
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync(
            $"{_baseApiUrl.TrimEnd('/')}/goal-types/reset-sync/", content);
        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Goal type reset failed: {response.StatusCode} - {responseContent}");
    }

    // ── Calls of the direct posting run and the Melreria-file upload ─────────

    /// <summary>
    /// The server's current date and time, as the text it sends (surrounding quotes removed).
    /// </summary>
    public async Task<string?> GetCurrentDateTimeAsync()
    {
        // The request body is an empty JSON object; no company or division is sent.
        var content = new StringContent("{}", Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/current-datetime/", content);

        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"current-datetime/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }

        // The reply is not parsed as JSON: Trim drops surrounding whitespace and Trim('"') the
        // quotes, so a body of "\"10:00:00\"\n" gives 10:00:00, while any escapes inside stay as
        // written.
        return responseContent.Trim().Trim('"');
    }

    /// <summary>
    /// Uploads benefit postings through benefit-postings/update/ in batches of batchSize. When
    /// onlyTheseKeys is set, only rows whose keyMatcher key is in it are sent.
    /// </summary>
    public Task<BulkUpsertResult?> BulkUpsertBenefitPostingsAsync(List<BenefitPostingOnlineDto> rows, int batchSize, CancellationToken cancellationToken, HashSet<string>? onlyTheseKeys, Func<BenefitPostingOnlineDto, string> keyMatcher)
        => BulkUpsertAsync(rows, batchSize, cancellationToken, onlyTheseKeys, keyMatcher, UpdateBenefitPostingsAsync);

    /// <summary>
    /// Uploads tran postings through tran/update/, batched and filtered like the benefit upload.
    /// </summary>
    public Task<BulkUpsertResult?> BulkUpsertTransactionsAsync(List<TranPostingOnlineDto> rows, int batchSize, CancellationToken cancellationToken, HashSet<string>? onlyTheseKeys, Func<TranPostingOnlineDto, string> keyMatcher)
        => BulkUpsertAsync(rows, batchSize, cancellationToken, onlyTheseKeys, keyMatcher, UpdateTranAsync);

    /// <summary>
    /// The update endpoints report no counts of their own, so every row sent counts as upserted;
    /// a failed batch throws and leaves the retry to the caller.
    /// </summary>
    private static async Task<BulkUpsertResult?> BulkUpsertAsync<T>(List<T> rows, int batchSize, CancellationToken cancellationToken, HashSet<string>? onlyTheseKeys, Func<T, string> keyMatcher, Func<List<T>, Task> send)
    {
        // Counts rows only as batches succeed; SyncCallMade is set only after a send returns.
        var result = new BulkUpsertResult();
        // Filtering and chunking run lazily; Chunk throws ArgumentOutOfRangeException when
        // batchSize < 1. Example: 2,500 matching rows with batchSize 1,000 give batches of 1,000,
        // 1,000 and 500 and Upserted 2,500; with no matching rows no request is made and Upserted
        // stays 0.
        foreach (var batch in rows.Where(r => onlyTheseKeys == null || onlyTheseKeys.Contains(keyMatcher(r))).Chunk(batchSize))
        {
            // Cancellation is checked only between batches; the send delegates take no token, so a
            // batch already posting runs to its end.
            cancellationToken.ThrowIfCancellationRequested();
            // A failure in a later batch throws with earlier batches already sent, and the partial
            // result is lost with the exception.
            await send(batch.ToList());
            result.SyncCallMade = true;
            result.Upserted += batch.Length;
        }
        // Both counts carry the same number of rows sent.
        result.SyncRowsUpserted = result.Upserted;
        return result;
    }

    /// <summary>
    /// Sends a benefit posting deleted on the desktop to delete/benefit-posting/.
    /// </summary>
    public Task DeleteBenefitPostingAsync(DeletedRecord record) => DeleteBenefitPostingAsync(new BenefitPostingDeleteRequest
    {
        CompanyKey = record.CompanyKey,
        DivisionKey = record.DivisionKey,
        EmployeeKey = record.EmployeeKey,
        NUM = record.Num,
        YEARZ = record.Yearz,
        MONTHZ = record.Monthz,
        CODE = record.Code
    });

    /// <summary>
    /// Sends a tran posting deleted on the desktop to delete/tran/.
    /// </summary>
    public Task DeleteTransactionAsync(DeletedRecord record) => DeleteTranAsync(new TranDeleteRequest
    {
        CompanyKey = record.CompanyKey,
        DivisionKey = record.DivisionKey,
        EmployeeKey = record.EmployeeKey,
        NUM = record.Num,
        YEARZ = record.Yearz,
        MONTHZ = record.Monthz,
        CODE = record.Code
    });

    /// <summary>
    /// Benefit postings deleted online in any division of the company (no DivisionKey sent).
    /// </summary>
    public Task<List<DeletedBenefitPostingDto>> GetBenefitPostingDeletionsAsync(string? companyKey)
        => GetDeletedBenefitPostingsAsync(companyKey, null);

    /// <summary>
    /// Tran postings deleted online in any division of the company (no DivisionKey sent).
    /// </summary>
    public Task<List<DeletedTranDto>> GetTranPostingDeletionsAsync(string? companyKey)
        => GetDeletedTranAsync(companyKey, null);

    /// <summary>
    /// Posting resets requested online for the company. A 404 gives an empty list.
    /// </summary>
    public Task<List<PostingResetDto>> GetPostingResetsAsync(string? companyKey, CancellationToken ct)
        => PostForListAsync<PostingResetDto>("posting-resets/get/", new { CompanyKey = companyKey }, ct);

    /// <summary>
    /// The online benefit postings of the company with this online id: all of them when since is
    /// null, else those changed since then; divisionId null means every division. A 404 gives an
    /// empty list.
    /// </summary>
    public Task<List<BenefitPostings>> GetBenefitPostingsAsync(int companyId, string? since, int? divisionId, CancellationToken ct)
        => PostForListAsync<BenefitPostings>("benefit-postings/get/", new { CompanyId = companyId, Since = since, DivisionId = divisionId }, ct);

    /// <summary>
    /// The online tran postings, chosen like GetBenefitPostingsAsync.
    /// </summary>
    public Task<List<TranPostings>> GetTransactionsAsync(int companyId, string? since, int? divisionId, CancellationToken ct)
        => PostForListAsync<TranPostings>("tran/get/", new { CompanyId = companyId, Since = since, DivisionId = divisionId }, ct);

    /// <summary>
    /// Posts the request and reads the list it answers: a 404 gives an empty list, any other
    /// failure throws.
    /// </summary>
    private async Task<List<T>> PostForListAsync<T>(string path, object request, CancellationToken ct)
    {
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        // The token is passed to PostAsync, so cancellation can abort the request itself.
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/{path}", content, ct);

        // The body is read before the 404 check and discarded on a 404.
        string responseContent = await response.Content.ReadAsStringAsync(ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new List<T>();

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{path} failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        }

        // A JSON null body gives an empty list.
        return JsonConvert.DeserializeObject<List<T>>(responseContent) ?? new List<T>();
    }

    /// <summary>
    /// Sends Melreria TrMaster rows under "Tran" with the run's time and token, and returns the
    /// number of rows the service reports synced (0 when it reports none).
    /// </summary>
    public async Task<int> ReceiveTranAsync(List<TranMasterSyncDto> records, string syncDateTime, string syncToken)
    {
        // Keys are SyncDateTime, SyncToken and Tran; with no NullValueHandling, null fields in the
        // rows are written as JSON null.
        var json = JsonConvert.SerializeObject(new { SyncDateTime = syncDateTime, SyncToken = syncToken, Tran = records });
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/receive-tran/", content);
        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"receive-tran/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
        // Only count is read from the envelope; a JSON null body or a missing count gives 0.
        return JsonConvert.DeserializeObject<RecordsResponse<object>>(responseContent)?.count ?? 0;
    }

    /// <summary>
    /// Uploads transactions deleted in the Melreria files, sent as a bare array.
    /// </summary>
    public async Task UploadDeletedTranAsync(List<DeletedTranDto> records)
    {
        // Posts the rows as a bare array; failure throws with the path, status and body.
        var content = new StringContent(JsonConvert.SerializeObject(records), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/deleted-tran/upload/", content);
        string responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"deleted-tran/upload/ failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
    }

    /// <summary>
    /// Sends the number of working days of one division's period.
    /// </summary>
    public async Task UpdateWorkingDaysAsync(string companyKey, string divisionKey, int yearz, int monthz, int workingDays)
    {
        // Period keys here are YEARZ and MONTHZ, unlike the Yearx and Period keys of the period
        // deletes; failure throws without the body.
        var request = new { CompanyKey = companyKey, DivisionKey = divisionKey, YEARZ = yearz, MONTHZ = monthz, WorkingDays = workingDays };
        var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_baseApiUrl.TrimEnd('/')}/working-days/update/", content);
        response.EnsureSuccessStatusCode();
    }
}
