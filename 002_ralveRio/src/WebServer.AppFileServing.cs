/*
 * Serves local web content and proxies a few authenticated calls for the embedded app shell. Two
 * dev endpoints accept a small JSON body only from a loopback page under /monitor/, then forward
 * it with the stored social access token and relay the upstream reply. The catalogue and
 * entitlement helpers query a remote store with that same token. Files come either from disk
 * (ServeDiskFile, TryServeDevEnv) or from cached zip entries (ServeZipEntry); both share
 * SetStaticCacheHeaders and TryResolveSingleByteRange, so caching and single-range Range handling
 * behave the same for either source. The remaining helpers work out whether an app being installed
 * is premium, first from the install payload and then from the cached app list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;


namespace ralveRio;

internal partial class WebServer
{
    /// <summary>
    /// Relays a billing admin action, but only for a same-origin loopback monitor page that sends
    /// the dev-data header. Checks run in a fixed order, and the first failure picks the reply: 403
    /// for a non-local caller, then 401 when no token exists, then 400 for a bad size. Every reply,
    /// errors included, is written as a JSON body with an explicit Content-Length.
    /// </summary>
    private static async Task HandleDevBillingActionAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        // Drops any CORS allow-origin header set earlier on this response, so a browser will not
        // hand the reply to a script from another origin.
        response.Headers.Remove("Access-Control-Allow-Origin");
        response.Headers["Cache-Control"] = "no-store";
        response.ContentType = "application/json; charset=utf-8";
        // The Host header must be "localhost" or a loopback IP literal. Brackets are trimmed so an
        // IPv6 host such as "[::1]" parses.
        var isLocalConnectorPage = request.Url is not null
            && (request.Url.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(request.Url.Host.Trim('[', ']'), out var pageAddress)
                    && IPAddress.IsLoopback(pageAddress)));
        // Every condition must hold: the socket peer is loopback, the page host is local, the
        // Referer has the same scheme, host and port and a path under /monitor/, and the custom
        // header is exactly "1".
        var isLocalDevData = request.RemoteEndPoint is not null
            && IPAddress.IsLoopback(request.RemoteEndPoint.Address)
            && isLocalConnectorPage
            && request.UrlReferrer is not null
            && request.Url is not null
            && request.UrlReferrer.GetLeftPart(UriPartial.Authority).Equals(request.Url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
            && request.UrlReferrer.AbsolutePath.StartsWith("/monitor/", StringComparison.OrdinalIgnoreCase)
            && request.Headers["X-lanroNor-Dev-Data"] == "1";
        var origin = request.Headers["Origin"] ?? "";
        if (!string.IsNullOrEmpty(origin) && (request.Url is null || !origin.Equals(request.Url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)))
        {
            isLocalDevData = false;
        }
        string body;
        if (!isLocalDevData)
        {
            response.StatusCode = 403;
            body = "{\"success\":false,\"error\":\"local_dev_app_required\"}";
        }
        else if (!TryGetSocialAccessToken(out var token))
        {
            response.StatusCode = 401;
            body = "{\"success\":false,\"error\":\"authentication_required\"}";
        }
        else if (request.ContentLength64 < 1 || request.ContentLength64 > 8192)
        {
            response.StatusCode = 400;
            body = "{\"success\":false,\"error\":\"invalid_request_size\"}";
        }
        else
        {
            try
            {
                string requestBody;
                // leaveOpen keeps the listener's input stream open for HttpListener to manage. The
                // body is passed upstream unparsed.
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8, true, 4096, leaveOpen: true))
                {
                    requestBody = await reader.ReadToEndAsync();
                }
                // Redirects and cookies are off, so the bearer token goes only to the fixed
                // endpoint and no cookie state carries over between calls.
                using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
                using var client = new HostedHttpClient(handler);
                client.Timeout = TimeSpan.FromSeconds(30);
                using var upstreamRequest = new HttpRequestMessage(HttpMethod.Post, "https://api2.connector-backend.example/billing/admin-action-paddle.php");
                upstreamRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                upstreamRequest.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                using var upstream = await client.SendAsync(upstreamRequest);
                // The upstream status and body are relayed unchanged, but this response keeps the
                // JSON content type set above, whatever type upstream declared.
                response.StatusCode = (int)upstream.StatusCode;
                body = await upstream.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged. Any failure, including the 30 s timeout,
                // becomes a 503 with a fixed error body.
                Console.WriteLine($"Dev billing action failed: {ex.GetType().Name}");
                response.StatusCode = 503;
                body = "{\"success\":false,\"error\":\"billing_action_unavailable\"}";
            }
        }
        var bytes = Encoding.UTF8.GetBytes(body);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Follows the same checks, order and relay as HandleDevBillingActionAsync, but uses a
    /// different upstream path, a 4096-byte body limit and its own error code.
    /// </summary>
    private static async Task HandleDevDeveloperActionAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        response.Headers.Remove("Access-Control-Allow-Origin");
        response.Headers["Cache-Control"] = "no-store";
        response.ContentType = "application/json; charset=utf-8";
        var isLocalConnectorPage = request.Url is not null
            && (request.Url.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(request.Url.Host.Trim('[', ']'), out var pageAddress)
                    && IPAddress.IsLoopback(pageAddress)));
        var isLocalDevData = request.RemoteEndPoint is not null
            && IPAddress.IsLoopback(request.RemoteEndPoint.Address)
            && isLocalConnectorPage
            && request.UrlReferrer is not null
            && request.Url is not null
            && request.UrlReferrer.GetLeftPart(UriPartial.Authority).Equals(request.Url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
            && request.UrlReferrer.AbsolutePath.StartsWith("/monitor/", StringComparison.OrdinalIgnoreCase)
            && request.Headers["X-lanroNor-Dev-Data"] == "1";
        var origin = request.Headers["Origin"] ?? "";
        if (!string.IsNullOrEmpty(origin) && (request.Url is null || !origin.Equals(request.Url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)))
        {
            isLocalDevData = false;
        }
        string body;
        if (!isLocalDevData)
        {
            response.StatusCode = 403;
            body = "{\"success\":false,\"error\":\"local_dev_app_required\"}";
        }
        else if (!TryGetSocialAccessToken(out var token))
        {
            response.StatusCode = 401;
            body = "{\"success\":false,\"error\":\"authentication_required\"}";
        }
        else if (request.ContentLength64 < 1 || request.ContentLength64 > 4096)
        {
            response.StatusCode = 400;
            body = "{\"success\":false,\"error\":\"invalid_request_size\"}";
        }
        else
        {
            try
            {
                string requestBody;
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8, true, 4096, leaveOpen: true))
                {
                    requestBody = await reader.ReadToEndAsync();
                }
                using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
                using var client = new HostedHttpClient(handler);
                client.Timeout = TimeSpan.FromSeconds(30);
                using var upstreamRequest = new HttpRequestMessage(HttpMethod.Post, "https://api2.connector-backend.example/developer/admin-approval.php");
                upstreamRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                upstreamRequest.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
                using var upstream = await client.SendAsync(upstreamRequest);
                response.StatusCode = (int)upstream.StatusCode;
                body = await upstream.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Developer approval action failed: {ex.GetType().Name}");
                response.StatusCode = 503;
                body = "{\"success\":false,\"error\":\"developer_approval_unavailable\"}";
            }
        }
        var bytes = Encoding.UTF8.GetBytes(body);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Returns true only when the store reports the account as verified and as either premium or
    /// holding charts. A missing token, a non-success status, bad JSON or any exception all give
    /// false, never an error to the caller.
    /// </summary>
    private static async Task<bool> HasVerifiedRouteManualAccessAsync()
    {
        if (!TryGetSocialAccessToken(out var token))
        {
            return false;
        }
        try
        {
            using var client = new HostedHttpClient();
            client.Timeout = TimeSpan.FromSeconds(15);
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://connector-backend.example/php/getAppStoreData.php?stream=" + Uri.EscapeDataString(await Program.GetAppStreamAsync()));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await client.SendAsync(request);
            if (!response.IsSuccessStatusCode) return false;
            // When "access" is absent, the null-conditional lookups pass null to IsTruthy for each
            // flag.
            JToken access = JObject.Parse(await response.Content.ReadAsStringAsync())["access"];
            return IsTruthy(access?["verified"]) && (IsTruthy(access?["isPremium"]) || IsTruthy(access?["hasCharts"]));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RouteManual] Entitlement verification failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Proxies the app store listing for the signed-in user and returns 401 when there is no token.
    /// On success the JSON is re-serialized with certain entries removed. Non-success bodies are
    /// passed through byte for byte with the upstream status.
    /// </summary>
    private static async Task HandleAppCatalogueAsync(HttpListenerContext context)
    {
        context.Response.Headers["Cache-Control"] = "no-store";
        if (!TryGetSocialAccessToken(out var accessCode))
        {
            context.Response.StatusCode = 401;
            await WriteJsonResponse(context, new
            {
                error = "Not signed in"
            });
            return;
        }
        try
        {
            using var client = new HostedHttpClient();
            // The stream query value comes from Program.GetAppStreamAsync and is URL-escaped, so
            // any reserved characters in it cannot change the query.
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://connector-backend.example/php/getAppStoreData.php?stream=" + Uri.EscapeDataString(await Program.GetAppStreamAsync()));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessCode);
            using var response = await client.SendAsync(request);
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = "application/json";
            var data = await response.Content.ReadAsByteArrayAsync();
            if (response.IsSuccessStatusCode)
            {
                var body = JObject.Parse(Encoding.UTF8.GetString(data));
                // Removes entries with id "RMLITE" or folderName "routemanuallite"
                // (case-insensitive). ToList takes a snapshot first, because removing items from
                // the JArray while enumerating it would throw.
                if (body["apps"] is JArray apps)
                    foreach (var app in apps.OfType<JObject>().Where(app => string.Equals(app["id"]?.ToString(), "RMLITE", StringComparison.OrdinalIgnoreCase) || string.Equals(app["folderName"]?.ToString(), "routemanuallite", StringComparison.OrdinalIgnoreCase)).ToList()) app.Remove();
                data = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            }
            context.Response.ContentLength64 = data.Length;
            await context.Response.OutputStream.WriteAsync(data, 0, data.Length);
        }
        catch
        {
            // Network errors, JSON parse failures and write errors all land here. The status is
            // overwritten with 503 even if the upstream status was already set above.
            context.Response.StatusCode = 503;
            await WriteJsonResponse(context, new
            {
                error = "App catalogue unavailable"
            });
        }
    }

    /// <summary>
    /// The dev environment counts as present only when a folder name is configured and that folder,
    /// under the web root next to the executable, contains an index.html.
    /// </summary>
    private static bool IsDevEnvAvailable()
    {
        var folder = DevEnvFolder;
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }
        var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder, folder);
        return Directory.Exists(root) && File.Exists(Path.Combine(root, "index.html"));
    }

    /// <summary>
    /// Builds the app map that ServeDiskFile uses to decide which HTML pages get injected. A null
    /// AppPrograms.Items gives an empty object, and the DevEnv entry is added under DevEnvAppId
    /// only when the user has access and the folder exists.
    /// </summary>
    private static JObject GetAppsIncludingDevEnv()
    {
        var apps = AppPrograms.Items;
        var response = apps is null ? new JObject() : JObject.FromObject(apps);
        if (Program.HasDevEnvAccess && IsDevEnvAvailable())
        {
            response[DevEnvAppId] = new JObject
            {
                ["AppName"] = "DevEnv",
                ["FolderName"] = DevEnvFolder,
                ["AppImg"] = "img/logo/logo1_SML.png",
                ["AutoOpen"] = "0"
            };
        }
        return response;
    }

    /// <summary>
    /// Returns false when the request is not for the dev environment folder, so the caller can try
    /// other handlers. Once the folder name matches, it always returns true, having either served
    /// the file or closed the response with 403 or 404.
    /// </summary>
    private static bool TryServeDevEnv(HttpListenerContext context, string appName, string relativePath)
    {
        var folder = DevEnvFolder;
        if (string.IsNullOrWhiteSpace(folder) || !string.Equals(appName, folder, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The access check comes before the existence check, so a user without access gets 403
        // even when the folder is missing.
        if (!Program.HasDevEnvAccess)
        {
            context.Response.StatusCode = 403;
            context.Response.Close();
            return true;
        }

        if (!IsDevEnvAvailable())
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return true;
        }

        try
        {
            // Unescaping happens before the segment check, so encoded forms such as "%2E%2E" are
            // caught as "..". Backslashes become slashes so both separators are split.
            relativePath = Uri.UnescapeDataString(relativePath).Replace('\\', '/');
            var segments = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Rejects ".", "..", and any segment containing a colon or a backslash. The colon
            // check blocks drive letters and alternate data stream names. The
            // UnauthorizedAccessException is caught below and becomes 403.
            if (segments.Any(x => x == "." || x == ".." || x.Contains(':') || x.Contains('\\')))
            {
                throw new UnauthorizedAccessException("Invalid developer asset path");
            }

            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder, folder));
            // The resolved path must start with the root plus a separator, so a sibling folder
            // such as "root2" does not pass. An empty relative path resolves to the root itself,
            // which also fails this check and yields 403.
            var filePath = Path.GetFullPath(Path.Combine(root, Path.Combine(segments)));
            if (!filePath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Developer asset escapes app root");
            }
            var current = root;
            // Walks each path component from the root and refuses any reparse point, such as a
            // symlink or junction, along the way. If a component does not exist, GetAttributes
            // throws FileNotFoundException or DirectoryNotFoundException, which is answered with
            // 404.
            foreach (var segment in segments)
            {
                current = Path.Combine(current, segment);
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new UnauthorizedAccessException("Developer app links are not supported");
                }
            }

            // This catches a path that exists but is a directory, since File.Exists returns false
            // for directories.
            if (!File.Exists(filePath))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return true;
            }

            // The request path is prefixed with the folder so that SetStaticCacheHeaders sees it
            // as a dev environment path and applies no-cache.
            ServeDiskFile(context, filePath, folder + "/" + relativePath, appAsset: false);
            return true;
        }
        catch (FileNotFoundException)
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            context.Response.StatusCode = 403;
            context.Response.Close();
            return true;
        }
    }

    /// <summary>
    /// Builds the on-disk path to an application package.
    /// </summary>
    /// <param name="appName">Installed application folder name.</param>
    /// <returns>Package path.</returns>
    private static string GetAppBinPath(string appName)
    {
        // Only builds the path. It neither validates appName nor checks that the file exists.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder, appName, "app.bin");
    }

    /// <summary>
    /// Accepts a relative path with no leading slash and no ".." next to a separator. For example,
    /// "..\\x" becomes "../x" and is rejected, "a/.." is rejected, but "a..b" passes.
    /// </summary>
    private static bool IsSafeVirtualAppPath(string virtualFilePath)
    {
        if (string.IsNullOrWhiteSpace(virtualFilePath))
        {
            return false;
        }

        var normalized = virtualFilePath.Replace('\\', '/');
        if (normalized.StartsWith("/", StringComparison.Ordinal) ||
            normalized.Contains("../", StringComparison.Ordinal) ||
            normalized.Contains("/..", StringComparison.Ordinal) ||
            normalized.Equals("..", StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Picks cache headers by the first matching rule, in this order: dev mode or a dev environment
    /// path, then script, style and JSON files, then index.html, then paths under img/, then app
    /// assets, and finally everything else. Every branch also sets a custom header naming the
    /// chosen mode.
    /// </summary>
    private static void SetStaticCacheHeaders(HttpListenerResponse response, string requestPath, bool appAsset)
    {
        // Strips any query or fragment before matching. Case is not changed; every comparison
        // below ignores case instead.
        var lowerPath = (requestPath ?? "").Split(['?', '#'])[0];
        // The dev environment prefix needs the folder name followed by "/", so a request for just
        // the folder name does not match.
        if (Program.devMode || !string.IsNullOrWhiteSpace(DevEnvFolder) && lowerPath.StartsWith(DevEnvFolder + "/", StringComparison.OrdinalIgnoreCase))
        {
            response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            response.Headers["Pragma"] = "no-cache";
            response.Headers["Expires"] = "0";
            response.Headers["X-lanroNor-Cache-Mode"] = "dev-no-cache";
        }
        else if (lowerPath.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
             || lowerPath.EndsWith(".css", StringComparison.OrdinalIgnoreCase)
             || lowerPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            response.Headers["Pragma"] = "no-cache";
            response.Headers["Expires"] = "0";
            response.Headers["X-lanroNor-Cache-Mode"] = "dynamic-asset-no-cache";
        }
        else if (lowerPath.EndsWith("index.html", StringComparison.OrdinalIgnoreCase)
             || lowerPath.EndsWith("/index.html", StringComparison.OrdinalIgnoreCase))
        {
            response.Headers["Cache-Control"] = "no-cache, must-revalidate";
            response.Headers["Pragma"] = "no-cache";
            response.Headers["Expires"] = "0";
            response.Headers["X-lanroNor-Cache-Mode"] = "index-revalidate";
        }
        else if (lowerPath.StartsWith("img/", StringComparison.OrdinalIgnoreCase) || lowerPath.StartsWith("/img/", StringComparison.OrdinalIgnoreCase))
        {
            // Images are cached for 24 hours.
            response.Headers["Cache-Control"] = "public, max-age=86400";
            response.Headers["X-lanroNor-Cache-Mode"] = "static-image-24h";
        }
        else if (appAsset)
        {
            response.Headers["Cache-Control"] = "public, max-age=86400";
            response.Headers["X-lanroNor-Cache-Mode"] = "app-asset-24h";
        }
        else
        {
            response.Headers["Cache-Control"] = "public, max-age=3600";
            response.Headers["X-lanroNor-Cache-Mode"] = "static-1h";
        }
    }

    /// <summary>
    /// HTML that belongs to the shell or to a known app folder is read whole, passed through
    /// ConnectorApiAccess, and sent without range support. All other files, and HTML outside those
    /// folders, are streamed with caching and single-range support. The response is always closed
    /// before returning, except when opening the file throws.
    /// </summary>
    private static void ServeDiskFile(HttpListenerContext context, string path, string requestPath, bool appAsset)
    {
        if (GetContentType(path).StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
        {
            string appName = null;
            var normalized = requestPath.TrimStart('/').Replace('\\', '/');
            // Only the root index.html maps to "shell". Any other HTML uses its first path
            // segment, matched case-insensitively against FolderName in the app map.
            if (normalized.Equals("index.html", StringComparison.OrdinalIgnoreCase))
            {
                appName = "shell";
            }
            else
            {
                var folder = normalized.Split('/')[0];
                if (GetAppsIncludingDevEnv().Properties().Any(p => string.Equals((string)p.Value["FolderName"], folder, StringComparison.OrdinalIgnoreCase)))
                {
                    appName = folder.ToLowerInvariant();
                }
            }
            if (appName != null)
            {
                var html = ConnectorApiAccess.InjectHtml(File.ReadAllBytes(path), appName);
                context.Response.ContentType = "text/html; charset=utf-8";
                ConnectorApiAccess.PrepareHtmlResponse(context.Response);
                context.Response.ContentLength64 = html.Length;
                // HEAD gets the headers and the Content-Length of the injected page but no body.
                if (context.Request.HttpMethod != "HEAD") context.Response.OutputStream.Write(html);
                context.Response.Close();
                return;
            }
        }

        // Stream the disk file in 128 KB chunks instead of reading it whole, so large files keep memory use flat.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024);
        try
        {
            context.Response.ContentType = GetContentType(path);
            SetStaticCacheHeaders(context.Response, requestPath, appAsset);
            context.Response.Headers["Accept-Ranges"] = "bytes";
            var headerRange = context.Request.Headers["Range"];
            if (!TryResolveSingleByteRange(headerRange, stream.Length, out var start, out var end))
            {
                context.Response.StatusCode = 416;
                context.Response.Headers["Content-Range"] = $"bytes */{stream.Length}";
                context.Response.ContentLength64 = 0;
                context.Response.Close();
                return;
            }
            var length = end - start + 1;
            // Without a Range header the full file is sent with the default status. With one, the
            // reply is 206 with the resolved bounds, for example "bytes 0-99/1000".
            if (!string.IsNullOrWhiteSpace(headerRange))
            {
                context.Response.StatusCode = 206;
                context.Response.Headers["Content-Range"] = $"bytes {start}-{end}/{stream.Length}";
            }
            context.Response.ContentLength64 = length;
            if (context.Request.HttpMethod != "HEAD")
            {
                // Seeks to the range start, then copies exactly the range length, so HEAD requests
                // never touch the file contents.
                stream.Position = start;
                CopyStreamRange(stream, context.Response.OutputStream, length);
            }
            context.Response.Close();
        }
        finally
        {
            stream?.Dispose();
        }
    }

    /// <summary>
    /// Parses one "bytes=first-last" or "bytes=-suffix" spec into inclusive bounds, and sets the
    /// whole resource as the default range. For a 1000-byte body: "bytes=-200" gives 800 to 999,
    /// "bytes=500-" gives 500 to 999, and "bytes=100-5000" is clamped to 100 to 999.
    /// </summary>
    private static bool TryResolveSingleByteRange(string header, long length, out long start, out long end)
    {
        start = 0;
        end = length - 1;
        // For an empty resource, no header gives success with start 0 and end -1, so the caller
        // computes length 0. Any Range header fails, because no byte can satisfy it.
        if (length <= 0)
        {
            return string.IsNullOrWhiteSpace(header);
        }
        if (string.IsNullOrWhiteSpace(header))
        {
            return true;
        }
        if (!header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Six is the length of "bytes=". Commas are rejected because multi-range replies are not
        // supported.
        var spec = header.Substring(6).Trim();
        if (spec.Length == 0 || spec.Contains(','))
        {
            return false;
        }
        var dash = spec.IndexOf('-');
        if (dash < 0)
        {
            return false;
        }
        var first = spec.Substring(0, dash).Trim();
        var last = spec.Substring(dash + 1).Trim();
        // Handles the suffix form. A suffix longer than the body is capped, so "-5000" on 1000
        // bytes serves the whole body, and zero or negative suffixes fail.
        if (first.Length == 0)
        {
            if (!long.TryParse(last, out var suffixLength) || suffixLength <= 0)
            {
                return false;
            }
            suffixLength = Math.Min(suffixLength, length);
            start = length - suffixLength;
            end = length - 1;
            return true;
        }
        // The start must fall inside the resource. An end before the start fails, but an end past
        // the last byte is allowed and clamped below.
        if (!long.TryParse(first, out start) || start < 0 || start >= length)
        {
            return false;
        }
        if (last.Length == 0)
        {
            end = length - 1;
        }
        else if (!long.TryParse(last, out end) || end < start)
        {
            return false;
        }
        end = Math.Min(end, length - 1);
        return true;
    }

    /// <summary>
    /// Copies up to count bytes in 128 KB reads. The int cast is safe because the value is bounded
    /// by the buffer length. If the source ends early, it stops and writes fewer bytes than
    /// requested.
    /// </summary>
    private static void CopyStreamRange(Stream source, Stream destination, long count)
    {
        var buffer = new byte[128 * 1024];
        var remaining = count;
        while (remaining > 0)
        {
            var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read <= 0)
            {
                break;
            }
            destination.Write(buffer, 0, read);
            remaining -= read;
        }
    }

    /// <summary>
    /// Returns the decompressed bytes of a zip entry, keyed by the normalized request path. The
    /// first request for a path reads the entry, and later requests get the stored array. The lock
    /// serializes reads from the shared archive and cache updates, and Touch runs on every call,
    /// hit or miss.
    /// </summary>
    private static byte[] GetCachedZipEntryBytes(AppBinMemoryCache cache, ZipArchiveEntry entry, string requestPath)
    {
        // Leading slashes are trimmed and backslashes become slashes, so "/a\\b.js" and "a/b.js"
        // share one cache slot.
        var key = (requestPath ?? "").TrimStart('/').Replace('\\', '/');
        lock (cache.ZipReadLock)
        {
            cache.Touch();
            byte[] data;
            if (cache.EntryBytes.TryGetValue(key, out data))
            {
                return data;
            }
            using var stream = entry.Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            data = ms.ToArray();
            cache.EntryBytes[key] = data;
            return data;
        }
    }

    /// <summary>
    /// Serves a cached package entry as an app asset. HTML is run through ConnectorApiAccess with
    /// the lower-cased app name before the Range header is resolved, so range bounds apply to the
    /// injected bytes rather than the stored ones.
    /// </summary>
    private static void ServeZipEntry(HttpListenerContext context, AppBinMemoryCache cache, ZipArchiveEntry entry, string requestPath, string appName)
    {
        var data = GetCachedZipEntryBytes(cache, entry, requestPath);
        context.Response.ContentType = GetContentType(requestPath);
        SetStaticCacheHeaders(context.Response, requestPath, appAsset: true);
        if (context.Response.ContentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
        {
            data = ConnectorApiAccess.InjectHtml(data, appName.ToLowerInvariant());
            context.Response.ContentType = "text/html; charset=utf-8";
            ConnectorApiAccess.PrepareHtmlResponse(context.Response);
        }
        context.Response.Headers["Accept-Ranges"] = "bytes";
        var headerRange = context.Request.Headers["Range"];
        if (!TryResolveSingleByteRange(headerRange, data.Length, out var start, out var end))
        {
            context.Response.StatusCode = 416;
            context.Response.Headers["Content-Range"] = $"bytes */{data.Length}";
            context.Response.ContentLength64 = 0;
            context.Response.Close();
            return;
        }
        var length = end - start + 1;
        if (!string.IsNullOrWhiteSpace(headerRange))
        {
            context.Response.StatusCode = 206;
            context.Response.Headers["Content-Range"] = $"bytes {start}-{end}/{data.Length}";
        }
        context.Response.ContentLength64 = length;
        if (context.Request.HttpMethod != "HEAD")
        {
            // The checked casts cannot fail in practice, because the bounds come from a byte array
            // whose length is an int.
            context.Response.OutputStream.Write(data, checked((int)start), checked((int)length));
        }
        context.Response.Close();
    }

    /// <summary>
    /// The payload is consulted first and the cached catalogue second. When neither gives an
    /// answer, the result is marked unknown and non-premium, and Source records which step decided.
    /// </summary>
    private static InstallPremiumResolution ResolveInstallPremiumState(Dictionary<string, string> payload, string folderName, string repoId)
    {
        if (TryReadPremiumFlagFromInstallPayload(payload, out var premiumFromPayload))
        {
            return new InstallPremiumResolution { Known = true, IsPremiumApp = premiumFromPayload, Source = "install-payload" };
        }
        if (TryResolvePremiumFlagFromCachedApps(folderName, repoId, out var premiumFromCatalog))
        {
            return new InstallPremiumResolution { Known = true, IsPremiumApp = premiumFromCatalog, Source = "cached-apps" };
        }
        return new InstallPremiumResolution { Known = false, IsPremiumApp = false, Source = "unknown" };
    }

    /// <summary>
    /// The first listed key present in the payload decides, even if its value reads as not premium.
    /// Later keys are not consulted.
    /// </summary>
    private static bool TryReadPremiumFlagFromInstallPayload(Dictionary<string, string> payload, out bool isPremiumApp)
    {
        isPremiumApp = false;
        foreach (var key in new[] { "isPrem", "isPremium", "premium", "appIsPrem", "appIsPremium" })
        {
            if (!payload.TryGetValue(key, out var raw))
            {
                continue;
            }
            isPremiumApp = Program.IsPremiumAppFlagValueSet(raw);
            return true;
        }
        return false;
    }

    private static bool TryResolvePremiumFlagFromCachedApps(string folderName, string repoId, out bool isPremiumApp)
    {
        isPremiumApp = false;
        try
        {
            object rawApps = AppPrograms.Items;
            if (rawApps == null)
            {
                return false;
            }
            // Items is used directly when it is already JSON. Otherwise it is serialized first, so
            // any object shape can be searched.
            var tokenApps = rawApps as JToken ?? Newtonsoft.Json.Linq.JToken.FromObject(rawApps);
            return TryResolvePremiumFlagFromToken(tokenApps, folderName, repoId, null, out isPremiumApp);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[premium-install] Failed to inspect cached app metadata: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Searches the JSON depth-first for an object that matches the app, either through the
    /// property name it sits under or through its own id and folder fields, and that carries a
    /// readable premium flag. The first such object wins.
    /// </summary>
    private static bool TryResolvePremiumFlagFromToken(JToken token, string folderName, string repoId, string currentPropertyName, out bool isPremiumApp)
    {
        isPremiumApp = false;
        if (token == null)
        {
            return false;
        }
        switch (token)
        {
            case JObject obj:
                // A matching object without a readable flag does not stop the search. Its children
                // are searched next.
                var matchesApp = KeyMatchesInstallApp(currentPropertyName, folderName, repoId) || ObjectMatchesInstallApp(obj, folderName, repoId);
                if (matchesApp && TryReadPremiumFlagFromObject(obj, out isPremiumApp))
                {
                    return true;
                }
                foreach (var child in obj.Properties())
                {
                    if (TryResolvePremiumFlagFromToken(child.Value, folderName, repoId, child.Name, out isPremiumApp))
                    {
                        return true;
                    }
                }
                return false;
            // Array items inherit the enclosing property name, so a list stored under a key that
            // matches the app can still be matched by that key.
            case JArray arr:
                foreach (var item in arr)
                {
                    if (TryResolvePremiumFlagFromToken(item, folderName, repoId, currentPropertyName, out isPremiumApp))
                    {
                        return true;
                    }
                }
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Matches either the folder name against the folder-style fields or the repository id against
    /// the id-style fields. One hit on either side is enough.
    /// </summary>
    private static bool ObjectMatchesInstallApp(JObject obj, string folderName, string repoId)
    {
        return ObjectPropertyEqualsAny(obj, folderName, new[] { "folderName", "folder", "folder_name", "appFolder", "appFolderName", "appName" })
               || ObjectPropertyEqualsAny(obj, repoId, new[] { "id", "appID", "appid", "repoId", "repoID", "repositoryId" });
    }
}
