/*
 * The connector (002) started as a program, as the README starts it (Mono on a virtual X display,
 * with the launcher's argument), in a temporary home folder with no saved sign-in: the boot into the desktop
 * window and the sign-in server with no sign-in service, the device identity the account site reads
 * from it and its stability from run to run; and, with the hosted-services stand-in as its remote
 * services (the LANRONOR_HOSTED_SERVICES setting) and the simulator stand-in's state file, the
 * sign-in as the page makes it, whose token hand-over restarts the program into the sign-in check,
 * its startup checks and the full server joined to the simulator. Each test starts the program in
 * its own session (setsid), so the program, the copies it restarts into, xvfb-run and Xvfb are one
 * process group, ended as a whole when the test is done.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class ShellProcessTests
    {
        /// <summary>
        /// One start of the connector under xvfb-run in its own process group, with its home folder
        /// and its console output.
        /// </summary>
        private sealed class StartedConnector : IDisposable
        {
            private readonly Process _session;
            private readonly StringBuilder _output = new StringBuilder();
            private readonly DateTime _startedUtc = DateTime.UtcNow;

            public string Home { get; }
            public string Folder => Path.Combine(Home, ".config", "lanroNor");
            public string SettingsFile => Path.Combine(Folder, "Settings.json");
            public string Output { get { lock (_output) return _output.ToString(); } }

            /// <param name="keepDisplay">
            /// Keeps the X display after the first copy exits, as a desktop does, so a copy it
            /// restarts into finds one (xvfb-run ends Xvfb when its command ends, and Xvfb resets
            /// when its last client leaves).
            /// </param>
            /// <param name="environment">
            /// Further environment, such as the setting that points the remote services at the
            /// stand-in (none is set otherwise, so no sign-in service answers).
            /// </param>
            public StartedConnector(string home, bool keepDisplay = false, params (string Name, string Value)[] environment)
            {
                Home = home;
                Directory.CreateDirectory(home);
                string exe = Path.Combine(ChildProcess.BinDir, "lanroNor.exe");
                string command = "mono '" + exe + "' --lanronor-launched-by-launcher" + (keepDisplay ? "; sleep 600" : "");
                // On a desktop the display outlives any one program; here Xvfb would otherwise
                // reset when its last client leaves, just as the restarted copy connects.
                string server = keepDisplay ? "-s \"-screen 0 1280x1024x24 -noreset\" " : "";
                _session = ChildProcess.Start("setsid", "xvfb-run -a " + server + "sh -c \"" + command + "\"",
                    new[] { ("HOME", home), ("AppData", Path.Combine(home, ".config")), ("MONO_IOMAP", "all"), ("TMPDIR", home),
                        ("LANRONOR_HOSTED_SERVICES", "") }.Concat(environment).ToArray());
                Action<string> append = line => { lock (_output) _output.AppendLine(line); };
                ChildProcess.ReadLines(_session, append, append);
            }

            /// <summary>Waits until the connector port answers GET / and returns the page.</summary>
            public string WaitForPage(TimeSpan timeout)
            {
                var deadline = DateTime.UtcNow + timeout;
                using var client = new WebClient();
                while (DateTime.UtcNow < deadline)
                {
                    if (_session.HasExited)
                        throw new Xunit.Sdk.XunitException("the connector ended; its output:\n" + Output);
                    try { return client.DownloadString(ConnectorFixture.Base); }
                    catch (WebException) { Thread.Sleep(500); }
                }
                throw new TimeoutException("the connector port did not answer; connector output:\n" + Output);
            }

            public void WaitForOutput(string text, TimeSpan timeout)
            {
                var deadline = DateTime.UtcNow + timeout;
                while (!Output.Contains(text))
                {
                    if (DateTime.UtcNow > deadline)
                        throw new TimeoutException("'" + text + "' did not appear; connector output:\n" + Output);
                    Thread.Sleep(200);
                }
            }

            /// <summary>
            /// Starts the connector and waits for its sign-in page. Mono's drawing library now and
            /// then crashes natively while the tray and the window are first drawn on their two
            /// threads; a start that ends that way before serving is made once more.
            /// </summary>
            public static StartedConnector StartServing(string home, out string page, bool keepDisplay = false,
                params (string Name, string Value)[] environment)
            {
                var connector = new StartedConnector(home, keepDisplay, environment);
                try
                {
                    page = connector.WaitForPage(TimeSpan.FromSeconds(120));
                    return connector;
                }
                catch (Xunit.Sdk.XunitException) when (connector.Output.Contains("Native Crash Reporting"))
                {
                    connector.Dispose();
                    Directory.CreateDirectory(home);
                    connector = new StartedConnector(home, keepDisplay, environment);
                    page = connector.WaitForPage(TimeSpan.FromSeconds(120));
                    return connector;
                }
            }

            /// <summary>Runs the test's steps, adding the connector's output to any failure.</summary>
            public async Task CheckAsync(Func<Task> steps)
            {
                try
                {
                    await steps();
                }
                catch (Exception ex) when (!ex.Message.Contains("connector output:"))
                {
                    throw new Xunit.Sdk.XunitException(ex + "\nconnector output:\n" + Output);
                }
            }

            private bool GroupAlive()
            {
                using var probe = ChildProcess.Start("kill", "-0 -- -" + _session.Id);
                ChildProcess.WaitOrKill(probe, TimeSpan.FromSeconds(10), "kill -0");
                return probe.ExitCode == 0;
            }

            /// <summary>Ends the whole process group: TERM, then KILL for whatever is left.</summary>
            public void Stop()
            {
                foreach (string signal in new[] { "TERM", "KILL" })
                {
                    if (!GroupAlive()) break;
                    using (var kill = ChildProcess.Start("kill", "-" + signal + " -- -" + _session.Id))
                        ChildProcess.WaitOrKill(kill, TimeSpan.FromSeconds(10), "kill");
                    var deadline = DateTime.UtcNow.AddSeconds(10);
                    while (GroupAlive() && DateTime.UtcNow < deadline) Thread.Sleep(200);
                }
                _session.WaitForExit(10000);
            }

            public void Dispose()
            {
                Stop();
                _session.Dispose();
                // Copies started by a restart run in the program folder, where Mono leaves its
                // crash reports.
                foreach (string report in Directory.GetFiles(ChildProcess.BinDir, "mono_crash.*"))
                    if (File.GetLastWriteTimeUtc(report) >= _startedUtc.AddSeconds(-1))
                        try { File.Delete(report); } catch (IOException) { }
            }
        }

        private static string NewHome() => Path.Combine(Path.GetTempPath(), "shell-process-test-" + Guid.NewGuid().ToString("N"));

        private static void DeleteHome(string home)
        {
            try { Directory.Delete(home, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static async Task<(HttpStatusCode Status, string Body, HttpResponseMessage Response)> SendAsync(HttpMethod method, string path, string body = null)
        {
            using var client = new HttpClient { BaseAddress = ConnectorFixture.Base, Timeout = TimeSpan.FromSeconds(30) };
            var request = new HttpRequestMessage(method, path.TrimStart('/'));
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await client.SendAsync(request);
            return (response.StatusCode, await response.Content.ReadAsStringAsync(), response);
        }

        private static string Header(HttpResponseMessage response, string name) =>
            response.Headers.TryGetValues(name, out var values) ? string.Join(",", values) : null;

        [Fact]
        public async Task A_signed_out_start_opens_the_window_and_a_sign_in_server_with_a_lasting_device_identity()
        {
            string home = NewHome();
            string asset = Path.Combine(ChildProcess.BinDir, "efbFiles", "imgInit", "shelltest-" + Guid.NewGuid().ToString("N") + ".svg");
            string notAsset = Path.ChangeExtension(asset, ".txt");
            try
            {
                string macEnt = null;
                using (var connector = StartedConnector.StartServing(home, out string page))
                {
                    await connector.CheckAsync(async () =>
                    {
                        Assert.Contains("/lanronor/auth/retry", page);

                        // The account site reads the identity across origins, after a preflight.
                        var (status, body, response) = await SendAsync(HttpMethod.Get, "/lanronor/admin/macent");
                        Assert.Equal(HttpStatusCode.OK, status);
                        macEnt = (string)JObject.Parse(body)["macEnt"];
                        Assert.Matches(new Regex("^[0-9a-f]{64}$"), macEnt);
                        Assert.Equal("https://account.lanronor.example", Header(response, "Access-Control-Allow-Origin"));
                        var (preflight, _, preflightResponse) = await SendAsync(HttpMethod.Options, "/lanronor/admin/macent");
                        Assert.Equal(HttpStatusCode.NoContent, preflight);
                        Assert.Equal("true", Header(preflightResponse, "Access-Control-Allow-Private-Network"));

                        // Pairing data, the sign-in state and the path check are answered too.
                        var (ips, ipsBody, _) = await SendAsync(HttpMethod.Get, "/lanronor/admin/localips");
                        Assert.Equal(HttpStatusCode.OK, ips);
                        Assert.True((bool)JObject.Parse(ipsBody)["success"]);
                        var (session, sessionBody, _) = await SendAsync(HttpMethod.Get, "/lanronor/auth/session");
                        Assert.Equal(HttpStatusCode.Unauthorized, session);
                        Assert.Equal("sign_in_required", (string)JObject.Parse(sessionBody)["error"]);
                        var (retry, retryBody, _) = await SendAsync(HttpMethod.Post, "/lanronor/auth/retry", "{}");
                        Assert.Equal(HttpStatusCode.Unauthorized, retry);
                        Assert.Equal("sign_in_required", (string)JObject.Parse(retryBody)["error"]);
                        var (exists, existsBody, _) = await SendAsync(HttpMethod.Post, "/lanronor/admin/path/exists",
                            new JObject { ["path"] = home }.ToString());
                        Assert.Equal(HttpStatusCode.OK, exists);
                        Assert.True((bool)JObject.Parse(existsBody)["exists"]);

                        // The login page's own assets come from the web root; any other path gets
                        // the login page.
                        Directory.CreateDirectory(Path.GetDirectoryName(asset));
                        File.WriteAllText(asset, "<svg xmlns='http://www.w3.org/2000/svg'/>");
                        File.WriteAllText(notAsset, "not an asset");
                        var (image, imageBody, imageResponse) = await SendAsync(HttpMethod.Get, "/imgInit/" + Path.GetFileName(asset));
                        Assert.Equal(HttpStatusCode.OK, image);
                        Assert.Equal("<svg xmlns='http://www.w3.org/2000/svg'/>", imageBody);
                        Assert.Equal("image/svg+xml", imageResponse.Content.Headers.ContentType.MediaType);
                        Assert.Equal(page, (await SendAsync(HttpMethod.Get, "/imgInit/" + Path.GetFileName(notAsset))).Body);

                        // Main's start-up ran to the window; WebView2 cannot start under Mono and
                        // the window says so rather than the program failing.
                        connector.WaitForOutput("Machine Entropy: " + macEnt, TimeSpan.FromSeconds(5));
                        connector.WaitForOutput("[GUI] The WebView2 runtime could not be started", TimeSpan.FromSeconds(60));
                        Assert.Contains("Redirect Server Started...", connector.Output);
                    });
                }

                // The same installation keeps its identity from run to run.
                using (var again = StartedConnector.StartServing(home, out _))
                {
                    await again.CheckAsync(async () =>
                    {
                        var (_, body, _) = await SendAsync(HttpMethod.Get, "/lanronor/admin/macent");
                        Assert.Equal(macEnt, (string)JObject.Parse(body)["macEnt"]);
                    });
                }
            }
            finally
            {
                DeleteHome(home);
                File.Delete(asset);
                File.Delete(notAsset);
            }
        }

        [Fact]
        public async Task Signing_in_on_the_page_restarts_the_connector_into_the_full_server_joined_to_the_simulator()
        {
            string home = NewHome();
            string simState = Path.Combine(home, "sim-state.json");
            Directory.CreateDirectory(home);
            File.WriteAllText(simState, SimulatorTests.Aircraft("Shell Process Jet", 47.26, 11.34).ToString());
            var (hostedServices, hosted) = ConnectorFixture.StartHostedServices(Path.Combine(home, "hosted"));
            // The signed-in start installs the repository's folders into the web root beside the
            // program; what it adds or replaces there is put back afterwards.
            string webRoot = Path.Combine(ChildProcess.BinDir, "efbFiles");
            var before = Directory.Exists(webRoot) ? Directory.GetFileSystemEntries(webRoot) : new string[0];
            var pages = new ConnectorFileSnapshot(Path.Combine(webRoot, "index.html"), Path.Combine(webRoot, "index_login.html"));
            try
            {
                using var connector = StartedConnector.StartServing(home, out string page, keepDisplay: true,
                    ("LANRONOR_HOSTED_SERVICES", hosted.ToString()), ("SIMCONNECT_STATE_FILE", simState));
                await connector.CheckAsync(async () =>
                {
                    // The sign-in page is the service's, posting its form to the service.
                    Assert.Contains("/auth/login.php", page);
                    var (_, identity, _) = await SendAsync(HttpMethod.Get, "/lanronor/admin/macent");
                    string macEnt = (string)JObject.Parse(identity)["macEnt"];
                    Assert.Equal(HttpStatusCode.BadRequest, (await ConnectorFixture.LogInAsync(hosted, " ", macEnt)).Status);

                    // A garbled token is handed over: the restarted copy cannot validate it (nor
                    // refresh it) and serves the sign-in page again; the refresh token, not to be
                    // remembered, lasted for that one restart.
                    await SendAsync(HttpMethod.Post, "/auth", "{\"token\":\"garbled\",\"refresh_token\":\"garbled\",\"remember\":\"on\"}");
                    ConnectorFixture.WaitUntil(() => Regex.Matches(connector.Output, "Redirect server started\\.").Count == 2,
                        TimeSpan.FromSeconds(150), "the restarted sign-in server");
                    Assert.Equal(page, connector.WaitForPage(TimeSpan.FromSeconds(30)));
                    Assert.Equal("", (string)JObject.Parse(File.ReadAllText(connector.SettingsFile))["root"]["refreshToken"]);

                    // Signed in as the page does: the restarted copy validates the token, passes its
                    // startup checks, serves the full API and reads the aircraft through Main's loop.
                    var (status, account) = await ConnectorFixture.LogInAsync(hosted, "shell-pilot", macEnt);
                    Assert.Equal(HttpStatusCode.OK, status);
                    await SendAsync(HttpMethod.Post, "/auth", new JObject
                    {
                        ["token"] = account["token"], ["refresh_token"] = account["refresh_token"], ["remember"] = "YES",
                    }.ToString());
                    connector.WaitForOutput("Standard Server Started...", TimeSpan.FromSeconds(240));
                    JObject simData = null;
                    ConnectorFixture.WaitUntil(() =>
                    {
                        try
                        {
                            var (simStatus, simBody, _) = SendAsync(HttpMethod.Get, "/lanronor/simdata").Result;
                            simData = simStatus == HttpStatusCode.OK ? JObject.Parse(simBody) : null;
                        }
                        catch (AggregateException) { }
                        return simData != null;
                    }, TimeSpan.FromSeconds(90), "the aircraft in /lanronor/simdata");
                    Assert.Equal("Shell Process Jet", (string)simData["Title"]);
                    Assert.Equal("shell-pilot", (string)JObject.Parse((await SendAsync(HttpMethod.Get, "/lanronor/auth/session")).Body)["username"]);
                    Assert.Equal((string)account["refresh_token"], (string)JObject.Parse(File.ReadAllText(connector.SettingsFile))["root"]["refreshToken"]);
                });
            }
            finally
            {
                hostedServices.Dispose();
                pages.Dispose();
                foreach (string added in Directory.Exists(webRoot) ? Directory.GetFileSystemEntries(webRoot).Except(before) : before.Take(0))
                    try { if (Directory.Exists(added)) Directory.Delete(added, true); } catch (IOException) { }
                DeleteHome(home);
            }
        }
    }
}
