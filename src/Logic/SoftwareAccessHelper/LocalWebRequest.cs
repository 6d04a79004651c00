using System;
using System.Net;
using System.Net.Http;

namespace Jaltelio.Common.Logic.SoftwareAccessHelper
{
    /// <summary>
    /// Plain HTTP requests to the company's services.
    /// </summary>
    public static class LocalWebRequest
    {
        /// <summary>
        /// An HTTP GET with a timeout in ms; returns the body and gives the status. A failed
        /// connection throws.
        /// </summary>
        public static string GetRequest(string url, int timeout, out HttpStatusCode status)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) })
            using (var response = client.GetAsync(url).GetAwaiter().GetResult())
            {
                status = response.StatusCode;
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}
