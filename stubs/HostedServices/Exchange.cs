/*
 * Part of the hosted-services stand-in: one request to it and its reply. The original host is the
 * first segment of the path the connector sends; the rest is the host's own path. Replies are
 * written once: JSON, text, bytes, or a file from the data folder with byte ranges; or the request
 * is taken over as a WebSocket.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal sealed class Exchange
    {
        private readonly HttpListenerContext _context;
        private byte[] _body;
        private bool _replied;
        private bool _upgraded;

        public Exchange(HttpListenerContext context)
        {
            _context = context;
            string raw = context.Request.Url.AbsolutePath;
            int slash = raw.IndexOf('/', 1);
            Host = (slash < 0 ? raw.Substring(1) : raw.Substring(1, slash - 1)).ToLowerInvariant();
            Path = slash < 0 ? "/" : raw.Substring(slash);
            Query = HttpUtility.ParseQueryString(context.Request.Url.Query);
        }

        public string Method => _context.Request.HttpMethod.ToUpperInvariant();
        /// <summary>The remote host the connector addressed.</summary>
        public string Host { get; }
        /// <summary>The path on that host, from its first slash, still URL-encoded.</summary>
        public string Path { get; }
        public NameValueCollection Query { get; }
        /// <summary>This stand-in's own address as the caller reached it, for links it hands out.</summary>
        public string BaseUrl => _context.Request.Url.GetLeftPart(UriPartial.Authority);
        /// <summary>The address a browser or the connector uses for a path on one of the remote hosts.</summary>
        public string UrlFor(string host, string path) => BaseUrl + "/" + host + path;

        public string Header(string name) => _context.Request.Headers[name];

        /// <summary>The bearer token of the Authorization header, or null.</summary>
        public string Bearer
        {
            get
            {
                string value = Header("Authorization") ?? "";
                return value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? value.Substring(7).Trim() : null;
            }
        }

        public byte[] Body()
        {
            if (_body == null)
            {
                using var buffer = new MemoryStream();
                _context.Request.InputStream.CopyTo(buffer);
                _body = buffer.ToArray();
            }
            return _body;
        }

        public string BodyText() => Encoding.UTF8.GetString(Body());

        /// <summary>The body as form fields (application/x-www-form-urlencoded).</summary>
        public NameValueCollection Form() => HttpUtility.ParseQueryString(BodyText());

        /// <summary>The body as JSON, or null when it is empty or not JSON.</summary>
        public JToken JsonBody()
        {
            try { return string.IsNullOrWhiteSpace(BodyText()) ? null : JToken.Parse(BodyText()); }
            catch (JsonReaderException) { return null; }
        }

        /// <summary>A named value from the query, the form body or a JSON object body, in that order.</summary>
        public string Value(string name)
        {
            string value = Query[name];
            if (value != null) return value;
            string type = Header("Content-Type") ?? "";
            if (type.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)) return Form()[name];
            return JsonBody() is JObject json && json[name] is JValue field ? (string)field : null;
        }

        public void Json(object value, int status = 200, params (string Name, string Value)[] headers) =>
            Text(value is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(value), "application/json", status, headers);

        public void Text(string text, string contentType = "text/plain", int status = 200, params (string Name, string Value)[] headers) =>
            Bytes(Encoding.UTF8.GetBytes(text ?? ""), contentType + "; charset=utf-8", status, headers);

        public void Bytes(byte[] bytes, string contentType, int status = 200, params (string Name, string Value)[] headers)
        {
            if (_replied) return;
            _replied = true;
            var response = _context.Response;
            response.StatusCode = status;
            response.ContentType = contentType;
            foreach (var (name, value) in headers) response.AddHeader(name, value);
            response.ContentLength64 = bytes.Length;
            if (Method != "HEAD") response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Status(int status)
        {
            if (_replied) return;
            _replied = true;
            _context.Response.StatusCode = status;
            _context.Response.ContentLength64 = 0;
        }

        public void Redirect(string location)
        {
            _context.Response.AddHeader("Location", location);
            Status(302);
        }

        /// <summary>
        /// Serves a file with its type, answering a single byte range ("bytes=a-b", "bytes=a-",
        /// "bytes=-n") with 206 and a range past the end with 416; 404 when the file is missing.
        /// A request whose If-None-Match or If-Modified-Since still holds gets 304, and a Range
        /// whose If-Range names another version gets the whole file.
        /// </summary>
        public void File(string path, string contentType)
        {
            if (!System.IO.File.Exists(path))
            {
                Json(new { error = "not_found" }, 404);
                return;
            }
            var file = new FileInfo(path);
            DateTime written = file.LastWriteTimeUtc;
            string etag = "\"" + file.Length.ToString("x") + "-" + written.Ticks.ToString("x") + "\"";
            string lastModified = written.ToString("R");
            string ifNoneMatch = Header("If-None-Match");
            bool unchanged = ifNoneMatch != null
                ? ifNoneMatch.Split(',').Any(tag => tag.Trim() == etag || tag.Trim() == "*")
                : DateTime.TryParse(Header("If-Modified-Since"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime since)
                    && written.AddTicks(-(written.Ticks % TimeSpan.TicksPerSecond)) <= since;
            if (unchanged)
            {
                Bytes(new byte[0], contentType, 304, ("ETag", etag), ("Last-Modified", lastModified));
                return;
            }
            byte[] content = System.IO.File.ReadAllBytes(path);
            string range = Header("Range");
            string ifRange = Header("If-Range");
            if (range != null && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) && !range.Contains(",")
                && (ifRange == null || ifRange == etag || ifRange == lastModified))
            {
                string[] bounds = range.Substring(6).Split('-');
                long length = content.Length, start, end;
                if (bounds[0].Length == 0) { start = Math.Max(0, length - long.Parse(bounds[1])); end = length - 1; }
                else { start = long.Parse(bounds[0]); end = bounds[1].Length == 0 ? length - 1 : Math.Min(long.Parse(bounds[1]), length - 1); }
                if (start >= length || start > end)
                {
                    Bytes(new byte[0], contentType, 416, ("Content-Range", "bytes */" + length));
                    return;
                }
                byte[] part = new byte[end - start + 1];
                Array.Copy(content, start, part, 0, part.Length);
                Bytes(part, contentType, 206, ("Content-Range", $"bytes {start}-{end}/{length}"), ("Accept-Ranges", "bytes"), ("ETag", etag), ("Last-Modified", lastModified));
                return;
            }
            Bytes(content, contentType, 200, ("Accept-Ranges", "bytes"), ("ETag", etag), ("Last-Modified", lastModified));
        }

        /// <summary>
        /// Takes the request over as a WebSocket (the presence socket). Mono's HttpListener has no
        /// WebSocket accept, so there the upgrade is answered on the connection's own stream and the
        /// runtime's managed WebSocket (WebSocket.CreateFromStream) runs over it; a listener that
        /// accepts WebSockets itself is left to do so.
        /// </summary>
        public async Task<WebSocket> AcceptWebSocketAsync()
        {
            _replied = _upgraded = true;
            const BindingFlags Internal = BindingFlags.NonPublic | BindingFlags.Instance;
            object connection = typeof(HttpListenerContext).GetField("cnc", Internal)?.GetValue(_context);
            var stream = connection?.GetType().GetField("stream", Internal)?.GetValue(connection) as Stream;
            MethodInfo fromStream = typeof(WebSocket).GetMethod("CreateFromStream", new[] { typeof(Stream), typeof(bool), typeof(string), typeof(TimeSpan) });
            if (stream == null || fromStream == null) return (await _context.AcceptWebSocketAsync(null)).WebSocket;
            using var sha1 = SHA1.Create();
            string accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(Header("Sec-WebSocket-Key") + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            await stream.WriteAsync(head, 0, head.Length);
            return (WebSocket)fromStream.Invoke(null, new object[] { stream, true, null, TimeSpan.FromSeconds(30) });
        }

        public void Close()
        {
            if (_upgraded)
            {
                // The connection was a WebSocket: it ends here, with no HTTP reply after it.
                try { _context.Response.Abort(); } catch (Exception) { }
                return;
            }
            if (!_replied) Status(204);
            try { _context.Response.Close(); } catch (Exception) { }
        }
    }
}
