/*
 * Holds the connector's shared SimConnect handle and the data types and helpers used for airport
 * parking lookups, installed scenery and aircraft snapshots, simulator folder detection and add-on
 * settings results. The central piece, SimOperationRecovery, is an ambient scope carried on the
 * async flow. Long operations wrap simulator calls in ExecuteAsync or call CheckpointAsync, which
 * pause while data is not ready and retry after transport failures or session changes. They cancel
 * instead when the flight, aircraft or ground state no longer matches what the scope captured. The
 * ThrowIf… guards apply the same connection, title and on-ground checks to single operations by
 * comparing each one's captured connection with _simConnect.
 */
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Svg;
using System.Collections.Concurrent;
using WebSocket = System.Net.WebSockets.WebSocket;
using WebSocketState = System.Net.WebSockets.WebSocketState;



namespace ralveRio
{
    internal partial class Program
    {


        /// <summary>
        /// The live connection. Guards and recovery compare captured connections with it by
        /// reference, so replacing it invalidates every operation that captured the old instance.
        /// </summary>
        private static SimConnect _simConnect = null;

        /// <summary>
        /// Immutable result row for one parking spot. FacilityIndex keeps the spot's position in
        /// the facility data, Type, Name and Suffix stay raw integers, and GsxName is empty unless
        /// set.
        /// </summary>
        internal sealed class NativeAirportParkingInfo
        {
            public int FacilityIndex { get; init; }
            public int Type { get; init; }
            public int Name { get; init; }
            public int Suffix { get; init; }
            public uint Number { get; init; }
            public string GsxName { get; init; } = "";
            public double Heading { get; init; }
            public double RadiusMeters { get; init; }
            public double Latitude { get; init; }
            public double Longitude { get; init; }
        }

        /// <summary>
        /// Per-request accumulator. Parkings collects (facility index, raw data) pairs, and
        /// Completion hands the finished list to the awaiting caller.
        /// RunContinuationsAsynchronously stops that caller's continuation from running inline on
        /// the thread that completes it. The airport coordinates are settable after construction
        /// and stay null until filled.
        /// </summary>
        private sealed class AirportParkingFacilityRequest
        {
            public required SimConnect Connection { get; init; }
            public required string Icao { get; init; }
            public double? AirportLatitude { get; set; }
            public double? AirportLongitude { get; set; }
            public List<(int FacilityIndex, NativeTaxiParkingFacilityData Data)> Parkings { get; } =
                new List<(int, NativeTaxiParkingFacilityData)>();
            public TaskCompletionSource<IReadOnlyList<NativeAirportParkingInfo>> Completion { get; } =
                new TaskCompletionSource<IReadOnlyList<NativeAirportParkingInfo>>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Cached parking list tagged with the connection that produced it and its UTC read time,
        /// which are the values available for deciding whether a cached list still applies.
        /// </summary>
        private sealed class AirportParkingFacilityCacheEntry
        {
            public required SimConnect Connection { get; init; }
            public required DateTime ReadAtUtc { get; init; }
            public required IReadOnlyList<NativeAirportParkingInfo> Parkings { get; init; }
        }

        /// <summary>
        /// Disposable scope that becomes the ambient recovery context for the current async flow.
        /// At construction it snapshots the aircraft title, aircraft folder, flight id and
        /// on-ground state. Scopes nest: each remembers the previous ambient scope and Dispose
        /// restores it, so scopes must be disposed in reverse order of creation on the same flow.
        /// </summary>
        internal sealed class SimOperationRecovery : IDisposable
        {
            /// <summary>
            /// These are AsyncLocal, so each logical async flow sees its own values, and values set
            /// inside an awaited async method do not flow back to its caller.
            /// </summary>
            private static readonly AsyncLocal<SimOperationRecovery> Ambient = new();
            /// <summary>
            /// Counts the ExecuteAsync actions currently running on this flow. While it is above
            /// zero, nested ExecuteAsync and CheckpointAsync calls skip their own waits, so only
            /// the outermost boundary handles recovery.
            /// </summary>
            private static readonly AsyncLocal<int> BoundaryDepth = new();
            /// <summary>
            /// The session captured by the running boundary. CanRecoverCurrent judges errors
            /// against it rather than against the current session.
            /// </summary>
            private static readonly AsyncLocal<object> BoundarySession = new();
            private readonly SimOperationRecovery _previous;
            private readonly CancellationToken _token;
            private readonly Func<bool> _ownsOperation;
            private readonly string _title, _aircraftFolder, _flight, _label;
            private readonly bool _startedOnGround;
            private readonly object _pauseLock = new();
            /// <summary>
            /// _pausedTicks accumulates finished pause time, _pauseDepth counts overlapping pauses,
            /// and _pauseStarted marks when the outermost pause began. All three are guarded by
            /// _pauseLock.
            /// </summary>
            private long _pausedTicks;
            private int _pauseDepth;
            private DateTime _pauseStarted;
            private bool _disposed;

