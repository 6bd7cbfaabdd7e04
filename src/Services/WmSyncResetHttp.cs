using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace NorreRio.Services
{
    /// <summary>
    /// The sync service at the appSettings SyncApiBaseUrl, reached with the key SyncApiKey in the
    /// X-Api-Key header. Bodies are JSON; a failed call throws.
    /// </summary>
    public static class WmSyncResetHttp
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        private static string? BaseUrl => AppSettingsManager.GetValue("SyncApiBaseUrl");
        private static string? ApiKey => AppSettingsManager.GetValue("SyncApiKey");

        public static bool IsPullConfigured => !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ApiKey);

        /// <summary>
        /// Posts the keys of a window ("transactions": rows fully synced, "transactions-reset":
        /// resets handled) as a JSON array.
        /// </summary>
        public static Task CallEndpoint(string endpoint, IEnumerable<string> keys) => PostAsync(endpoint, keys);

        internal static async Task<string> PostAsync(string endpoint, object body)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl?.TrimEnd('/')}/{endpoint}")
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("X-Api-Key", ApiKey);
            var response = await HttpClient.SendAsync(request);
            string responseContent = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{endpoint} failed: {(int)response.StatusCode} {response.StatusCode}. Response: {responseContent}");
            return responseContent;
        }
    }
}
