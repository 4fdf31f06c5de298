/*
 * The connector (002) started as the README says, under Mono and Xvfb, on a machine with no saved
 * access code: Main takes its sign-in path and the fallback server answers on the connector port
 * with the login page.
 */
using System.Net;
using Xunit;

namespace BackEnd.Tests
{
    public class ConnectorStartTests
    {
        [Fact]
        public async Task With_no_access_code_the_connector_port_serves_the_login_page()
        {
            var home = Path.Combine(Path.GetTempPath(), "connector-start-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            using var connector = ChildProcess.Start("xvfb-run",
                $"-a mono \"{Path.Combine(ChildProcess.BinDir, "lanroNor.exe")}\" --lanronor-launched-by-launcher",
                ("HOME", home), ("AppData", Path.Combine(home, ".config")), ("MONO_IOMAP", "all"));
            try
            {
                string page = null;
                var deadline = DateTime.UtcNow.AddSeconds(120);
                using var client = new WebClient();
                while (page == null && DateTime.UtcNow < deadline && !connector.HasExited)
                {
                    try { page = await client.DownloadStringTaskAsync("http://127.0.0.1:35810/"); }
                    catch (WebException) { await Task.Delay(1000); }
                }

                Assert.False(page == null, "the connector port did not answer; connector output:\n" +
                    (connector.HasExited ? connector.StandardOutput.ReadToEnd() : "(still running)"));
                Assert.Contains("<h1>lanroNor</h1>", page);
                Assert.Contains("/lanronor/auth/retry", page);
                // Any other path is answered with the same page by the sign-in server.
                Assert.Equal(page, await client.DownloadStringTaskAsync("http://127.0.0.1:35810/lanronor/settings/get"));
            }
            finally
            {
                // xvfb-run starts Xvfb and the connector as its children; end the whole group.
                using (var kill = ChildProcess.Start("pkill", "-f -- \"lanroNor.exe --lanronor-launched-by-launcher\""))
                    ChildProcess.WaitOrKill(kill, TimeSpan.FromSeconds(10), "pkill");
                ChildProcess.Kill(connector);
                connector.WaitForExit(10000);
                try { Directory.Delete(home, true); } catch (IOException) { }
            }
        }
    }
}
