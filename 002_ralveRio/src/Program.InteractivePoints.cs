/*
 * Opens and closes aircraft doors through SimConnect and tracks which simulator is connected. For
 * the Bbs757 add-on, it polls door positions and writes a toggle, serialised by
 * _bbsDoorCommandGate. For MSFS 2024 it registers a per-point interactive-point definition, and
 * StoreMsfs2024InteractivePoints turns the matching struct into a cached list tagged with the
 * aircraft title. It can also write per-point goals or send indexed open/close door events.
 * SetSimulatorIdentity fills the version fields that the door writers and
 * IsMsfs2020Connected/IsMsfs2024Connected check. Every SimConnect call takes
 * _simConnectLifecycleLock, which the door writers take before their own locks.
 */
using Microsoft.FlightSimulator.SimConnect;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// Loops until the requested door reports fully open or fully closed, sending at most one
        /// toggle per call. It returns early without error if gsxControlled is set and
        /// BbsGsxDoorsReleased is true. It ends with OperationCanceledException from the delays or
        /// reads when the caller cancels or 75 seconds pass.
        /// </summary>
        public static async Task EnsureBbs757DoorStateAsyncCore(
            int doorId, bool open, string aircraftTitle,
            System.Threading.CancellationToken cancellationToken, bool gsxControlled = false)
        {
            // Only door numbers 1 through 8 exist; door 6 maps to a 100 full-open value, door 7 to
            // 200.
            if (doorId < 1 || doorId > 8)
            {
                throw new ArgumentOutOfRangeException(nameof(doorId));
            }
            // The connection is captured once so every read and write in this call uses the same
            // instance.
            var connection = _simConnect ?? throw new InvalidOperationException(
                "SimConnect is not connected.");
            // The linked source cancels on either the caller's token or the 75-second limit, so
            // token covers both.
            using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(75));
            var token = timeout.Token;
            // Doors 1–6 read 0 to 100 and doors 7–8 read 0 to 200. A request to open door 7 is met
            // only when it reads between 199.9 and 200.1.
            double fullyOpen = doorId <= 6 ? 100.0 : 200.0;
            // After one toggle the loop only polls, so a door still travelling is never toggled a
            // second time by this call.
            bool toggleSent = false;
            while (true)
            {
                if (gsxControlled && BbsGsxDoorsReleased()) return;
                var snapshot = await ReadBbs757DoorsAsync(connection, aircraftTitle, token);
                double position = snapshot.Position(doorId);
                // A reading outside the door's range by more than 0.1, or NaN/infinity, is treated
                // as a broken state. For example, door 3 reading 150 throws instead of retrying.
                if (!double.IsFinite(position) || position < -0.1 ||
                    position > fullyOpen + 0.1)
                {
                    throw new InvalidOperationException(
                        $"Invalid BlueBird door {doorId} state: {position}.");
                }
                // Both ends use a 0.1 tolerance; any value in between means the door is moving.
                bool closed = Math.Abs(position) <= 0.1;
                bool opened = Math.Abs(position - fullyOpen) <= 0.1;
                if (open ? opened : closed)
                {
                    return;
                }
                // A toggle is only considered while the door rests at one end; mid-travel readings
                // fall through to the 400 ms wait.
                if (!toggleSent && (closed || opened))
                {
                    // The gate lets only one caller at a time wait for an idle command and send a
                    // toggle, across all doors.
                    await _bbsDoorCommandGate.WaitAsync(token);
                    try
                    {
                        // Waits until the command value reads -1, which the code treats as no door
                        // command pending, polling every 200 ms.
                        while (true)
                        {
                            if (gsxControlled && BbsGsxDoorsReleased()) return;
                            snapshot = await ReadBbs757DoorsAsync(
                                connection, aircraftTitle, token);
                            if (double.IsFinite(snapshot.Command) &&
                                Math.Abs(snapshot.Command + 1.0) <= 0.01)
                            {
                                break;
                            }
                            await Task.Delay(200, token);
                        }
                        // The position is re-read after taking the gate, because another caller's
                        // toggle may have moved this door meanwhile.
                        position = snapshot.Position(doorId);
                        // The target may already be reached here, in which case no toggle is sent.
                        if (open ? Math.Abs(position - fullyOpen) <= 0.1 : Math.Abs(position) <= 0.1)
                        {
                            return;
                        }
                        // A toggle is written only when the door sits at the opposite end. If it
                        // is moving, the gate is released and the outer loop tries again with
                        // toggleSent still false.
                        if (open ? Math.Abs(position) <= 0.1 : Math.Abs(position - fullyOpen) <= 0.1)
                        {
                            // Both locks are taken in this order, and the GSX release is checked
                            // again inside them, so a handover cannot happen between the check and
                            // the write.
                            lock (_simConnectLifecycleLock)
                            lock (_bbsGsxHandoverLock)
                            {
                                if (gsxControlled && BbsGsxDoorsReleased()) return;
                                CheckBbsDoorSession(connection, aircraftTitle, token);
                                // The write value is the door number itself as a double, e.g. 4.0
                                // toggles door 4.
                                connection.SetDataOnSimObject(
                                    Definitions.Bbs757DoorWrite,
                                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                    SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                                    (double)doorId);
                            }
                            toggleSent = true;
                            Log.WriteLog($"[BlueBird Doors] Toggle {doorId} sent; " +
                                $"requested {(open ? "open" : "closed")}.");
                            // The effect often arrives after the command byte
                            // is already clear. Keep this request owner through
                            // the egress delay, before another door command.
                            do
                            {
                                await Task.Delay(150, token);
                                snapshot = await ReadBbs757DoorsAsync(
                                    connection, aircraftTitle, token);
                            } while (!double.IsFinite(snapshot.Command) ||
                                Math.Abs(snapshot.Command + 1.0) > 0.01);
                        }
                    }
                    finally
                    {
                        // Releasing in finally keeps a cancelled or failed wait from blocking
                        // every other door command.
                        _bbsDoorCommandGate.Release();
                    }
                }
                // Polls every 400 ms until the door state matches the request or the token
                // cancels.
                await Task.Delay(400, token);
            }
        }

        /// <summary>
        /// Builds one data definition with six doubles per point, in the order type, open EX1,
        /// open, then X, Y, Z position. SimConnect fills the registered struct in that same order.
        /// Any failure marks the definition not ready and is only logged.
        /// </summary>
        private static void SetupMsfs2024InteractivePointData()
        {
            try
            {
                // Clearing first means a repeated setup rebuilds the definition rather than
                // appending a second set of fields.
                lock (_simConnectLifecycleLock) _simConnect.ClearDataDefinition(Definitions.Msfs2024InteractivePoints);
                for (int i = 0; i < Msfs2024InteractivePointCount; i++)
                {
                    lock (_simConnectLifecycleLock)
                        _simConnect.AddToDataDefinition(Definitions.Msfs2024InteractivePoints,
                            $"INTERACTIVE POINT TYPE EX1:{i}", "enum",
                            SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                    lock (_simConnectLifecycleLock)
                        _simConnect.AddToDataDefinition(Definitions.Msfs2024InteractivePoints,
                            $"INTERACTIVE POINT OPEN EX1:{i}", "percent over 100",
                            SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                    lock (_simConnectLifecycleLock)
                        _simConnect.AddToDataDefinition(Definitions.Msfs2024InteractivePoints,
                            $"INTERACTIVE POINT OPEN:{i}", "percent over 100",
                            SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                    foreach (string axis in new[] { "X", "Y", "Z" })
                    {
                        lock (_simConnectLifecycleLock)
                            _simConnect.AddToDataDefinition(Definitions.Msfs2024InteractivePoints,
                                $"INTERACTIVE POINT POS{axis} EX1:{i}", "feet",
                                SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                    }
                }

                lock (_simConnectLifecycleLock)
                    _simConnect.RegisterDataDefineStruct<Msfs2024InteractivePointsData>(
                        Definitions.Msfs2024InteractivePoints);
                // Set only after every field and the struct registration succeeded.
                _msfs2024InteractivePointsDefinitionReady = true;
                Console.WriteLine("[MSFS 2024 Doors] Interactive-point SimVars registered.");
            }
            catch (Exception ex)
            {
                _msfs2024InteractivePointsDefinitionReady = false;
                Console.WriteLine("[MSFS 2024 Doors] Interactive-point SimVars unavailable: " + ex.Message);
                Log.WriteLog("[MSFS 2024 Doors] Interactive-point SimVars unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Converts the received struct into point records by reading fields named Point{i}Type,
        /// Point{i}Open, Point{i}StandardOpen and Point{i}PosX/Y/Z through reflection. A field that
        /// is not found reads as 0.
        /// </summary>
        private static void StoreMsfs2024InteractivePoints(Msfs2024InteractivePointsData data)
        {
            object boxed = data;
            var type = typeof(Msfs2024InteractivePointsData);
            var parsed = new System.Collections.Generic.List<MsfsInteractivePointInfo>();
            // Only for this aircraft folder, point 2 with kind 99 is kept, although 99 is
            // otherwise outside the accepted range.
            bool usesFuelRoutePoint2 = WebServer.AircraftFolderUsesFuelRoute(
                GetAircraftIdentitySnapshot().AircraftFolder,
                "inibuilds_a380_commbus");
            for (int i = 0; i < Msfs2024InteractivePointCount; i++)
            {
                double Read(string suffix)
                {
                    var value = type.GetField($"Point{i}{suffix}")?.GetValue(boxed) ?? (object)0;
                    return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                }
                // The enum arrives as a double and is rounded away from zero, so 2.5 becomes 3 and
                // 1.4 becomes 1.
                int kind = (int)Math.Round(Read("Type"), MidpointRounding.AwayFromZero);
                double posX = Read("PosX");
                double posY = Read("PosY");
                double posZ = Read("PosZ");
                bool splitFuelRoute = usesFuelRoutePoint2 && i == 2 && kind == 99;
                // Points are skipped when their kind is outside 0–8 (apart from the fuel-route
                // exception) or all three coordinates are within 0.001 feet of zero, as unused
                // slots at the origin would be.
                if (((kind < 0 || kind > 8) && !splitFuelRoute) ||
                    (Math.Abs(posX) < 0.001 && Math.Abs(posY) < 0.001 &&
                     Math.Abs(posZ) < 0.001))
                {
                    continue;
                }

                parsed.Add(new MsfsInteractivePointInfo
                {
                    Index = i,
                    Type = kind,
                    OpenPercent = Read("Open"),
                    StandardOpenPercent = Read("StandardOpen"),
                    PosX = posX,
                    PosY = posY,
                    PosZ = posZ
                });
            }
            // The list and the title it was read under are replaced together so a snapshot never
            // pairs one aircraft's points with another title.
            lock (_msfs2024InteractivePointsLock)
            {
                _msfs2024InteractivePoints = parsed;
                _msfs2024InteractivePointsAircraftTitle = Location.title ?? "";
            }
        }

        /// <summary>
        /// Returns copies of the cached points, so callers cannot change the shared list. It
        /// returns an empty list when the current title differs, case-insensitively, from the one
        /// the cache was stored under.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<MsfsInteractivePointInfo>
            GetMsfs2024InteractivePointsSnapshot()
        {
            lock (_msfs2024InteractivePointsLock)
            {
                if (!string.Equals(_msfs2024InteractivePointsAircraftTitle,
                    Location.title ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    return Array.Empty<MsfsInteractivePointInfo>();
                }
                return _msfs2024InteractivePoints.Select(x => new MsfsInteractivePointInfo
                {
                    Index = x.Index,
                    Type = x.Type,
                    OpenPercent = x.OpenPercent,
                    StandardOpenPercent = x.StandardOpenPercent,
                    PosX = x.PosX,
                    PosY = x.PosY,
                    PosZ = x.PosZ
                }).ToList();
            }
        }

        /// <summary>
        /// Builds the identity under the same lock the setters use, so all four version numbers
        /// come from one open message.
        /// </summary>
        public static SimulatorIdentitySnapshot GetSimulatorIdentitySnapshot()
        {
            lock (_simConnectApplicationIdentityLock)
            {
                bool connected = Data.IsConnected;
                // A major of 0 is the reset state, which gives an empty version string; otherwise
                // the four numbers are joined with dots.
                string version = _simConnectApplicationVersionMajor > 0
                    ? $"{_simConnectApplicationVersionMajor}." +
                      $"{_simConnectApplicationVersionMinor}." +
                      $"{_simConnectApplicationBuildMajor}." +
                      $"{_simConnectApplicationBuildMinor}"
                    : "";
                // Major 11 maps to msfs2020 and 12 to msfs2024. Any other major, or no connection,
                // gives unknown, even if version fields are still set.
                string generation = !connected ? "unknown" :
                    _simConnectApplicationVersionMajor switch
                    {
                        11 => "msfs2020",
                        12 => "msfs2024",
                        _ => "unknown"
                    };
                return new SimulatorIdentitySnapshot
                {
                    Connected = connected,
                    Generation = generation,
                    ApplicationName = _simConnectApplicationName,
                    Version = version,
                    VersionMajor = _simConnectApplicationVersionMajor,
                    VersionMinor = _simConnectApplicationVersionMinor,
                    BuildMajor = _simConnectApplicationBuildMajor,
                    BuildMinor = _simConnectApplicationBuildMinor
                };
            }
        }

        /// <summary>
        /// Copies the version fields from the SimConnect open message; a null application name is
        /// stored as an empty string.
        /// </summary>
        private static void SetSimulatorIdentity(SIMCONNECT_RECV_OPEN data)
        {
            lock (_simConnectApplicationIdentityLock)
            {
                _simConnectApplicationName = data.szApplicationName ?? "";
                _simConnectApplicationVersionMajor = (int)data.dwApplicationVersionMajor;
                _simConnectApplicationVersionMinor = (int)data.dwApplicationVersionMinor;
                _simConnectApplicationBuildMajor = (int)data.dwApplicationBuildMajor;
                _simConnectApplicationBuildMinor = (int)data.dwApplicationBuildMinor;
            }
        }

        /// <summary>
        /// Zeroing the major makes GetSimulatorIdentitySnapshot report no version and makes both
        /// IsMsfs… checks false.
        /// </summary>
        private static void ResetSimulatorIdentity()
        {
            lock (_simConnectApplicationIdentityLock)
            {
                _simConnectApplicationName = "";
                _simConnectApplicationVersionMajor = 0;
                _simConnectApplicationVersionMinor = 0;
                _simConnectApplicationBuildMajor = 0;
                _simConnectApplicationBuildMinor = 0;
            }
        }

        /// <summary>
        /// Both checks also require Data.IsConnected, so stale version fields alone never report a
        /// simulator as connected.
        /// </summary>
        public static bool IsMsfs2020Connected => _simConnectApplicationVersionMajor == 11 && Data.IsConnected;
        public static bool IsMsfs2024Connected => _simConnectApplicationVersionMajor == 12 && Data.IsConnected;

        /// <summary>
        /// Runs the core through SimOperationRecovery.Execute; the core rethrows the exceptions
        /// that SimOperationRecovery.CanRecoverCurrent accepts.
        /// </summary>
        public static bool TrySetInteractivePointGoals(
            System.Collections.Generic.IEnumerable<int> interactivePointIndices,
            bool open,
            string reason) => SimOperationRecovery.Execute(() =>
                TrySetInteractivePointGoalsCore(interactivePointIndices, open, reason));

        public static bool TrySetInteractivePointGoalsCore(
            System.Collections.Generic.IEnumerable<int> interactivePointIndices,
            bool open,
            string reason)
        {
            // Duplicates are removed and indices sorted. Unlike the MSFS 2024 door path, a single
            // out-of-range index rejects the whole request.
            var indices = interactivePointIndices.Distinct().OrderBy(x => x).ToList();
            if (indices.Count == 0 || indices.Any(x => x < 0 || x >= Msfs2024InteractivePointCount))
            {
                return false;
            }
            lock (_simConnectLifecycleLock)
            lock (_interactivePointGoalLock)
            {
                var connection = _simConnect;
                // Goals are only written with a live connection to MSFS 2020 or 2024 while the
                // aircraft is on the ground.
                if (connection == null || (!IsMsfs2020Connected && !IsMsfs2024Connected) || !Location.OnGround)
                {
                    return false;
                }
                try
                {
                    foreach (int index in indices)
                    {
                        // One definition id is reused for every point. It is cleared and rebuilt
                        // with that point's GOAL variable before each write, and the value written
                        // is 1.0 to open or 0.0 to close.
                        lock (_simConnectLifecycleLock)
                            connection.ClearDataDefinition(Definitions.IniA380DoorGoalWrite);
                        lock (_simConnectLifecycleLock)
                            connection.AddToDataDefinition(
                                Definitions.IniA380DoorGoalWrite,
                                $"INTERACTIVE POINT GOAL:{index}", "number",
                                SIMCONNECT_DATATYPE.FLOAT64, 0f,
                                SimConnect.SIMCONNECT_UNUSED);
                        lock (_simConnectLifecycleLock)
                            connection.RegisterDataDefineStruct<double>(
                                Definitions.IniA380DoorGoalWrite);
                        lock (_simConnectLifecycleLock)
                            connection.SetDataOnSimObject(
                                Definitions.IniA380DoorGoalWrite,
                                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                                open ? 1.0 : 0.0);
                        Log.WriteLog($"[Native Doors] INTERACTIVE POINT GOAL:{index} = {(open ? 1 : 0)} ({reason}).");
                    }
                    return true;
                }
                catch (Exception ex) when (SimOperationRecovery.CanRecoverCurrent(ex))
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.WriteLog("[Native Doors] Goal write failed (" + reason + "): " + ex.Message);
                    return false;
                }
            }
        }

        public static bool TrySetMsfs2024AircraftDoors(
            System.Collections.Generic.IEnumerable<int> interactivePointIndices,
            bool open,
            string reason)
            => SimOperationRecovery.Execute(() =>
                TrySetMsfs2024AircraftDoorsCore(
                    interactivePointIndices, open, reason));

        /// <summary>
        /// Sends an indexed open or close door event per interactive point, only when connected to
        /// MSFS 2024 (major version 12). Invalid or duplicate indices are dropped silently rather
        /// than rejecting the request.
        /// </summary>
        public static bool TrySetMsfs2024AircraftDoorsCore(
            System.Collections.Generic.IEnumerable<int> interactivePointIndices,
            bool open,
            string reason)
        {
            var indices = (interactivePointIndices ?? Array.Empty<int>())
                .Where(index => index >= 0 && index < Msfs2024InteractivePointCount)
                .Distinct()
                .OrderBy(index => index)
                .ToList();
            if (indices.Count == 0 || _simConnectApplicationVersionMajor != 12 || _simConnect == null)
            {
                return false;
            }

            lock (_simConnectLifecycleLock)
            lock (_msfs2024DoorEventLock)
            {
                try
                {
                    // The two client events are mapped only once, guarded by
                    // _msfs2024DoorEventsMapped under the door-event lock.
                    if (!_msfs2024DoorEventsMapped)
                    {
                        lock (_simConnectLifecycleLock)
                            _simConnect.MapClientEventToSimEvent(Events.OPEN_AIRCRAFT_DOORS, "OPEN_AIRCRAFT_DOORS");
                        lock (_simConnectLifecycleLock)
                            _simConnect.MapClientEventToSimEvent(Events.CLOSE_AIRCRAFT_DOORS, "CLOSE_AIRCRAFT_DOORS");
                        _msfs2024DoorEventsMapped = true;
                    }

                    // The EX1 transmit method is found by reflection by name and nine-parameter
                    // arity. If it is missing, the NotSupportedException is handled by the catches
                    // below like any other failure.
                    var methods = _simConnect.GetType()
                        .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                        .Where(candidate => candidate.Name.Equals(
                            "TransmitClientEvent_EX1", StringComparison.Ordinal))
                        .Where(candidate => candidate.GetParameters().Length == 9)
                        .ToArray();
                    var method = methods.FirstOrDefault();
                    if (method == null)
                    {
                        throw new NotSupportedException("The loaded managed SimConnect assembly does not expose TransmitClientEvent_EX1.");
                    }

                    var eventId = open ? Events.OPEN_AIRCRAFT_DOORS : Events.CLOSE_AIRCRAFT_DOORS;
                    foreach (int index in indices)
                    {
                        // The point index is sent one-based as the first event data value (point 0
                        // is sent as 1), with the other four data values 0.
                        lock (_simConnectLifecycleLock)
                            method.Invoke(_simConnect, new object[]
                            {
                                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                                eventId,
                                Groups.ELDADEX_NG3_EVENTS,
                                SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY,
                                (uint)(index + 1),
                                0U, 0U, 0U, 0U
                            });
                    }

                    Console.WriteLine($"[MSFS 2024 Doors] {(open ? "Opened" : "Closed")} points " +
                        $"[{string.Join(",", indices)}] ({reason}).");
                    return true;
                }
                catch (Exception ex) when (SimOperationRecovery.CanRecoverCurrent(ex))
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // GetBaseException unwraps the TargetInvocationException that
                    // MethodInfo.Invoke wraps around errors thrown inside the call.
                    Console.WriteLine("[MSFS 2024 Doors] Door command failed (" + reason + "): " +
                        ex.GetBaseException().Message);
                    return false;
                }
            }
        }
    }
}