            public static SimOperationRecovery Current => Ambient.Value;
            internal CancellationToken OperationToken => _token;
            internal void ValidateCurrentOperation()
            {
                CheckOwner();
                CheckAircraft();
            }
            /// <summary>
            /// Total paused time, including a pause still in progress. For example, 3 s already
            /// accumulated plus a pause that began 2 s ago reports 5 s.
            /// </summary>
            public TimeSpan Paused
            {
                get
                {
                    lock (_pauseLock)
                        return TimeSpan.FromTicks(_pausedTicks) + (_pauseDepth > 0 ? DateTime.UtcNow - _pauseStarted : TimeSpan.Zero);
                }
            }

            /// <summary>
            /// Identity is captured here, so create the scope only after the intended aircraft and
            /// flight are loaded. A null title becomes empty, which CheckAircraft treats as a
            /// mismatch once data is ready.
            /// </summary>
            public SimOperationRecovery(CancellationToken token, Func<bool> ownsOperation, string label)
            {
                _previous = Ambient.Value;
                _token = token;
                _ownsOperation = ownsOperation;
                _title = Location.title ?? "";
                _aircraftFolder = GetAircraftIdentitySnapshot().AircraftFolder;
                _flight = FlightId();
                _label = label;
                _startedOnGround = Location.OnGround;
                // The scope is pushed only after every snapshot succeeds, so a throwing snapshot
                // leaves the ambient scope unchanged.
                Ambient.Value = this;
            }

            /// <summary>
            /// Returns the Id property of the current flight metadata JSON as text. It returns
            /// empty when there is no metadata or no Id, and malformed JSON makes JObject.Parse
            /// throw.
            /// </summary>
            internal static string FlightId()
            {
                string json = FlightTracker.GetCurrentFlightMetadataJson();
                return string.IsNullOrWhiteSpace(json) ? "" : JObject.Parse(json)["Id"]?.ToString() ?? "";
            }
            private void BeginPause()
            {
                lock (_pauseLock)
                {
                    // Only the first of several overlapping pauses records the start time, so
                    // nested pauses are not counted twice.
                    if (_pauseDepth++ == 0)
                    {
                        _pauseStarted = DateTime.UtcNow;
                    }
                }
            }

            private void EndPause()
            {
                lock (_pauseLock)
                {
                    // Time is added only when the last overlapping pause ends. For example, two
                    // nested pauses spanning 10 s in total add 10 s once.
                    if (--_pauseDepth == 0)
                    {
                        _pausedTicks += (DateTime.UtcNow - _pauseStarted).Ticks;
                    }
                }
            }

            /// <summary>
            /// Throws when the token is cancelled, the scope is disposed, the ownership callback
            /// returns false, or the current flight id differs from the captured one. A null
            /// callback counts as still owning.
            /// </summary>
            private void CheckOwner()
            {
                _token.ThrowIfCancellationRequested();
                if (_disposed || (_ownsOperation != null && !_ownsOperation()) || FlightId() != _flight)
                    throw new OperationCanceledException(_label + " was cancelled or replaced.", _token);
            }

            /// <summary>
            /// Skipped entirely while simulator data is not ready, so a dropped connection leads to
            /// a pause rather than a cancel. Once data is ready, a different title cancels, and so
            /// does leaving the ground after starting on it. A folder mismatch counts only when
            /// both the captured and the current folder are known.
            /// </summary>
            private void CheckAircraft()
            {
                if (!SimOperationDataReady) return;
                if (string.IsNullOrWhiteSpace(_title) || Location.title != _title || (_startedOnGround && !Location.OnGround))
                    throw new OperationCanceledException(_label + ": aircraft changed or left the ground.");
                string folder = GetAircraftIdentitySnapshot().AircraftFolder;
                if (_aircraftFolder.Length > 0 && folder.Length > 0 && folder != _aircraftFolder)
                    throw new OperationCanceledException(_label + ": aircraft folder changed.");
            }

            /// <summary>
            /// Needs simulator data to be ready and, when a folder was captured, that same folder
            /// to be loaded now.
            /// </summary>
            private bool Ready => SimOperationDataReady && (_aircraftFolder.Length == 0 || GetAircraftIdentitySnapshot().AircraftFolder == _aircraftFolder);

