/*
 * Connects and releases ground equipment on the ELDADEX 737 through the first officer's CDU, and
 * serves cached zero-fuel-weight and door readings for display. Each equipment command opens the
 * CDU session, sends a single key, then polls live telemetry until the change is confirmed. It
 * throws rather than pressing the key again, so it never sends a second toggle. The right CDU fuel
 * and payload page state is cleared before and after every CDU session. Zero-fuel weight and door
 * positions come from caches that background reads refresh, so callers never wait on the sim.
 */
using System.Text.Json;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Security.Cryptography;

namespace ralveRio
{
    partial class Program
    {
        internal static async Task ApplyEldadex737ArrivalGroundEquipmentAsync(
            string title,
            Action checkArrival)
        {
            var captured = _simConnect;
            // The whole arrival sequence shares a 45-second budget. Task.Run only checks this
            // token before its delegate starts, so a CDU step already running is not interrupted;
            // the delays and reads do observe it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var token = timeout.Token;
            // The caller's arrival check runs again after every await, so a change of session
            // stops the sequence between steps.
            checkArrival();
            // Page state is cleared before the session opens so the CDU steps start from a known
            // page; the finally block clears it again on success or failure.
            ClearEldadex737RightCduFuelPageState();
            ClearEldadex737RightCduPayloadPageState();
            try
            {
                var cdu = await Task.Run(OpenEldadex737FoCduSessionAsync, token);
                await Task.Run(EnsureEldadex737RightCduFuelService, token);
                // The chocks pass (true) always runs before the GPU pass (false), each with its
                // own check and toggle.
                foreach (var chocks in new[] { true, false })
                {
                    var state = await ReadEldadex737GroundEquipmentAsync(title, token);
                    checkArrival();
                    // Equipment already present needs no key press. Toggling it would release it
                    // instead.
                    var alreadyPresent = chocks ? state.Chocks > 0d : state.Gpu > 0d;
                    if (!alreadyPresent)
                    {
                        await Task.Run(() => ToggleRightCduExternalService(cdu, chocks), token);
                        var confirmed = false;
                        // One toggle, then up to Msfs2024InteractivePointCount reads spaced 500 ms
                        // apart. If none shows the equipment, it throws rather than toggling
                        // again.
                        for (var attempt = 0; attempt < Msfs2024InteractivePointCount; attempt++)
                        {
                            await Task.Delay(500, token);
                            state = await ReadEldadex737GroundEquipmentAsync(title, token);
                            checkArrival();
                            if (chocks ? state.Chocks > 0d : state.Gpu > 0d) { confirmed = true; break; }
                        }
                        if (!confirmed) throw new InvalidOperationException(
                            "ELDADEX arrival equipment was not confirmed; no duplicate toggle sent.");
                    }
                }
            }
            finally
            {
                ClearEldadex737RightCduFuelPageState();
                ClearEldadex737RightCduPayloadPageState();
            }
        }

