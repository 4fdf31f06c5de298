/*
 * Tests of the GSX ground-services jobs of the connector (H1 remote link and raw control, H2 fuel and
 * boarding order with its Complete Now and Abort, H3 parking stands, H4 departure and pushback, H5
 * deboarding through GSX), run against the in-process connector over its HTTP routes. The GSX
 * add-on's remote API is a local WebSocket whose port the connector reads from
 * %AppData%\Virtuali\CouatlAddons.ini; FakeGsxRemote below is a small fake of it in this test
 * process: it answers the connector's subscribe with a hello and a snapshot, records each command
 * frame and answers it with a result frame. On the same port it answers the add-on's local HTTP
 * action route (/api/sim/menuCommand), and it reports deboarding as GSX does, through its
 * deboarding-state variable in the simulator. The link only starts while the simulator and the
 * Couatl engine processes run, so the fake also runs two idle processes under those names; they
 * read a pipe from this process, so they end with it however it ends.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json.Linq;
using ralveRio;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// A fake of the GSX remote API (one WebSocket client at a time), shared by the test classes
    /// because the connector keeps one link loop that reconnects to whatever port the ini names.
    /// </summary>
    internal sealed class FakeGsxRemote
    {
        private static FakeGsxRemote _instance;
        private static readonly object InstanceLock = new object();

        private readonly ConnectorFixture _fixture;
        private readonly object _sync = new object();
        private readonly List<Process> _processes = new List<Process>();
        private TcpListener _listener;
        private NetworkStream _client;
        private JObject _snapshot = NewSnapshot();
        private readonly List<JObject> _commands = new List<JObject>();
        private readonly List<(string Route, JObject Body)> _localActions = new List<(string Route, JObject Body)>();
        private Func<JObject, JObject> _answer;

        private enum LVarId { Definition = 7101 }

        /// <summary>The GSX remote port written into CouatlAddons.ini.</summary>
        public int Port { get; private set; }

        private FakeGsxRemote(ConnectorFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>Returns the shared fake, listening, with the connector linked to it.</summary>
        public static FakeGsxRemote Connect(ConnectorFixture fixture)
        {
            lock (InstanceLock)
            {
                if (_instance == null)
                {
                    _instance = new FakeGsxRemote(fixture);
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => _instance.StopProcesses();
                }
                _instance.StartProcesses();
            }
            _instance.Reset();
            _instance.Listen();
            ConnectorFixture.WaitUntil(() => _instance.LinkReady(fixture), TimeSpan.FromSeconds(60), "the GSX remote link");
            return _instance;
        }

        /// <summary>
        /// Takes the add-on off line (when a test started it) so the connector works without GSX.
        /// </summary>
        public static void GoOffline(ConnectorFixture fixture)
        {
            FakeGsxRemote instance;
            lock (InstanceLock) instance = _instance;
            instance?.Disconnect(fixture);
        }

        /// <summary>A fresh snapshot: GSX running, menu hidden, no services in progress.</summary>
        public static JObject NewSnapshot() => new JObject
        {
            ["type"] = "snapshot",
            ["menuShown"] = false,
            ["menuOpen"] = false,
            ["services"] = new JArray(),
            ["settings"] = new JObject { ["ui_verbosity"] = 2 }
        };

        /// <summary>Clears the recorded commands and the answer rule, and sends a fresh snapshot.</summary>
        public void Reset()
        {
            lock (_sync)
            {
                _commands.Clear();
                _localActions.Clear();
                _answer = null;
            }
            SetSnapshot(NewSnapshot());
        }

        /// <summary>Sets the answer rule: the reply frame for a command (null: answer ok with no payload).</summary>
        public void Answer(Func<JObject, JObject> answer)
        {
            lock (_sync) _answer = answer;
        }

        /// <summary>Replaces the add-on's state and pushes it to the connector as a full snapshot.</summary>
        public void SetSnapshot(JObject snapshot)
        {
            lock (_sync) _snapshot = (JObject)snapshot.DeepClone();
            Send(snapshot);
        }

        /// <summary>Changes the add-on's state at a JSON pointer path and pushes that as one patch frame.</summary>
        public void Patch(string path, JToken value)
        {
            lock (_sync)
            {
                string[] segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                JToken cursor = _snapshot;
                for (int i = 0; i < segments.Length; i++)
                {
                    bool last = i == segments.Length - 1;
                    JToken next = last ? value?.DeepClone() : int.TryParse(segments[i + 1], out _) ? new JArray() : new JObject();
                    if (cursor is JArray array && int.TryParse(segments[i], out int index))
                    {
                        while (array.Count <= index) array.Add(JValue.CreateNull());
                        if (last || array[index].Type == JTokenType.Null) array[index] = next;
                        cursor = array[index];
                    }
                    else
                    {
                        var obj = (JObject)cursor;
                        if (last || obj[segments[i]] == null || obj[segments[i]].Type == JTokenType.Null) obj[segments[i]] = next;
                        cursor = obj[segments[i]];
                    }
                }
                Send(new JObject { ["type"] = "patch", ["path"] = path, ["value"] = value });
            }
        }

        /// <summary>Pushes one event frame with the topic (and the extra fields).</summary>
        public void Event(string topic, JObject fields = null)
        {
            var frame = new JObject { ["type"] = "event", ["topic"] = topic };
            if (fields != null) frame.Merge(fields);
            Send(frame);
        }

        /// <summary>The bodies posted to the add-on's local HTTP action route since the last reset.</summary>
        public List<JObject> LocalActions(string route)
        {
            lock (_sync)
                return _localActions.Where(a => a.Route == route).Select(a => (JObject)a.Body.DeepClone()).ToList();
        }

        /// <summary>
        /// Reports the deboarding state as GSX does, in its L:FSDT_GSX_DEBOARDING_STATE variable in
        /// the simulator (1 available, 4 requested, 5 in progress, 6 completed; 0 unset).
        /// </summary>
        public static void SetDeboardingState(int state)
        {
            using var couatl = new SimConnect("fake GSX", IntPtr.Zero, 0, null, 0);
            couatl.AddToDataDefinition(LVarId.Definition, "L:FSDT_GSX_DEBOARDING_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            couatl.SetDataOnSimObject(LVarId.Definition, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, (double)state);
        }

        /// <summary>The command frames received since the last reset, other than the connector's own upkeep.</summary>
        public List<JObject> Commands(string verb = null)
        {
            lock (_sync)
                return _commands.Where(c => verb == null || (string)c["verb"] == verb).Select(c => (JObject)c.DeepClone()).ToList();
        }

        /// <summary>Waits until a command with the verb has arrived and returns the first such.</summary>
        public JObject WaitForCommand(string verb, TimeSpan timeout)
        {
            ConnectorFixture.WaitUntil(() => Commands(verb).Count > 0, timeout, "GSX command " + verb);
            return Commands(verb)[0];
        }

        /// <summary>Stops listening and drops the connector's socket, as when Couatl quits.</summary>
        public void Disconnect(ConnectorFixture fixture)
        {
            CloseListener();
            ConnectorFixture.WaitUntil(() => !(bool)fixture.GetJsonAsync("/lanronor/gsx/v2/state").Result["Connected"],
                TimeSpan.FromSeconds(30), "the GSX remote link to drop");
        }

        private void CloseListener()
        {
            lock (_sync)
            {
                _listener?.Stop();
                _listener = null;
                try { _client?.Close(); } catch (IOException) { }
                _client = null;
            }
        }

        private bool LinkReady(ConnectorFixture fixture)
        {
            JObject state = fixture.GetJsonAsync("/lanronor/gsx/v2/state").Result;
            return (bool)state["Available"] && (bool)state["GsxRunning"] && (int)state["Port"] == Port;
        }

        /// <summary>
        /// Stops listening, drops the connector's socket and ends the idle simulator and Couatl
        /// processes; the connector's link then stays down.
        /// </summary>
        public static void Shutdown()
        {
            lock (InstanceLock)
            {
                if (_instance == null) return;
                _instance.CloseListener();
                _instance.StopProcesses();
            }
        }

        private void StartProcesses()
        {
            if (_processes.Count > 0) return;
            // Idle programs under the names the connector looks for before linking.
            string folder = Path.Combine(_fixture.Root, "processes");
            Directory.CreateDirectory(folder);
            foreach (string name in new[] { "FlightSimulator", "couatl64_MSFS" })
            {
                string path = Path.Combine(folder, name);
                // A copy of cat reading a pipe from this process: it idles until this process
                // closes the pipe, which also happens when this process ends without cleaning up.
                File.Copy("/bin/cat", path, true);
                using (var chmod = Process.Start("chmod", "+x \"" + path + "\"")) chmod.WaitForExit();
                _processes.Add(Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, RedirectStandardInput = true }));
            }
        }

        private void StopProcesses()
        {
            foreach (Process process in _processes)
            {
                ChildProcess.Kill(process);
                process.Dispose();
            }
            _processes.Clear();
        }

        private void Listen()
        {
            lock (_sync)
            {
                if (_listener != null) return;
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                string virtuali = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Virtuali");
                Directory.CreateDirectory(virtuali);
                File.WriteAllText(Path.Combine(virtuali, "CouatlAddons.ini"),
                    "[Couatl]\r\nui_verbosity=2\r\nremote_server_port=" + Port + "\r\n");
                TcpListener listener = _listener;
                _ = Task.Run(() => AcceptLoop(listener));
            }
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(tcp));
            }
        }

        private void Serve(TcpClient tcp)
        {
            using (tcp)
            {
                NetworkStream stream = tcp.GetStream();
                try
                {
                    string head = ReadHead(stream);
                    if (HeaderValue(head, "Sec-WebSocket-Key") == null)
                    {
                        ServeLocalAction(stream, head);
                        return;
                    }
                    Handshake(stream, head);
                    lock (_sync)
                    {
                        try { _client?.Close(); } catch (IOException) { }
                        _client = stream;
                    }
                    while (true)
                    {
                        string text = ReadMessage(stream);
                        if (text == null) break;
                        OnFrame(stream, JObject.Parse(text));
                    }
                }
                catch (Exception) { }
                finally
                {
                    lock (_sync)
                        if (ReferenceEquals(_client, stream)) _client = null;
                }
            }
        }

        private void OnFrame(NetworkStream stream, JObject frame)
        {
            string type = (string)frame["type"];
            if (type == "subscribe")
            {
                Write(stream, new JObject { ["type"] = "hello", ["gsxRunning"] = true, ["capabilities"] = new JArray("handlerSet") });
                lock (_sync) Write(stream, _snapshot);
                return;
            }
            if (type != "command") return;

            string verb = (string)frame["verb"];
            JObject reply;
            if (verb == "state.get" && ((string)frame["id"]).StartsWith("lanronor-state-"))
            {
                // The link's own keep-alive refresh.
                lock (_sync) Write(stream, _snapshot);
                reply = new JObject { ["ok"] = true };
            }
            else
            {
                Func<JObject, JObject> answer;
                lock (_sync)
                {
                    _commands.Add((JObject)frame.DeepClone());
                    answer = _answer;
                }
                reply = answer?.Invoke(frame) ?? new JObject { ["ok"] = true };
                if (verb == "state.get")
                    lock (_sync) Write(stream, _snapshot);
            }
            reply["type"] = "result";
            reply["id"] = frame["id"];
            lock (_sync) Write(stream, reply);
        }

        private void Send(JObject frame)
        {
            lock (_sync)
            {
                if (_client == null) return;
                try { Write(_client, frame); } catch (IOException) { }
            }
        }

        /// <summary>Reads an HTTP request or upgrade head, up to and with its blank line.</summary>
        private static string ReadHead(NetworkStream stream)
        {
            var header = new StringBuilder();
            while (!header.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0) throw new IOException("closed during the request head");
                header.Append((char)b);
            }
            return header.ToString();
        }

        private static string HeaderValue(string head, string name) =>
            head.Split(new[] { "\r\n" }, StringSplitOptions.None)
                .Select(line => line.Split(new[] { ':' }, 2))
                .FirstOrDefault(parts => parts.Length == 2 && parts[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))?[1].Trim();

        /// <summary>
        /// The add-on's local HTTP action route: POST /api/sim/menuCommand with a menu key (and
        /// value) runs that GSX menu item; MENU_ITEM_START_DEBOARDING requests deboarding, which
        /// GSX reports as requested (4). Each request is recorded; another route is a 404.
        /// </summary>
        private void ServeLocalAction(NetworkStream stream, string head)
        {
            string[] requestLine = head.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
            string route = requestLine.Length > 1 ? requestLine[1] : "";
            if (string.Equals(HeaderValue(head, "Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
                WriteAscii(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            string text = Encoding.UTF8.GetString(ReadExactly(stream, int.TryParse(HeaderValue(head, "Content-Length"), out int length) ? length : 0));
            JObject body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            lock (_sync) _localActions.Add((route, body));

            bool known = requestLine[0] == "POST" && route == "/api/sim/menuCommand";
            if (known && (string)body["key"] == "MENU_ITEM_START_DEBOARDING")
                SetDeboardingState(4);
            JObject reply = known ? new JObject { ["ok"] = true } : new JObject { ["ok"] = false, ["error"] = "No action at " + route };
            byte[] payload = Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None));
            WriteAscii(stream, (known ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Type: application/json\r\nContent-Length: "
                + payload.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(payload, 0, payload.Length);
        }

        private static void WriteAscii(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void Handshake(NetworkStream stream, string head)
        {
            string key = HeaderValue(head, "Sec-WebSocket-Key");
            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            WriteAscii(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
        }

        /// <summary>Reads one whole text message (joining fragments); null when the client closes.</summary>
        private static string ReadMessage(NetworkStream stream)
        {
            var message = new MemoryStream();
            while (true)
            {
                byte[] head = ReadExactly(stream, 2);
                bool fin = (head[0] & 0x80) != 0;
                int opcode = head[0] & 0x0F;
                long length = head[1] & 0x7F;
                if (length == 126) { byte[] l = ReadExactly(stream, 2); length = (l[0] << 8) | l[1]; }
                else if (length == 127) { byte[] l = ReadExactly(stream, 8); length = 0; foreach (byte b in l) length = (length << 8) | b; }
                byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(stream, 4) : null;
                byte[] payload = ReadExactly(stream, (int)length);
                if (mask != null)
                    for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                if (opcode == 8) return null;
                if (opcode == 9 || opcode == 10) continue;
                message.Write(payload, 0, payload.Length);
                if (fin) return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) throw new IOException("closed");
                read += n;
            }
            return buffer;
        }

        private static void Write(NetworkStream stream, JObject frame)
        {
            byte[] payload = Encoding.UTF8.GetBytes(frame.ToString(Newtonsoft.Json.Formatting.None));
            var head = new List<byte> { 0x81 };
            if (payload.Length < 126) head.Add((byte)payload.Length);
            else if (payload.Length <= ushort.MaxValue) { head.Add(126); head.Add((byte)(payload.Length >> 8)); head.Add((byte)payload.Length); }
            else { head.Add(127); for (int shift = 56; shift >= 0; shift -= 8) head.Add((byte)((long)payload.Length >> shift)); }
            stream.Write(head.ToArray(), 0, head.Count);
            stream.Write(payload, 0, payload.Length);
        }
    }

    [Collection(ConnectorCollection.Name)]
    public class GsxTests : IClassFixture<GsxTests.AddOnShutdown>
    {
        /// <summary>
        /// Takes the fake add-on and its processes away once the class has run, so later tests
        /// find a machine without GSX.
        /// </summary>
        public sealed class AddOnShutdown : IDisposable
        {
            public void Dispose() => FakeGsxRemote.Shutdown();
        }

        private readonly ConnectorFixture _fixture;

        public GsxTests(ConnectorFixture fixture)
        {
            _fixture = fixture;
        }

        // H1: the link shows the add-on's state, and a raw command reaches it and brings back its answer.
        [Fact]
        public async Task Gsx_state_shows_the_remote_snapshot_and_a_raw_command_returns_the_addons_answer()
        {
            FakeGsxRemote gsx = FakeGsxRemote.Connect(_fixture);
            JObject snapshot = FakeGsxRemote.NewSnapshot();
            snapshot["menuShown"] = true;
            snapshot["services"] = new JArray(new JObject { ["id"] = "Refueling", ["state"] = "available" });
            gsx.SetSnapshot(snapshot);
            gsx.Answer(command => new JObject { ["ok"] = true, ["payload"] = new JObject { ["echo"] = command["args"]["key"] } });

            ConnectorFixture.WaitUntil(() => (bool)_fixture.GetJsonAsync("/lanronor/gsx/v2/state").Result["MenuShown"],
                TimeSpan.FromSeconds(10), "the snapshot to reach the connector");
            JObject state = await _fixture.GetJsonAsync("/lanronor/gsx/v2/state");
            Assert.True((bool)state["Connected"]);
            Assert.Equal("Refueling", (string)state["Refueling"]["id"]);

            JObject result = await _fixture.PostJsonAsync("/lanronor/gsx/v2/command",
                new { verb = "settings.get", args = new { key = "ui_verbosity" } });
            Assert.True((bool)result["Success"]);
            Assert.Equal("ui_verbosity", (string)result["Payload"]["echo"]);
            JObject sent = gsx.WaitForCommand("settings.get", TimeSpan.FromSeconds(5));
            Assert.Equal("ui_verbosity", (string)sent["args"]["key"]);
        }

        // H1: snapshot patches from the add-on are applied to the state the connector shows.
        [Fact]
        public async Task Gsx_state_follows_the_addons_patches()
        {
            FakeGsxRemote gsx = FakeGsxRemote.Connect(_fixture);
            JObject snapshot = FakeGsxRemote.NewSnapshot();
            snapshot["services"] = new JArray(new JObject { ["id"] = "Refueling", ["state"] = "available" });
            gsx.SetSnapshot(snapshot);

            gsx.Patch("/services/0/state", "performing");
            gsx.Patch("/gateProperties/1", "No Pushback");

            ConnectorFixture.WaitUntil(() => (string)_fixture.GetJsonAsync("/lanronor/gsx/v2/state").Result["Refueling"]?["state"] == "performing",
                TimeSpan.FromSeconds(10), "the patch to reach the connector");
            JObject state = await _fixture.GetJsonAsync("/lanronor/gsx/v2/state");
            Assert.Equal(new JArray(null, "No Pushback"), state["Snapshot"]["gateProperties"]);
        }

        // H1: a command GSX refuses comes back as 409 with its code; without the link it is 503.
        [Fact]
        public async Task Gsx_command_refused_or_unlinked_gives_409_or_503()
        {
            FakeGsxRemote gsx = FakeGsxRemote.Connect(_fixture);
            gsx.Answer(_ => new JObject { ["ok"] = false, ["error"] = new JObject { ["code"] = "menu_busy", ["message"] = "A menu is already open." } });

            var (status, body) = await _fixture.PostAsync("/lanronor/gsx/v2/command", new { verb = "menu.open" });
            Assert.Equal(HttpStatusCode.Conflict, status);
            JObject refused = JObject.Parse(body);
            Assert.Equal("menu_busy", (string)refused["Code"]);
            Assert.Equal("A menu is already open.", (string)refused["Error"]);

            gsx.Disconnect(_fixture);
            (status, body) = await _fixture.PostAsync("/lanronor/gsx/v2/command", new { verb = "menu.open" });
            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            Assert.Equal("not_connected", (string)JObject.Parse(body)["Code"]);
        }

        // H1: the menu, menu pick and refuel routes send their own verbs and arguments.
        [Theory]
        [InlineData("/lanronor/gsx/v2/menu", "{\"action\":\" Close \"}", "menu.close", "{}")]
        [InlineData("/lanronor/gsx/v2/menu/pick", "3", "menu.pick", "{\"index\":3}")]
        [InlineData("/lanronor/gsx/v2/refuel", "{}", "service.trigger", "{\"service\":\"Refueling\"}")]
        public async Task Gsx_menu_and_refuel_routes_send_their_commands(string route, string body, string verb, string args)
        {
            FakeGsxRemote gsx = FakeGsxRemote.Connect(_fixture);

            JObject result = await _fixture.PostJsonAsync(route, body);

            Assert.True((bool)result["Success"]);
            JObject sent = gsx.WaitForCommand(verb, TimeSpan.FromSeconds(5));
            Assert.Equal(JObject.Parse(args), sent["args"]);
        }

        // H1: a menu pick needs a non-negative index, and the command, menu and pick routes need
        // a whole JSON body; nothing is sent otherwise.
        [Theory]
        [InlineData("/lanronor/gsx/v2/menu/pick", "-1", "invalid_index")]
        [InlineData("/lanronor/gsx/v2/menu/pick", "{\"index\":", "invalid_json")]
        [InlineData("/lanronor/gsx/v2/menu", "{\"action\":", "invalid_json")]
        [InlineData("/lanronor/gsx/v2/command", "{\"verb\":\"menu.open\"", "invalid_json")]
        public async Task Gsx_menu_routes_refuse_a_bad_index_or_body(string route, string body, string error)
        {
            FakeGsxRemote gsx = FakeGsxRemote.Connect(_fixture);

            var (status, text) = await _fixture.PostAsync(route, body);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(error, (string)JObject.Parse(text)["error"]);
            Assert.DoesNotContain(gsx.Commands(), c => ((string)c["verb"]).StartsWith("menu."));
        }

        /// <summary>GSX's published airport: two stands (one of them not a parking) and the profile it read them from.</summary>
        private void PublishAirport(FakeGsxRemote gsx, string profileIni)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // GSX names its data sources with the Windows %APPDATA% variable (written here with
            // forward slashes, which both Windows and this test machine read as separators).
            Environment.SetEnvironmentVariable("APPDATA", appData);
            string profiles = Path.Combine(appData, "Virtuali", "GSX", "MSFS");
            Directory.CreateDirectory(profiles);
            File.WriteAllText(Path.Combine(profiles, "egll-lanronor.ini"), profileIni);

            JObject snapshot = FakeGsxRemote.NewSnapshot();
            snapshot["handlerData"] = new JObject
            {
                ["airport"] = new JObject
                {
                    ["icao"] = "EGLL",
                    ["name"] = "London Heathrow",
                    ["dataSourcesAvailable"] = new JArray("Profile: %APPDATA%/Virtuali/GSX/MSFS/egll-lanronor.ini"),
                    ["parkings"] = new JArray(
                        new JObject { ["index"] = 0, ["uiGateName"] = "Stand 501", ["uiName"] = "Stand 501", ["type"] = 8, ["lat"] = 51.4700, ["lon"] = -0.4500, ["hasJetway"] = true },
                        new JObject { ["index"] = 1, ["uiName"] = "Runway hold", ["isParking"] = false, ["lat"] = 51.4800, ["lon"] = -0.4600 })
                }
            };
            gsx.SetSnapshot(snapshot);
        }

        // H3: the stands GSX publishes for the aircraft's airport are listed, matched to the
        // pilot's GSX airport profile.
        [Fact]
        public async Task Gsx_stands_list_the_airports_parkings_with_their_profile_names()
        {
            FakeGsxRemote gsx = FakeGsxRemote.Connect(_fixture);
            PublishAirport(gsx, "[gate 501]\r\ntype = 8\r\nthis_parking_pos = 51.47001 -0.45001 0\r\n");

            JObject stands = await _fixture.GetJsonAsync("/lanronor/gsx/stands?icao=egll");

            Assert.True((bool)stands["listOk"]);
            Assert.Equal(1, (int)stands["count"]);
            JObject stand = (JObject)stands["stands"][0];
            Assert.Equal("gate 501", (string)stand["profileKey"]);
            Assert.Equal("gate 501", (string)stand["identifier"]);
            Assert.True((bool)stand["hasJetway"]);
            Assert.NotEmpty(gsx.Commands("state.get"));
        }

        // H3: only a valid ICAO of the airport GSX has loaded is listed.
        [Theory]
        [InlineData("E-LL", HttpStatusCode.BadRequest, "invalid_airport")]
        [InlineData("LFPG", HttpStatusCode.Conflict, "airport_not_loaded")]
        public async Task Gsx_stands_refuse_other_airports(string icao, HttpStatusCode expected, string error)
        {
            FakeGsxRemote gsx = FakeGsxRemote.Connect(_fixture);
            PublishAirport(gsx, "");

            var (status, body) = await _fixture.GetAsync("/lanronor/gsx/stands?icao=" + icao);

            Assert.Equal(expected, status);
            JObject document = JObject.Parse(body);
            Assert.Equal(error, (string)document["error"]);
            Assert.Empty((JArray)document["stands"] ?? new JArray());
        }

        /// <summary>
        /// A parked A350 whose loadsheet was issued before the connector (re)started, at a GSX stand
        /// with or without the no-pushback marking; departure tracking starts afresh.
        /// </summary>
        private FakeGsxRemote ReadyForDeparture(bool noPushbackStand)
        {
            FakeGsxRemote gsx = FakeGsxRemote.Connect(_fixture);
            JObject snapshot = FakeGsxRemote.NewSnapshot();
            snapshot["gateProperties"] = noPushbackStand ? new JArray("No_Pushback") : new JArray();
            gsx.SetSnapshot(snapshot);
            ConnectorFixture.WaitUntil(() => _fixture.GetJsonAsync("/lanronor/gsx/v2/state").Result["Snapshot"]?["gateProperties"] != null,
                TimeSpan.FromSeconds(10), "the stand's properties");
            GroundSim.Load(_fixture, GroundSim.A350Folder, "Departure A350", new JObject { ["L:INI_GROUNDCONNECTION_L"] = 1 });
            File.WriteAllText(UserDataStorage.FinalLoadsheetStatePath,
                new JObject { ["PlanId"] = "departure-h4", ["Snapshot"] = new JObject() }.ToString());
            WebServer.BindAuthenticatedUserLoadsheetState();
            Program.ResetGsxDepartureProgressForFlightCycle("departure test");
            return gsx;
        }

        private void EndDeparture()
        {
            File.WriteAllText(UserDataStorage.FinalLoadsheetStatePath, "{}");
            WebServer.BindAuthenticatedUserLoadsheetState();
            Program.ResetGsxDepartureProgressForFlightCycle("departure test finished");
        }

        // H4: from a no-pushback stand the departure is confirmed without a tug: the profile's
        // ground equipment is removed and the departure completes.
        [Fact]
        public async Task Self_manoeuvring_departure_removes_ground_equipment_and_completes()
        {
            ReadyForDeparture(true);
            try
            {
                JObject equipment = await _fixture.GetJsonAsync("/lanronor/gsx/v2/departure-equipment");
                Assert.True((bool)equipment["automaticRemoval"]);
                Assert.True((bool)equipment["selfManoeuvring"]);
                Assert.Equal("DEPARTURE_READY", (string)(await _fixture.GetJsonAsync("/lanronor/turnaround/status"))["phase"]);

                JObject confirmed = await _fixture.PostJsonAsync("/lanronor/gsx/v2/self-manoeuvring-departure", new { });

                Assert.True((bool)confirmed["automaticRemoval"]);
                Assert.Equal("DEPARTURE_COMPLETED", (string)confirmed["status"]["phase"]);
                Assert.Equal(0, SimulatorProbe.Read("L:INI_GROUNDCONNECTION_L"));
            }
            finally
            {
                EndDeparture();
            }
        }

        // H4: handing the departure to the simulator's own pushback completes it as well.
        [Fact]
        public async Task Msfs_pushback_handover_completes_the_departure()
        {
            ReadyForDeparture(false);
            try
            {
                JObject handedOver = await _fixture.PostJsonAsync("/lanronor/gsx/v2/msfs-departure-handover", new { });

                Assert.Equal("DEPARTURE_COMPLETED", (string)handedOver["status"]["phase"]);
                Assert.Equal(1, SimulatorProbe.Read("L:INI_GROUNDCONNECTION_L"));
            }
            finally
            {
                EndDeparture();
            }
        }

        // H4: no departure is confirmed from a pushback stand, or before the aircraft is ready.
        [Theory]
        [InlineData("/lanronor/gsx/v2/self-manoeuvring-departure", false, true, "no longer marked as no pushback")]
        [InlineData("/lanronor/gsx/v2/self-manoeuvring-departure", true, false, "no longer ready for departure")]
        [InlineData("/lanronor/gsx/v2/msfs-departure-handover", false, false, "no longer ready for departure")]
        public async Task Departure_confirmations_refuse_when_the_stand_or_aircraft_is_not_ready(string route, bool noPushbackStand, bool loadsheetIssued, string error)
        {
            ReadyForDeparture(noPushbackStand);
            try
            {
                if (!loadsheetIssued) EndDeparture();

                var (status, body) = await _fixture.PostAsync(route, new { });

                Assert.Equal(HttpStatusCode.Conflict, status);
                Assert.Contains(error, body);
                Assert.NotEqual("DEPARTURE_COMPLETED", (string)JObject.Parse(body)["status"]["phase"]);
                Assert.Equal(1, SimulatorProbe.Read("L:INI_GROUNDCONNECTION_L"));
            }
            finally
            {
                EndDeparture();
            }
        }

        /// <summary>
        /// An A320 at the gate with 1000 kg of fuel and its door open, and a GSX that is at the
        /// aircraft with Refueling available; GSX accepts a Refueling trigger and completes it, and
        /// echoes handler settings, as the add-on does; alsoOnCommand sees every other command too.
        /// </summary>
        private FakeGsxRemote ReadyForOrder(string title, string stateOnTrigger = "completed", string folder = GroundSim.A320Folder, Action<FakeGsxRemote, JObject> alsoOnCommand = null)
        {
            FakeGsxRemote gsx = FakeGsxRemote.Connect(_fixture);
            JObject snapshot = FakeGsxRemote.NewSnapshot();
            snapshot["menu"] = new JObject { ["items"] = new JArray(new JObject { ["id"] = 80002, ["selected"] = true }) };
            snapshot["services"] = new JArray(new JObject { ["id"] = "Refueling", ["state"] = "available", ["canTrigger"] = true });
            snapshot["handlerData"] = new JObject { ["aircraft"] = new JObject { ["refueling"] = true } };
            gsx.SetSnapshot(snapshot);
            gsx.Answer(command =>
            {
                string verb = (string)command["verb"];
                if (verb == "handler.set")
                    gsx.Patch("/handlerData/" + command["args"]["target"] + "/" + command["args"]["name"], command["args"]["value"]);
                if (verb == "service.trigger" && (string)command["args"]["menu"] == "Refueling")
                    gsx.Patch("/services/0/state", stateOnTrigger);
                alsoOnCommand?.Invoke(gsx, command);
                return null;
            });
            GroundSim.Load(_fixture, folder, title, new JObject
            {
                ["INTERACTIVE POINT GOAL:0"] = 1,
                ["INTERACTIVE POINT OPEN:0"] = 100,
                ["FUEL TANK LEFT MAIN CAPACITY"] = 1000,
                ["FUEL TANK RIGHT MAIN CAPACITY"] = 1000,
                ["FUEL TANK CENTER CAPACITY"] = 2000,
                ["FUEL TANK LEFT MAIN QUANTITY"] = 166,
                ["FUEL TANK RIGHT MAIN QUANTITY"] = 166,
                ["FUEL TANK CENTER QUANTITY"] = 0
            });
            return gsx;
        }

        private static object Order(double targetFuelKg) => new
        {
            requestSource = "eBrief",
            requestId = "order-h2",
            targetFuelKg,
            orderedFuelValue = targetFuelKg,
            orderedFuelUnits = "KG",
            loadPassengersCargo = false
        };

        /// <summary>The fuel on board as the connector's fuel page shows it, in kilograms.</summary>
        private async Task<double> FuelOnBoardKg()
        {
            JObject tanks = await _fixture.GetJsonAsync("/lanronor/simdata/getfuel");
            return tanks.Properties().Sum(tank => (double)tank.Value["Level"]);
        }

        private static void WaitForOrderToEnd(ConnectorFixture fixture, out JObject status)
        {
            JObject last = null;
            ConnectorFixture.WaitUntil(() => !(bool)(last = fixture.GetJsonAsync("/lanronor/gsx/fuel/status").Result)["active"],
                TimeSpan.FromSeconds(90), "the GSX order to end");
            status = last;
        }

        // H2: an eBrief order makes GSX refuel the aircraft to the ordered fuel and completes.
        [Fact]
        public async Task Gsx_order_refuels_the_aircraft_to_the_ordered_fuel()
        {
            FakeGsxRemote gsx = ReadyForOrder("Order A320");

            JObject started = await _fixture.PostJsonAsync("/lanronor/gsx/fuel/order", Order(3000));
            Assert.True((bool)started["active"], started.ToString());

            WaitForOrderToEnd(_fixture, out JObject status);
            Assert.Equal("completed", (string)status["phase"]);
            Assert.Equal("order-h2", (string)status["request_id"]);
            Assert.Equal(JObject.Parse("{\"menu\":\"Refueling\"}"), gsx.WaitForCommand("service.trigger", TimeSpan.Zero)["args"]);
            Assert.InRange(await FuelOnBoardKg(), 2990, 3010);
        }

        // H2: an order is taken only from eBrief, with a valid fuel figure, for a supported aircraft.
        [Theory]
        [InlineData(GroundSim.A320Folder, "Tablet", 3000, "KG", HttpStatusCode.Forbidden, "ebrief_source_required")]
        [InlineData(GroundSim.A320Folder, "eBrief", -5, "KG", HttpStatusCode.BadRequest, "missing_or_invalid_fuel")]
        [InlineData(GroundSim.A320Folder, "eBrief", 3000, "GAL", HttpStatusCode.BadRequest, "invalid_ordered_fuel")]
        [InlineData("Unlisted_Aircraft", "eBrief", 3000, "KG", HttpStatusCode.InternalServerError, "gsx_fuel_order_failed")]
        public async Task Gsx_order_refuses_invalid_orders(string folder, string requestSource, double targetFuelKg, string units, HttpStatusCode expected, string error)
        {
            FakeGsxRemote gsx = ReadyForOrder("Refused order", folder: folder);

            var (status, body) = await _fixture.PostAsync("/lanronor/gsx/fuel/order", new
            {
                requestSource,
                targetFuelKg,
                orderedFuelValue = targetFuelKg,
                orderedFuelUnits = units
            });

            Assert.Equal(expected, status);
            Assert.Equal(error, (string)JObject.Parse(body)["error"]);
            Assert.False((bool)(await _fixture.GetJsonAsync("/lanronor/gsx/fuel/status"))["active"]);
            Assert.Empty(gsx.Commands("service.trigger"));
        }

        // H2: while an order runs, a second one is refused and the stall monitor follows the
        // running one; the order completes once GSX finishes refuelling.
        [Fact]
        public async Task Gsx_order_runs_one_at_a_time_under_the_stall_monitor()
        {
            FakeGsxRemote gsx = ReadyForOrder("Queued A320", stateOnTrigger: "requested");
            JObject first = await _fixture.PostJsonAsync("/lanronor/gsx/fuel/order", Order(2500));
            gsx.WaitForCommand("service.trigger", TimeSpan.FromSeconds(30));

            JObject second = await _fixture.PostJsonAsync("/lanronor/gsx/fuel/order", Order(4000));
            Assert.False((bool)second["success"]);
            Assert.Equal("lanronor_job_active", (string)second["error"]);
            JObject health = await _fixture.GetJsonAsync("/lanronor/gsx/timeout-health");
            Assert.True((bool)health["active"]);
            Assert.Equal((string)first["jobId"], (string)health["jobId"]);

            gsx.Patch("/services/0/state", "completed");
            WaitForOrderToEnd(_fixture, out JObject status);
            Assert.Equal("completed", (string)status["phase"]);
            Assert.Equal(2500, (double)status["targetFuelKg"]);
            ConnectorFixture.WaitUntil(() => !(bool)_fixture.GetJsonAsync("/lanronor/gsx/timeout-health").Result["active"],
                TimeSpan.FromSeconds(15), "the stall monitor to stop with the order");
        }

        // H2: Complete Now and Abort act only on the running order's id.
        [Theory]
        [InlineData("/lanronor/gsx/order/cancel")]
        [InlineData("/lanronor/gsx/fuel/abort")]
        public async Task Gsx_order_stop_routes_refuse_another_job(string route)
        {
            FakeGsxRemote.Connect(_fixture);

            var (status, body) = await _fixture.PostAsync(route, new { jobId = "not-the-running-order" });

            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Contains("unavailable", body);
        }

        /// <summary>
        /// GSX's own menu as the pilot has it up while an order runs: eight rows, the third the
        /// Refuel truck service.
        /// </summary>
        private static JObject ServiceMenu() => new JObject
        {
            ["title"] = "GSX - Stand 501",
            ["entries"] = new JArray("Request Deboarding", "Request Catering", "Refuel truck", "Passenger operations",
                "Request Pushback", "Operate jetways", "Customize airport", "Exit"),
            ["items"] = new JArray()
        };

        /// <summary>
        /// GSX's menu commands (grd.request) on that menu: row 2 * 8 + 1 opens the Refuel truck
        /// submenu, shown under the given title (Complete Now checks it against the service name
        /// "Refueling", the Abort route against the row's "Refuel truck"), whose eighth entry is
        /// Abort; choosing it (item 7 * 2) aborts the refuelling and marks the choice selected, and
        /// pressing the selection (7 * 2 + 1) returns to the service menu.
        /// </summary>
        private static Action<FakeGsxRemote, JObject> RefuelingMenu(string submenuTitle) => (gsx, command) =>
        {
            if ((string)command["verb"] != "grd.request") return;
            switch ((int)command["args"]["id"])
            {
                case 2 * 8 + 1:
                    gsx.Patch("/menu", new JObject
                    {
                        ["title"] = submenuTitle,
                        ["entries"] = new JArray("Refuel truck", "Fuel truck is on its way", "", "", "", "", "", "Abort"),
                        ["items"] = new JArray(
                            new JObject { ["id"] = 7 * 2, ["enabled"] = true, ["mappingName"] = "MENU_REFUEL_A" },
                            new JObject { ["id"] = 100002, ["enabled"] = true, ["mappingName"] = "MENU_REFUEL_A" },
                            new JObject { ["id"] = 100003, ["selected"] = false })
                    });
                    break;
                case 7 * 2:
                    gsx.Patch("/services/0/state", "available");
                    gsx.Patch("/menu/items/2/selected", true);
                    break;
                case 7 * 2 + 1:
                    gsx.Patch("/menu", ServiceMenu());
                    break;
            }
        };

        /// <summary>
        /// An eBrief order for 3000 kg that GSX has accepted (the fuel truck on its way), with GSX's
        /// service menu up; returns the fake and the order's job id.
        /// </summary>
        private async Task<(FakeGsxRemote Gsx, string JobId)> RunningOrder(string title, string refuelingSubmenuTitle)
        {
            FakeGsxRemote gsx = ReadyForOrder(title, stateOnTrigger: "requested", alsoOnCommand: RefuelingMenu(refuelingSubmenuTitle));
            JObject started = await _fixture.PostJsonAsync("/lanronor/gsx/fuel/order", Order(3000));
            Assert.True((bool)started["active"], started.ToString());
            ConnectorFixture.WaitUntil(() => (string)_fixture.GetJsonAsync("/lanronor/gsx/fuel/status").Result["phase"] == "truck_enroute",
                TimeSpan.FromSeconds(60), "GSX to accept the refuelling");
            gsx.Patch("/menu", ServiceMenu());
            gsx.Patch("/menuShown", true);
            return (gsx, (string)started["jobId"]);
        }

        private static int[] GrdItems(FakeGsxRemote gsx) =>
            gsx.Commands("grd.request").Select(command => (int)command["args"]["id"]).Distinct().ToArray();

        // H2: Complete Now on a running order aborts GSX's refuelling through GSX's menu and loads
        // the ordered fuel at once.
        [Fact]
        public async Task Gsx_order_complete_now_aborts_gsx_refuelling_and_loads_the_ordered_fuel()
        {
            var (gsx, jobId) = await RunningOrder("Complete Now A320", "Refueling");

            JObject completed = await _fixture.PostJsonAsync("/lanronor/gsx/order/cancel", new { jobId });

            Assert.True((bool)completed["completed"], completed.ToString());
            Assert.Equal(new[] { 2 * 8 + 1, 7 * 2 }, GrdItems(gsx));
            JObject status = await _fixture.GetJsonAsync("/lanronor/gsx/fuel/status");
            Assert.False((bool)status["active"]);
            Assert.Equal("completed", (string)status["phase"]);
            Assert.InRange(await FuelOnBoardKg(), 2990, 3010);
        }

        // H2: Abort on a running order stops GSX's refuelling through GSX's menu; the order ends
        // cancelled and no fuel is loaded.
        [Fact]
        public async Task Gsx_order_abort_stops_gsx_refuelling_and_cancels_the_order()
        {
            var (gsx, jobId) = await RunningOrder("Abort A320", "Refuel truck");
            double fuelBefore = await FuelOnBoardKg();

            JObject aborted = await _fixture.PostJsonAsync("/lanronor/gsx/fuel/abort", new { jobId });

            Assert.Equal("cancelled", (string)aborted["phase"]);
            Assert.Equal(new[] { 2 * 8 + 1, 7 * 2, 7 * 2 + 1 }, GrdItems(gsx));
            Assert.Equal("available", (string)(await _fixture.GetJsonAsync("/lanronor/gsx/v2/state"))["Refueling"]["state"]);
            JObject status = await _fixture.GetJsonAsync("/lanronor/gsx/fuel/status");
            Assert.False((bool)status["active"]);
            Assert.Equal("cancelled", (string)status["phase"]);
            Assert.InRange(await FuelOnBoardKg(), fuelBefore - 1, fuelBefore + 1);
        }

        // H2: GSX's menu is not driven while GSX reports it open to another observer or closed to
        // the connector; the order stays for a retry, which goes through once the menu is free.
        [Theory]
        [InlineData(true, "being observed by another process")]
        [InlineData(false, "closed to this connector")]
        public async Task Gsx_order_abort_leaves_a_gsx_menu_held_elsewhere_alone(bool openElsewhere, string error)
        {
            var (gsx, jobId) = await RunningOrder("Held menu A320", "Refuel truck");
            void HoldMenu(bool held)
            {
                if (openElsewhere) gsx.Patch("/menuOpen", held);
                else if (held) gsx.Event("GSX_MENU_CLOSED");
                else gsx.Event("engine", new JObject { ["gsxRunning"] = true });
                ConnectorFixture.WaitUntil(() =>
                    {
                        JObject state = _fixture.GetJsonAsync("/lanronor/gsx/v2/state").Result;
                        return held == (openElsewhere ? (bool?)state["IsGsxMenuOpen"] == true : (string)state["LastEvent"] == "GSX_MENU_CLOSED");
                    }, TimeSpan.FromSeconds(10), "GSX's menu report");
            }
            HoldMenu(true);
            try
            {
                var (status, body) = await _fixture.PostAsync("/lanronor/gsx/fuel/abort", new { jobId });

                Assert.Equal(HttpStatusCode.BadGateway, status);
                Assert.Contains(error, body);
                Assert.Empty(gsx.Commands("grd.request"));
                Assert.Equal("abort_failed", (string)(await _fixture.GetJsonAsync("/lanronor/gsx/fuel/status"))["phase"]);

                HoldMenu(false);
                JObject retried = await _fixture.PostJsonAsync("/lanronor/gsx/fuel/abort", new { jobId });
                Assert.Equal("cancelled", (string)retried["phase"]);
            }
            finally
            {
                HoldMenu(false);
                await _fixture.PostAsync("/lanronor/gsx/fuel/abort", new { jobId });
            }
        }

        // H5: deboarding through GSX: the start reaches GSX as its Start Deboarding menu command,
        // and the connector follows the deboarding GSX reports until GSX has finished, then clears
        // the payload.
        [Fact]
        public async Task Gsx_deboarding_is_started_in_gsx_and_followed_to_completion()
        {
            FakeGsxRemote gsx = FakeGsxRemote.Connect(_fixture);
            GroundSim.Load(_fixture, GroundSim.A320Folder, "Deboarding A320", GroundSim.ArrivalWithPayload());
            WebServer.OfferDisembarkation("arrival-gsx", "");
            try
            {
                JObject started = await _fixture.PostJsonAsync("/lanronor/disembarkation/start", new { id = "arrival-gsx", method = "gsx" });

                Assert.Equal("triggered", (string)started["phase"]);
                JObject command = Assert.Single(gsx.LocalActions("/api/sim/menuCommand"));
                Assert.Equal(JObject.Parse("{\"key\":\"MENU_ITEM_START_DEBOARDING\",\"value\":1}"), command);

                FakeGsxRemote.SetDeboardingState(5);
                ConnectorFixture.WaitUntil(() => (int)JObject.FromObject(Program.GetGsxLVarSnapshot())["Services"]["Deboarding"]["Value"] == 5,
                    TimeSpan.FromSeconds(10), "the connector to read GSX deboarding in progress");
                await Task.Delay(500);
                Assert.Equal("triggered", (string)(await _fixture.GetJsonAsync("/lanronor/disembarkation/status"))["phase"]);
                Assert.Equal(2000, SimulatorProbe.Read("PAYLOAD STATION WEIGHT:1", "pounds"));

                FakeGsxRemote.SetDeboardingState(6);
                ConnectorFixture.WaitUntil(() => (string)_fixture.GetJsonAsync("/lanronor/disembarkation/status").Result["phase"] == "completed",
                    TimeSpan.FromSeconds(30), "the disembarkation to complete");
                Assert.Equal(0, SimulatorProbe.Read("PAYLOAD STATION WEIGHT:1", "pounds"));
                Assert.Equal(0, SimulatorProbe.Read("PAYLOAD STATION WEIGHT:2", "pounds"));
            }
            finally
            {
                WebServer.OfferDisembarkation("", "test finished");
                FakeGsxRemote.SetDeboardingState(0);
            }
        }
    }
}
