/*
 * Helpers the in-process connector tests of several areas share: the connector's own files and a
 * snapshot that puts them back after a test, requests with the headers and bodies the front end
 * sends, a reader for the connector's event streams, the stand-in for one of the connector's
 * static HttpClient fields that replays saved upstream replies, the access code a signed-in
 * connector holds (or a signed-out connector), input files for the hosted-services stand-in, the
 * connector's console output around a request, and a second simulator client that reads simulation
 * variables back from the SimConnect stand-in, as an observer of the simulator would.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json.Linq;
using ralveRio;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The connector's own files in its AppData, at the paths the connector computes for them.
    /// </summary>
    internal static class ConnectorFiles
    {
        public static string Settings => Environment.ExpandEnvironmentVariables(@"%AppData%\lanroNor\Settings.json");
        public static string PrivacyConsent => Environment.ExpandEnvironmentVariables(@"%AppData%\lanroNor\PrivacyConsent.json");
        public static string BackupPreference => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "lanroNor", "BackupPreferences.json");

        public static JObject ReadSettings() =>
            File.Exists(Settings) ? JObject.Parse(File.ReadAllText(Settings)) : new JObject();

        public static void WriteSettings(JObject settings) => File.WriteAllText(Settings, settings.ToString());

        /// <summary>Saves an access code as the sign-in does, so routes call the account services.</summary>
        public static void SetAccessCode()
        {
            var settings = ReadSettings();
            if (settings["root"] is not JObject root) settings["root"] = root = new JObject();
            root["accessCode"] = SignedInAccessCode.Code;
            WriteSettings(settings);
        }

        public static void WritePrivacyConsent(bool aggregateUsage) =>
            File.WriteAllText(PrivacyConsent, new JObject { ["aggregateUsage"] = aggregateUsage }.ToString());
    }

    /// <summary>
    /// Keeps the given files as they were and puts them back (or removes them) on Dispose; files
    /// and folders a test creates elsewhere are deleted then too.
    /// </summary>
    internal sealed class ConnectorFileSnapshot : IDisposable
    {
        private readonly Dictionary<string, byte[]> _saved = new Dictionary<string, byte[]>();
        private readonly List<string> _created = new List<string>();

        public ConnectorFileSnapshot(params string[] paths)
        {
            foreach (var path in paths) _saved[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        /// <summary>Deletes the file or folder (with its contents) on Dispose.</summary>
        public void DeleteOnDispose(string path) => _created.Add(path);

        public void Dispose()
        {
            foreach (var path in _created)
            {
                try
                {
                    if (Directory.Exists(path)) Directory.Delete(path, true);
                    else if (File.Exists(path)) File.Delete(path);
                }
                catch (IOException) { }
            }
            foreach (var pair in _saved)
            {
                if (pair.Value != null) WriteWhenFree(pair.Key, pair.Value);
                else if (File.Exists(pair.Key)) File.Delete(pair.Key);
            }
        }

        /// <summary>
        /// Writes the file back once the connector, which may be reading it at that moment (Mono
        /// reports a sharing violation), lets go of it.
        /// </summary>
        private static void WriteWhenFree(string path, byte[] bytes)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    File.WriteAllBytes(path, bytes);
                    return;
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(50);
                }
            }
        }
    }

    /// <summary>
    /// The in-process connector's console output while the steps run and for a second after, as a
    /// request's handler may still be running behind a reply the test has already read.
    /// </summary>
    internal static class ConnectorConsole
    {
        public static async Task<string> DuringAsync(Func<Task> steps)
        {
            var output = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                await steps();
                await Task.Delay(1000);
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }
    }

    /// <summary>
    /// Requests with the headers a page of the front end sends (Origin, Referer, a Host naming the
    /// connector's local origin, custom X- headers) and binary bodies and replies.
    /// </summary>
    internal static class ConnectorRequests
    {
        public static Task<(HttpStatusCode Status, string Body, HttpResponseHeaders Headers)> SendAsync(
            this ConnectorFixture c, HttpMethod method, string path, JToken body, params (string Name, string Value)[] headers) =>
            c.SendAsync(method, path, body?.ToString(), headers);

        public static async Task<(HttpStatusCode Status, string Body, HttpResponseHeaders Headers)> SendAsync(
            this ConnectorFixture c, HttpMethod method, string path, string body, params (string Name, string Value)[] headers)
        {
            using var response = await c.RequestAsync(method, path, body == null ? null : new StringContent(body, Encoding.UTF8, "application/json"), headers);
            return (response.StatusCode, await response.Content.ReadAsStringAsync(), response.Headers);
        }

        /// <summary>A GET whose reply is read as bytes.</summary>
        public static async Task<(HttpStatusCode Status, byte[] Body, HttpResponseHeaders Headers)> GetBytesAsync(
            this ConnectorFixture c, string path, params (string Name, string Value)[] headers)
        {
            using var response = await c.RequestAsync(HttpMethod.Get, path, null, headers);
            return (response.StatusCode, await response.Content.ReadAsByteArrayAsync(), response.Headers);
        }

        /// <summary>A POST of raw bytes of the given content type.</summary>
        public static async Task<(HttpStatusCode Status, string Body)> PostBytesAsync(
            this ConnectorFixture c, string path, byte[] body, string contentType, params (string Name, string Value)[] headers)
        {
            var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            using var response = await c.RequestAsync(HttpMethod.Post, path, content, headers);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        /// <summary>Sends the request and returns the whole reply, its content read.</summary>
        public static async Task<HttpResponseMessage> RequestAsync(
            this ConnectorFixture c, HttpMethod method, string path, HttpContent content, params (string Name, string Value)[] headers)
        {
            using var request = new HttpRequestMessage(method, path.TrimStart('/')) { Content = content };
            foreach (var (name, value) in headers)
            {
                if (name == "Host") request.Headers.Host = value;
                else if (name == "Referer") request.Headers.Referrer = new Uri(value);
                else request.Headers.TryAddWithoutValidation(name, value);
            }
            return await c.Http.SendAsync(request);
        }
    }

    /// <summary>An open event stream of the connector (a text/event-stream GET route), read message by message.</summary>
    internal sealed class ConnectorEventStream : IDisposable
    {
        private readonly HttpResponseMessage _response;
        private readonly StreamReader _reader;
        private readonly string _path;

        private ConnectorEventStream(HttpResponseMessage response, Stream stream, string path)
        {
            _response = response;
            _reader = new StreamReader(stream, Encoding.UTF8);
            _path = path;
        }

        public static async Task<ConnectorEventStream> OpenAsync(ConnectorFixture c, string path)
        {
            var response = await c.Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, path.TrimStart('/')), HttpCompletionOption.ResponseHeadersRead);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
            return new ConnectorEventStream(response, await response.Content.ReadAsStreamAsync(), path);
        }

        /// <summary>The next data message that matches, within the given seconds.</summary>
        public async Task<JObject> NextAsync(Func<JObject, bool> match, int seconds = 10)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var read = _reader.ReadLineAsync();
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero || await Task.WhenAny(read, Task.Delay(remaining)) != read)
                    throw new TimeoutException("no matching event arrived on " + _path);
                var line = await read;
                if (line == null) throw new EndOfStreamException("the event stream " + _path + " ended");
                if (!line.StartsWith("data: ")) continue;
                var message = JObject.Parse(line.Substring(6));
                if (match(message)) return message;
            }
        }

        public void Dispose()
        {
            _reader.Dispose();
            _response.Dispose();
        }
    }

    /// <summary>
    /// Stands in for one of the connector's static HttpClient fields for the length of a test:
    /// each request sent through it is recorded and answered by the given function with a saved
    /// reply. The connector's own client comes back on Dispose.
    /// </summary>
    internal sealed class UpstreamReplay : IDisposable
    {
        private readonly FieldInfo _field;
        private readonly object _original;
        private readonly List<HttpRequestMessage> _sent = new List<HttpRequestMessage>();

        public UpstreamReplay(string clientField, Func<HttpRequestMessage, HttpResponseMessage> reply)
        {
            _field = typeof(WebServer).GetField(clientField, BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingFieldException(nameof(WebServer), clientField);
            _original = _field.GetValue(null);
            _field.SetValue(null, new HttpClient(new Handler(request =>
            {
                lock (_sent) _sent.Add(request);
                return reply(request);
            })));
        }

        /// <summary>The requests the connector sent, in order.</summary>
        public IReadOnlyList<HttpRequestMessage> Sent { get { lock (_sent) return _sent.ToList(); } }

        public static HttpResponseMessage Text(HttpStatusCode status, string body, string mediaType) =>
            new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) };

        public static HttpResponseMessage Bytes(HttpStatusCode status, byte[] body, string mediaType)
        {
            var response = new HttpResponseMessage(status) { Content = new ByteArrayContent(body) };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
            return response;
        }

        public void Dispose() => _field.SetValue(null, _original);

        /// <summary>Answers each request with the given function, without a network.</summary>
        internal sealed class Handler : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, HttpResponseMessage> _reply;
            public Handler(Func<HttpRequestMessage, HttpResponseMessage> reply) { _reply = reply; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(_reply(request));
        }
    }

    /// <summary>
    /// The access code a signed-in connector holds (Main keeps the one it validated), or the given
    /// one (another account's, or none); the cloud relays send it upstream. The previous value
    /// comes back on Dispose.
    /// </summary>
    internal sealed class SignedInAccessCode : IDisposable
    {
        public static string Code => ConnectorFixture.AccessCode;
        private readonly string _previous = Program.accessCode;
        public SignedInAccessCode(string code = null) { Program.accessCode = code ?? Code; }
        public void Dispose() => Program.accessCode = _previous;
    }

    /// <summary>
    /// A connector that holds no sign-in: no access code in memory or in the settings. The
    /// fixture's sign-in comes back on Dispose.
    /// </summary>
    internal sealed class SignedOut : IDisposable
    {
        private readonly ConnectorFileSnapshot _settings = new ConnectorFileSnapshot(ConnectorFiles.Settings);
        private readonly string _previous = Program.accessCode;

        public SignedOut()
        {
            var settings = ConnectorFiles.ReadSettings();
            (settings["root"] as JObject)?.Remove("accessCode");
            ConnectorFiles.WriteSettings(settings);
            Program.accessCode = null;
        }

        public void Dispose()
        {
            _settings.Dispose();
            Program.accessCode = _previous;
        }
    }

    /// <summary>Reads simulation variables from the simulator as a client of its own.</summary>
    internal static class SimulatorProbe
    {
        private enum ProbeId { Definition = 7001, Request = 7001 }

        /// <summary>Reads one simulation variable, in the given units.</summary>
        public static double Read(string name, string units = "number")
        {
            using var probe = new SimConnect("tests probe", IntPtr.Zero, 0, null, 0);
            double? value = null;
            probe.OnRecvSimobjectData += (_, data) => value = (double)data.dwData[0];
            probe.AddToDataDefinition(ProbeId.Definition, name, units, SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            probe.RegisterDataDefineStruct<double>(ProbeId.Definition);
            probe.RequestDataOnSimObject(ProbeId.Request, ProbeId.Definition, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (value == null && DateTime.UtcNow < deadline)
            {
                probe.ReceiveMessage();
                if (value == null) Thread.Sleep(20);
            }
            return value ?? throw new TimeoutException("the simulator did not answer for " + name);
        }
    }

    /// <summary>Input for the hosted-services stand-in, put into its data folder for the length of a test.</summary>
    internal static class HostedInput
    {
        /// <summary>Writes the files (paths relative to the data folder); on Dispose they are as they were before.</summary>
        public static ConnectorFileSnapshot PutHosted(this ConnectorFixture c, params (string Path, string Content)[] files) =>
            c.PutHosted(files.Select(file => (file.Path, Encoding.UTF8.GetBytes(file.Content))).ToArray());

        /// <summary>Writes the files as bytes; on Dispose they are as they were before.</summary>
        public static ConnectorFileSnapshot PutHosted(this ConnectorFixture c, params (string Path, byte[] Content)[] files)
        {
            var snapshot = new ConnectorFileSnapshot(files.Select(file => Path.Combine(c.HostedData, file.Path)).ToArray());
            foreach (var (path, content) in files)
            {
                string full = Path.Combine(c.HostedData, path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllBytes(full, content);
            }
            return snapshot;
        }
    }
}