            /// <summary>
            /// Walks the exception and its InnerException chain and returns true if any level
            /// carries one of a fixed set of HRESULT values. The unchecked cast to uint lets
            /// negative HResult values compare with the hex literals.
            /// </summary>
            internal static bool IsTransportFailure(Exception error)
            {
                for (Exception item = error; item != null; item = item.InnerException)
                {
                    uint hr = unchecked((uint)item.HResult);
                    if (hr == 0x80010108 || hr == 0x8007006D || hr == 0x800706BA ||
                        hr == 0x800706BE || hr == 0xC00000B0)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Never retries once the operation is cancelled, disposed or no longer owned.
            /// Otherwise an error is retryable when it is a transport failure, when data stopped
            /// being ready, or when the session differs from the one the attempt began on. All
            /// other errors propagate.
            /// </summary>
            private bool CanRetry(Exception error, object session)
            {
                if (_token.IsCancellationRequested || _disposed || (_ownsOperation != null && !_ownsOperation()))
                    return false;
                return IsTransportFailure(error) || !SimOperationDataReady || !ReferenceEquals(session, PayloadSimConnectSession);
            }

            /// <summary>
            /// Returns at once when ready and no 'after' time is given. Otherwise it pauses this
            /// scope and every enclosing undisposed scope, then polls every 100 ms until the state
            /// has stayed ready on one unchanged session for 500 ms. It throws TimeoutException at
            /// the deadline. With 'after' set, readiness also needs a location update newer than
            /// that time, so stale pre-failure data cannot confirm recovery.
            /// </summary>
            private async Task WaitReadyAsync(DateTime deadline, DateTime? after = null)
            {
                CheckOwner();
                CheckAircraft();
                if (!after.HasValue && Ready) return;

                // Being connected on the ready session while location data is more than 5 s old is
                // treated as a stall, and a reconnect is requested before waiting.
                if (Data.IsConnected && ReferenceEquals(Volatile.Read(ref _simOperationReadySession), _simConnect) &&
                    (DateTime.UtcNow - Location.UpdateTime).TotalSeconds > 5)
                {
                    RequestSimOperationReconnect(_simConnect, "operation_transport_failure");
                }

                var pausedScopes = new List<SimOperationRecovery>();
                // Pausing the whole chain keeps the outer scopes' Paused totals in step with this
                // wait. The finally block ends exactly the pauses begun here.
                for (SimOperationRecovery scope = this; scope != null; scope = scope._previous)
                {
                    if (scope._disposed) continue;
                    scope.BeginPause();
                    pausedScopes.Add(scope);
                }
                DateTime? stable = null;
                object stableSession = null;
                Console.WriteLine("[SimConnect Recovery] " + _label + ": paused, retaining operation progress.");
                try
                {
                    while (DateTime.UtcNow < deadline)
                    {
                        CheckOwner();
                        CheckAircraft();
                        object session = PayloadSimConnectSession;
                        bool ready = Ready && (!after.HasValue || Location.UpdateTime > after.Value);
                        // A not-ready poll or a session swap restarts the 500 ms window. For
                        // example, ready at 0 ms with a session change at 300 ms means resuming no
                        // earlier than 800 ms.
                        if (!ready || !ReferenceEquals(stableSession, session))
                            stable = null;
                        stableSession = session;
                        if (ready)
                        {
                            stable ??= DateTime.UtcNow;
                            if ((DateTime.UtcNow - stable.Value).TotalMilliseconds >= 500)
                            {
                                CheckOwner();
                                Console.WriteLine("[SimConnect Recovery] " + _label + ": same flight/aircraft confirmed; resuming.");
                                return;
                            }
                        }
                        // The delay observes the operation token, so cancellation ends the wait
                        // with TaskCanceledException.
                        await Task.Delay(100, _token).ConfigureAwait(false);
                    }
                    throw new TimeoutException(_label + ": simulator did not recover within 60 seconds.");
                }
                finally
                {
                    foreach (var scope in pausedScopes) scope.EndPause();
                }
            }

            /// <summary>
            /// Tells callers whether the ambient scope would retry an error. Inside a running
            /// boundary it compares against that boundary's session, and outside one against the
            /// current session. Returns false when no scope is active.
            /// </summary>
            internal static bool CanRecoverCurrent(Exception error)
            {
                return Current is { } scope && scope.CanRetry(error, BoundarySession.Value ?? PayloadSimConnectSession);
            }

            /// <summary>
            /// Waits up to 60 s for readiness when a scope is active and the call is not inside an
            /// ExecuteAsync action. Otherwise it completes immediately and leaves recovery to the
            /// outer boundary. The result is Blackout when the simulator data was not ready on
            /// entry, otherwise Ready.
            /// </summary>
            public static async Task<SimOperationPhase> CheckpointAsync()
            {
                SimOperationPhase phase = SimOperationDataReady ? SimOperationPhase.Ready : SimOperationPhase.Blackout;
                if (Current is { } scope && BoundaryDepth.Value <= 0)
                    await scope.WaitReadyAsync(DateTime.UtcNow.AddSeconds(60)).ConfigureAwait(false);
                return phase;
            }

            /// <summary>
            /// Runs the action directly when there is no scope or the call is nested in a boundary.
            /// Otherwise each attempt waits for readiness and records the session. It then runs the
            /// action and rechecks ownership, the aircraft and that the same session is still ready
            /// before returning. Wrapped actions may therefore run more than once.
            /// </summary>
            public static async Task<T> ExecuteAsync<T>(Func<Task<T>> action)
            {
                SimOperationRecovery scope = Current;
                if (scope == null || BoundaryDepth.Value > 0)
                    return await action().ConfigureAwait(false);

                // The 60 s recovery budget starts at the first failure and is shared by all later
                // retries, so a flapping connection cannot extend it. Before any failure, each
                // wait gets a fresh 60 s.
                DateTime? recoveryDeadline = null;
                while (true)
                {
                    await scope.WaitReadyAsync(recoveryDeadline ?? DateTime.UtcNow.AddSeconds(60)).ConfigureAwait(false);
                    object session = PayloadSimConnectSession;
                    try
                    {
                        BoundarySession.Value = session;
                        // Raising the depth makes nested ExecuteAsync and CheckpointAsync calls
                        // inside the action run straight through. The finally block keeps the
                        // count balanced when the action throws.
                        BoundaryDepth.Value++;
                        T result;
                        try { result = await action().ConfigureAwait(false); }
                        finally { BoundaryDepth.Value--; }
                        scope.CheckOwner();
                        scope.CheckAircraft();
                        // A result obtained while the session changed is not trusted. This
                        // IOException meets the retry filter below as a session change, so the
                        // action runs again.
                        if (!SimOperationDataReady || session != PayloadSimConnectSession)
                            throw new IOException("SimConnect changed before the operation could be confirmed.");
                        return result;
                    }
                    catch (Exception error) when (scope.CanRetry(error, session))
                    {
                        scope.CheckOwner();
                        scope.CheckAircraft();
                        recoveryDeadline ??= DateTime.UtcNow.AddSeconds(60);
                        if (IsTransportFailure(error))
                            RequestSimOperationReconnect(session, "operation_transport_failure");
                        ClearEldadex737RightCduFuelPageState();
                        ClearEldadex737RightCduPayloadPageState();
                        Console.WriteLine($"[SimConnect Recovery] {scope._label}: {error.GetType().Name}: {error.Message}");
                        // Passing the current time as 'after' makes the wait require a location
                        // update newer than the failure.
                        await scope.WaitReadyAsync(recoveryDeadline.Value, DateTime.UtcNow).ConfigureAwait(false);
                    }
                }
            }

            /// <summary>
            /// Adapts a Task action to return a placeholder true, so both overloads share one retry
            /// loop.
            /// </summary>
            public static Task ExecuteAsync(Func<Task> action)
            {
                return ExecuteAsync(async () => { await action().ConfigureAwait(false); return true; });
            }

            /// <summary>
            /// Blocks the calling thread for as long as recovery waits. The action runs inside the
            /// lambda, so its exceptions still reach the retry filter.
            /// </summary>
            public static T Execute<T>(Func<T> action)
            {
                return ExecuteAsync(() => Task.FromResult(action())).GetAwaiter().GetResult();
            }

            public static void Execute(Action action)
            {
                Execute(() => { action(); return true; });
            }

            /// <summary>
            /// Marks the scope dead and restores the previous ambient scope. CheckOwner and
            /// CanRetry treat a dead scope as cancelled, and WaitReadyAsync skips it when pausing.
            /// </summary>
            public void Dispose()
            {
                _disposed = true;
                Ambient.Value = _previous;
            }
        }

        /// <summary>
        /// Registration record whose defaults cover any omitted field: a fixed activity name and a
        /// production environment, with empty flight id, token and image paths.
        /// </summary>
        private sealed class LiveActivityPushRegistration
        {
            public string ActivityName { get; init; } = "LanronorFlightActivity";
            public string FlightId { get; init; } = "";
            public string PushToken { get; init; } = "";
            public string Environment { get; init; } = "production";
            public string AirlineLogoPath { get; init; } = "";
            public string AircraftIconPath { get; init; } = "";
        }

        /// <summary>
        /// Derives folders from each non-blank installed-packages root, but only for a kind with no
        /// explicit non-blank path already listed. Key MSFS2024 (any case) also gets Community2024
        /// and Official2024, and every key gets Official\OneStore and Official\Steam. Null lists
        /// count as empty. For example, root D:\P for another key with explicit Official paths adds
        /// only D:\P\Community.
        /// </summary>
        private static void AddMsfsSimDirectories(string simKey, string sim, MsfsSimDirectories dirs, ref MsfsDetectionContext ctx)
        {
            List<string> communityRoots = dirs.CommunityPaths ?? new List<string>();
            List<string> officialRoots = dirs.OfficialPaths ?? new List<string>();
            List<string> installedRoots = dirs.InstalledPackagesPaths ?? new List<string>();
            bool hasExactCommunity = communityRoots.Any(x => !string.IsNullOrWhiteSpace(x));
            bool hasExactOfficial = officialRoots.Any(x => !string.IsNullOrWhiteSpace(x));
            foreach (string installedRoot in installedRoots)
            {
                if (string.IsNullOrWhiteSpace(installedRoot)) continue;
                if (simKey.Equals("MSFS2024", StringComparison.OrdinalIgnoreCase))
                {
                    if (!hasExactCommunity)
                    {
                        AddSimDirectory(sim, "Community", Path.Combine(installedRoot, "Community"), "Community", "Community", ref ctx);
                        AddSimDirectory(sim, "Community2024", Path.Combine(installedRoot, "Community2024"), "Community", "Community", ref ctx);
                    }
                    if (!hasExactOfficial)
                    {
                        AddSimDirectory(sim, "Official", Path.Combine(installedRoot, "Official"), "Official", "Official", ref ctx);
                        AddSimDirectory(sim, "Official2024", Path.Combine(installedRoot, "Official2024"), "Official", "Official", ref ctx);
                        AddSimDirectory(sim, "OneStore", Path.Combine(installedRoot, "Official", "OneStore"), "Official", "Official", ref ctx);
                        AddSimDirectory(sim, "Steam", Path.Combine(installedRoot, "Official", "Steam"), "Official", "Official", ref ctx);
                    }
                }
                else
                {
                    if (!hasExactCommunity)
                        AddSimDirectory(sim, "Community", Path.Combine(installedRoot, "Community"), "Community", "Community", ref ctx);
                    if (!hasExactOfficial)
                    {
                        AddSimDirectory(sim, "Official", Path.Combine(installedRoot, "Official"), "Official", "Official", ref ctx);
                        AddSimDirectory(sim, "OneStore", Path.Combine(installedRoot, "Official", "OneStore"), "Official", "Official", ref ctx);
                        AddSimDirectory(sim, "Steam", Path.Combine(installedRoot, "Official", "Steam"), "Official", "Official", ref ctx);
                    }
                }
            }
        }

        /// <summary>
        /// Splits on commas, trims, drops empty pieces, and appends each piece not already present
        /// ignoring case. For example, 'a, B,,b' adds 'a' and 'B'.
        /// </summary>
        private static void AddCsvParts(string value, ref LaunchpadCsvParts parts)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            foreach (string part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (!parts.parts.Contains(part, StringComparer.OrdinalIgnoreCase)) parts.parts.Add(part);
        }

        /// <summary>
        /// Cancels when the token fires, the live connection was replaced, the simulator is
        /// disconnected, the aircraft is airborne, or the loaded title differs in an exact ordinal
        /// comparison from the captured one.
        /// </summary>
        private static void ThrowIfEldadexEquipmentOperationInvalid(ref EldadexEquipmentOperation operation)
        {
            operation.token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(_simConnect, operation.connection) || !Location.Connected ||
                !Location.OnGround || !string.Equals(Location.title, operation.title, StringComparison.Ordinal))
                throw new OperationCanceledException("iFly airstair option read cancelled: aircraft or connection changed.");
        }

