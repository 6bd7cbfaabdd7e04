using System.Diagnostics;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace NorreRio.Services
{
    /// <summary>
    /// Client of the SQL bridge (CommonData.LocalUri + "/querysql..."), which runs what it is sent
    /// on the production database and answers with a JSON array of rows.
    /// </summary>
    public static class ApiHelper
    {
        private static readonly HttpClient Http = new();

        /// <summary>
        /// Posts the query as JSON (SQL text as a JSON string, a payload object as it is) and
        /// reads the rows as List&lt;T&gt;. Null when the call fails; the trace then carries the
        /// status, and the whole error body only with writeFullError.
        /// </summary>
        public static async Task<List<T>?> QueryAsync<T>(string url, object query, bool writeFullError = false)
        {
            try
            {
                using var content = new StringContent(JsonConvert.SerializeObject(query), Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync(url, content);
                var body = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                    return JsonConvert.DeserializeObject<List<T>>(body);

                Trace.TraceError($"{url}: HTTP {(int)response.StatusCode}" + (writeFullError ? $" {body}" : ""));
                return null;
            }
            catch (HttpRequestException ex)
            {
                Trace.TraceError($"{url}: {ex.Message}");
                return null;
            }
        }
    }
}