        internal static async Task SetEldadex737GpuViaCduAsync(string title, bool connected)
        {
            var captured = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var token = timeout.Token;
            CheckArrival();
            var initialState = await ReadEldadex737GroundEquipmentAsync(title, token);
            CheckArrival();
            // A request that already matches returns before the in-progress flag is set or the CDU
            // is touched.
            if (IsEldadex737GpuInTargetState(initialState, connected))
                return;

            // Stays 1 until the finally block resets it, covering the whole CDU session.
            Interlocked.Exchange(ref _eldadexGpuCommandInProgress, 1);
            ClearEldadex737RightCduFuelPageState();
            ClearEldadex737RightCduPayloadPageState();
            try
            {
                var cdu = await Task.Run(OpenEldadex737FoCduSessionAsync, token);
                await Task.Run(EnsureEldadex737RightCduFuelService, token);
                // State is read again after the CDU opens, because the GPU may have changed during
                // the earlier awaits. Toggling a GPU that already matches would reverse it.
                var state = await ReadEldadex737GroundEquipmentAsync(title, token);
                CheckArrival();
                if (IsEldadex737GpuInTargetState(state, connected))
                    return;
                await Task.Run(() => ToggleRightCduExternalService(cdu, chocks: false), token);

                // Confirmation needs the hose to move and then hold still. A reading that is
                // already at its target but has not moved does not count.
                var lastPosition = state.Gpu;
                var movementObserved = false;
                var stableSinceUtc = DateTime.UtcNow;
                const int maximumAttempts = 120;
                // 120 polls at 250 ms give about 30 seconds, which is inside the 45-second token.
                for (var attempt = 0; attempt < maximumAttempts; attempt++)
                {
                    await Task.Delay(250, token);
                    state = await ReadEldadex737GroundEquipmentAsync(title, token);
                    CheckArrival();
                    if (!double.IsFinite(state.Gpu))
                        throw new InvalidOperationException("ELDADEX GPU hose returned an invalid position.");

                    // Any change above 0.001 counts as movement and restarts the stability clock.
                    // A non-finite starting value makes the first finite reading count as
                    // movement.
                    if (!double.IsFinite(lastPosition) || Math.Abs(state.Gpu - lastPosition) > 0.001)
                    {
                        movementObserved = true;
                        lastPosition = state.Gpu;
                        stableSinceUtc = DateTime.UtcNow;
                    }

                    // Example for connecting: readings go 0, 0.4, 0.8, 1.0 and then stay at 1.0.
                    // The clock restarts at the first 1.0, so about six more 250 ms polls (1.5 s)
                    // must pass before this returns.
                    var reached = connected ? state.Gpu > 0.01 : state.Gpu <= 0.01;
                    if (movementObserved && reached &&
                        DateTime.UtcNow - stableSinceUtc >= TimeSpan.FromSeconds(1.5))
                    {
                        LogEldadexCdu(
                            "[ELDADEX Equipment] GPU " + (connected ? "connection" : "release") +
                            " confirmed by live ELDADEX telemetry.");
                        return;
                    }
                }

                // Reached after every poll fails, including when the hose reached its target but
                // never stayed stable for 1.5 s.
                throw new TimeoutException(
                    "ELDADEX GPU " + (connected ? "connection" : "release") +
                    " was sent but not confirmed. No second key was sent.");
            }
            finally
            {
                ClearEldadex737RightCduFuelPageState();
                ClearEldadex737RightCduPayloadPageState();
                Volatile.Write(ref _eldadexGpuCommandInProgress, 0);
            }
        }

        /// <summary>
        /// Has no timeout of its own. Cancellation comes only from the caller's token, plus the
        /// session checks.
        /// </summary>
        internal static async Task ReleaseEldadex737ExternalServiceViaCduAsync(
            string title, string equipment, CancellationToken token)
        {
            var captured = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            CheckArrival();
            var state = await ReadEldadex737DoorsAsync(captured, title, token);
            // An equipment name containing "aft", in any case, selects the aft side. The same test
            // is repeated on each poll.
            if (!EquipmentServiceElementsConnected(state, aft: equipment.Contains("AFT", StringComparison.OrdinalIgnoreCase)))
                return;
            ClearEldadex737RightCduFuelPageState();
            ClearEldadex737RightCduPayloadPageState();
            try
            {
                await Task.Run(EnsureEldadex737RightCduFuelService, token);
                await Task.Run(() => OpenEldadex737FoCduSessionAsync().ReleaseSpecificGroundService(equipment, () => EquipmentServiceElementsConnected(
                    ReadEldadex737DoorsAsync(captured, title, token).GetAwaiter().GetResult(), aft: equipment.Contains("AFT", StringComparison.OrdinalIgnoreCase))), token);
                // Up to 40 reads, 500 ms apart, about 20 seconds in all. It returns as soon as the
                // service elements read as disconnected.
                for (var attempt = 0; attempt < 40; attempt++)
                {
                    await Task.Delay(500, token);
                    CheckArrival();
                    state = await ReadEldadex737DoorsAsync(captured, title, token);
                    if (!EquipmentServiceElementsConnected(state, aft: equipment.Contains("AFT", StringComparison.OrdinalIgnoreCase))) {
                        LogEldadexCdu("[ELDADEX Equipment] " + equipment + ": RELEASE confirmed by live ELDADEX telemetry.");
                        return;
                    }
                }
                throw new TimeoutException(
                    "ELDADEX " + equipment + " release was sent but disconnection was not confirmed. No second key was sent.");
            }
            finally
            {
                ClearEldadex737RightCduFuelPageState();
                ClearEldadex737RightCduPayloadPageState();
            }
        }

