/*
 * Wraps one HttpClient for all calls to the server's web API and download hosts. Form posts, JSON
 * GETs and multipart uploads work the same way: an optional password goes into the X-Launcher-Pass
 * header, and the reply body goes through ParseResponse, which returns a JToken or throws
 * HttpRequestException. Chat calls add the login to their fields or query themselves. GetFileAsync
 * instead returns the raw response once the headers arrive, so callers can stream large files and
 * resume from an offset. The instance owns the HttpClient and must be disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SybeMex.Launcher.Services
{
    internal sealed class ApiClient : IDisposable
    {
        private readonly HttpClient _http;

        public ApiClient()
        {
            // This setting is process-wide, so it applies to every ServicePoint, not just this
            // client, and it allows TLS 1.2 only.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = true
            };
            // With ResponseHeadersRead, SendAsync returns at the headers, so in GetFileAsync this
            // 90-second limit does not cover reading the body.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(90) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("SybeMex-Launcher/2.0.0");
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Hosts from which every request URL below is built: the portal's own unless the
        /// LAUNCHER_SITE_BASE or LAUNCHER_DOWNLOAD_BASE environment variable names another. The
        /// client files, the manifest and the updates all come from the download host.
        /// </summary>
        public static string SiteBase { get { return Environment.GetEnvironmentVariable("LAUNCHER_SITE_BASE") ?? "https://portal.example"; } }
        public static string GameCdnBase { get { return UpdateBase + "/games/wotlk/client"; } }
        public static string GameManifestUrl { get { return UpdateBase + "/games/wotlk/manifest.json"; } }
        public static string UpdateBase { get { return Environment.GetEnvironmentVariable("LAUNCHER_DOWNLOAD_BASE") ?? "https://downloader.portal.example"; } }

        public Task<JToken> PostAppAsync(IDictionary<string, string> fields, CancellationToken token = default(CancellationToken))
        {
            return PostFormAsync(SiteBase + "/api/launcher/app", fields, null, token);
        }

        public Task<JToken> PostChatAsync(string path, IDictionary<string, string> fields, string login, string password, CancellationToken token = default(CancellationToken))
        {
            // Copies the fields so that adding the login never changes the caller's dictionary; an
            // existing login key is overwritten.
            var values = new Dictionary<string, string>(fields);
            values["login"] = login;
            return PostFormAsync(SiteBase + path, values, password, token);
        }

        public Task<JToken> GetChatAsync(string path, IDictionary<string, string> query, string login, string password, CancellationToken token = default(CancellationToken))
        {
            var values = new Dictionary<string, string>(query);
            values["login"] = login;
            // ToQuery always starts with "?", so path must not already contain a query string.
            string url = SiteBase + path + ToQuery(values);
            return GetJsonAsync(url, password, token);
        }

        public async Task<JToken> GetGameManifestAsync(CancellationToken token = default(CancellationToken))
        {
            return await GetJsonAsync(GameManifestUrl, null, token).ConfigureAwait(false);
        }

        public async Task<JToken> GetChatGifsAsync(string query, int limit, CancellationToken token = default(CancellationToken))
        {
            // For example, query "a b" with limit 20 gives ?q=a%20b&limit=20; a null query is sent
            // as an empty q.
            return await GetJsonAsync(SiteBase + "/chat/api/gifs" + ToQuery(new Dictionary<string, string> {
                { "q", query ?? "" }, { "limit", limit.ToString() }
            }), null, token).ConfigureAwait(false);
        }

        public async Task<JToken> UploadChatAttachmentAsync(string path, int threadId, string filePath, string login, string password, CancellationToken token = default(CancellationToken))
        {
            // The file is streamed from disk rather than loaded into memory; the request, content
            // and stream stay open until the response body has been read.
            using (var request = new HttpRequestMessage(HttpMethod.Post, SiteBase + path))
            using (var content = new MultipartFormDataContent())
            using (var stream = File.OpenRead(filePath))
            {
                content.Add(new StringContent(threadId.ToString()), "thread_id");
                content.Add(new StringContent(login ?? ""), "login");
                var file = new StreamContent(stream);
                file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Add(file, "file", Path.GetFileName(filePath));
                request.Content = content;
                // Only the multipart fields and this header carry credentials; the header is left
                // out when the password is null or empty.
                if (!string.IsNullOrEmpty(password)) request.Headers.Add("X-Launcher-Pass", password);
                using (var response = await _http.SendAsync(request, token).ConfigureAwait(false))
                {
                    return ParseResponse(await response.Content.ReadAsStringAsync().ConfigureAwait(false), response.StatusCode);
                }
            }
        }

        public async Task<JToken> GetUpdateAsync(CancellationToken token = default(CancellationToken))
        {
            return await GetJsonAsync(UpdateBase + "/launcher/latest.json", null, token).ConfigureAwait(false);
        }

        public async Task<HttpResponseMessage> GetFileAsync(string url, long offset, CancellationToken token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // A positive offset asks for the bytes from that offset to the end; for example,
            // offset 1048576 sends Range: bytes=1048576-.
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            // A 416 reply to a range request is returned instead of thrown, so the caller can
            // handle it; the caller owns and must dispose every returned response.
            if (offset > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                return response;
            }
            // Any other non-success status throws. A 200 after a range request means the server
            // sent the whole file instead of part of it, and only the status code tells these two
            // cases apart.
            response.EnsureSuccessStatusCode();
            return response;
        }

        private async Task<JToken> PostFormAsync(string url, IDictionary<string, string> fields, string password, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // Fields are sent URL-encoded in the body; a null password leaves the header out.
                request.Content = new FormUrlEncodedContent(fields);
                if (!string.IsNullOrEmpty(password)) request.Headers.Add("X-Launcher-Pass", password);
                using (var response = await _http.SendAsync(request, token).ConfigureAwait(false))
                {
                    return ParseResponse(await response.Content.ReadAsStringAsync().ConfigureAwait(false), response.StatusCode);
                }
            }
        }

        private async Task<JToken> GetJsonAsync(string url, string password, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (!string.IsNullOrEmpty(password)) request.Headers.Add("X-Launcher-Pass", password);
                using (var response = await _http.SendAsync(request, token).ConfigureAwait(false))
                {
                    return ParseResponse(await response.Content.ReadAsStringAsync().ConfigureAwait(false), response.StatusCode);
                }
            }
        }

        private static JToken ParseResponse(string body, HttpStatusCode status)
        {
            JToken parsed;
            // Parsing comes first, so an empty or non-JSON body always throws with the status code
            // in the message, whatever the status is.
            try { parsed = JToken.Parse(body); }
            catch { throw new HttpRequestException("Сервер вернул не JSON (" + (int)status + ")."); }
            // A 429 always throws, even when its body is valid JSON.
            if (status == (HttpStatusCode)429) throw new HttpRequestException("Слишком много запросов. Повторите попытку позже.");
            var obj = parsed as JObject;
            // An error status with a JSON object body is returned, not thrown, with two fields
            // added; for example, 401 with {"error":"x"} returns
            // {"error":"x","ok":false,"httpStatus":401}.
            if (obj != null && (int)status >= 400)
            {
                obj["ok"] = false;
                obj["httpStatus"] = (int)status;
                return obj;
            }
            // An array or scalar body with a status of 400 or above throws; below 400, any parsed
            // body is returned unchanged.
            if ((int)status >= 400) throw new HttpRequestException("Ошибка HTTP " + (int)status + ".");
            return parsed;
        }

        private static string ToQuery(IDictionary<string, string> values)
        {
            var parts = new List<string>();
            foreach (var pair in values)
            {
                // Keys and values are percent-encoded and a null value becomes empty; an empty
                // dictionary gives just "?".
                parts.Add(Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value ?? ""));
            }
            return "?" + string.Join("&", parts);
        }

        /// <summary>
        /// Disposing the client also disposes the handler created in the constructor.
        /// </summary>
        public void Dispose() { _http.Dispose(); }
    }
}
