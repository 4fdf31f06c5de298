/*
 * The vPilot bridge (001) as vPilot joins it: the host program loads the built plug-in DLL, calls
 * Initialize with its broker and raises the events typed on its standard input; the plug-in's
 * posts are caught by a listener on the loopback port its code names.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class VPilotBridgeTests
    {
        private const int PrimaryPort = 35810;
        private const int LegacyPort = 8086;

        [Fact]
        public void Each_event_is_posted_as_json_to_the_primary_port()
        {
            using var listener = new PostListener(PrimaryPort);

            RunHost(
                "connect DLH4AB",
                "private EDDF_TWR Say \"again\"",
                "radio EDDF_APP DLH4AB climb FL100",
                "selcal EDDF_CTR",
                "disconnect");

            var posts = listener.Take(6);
            JObject Single(string kind, string message) =>
                Assert.Single(posts, p => (string)p["kind"] == kind && (string)p["message"] == message);

            var loaded = Single("bridge_loaded", "lanroNor vPilot Bridge loaded");
            Assert.Equal("vPilot", (string)loaded["from"]);
            Assert.Equal(JTokenType.Null, loaded["callsign"].Type);
            Assert.Equal("DLH4AB", (string)Single("status", "Connected")["callsign"]);
            var message = Single("private", "Say \"again\"");
            Assert.Equal("EDDF_TWR", (string)message["from"]);
            Assert.Equal("DLH4AB", (string)message["callsign"]);
            Assert.Equal("EDDF_APP", (string)Single("radio", "DLH4AB climb FL100")["from"]);
            Assert.Equal("EDDF_CTR", (string)Single("selcal", "SELCAL Alert")["from"]);
            // The disconnect notice still names the callsign that was connected.
            Assert.Equal("DLH4AB", (string)Single("status", "Disconnected")["callsign"]);
            Assert.All(posts, p => Assert.Equal(JTokenType.Date, p["receivedUtc"].Type));
        }

        [Fact]
        public void Posts_go_to_the_legacy_port_when_nothing_listens_on_the_primary()
        {
            using (var probe = new TcpClient())
            {
                try
                {
                    probe.Connect(IPAddress.Loopback, PrimaryPort);
                    Assert.Fail($"another program listens on loopback port {PrimaryPort}; stop it and run the tests again");
                }
                catch (SocketException)
                {
                }
            }
            using var listener = new PostListener(LegacyPort);

            RunHost("connect DLH4AB");

            var posts = listener.Take(2);
            Assert.Single(posts, p => (string)p["kind"] == "bridge_loaded");
            Assert.Single(posts, p => (string)p["kind"] == "status" && (string)p["callsign"] == "DLH4AB");
        }

        /// <summary>Runs the host program with the built plug-in and the given input lines, to its end.</summary>
        private static void RunHost(params string[] lines) =>
            Assert.Contains("loaded plug-in: lanroNor vPilot Bridge", RunVpilotHost(Path.Combine(ChildProcess.BinDir, "lanroNor.VPilotBridge.dll"), lines));

        /// <summary>
        /// Runs the host program with the given bridge plug-in, as vPilot loads it, raises the
        /// events of the input lines and waits for its end; returns what it printed.
        /// </summary>
        internal static string RunVpilotHost(string plugin, params string[] lines)
        {
            var data = Path.Combine(Path.GetTempPath(), "vpilot-bridge-test-" + Guid.NewGuid().ToString("N"));
            // The plug-in logs under the local application data folder; this keeps it out of the user's.
            using var host = ChildProcess.Start("mono",
                $"\"{Path.Combine(ChildProcess.BinDir, "VpilotHost.exe")}\" \"{plugin}\"",
                ("XDG_DATA_HOME", data));
            try
            {
                foreach (var line in lines)
                    host.StandardInput.WriteLine(line);
                host.StandardInput.Close();
                var output = host.StandardOutput.ReadToEndAsync();
                var errors = host.StandardError.ReadToEndAsync();
                ChildProcess.WaitOrKill(host, TimeSpan.FromSeconds(60), "the vPilot host");
                Assert.True(host.ExitCode == 0, $"host exited with {host.ExitCode}: {output.Result} {errors.Result}");
                return output.Result;
            }
            finally
            {
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }

        /// <summary>An HTTP listener on a loopback port that collects the JSON bodies posted to it.</summary>
        private sealed class PostListener : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly BlockingCollection<string> _posts = new BlockingCollection<string>();
            private readonly int _port;

            public PostListener(int port)
            {
                _port = port;
                _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                try
                {
                    _listener.Start();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is SocketException)
                {
                    throw new InvalidOperationException($"cannot listen on loopback port {port} (held by another program?): {ex.Message}", ex);
                }
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        var body = reader.ReadToEnd();
                        if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/lanronor/vpilot/message")
                            _posts.Add(body);
                    }
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            }

            /// <summary>The first <paramref name="count"/> posts, failing if they don't all come within 20 s.</summary>
            public List<JObject> Take(int count)
            {
                var posts = new List<JObject>();
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while (posts.Count < count && _posts.TryTake(out var body, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
                    posts.Add(JObject.Parse(body));
                Assert.True(posts.Count == count, $"{posts.Count} of {count} posts reached port {_port}: {string.Join(" ", posts)}");
                return posts;
            }

            public void Dispose() => _listener.Close();
        }
    }
}
