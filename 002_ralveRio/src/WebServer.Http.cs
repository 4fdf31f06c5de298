/*
 * The HTTP plumbing the request handlers share: JSON replies and request bodies, event-stream
 * writes, uploaded files and images, static files from the web root next to the exe with their
 * content types, the loopback and desktop-window request checks, and the page shown when a
 * request needs a premium subscription. Replies never throw once the client has gone away; a
 * request body that is not a JSON object throws a JsonException for the handler to answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// The web root: the efbFiles folder next to the exe (see Program.GetEfbFilesRoot). Callers
        /// combine it with AppDomain.CurrentDomain.BaseDirectory.
        /// </summary>
        internal const string WebRootFolder = "efbFiles";

        /// <summary>
        /// The last state a client stored through POST /lanronor/simdata/storedata, served back
        /// unchanged by GET /lanronor/simdata/getdata; null until one is stored.
        /// </summary>
        internal static string _storedJson;

        /// <summary>
        /// One write lock per open event stream, so a broadcast and a heartbeat never interleave
        /// their bytes on the same response.
        /// </summary>
        private static readonly ConditionalWeakTable<HttpListenerResponse, SemaphoreSlim> _sseWriteLocks =
            new ConditionalWeakTable<HttpListenerResponse, SemaphoreSlim>();

        // ════════════════════════════════════════════════════════════════
        //  JSON replies and bodies
        // ════════════════════════════════════════════════════════════════

        /// <summary>
        /// Serialises body with Newtonsoft.Json and writes it as the JSON reply. The status set on
        /// the response beforehand is kept unless statusCode is given. The response is left open
        /// for the caller (the router closes it). A client that has gone away is ignored.
        /// </summary>
        internal static Task WriteJsonResponse(HttpListenerContext context, object body, int? statusCode = null) =>
            WriteJsonTextAsync(context, JsonConvert.SerializeObject(body), statusCode);

        /// <summary>
        /// Writes JSON text that is already serialised as the reply, as WriteJsonResponse does.
        /// </summary>
        internal static async Task WriteJsonTextAsync(HttpListenerContext context, string json, int? statusCode = null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            var response = context.Response;
            try
            {
                if (statusCode.HasValue)
                {
                    response.StatusCode = statusCode.Value;
                }
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                if (context.Request.HttpMethod != "HEAD")
                {
                    await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex) when (IsClientGone(ex))
            {
            }
        }

        /// <summary>
        /// Writes body as a JSON reply with the given status, synchronously, for handlers that
        /// answer and return at once. A client that has gone away is ignored.
        /// </summary>
        internal static void WriteJson(HttpListenerContext context, int statusCode, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            var response = context.Response;
            try
            {
                response.StatusCode = statusCode;
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                if (context.Request.HttpMethod != "HEAD")
                {
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex) when (IsClientGone(ex))
            {
            }
        }

        /// <summary>
        /// Failures that only mean the peer closed the connection or the response was already
        /// sent or closed.
        /// </summary>
        private static bool IsClientGone(Exception ex) =>
            ex is HttpListenerException || ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException;

        /// <summary>
        /// Reads the request body as UTF-8 JSON. An empty body gives an empty object; anything but
        /// one whole JSON object throws a JsonReaderException. Date-like strings stay strings.
        /// </summary>
        internal static async Task<JObject> ReadJsonBodyObjectAsync(HttpListenerContext context)
        {
            string text;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                text = await reader.ReadToEndAsync();
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return new JObject();
            }
            using var json = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
            var body = JObject.Load(json);
            // Text after the object throws as well.
            json.Read();
            return body;
        }

        /// <summary>Wraps a string as a JSON value; null becomes JSON null.</summary>
        internal static JToken ToJsonValue(string value) =>
            value == null ? JValue.CreateNull() : new JValue(value);

        /// <summary>
        /// The first of the given keys whose value is a non-blank string (or a non-null scalar),
        /// as written; null when none has one.
        /// </summary>
        internal static string GetFirstString(JObject obj, string[] keys)
        {
            if (obj == null) return null;
            foreach (var key in keys)
            {
                var token = obj[key];
                if (token == null || token.Type == JTokenType.Null || token is JContainer) continue;
                string value = token.ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return null;
        }

        /// <summary>
        /// A whole number above zero (a JSON number or numeric string, invariant culture);
        /// anything else, including zero and fractions, gives null.
        /// </summary>
        internal static int? ParsePositiveInt(JToken token)
        {
            if (!Program.TryReadJsonNumberInvariant(token, out double value)
                || value <= 0 || value > int.MaxValue || Math.Truncate(value) != value)
            {
                return null;
            }
            return (int)value;
        }

        /// <summary>A finite number above zero; anything else gives null.</summary>
        internal static double? ParsePositiveDouble(JToken token)
        {
            if (!Program.TryReadJsonNumberInvariant(token, out double value) || value <= 0)
            {
                return null;
            }
            return value;
        }

        /// <summary>True for a finite number (neither NaN nor an infinity).</summary>
        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        // ════════════════════════════════════════════════════════════════
        //  Event streams
        // ════════════════════════════════════════════════════════════════

        /// <summary>
        /// Sends payload as one event-stream message ("data: &lt;json&gt;" and a blank line) and
        /// flushes it. Stream payloads are serialised with System.Text.Json (the settings payload
        /// carries a JsonElement for that reason). A failed write throws, which is how the stream
        /// loops notice the client has gone.
        /// </summary>
        internal static Task WriteSseMessageAsync(HttpListenerResponse response, object payload)
        {
            string json = System.Text.Json.JsonSerializer.Serialize(payload);
            return WriteSseBytesAsync(response, Encoding.UTF8.GetBytes("data: " + json + "\n\n"));
        }

        /// <summary>
        /// Writes ready-made event-stream bytes (a message or a comment line) and flushes them.
        /// Writes to the same stream are serialised. A failed write throws.
        /// </summary>
        internal static async Task WriteSseBytesAsync(HttpListenerResponse response, byte[] bytes)
        {
            var gate = _sseWriteLocks.GetValue(response, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync();
            try
            {
                await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                await response.OutputStream.FlushAsync();
            }
            finally
            {
                gate.Release();
            }
        }

        // ════════════════════════════════════════════════════════════════
        //  Uploads
        // ════════════════════════════════════════════════════════════════

        /// <summary>
        /// Reads one uploaded file: either the raw request body, named by an
        /// X-LANRONOR-File-Name header (percent-encoded), or the first file part of a
        /// multipart/form-data body. The name falls back to defaultFileName. More than maxBytes
        /// of file data throws InvalidOperationException.
        /// </summary>
        internal static async Task<(byte[] Bytes, string FileName)> ReadUploadedFileAsync(HttpListenerRequest request, int maxBytes, string defaultFileName)
        {
            string contentType = request.ContentType ?? "";
            string boundary = GetMultipartBoundary(contentType);
            // A multipart envelope adds part headers and boundaries around the file.
            long bodyLimit = boundary == null ? maxBytes : (long)maxBytes + 64 * 1024;
            if (request.ContentLength64 > bodyLimit)
            {
                throw new InvalidOperationException($"The upload exceeds the {maxBytes} byte limit.");
            }

            byte[] body = await ReadRequestBodyAsync(request, bodyLimit, maxBytes);
            string fileName = null;
            if (boundary != null)
            {
                (body, fileName) = ExtractFirstMultipartFile(body, boundary);
                if (body.Length > maxBytes)
                {
                    throw new InvalidOperationException($"The upload exceeds the {maxBytes} byte limit.");
                }
            }
            else
            {
                string header = request.Headers["X-LANRONOR-File-Name"];
                if (!string.IsNullOrWhiteSpace(header))
                {
                    fileName = Uri.UnescapeDataString(header);
                }
            }

            fileName = Path.GetFileName((fileName ?? "").Replace('\\', '/').Split('/').Last());
            return (body, string.IsNullOrWhiteSpace(fileName) ? defaultFileName : fileName);
        }

        /// <summary>
        /// Reads an uploaded image the same way as ReadUploadedFileAsync, with "image" as the
        /// name when the client sends none. The image type is judged from the bytes by the caller.
        /// </summary>
        internal static Task<(byte[] Bytes, string FileName)> ReadUploadedImageFileAsync(HttpListenerRequest request, int maxBytes)
        {
            return ReadUploadedFileAsync(request, maxBytes, "image");
        }

        private static async Task<byte[]> ReadRequestBodyAsync(HttpListenerRequest request, long bodyLimit, int maxBytes)
        {
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await request.InputStream.ReadAsync(chunk, 0, chunk.Length)) > 0)
            {
                if (buffer.Length + read > bodyLimit)
                {
                    throw new InvalidOperationException($"The upload exceeds the {maxBytes} byte limit.");
                }
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }

        /// <summary>The boundary of a multipart/form-data content type, or null for any other.</summary>
        private static string GetMultipartBoundary(string contentType)
        {
            if (!contentType.TrimStart().StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            foreach (var parameter in contentType.Split(';').Skip(1))
            {
                var pair = parameter.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim().Equals("boundary", StringComparison.OrdinalIgnoreCase))
                {
                    return pair[1].Trim().Trim('"');
                }
            }
            throw new InvalidOperationException("The multipart upload has no boundary.");
        }

        /// <summary>
        /// The content and file name of the first part that carries a file name, or of the first
        /// part when none does.
        /// </summary>
        private static (byte[] Bytes, string FileName) ExtractFirstMultipartFile(byte[] body, string boundary)
        {
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            (byte[] Bytes, string FileName)? first = null;
            int position = IndexOf(body, delimiter, 0);
            while (position >= 0)
            {
                int partStart = position + delimiter.Length;
                // "--" right after a delimiter closes the body.
                if (partStart + 1 < body.Length && body[partStart] == '-' && body[partStart + 1] == '-') break;
                int headersStart = partStart + 2;
                int headersEnd = IndexOf(body, headerEnd, headersStart);
                if (headersEnd < 0) break;
                int contentStart = headersEnd + headerEnd.Length;
                int next = IndexOf(body, delimiter, contentStart);
                if (next < 0) break;
                // The part's content ends before the CRLF that precedes the next delimiter.
                int contentEnd = next >= 2 && body[next - 2] == '\r' && body[next - 1] == '\n' ? next - 2 : next;
                string headers = Encoding.UTF8.GetString(body, headersStart, headersEnd - headersStart);
                string fileName = ReadDispositionFileName(headers);
                var content = new byte[Math.Max(0, contentEnd - contentStart)];
                Buffer.BlockCopy(body, contentStart, content, 0, content.Length);
                if (fileName != null) return (content, fileName);
                first ??= (content, null);
                position = next;
            }
            if (first.HasValue) return first.Value;
            throw new InvalidOperationException("The multipart upload holds no file.");
        }

        private static string ReadDispositionFileName(string headers)
        {
            foreach (var line in headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!line.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var parameter in line.Split(';').Skip(1))
                {
                    var pair = parameter.Split(new[] { '=' }, 2);
                    if (pair.Length == 2 && pair[0].Trim().Equals("filename", StringComparison.OrdinalIgnoreCase))
                    {
                        return pair[1].Trim().Trim('"');
                    }
                }
            }
            return null;
        }

        private static int IndexOf(byte[] haystack, byte[] needle, int start)
        {
            for (int i = Math.Max(0, start); i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>True when the bytes start with a zip local-file or empty-archive signature.</summary>
        internal static bool LooksLikeZip(byte[] bytes)
        {
            return bytes != null && bytes.Length >= 4 && bytes[0] == (byte)'P' && bytes[1] == (byte)'K'
                && ((bytes[2] == 3 && bytes[3] == 4) || (bytes[2] == 5 && bytes[3] == 6));
        }

        /// <summary>
        /// The image MIME type for a file extension or name (".png", "photo.jpg"); an unknown
        /// extension gives application/octet-stream.
        /// </summary>
        internal static string GetImageMimeType(string extensionOrFileName)
        {
            string extension = (extensionOrFileName ?? "").Trim();
            if (!extension.StartsWith(".", StringComparison.Ordinal)) extension = Path.GetExtension(extension);
            return extension.ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" or ".jfif" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                ".bmp" => "image/bmp",
                ".avif" => "image/avif",
                ".ico" => "image/x-icon",
                ".svg" => "image/svg+xml",
                ".tif" or ".tiff" => "image/tiff",
                ".heic" => "image/heic",
                ".heif" => "image/heif",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// The image type judged from the file's leading bytes, or "" when they are not an image
        /// format the background picker offers.
        /// </summary>
        internal static string DetectImageMimeType(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 4) return "";
            bool StartsWith(int offset, string ascii) =>
                bytes.Length >= offset + ascii.Length && ascii.Select((c, i) => bytes[offset + i] == (byte)c).All(match => match);

            if (bytes.Length >= 8 && bytes[0] == 0x89 && StartsWith(1, "PNG\r\n")) return "image/png";
            if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return "image/jpeg";
            if (StartsWith(0, "GIF87a") || StartsWith(0, "GIF89a")) return "image/gif";
            if (StartsWith(0, "RIFF") && StartsWith(8, "WEBP")) return "image/webp";
            if (StartsWith(0, "BM") && bytes.Length >= 14) return "image/bmp";
            if (bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 1 && bytes[3] == 0) return "image/x-icon";
            if (StartsWith(0, "II*\0") || StartsWith(0, "MM\0*")) return "image/tiff";
            if (StartsWith(4, "ftyp"))
            {
                if (StartsWith(8, "avif") || StartsWith(8, "avis")) return "image/avif";
                if (StartsWith(8, "heic") || StartsWith(8, "heix") || StartsWith(8, "hevc")) return "image/heic";
                if (StartsWith(8, "mif1") || StartsWith(8, "msf1") || StartsWith(8, "heif")) return "image/heif";
            }
            string head = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 1024)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
                || ((head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) || head.StartsWith("<!--", StringComparison.Ordinal))
                    && head.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return "image/svg+xml";
            }
            return "";
        }

        // ════════════════════════════════════════════════════════════════
        //  Static files
        // ════════════════════════════════════════════════════════════════

        /// <summary>The content type served for a file, from its extension.</summary>
        internal static string GetContentType(string path)
        {
            string extension = Path.GetExtension(path ?? "").ToLowerInvariant();
            return extension switch
            {
                ".html" or ".htm" => "text/html; charset=utf-8",
                ".js" or ".mjs" => "application/javascript; charset=utf-8",
                ".css" => "text/css; charset=utf-8",
                ".json" or ".map" => "application/json; charset=utf-8",
                ".txt" => "text/plain; charset=utf-8",
                ".csv" => "text/csv; charset=utf-8",
                ".xml" => "application/xml; charset=utf-8",
                ".pdf" => "application/pdf",
                ".woff" => "font/woff",
                ".woff2" => "font/woff2",
                ".ttf" => "font/ttf",
                ".otf" => "font/otf",
                ".wasm" => "application/wasm",
                ".mp3" => "audio/mpeg",
                ".wav" => "audio/wav",
                ".ogg" => "audio/ogg",
                ".mp4" => "video/mp4",
                ".webm" => "video/webm",
                ".zip" => "application/zip",
                _ => GetImageMimeType(extension)
            };
        }

        /// <summary>
        /// Sends a whole file with the given content type and closes the response. A file that
        /// cannot be found is answered 404.
        /// </summary>
        internal static void ServeFile(HttpListenerContext context, string path, string contentType)
        {
            var response = context.Response;
            try
            {
                byte[] bytes;
                try
                {
                    bytes = File.ReadAllBytes(path);
                }
                catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
                {
                    response.StatusCode = 404;
                    return;
                }
                response.ContentType = contentType;
                response.ContentLength64 = bytes.Length;
                if (context.Request.HttpMethod != "HEAD")
                {
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex) when (IsClientGone(ex))
            {
            }
            finally
            {
                try { response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Serves a web-root path. requestPath is the path below the web root, its first segment
        /// naming an app folder where there is one: the developer app, an installed app's
        /// app.bin package, or a file on disk, in that order. A directory stands for its
        /// index.html. Anything outside the web root or not found is answered 404.
        /// </summary>
        internal static void ServeFileIfExists(HttpListenerContext context, string path, string requestPath)
        {
            string relative = (requestPath ?? "").Replace('\\', '/').TrimStart('/');
            int slash = relative.IndexOf('/');
            string appName = slash > 0 ? relative.Substring(0, slash) : relative;
            string inner = slash > 0 ? relative.Substring(slash + 1) : "";

            if (appName.Length > 0 && TryServeDevEnv(context, appName, inner.Length == 0 ? "index.html" : inner))
            {
                return;
            }

            if (appName.Length > 0 && !appName.Contains('.') && IsSafeVirtualAppPath(inner.Length == 0 ? "index.html" : inner)
                && File.Exists(GetAppBinPath(appName)))
            {
                string entryName = inner.Length == 0 || inner.EndsWith("/", StringComparison.Ordinal) ? inner + "index.html" : inner;
                var cache = LoadAppBinIntoMemory(appName);
                if (cache != null && cache.Entries.TryGetValue(entryName, out var entry))
                {
                    ServeZipEntry(context, cache, entry, appName + "/" + entryName, appName);
                    return;
                }
            }

            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder));
            string fullPath = Path.GetFullPath(path);
            if (Directory.Exists(fullPath))
            {
                fullPath = Path.Combine(fullPath, "index.html");
                relative = relative.TrimEnd('/') + (relative.Length > 0 ? "/" : "") + "index.html";
            }
            bool insideRoot = fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            if (!insideRoot || !File.Exists(fullPath))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            ServeDiskFile(context, fullPath, relative, appAsset: false);
        }

        // ════════════════════════════════════════════════════════════════
        //  Request origin checks
        // ════════════════════════════════════════════════════════════════

        /// <summary>True when the request comes from this machine (IPv4 or IPv6 loopback).</summary>
        internal static bool IsLoopbackRequest(HttpListenerContext context)
        {
            var address = context.Request.RemoteEndPoint?.Address;
            if (address == null) return false;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            return IPAddress.IsLoopback(address);
        }

        /// <summary>
        /// True for a request from the desktop window: it comes from this machine, is addressed to
        /// the connector's own origin (the one the window loads), and carries no Origin header
        /// other than that origin, so pages from other origins are refused.
        /// </summary>
        internal static bool IsLanronorDesktopWebViewRequest(HttpListenerContext context)
        {
            if (!IsLoopbackRequest(context)) return false;
            var request = context.Request;
            if (!string.Equals(request.Url?.GetLeftPart(UriPartial.Authority), Program.ConnectorLocalOrigin, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string origin = request.Headers["Origin"];
            return string.IsNullOrEmpty(origin)
                || string.Equals(origin, Program.ConnectorLocalOrigin, StringComparison.OrdinalIgnoreCase);
        }

        // ════════════════════════════════════════════════════════════════
        //  Premium subscription required
        // ════════════════════════════════════════════════════════════════

        /// <summary>
        /// Serves the images the subscription page shows (the imgInit folder of the web root,
        /// also used by the sign-in page). Returns false for any other path, so the page itself
        /// is served instead.
        /// </summary>
        internal static bool ServePremiumSubscriptionRequiredAsset(HttpListenerContext context, string requestPath)
        {
            // The router passes the lower-cased path; the file is looked up by the path as sent.
            string relative = (context.Request.Url?.LocalPath ?? requestPath ?? "").TrimStart('/');
            if (!relative.StartsWith("imginit/", StringComparison.OrdinalIgnoreCase)
                || relative.Contains("..") || relative.Contains('\\'))
            {
                return false;
            }
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder, "imgInit", relative.Substring("imginit/".Length));
            if (!File.Exists(path))
            {
                return false;
            }
            context.Response.Headers["Cache-Control"] = "no-store";
            ServeFile(context, path, GetContentType(path));
            return true;
        }

        /// <summary>
        /// Answers a request that needs a premium subscription: API paths get a 402 JSON error,
        /// anything else a short page saying so.
        /// </summary>
        internal static void ServePremiumSubscriptionRequiredPage(HttpListenerContext context)
        {
            var response = context.Response;
            response.Headers["Cache-Control"] = "no-store";
            string path = context.Request.Url?.LocalPath ?? "/";
            if (EndpointAccessPolicy.IsApiPath(path))
            {
                WriteJson(context, 402, new
                {
                    success = false,
                    error = "premium_subscription_required",
                    detail = "This feature requires an active lanroNor Premium subscription."
                });
                return;
            }

            string html =
                "<!doctype html><html><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'>" +
                "<title>lanroNor Premium required</title></head>\n" +
                "<body style='background:#171a21 url(/imgInit/bg.png) center/cover;color:white;font:18px system-ui;text-align:center;padding:12vh 20px'>\n" +
                "<img src='/imgInit/logo/single.svg' alt='' style='height:64px'><h1>lanroNor Premium required</h1>\n" +
                "<p>This part of lanroNor needs an active Premium subscription.</p>\n" +
                "<p><a style='color:#5fd4c4' href='https://account.lanronor.example/' target='_blank' rel='noopener'>Manage your subscription</a></p>\n" +
                "</body></html>";
            WriteHtml(context, 402, html);
        }
    }
}