        /// <summary>
        /// The same checks without the on-ground condition, so this read may continue while
        /// airborne.
        /// </summary>
        private static void ThrowIfEldadexGroundEquipmentReadInvalid(ref EldadexGroundEquipmentRead read)
        {
            read.token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(_simConnect, read.connection) || !Location.Connected ||
                !string.Equals(Location.title, read.title, StringComparison.Ordinal))
                throw new OperationCanceledException("ELDADEX ground equipment read cancelled: aircraft or connection changed.");
        }

        /// <summary>
        /// The same four conditions as the on-ground guard above, applied to a retraction
        /// operation.
        /// </summary>
        private static void ThrowIfAirstairOperationInvalid(ref AirstairOperation operation)
        {
            operation.token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(operation.connection, _simConnect) || !Location.Connected ||
                !Location.OnGround || !string.Equals(Location.title, operation.title, StringComparison.Ordinal))
                throw new OperationCanceledException("Airstair retraction cancelled: aircraft or connection changed.");
        }

        /// <summary>
        /// The same on-ground checks, applied to a deployment operation.
        /// </summary>
        private static void ThrowIfAirstairDeploymentInvalid(ref AirstairDeploymentOperation operation)
        {
            operation.token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(operation.connection, _simConnect) || !Location.Connected ||
                !Location.OnGround || !string.Equals(Location.title, operation.title, StringComparison.Ordinal))
                throw new OperationCanceledException("Airstair deployment cancelled: aircraft or connection changed.");
        }

