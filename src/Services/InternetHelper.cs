using System;
using System.Net.Http;

namespace NorreRio.Services
{
    public static class InternetHelper
    {
        /// <summary>
        /// True when the Windows connectivity test page answers within the timeout. The call
        /// blocks the caller for at most that long.
        /// </summary>
        public static bool IsInternetAvailable(TimeSpan timeout)
        {
            try
            {
                using var client = new HttpClient { Timeout = timeout };
                using var response = client.Send(new HttpRequestMessage(HttpMethod.Get, "http://www.msftconnecttest.com/connecttest.txt"));
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