        internal static async Task RemoveEldadex737GroundEquipmentViaCduAsync(string title)
        {
            // A recovery scope is created only when none is current, and the using declaration
            // disposes it when this method returns. A scope that is already current is left to its
            // owner.
            using var operationRecovery = SimOperationRecovery.Current == null
                ? new SimOperationRecovery(CancellationToken.None, null, "Departure equipment")
                : null;
            // Captured by the two lambdas, so the value survives every time ExecuteAsync invokes
            // the core delegate.
            var attempted = false;
            await SimOperationRecovery.ExecuteAsync(() => RemoveEldadex737GroundEquipmentViaCduAsyncCore(
                title,
                () => attempted,
                () => attempted = true));
        }

        internal static async Task RemoveEldadex737GroundEquipmentViaCduAsyncCore(
            string title, Func<bool> wasAttempted, Action markAttempted)
        {
            var captured = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var token = timeout.Token;
            CheckArrival();
            var initialState = await ReadEldadex737GroundEquipmentAsync(title, token);
            CheckArrival();
            // Both values must be exactly zero to count as clear. Any residual non-zero value
            // leads on to removal.
            if (initialState.Chocks == 0d && initialState.Gpu == 0d)
                return;

            // After an earlier attempt, this path only re-reads and never toggles. A repeated
            // invocation therefore cannot send a second key that would reconnect the equipment.
            if (wasAttempted())
            {
                for (var attempt = 0; attempt < Msfs2024InteractivePointCount; attempt++)
                {
                    await Task.Delay(500, token);
                    var retryState = await ReadEldadex737GroundEquipmentAsync(title, token);
                    CheckArrival();
                    if (retryState.Chocks == 0d && retryState.Gpu == 0d) return;
                }
                throw new InvalidOperationException(
                    "ELDADEX equipment removal could not be confirmed after reconnect. No duplicate toggle was sent; GSX departure was not requested.");
            }

            ClearEldadex737RightCduFuelPageState();
            ClearEldadex737RightCduPayloadPageState();
            // The CDU is opened only on the first attempt, after the already-clear check.
            var cdu = await Task.Run(OpenEldadex737FoCduSessionAsync, token);
            await Task.Run(EnsureEldadex737RightCduFuelService, token);

            var state = await ReadEldadex737GroundEquipmentAsync(title, token);
            CheckArrival();
            if (state.Chocks == 0d && state.Gpu == 0d)
                return;

            // Each call releases one item only: the chocks if present, otherwise the GPU. The
            // confirmation loop below still requires both to read zero.
            var releaseChocks = state.Chocks > 0d;
            Console.WriteLine(
                $"[GSX Departure] ELDADEX 737: chocks={state.Chocks}, GPU={state.Gpu}; " +
                $"releasing {(releaseChocks ? "chocks (LSK6R)" : "GPU (LSK2L)")}.");
            await Task.Run(() =>
            {
                // Marked before the toggle is sent, so an exception thrown inside the toggle still
                // counts as an attempt.
                markAttempted();
                ToggleRightCduExternalService(cdu, releaseChocks);
            }, token);

            // Shares the 30-second token with every step above. The delays and reads throw
            // OperationCanceledException once it expires.
            for (var attempt = 0; attempt < Msfs2024InteractivePointCount; attempt++)
            {
                await Task.Delay(500, token);
                state = await ReadEldadex737GroundEquipmentAsync(title, token);
                CheckArrival();
                if (state.Chocks == 0d && state.Gpu == 0d)
                {
                    Console.WriteLine("[GSX Departure] ELDADEX 737: chocks and GPU confirmed released.");
                    return;
                }
            }
            throw new InvalidOperationException(
                $"ELDADEX equipment release was not confirmed (chocks={state.Chocks}, GPU={state.Gpu}). GSX departure was not requested.");
        }

