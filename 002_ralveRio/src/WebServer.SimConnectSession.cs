/*
 * The server's side of the simulator session and of its own bookkeeping: whether the simulator
 * link is switched off by the diagnostic isolation mode, the two probes ManageConnection starts
 * for every new telemetry connection (they report in the trace whether the aircraft identity and
 * the MSFS 2024 aircraft events can be followed on this simulator), the cache of the aircraft
 * profiles file, the client for the server's own reset routes, the request concurrency cap and
 * where the network diagnostics log goes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// How many requests the router handles at once.
        /// </summary>
        private const int MaxConcurrentHttpRequests = 16;

        /// <summary>The network diagnostics log: one JSON object per line, beside diagnostics.ini.</summary>
        private static readonly string _networkDiagnosticLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "lanroNor",
            "Diagnostics",
            "network-diagnostics.jsonl");

        /// <summary>When this process started, the zero point of the diagnostics log's uptime.</summary>
        private static readonly DateTimeOffset _networkDiagnosticProcessStartedUtc = GetProcessStartedUtc();

        /// <summary>The parsed AircraftProfiles.json, the stamp of the file it was read from, and the lock of both.</summary>
        private static List<AircraftProfile>? _aircraftProfiles;
        private static string _aircraftProfilesStamp = "";
        private static readonly object _aircraftProfilesLock = new object();

        /// <summary>
        /// Posts to the server's own fuel and payload routes during an aircraft reset, so the
        /// reset goes through the same checks as a request from the front end.
        /// </summary>
        private static readonly HttpClient _aircraftResetHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        /// <summary>True when the diagnostic isolation mode has switched the simulator link off.</summary>
        private static bool IsSimConnectConnectionDisabled => Program.IsDiagnosticComponentDisabled("simconnect");

        /// <summary>
        /// Waits up to a minute for the loaded aircraft to be resolved to its aircraft.cfg and
        /// package through the AircraftLoaded path, then traces whether that worked on this
        /// simulator, with the source the identity came from.
        /// </summary>
        internal static async Task ProbeAircraftSelectionTraceSupportAsync()
        {
            try
            {
                DateTime deadline = DateTime.UtcNow.AddMinutes(1);
                Program.AircraftIdentitySnapshot identity = Program.GetAircraftIdentitySnapshot();
                while (string.IsNullOrWhiteSpace(identity.PackageName) && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(1000);
                    identity = Program.GetAircraftIdentitySnapshot();
                }

                Program.TraceAircraftIdentity(string.IsNullOrWhiteSpace(identity.PackageName)
                    ? $"[Aircraft Identity] Selection trace probe: not resolved within a minute; title='{identity.Title}', source={identity.IdentitySource}, loadedPath='{identity.AircraftLoadedPath}'."
                    : $"[Aircraft Identity] Selection trace probe: supported; title='{identity.Title}', package='{identity.PackageName}', folder='{identity.AircraftFolder}', source={identity.IdentitySource}.");
            }
            catch (Exception ex)
            {
                Program.TraceAircraftIdentity("[Aircraft Identity] Selection trace probe failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits up to a minute for the simulator to identify itself, then reports whether the
        /// MSFS 2024 aircraft events (the interactive points the door routes use) are available
        /// and how many points the loaded aircraft has.
        /// </summary>
        internal static async Task ProbeMsfs2024AircraftEventSupportAsync()
        {
            try
            {
                DateTime deadline = DateTime.UtcNow.AddMinutes(1);
                while (!Program.IsMsfs2020Connected && !Program.IsMsfs2024Connected && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(1000);
                }

                if (Program.IsMsfs2024Connected)
                {
                    // The points are polled by the main session; give it a few passes first.
                    await Task.Delay(5000);
                    Console.WriteLine(
                        $"[MSFS 2024 Doors] Aircraft event probe: supported; {Program.GetMsfs2024InteractivePointsSnapshot().Count} interactive points on '{Location.title}'.");
                }
                else
                {
                    Console.WriteLine(Program.IsMsfs2020Connected
                        ? "[MSFS 2024 Doors] Aircraft event probe: MSFS 2020 has no interactive-point events."
                        : "[MSFS 2024 Doors] Aircraft event probe: the simulator did not identify itself within a minute.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[MSFS 2024 Doors] Aircraft event probe failed: " + ex.Message);
            }
        }

        /// <summary>This process's start time in UTC, or now when it cannot be read.</summary>
        private static DateTimeOffset GetProcessStartedUtc()
        {
            try
            {
                using Process process = Process.GetCurrentProcess();
                return new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
            }
            catch
            {
                return DateTimeOffset.UtcNow;
            }
        }
    }
}
