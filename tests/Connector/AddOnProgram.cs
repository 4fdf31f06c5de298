/*
 * The stand-in programs (stubs/HostedServices and the add-on programs' stubs/FenixEfb,
 * stubs/Ifly737MaxEfb, stubs/FslabsSimServer) as the tests start them: separate programs on their
 * loopback ports; the add-on programs play the aircraft of the fixture's simulator state file (they
 * inherit SIMCONNECT_STATE_FILE). The hosted services and the Fenix EFB run for the whole fixture
 * (the EFB's port is one the connector would otherwise take); the others run for the test that
 * needs them.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BackEnd.Tests
{
    internal sealed class AddOnProgram : IDisposable
    {
        private readonly Process _process;

        private AddOnProgram(Process process) => _process = process;

        /// <summary>
        /// Starts the stand-in program with its arguments and waits until it listens on its port;
        /// fails when it ends first (its port is taken).
        /// </summary>
        public static AddOnProgram Start(string program, int port, string arguments = "")
        {
            var process = ChildProcess.Start("mono", "'" + Path.Combine(ChildProcess.BinDir, program + ".exe") + "' " + arguments);
            ChildProcess.ReadLines(process, line => { }, line => Console.Error.WriteLine("[" + program + "] " + line));
            ConnectorFixture.WaitUntil(() => process.HasExited || Listens(port), TimeSpan.FromSeconds(60), program + " to listen on port " + port);
            if (process.HasExited) throw new InvalidOperationException(program + " ended at start; is port " + port + " taken?");
            return new AddOnProgram(process);
        }

        /// <summary>A local port nothing listens on just now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static bool Listens(int port)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            ChildProcess.Kill(_process);
            _process.Dispose();
        }

        /// <summary>
        /// Sets a text or whole-number data ref in the Fenix EFB as its own pages do (the applied
        /// SimBrief plan, for example), so a test starts from what the pilot did in the EFB.
        /// </summary>
        public static void SetFenixDataRef(string dataRef, JToken value)
        {
            using var client = new HttpClient();
            var (write, type) = value.Type == JTokenType.Integer ? ("writeInt", "Int") : ("writeString", "String");
            var query = new JObject
            {
                ["query"] = "mutation($name: String!, $value: " + type + "!) { dataRef { " + write + "(name: $name, value: $value) } }",
                ["variables"] = new JObject { ["name"] = dataRef, ["value"] = value },
            };
            var response = client.PostAsync("http://127.0.0.1:8083/graphql", new StringContent(query.ToString(), Encoding.UTF8, "application/json")).Result;
            response.EnsureSuccessStatusCode();
        }
    }
}
