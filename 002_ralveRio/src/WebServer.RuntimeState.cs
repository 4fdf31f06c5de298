/*
 * Runtime state of the web server beside its routes: the cached [GENERAL] section of the loaded
 * aircraft's aircraft.cfg that GetSimDataAircraftCfgGeneral keeps (path, values, file stamp and
 * next check), the once-only flag of the post-launch memory clean-up, and the snapshot of this
 * process's own TCP connections that the network diagnostics log records every pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// The aircraft.cfg [GENERAL] cache, under _simDataGeneralLock: the path it belongs to, the
        /// values read, the file's write time and length when read (-1 before), and when the disk
        /// may be checked again.
        /// </summary>
        private static readonly object _simDataGeneralLock = new object();
        private static string _simDataGeneralPath = "";
        private static Dictionary<string, string> _simDataGeneralValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static DateTime _simDataGeneralWriteUtc = DateTime.MinValue;
        private static long _simDataGeneralLength = -1;
        private static DateTime _simDataGeneralNextCheckUtc = DateTime.MinValue;

        /// <summary>
        /// 1 once the post-launch memory clean-up has been scheduled.
        /// </summary>
        private static int _postLaunchMemoryCleanupScheduled;

        /// <summary>
        /// This process's TCP connections from the system's connection table (netstat -ano):
        /// their number, how many are on the connector port, and counts per state and per remote
        /// address. A table that cannot be read leaves the counts at zero and says why in Error.
        /// </summary>
        private static async Task<NetworkTcpDiagnosticSnapshot> CaptureOwnedTcpConnectionsAsync(int processId)
        {
            var snapshot = new NetworkTcpDiagnosticSnapshot();
            try
            {
                var startInfo = new ProcessStartInfo("netstat", "-ano -p tcp")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using Process? netstat = Process.Start(startInfo);
                if (netstat == null)
                {
                    snapshot.Error = "netstat could not be started";
                    return snapshot;
                }

                Task<string> output = netstat.StandardOutput.ReadToEndAsync();
                Task<string> errors = netstat.StandardError.ReadToEndAsync();
                if (await Task.WhenAny(output, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false) != output)
                {
                    try { netstat.Kill(); } catch { }
                    snapshot.Error = "netstat timed out";
                    return snapshot;
                }
                await errors.ConfigureAwait(false);

                string pid = processId.ToString(CultureInfo.InvariantCulture);
                foreach (string line in output.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // "TCP  127.0.0.1:35810  127.0.0.1:51234  ESTABLISHED  4242"
                    string[] columns = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (columns.Length != 5 || !columns[0].Equals("TCP", StringComparison.OrdinalIgnoreCase) || columns[4] != pid)
                    {
                        continue;
                    }

                    snapshot.Total++;
                    if (PortOf(columns[1]) == Program.ConnectorPort)
                    {
                        snapshot.LocalConnectorPort++;
                    }

                    string state = columns[3];
                    snapshot.States[state] = snapshot.States.TryGetValue(state, out int stateCount) ? stateCount + 1 : 1;
                    string remote = HostOf(columns[2]);
                    if (!state.Equals("LISTENING", StringComparison.OrdinalIgnoreCase) && remote.Length > 0)
                    {
                        snapshot.Destinations[remote] = snapshot.Destinations.TryGetValue(remote, out int count) ? count + 1 : 1;
                    }
                }
            }
            catch (Exception ex)
            {
                snapshot.Error = ex.GetType().Name + ": " + ex.Message;
            }
            return snapshot;
        }

        /// <summary>The port of an "address:port" endpoint, or -1.</summary>
        private static int PortOf(string endpoint)
        {
            int colon = endpoint.LastIndexOf(':');
            return colon >= 0 && int.TryParse(endpoint.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int port) ? port : -1;
        }

        /// <summary>The address of an "address:port" endpoint ("[::1]:80" gives "::1").</summary>
        private static string HostOf(string endpoint)
        {
            int colon = endpoint.LastIndexOf(':');
            return (colon > 0 ? endpoint.Substring(0, colon) : endpoint).Trim('[', ']');
        }
    }
}
