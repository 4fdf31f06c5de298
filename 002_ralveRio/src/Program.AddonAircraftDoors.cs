/*
 * Reads and drives door positions for three aircraft families over SimConnect, each with its own
 * reader, pending-read map, request id counter and lock. A read builds a data definition once per
 * connection, sends a request whose numeric id keys a TaskCompletionSource that is completed
 * elsewhere, and waits up to 3 seconds. Session checks before and after each read turn a changed
 * connection, aircraft title or door route into OperationCanceledException. Set methods read the
 * door, send one command only when it sits at the opposite endpoint, then poll until the target
 * endpoint is confirmed or a deadline passes. All set paths run through
 * SimOperationRecovery.ExecuteAsync and create a local recovery scope only when none is current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    partial class Program
    {
        private static async Task<Eldadex737DoorState> ReadEldadex737DoorsAsync(SimConnect connection, string title, CancellationToken token)
        {
            CheckEldadexDoorSession(connection, title, token);
            // Interlocked increment gives every concurrent read its own id, which also serves as
            // the SimConnect request id, so the reply for this request can be matched to this
            // TaskCompletionSource in _eldadexDoorReads.
            uint id = (uint)Interlocked.Increment(ref _eldadexDoorRequestId);
            // RunContinuationsAsynchronously keeps the awaiting code below from running inline on
            // whichever thread completes the result.
            var tcs = new TaskCompletionSource<Eldadex737DoorState>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before the request is sent, so even an immediate reply finds its entry.
            _eldadexDoorReads[id] = tcs;
            try
            {
                // Lifecycle lock first, then the per-family lock; the other two readers take their
                // locks in the same order.
                lock (_simConnectLifecycleLock)
                {
                    lock (_eldadexDoorIoLock)
                    {
                        // Checked again under the locks because the session may have changed while
                        // this thread waited for them.
                        CheckEldadexDoorSession(connection, title, token);
                        // The definition is built only when a new SimConnect instance appears. Its
                        // field order is the Eldadex737DoorLvars entries, then System A pressure,
                        // then the eight extra values, and Eldadex737DoorState must follow that same
                        // order because SimConnect fills the struct in definition order.
                        if (!ReferenceEquals(_eldadexDoorDefinitionConnection, connection))
                        {
                            // Clearing first leaves the definition holding exactly the fields
                            // added below, even if this id already had fields on this connection.
                            connection.ClearDataDefinition((Enum)Definitions.Eldadex737DoorRead);
                            foreach (string doorLvar in Eldadex737DoorLvars)
                                connection.AddToDataDefinition((Enum)Definitions.Eldadex737DoorRead, doorLvar, "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                            connection.AddToDataDefinition((Enum)Definitions.Eldadex737DoorRead, "L:NGXHYDPressure_SysA", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                            foreach (string extra in new[] { "L:Baggage_Loader_Lift_Fwd", "L:Baggage_Loader_Lift_Aft", "L:Stairs1L_Tape", "L:Stairs2L_Tape", "L:switch_972_73X", "L:Stair_Truck_Stair_Extend_1L_NGXu", "L:Stair_Truck_Stair_Extend_2L_NGXu", "L:GPU_S_Hose_NGXu" })
                                connection.AddToDataDefinition((Enum)Definitions.Eldadex737DoorRead, extra, "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                            connection.RegisterDataDefineStruct<Eldadex737DoorState>((Enum)Definitions.Eldadex737DoorRead);
                            // Recorded only after registration succeeds, so an exception partway
                            // through makes the next read rebuild the definition.
                            _eldadexDoorDefinitionConnection = connection;
                        }
                        // The request id is cast into the DataRequests enum; radius 0 with USER
                        // returns a single snapshot of the user aircraft.
                        connection.RequestDataOnSimObjectType((Enum)(DataRequests)(int)id, (Enum)Definitions.Eldadex737DoorRead, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
                    }
                }
                // WaitAsync throws TimeoutException after 3 seconds or OperationCanceledException
                // when the token fires; either way the finally below drops the pending entry.
                var state = await tcs.Task.WaitAsync(TimeSpan.FromSeconds(3.0), token);
                // Rejects a snapshot that arrived after the connection, aircraft or door route
                // changed.
                CheckEldadexDoorSession(connection, title, token);
                return state;
            }
            finally
            {
                // Runs on success, timeout and cancellation alike, so the map only holds reads
                // still in flight.
                _eldadexDoorReads.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// Non-finite values and anything outside 0 to 100 throw instead of being read as a door
        /// state; for example 99.95 passes and 100.05 throws.
        /// </summary>
        private static double ValidEldadexDoorPosition(Eldadex737DoorState state, int index)
        {
            double position = state.Position(index);
            if (!double.IsFinite(position) || position < 0.0 || position > 100.0)
                throw new InvalidOperationException("Invalid ELDADEX door position: " + position.ToString());
            return position;
        }

        /// <summary>
        /// Caches one client event per numeric door event id for the current connection. A
        /// different connection clears the cache and restarts numbering at the base value, because
        /// mappings made on another connection are not carried over to this one.
        /// </summary>
        private static Events ResolveProfileDoorEvent(SimConnect connection, uint eventId)
        {
            if (eventId == 0)
                throw new InvalidOperationException("Door event must be nonzero.");
            if (!ReferenceEquals(connection, _profileDoorEventConnection))
            {
                _profileDoorEvents.Clear();
                _profileDoorEventConnection = connection;
                _nextProfileDoorEvent = 0x72000000u;
            }
            if (_profileDoorEvents.TryGetValue(eventId, out Events mapped))
                return mapped;
            // Post-increment: the first id mapped on a connection gets the base value itself and
            // the next one gets base plus one.
            mapped = (Events)(int)_nextProfileDoorEvent++;
            lock (_simConnectLifecycleLock)
            {
                // "#" followed by the decimal id maps by event number rather than by event name;
                // InvariantCulture keeps the digits independent of the user's locale.
                connection.MapClientEventToSimEvent((Enum)mapped, "#" + eventId.ToString(CultureInfo.InvariantCulture));
            }
            // Cached only after mapping succeeds; if the mapping throws, the counter has already
            // advanced and the next attempt uses the following client id.
            _profileDoorEvents.Add(eventId, mapped);
            return mapped;
        }

        /// <summary>
        /// Returns false at the closed end, true at the open end and null between them: 0.1 gives
        /// false, 50 gives null, 99.9 gives true.
        /// </summary>
        internal static async Task<bool?> GetEldadex737DoorOpenAsync(string lvar, string title, CancellationToken token)
        {
            // This index also selects the struct position, the per-door gate and the
            // Eldadex737DoorEvents entry.
            int index = Array.IndexOf(Eldadex737DoorLvars, lvar);
            if (index < 0)
                throw new InvalidOperationException("Unknown ELDADEX door LVAR: " + lvar);
            // Captured once and passed to every read, so a reconnect shows up as a session
            // mismatch rather than a read on the new connection.
            SimConnect connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            Eldadex737DoorState state = await ReadEldadex737DoorsAsync(connection, title, token);
            double position = ValidEldadexDoorPosition(state, index);
            if (position > 0.1 && position < 99.9)
                return null;
            return position >= 99.9;
        }

        /// <summary>
        /// Moves one door to open or closed. Each door has its own gate, so requests for the same
        /// door run one at a time while different doors can move in parallel. At most one toggle
        /// event goes out per call, and only when the door is seen at the opposite endpoint; a door
        /// already mid-travel is only polled.
        /// </summary>
        internal static async Task SetEldadex737DoorOpenAsync(
            string lvar,
            bool open,
            string title,
            CancellationToken token,
            uint? eventId = null,
            Func<bool> requestStillActive = null,
            bool waitForHydraulicPressure = true)
        {
            using SimOperationRecovery recovery = SimOperationRecovery.Current == null
                ? new SimOperationRecovery(token, null, "Aircraft door")
                : null;

            int index = Array.IndexOf(Eldadex737DoorLvars, lvar);
            if (index < 0)
                throw new InvalidOperationException("Unknown ELDADEX door LVAR: " + lvar);

            // Awaited before the try, so the finally only releases a gate this call actually
            // holds.
            await _eldadexDoorGates[index].WaitAsync(token);
            // Declared outside the delegate, so their values carry across every invocation of it.
            bool eventAttempted = false;
            bool loggedHydraulicWait = false;
            try
            {
                await SimOperationRecovery.ExecuteAsync(async () =>
                {
                    SimConnect connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
                    // The 60-second budget covers the hydraulic wait and the door travel together.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(60.0);
                    double target = open ? 100.0 : 0.0;

                    do
                    {
                        Eldadex737DoorState state = await ReadEldadex737DoorsAsync(connection, title, token);
                        double current = ValidEldadexDoorPosition(state, index);
                        // A withdrawn request is honoured only before the event is sent; after
                        // that the loop keeps waiting for the result.
                        if (!eventAttempted && requestStillActive != null && !requestStillActive())
                        {
                            Log.WriteLog($"[ELDADEX Doors] {lvar}: GSX request withdrawn; no door event sent.");
                            return;
                        }

                        // Within 0.1 of the target counts as arrived: opening accepts 99.9 to 100,
                        // closing accepts 0 to 0.1.
                        if (Math.Abs(current - target) <= 0.1)
                        {
                            Log.WriteLog($"[ELDADEX Doors] {lvar}: {(open ? "open" : "closed")} position confirmed.");
                            return;
                        }

                        // A door at 40 is at neither endpoint, so no event is sent and the loop
                        // only polls; if it stays there, the call ends in TimeoutException after
                        // 60 seconds.
                        bool atOppositeEndpoint = open ? current <= 0.1 : current >= 99.9;
                        if (!eventAttempted && atOppositeEndpoint)
                        {
                            // Index 4 is the main cargo door, which needs System A pressure; the
                            // pressure is checked only just before an event would be sent.
                            if (index == 4)
                            {
                                double hydraulicPressure = state.HydraulicSystemAPressure;
                                // Pressure must be strictly above 2500; exactly 2500 or NaN counts
                                // as not ready.
                                if (!double.IsFinite(hydraulicPressure) || hydraulicPressure <= 2500.0)
                                {
                                    // With waiting disabled, the user is notified and the call
                                    // throws without sending any event.
                                    if (!waitForHydraulicPressure)
                                    {
                                        string failureReason = "ELDADEX 737: To " + (open ? "open" : "close") + " the main cargo door, pressurise Hydraulic System A. Manual request cancelled; try again once pressure is available.";
                                        Log.WriteLog($"[ELDADEX Doors] {lvar}: manual request cancelled; hydraulic System A pressure must exceed 2500 (currently {hydraulicPressure:F1}). No door event sent.");
                                        WebServer.NotifyUser(
                                            title,
                                            "Hydraulic pressure required",
                                            failureReason,
                                            "eBrief",
                                            "fuel");
                                        throw new InvalidOperationException(failureReason);
                                    }

                                    // Published for other threads while waiting: direction 1 means
                                    // opening, 2 closing and 0 no wait, plus whether a
                                    // requestStillActive callback governs this request.
                                    Volatile.Write(ref _eldadexMainCargoHydraulicWaitRequiresGsxRequest, requestStillActive != null ? 1 : 0);
                                    Volatile.Write(ref _eldadexMainCargoHydraulicWaitDirection, open ? 1 : 2);
                                    // Logs and notifies once per call, even though the loop polls
                                    // every 250 ms.
                                    if (!loggedHydraulicWait)
                                    {
                                        Log.WriteLog($"[ELDADEX Doors] {lvar}: waiting for hydraulic System A pressure > 2500 (currently {hydraulicPressure:F1}).");
                                        WebServer.NotifyUser(
                                            title,
                                            "Hydraulic pressure required",
                                            "ELDADEX 737: To " + (open ? "open" : "close") + " the main cargo door, pressurise Hydraulic System A.",
                                            "eBrief",
                                            "fuel");
                                        loggedHydraulicWait = true;
                                    }

                                    await Task.Delay(250, token);
                                    // In a do/while, continue goes straight to the deadline test,
                                    // so a wait longer than 60 seconds ends in the hydraulic
                                    // timeout message.
                                    continue;
                                }

                                // Pressure is sufficient, so the wait flag is cleared before the
                                // event is sent.
                                Volatile.Write(ref _eldadexMainCargoHydraulicWaitDirection, 0);
                                if (loggedHydraulicWait)
                                {
                                    Log.WriteLog($"[ELDADEX Doors] {lvar}: hydraulic System A ready ({hydraulicPressure:F1}); {(open ? "opening" : "closing")}.");
                                }
                            }

                            // Both locks are held across the checks, the mapping and the transmit,
                            // so they happen as one step on a single connection.
                            lock (_simConnectLifecycleLock)
                            {
                                lock (_eldadexNg3CduEventLock)
                                {
                                    // The session is checked on both sides of
                                    // EnsureEldadexNg3CduEventsMapped, so a change during mapping
                                    // stops the send.
                                    CheckEldadexDoorSession(connection, title, token);
                                    EnsureEldadexNg3CduEventsMapped();
                                    CheckEldadexDoorSession(connection, title, token);
                                    // A caller-supplied eventId takes precedence over the table
                                    // entry for this door.
                                    Events doorEvent = ResolveProfileDoorEvent(connection, eventId ?? Eldadex737DoorEvents[index]);
                                    // Set before transmitting, so that even if TransmitClientEvent
                                    // throws, the captured flag blocks a second toggle on any
                                    // later pass.
                                    eventAttempted = true;
                                    lock (_simConnectLifecycleLock)
                                    {
                                        connection.TransmitClientEvent(
                                            SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                            doorEvent,
                                            0,
                                            Groups.ELDADEX_NG3_EVENTS,
                                            SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                    }
                                }
                            }

                            Log.WriteLog($"[ELDADEX Doors] {lvar}: sent {(eventId.HasValue ? eventId.Value.ToString(CultureInfo.InvariantCulture) : Eldadex737DoorEvents[index].ToString())} once; awaiting {(open ? "open" : "closed")} position.");
                        }

                        await Task.Delay(250, token);
                    }
                    while (DateTime.UtcNow < deadline);

                    // The message says which case ran out of time: a toggle sent but not
                    // confirmed, hydraulic pressure never rising, or a door stuck between
                    // endpoints.
                    throw new TimeoutException("ELDADEX door did not confirm its requested position: " + lvar + (eventAttempted ? ". No duplicate toggle was sent." : loggedHydraulicWait ? ". Hydraulic System A pressure did not rise above 2500; no toggle was sent." : ". Door remained between endpoints; no toggle was sent."));
                });
            }
            finally
            {
                // Cleared on every exit, including exceptions and cancellation, so no stale
                // hydraulic wait is left published.
                if (index == 4)
                {
                    Volatile.Write(ref _eldadexMainCargoHydraulicWaitDirection, 0);
                    Volatile.Write(ref _eldadexMainCargoHydraulicWaitRequiresGsxRequest, 0);
                }

                // Released last, after the flags are cleared, so the next request for this door
                // starts with clear flags.
                _eldadexDoorGates[index].Release();
            }
        }

        /// <summary>
        /// True only when the LVAR equals "L:MD11_EXT_DOOR_" plus one of TfdiDoorNames, ignoring
        /// case; null or blank input returns false.
        /// </summary>
        public static bool IsSupportedTfdiMd11DoorLvar(string lvar)
        {
            return !string.IsNullOrWhiteSpace(lvar) &&
                TfdiDoorNames.Any(name => string.Equals(lvar, "L:MD11_EXT_DOOR_" + name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Throws OperationCanceledException when the token is cancelled, the connection instance
        /// differs, the simulator is disconnected, the title differs under a case-sensitive
        /// comparison, or the aircraft no longer uses this door route.
        /// </summary>
        private static void CheckTfdiDoorSession(SimConnect connection, string title, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(_simConnect, connection) || !Location.Connected || !string.Equals(Location.title, title, StringComparison.Ordinal) || !WebServer.CurrentAircraftUsesDoorRoute("tfdi_md11_lvars"))
                throw new OperationCanceledException("TFDi door session ended or the aircraft changed.");
        }

        /// <summary>
        /// Uses the same request pattern as ReadEldadex737DoorsAsync, with its own id counter, pending
        /// map, lock and definition.
        /// </summary>
        private static async Task<TfdiMd11DoorState> ReadTfdiDoorsAsync(SimConnect connection, string title, CancellationToken token)
        {
            CheckTfdiDoorSession(connection, title, token);
            uint requestId = (uint)Interlocked.Increment(ref _tfdiDoorRequestId);
            TaskCompletionSource<TfdiMd11DoorState> tcs = new TaskCompletionSource<TfdiMd11DoorState>(TaskCreationOptions.RunContinuationsAsynchronously);
            _tfdiDoorReads[requestId] = tcs;
            try
            {
                lock (_simConnectLifecycleLock)
                {
                    lock (_tfdiDoorReadDefinitionLock)
                    {
                        CheckTfdiDoorSession(connection, title, token);
                        if (!ReferenceEquals(_tfdiDoorReadConnection, connection))
                        {
                            connection.ClearDataDefinition((Enum)Definitions.TfdiMd11DoorRead);
                            // Field order follows TfdiDoorNames, and Position(i) uses the same
                            // index.
                            foreach (string name in TfdiDoorNames)
                                connection.AddToDataDefinition((Enum)Definitions.TfdiMd11DoorRead, "L:MD11_EXT_DOOR_" + name, "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                            connection.RegisterDataDefineStruct<TfdiMd11DoorState>((Enum)Definitions.TfdiMd11DoorRead);
                            _tfdiDoorReadConnection = connection;
                        }
                        connection.RequestDataOnSimObjectType((Enum)(DataRequests)(int)requestId, (Enum)Definitions.TfdiMd11DoorRead, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
                    }
                }
                TfdiMd11DoorState state = await tcs.Task.WaitAsync(TimeSpan.FromSeconds(3.0), token);
                CheckTfdiDoorSession(connection, title, token);
                return state;
            }
            finally
            {
                _tfdiDoorReads.TryRemove(requestId, out _);
            }
        }

        /// <summary>
        /// Keys each door by its full LVAR, ignoring case. Readings from -0.1 to 100.1 are scaled
        /// and clamped, so 50 gives 0.5, 100.05 gives 1.0 and -0.05 gives 0. Non-finite or
        /// out-of-range readings become null instead of throwing, so the other doors are still
        /// reported.
        /// </summary>
        public static async Task<Dictionary<string, double?>> GetTfdiMd11DoorFractionsAsync(string aircraftTitle, CancellationToken token)
        {
            var connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
            var state = await ReadTfdiDoorsAsync(connection, aircraftTitle, token);
            var fractions = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < TfdiDoorNames.Length; i++)
            {
                double position = state.Position(i);
                fractions["L:MD11_EXT_DOOR_" + TfdiDoorNames[i]] = double.IsFinite(position) && position >= -0.1 && position <= 100.1
                    ? Math.Clamp(position / 100.0, 0.0, 1.0)
                    : null;
            }
            return fractions;
        }

        /// <summary>
        /// Writes the door's command LVAR once and polls every 350 ms until the position reaches
        /// the requested endpoint.
        /// </summary>
        public static async Task EnsureTfdiMd11DoorStateAsync(string lvar, bool open, string aircraftTitle, CancellationToken token)
        {
            if (!IsSupportedTfdiMd11DoorLvar(lvar)) throw new ArgumentException("Unrecognised TFDi MD-11 door LVAR.", nameof(lvar));
            // Uses the same comparison as IsSupportedTfdiMd11DoorLvar, so this index lines up with
            // the struct position and the command name.
            int index = Array.FindIndex(TfdiDoorNames, name => string.Equals(lvar, "L:MD11_EXT_DOOR_" + name, StringComparison.OrdinalIgnoreCase));
            if (index < 0) throw new ArgumentOutOfRangeException(nameof(lvar));
            using var recovery = SimOperationRecovery.Current == null ? new SimOperationRecovery(token, null, "TFDi aircraft door") : null;
            await SimOperationRecovery.ExecuteAsync(async () =>
            {
                var connection = _simConnect ?? throw new InvalidOperationException("SimConnect is not connected.");
                // The linked source cancels on the caller's token or after 55 seconds, whichever
                // comes first; running out of time surfaces as OperationCanceledException, not
                // TimeoutException.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(55));
                // Local to one run of the delegate, where it limits the command write to once.
                bool commandSent = false;
                while (true)
                {
                    var state = await ReadTfdiDoorsAsync(connection, aircraftTitle, timeout.Token);
                    double position = state.Position(index);
                    // An out-of-range reading throws here, whereas GetTfdiMd11DoorFractionsAsync
                    // would map the same reading to null.
                    if (!double.IsFinite(position) || position < -0.1 || position > 100.1) throw new InvalidOperationException($"Invalid TFDi door {lvar} state {position}.");
                    // Opening needs at least 99.9 and closing at most 0.1; anything between keeps
                    // the loop polling.
                    if (open ? position >= 99.9 : position <= 0.1) return;
                    if (!commandSent)
                    {
                        // Checked immediately before the write, so the command is not written
                        // after the connection or aircraft has changed.
                        CheckTfdiDoorSession(connection, aircraftTitle, timeout.Token);
                        // The command uses the same scale as the position: 100 for open, 0 for
                        // closed.
                        SetTfdiMd11LVar("L:MD11_EXT_DOOR_CMD_" + TfdiDoorNames[index], "number", open ? 100.0 : 0.0);
                        commandSent = true;
                        Log.WriteLog($"[TFDi MD-11 Doors] {lvar}: commanded {(open ? "OPEN" : "CLOSED")}; awaiting position.");
                    }
                    await Task.Delay(350, timeout.Token);
                }
            });
        }

        /// <summary>
        /// Same rules as CheckTfdiDoorSession, but for the bbs_757_toggle door route.
        /// </summary>
        private static void CheckBbsDoorSession(SimConnect connection, string title, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(_simConnect, connection) || !Location.Connected || !string.Equals(Location.title, title, StringComparison.Ordinal) || !WebServer.CurrentAircraftUsesDoorRoute("bbs_757_toggle"))
                throw new OperationCanceledException("BlueBird door session ended or the aircraft changed.");
        }

        /// <summary>
        /// Alongside the read definition, also registers the write definition used to set
        /// L:BBS_LANRONOR_SET_DOOR on the same connection.
        /// </summary>
        private static async Task<Bbs757DoorState> ReadBbs757DoorsAsync(SimConnect connection, string title, CancellationToken token)
        {
            CheckBbsDoorSession(connection, title, token);
            uint id = (uint)Interlocked.Increment(ref _bbsDoorRequestId);
            var tcs = new TaskCompletionSource<Bbs757DoorState>(TaskCreationOptions.RunContinuationsAsynchronously);
            _bbsDoorReads[id] = tcs;
            try
            {
                lock (_simConnectLifecycleLock)
                {
                    lock (_bbsDoorReadLock)
                    {
                        CheckBbsDoorSession(connection, title, token);
                        if (!ReferenceEquals(_bbsDoorDefinitionConnection, connection))
                        {
                            connection.ClearDataDefinition((Enum)Definitions.Bbs757DoorRead);
                            // Nine fields: eight doors followed by BBS_LANRONOR_SET_DOOR.
                            // Bbs757DoorState must match this order, and Position uses door ids
                            // starting at 1.
                            foreach (string n in new[] { "B757_DOORS_PAX_L1", "B757_DOORS_PAX_L2", "B757_DOORS_PAX_L3", "B757_DOORS_PAX_R1", "B757_DOORS_PAX_R2", "B757_DOORS_PAX_R3", "B757_DOORS_CARGO_FWD", "B757_DOORS_CARGO_AFT", "BBS_LANRONOR_SET_DOOR" })
                                connection.AddToDataDefinition((Enum)Definitions.Bbs757DoorRead, "L:" + n, "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                            connection.RegisterDataDefineStruct<Bbs757DoorState>((Enum)Definitions.Bbs757DoorRead);
                            // Rebuilt together with the read definition, so both always belong to
                            // the same connection.
                            connection.ClearDataDefinition((Enum)Definitions.Bbs757DoorWrite);
                            connection.AddToDataDefinition((Enum)Definitions.Bbs757DoorWrite, "L:BBS_LANRONOR_SET_DOOR", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                            // Registers a single double, matching the one LVAR in the write
                            // definition.
                            connection.RegisterDataDefineStruct<double>((Enum)Definitions.Bbs757DoorWrite);
                            _bbsDoorDefinitionConnection = connection;
                        }
                        connection.RequestDataOnSimObjectType((Enum)(DataRequests)(int)id, (Enum)Definitions.Bbs757DoorRead, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
                    }
                }
                var state = await tcs.Task.WaitAsync(TimeSpan.FromSeconds(3.0), token);
                CheckBbsDoorSession(connection, title, token);
                return state;
            }
            finally
            {
                _bbsDoorReads.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// Door ids 1 to 6 use a full scale of 100 and ids 7 and 8 a full scale of 200, so 100
        /// reads as 1.0 for door 2 but 0.5 for door 7. Non-finite or out-of-range readings become
        /// null.
        /// </summary>
        public static async Task<Dictionary<int, double?>> GetBbs757DoorFractionsAsync(string aircraftTitle, CancellationToken token)
        {
            // ConfigureAwait(false) lets the rest of the method run without returning to the
            // caller's synchronization context.
            var state = await ReadBbs757DoorsAsync(_simConnect ?? throw new InvalidOperationException("SimConnect is not connected."), aircraftTitle, token).ConfigureAwait(false);
            var result = new Dictionary<int, double?>();
            for (int i = 1; i <= 8; i++)
            {
                double p = state.Position(i); double max = i <= 6 ? 100.0 : 200.0;
                result[i] = double.IsFinite(p) && p >= -0.1 && p <= max + 0.1 ? Math.Clamp(p / max, 0.0, 1.0) : null;
            }
            return result;
        }

        /// <summary>
        /// Returns false within 0.1 of zero and true within 0.1 of full scale; anything else,
        /// including NaN, gives null. For door 8, 199.95 gives true and 100 gives null.
        /// </summary>
        public static async Task<bool?> GetBbs757DoorOpenAsync(int doorId, string aircraftTitle, CancellationToken token)
        {
            var state = await ReadBbs757DoorsAsync(_simConnect ?? throw new InvalidOperationException("SimConnect is not connected."), aircraftTitle, token);
            double p = state.Position(doorId); double max = doorId <= 6 ? 100.0 : 200.0;
            if (Math.Abs(p) <= 0.1) return false;
            if (Math.Abs(p - max) <= 0.1) return true;
            return null;
        }

        /// <summary>
        /// Creates and disposes a local recovery scope only when no scope is current, then runs
        /// EnsureBbs757DoorStateAsyncCore inside it with the same arguments.
        /// </summary>
        public static async Task EnsureBbs757DoorStateAsync(int doorId, bool open, string aircraftTitle, CancellationToken cancellationToken, bool gsxControlled = false)
        {
            using var localRecovery = SimOperationRecovery.Current == null
                ? new SimOperationRecovery(cancellationToken, null, "Aircraft door")
                : null;
            await SimOperationRecovery.ExecuteAsync(() => EnsureBbs757DoorStateAsyncCore(doorId, open, aircraftTitle, cancellationToken, gsxControlled));
        }
    }
}