        /// <summary>
        /// NaN or infinite readings never count as reached. Connected means at least 0.99 and
        /// disconnected at most 0.01, so a value such as 0.5 matches neither target.
        /// </summary>
        private static bool IsEldadex737GpuInTargetState(Eldadex737GroundEquipmentState state, bool targetConnected)
        {
            if (!double.IsFinite(state.Gpu)) return false;
            return targetConnected ? state.Gpu >= 0.99 : state.Gpu <= 0.01;
        }

        /// <summary>
        /// Checks the connection and the title but not the ground state, like the ground-equipment
        /// read guard.
        /// </summary>
        private static void ThrowIfEldadexZfwReadInvalid(ref EldadexZfwRead read)
        {
            read.token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(_simConnect, read.connection) || !Location.Connected ||
                !string.Equals(Location.title, read.title, StringComparison.Ordinal))
                throw new OperationCanceledException("ELDADEX ZFW read cancelled: aircraft or connection changed.");
        }

        /// <summary>
        /// Stations up to payloadStationCount are always kept, even unnamed and empty. Beyond that
        /// count, a station is skipped when it has no name and no positive weight. Blank names
        /// become 'Station N' and weights round to one decimal, so index 7 at 123.456 becomes
        /// 'Station 7' at 123.5.
        /// </summary>
        private static void AddPayloadStation(int index, string name, double weightLb, ref PayloadStationParseState list)
        {
            if (index > list.payloadStationCount && string.IsNullOrWhiteSpace(name) && weightLb <= 0) return;
            list.payloadStations.Add(new PayloadStationInfo
            {
                Index = index,
                Name = string.IsNullOrWhiteSpace(name) ? $"Station {index}" : name.Trim(),
                WeightLb = Math.Round(weightLb, 1)
            });
        }

        /// <summary>
        /// Accepts only an existing .exe, after cleaning, that is not this app's or the simulator's
        /// executable and whose display name plus file name looks like a companion. Results are
        /// keyed by cleaned path, so a later hit for the same path overwrites the earlier one. A
        /// blank display name falls back to the file name, and one file name gets a fixed label.
        /// </summary>
        private static void AddLaunchpadCandidate(string path, string displayName, ref LaunchpadCandidateScan scan)
        {
            string cleaned = CleanLaunchpadExecutablePath(path);
            if (string.IsNullOrWhiteSpace(cleaned) || !cleaned.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(cleaned) || IsLanronorOrSimulatorExecutable(cleaned)) return;
            if (!IsLikelyLaunchpadCompanion(displayName + " " + Path.GetFileNameWithoutExtension(cleaned))) return;
            scan.found[cleaned] = new LaunchpadExecutableCandidate
            {
                name = Path.GetFileName(cleaned).Equals("bbs_nest.exe", StringComparison.OrdinalIgnoreCase)
                    ? "BlueBird Nest"
                    : string.IsNullOrWhiteSpace(displayName) ? Path.GetFileNameWithoutExtension(cleaned) : displayName.Trim(),
                path = cleaned,
                source = "auto"
            };
        }

        /// <summary>
        /// Cleans the value and adds it once to the candidates when it matches the package pattern
        /// for the search's fuel route. Blank values are ignored.
        /// </summary>
        private static void AddEldadexOptionsPackageCandidate(string value, ref EldadexOptionsPackageSearch search)
        {
            value = CleanPathPart(value);
            if (string.IsNullOrWhiteSpace(value)) return;
            if (MatchesEldadexOptionsPackage(value, search.fuelRoute))
                AddUniqueString(search.candidates, value);
        }

        /// <summary>
        /// Case-insensitive substring test. Null or blank input is false.
        /// </summary>
        internal static bool IsEldadex77xPackageValue(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Contains("eldadex-aircraft-77", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when the value contains both literal tokens, ignoring case, in either order.
        /// </summary>
        internal static bool IsEldadex777Value(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Contains("ELDADEX", StringComparison.OrdinalIgnoreCase) &&
                value.Contains("777", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// WindowHandle holds the handle as text. The defaults describe a window that was not
        /// found.
        /// </summary>
        public sealed class MsfsWindowSnapshot
        {
            public bool Found { get; set; }
            public bool IsVisible { get; set; }
            public bool IsMinimized { get; set; }
            public bool IsForeground { get; set; }
            public string Title { get; set; } = "";
            public string WindowHandle { get; set; } = "";
            public int ProcessId { get; set; }
            public string ProcessName { get; set; } = "";
        }
        /// <summary>
        /// DetectedAirports keys compare ignoring case, so keys that differ only in case collapse
        /// to one entry.
        /// </summary>
        public sealed class InstalledSceneryInfo
        {
            public bool HasManifestJson { get; set; }
            public bool HasLayoutJson { get; set; }
            public bool FoundInMsfs2020 { get; set; }
            public bool FoundInMsfs2024 { get; set; }
            public string FolderName { get; set; } = "";
            public string PackageName { get; set; } = "";
            public string Title { get; set; } = "";
            public string Creator { get; set; } = "";
            public string Version { get; set; } = "";
            public string ContentType { get; set; } = "";
            public string PackagePath { get; set; } = "";
            public string SourceFolderName { get; set; } = "";
            public string SourceCommunityPath { get; set; } = "";
            public string SourceType { get; set; } = "";
            public List<string> SourceSim { get; set; } = new List<string>();
            public Dictionary<string, DetectedAirportInfo> DetectedAirports { get; set; }
                = new Dictionary<string, DetectedAirportInfo>(StringComparer.OrdinalIgnoreCase);
        }
        public sealed class DetectedAirportInfo
        {
            public string Icao { get; set; } = "";
            public string? ConfirmedIata { get; set; }
            public string? Name { get; set; }
            public double? Latitude { get; set; }
            public double? Longitude { get; set; }
            public string CoordinateSource { get; set; } = "";
            public bool CoordinatesConfirmed { get; set; }
        }
        /// <summary>
        /// ExePath and WorkingDirectory have no default and stay null until set, unlike the other
        /// text fields, which default to empty.
        /// </summary>
        public sealed class MsfsLaunchInfo
        {
            public bool Detected { get; set; }
            public string Sim { get; set; } = "";
            public string ExeName { get; set; } = "";
            public string ExePath { get; set; }
            public string WorkingDirectory { get; set; }
        }

        /// <summary>
        /// Non-empty CommunityPaths or OfficialPaths suppress the folders AddMsfsSimDirectories
        /// would otherwise derive from InstalledPackagesPaths.
        /// </summary>
        public sealed class MsfsSimDirectories
        {
            public List<string> UserCfgPaths { get; set; } = new List<string>();
            public List<string> InstalledPackagesPaths { get; set; } = new List<string>();
            public List<string> CommunityPaths { get; set; } = new List<string>();
            public List<string> OfficialPaths { get; set; } = new List<string>();
            public MsfsLaunchInfo Launch { get; set; } = new MsfsLaunchInfo();
        }

        /// <summary>
        /// SimDirectories keys ignore case, matching the case-insensitive key test in
        /// AddMsfsSimDirectories. ScannedAtUtc stays null until a scan time is set.
        /// </summary>
        public sealed class InstalledScenerySnapshot
        {
            public bool Success { get; set; }
            public bool ScanSkipped { get; set; }
            public string Reason { get; set; } = "";

            public string UserCfgPath { get; set; } = "";
            public string InstalledPackagesPath { get; set; } = "";
            public string CommunityPath { get; set; } = "";
            public List<string> CommunityPaths { get; set; } = new List<string>();
            public Dictionary<string, MsfsSimDirectories> SimDirectories { get; set; }
                = new Dictionary<string, MsfsSimDirectories>(StringComparer.OrdinalIgnoreCase);

            public DateTime? ScannedAtUtc { get; set; }
            public int Count { get; set; }
            public List<InstalledSceneryInfo> Items { get; set; } = new List<InstalledSceneryInfo>();
        }

        public sealed class InstalledAircraftInfo
        {
            public string FolderName { get; set; } = "";
            public string AircraftFolder { get; set; } = "";
            public List<string> AircraftTitles { get; set; } = new List<string>();
            public string Title { get; set; } = "";
            public string Creator { get; set; } = "";
            public string PackagePath { get; set; } = "";
            public string SourceType { get; set; } = "";
            public List<string> SourceSim { get; set; } = new List<string>();
            public List<InstalledAircraftVariant> Variants { get; set; }
                = new List<InstalledAircraftVariant>();
        }

        public sealed class InstalledAircraftVariant
        {
            public string Title { get; set; } = "";
            public string UiType { get; set; } = "";
            public string UiVariation { get; set; } = "";
        }

        public sealed partial class InstalledAircraftSnapshot
        {
            public bool Success { get; set; }
            public DateTime? ScannedAtUtc { get; set; }
            public int Count { get; set; }
        }
        /// <summary>
        /// Each setting keeps a parsed value, null until set, next to its raw text.
        /// RemoteServerPort keeps its default unless assigned.
        /// </summary>
        public sealed class CouatlAddonsIniSnapshot
        {
            public string Path { get; set; } = "";
            public bool Exists { get; set; }

            public int? UiVerbosity { get; set; }
            public string UiVerbosityRaw { get; set; } = "";
            public bool UiVerbosityIs2 { get; set; }

            public int? GsxAuralCues { get; set; }
            public string GsxAuralCuesRaw { get; set; } = "";

            public bool RemoteServerPortFound { get; set; }
            public string RemoteServerPortRaw { get; set; } = "";
            public int RemoteServerPort { get; set; } = 8744;

            public string Error { get; set; } = "";
        }
        /// <summary>
        /// Records the setting before and after a write together with what the write did.
        /// RequestedUiVerbosity defaults to 2.
        /// </summary>
        public sealed class CouatlAddonsIniSetResult
        {
            public string Path { get; set; } = "";
            public bool Exists { get; set; }
            public bool Success { get; set; }
            public int RequestedUiVerbosity { get; set; } = 2;

            public int? PreviousUiVerbosity { get; set; }
            public string PreviousUiVerbosityRaw { get; set; } = "";

            public int? UiVerbosity { get; set; }
            public string UiVerbosityRaw { get; set; } = "";
            public bool UiVerbosityIs2 { get; set; }

            public bool KeyFound { get; set; }
            public bool KeyAdded { get; set; }
            public bool Changed { get; set; }
            public bool Utf8BomRemoved { get; set; }

            public string Error { get; set; } = "";
        }
        /// <summary>
        /// Port defaults to the same value as the settings snapshot's RemoteServerPort.
        /// </summary>
        public sealed partial class GsxRemoteV2CommandResult
        {
            public bool Success { get; set; }
            public bool Sent { get; set; }
            public bool Connected { get; set; }

            public int Port { get; set; } = 8744;
            public string Id { get; set; } = "";
            public string Verb { get; set; } = "";
            public JToken Payload { get; set; }
            public JObject Raw { get; set; }

            public string Error { get; set; } = "";
            public string Code { get; set; } = "";
        }

        /// <summary>
        /// Sequential layout with 4-byte packing: a GUID followed by a 32-bit property id, set once
        /// through the constructor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct PROPERTYKEY
        {
            public Guid fmtid;
            public uint pid;

            public PROPERTYKEY(Guid formatId, uint propertyId)
            {
                fmtid = formatId;
                pid = propertyId;
            }
        }

        /// <summary>
        /// Explicit layout puts the type tag at offset 0 and the pointer at offset 8. FromString
        /// sets the tag to 31 and stores a new CoTaskMem Unicode copy of the string, treating null
        /// as empty. Dispose passes the struct to PropVariantClear. Copies of the struct share the
        /// same pointer, so dispose only one of them.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct PROPVARIANT : IDisposable
        {
            [FieldOffset(0)]
            private ushort vt;

            [FieldOffset(8)]
            private IntPtr pointerValue;

            public static PROPVARIANT FromString(string value) => new PROPVARIANT
            {
                vt = 31,
                pointerValue = Marshal.StringToCoTaskMemUni(value ?? string.Empty)
            };

            public void Dispose() => PropVariantClear(ref this);
        }


    }
}
