/*
 * Tests of the GSX ground-services jobs of the connector (H1 remote link and raw control, H2 fuel and
 * boarding order, H3 parking stands, H4 departure and pushback), run against the in-process
 * connector over its HTTP routes. The GSX add-on's remote API is a local WebSocket whose port the
 * connector reads from %AppData%\Virtuali\CouatlAddons.ini; FakeGsxRemote below is a small fake of
 * it in this test process: it answers the connector's subscribe with a hello and a snapshot, records
 * each command frame and answers it with a result frame. The link only starts while the simulator
 * and the Couatl engine processes run, so the fake also runs two idle processes under those names.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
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
        private Func<JObject, JObject> _answer;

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
                    _instance.StartProcesses();
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => _instance.StopProcesses();
                }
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
            ["services"] = new JArray(),
            ["settings"] = new JObject { ["ui_verbosity"] = 2 }
        };

        /// <summary>Clears the recorded commands and the answer rule, and sends a fresh snapshot.</summary>
        public void Reset()
        {
            lock (_sync)
            {
                _commands.Clear();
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

        /// <summary>Pushes one patch frame (JSON pointer path and value).</summary>
        public void Patch(string path, JToken value)
        {
            lock (_sync)
            {
                Send(new JObject { ["type"] = "patch", ["path"] = path, ["value"] = value });
            }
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
            lock (_sync)
            {
                _listener?.Stop();
                _listener = null;
                try { _client?.Close(); } catch (IOException) { }
                _client = null;
            }
            ConnectorFixture.WaitUntil(() => !(bool)fixture.GetJsonAsync("/lanronor/gsx/v2/state").Result["Connected"],
                TimeSpan.FromSeconds(30), "the GSX remote link to drop");
        }

        private bool LinkReady(ConnectorFixture fixture)
        {
            JObject state = fixture.GetJsonAsync("/lanronor/gsx/v2/state").Result;
            return (bool)state["Available"] && (bool)state["GsxRunning"] && (int)state["Port"] == Port;
        }

        private void StartProcesses()
        {
            // Idle programs under the names the connector looks for before linking.
            string folder = Path.Combine(_fixture.Root, "processes");
            Directory.CreateDirectory(folder);
            foreach (string name in new[] { "FlightSimulator", "couatl64_MSFS" })
            {
                string path = Path.Combine(folder, name);
                File.Copy("/bin/sleep", path, true);
                using (var chmod = Process.Start("chmod", "+x \"" + path + "\"")) chmod.WaitForExit();
                _processes.Add(Process.Start(new ProcessStartInfo(path, "3600") { UseShellExecute = false }));
            }
        }

        private void StopProcesses()
        {
            foreach (Process process in _processes)
            {
                try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            }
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
                    Handshake(stream);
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

        private static void Handshake(NetworkStream stream)
        {
            var header = new StringBuilder();
            while (!header.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0) throw new IOException("closed during handshake");
                header.Append((char)b);
            }
            string key = header.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)
                .Select(line => line.Split(new[] { ':' }, 2))
                .First(parts => parts.Length == 2 && parts[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))[1].Trim();
            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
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
    public class GsxTests
    {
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
    }
}
