/*
 * Supervises the SimConnect link and a few local files for the connector. Telemetry freshness is
 * judged from tick counters written elsewhere. A watchdog or a manual request marks the current
 * session as failed, which clears the readiness flags and opens a recovery record; progress and
 * success reports close that record once a newer session delivers aircraft data. Health snapshots
 * read the same counters for reporting. Separate helpers read an INI-style gate and an isolation
 * list that can switch off named network components, and they read or rewrite keys in the
 * ground-services add-on's settings file, checking each write by reading the file back.
 */
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CsvHelper;
using CsvHelper.Configuration;
using ralveRio;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Drops every trace of the parking-facility work tied to one SimConnect connection. The
        /// definition is marked not ready, but the stored definition connection is cleared only
        /// when it is this connection, so a newer connection's definition survives. Pending
        /// requests for this connection are completed with an empty array rather than left waiting,
        /// and cached results for it are removed.
        /// </summary>
        private static void ResetAirportParkingFacilityData(SimConnect connection)
        {
            _airportParkingFacilityDefinitionReady = false;
            if (_airportParkingFacilityDefinitionConnection == connection)
            {
                _airportParkingFacilityDefinitionConnection = null;
            }

            // Loops over a copied array so entries can be removed during the loop. TryRemove
            // ensures only the thread that actually removed a request completes it.
            foreach (var pending in _airportParkingFacilityRequests.ToArray())
            {
                if (pending.Value.Connection == connection && _airportParkingFacilityRequests.TryRemove(pending.Key, out var request))
                {
                    request.Completion.TrySetResult(Array.Empty<NativeAirportParkingInfo>());
                }
            }

            // The cache has its own lock. Keys are copied to an array before removal, so the query
            // is not enumerating the collection it changes.
            lock (_airportParkingFacilityCacheLock)
            {
                foreach (var key in _airportParkingFacilityCache
                    .Where(item => item.Value.Connection == connection)
                    .Select(item => item.Key)
                    .ToArray())
                {
                    _airportParkingFacilityCache.Remove(key);
                }
            }
        }

        /// <summary>
        /// Two origins for the same port, one by host name and one by loopback address. The OAuth
        /// callback below is built from the host-name form.
        /// </summary>
        internal static string ConnectorLocalOrigin => $"http://localhost:{ConnectorPort}";
        internal static string ConnectorLoopbackOrigin => $"http://127.0.0.1:{ConnectorPort}";
        internal static string ConnectorListenerPrefix => $"http://*:{ConnectorPort}/";
        internal static string ConnectorOAuthCallback => ConnectorLocalOrigin + "/oauth/callback";

        internal static object? PayloadSimConnectSession => _simConnect;

        /// <summary>
        /// True only when all of these hold: the link is connected and running, location is marked
        /// connected, a native session exists, that same session has been flagged ready, and the
        /// last location update is at most 5 seconds old. An update 6 seconds old makes it false.
        /// Because the ready session is compared with _simConnect, a replacement session must be
        /// flagged again before operations resume.
        /// </summary>
        internal static bool SimOperationDataReady =>
            Data.IsConnected
            && Data.IsRunning
            && Location.Connected
            && _simConnect != null
            && Volatile.Read(in _simOperationReadySession) == _simConnect
            && (DateTime.UtcNow - Location.UpdateTime).TotalSeconds <= 5;

        /// <summary>
        /// Marks the given session as failed so callers wait for new telemetry. Clearing the ready
        /// session and the connected and running flags makes SimOperationDataReady false at once. A
        /// stale report about an old session returns early and cannot tear down its replacement.
        /// </summary>
        private static void RequestSimOperationReconnect(object? failedSession, string reason = "operation_transport_failure")
        {
            lock (_simConnectLifecycleLock)
            {
                // A newer SimConnect session has already replaced the failed operation.
                if (failedSession != _simConnect)
                {
                    return;
                }

                // Still inside the lifecycle lock here, so on this path the recovery log lock is
                // always taken second.
                RecordSimConnectRecoveryRequest(reason);

                // Simulator operation must wait for fresh native telemetry.
                Volatile.Write(ref _simOperationReadySession, null);
                Location.Connected = false;

                Data.IsRunning = false;
                Data.IsConnected = false;
            }
        }

        /// <summary>
        /// Opens at most one recovery episode at a time. If an episode is already pending, the new
        /// reason is only logged as an additional signal. The original reason, session and
        /// timestamps are kept, so elapsed times are measured from the first request.
        /// </summary>
        private static void RecordSimConnectRecoveryRequest(string reason)
        {
            var now = DateTime.UtcNow;
            lock (_simConnectRecoveryLogLock)
            {
                if (_simConnectRecoveryPending)
                {
                    WriteSimConnectDiagnostic(
                        $"RECOVERY ADDITIONAL SIGNAL; reason={reason}; " +
                        $"originalReason={_simConnectRecoveryReason}; fromSession={_simConnectRecoveryFromSession}");
                    return;
                }

                _simConnectRecoveryPending = true;
                _simConnectRecoveryReason = reason;
                // Stores the session number being abandoned. ReportSimConnectRecoverySuccess
                // accepts only a later session number as proof of recovery.
                _simConnectRecoveryFromSession = Interlocked.Read(ref _simConnectSessionNumber);
                _simConnectRecoveryRequestTicks = now.Ticks;
                // Starting the progress timer at request time delays the first still-waiting log
                // by a full 60 seconds.
                _simConnectRecoveryLastProgressTicks = now.Ticks;
                Interlocked.Increment(ref _simConnectRecoveryRequestedCount);

                // Zero ticks means no aircraft callback has arrived yet and is logged as -1.
                // Otherwise the age is in seconds; a callback 25 s ago logs 25.0.
                var lastCallbackTicks = Interlocked.Read(ref _simConnectLastAircraftCallbackTicks);
                WriteSimConnectDiagnostic(
                    $"RECOVERY REQUESTED; reason={reason}; " +
                    $"fromSession={_simConnectRecoveryFromSession}; " +
                    $"callbackAgeSeconds={(lastCallbackTicks == 0 ? -1 : (double)(now.Ticks - lastCallbackTicks) / TimeSpan.TicksPerSecond):F1}; " +
                    $"poll={Interlocked.Read(ref _simConnectPollNumber)}; " +
                    $"pollAgeSeconds={GetSimConnectPollAgeSeconds():F1}; " +
                    $"connected={Data.IsConnected}; running={Data.IsRunning}; " +
                    $"locationConnected={Location.Connected}; simulatorProcessRunning={IsSimulatorProcessRunning()}; " +
                    $"aircraftTitle='{Location.title}'");
            }
        }

        /// <summary>
        /// Called while a recovery may be open; with no pending episode it returns silently. A
        /// failed connection attempt is always counted and logged. Ordinary progress is limited to
        /// one line per 60 seconds: calls 10 s, 59 s and 61 s after the last log produce a single
        /// line, at 61 s.
        /// </summary>
        private static void ReportSimConnectRecoveryProgress(bool connectionFailed = false)
        {
            lock (_simConnectRecoveryLogLock)
            {
                if (!_simConnectRecoveryPending)
                {
                    return;
                }

                var now = DateTime.UtcNow;
                var elapsedSeconds = (double)(now.Ticks - _simConnectRecoveryRequestTicks) / TimeSpan.TicksPerSecond;
                if (connectionFailed)
                {
                    Interlocked.Increment(ref _simConnectRecoveryFailedConnectCount);
                    WriteSimConnectDiagnostic(
                        $"RECOVERY CONNECTION ATTEMPT FAILED; reason={_simConnectRecoveryReason}; " +
                        $"fromSession={_simConnectRecoveryFromSession}; elapsedSeconds={elapsedSeconds:F1}");
                    return;
                }

                if (now.Ticks - _simConnectRecoveryLastProgressTicks >= TimeSpan.FromSeconds(60).Ticks)
                {
                    _simConnectRecoveryLastProgressTicks = now.Ticks;
                    WriteSimConnectDiagnostic(
                        $"RECOVERY STILL WAITING FOR AIRCRAFT TELEMETRY; " +
                        $"reason={_simConnectRecoveryReason}; fromSession={_simConnectRecoveryFromSession}; " +
                        $"currentSession={Interlocked.Read(ref _simConnectSessionNumber)}; " +
                        $"elapsedSeconds={elapsedSeconds:F1}; connected={Data.IsConnected}; " +
                        $"running={Data.IsRunning}");
                }
            }
        }

        /// <summary>
        /// Closes the episode only for a session number strictly greater than the one it started
        /// from. With fromSession 3, a callback from session 3 is ignored. One from session 4 logs
        /// success, increments the counter and clears the pending flag.
        /// </summary>
        private static void ReportSimConnectRecoverySuccess(long session, string title)
        {
            lock (_simConnectRecoveryLogLock)
            {
                if (!_simConnectRecoveryPending || session <= _simConnectRecoveryFromSession)
                {
                    return;
                }

                var elapsedSeconds = (double)(DateTime.UtcNow.Ticks - _simConnectRecoveryRequestTicks) / TimeSpan.TicksPerSecond;
                Interlocked.Increment(ref _simConnectRecoverySucceededCount);
                WriteSimConnectDiagnostic(
                    $"RECOVERY SUCCEEDED; reason={_simConnectRecoveryReason}; " +
                    $"fromSession={_simConnectRecoveryFromSession}; toSession={session}; " +
                    $"elapsedSeconds={elapsedSeconds:F1}; firstAircraftTitle='{title}'");
                _simConnectRecoveryPending = false;
            }
        }

        /// <summary>
        /// Builds an anonymous object that reports link health. Each 64-bit counter is read once
        /// with Interlocked.Read, and the flags are read separately, so the fields are not one
        /// atomic view. Zero ticks mean never and become null rather than a year-one date. Ages are
        /// rounded to two decimals; a poll started 3.456 s ago gives 3.46.
        /// </summary>
        internal static object GetSimConnectHealthSnapshot()
        {
            var now = DateTime.UtcNow;
            var lastAircraftTicks = Interlocked.Read(ref _simConnectLastAircraftCallbackTicks);
            var pollNumber = Interlocked.Read(ref _simConnectPollNumber);
            var lastPollStartedTicks = Interlocked.Read(ref _simConnectLastPollStartTicks);
            var session = Interlocked.Read(ref _simConnectSessionNumber);
            var connected = Data.IsConnected;
            var running = Data.IsRunning;
            var locationConnected = Location.Connected;
            var simulatorProcessRunning = IsSimulatorProcessRunning();
            var title = Location.title;

            return new
            {
                session,
                connected,
                running,
                locationConnected,
                simulatorProcessRunning,
                aircraftTitle = title,
                lastAircraftCallbackUtc = lastAircraftTicks == 0 ? (DateTime?)null : new DateTime(lastAircraftTicks, DateTimeKind.Utc),
                aircraftCallbackAgeSeconds = lastAircraftTicks == 0 ? (double?)null : Math.Round((double)(now.Ticks - lastAircraftTicks) / TimeSpan.TicksPerSecond, 2),
                lastLocationUpdateUtc = Location.UpdateTime,
                pollCount = pollNumber,
                lastPollStartUtc = lastPollStartedTicks == 0 ? (DateTime?)null : new DateTime(lastPollStartedTicks, DateTimeKind.Utc),
                pollAgeSeconds = lastPollStartedTicks == 0 ? (double?)null : Math.Round((double)(now.Ticks - lastPollStartedTicks) / TimeSpan.TicksPerSecond, 2),
                lastRecoveryAttemptUtc = Interlocked.Read(ref _simConnectLastRecoveryAttemptTicks) is > 0 and var lastRecoveryTicks
                    ? new DateTime(lastRecoveryTicks, DateTimeKind.Utc)
                    : (DateTime?)null,
                recoveryRequestedCount = Interlocked.Read(ref _simConnectRecoveryRequestedCount),
                recoverySucceededCount = Interlocked.Read(ref _simConnectRecoverySucceededCount),
                recoveryFailedConnectionAttempts = Interlocked.Read(ref _simConnectRecoveryFailedConnectCount),
                recovery = GetSimConnectRecoveryStatus()
            };
        }

        /// <summary>
        /// Copies the recovery fields under the recovery log lock, so pending, reason and session
        /// are read consistently with each other.
        /// </summary>
        private static object GetSimConnectRecoveryStatus()
        {
            lock (_simConnectRecoveryLogLock)
            {
                var pending = _simConnectRecoveryPending;
                var reason = _simConnectRecoveryReason;
                var fromSession = _simConnectRecoveryFromSession;
                // A request time of zero means no recovery was ever requested and is reported as
                // null.
                var requestedUtc = _simConnectRecoveryRequestTicks == 0
                    ? (DateTime?)null
                    : new DateTime(_simConnectRecoveryRequestTicks, DateTimeKind.Utc);
                return new
                {
                    pending,
                    reason,
                    fromSession,
                    requestedUtc
                };
            }
        }

        // A manual reconnect must never hold the EFB request thread behind a native SimConnect lifecycle
        // operation. If another recovery owns the lifecycle lock, report that instead of
        // compounding the lock contention with a second blocking attempt.
        internal static (bool Queued, string Reason) RequestManualSimConnectReconnect()
        {
            // With no simulator process there is nothing to reconnect to, so the request is
            // refused before any lock is touched.
            if (!IsSimulatorProcessRunning())
            {
                return (false, "simulator_process_not_running");
            }

            // Waits at most 2 seconds for the lifecycle lock, then gives up and logs a health
            // dump.
            if (!Monitor.TryEnter(_simConnectLifecycleLock, TimeSpan.FromSeconds(2)))
            {
                WriteSimConnectDiagnostic(
                    "MANUAL RECONNECT NOT QUEUED; reason=lifecycle_lock_busy; " +
                    $"health={JsonConvert.SerializeObject(GetSimConnectHealthSnapshot())}");
                return (false, "lifecycle_lock_busy");
            }

            try
            {
                var session = _simConnect;
                if (session == null)
                {
                    return (false, "no_native_session");
                }

                WriteSimConnectDiagnostic(
                    $"MANUAL RECONNECT REQUESTED; session={Interlocked.Read(ref _simConnectSessionNumber)}; " +
                    $"poll={Interlocked.Read(ref _simConnectPollNumber)}; health={JsonConvert.SerializeObject(GetSimConnectHealthSnapshot())}");
                // Stamping the attempt time also holds the watchdog off for its 30-second back-off
                // after a manual reconnect.
                Interlocked.Exchange(ref _simConnectLastRecoveryAttemptTicks, DateTime.UtcNow.Ticks);
                // RequestSimOperationReconnect takes the same lifecycle lock again. Monitor locks
                // are reentrant, so this nested acquisition succeeds on the thread that already
                // holds it.
                RequestSimOperationReconnect(session, "manual_request");
            }
            finally
            {
                Monitor.Exit(_simConnectLifecycleLock);
            }

            // Queued only means the current session was marked failed; this method opens no new
            // connection.
            return (true, "reconnect_queued");
        }

        /// <summary>
        /// Detects a stall in aircraft data and asks for a reconnect. It acts only while connected
        /// and running with the simulator process up, and only after at least one callback has
        /// arrived. Data younger than 10 seconds clears the stale-episode marker. Older data
        /// triggers a reconnect unless an attempt was made within the last 30 seconds: a 12-second
        /// stall 20 s after the previous attempt is skipped, but 31 s after it proceeds.
        /// </summary>
        private static void CheckSimConnectTelemetryWatchdog()
        {
            if (!Data.IsConnected || !Data.IsRunning || !IsSimulatorProcessRunning())
            {
                return;
            }

            var lastCallbackTicks = Interlocked.Read(ref _simConnectLastAircraftCallbackTicks);
            if (lastCallbackTicks == 0)
            {
                return;
            }

            var now = DateTime.UtcNow;
            var age = TimeSpan.FromTicks(now.Ticks - lastCallbackTicks);
            if (age.TotalSeconds < 10)
            {
                Interlocked.Exchange(ref _simConnectStaleEpisodeSession, 0);
                return;
            }

            var session = Interlocked.Read(ref _simConnectSessionNumber);
            var lastAttemptTicks = Interlocked.Read(ref _simConnectLastRecoveryAttemptTicks);
            if (lastAttemptTicks != 0 && now.Ticks - lastAttemptTicks < TimeSpan.FromSeconds(30).Ticks)
            {
                return;
            }

            // Logged before the lock attempt, so a stall is recorded even when the reconnect is
            // deferred.
            WriteSimConnectDiagnostic(
                $"STALE AIRCRAFT TELEMETRY DETECTED; session={session}; " +
                $"ageSeconds={age.TotalSeconds:F1}; poll={Interlocked.Read(ref _simConnectPollNumber)}; " +
                $"pollAgeSeconds={GetSimConnectPollAgeSeconds():F1}; connected={Data.IsConnected}; " +
                $"running={Data.IsRunning}; title='{Location.title}'");

            // Stamped before trying the lock, so a deferred attempt still starts the 30-second
            // back-off.
            Interlocked.Exchange(ref _simConnectLastRecoveryAttemptTicks, now.Ticks);

            // Skipping a watchdog attempt is safer than delaying this monitoring thread behind the lifecycle lock.
            if (!Monitor.TryEnter(_simConnectLifecycleLock, TimeSpan.FromSeconds(2)))
            {
                WriteSimConnectDiagnostic(
                    $"STALE RECONNECT DEFERRED; reason=lifecycle_lock_busy; session={session}");
                return;
            }

            try
            {
                // State may have changed while this thread waited for the lock, so the
                // preconditions are checked again.
                if (!Data.IsConnected || !Data.IsRunning || _simConnect == null)
                {
                    return;
                }

                // Another thread may have just received a fresh sample while this watchdog was waiting
                // for the lifecycle lock.  Reconnect only when the age is still stale.
                lastCallbackTicks = Interlocked.Read(ref _simConnectLastAircraftCallbackTicks);
                if (lastCallbackTicks == 0 || DateTime.UtcNow.Ticks - lastCallbackTicks < TimeSpan.FromSeconds(10).Ticks)
                {
                    return;
                }

                Interlocked.Exchange(ref _simConnectLastRecoveryAttemptTicks, DateTime.UtcNow.Ticks);
                // Records which session this stale episode belongs to. A callback younger than 10
                // seconds resets it to 0.
                Interlocked.Exchange(ref _simConnectStaleEpisodeSession, session);
                WriteSimConnectDiagnostic(
                    $"STALE AIRCRAFT TELEMETRY; action=reconnect; session={session}; " +
                    $"ageSeconds={age.TotalSeconds:F1}; poll={Interlocked.Read(ref _simConnectPollNumber)}; " +
                    $"connected={Data.IsConnected}; running={Data.IsRunning}; locationConnected={Location.Connected}; " +
                    $"title='{Location.title}'; lastLocationUpdateUtc={Location.UpdateTime:O}");
                RequestSimOperationReconnect(_simConnect, "stale_aircraft_telemetry");
            }
            finally
            {
                Monitor.Exit(_simConnectLifecycleLock);
            }
        }


        /// <summary>
        /// Seconds since the last poll started, or -1 when no poll has ever started. This matches
        /// the -1 convention used for callback age.
        /// </summary>
        private static double GetSimConnectPollAgeSeconds()
        {
            var lastPollTicks = Interlocked.Read(ref _simConnectLastPollStartTicks);
            return lastPollTicks == 0
                ? -1
                : (double)(DateTime.UtcNow.Ticks - lastPollTicks) / TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// Each diagnostic goes to both the console and the log with a fixed prefix and a UTC
        /// round-trip timestamp, so lines can be filtered by prefix and ordered by time.
        /// </summary>
        private static void WriteSimConnectDiagnostic(string message)
        {
            var diagnostic = $"[SimConnect Diagnostics] {DateTime.UtcNow:O} {message}";
            Console.WriteLine(diagnostic);
            Log.WriteLog(diagnostic);
        }

        /// <summary>
        /// Formats an exception on one line. The HResult is printed as eight hex digits, so -1
        /// becomes 0xFFFFFFFF, and the ToString output adds inner exceptions and the stack trace.
        /// </summary>
        private static string DescribeSimConnectException(Exception exception)
        {
            return
                $"type={exception.GetType().FullName}; hresult=0x{exception.HResult:X8}; " +
                $"message={exception.Message}; fullException={exception}";
        }

        private static string LaunchpadSettingsPath => UserDataStorage.LaunchpadSettingsPath;

        /// <summary>
        /// Read-only views of the network diagnostic counters. Interlocked.Read returns an untorn
        /// 64-bit value, and the counters advance only when diagnostics are enabled.
        /// </summary>
        public static long DiagnosticSimConnectAttempts => Interlocked.Read(ref _diagnosticSimConnectAttempts);
        public static long DiagnosticSimConnectSuccesses => Interlocked.Read(ref _diagnosticSimConnectSuccesses);
        public static long DiagnosticGsxSocketAttempts => Interlocked.Read(ref _diagnosticGsxSocketAttempts);
        public static long DiagnosticGsxSocketSuccesses => Interlocked.Read(ref _diagnosticGsxSocketSuccesses);
        public static long DiagnosticSocialSocketAttempts => Interlocked.Read(ref _diagnosticSocialSocketAttempts);
        public static long DiagnosticSocialSocketSuccesses => Interlocked.Read(ref _diagnosticSocialSocketSuccesses);
        public static bool NetworkDiagnosticsEnabled => _networkDiagnosticsEnabled.Value;

        /// <summary>
        /// Release-safe gate for the network diagnostics. The active files are
        /// %AppData%\efbX\Diagnostics\diagnostics.ini and
        /// %AppData%\efbX\Diagnostics\isolation-mode.txt. With diagnostics.ini absent
        /// or NetworkDiagnostics/Enabled not set to 1/true/yes/on, every network component is enabled normally and
        /// no network diagnostic counter is populated.
        /// </summary>
        private static bool LoadNetworkDiagnosticsEnabled()
        {
            try
            {
                // The data folder is named by WindowsStartupRegistryValueName under the roaming
                // application data folder.
                var safeDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), WindowsStartupRegistryValueName);
                var diagnosticsConfigPath = Path.Combine(safeDataDirectory, "Diagnostics", "diagnostics.ini");
                if (!File.Exists(diagnosticsConfigPath))
                {
                    Console.WriteLine("Network diagnostics disabled (diagnostics.ini not present).");
                    return false;
                }

                var inNetworkDiagnosticsSection = false;
                foreach (var rawLine in File.ReadLines(diagnosticsConfigPath))
                {
                    var line = rawLine.Trim();
                    // Blank lines and lines starting with ';' or '#' are treated as comments.
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    {
                        continue;
                    }

                    // Every section header resets the flag, so keys count only between a
                    // NetworkDiagnostics header (in any letter case) and the next header.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        inNetworkDiagnosticsSection = line.Substring(1, line.Length - 2).Trim()
                            .Equals("NetworkDiagnostics", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }

                    if (!inNetworkDiagnosticsSection)
                    {
                        continue;
                    }

                    var separatorIndex = line.IndexOf('=');
                    // A line with no '=' or one that starts with '=' has no key and is skipped.
                    if (separatorIndex <= 0)
                    {
                        continue;
                    }

                    var key = line.Substring(0, separatorIndex).Trim();
                    var value = line.Substring(separatorIndex + 1).Trim();
                    // The first Enabled key in the section decides the result, and later Enabled
                    // lines are never read. Values are compared case-insensitively, so 'TRUE' or
                    // 'On' enable, while anything else, such as '2', disables.
                    if (key.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
                    {
                        var enabled = value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                                       value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                                       value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                                       value.Equals("on", StringComparison.OrdinalIgnoreCase);
                        Console.WriteLine(enabled
                            ? "Network diagnostics enabled by diagnostics.ini."
                            : "Network diagnostics disabled by diagnostics.ini.");
                        return enabled;
                    }
                }

                Console.WriteLine("Network diagnostics disabled (Enabled=1 not found in diagnostics.ini).");
                return false;
            }
            catch (Exception ex)
            {
                // Any read failure leaves diagnostics off, the same as a missing file.
                Console.WriteLine("Unable to read diagnostics.ini; network diagnostics disabled: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Counts only when diagnostics are enabled, so counters stay at zero in normal runs. The
        /// ref parameter lets one helper increment any counter field atomically.
        /// </summary>
        private static void IncrementNetworkDiagnosticCounter(ref long counter)
        {
            if (NetworkDiagnosticsEnabled)
            {
                Interlocked.Increment(ref counter);
            }
        }

        /// <summary>
        /// Optional comma-separated isolation mode: gsx, simconnect, vpilot. It is only read
        /// when network diagnostics are enabled.
        /// If nothing is selected, every component continues normally.
        /// </summary>
        public static string DiagnosticIsolationMode
        {
            get
            {
                // Returns 'normal' for an empty set. Otherwise the disabled names are sorted
                // case-insensitively and joined with commas, so the text does not depend on their
                // order in the file.
                var components = _diagnosticIsolationComponents.Value;
                return components.Count == 0
                    ? "normal"
                    : string.Join(",", components.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
            }
        }
        /// <summary>
        /// The set uses a case-insensitive comparer, so 'SimConnect' and 'simconnect' match.
        /// </summary>
        public static bool IsDiagnosticComponentDisabled(string component) =>
            _diagnosticIsolationComponents.Value.Contains(component);

        /// <summary>
        /// Builds the set of disabled components. Nothing is read while diagnostics are off, so the
        /// isolation file has no effect then. Names may be separated by commas, semicolons, spaces,
        /// tabs or line breaks. They are lower-cased, and anything outside the three recognised
        /// names is dropped; 'SimConnect; foo' yields only simconnect.
        /// </summary>
        private static HashSet<string> LoadDiagnosticIsolationComponents()
        {
            var disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!NetworkDiagnosticsEnabled)
            {
                return disabled;
            }

            try
            {
                var safeDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), WindowsStartupRegistryValueName);
                var configPath = Path.Combine(safeDataDirectory, "Diagnostics", "isolation-mode.txt");
                if (File.Exists(configPath))
                {
                    foreach (var value in File.ReadAllText(configPath)
                        .Split(new[] { ',', ';', '\r', '\n', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var component = value.Trim().ToLowerInvariant();
                        if (component == "gsx" || component == "simconnect" || component == "vpilot")
                        {
                            disabled.Add(component);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A read error is logged and the components collected so far are still returned,
                // which is an empty set when the file could not be read.
                Console.WriteLine("Unable to read diagnostic isolation mode: " + ex.Message);
            }

            Console.WriteLine(disabled.Count == 0
                ? "Diagnostic isolation mode: normal"
                : "Diagnostic isolation disabled: " + string.Join(", ", disabled));
            return disabled;
        }

        /// <summary>
        /// Volatile.Read gives an acquire read of the altitude field, which is written on another
        /// thread.
        /// </summary>
        internal static double IndicatedAltitudeFt => Volatile.Read(ref _indicatedAltitudeFt);
        public static Thread GuiThread { get; private set; }
        public static string AesCode { get; set; } = null;

        /// <summary>
        /// Points at the add-on settings file in a vendor folder under the roaming application data
        /// folder.
        /// </summary>
        private static string GetCouatlAddonsIniPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Virtuali",
                "CouatlAddons.ini");
        }

        /// <summary>
        /// Removes one leading byte-order mark, either as the real U+FEFF character or as its
        /// three-character Latin-1 form. Null, empty and other text are returned unchanged.
        /// </summary>
        private static string StripLeadingBomText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            if (text[0] == '\uFEFF')
            {
                return text.Substring(1);
            }

            // If an editor or text library decoded UTF-8 BOM bytes as Latin-1 first, the .NET
            // string may start with "ï»¿". Treat that as BOM debris too.
            if (text.StartsWith("\u00EF\u00BB\u00BF", StringComparison.Ordinal))
            {
                return text.Substring(3);
            }

            return text;
        }

        /// <summary>
        /// Reads the settings file and extracts three keys. Section headers are skipped, so a key
        /// is recognised in any section, and a later line with the same key overwrites an earlier
        /// one. Error is set when the file is missing, when ui_verbosity is absent or not an
        /// integer, or when reading throws; the other two keys fail silently.
        /// </summary>
        public static CouatlAddonsIniSnapshot GetCouatlAddonsIniSnapshot()
        {
            var path = GetCouatlAddonsIniPath();
            var snapshot = new CouatlAddonsIniSnapshot
            {
                Path = path,
                Exists = File.Exists(path)
            };

            if (!snapshot.Exists)
            {
                snapshot.Error = "CouatlAddons.ini not found";
                return snapshot;
            }

            try
            {
                // ReadWrite and Delete sharing let the file be read while another process has it
                // open for writing or is replacing it. The reader honours a byte-order mark and
                // otherwise decodes as UTF-8.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var trimmed = line.Trim();
                        if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith(";", StringComparison.Ordinal) || trimmed.StartsWith("#", StringComparison.Ordinal) || trimmed.StartsWith("[", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        var equals = trimmed.IndexOf('=');
                        if (equals <= 0)
                        {
                            continue;
                        }

                        var key = trimmed.Substring(0, equals).Trim();
                        var rawValue = trimmed.Substring(equals + 1).Trim();

                        // Inline comments are cut at the first ';' and then at the first '#';
                        // 'ui_verbosity = 2 ; default' leaves '2'.
                        var comment = rawValue.IndexOf(';');
                        if (comment >= 0)
                        {
                            rawValue = rawValue.Substring(0, comment).Trim();
                        }

                        var hash = rawValue.IndexOf('#');
                        if (hash >= 0)
                        {
                            rawValue = rawValue.Substring(0, hash).Trim();
                        }

                        if (key.Equals("ui_verbosity", StringComparison.OrdinalIgnoreCase))
                        {
                            snapshot.UiVerbosityRaw = rawValue;
                            // UiVerbosityIs2 is set only when the value parses. An unparsable
                            // value leaves the numeric fields untouched and records an error
                            // instead.
                            if (int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedUiVerbosity))
                            {
                                snapshot.UiVerbosity = parsedUiVerbosity;
                                snapshot.UiVerbosityIs2 = parsedUiVerbosity == 2;
                            }
                            else
                            {
                                snapshot.Error = "ui_verbosity value could not be parsed as an integer: '" + rawValue + "'";
                            }
                        }

                        if (key.Equals("gsx_aural_cues", StringComparison.OrdinalIgnoreCase))
                        {
                            snapshot.GsxAuralCuesRaw = rawValue;
                            if (int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedGsxAuralCues))
                            {
                                snapshot.GsxAuralCues = parsedGsxAuralCues;
                            }
                        }

                        if (key.Equals("remote_server_port", StringComparison.OrdinalIgnoreCase))
                        {
                            snapshot.RemoteServerPortRaw = rawValue;
                            snapshot.RemoteServerPortFound = true;
                            // RemoteServerPortFound records that the key exists even when its
                            // value is not a valid port. Only 1 to 65535 is stored, so '70000' or
                            // 'abc' leave RemoteServerPort at the snapshot's initial value.
                            if (int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedRemotePort) && parsedRemotePort > 0 && parsedRemotePort <= 65535)
                            {
                                snapshot.RemoteServerPort = parsedRemotePort;
                            }
                        }
                    }
                }

                // Runs after the loop. A key present with an empty value, such as 'ui_verbosity=',
                // is also reported as not found, replacing its parse error.
                if (string.IsNullOrWhiteSpace(snapshot.UiVerbosityRaw))
                {
                    snapshot.Error = "ui_verbosity was not found in CouatlAddons.ini";
                }

                return snapshot;
            }
            catch (Exception ex)
            {
                snapshot.Error = ex.Message;
                return snapshot;
            }
        }

        public static int GetCouatlRemoteServerPort()
        {
            // Parses the whole file again on every call.
            return GetCouatlAddonsIniSnapshot().RemoteServerPort;
        }

        /// <summary>
        /// Sets ui_verbosity to 0, 1 or 2 and checks the result by reading the file back. Only the
        /// first matching line is rewritten. If none exists, a new key line is appended using the
        /// file's own line-ending style. The file is written only when the text changed or a
        /// byte-order mark was present, and Success depends solely on the reread value equalling
        /// the request.
        /// </summary>
        public static CouatlAddonsIniSetResult SetCouatlAddonsUiVerbosity(int uiVerbosity)
        {
            var path = GetCouatlAddonsIniPath();
            var result = new CouatlAddonsIniSetResult
            {
                Path = path,
                Exists = File.Exists(path),
                RequestedUiVerbosity = uiVerbosity
            };

            if (uiVerbosity < 0 || uiVerbosity > 2)
            {
                result.Error = "Invalid ui_verbosity value. Allowed values are 0, 1, or 2.";
                return result;
            }

            if (!result.Exists)
            {
                result.Error = "CouatlAddons.ini not found";
                return result;
            }

            // Taken before the edit so a previous value is reported even when the key is added
            // rather than replaced; a match below overrides it with the exact text found.
            var previousSnapshot = GetCouatlAddonsIniSnapshot();
            result.PreviousUiVerbosityRaw = previousSnapshot.UiVerbosityRaw;
            result.PreviousUiVerbosity = previousSnapshot.UiVerbosity;

            try
            {
                // Recorded before reading. When a byte-order mark is present the file is rewritten
                // even if the text is unchanged, and Utf8BomRemoved reports this.
                var hadUtf8Bom = CouatlAddonsIniHasUtf8Bom(path);
                result.Utf8BomRemoved = hadUtf8Bom;

                string content = ReadCouatlAddonsIniText(path);

                var valueText = uiVerbosity.ToString(CultureInfo.InvariantCulture);
                var updated = SetCouatlAddonsIniKeyText(
                    content,
                    "ui_verbosity",
                    valueText,
                    previousValueText =>
                    {
                        result.KeyFound = true;

                        result.PreviousUiVerbosityRaw = previousValueText;
                        if (int.TryParse(previousValueText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var previousValue))
                        {
                            result.PreviousUiVerbosity = previousValue;
                        }
                    },
                    out var keyAdded);
                result.KeyAdded = keyAdded;

                result.Changed = hadUtf8Bom || !string.Equals(content, updated, StringComparison.Ordinal);

                if (result.Changed)
                {
                    WriteCouatlAddonsIniText(path, updated);
                }

                // Verification reads the file again through the snapshot parser rather than
                // trusting the in-memory text.
                var finalSnapshot = GetCouatlAddonsIniSnapshot();
                result.Exists = finalSnapshot.Exists;
                result.UiVerbosityRaw = finalSnapshot.UiVerbosityRaw;
                result.UiVerbosity = finalSnapshot.UiVerbosity;
                result.UiVerbosityIs2 = finalSnapshot.UiVerbosityIs2;

                if (finalSnapshot.UiVerbosity == uiVerbosity)
                {
                    result.Success = true;
                    result.Error = "";
                }
                else
                {
                    result.Success = false;
                    // A snapshot error, such as a parse failure, is reported in place of the
                    // generic mismatch message.
                    result.Error = string.IsNullOrWhiteSpace(finalSnapshot.Error) ? "ui_verbosity write did not verify as " + valueText : finalSnapshot.Error;
                }

                Console.WriteLine($"[CouatlAddons.ini] ui_verbosity set request: requested={uiVerbosity}, success={result.Success}, changed={result.Changed}, path={path}");
                return result;
            }
            catch (Exception ex)
            {
                // A failed read or write is returned as Error with Success false. Previous values
                // already gathered stay in the result.
                result.Error = ex.Message;
                result.Success = false;
                Console.WriteLine("[CouatlAddons.ini] Failed to set ui_verbosity: " + ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Reads CouatlAddons.ini as text, without a leading byte-order mark.
        /// </summary>
        private static string ReadCouatlAddonsIniText(string path)
        {
            using (var readStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(readStream, Encoding.UTF8, true))
            {
                // Any leading mark left in the text is removed so a key on the first line still
                // matches the pattern's '^\s*' start.
                return StripLeadingBomText(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Sets key to valueText in the ini text: only the first key line is rewritten, and
        /// onFirstMatch receives the value it held (trimmed). If none exists, a new key line is
        /// appended using the text's own line-ending style and keyAdded is set.
        /// </summary>
        private static string SetCouatlAddonsIniKeyText(string content, string key, string valueText, Action<string>? onFirstMatch, out bool keyAdded)
        {
            // Multiline makes ^ and $ match at each line, and $ matches only before '\n'. So
            // in a CRLF file the '\r' falls into the suffix's \s* and is written back
            // unchanged. For '  UI_Verbosity = 1\r\n' with 2 requested, the groups are prefix
            // '  UI_Verbosity = ', value '1' and suffix '\r', giving '  UI_Verbosity = 2\r\n'.
            string pattern = @"^(?<prefix>\s*" + Regex.Escape(key) + @"\s*=\s*)(?<value>[^;#\r\n]*)(?<suffix>\s*(?:[;#][^\r\n]*)?)$";
            var replaced = false;

            var updated = Regex.Replace(
                content,
                pattern,
                match =>
                {
                    // Later matches are returned unchanged, so only the first key line is
                    // rewritten.
                    if (replaced)
                    {
                        return match.Value;
                    }

                    replaced = true;
                    onFirstMatch?.Invoke(match.Groups["value"].Value.Trim());

                    return match.Groups["prefix"].Value + valueText + match.Groups["suffix"].Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Multiline);

            keyAdded = !replaced;
            if (!replaced)
            {
                // Uses CRLF if the file contains any CRLF, otherwise LF. A missing final line
                // break is added first so the new key starts on its own line; 'a=1' becomes
                // 'a=1\nui_verbosity=2\n'.
                var newLine = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
                if (content.Length > 0 && !content.EndsWith("\r\n", StringComparison.Ordinal) && !content.EndsWith("\n", StringComparison.Ordinal) && !content.EndsWith("\r", StringComparison.Ordinal))
                {
                    updated += newLine;
                }

                updated += key + "=" + valueText + newLine;
            }

            return updated;
        }

        /// <summary>
        /// Replaces the whole of CouatlAddons.ini with the text.
        /// </summary>
        private static void WriteCouatlAddonsIniText(string path, string text)
        {
            // FileMode.Create truncates the file and rewrites it in place using
            // CouatlAddonsIniWriteEncoding.
            using (var writeStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var writer = new StreamWriter(writeStream, CouatlAddonsIniWriteEncoding))
            {
                writer.Write(text);
            }
        }
    }
}