        /// <summary>
        /// Accepts the payload snapshot only if it is at most 2 seconds old, not dated in the
        /// future, for exactly this aircraft title, and finite and positive. Example: a 58,000 kg
        /// sample taken 2.5 s ago is rejected.
        /// </summary>
        private static bool TryReadFreshEldadex737WeightBalanceZfwKg(string title, out double kg, out double ageSeconds)
        {
            kg = 0;
            ageSeconds = double.PositiveInfinity;
            var weightBalance = GetPayloadWeightSnapshot();
            ageSeconds = (DateTime.UtcNow - weightBalance.UpdatedUtc).TotalSeconds;
            if (ageSeconds < 0 || ageSeconds > 2 ||
                !string.Equals(weightBalance.AircraftTitle, title, StringComparison.Ordinal) ||
                !double.IsFinite(weightBalance.ZeroFuelWeightKg) || weightBalance.ZeroFuelWeightKg <= 0) return false;

            kg = weightBalance.ZeroFuelWeightKg;
            return true;
        }

        private static bool TryUseEldadex737WeightBalanceZfwFallback(
            string title, string lvarFailure, out double kg)
        {
            if (!TryReadFreshEldadex737WeightBalanceZfwKg(title, out kg, out var ageSeconds)) return false;

            var warrantsLog = false;
            // Shared throttle: at most one fallback log line every 10 seconds across all callers.
            // The fallback value is still returned when the log line is suppressed.
            lock (_eldadexZfwFallbackLogLock)
            {
                if ((DateTime.UtcNow - _eldadexZfwFallbackLastLogUtc).TotalSeconds >= 10)
                {
                    _eldadexZfwFallbackLastLogUtc = DateTime.UtcNow;
                    warrantsLog = true;
                }
            }
            if (warrantsLog)
            {
                Log.WriteLog(
                    $"[ELDADEX ZFW] L:ZFW_Lvar {lvarFailure}; " +
                    $"using fresh WeightBalance.ZeroFuelWeightKg={kg:F1}kg instead " +
                    $"(sample age {ageSeconds:F1}s).");
            }
            return true;
        }

