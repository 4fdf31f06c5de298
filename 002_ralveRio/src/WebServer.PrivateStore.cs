/*
 * Two small routes of the app platform. POST /lanronor/private-store gives every app a private
 * key/value store in the signed-in account's folder: the calling app is the one whose page made
 * the request (its folder, from the same-origin Referer), and no app can read another's store.
 * GET /lanronor/admin/data feeds the local monitor app with the account's admin data from the
 * connector back end, under the same local-page checks as the monitor's admin actions.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// One megabyte: the most an app's private store file may hold.
        /// </summary>
        private const int PrivateAppStoreFileLimit = 1024 * 1024;

        /// <summary>
        /// Serialises the reads and writes of the private store files.
        /// </summary>
        private static readonly object _privateAppStoreLock = new object();

        private static readonly Regex PrivateAppStoreAppPattern = new Regex(@"\A[a-z0-9._-]{1,64}\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// Answers one private-store operation from the body: "get" (one key, or all values
        /// without a key), "set" (key and value, any JSON) or "delete" (key). 401 before sign-in,
        /// 403 when the calling app cannot be told, 400 for a bad request, 413 when a set would
        /// take the store past PrivateAppStoreFileLimit.
        /// </summary>
        private static async Task HandlePrivateAppStoreAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.Headers["Allow"] = "POST";
                await WriteJsonResponse(context, new { success = false, error = "method_not_allowed" }, 405);
                return;
            }
            if (!UserDataStorage.IsBound)
            {
                await WriteJsonResponse(context, new { success = false, error = "sign_in_required" }, 401);
                return;
            }

            string? app = GetPrivateStoreCallerApp(context.Request);
            if (app == null)
            {
                await WriteJsonResponse(context, new { success = false, error = "app_unknown" }, 403);
                return;
            }

            if (context.Request.ContentLength64 > PrivateAppStoreFileLimit + 4096)
            {
                await WriteJsonResponse(context, new { success = false, error = "store_limit_exceeded" }, 413);
                return;
            }

            JObject body;
            try
            {
                body = await ReadJsonBodyObjectAsync(context);
            }
            catch (JsonException)
            {
                await WriteJsonResponse(context, new { success = false, error = "invalid_json" }, 400);
                return;
            }

            string action = (body.Value<string>("action") ?? "get").Trim().ToLowerInvariant();
            string? key = body.Value<string>("key");
            if (key != null && (key.Length == 0 || key.Length > 256))
            {
                await WriteJsonResponse(context, new { success = false, error = "invalid_key" }, 400);
                return;
            }

            string path = Path.Combine(UserDataStorage.UserRoot, "PrivateStore", app + ".json");
            lock (_privateAppStoreLock)
            {
                JObject store = File.Exists(path) ? JObject.Parse(File.ReadAllText(path, Encoding.UTF8)) : new JObject();
                switch (action)
                {
                    case "get":
                        WriteJson(context, 200, key == null
                            ? (object)new { success = true, app, values = store }
                            : new { success = true, app, key, found = store[key] != null, value = store[key] });
                        return;

                    case "set":
                    case "delete":
                        if (key == null)
                        {
                            WriteJson(context, 400, new { success = false, error = "missing_key" });
                            return;
                        }
                        if (action == "set")
                        {
                            store[key] = body["value"]?.DeepClone() ?? JValue.CreateNull();
                        }
                        else
                        {
                            store.Remove(key);
                        }

                        byte[] bytes = new UTF8Encoding(false).GetBytes(store.ToString(Formatting.None));
                        if (bytes.Length > PrivateAppStoreFileLimit)
                        {
                            WriteJson(context, 413, new { success = false, error = "store_limit_exceeded", limitBytes = PrivateAppStoreFileLimit });
                            return;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        string staging = path + ".tmp";
                        File.WriteAllBytes(staging, bytes);
                        if (File.Exists(path))
                        {
                            File.Replace(staging, path, null);
                        }
                        else
                        {
                            File.Move(staging, path);
                        }
                        WriteJson(context, 200, new { success = true, app, key, sizeBytes = bytes.Length });
                        return;

                    default:
                        WriteJson(context, 400, new { success = false, error = "invalid_action" });
                        return;
                }
            }
        }

        /// <summary>
        /// The app folder of the page that made the request: the first segment of a same-origin
        /// Referer (lower-cased; "shell" for the root page), or null when there is none or it is
        /// not an app name.
        /// </summary>
        private static string? GetPrivateStoreCallerApp(HttpListenerRequest request)
        {
            Uri? referrer = request.UrlReferrer;
            if (referrer == null || request.Url == null ||
                !string.Equals(referrer.GetLeftPart(UriPartial.Authority), request.Url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string folder = referrer.AbsolutePath.TrimStart('/').Split('/')[0].ToLowerInvariant();
            if (folder.Length == 0 || folder == "index.html")
            {
                // The root page is the shell, as the API access gate names it.
                return "shell";
            }
            return PrivateAppStoreAppPattern.IsMatch(folder) && folder != "." && folder != ".." && !folder.EndsWith(".html", StringComparison.Ordinal)
                ? folder
                : null;
        }

        /// <summary>
        /// Relays the account's admin data for the monitor app. Only the monitor page of this
        /// connector, loaded on this PC, may ask (403 otherwise), with a sign-in (401); the back
        /// end's status and body are passed through, 503 when it cannot be reached.
        /// </summary>
        private static async Task HandleDevDataPageAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            response.Headers.Remove("Access-Control-Allow-Origin");
            response.Headers["Cache-Control"] = "no-store";

            bool isLocalConnectorPage = request.Url is not null
                && (request.Url.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                    || (IPAddress.TryParse(request.Url.Host.Trim('[', ']'), out var pageAddress) && IPAddress.IsLoopback(pageAddress)));
            bool isLocalMonitor = request.RemoteEndPoint is not null
                && IPAddress.IsLoopback(request.RemoteEndPoint.Address)
                && isLocalConnectorPage
                && request.UrlReferrer is not null
                && request.UrlReferrer.GetLeftPart(UriPartial.Authority).Equals(request.Url!.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
                && request.UrlReferrer.AbsolutePath.StartsWith("/monitor/", StringComparison.OrdinalIgnoreCase);
            if (!isLocalMonitor)
            {
                await WriteJsonResponse(context, new { success = false, error = "local_dev_app_required" }, 403);
                return;
            }
            if (!TryGetSocialAccessToken(out string token))
            {
                await WriteJsonResponse(context, new { success = false, error = "authentication_required" }, 401);
                return;
            }

            try
            {
                using var client = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(30) };
                using var upstreamRequest = new HttpRequestMessage(HttpMethod.Get, "https://api2.connector-backend.example/admin/data.php");
                upstreamRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                upstreamRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using HttpResponseMessage upstream = await client.SendAsync(upstreamRequest);
                byte[] bytes = await upstream.Content.ReadAsByteArrayAsync();
                response.StatusCode = (int)upstream.StatusCode;
                response.ContentType = upstream.Content.Headers.ContentType?.ToString() ?? "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Dev data page failed: {ex.GetType().Name}");
                await WriteJsonResponse(context, new { success = false, error = "admin_data_unavailable" }, 503);
            }
        }
    }
}
