using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace NorreRio.Services
{
    /// <summary>
    /// Finds the employee map of a record sent through the SQL bridge: the employee's row of the
    /// local dbo.PYWEBEMPLOYEE (EmployeeNo, EmployeeKey, ...).
    /// </summary>
    public static class SuggestionSyncMapResolver
    {
        /// <summary>
        /// The local table whose row, found by its key, names the employee when the payload and
        /// the record do not.
        /// </summary>
        public enum AnchorSource
        {
            Suggestion
        }

        public sealed record Resolution(JObject? Employee);

        /// <summary>
        /// Tries the employee number and key of the payload first, then those of the record, a
        /// match by number winning over one by key; failing both, the employee of the anchor row
        /// with key localKey (or autoKey): for suggestions, dbo.SUGGESTIONS by AUTOKEY. Employee
        /// is null when no row is found.
        /// </summary>
        public static async Task<Resolution> ResolveEmployeeMapAsync(JToken? employeeNumber, JToken? payloadEmployeeKey,
            string? employee, string? employeeKey, object? localKey, int? autoKey, AnchorSource anchor)
        {
            object number = (string?)employeeNumber ?? employee ?? (object)DBNull.Value;
            object key = (string?)payloadEmployeeKey ?? employeeKey ?? (object)DBNull.Value;
            var rows = await SqlHelper.QueryAsync<JObject>(@"
SELECT TOP 1 * FROM dbo.PYWEBEMPLOYEE
WHERE EmployeeNo = @number OR EmployeeKey = @key
ORDER BY CASE WHEN EmployeeNo = @number THEN 0 ELSE 1 END;",
                new SqlParameter("@number", number), new SqlParameter("@key", key));

            if (rows.Count == 0 && anchor == AnchorSource.Suggestion && (localKey ?? autoKey) is { } anchorKey)
            {
                rows = await SqlHelper.QueryAsync<JObject>(@"
SELECT TOP 1 py.* FROM dbo.SUGGESTIONS su
JOIN dbo.PYWEBEMPLOYEE py ON su.EMPLOYEE = py.EmployeeNo
WHERE su.AUTOKEY = @key;",
                    new SqlParameter("@key", anchorKey));
            }

            return new Resolution(rows.FirstOrDefault());
        }
    }

    /// <summary>
    /// The values of an employee map that go into a suggestion POST.
    /// </summary>
    public sealed class CapturedMap
    {
        public string CompanyCode { get; private init; } = "";
        public string EmployeeNo { get; private init; } = "";
        public string EmployeeKey { get; private init; } = "";

        public static CapturedMap FromJObject(JObject map) => new()
        {
            CompanyCode = (string?)map["CompanyCode"] ?? "",
            EmployeeNo = (string?)map["EmployeeNo"] ?? "",
            EmployeeKey = (string?)map["EmployeeKey"] ?? ""
        };
    }
}