        /// <summary>
        /// Returns the last background reading without blocking. Each call may start at most one
        /// new read.
        /// </summary>
        private static (double? Kg, string MeasuredAtUtc) GetEldadex737ZfwTelemetry(long generation, string title)
        {
            var captured = _simConnect;
            if (captured == null || string.IsNullOrWhiteSpace(title)) return (null, null);

            var startRead = false;
            double? kg;
            DateTime updatedUtc;
            lock (_eldadexZfwTelemetryLock)
            {
                // A new generation, connection or title resets the cache, so a value from an
                // earlier aircraft or connection is never returned.
                if (_eldadexZfwTelemetryGeneration != generation ||
                    !ReferenceEquals(_eldadexZfwTelemetryConnection, captured) ||
                    !string.Equals(_eldadexZfwTelemetryTitle, title, StringComparison.Ordinal))
                {
                    _eldadexZfwTelemetryGeneration = generation;
                    _eldadexZfwTelemetryConnection = captured;
                    _eldadexZfwTelemetryTitle = title;
                    _eldadexZfwTelemetryKg = null;
                    _eldadexZfwTelemetryUpdatedUtc = DateTime.MinValue;
                    _eldadexZfwTelemetryNextReadUtc = DateTime.MinValue;
                    _eldadexZfwTelemetryReading = false;
                }

                var now = DateTime.UtcNow;
                // No read starts while CDU automation is active or while one is in flight. Reads
                // start at most once every 2 seconds.
                if (!WebServer.IsEldadexCduAutomationActive() && !_eldadexZfwTelemetryReading && now >= _eldadexZfwTelemetryNextReadUtc)
                {
                    _eldadexZfwTelemetryReading = true;
                    _eldadexZfwTelemetryNextReadUtc = now.AddSeconds(2);
                    startRead = true;
                }

                kg = _eldadexZfwTelemetryKg;
                updatedUtc = _eldadexZfwTelemetryUpdatedUtc;
            }

            if (startRead)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var read = await ReadEldadex737ZfwKgAsync(title, CancellationToken.None);
                        // The result is stored only if the cache key is unchanged. A read that
                        // finishes after a reset is discarded.
                        lock (_eldadexZfwTelemetryLock)
                        {
                            if (_eldadexZfwTelemetryGeneration == generation &&
                                ReferenceEquals(_eldadexZfwTelemetryConnection, captured) &&
                                string.Equals(_eldadexZfwTelemetryTitle, title, StringComparison.Ordinal))
                            {
                                _eldadexZfwTelemetryKg = read;
                                _eldadexZfwTelemetryUpdatedUtc = DateTime.UtcNow;
                            }
                        }
                    }
                    catch (Exception) { }
                    finally
                    {
                        lock (_eldadexZfwTelemetryLock)
                        {
                            // The in-flight flag is cleared only under the same key. After a reset
                            // it was already cleared there.
                            if (_eldadexZfwTelemetryGeneration == generation &&
                                ReferenceEquals(_eldadexZfwTelemetryConnection, captured) &&
                                string.Equals(_eldadexZfwTelemetryTitle, title, StringComparison.Ordinal))
                            {
                                _eldadexZfwTelemetryReading = false;
                            }
                        }
                    }
                });
            }

            // A value is served for 10 seconds after it is stored, with its time in round-trip ISO
            // 8601 form. Example: a value stored at t=0 is returned at t=9 but gives (null, null)
            // at t=11, unless a newer read has landed.
            return updatedUtc != DateTime.MinValue && (DateTime.UtcNow - updatedUtc).TotalSeconds <= 10
                ? (
                    kg,
                    updatedUtc.ToString("o"))
                : (null, null);
        }

        internal static async Task<double> ReadEldadex737ZfwKgAsync(
            string title, CancellationToken token)
        {
            var captured = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            CheckArrival();
            // Each read gets its own id. The completion is registered under that id before the
            // request is sent, and the finally block always removes it.
            var requestId = (uint)Interlocked.Increment(ref _eldadexZfwRequestId);
            var completion = new TaskCompletionSource<Eldadex737ZfwState>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _eldadexZfwReads[requestId] = completion;
            try
            {
                Eldadex737ZfwState state;
                lock (_simConnectLifecycleLock)
                {
                    lock (_eldadexZfwIoLock)
                    {
                        CheckArrival();
                        // The data definition is rebuilt only for a connection that has not seen
                        // it yet. Reads on the same connection reuse it.
                        if (!ReferenceEquals(_eldadexZfwDefinitionConnection, captured))
                        {
                            lock (_simConnectLifecycleLock)
                                captured.ClearDataDefinition(Definitions.Eldadex737ZfwRead);
                            lock (_simConnectLifecycleLock)
                                captured.AddToDataDefinition(
                                    Definitions.Eldadex737ZfwRead,
                                    "L:ZFW_Lvar",
                                    "number",
                                    SIMCONNECT_DATATYPE.FLOAT64,
                                    0f,
                                    SimConnect.SIMCONNECT_UNUSED);
                            lock (_simConnectLifecycleLock)
                                captured.RegisterDataDefineStruct<Eldadex737ZfwState>(
                                    Definitions.Eldadex737ZfwRead);
                            _eldadexZfwDefinitionConnection = captured;
                        }
                        lock (_simConnectLifecycleLock)
                            captured.RequestDataOnSimObjectType(
                                (DataRequests)(int)requestId,
                                Definitions.Eldadex737ZfwRead,
                                0u,
                                SIMCONNECT_SIMOBJECT_TYPE.USER);
                    }
                }

                try
                {
                    // Waits up to 3 seconds or until the token is cancelled. Only a timeout falls
                    // back to the payload snapshot; cancellation propagates.
                    state = await completion.Task.WaitAsync(TimeSpan.FromSeconds(3), token);
                }
                catch (TimeoutException)
                {
                    CheckArrival();
                    if (TryUseEldadex737WeightBalanceZfwFallback(title,
                        "did not respond within 3 seconds", out var fallbackKg))
                        return fallbackKg;
                    throw new TimeoutException(
                        "ELDADEX L:ZFW_Lvar did not respond within 3 seconds and no fresh WeightBalance ZFW was available.");
                }
                CheckArrival();
                // Converts pounds to kilograms with the exact factor. Example: 130,000 lb ×
                // 0.45359237 = 58,967.0 kg.
                var kg = state.Pounds * 0.45359237;
                // A zero, negative or non-finite value is also treated as a failed read and
                // triggers the fallback.
                if (!double.IsFinite(kg) || kg <= 0)
                {
                    var lvarValue = double.IsFinite(state.Pounds) ? state.Pounds.ToString("F1", CultureInfo.InvariantCulture) + "lb" : "non-finite";
                    if (TryUseEldadex737WeightBalanceZfwFallback(title,
                        "returned " + lvarValue, out var fallbackKg))
                        return fallbackKg;
                    throw new InvalidOperationException(
                        "ELDADEX L:ZFW_Lvar returned " + lvarValue + " and no fresh WeightBalance ZFW was available.");
                }
                return kg;
            }
            finally
            {
                _eldadexZfwReads.TryRemove(requestId, out _);
            }
        }

        internal static int GetEldadex737MainCargoHydraulicWaitDirection()
        {
            // Returns the stored direction, unless that direction requires a GSX request and
            // WebServer.IsGsxCargo3Requested() is false; in that case it returns 0.
            var direction = Volatile.Read(ref _eldadexMainCargoHydraulicWaitDirection);
            return direction != 0 &&
                   (Volatile.Read(ref _eldadexMainCargoHydraulicWaitRequiresGsxRequest) == 0 ||
                    WebServer.IsGsxCargo3Requested())
                ? direction
                : 0;
        }

        internal static double? GetEldadex737DoorFraction(string lvar)
        {
            lock (_aircraftIdentityLock)
            {
                var captured = _simConnect;
                var generation = _aircraftIdentityGeneration;
                // Outside a running, connected, on-ground session on the eldadex_737 route, the
                // snapshot is dropped so stale door data cannot resurface later.
                if (!Data.IsConnected || !Data.IsRunning || !Location.OnGround || captured == null ||
                    !WebServer.AircraftFolderUsesFuelRoute(_aircraftIdentity.AircraftFolder, "eldadex_737"))
                {
                    _eldadexDoorSnapshot = null;
                    return null;
                }
                // A new aircraft generation or connection discards the old sample and allows an
                // immediate read.
                if (_eldadexDoorSnapshotGeneration != generation || !ReferenceEquals(_eldadexDoorSnapshotConnection, captured))
                {
                    _eldadexDoorSnapshotGeneration = generation;
                    _eldadexDoorSnapshotConnection = captured;
                    _eldadexDoorSnapshot = null;
                    _eldadexDoorSnapshotNextUtc = DateTime.MinValue;
                }
                if (!_eldadexDoorSnapshotBusy && DateTime.UtcNow >= _eldadexDoorSnapshotNextUtc)
                {
                    // Read at most once per 500 ms, always off the calling thread.
                    _eldadexDoorSnapshotBusy = true;
                    var title = Location.title ?? "";
                    _ = Task.Run(async () =>
                    {
                        Eldadex737DoorState? sample = null;
                        try
                        {
                            sample = await ReadEldadex737DoorsAsync(captured, title, CancellationToken.None);
                        }
                        catch (Exception) { }
                        finally
                        {
                            lock (_aircraftIdentityLock)
                            {
                                _eldadexDoorSnapshotBusy = false;
                                // The sample is stored only if the session still matches what it
                                // was when the read started. Otherwise the busy flag is cleared
                                // but the next-read time is not advanced, so the next call reads
                                // again immediately. A failed read stores a null snapshot.
                                if (generation == _aircraftIdentityGeneration && ReferenceEquals(captured, _simConnect)
                                    && Data.IsConnected && Data.IsRunning && Location.OnGround && Location.title == title) {
                                    _eldadexDoorSnapshot = sample;
                                    _eldadexDoorSnapshotUtc = DateTime.UtcNow;
                                    _eldadexDoorSnapshotNextUtc = DateTime.UtcNow.AddMilliseconds(500);
                                }
                            }
                        }
                    });
                }
                // The lvar's position in Eldadex737DoorLvars selects the value. Unknown names,
                // missing samples and samples older than 3 seconds return null.
                var index = Array.IndexOf(Eldadex737DoorLvars, lvar);
                if (index < 0 || _eldadexDoorSnapshot == null ||
                    DateTime.UtcNow - _eldadexDoorSnapshotUtc > TimeSpan.FromSeconds(3))
                    return null;
                var percent = _eldadexDoorSnapshot.Value.Position(index);
                // Converts percent to a fraction, e.g. 45 becomes 0.45. Values outside 0–100 or
                // non-finite give null.
                return double.IsFinite(percent) && percent >= 0.0 && percent <= 100.0
                    ? percent / 100.0
                    : null;
            }
        }

        private static bool IsEldadex737ExternalStairsConnected(
            Eldadex737DoorState state,
            bool aft)
        {
            bool eldadex1000;
            // Takes the identity lock and then the Ng3 data lock. The model value counts only if
            // it was recorded for the current aircraft generation.
            lock (_aircraftIdentityLock) lock (_eldadexNg3DataLock)
                eldadex1000 = _eldadexNg3VariantAircraftGeneration == _aircraftIdentityGeneration &&
                    _eldadexNg3AircraftModel is >= 13 and <= 18;
            var value = eldadex1000
                ? (aft ? state.StairTruckAftExtension : state.StairTruckForwardExtension)
                : (aft ? state.StairsAftTape : state.StairsForwardTape);
            // Models 13–18 count as connected on any positive stair-truck extension. Other models
            // need the stairs tape within 0.01 of 1.0.
            return double.IsFinite(value) && (eldadex1000 ? value > 0.0 : Math.Abs(value - 1.0) < 0.01);
        }

        internal static object GetEldadex737ConnectionsSnapshot()
        {
            static bool IsBaggageConnected(double value) =>
                double.IsFinite(value) && value > 0.01;

            // Keep the doors cache alive. The same latest doors sample also feeds the
            // external lift/stair state.
            GetEldadex737DoorFraction("L:FwdLeftCabinDoor");
            // Uses the same 3-second freshness limit as GetEldadex737DoorFraction. With no fresh
            // sample, every connection reports false.
            Eldadex737DoorState? state;
            lock (_aircraftIdentityLock)
                state = _eldadexDoorSnapshot == null || DateTime.UtcNow - _eldadexDoorSnapshotUtc > TimeSpan.FromSeconds(3)
                    ? null : _eldadexDoorSnapshot;
            return new
            {
                Baggage = new
                {
                    Forward = state is not null && IsBaggageConnected(state.Value.BaggageLoaderForwardLift),
                    Aft = state is not null && IsBaggageConnected(state.Value.BaggageLoaderAftLift)
                },
                Stairs = new
                {
                    Forward = state is not null && IsEldadex737ExternalStairsConnected(state.Value, false),
                    Aft = state is not null && IsEldadex737ExternalStairsConnected(state.Value, true)
                },
                Airstairs = new { Installed = state is not null && state.Value.AirstairsInstalled == 1.0 },
                Gpu = new
                {
                    Connected = state is not null && double.IsFinite(state.Value.GpuHose) &&
                        state.Value.GpuHose > 0.01
                }
            };
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive, against the same list that
        /// GetEldadex737DoorFraction indexes.
        /// </summary>
        internal static bool IsSupportedEldadex737DoorLvar(string name) =>
            Array.Exists(Eldadex737DoorLvars, x =>
                string.Equals(x, name, StringComparison.Ordinal));

        private static void CheckEldadexDoorSession(SimConnect connection, string title, CancellationToken token)
        {
            // Cancellation is checked first. The session check then throws
            // OperationCanceledException if the connection was replaced, the sim disconnected, the
            // aircraft left the ground or the title changed.
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(_simConnect, connection) || !Location.Connected || !Location.OnGround ||
                !string.Equals(Location.title, title, StringComparison.Ordinal))
                throw new OperationCanceledException("ELDADEX door session ended or the aircraft changed.");
        }
    }
}
