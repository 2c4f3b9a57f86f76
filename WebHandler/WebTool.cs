using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace WebHandler
{
    /// <summary>
    /// HTTP helpers for the portal. Every call returns the reply body as text whatever its status,
    /// so callers parse error objects the same way as answers. When no reply arrives at all
    /// (network, SSL, timeout) the result is null, which ChatClass takes as "try the fallback" and
    /// Loc's login_no_response describes. The password goes in the X-Launcher-Pass header, as the
    /// launcher sends it to the same portal.
    /// </summary>
    public static class WebTool
    {
        /// <summary>
        /// Timeouts are set per request through a cancellation token, so the shared client itself
        /// never times out.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Removes a byte-order mark and the white space around it, which some PHP pages print
        /// before the JSON. Null stays null.
        /// </summary>
        public static string SanitizeJsonBody(string body)
        {
            if (body == null) return null;
            return body.Trim().TrimStart('\uFEFF').Trim();
        }

        /// <summary>Form post (application/x-www-form-urlencoded) without a password header.</summary>
        public static Task<string> GetStringFromPOST(string url, Dictionary<string, string> fields, int timeoutSeconds)
            => PostFormToSiteWithToken(url, fields, null, timeoutSeconds);

        public static Task<string> GetStringFromGET(string url, string password, int timeoutSeconds)
            => SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url), password, timeoutSeconds);

        public static Task<string> PostFormToSiteWithToken(string url, Dictionary<string, string> form, string password, int timeoutSeconds)
            => SendAsync(() => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new FormUrlEncodedContent(form ?? new Dictionary<string, string>())
            }, password, timeoutSeconds);

        /// <summary>
        /// Multipart post: the fields first, then the file under the name "file". A file that
        /// cannot be read throws, since no request was made.
        /// </summary>
        public static Task<string> PostFileToSiteWithToken(string url, string filePath, Dictionary<string, string> fields, string password, int timeoutSeconds)
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            return SendAsync(() =>
            {
                var content = new MultipartFormDataContent();
                foreach (var pair in fields ?? new Dictionary<string, string>())
                    content.Add(new StringContent(pair.Value ?? string.Empty), pair.Key);
                var file = new ByteArrayContent(bytes);
                file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Add(file, "file", Path.GetFileName(filePath));
                return new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            }, password, timeoutSeconds);
        }

        private static async Task<string> SendAsync(Func<HttpRequestMessage> create, string password, int timeoutSeconds)
        {
            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
                using (var request = create())
                {
                    if (!string.IsNullOrEmpty(password)) request.Headers.Add("X-Launcher-Pass", password);
                    using (var response = await Http.SendAsync(request, timeout.Token).ConfigureAwait(false))
                        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (HttpRequestException) { return null; }
            catch (OperationCanceledException) { return null; }
        }
    }
}
