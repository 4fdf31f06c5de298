/*
 * Reads ELDADEX airliner SDK client data over SimConnect and turns it into state the rest of the
 * program can poll. The receive handler sends each response to one of three consumers: pending
 * first-officer CDU screen reads, the 737 model and weight-unit broadcast, or the 777 weight-unit
 * broadcast. A CDU health snapshot runs screen reads in the background one at a time. It uses
 * generation and revision counters so that a result from an outdated aircraft, connection or state
 * is thrown away. The rest is right-CDU page caches, a user-interaction flag, and one-time event
 * mapping. Every CDU operation requires the aircraft to be on the ground and nearly still.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Polls every 100 ms until the timeout for a weight-unit value fresher than the request.
        /// Returns true for kilograms, false for pounds, or null if nothing arrives. The
        /// subscription and snapshot request must come before polling, or no fresh value can
        /// appear.
        /// </summary>
        private static bool? RefreshEldadex777WeightInKg(TimeSpan timeout)
        {
            // Marking the start first lets the status tracker tell an unanswered check apart from
            // one that never began.
            MarkEldadex777WeightUnitCheckStarted();
            DateTime requestStartedUtc = DateTime.UtcNow;
            EnsureEldadex777DataSubscription();
            RequestEldadex777WeightUnitSnapshot();
            DateTime deadline = DateTime.UtcNow.Add(timeout);
            while (DateTime.UtcNow < deadline)
            {
                // Values stamped up to 250 ms before the request are still accepted. For example,
                // a broadcast received at start−200 ms counts, but one at start−300 ms is treated
                // as stale.
                bool? weightUnit = GetFreshEldadex777WeightInKg(requestStartedUtc.AddMilliseconds(-250));
                if (weightUnit.HasValue)
                    return weightUnit.Value;
                Thread.Sleep(100);
            }

            // One last check after the deadline catches a value that arrived during the final 100
            // ms sleep. With a zero timeout the loop is skipped and this is the only check.
            bool? lateWeightUnit = GetFreshEldadex777WeightInKg(requestStartedUtc.AddMilliseconds(-250));
            if (lateWeightUnit.HasValue)
                return lateWeightUnit.Value;
            // Reaching here means no fresh broadcast arrived. The warning names the 777 options
            // file so the user can look at its broadcast settings.
            MarkEldadex777WeightUnitBroadcastMissing(BuildEldadexSdkBroadcastMissingWarning("eldadex_777", "ELDADEX 777", "777_Options.ini"));
            return null;
        }

        /// <summary>
        /// Public entry point with the same behaviour as the private refresh. Callers get null when
        /// the SDK broadcast is not seen.
        /// </summary>
        public static bool? RefreshEldadex777SdkBroadcastStatus(TimeSpan timeout)
        {
            return RefreshEldadex777WeightInKg(timeout);
        }
        /// <summary>
        /// Same behaviour as the refresh. Kept under a waiting-oriented name for other callers.
        /// </summary>
        private static bool? WaitForEldadex777WeightInKg(TimeSpan timeout)
        {
            return RefreshEldadex777WeightInKg(timeout);
        }

        /// <summary>
        /// Runs for every client-data response. It checks whether the request ID belongs to a
        /// pending FO CDU screen read, and otherwise checks the fixed 737 and 777 weight-unit
        /// request IDs. Any exception, including a failed payload cast, is caught and logged
        /// instead of escaping into SimConnect message dispatch.
        /// </summary>
        private static void SimConnect_OnRecvClientData(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data)
        {
            try
            {
                // Screen reads are matched through the pending-read dictionary that ReadEldadexFoCdu
                // fills before it sends its request. A response whose read has already timed out
                // is no longer in the dictionary and falls through to the checks below.
                if (_eldadexFoCduReads.TryGetValue(data.dwRequestID, out TaskCompletionSource<EldadexFoCduWire> screenRead))
                {
                    // A response from a session other than the one the screen definition was
                    // registered on is dropped. The waiting read is left to time out rather than
                    // be given data from a different definition.
                    if (!ReferenceEquals(sender, _eldadexFoCduDefinitionConnection))
                    {
                        const string key = "stale-connection";
                        LogEldadexCduDiagnosticThrottled(key, $"[ELDADEX CDU Diagnostics] Ignored response request={data.dwRequestID}: SimConnect session mismatch.");
                        return;
                    }
                    object? screenPayload = data.dwData is { Length: > 0 } ? data.dwData[0] : null;
                    if (screenPayload is EldadexFoCduWire screenWire)
                    {
                        // TrySetResult is a no-op if the read was already completed, so a
                        // duplicate response is harmless.
                        screenRead.TrySetResult(screenWire);
                    }
                    else
                    {
                        string actualType = screenPayload?.GetType().FullName ?? "null";
                        string warning = $"ELDADEX FO CDU readback was not decoded by SimConnect: " +
                            $"request={data.dwRequestID}, expected={nameof(EldadexFoCduWire)} " +
                            $"({1009} bytes), actual={actualType}, " +
                            $"nativeSize={data.dwSize}, definitionSessionCurrent={ReferenceEquals(sender, _eldadexFoCduDefinitionConnection)}.";
                        LogEldadexCduDiagnosticThrottled("screen-wire-type", "[ELDADEX CDU Diagnostics] " + warning);
                        // Failing the pending task makes the reader's GetResult rethrow this
                        // exception. The read ends at once instead of waiting out its 2-second
                        // timeout.
                        screenRead.TrySetException(new InvalidDataException(warning));
                    }
                }
                else if ((ClientDataRequests)data.dwRequestID == ClientDataRequests.EldadexNg3WeightUnit ||
                    (ClientDataRequests)data.dwRequestID == ClientDataRequests.EldadexNg3WeightUnitSnapshot)
                {
                    // Data is used only when the sender is both the current SimConnect session and
                    // the session the 737 definition was registered on. Anything else is silently
                    // ignored.
                    if (!ReferenceEquals(sender, _simConnect) || !ReferenceEquals(sender, _eldadexNg3DefinitionConnection))
                    {
                        return;
                    }
                    object? payload = data.dwData is { Length: > 0 } ? data.dwData[0] : null;
                    EldadexNg3ModelAndWeightData modelUnit;
                    // Both the definition ID and the decoded struct type must match. A payload
                    // decoded against any other definition is treated as a decode failure.
                    if (data.dwDefineID == 1313289010u && payload is EldadexNg3ModelAndWeightData decodedModelUnit)
                    {
                        modelUnit = decodedModelUnit;
                    }
                    else
                    {
                        string decodeError =
                            $"ELDADEX 737 SDK data arrived but could not be decoded: request={data.dwRequestID}, " +
                            $"definition={data.dwDefineID}, expectedDefinition={1313289010u}, " +
                            $"type={payload?.GetType().FullName ?? "null"}, nativeSize={data.dwSize}, expectedPayloadBytes={3u}.";
                        // The stored unit and model are cleared under the lock, so readers never
                        // see old values next to a new error.
                        lock (_eldadexNg3DataLock)
                        {
                            _eldadexNg3DecodeError = decodeError;
                            _eldadexNg3WeightInKg = null;
                            _eldadexNg3AircraftModel = null;
                        }
                        MarkEldadexNg3WeightUnitBroadcastMissing(decodeError);
                        LogEldadexCduDiagnosticThrottled("model-unit-decode", "[ELDADEX SDK] " + decodeError);
                        return;
                    }
                    // A model of 0 is rejected, and the unit flag must be 0 or 1. For example,
                    // WeightInKg=2 is treated as corrupt rather than as kilograms.
                    if (modelUnit.AircraftModel == 0 || modelUnit.WeightInKg > 1)
                    {
                        string valueError =
                            $"ELDADEX 737 SDK model/unit values are invalid: model={modelUnit.AircraftModel}, weightInKg={modelUnit.WeightInKg}.";
                        lock (_eldadexNg3DataLock)
                        {
                            _eldadexNg3DecodeError = valueError;
                            _eldadexNg3WeightInKg = null;
                            _eldadexNg3AircraftModel = null;
                        }
                        MarkEldadexNg3WeightUnitBroadcastMissing(valueError);
                        LogEldadexCduDiagnosticThrottled("model-unit-values", "[ELDADEX SDK] " + valueError);
                        return;
                    }
                    lock (_eldadexNg3DataLock)
                    {
                        // An empty string marks the last decode as successful.
                        _eldadexNg3DecodeError = "";
                    }
                    // A nonzero flag means kilograms. The model is passed along so fuel and
                    // payload logic can tell variants apart.
                    MarkEldadexNg3WeightUnitBroadcastAvailable(modelUnit.WeightInKg != 0, modelUnit.AircraftModel);
                }
                else if ((ClientDataRequests)data.dwRequestID == ClientDataRequests.Eldadex777WeightUnit)
                {
                    // The 777 payload is read through the same weight-unit struct type. Any cast
                    // failure goes to the catch below.
                    bool weightInKg = ((EldadexNg3WeightUnitData)data.dwData[0]).WeightInKg != 0;
                    MarkEldadex777WeightUnitBroadcastAvailable(weightInKg);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ELDADEX SDK] Failed to process ELDADEX WeightInKg client data: " + ex.Message);
                Log.WriteLog("[ELDADEX SDK] Failed to process ELDADEX WeightInKg client data: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs each key at most once per 30 seconds. The timestamp is updated only when a message
        /// is actually written, so suppressed calls never extend the quiet window. Writing happens
        /// outside the lock so slow logging does not block other callers.
        /// </summary>
        private static void LogEldadexCduDiagnosticThrottled(string key, string message)
        {
            lock (_eldadexCduDiagnosticsLock)
            {
                DateTime now = DateTime.UtcNow;
                if (_eldadexCduDiagnosticsLastLogUtc.TryGetValue(key, out DateTime previous) &&
                    now - previous < TimeSpan.FromSeconds(30))
                {
                    return;
                }
                _eldadexCduDiagnosticsLastLogUtc[key] = now;
            }
            LogEldadexCdu(message);
        }

        /// <summary>
        /// All CDU automation and health checks require this. A NaN or infinite groundspeed counts
        /// as moving, and so does any absolute groundspeed of 2.0 or more.
        /// </summary>
        private static bool IsEldadexCduStationary()
        {
            return Data.IsConnected && Data.IsRunning && Location.Connected && Location.OnGround &&
                double.IsFinite(Location.groundspeed) && Math.Abs(Location.groundspeed) < 2.0;
        }

        /// <summary>
        /// Throws OperationCanceledException so callers can treat movement like any other
        /// cancellation.
        /// </summary>
        private static void RequireEldadexCduStationary()
        {
            if (!IsEldadexCduStationary())
            {
                throw new OperationCanceledException("ELDADEX CDU automation suspended: aircraft is airborne or moving.");
            }
        }

        /// <summary>
        /// Called repeatedly by the web side. Each call updates the CDU health state machine
        /// (checking, suspended, notConfigured, available, unavailable), may start one background
        /// screen read, and returns an anonymous status object. It returns null when the aircraft
        /// is not a 737 using the fuel route or the sim is not connected.
        /// </summary>
        public static object? GetEldadexCduConnectionSnapshot()
        {
            lock (_aircraftIdentityLock)
            {
                SimConnect? connection = _simConnect;
                bool applicable = Data.IsConnected && Data.IsRunning && connection is not null &&
                    WebServer.AircraftFolderUsesFuelRoute(_aircraftIdentity.AircraftFolder, "eldadex_737");
                // A change of aircraft generation or SimConnect session resets all health state.
                // The revision bump makes any in-flight check's result get discarded when it
                // finishes.
                if (!applicable || _eldadexCduHealthGeneration != _aircraftIdentityGeneration || !ReferenceEquals(_eldadexCduHealthConnection, connection))
                {
                    _eldadexCduHealthRevision++;
                    _eldadexCduHealthGeneration = _aircraftIdentityGeneration;
                    _eldadexCduHealthConnection = connection;
                    _eldadexCduHealthState = "checking";
                    _eldadexCduHealthConsecutiveFailures = 0;
                    _eldadexCduHealthDetail = "Awaiting CDU screen readback for current aircraft.";
                    _eldadexCduHealthLastFailureLoggedUtc = DateTime.MinValue;
                    _eldadexCduHealthCheckedUtc = DateTime.MinValue;
                    _eldadexCduHealthNextUtc = DateTime.MinValue;
                }
                if (!applicable)
                {
                    return null;
                }
                // While moving, the state is pinned to suspended. It is reset only on entering
                // that state, so repeated calls do not keep bumping the revision.
                if (!IsEldadexCduStationary())
                {
                    if (_eldadexCduHealthState != "suspended")
                    {
                        _eldadexCduHealthRevision++;
                        _eldadexCduHealthState = "suspended";
                        _eldadexCduHealthConsecutiveFailures = 0;
                        _eldadexCduHealthDetail = "CDU monitoring paused while aircraft is moving or airborne.";
                        _eldadexCduHealthCheckedUtc = DateTime.MinValue;
                        _eldadexCduHealthNextUtc = DateTime.MinValue;
                    }

                    return new { Configured = true, State = "suspended", Available = false, Detail = _eldadexCduHealthDetail, LastCheckedUtc = "" };
                }
                // Leaving suspended bumps the revision, so a result from a check started before
                // the aircraft moved is never recorded.
                if (_eldadexCduHealthState == "suspended")
                {
                    _eldadexCduHealthRevision++;
                    _eldadexCduHealthState = "checking";
                    _eldadexCduHealthConsecutiveFailures = 0;
                    _eldadexCduHealthDetail = "Aircraft stationary; awaiting CDU screen readback.";
                    _eldadexCduHealthCheckedUtc = DateTime.MinValue;
                    _eldadexCduHealthNextUtc = DateTime.MinValue;
                }

                EldadexOptionsFileDiagnostics options = BuildEldadexOptionsFileDiagnostics(
                    "eldadex_737", "ELDADEX 737", "737_Options.ini");
                // Screen readback needs the data broadcast and both CDU broadcasts enabled in the
                // options file. Missing any one of them counts as not configured.
                bool configured = options.EnableDataBroadcastEnabled &&
                    options.EnableCduBroadcast0Enabled &&
                    options.EnableCduBroadcast1Enabled;
                if (!configured)
                {
                    // This runs on every call while not configured. Each revision bump cancels any
                    // in-flight check.
                    _eldadexCduHealthRevision++;
                    _eldadexCduHealthState = "notConfigured";
                    _eldadexCduHealthConsecutiveFailures = 0;
                    _eldadexCduHealthDetail = "ELDADEX data/CDU broadcast is not fully enabled in 737_Options.ini.";
                    _eldadexCduHealthCheckedUtc = DateTime.MinValue;
                    _eldadexCduHealthNextUtc = DateTime.MinValue;
                }
                else
                {
                    if (_eldadexCduHealthState == "notConfigured")
                    {
                        _eldadexCduHealthState = "checking";
                        _eldadexCduHealthConsecutiveFailures = 0;
                        _eldadexCduHealthDetail = "CDU broadcast enabled; awaiting first screen readback.";
                    }
                    // At most one check runs at a time. None starts while CDU automation is
                    // driving the CDU or before the next scheduled time; MinValue means run now.
                    if (!WebServer.IsEldadexCduAutomationActive() &&
                        !_eldadexCduHealthBusy &&
                        DateTime.UtcNow >= _eldadexCduHealthNextUtc)
                    {
                        _eldadexCduHealthBusy = true;
                        // Generation and revision are captured under the lock. The background read
                        // compares against them to detect that the world changed while it ran.
                        long generation = _aircraftIdentityGeneration;
                        long revision = _eldadexCduHealthRevision;
                        Task.Run(() =>
                        {
                            bool success = false;
                            bool cancelled = false;
                            string result = "No CDU screen readback received.";
                            try
                            {
                                // The closure is checked before and during the read. It cancels as
                                // soon as the aircraft moves, automation starts, the session
                                // changes, or the snapshot state is reset.
                                EldadexFoCduScreen screen = ReadEldadexFoCdu(connection, () =>
                                {
                                    if (!IsEldadexCduStationary() ||
                                        WebServer.IsEldadexCduAutomationActive() ||
                                        !ReferenceEquals(connection, _simConnect) ||
                                        generation != Interlocked.Read(ref _aircraftIdentityGeneration) ||
                                        revision != Interlocked.Read(ref _eldadexCduHealthRevision))
                                    {
                                        throw new OperationCanceledException("ELDADEX CDU health check is no longer current.");
                                    }
                                });
                                bool nonBlank = !string.IsNullOrWhiteSpace(screen.Text);
                                // A read counts as a success only when the screen is powered and
                                // its text has something other than whitespace.
                                success = screen.Powered && nonBlank;
                                result = success
                                    ? "CDU screen powered and non-blank."
                                    : !screen.Powered
                                        ? "CDU broadcast received but Powered=false."
                                        : "CDU broadcast received but screen text is blank.";
                            }
                            catch (OperationCanceledException cancellation)
                            {
                                cancelled = true;
                                result = "Read cancelled: " + cancellation.Message;
                            }
                            catch (Exception ex)
                            {
                                result = ex.GetType().Name + ": " + ex.Message;
                            }
                            finally
                            {
                                string? transitionMessage = null;
                                lock (_aircraftIdentityLock)
                                {
                                    // The busy flag is always cleared, even after failures, or no
                                    // later check could ever start.
                                    _eldadexCduHealthBusy = false;
                                    if (cancelled)
                                    {
                                        // Cancelled checks retry after 2 seconds and never change
                                        // the health state or failure count.
                                        _eldadexCduHealthNextUtc = DateTime.UtcNow.AddSeconds(2);
                                    }
                                    // The outcome is recorded only if nothing changed during the
                                    // read: same revision, same generation, same session, no
                                    // automation running, and the sim still connected and running.
                                    if (!cancelled && !WebServer.IsEldadexCduAutomationActive() &&
                                        revision == _eldadexCduHealthRevision &&
                                        generation == _aircraftIdentityGeneration &&
                                        ReferenceEquals(connection, _simConnect) &&
                                        Data.IsConnected && Data.IsRunning)
                                    {
                                        string oldState = _eldadexCduHealthState;
                                        _eldadexCduHealthCheckedUtc = DateTime.UtcNow;
                                        // Completed checks repeat every 5 seconds. The snapshot
                                        // treats results older than 10 seconds as stale, so about
                                        // two missed checks make it report checking.
                                        _eldadexCduHealthNextUtc = DateTime.UtcNow.AddSeconds(5);
                                        if (success)
                                        {
                                            _eldadexCduHealthConsecutiveFailures = 0;
                                            _eldadexCduHealthState = "available";
                                            _eldadexCduHealthDetail = result;
                                            if (oldState != "available")
                                            {
                                                transitionMessage = "[ELDADEX CDU Health] CONNECTED: " + result;
                                            }
                                            _eldadexCduHealthLastFailureLoggedUtc = DateTime.MinValue;
                                        }
                                        else
                                        {
                                            _eldadexCduHealthConsecutiveFailures++;
                                            _eldadexCduHealthDetail = result;
                                            // Three failures in a row are needed before
                                            // unavailable is reported. For example, after
                                            // available, fail, fail the state stays available; the
                                            // third failure switches it to unavailable.
                                            if (_eldadexCduHealthConsecutiveFailures >= 3)
                                            {
                                                _eldadexCduHealthState = "unavailable";
                                                // While unavailable, the message is repeated at most
                                                // once every 60 seconds. A fresh transition into
                                                // unavailable always logs.
                                                if (oldState != "unavailable" ||
                                                    DateTime.UtcNow - _eldadexCduHealthLastFailureLoggedUtc >= TimeSpan.FromSeconds(60))
                                                {
                                                    transitionMessage = "[ELDADEX CDU Health] UNAVAILABLE (" +
                                                        _eldadexCduHealthConsecutiveFailures + " consecutive failed checks): " +
                                                        result;
                                                    _eldadexCduHealthLastFailureLoggedUtc = DateTime.UtcNow;
                                                }
                                            }
                                            else
                                            {
                                                _eldadexCduHealthState = oldState == "available" ? "available" : "checking";
                                                transitionMessage = "[ELDADEX CDU Health] Transient failed check " +
                                                    _eldadexCduHealthConsecutiveFailures + "/" +
                                                    3 + ": " + result;
                                            }
                                        }
                                    }
                                }

                                // Logging happens after the lock is released, so file and console
                                // I/O never hold the aircraft identity lock.
                                if (transitionMessage is not null) LogEldadexCdu(transitionMessage);
                            }
                        });
                    }
                }

                // A result counts only if it was recorded within the last 10 seconds. Available is
                // reported only when it is fresh, and a configured CDU without a fresh result
                // shows as checking.
                bool hasResult = _eldadexCduHealthCheckedUtc != DateTime.MinValue &&
                    DateTime.UtcNow - _eldadexCduHealthCheckedUtc <= TimeSpan.FromSeconds(10);
                return new
                {
                    Configured = configured,
                    State = configured && !hasResult ? "checking" : _eldadexCduHealthState,
                    Available = configured && hasResult && _eldadexCduHealthState == "available",
                    Detail = _eldadexCduHealthDetail,
                    LastCheckedUtc = _eldadexCduHealthCheckedUtc == DateTime.MinValue
                        ? ""
                        : _eldadexCduHealthCheckedUtc.ToString("o")
                };
            }
        }

        /// <summary>
        /// The wire block stores one 3-byte cell per character in column-major order, followed by a
        /// powered byte at offset 1008. Only the first byte of each cell is read as the character.
        /// For example, row 2, column 5 is at (5*14+2)*3 = 216, and the last cell, row 13, column
        /// 23, is at 1005, ending at byte 1007.
        /// </summary>
        private static unsafe EldadexFoCduScreen DecodeEldadexFoCdu(EldadexFoCduWire wire)
        {
            string[] lines = new string[14];
            byte* buffer = wire.Bytes;
            byte powered = buffer[1008];
            // Powered values above 1 mean the layout was misread, so decoding stops instead of
            // returning garbage.
            if (powered > 1) throw new InvalidDataException($"ELDADEX FO CDU Powered byte is invalid: {powered}.");
            bool isPowered = powered != 0;
            for (int row = 0; row < 14; row++)
            {
                char[] characters = new char[24];
                for (int column = 0; column < 24; column++)
                {
                    int offset = (column * 14 + row) * 3;
                    byte value = buffer[offset];
                    // Printable ASCII passes through. Codes 161 to 164 become the arrow-like
                    // characters <, >, ^ and v, and every other byte becomes a space, so each line
                    // is always 24 characters.
                    characters[column] = value switch
                    {
                        >= 32 and <= 126 => (char)value,
                        161 => '<',
                        162 => '>',
                        163 => '^',
                        164 => 'v',
                        _ => ' '
                    };
                }
                lines[row] = new string(characters);
            }
            return new EldadexFoCduScreen { Powered = isPowered, Lines = lines };
        }

        /// <summary>
        /// Performs one synchronous FO CDU screen read. It is serialized by the transaction lock
        /// and cancelled by RequireEldadexCduStationary or checkCurrent throwing at any step. It
        /// throws TimeoutException after 2 seconds, or rethrows a decode failure set by the receive
        /// handler.
        /// </summary>
        private static EldadexFoCduScreen ReadEldadexFoCdu(SimConnect connection, Action checkCurrent)
        {
            lock (_eldadexFoCduReadTransactionLock)
            {
                RequireEldadexCduStationary();
                checkCurrent();
                // Request IDs come from an increasing counter so each pending read has its own key
                // in the dictionary.
                uint requestId = (uint)Interlocked.Increment(ref _eldadexFoCduRequestId);
                // Asynchronous continuations keep the SimConnect receive thread from running
                // waiter code inline when it completes the task.
                TaskCompletionSource<EldadexFoCduWire> pending = new TaskCompletionSource<EldadexFoCduWire>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // The pending entry is registered before the request is sent, so even an immediate
                // response finds its waiter.
                _eldadexFoCduReads[requestId] = pending;
                try
                {
                    lock (_simConnectLifecycleLock)
                    lock (_eldadexFoCduIoLock)
                    {
                        // Conditions are checked again after taking the SimConnect locks, because
                        // the session may have changed while waiting for them.
                        RequireEldadexCduStationary();
                        checkCurrent();
                        // The client-data name mapping, definition and struct registration are
                        // done once per SimConnect session. They are redone whenever a new session
                        // is used.
                        if (!ReferenceEquals(connection, _eldadexFoCduDefinitionConnection))
                        {
                        lock (_simConnectLifecycleLock) connection.MapClientDataNameToID(
                            "ELDADEX_NG3_CDU_1", ClientDataAreas.EldadexFoCdu);
                        int wireSize = Marshal.SizeOf<EldadexFoCduWire>();
                        // Registration is refused unless the marshalled struct is exactly 1009
                        // bytes. A size mismatch would misalign every cell offset used in
                        // decoding.
                        if (wireSize != 1009)
                        {
                            throw new InvalidOperationException(
                                $"ELDADEX FO CDU wire layout is {wireSize} bytes; expected {1009}.");
                        }
                        lock (_simConnectLifecycleLock) connection.AddToClientDataDefinition(
                            ClientDataDefinitions.EldadexFoCdu, 0, (uint)wireSize, 0,
                            SimConnect.SIMCONNECT_UNUSED);
                        lock (_eldadexClientDataRegistrationLock)
                        lock (_simConnectLifecycleLock)
                        {
                            connection.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, EldadexFoCduWire>(
                                ClientDataDefinitions.EldadexFoCdu);
                        }
                        // Recorded only after every registration step succeeds. The receive
                        // handler uses it to reject responses from other sessions.
                        _eldadexFoCduDefinitionConnection = connection;
                        LogEldadexCdu($"[ELDADEX CDU Diagnostics] Mapped ELDADEX_NG3_CDU_1; " +
                            $"registered {wireSize}-byte blittable FO screen definition on current SimConnect session.");
                        }
                        // A one-time request. Its request ID doubles as the key the receive
                        // handler uses to find this read.
                        lock (_simConnectLifecycleLock) connection.RequestClientData(
                            ClientDataAreas.EldadexFoCdu, (ClientDataRequests)requestId,
                            ClientDataDefinitions.EldadexFoCdu,
                            SIMCONNECT_CLIENT_DATA_PERIOD.ONCE,
                            SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                    }
                    DateTime deadline = DateTime.UtcNow.AddSeconds(2);
                    // Polls every 25 ms instead of blocking, so movement or a stale state cancels
                    // the read within one interval.
                    while (!pending.Task.IsCompleted)
                    {
                        RequireEldadexCduStationary();
                        checkCurrent();
                        if (DateTime.UtcNow >= deadline)
                        {
                            LogEldadexCduDiagnosticThrottled("screen-timeout",
                                $"[ELDADEX CDU Diagnostics] Screen response timeout: request={requestId}, " +
                                $"mappedConnectionMatches={ReferenceEquals(connection, _eldadexFoCduDefinitionConnection)}, " +
                                $"pending={_eldadexFoCduReads.Count}, simConnectCurrent={ReferenceEquals(connection, _simConnect)}.");
                            throw new TimeoutException("ELDADEX FO CDU screen readback timed out.");
                        }
                        Thread.Sleep(25);
                    }
                    // Checked once more after completion, so a screen that arrives just after the
                    // state changed is not returned.
                    checkCurrent();
                    return DecodeEldadexFoCdu(pending.Task.GetAwaiter().GetResult());
                }
                finally
                {
                    // Removing the entry in all cases means a late response finds no waiter and is
                    // ignored.
                    _eldadexFoCduReads.TryRemove(requestId, out _);
                }
            }
        }

        private static void LogEldadexCdu(string message)
        {
            Console.WriteLine(message);
            Log.WriteLog(message);
        }

        /// <summary>
        /// Returns the cached menu key only for the same SimConnect session and the exact same
        /// aircraft title, compared ordinally. Any change of either returns null, forcing the key
        /// to be worked out again.
        /// </summary>
        private static Events? GetEldadex737RightCduConfirmedMenuKey(SimConnect connection, string title)
        {
            lock (_eldadexNg3CduEventLock)
                return ReferenceEquals(connection, _eldadexNg3ConfirmedMenuKeyConnection) &&
                    string.Equals(title, _eldadexNg3ConfirmedMenuKeyTitle, StringComparison.Ordinal)
                    ? _eldadexNg3ConfirmedMenuKey
                    : null;
        }

        /// <summary>
        /// Overwrites the single cached entry. Only one session and title pair is remembered at a
        /// time.
        /// </summary>
        private static void RememberEldadex737RightCduMenuKey(SimConnect connection, string title, Events key)
        {
            lock (_eldadexNg3CduEventLock)
            {
                _eldadexNg3ConfirmedMenuKeyConnection = connection;
                _eldadexNg3ConfirmedMenuKeyTitle = title;
                _eldadexNg3ConfirmedMenuKey = key;
            }
        }

        /// <summary>
        /// Bumping the revision lets any code holding an older revision see that the payload page
        /// state was invalidated.
        /// </summary>
        internal static void ClearEldadex737RightCduPayloadPageState()
        {
            lock (_eldadexNg3RightCduFuelPageStateLock)
            {
                _eldadexPayloadPageUntilUtc = DateTime.MinValue;
                _eldadexPayloadPageRevision++;
            }
        }

        /// <summary>
        /// True only until the cache expiry set by MarkEldadex737RightCduFuelPageLikelyActive. After a
        /// clear it is always false, because the expiry becomes MinValue.
        /// </summary>
        public static bool IsEldadex737RightCduFuelPageLikelyActive()
        {
            lock (_eldadexNg3RightCduFuelPageStateLock)
                return DateTime.UtcNow <= _eldadexNg3RightCduFuelPageLikelyUntilUtc;
        }

        private static void MarkEldadex737RightCduFuelPageLikelyActive()
        {
            lock (_eldadexNg3RightCduFuelPageStateLock)
                _eldadexNg3RightCduFuelPageLikelyUntilUtc = DateTime.UtcNow.Add(EldadexNg3RightCduFuelPageCacheDuration);
        }

        public static void ClearEldadex737RightCduFuelPageState()
        {
            lock (_eldadexNg3RightCduFuelPageStateLock)
                _eldadexNg3RightCduFuelPageLikelyUntilUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Arming also resets any earlier detection, so only interactions after this call are
        /// reported.
        /// </summary>
        public static void BeginEldadex737RightCduUserInteractionMonitor()
        {
            lock (_eldadexNg3RightCduUserInteractionLock)
            {
                _eldadexNg3RightCduUserInteractionMonitorActive = true;
                _eldadexNg3RightCduUserInteractionDetected = false;
                _eldadexNg3RightCduUserInteractionLastUtc = DateTime.MinValue;
            }
            Console.WriteLine("[ELDADEX NG3] Right CDU user-interaction monitor armed.");
            Log.WriteLog("[ELDADEX NG3] Right CDU user-interaction monitor armed.");
        }

        public static void EndEldadex737RightCduUserInteractionMonitor()
        {
            lock (_eldadexNg3RightCduUserInteractionLock)
            {
                _eldadexNg3RightCduUserInteractionMonitorActive = false;
                _eldadexNg3RightCduUserInteractionDetected = false;
                _eldadexNg3RightCduUserInteractionLastUtc = DateTime.MinValue;
            }
            Console.WriteLine("[ELDADEX NG3] Right CDU user-interaction monitor disarmed.");
            Log.WriteLog("[ELDADEX NG3] Right CDU user-interaction monitor disarmed.");
        }

        /// <summary>
        /// The payload page cache is cleared even when the monitor is not armed. The detection flag
        /// and fuel page cache change only while it is armed.
        /// </summary>
        public static void NotifyEldadex737RightCduPossibleUserInteraction()
        {
            ClearEldadex737RightCduPayloadPageState();

            lock (_eldadexNg3RightCduUserInteractionLock)
            {
                if (!_eldadexNg3RightCduUserInteractionMonitorActive)
                    return;

                _eldadexNg3RightCduUserInteractionDetected = true;
                _eldadexNg3RightCduUserInteractionLastUtc = DateTime.UtcNow;
            }

            ClearEldadex737RightCduFuelPageState();
            Console.WriteLine("[ELDADEX NG3] Possible user interaction detected while ELDADEX CDU fuelling is active. Next tick will use full CDU navigation.");
            Log.WriteLog("[ELDADEX NG3] Possible user interaction detected while ELDADEX CDU fuelling is active. Next tick will use full CDU navigation.");
        }

        /// <summary>
        /// Reports a detected interaction once and resets it. The fuel page cache is cleared again
        /// so the next step navigates the CDU from scratch.
        /// </summary>
        public static bool ConsumeEldadex737RightCduPossibleUserInteraction()
        {
            lock (_eldadexNg3RightCduUserInteractionLock)
            {
                if (!_eldadexNg3RightCduUserInteractionDetected)
                    return false;
                _eldadexNg3RightCduUserInteractionDetected = false;
            }
            ClearEldadex737RightCduFuelPageState();
            return true;
        }

        /// <summary>
        /// Maps each right-CDU and door event to the ELDADEX event number as a "#" followed by its
        /// invariant-culture text. Each event is added to the ELDADEX notification group with maskable
        /// set to false. The flag makes repeated calls do nothing after the first full mapping.
        /// </summary>
        private static void EnsureEldadexNg3CduEventsMapped()
        {
            void Map(Events evt, uint eldadexEvent)
            {
                lock (_simConnectLifecycleLock)
                    _simConnect!.MapClientEventToSimEvent(
                    evt,
                    "#" + eldadexEvent.ToString(CultureInfo.InvariantCulture));
                lock (_simConnectLifecycleLock)
                    _simConnect.AddClientEventToNotificationGroup(Groups.ELDADEX_NG3_EVENTS, evt, false);
            }

            lock (_simConnectLifecycleLock)
            lock (_eldadexNg3CduEventLock)
            {
                // Checked under both locks, so two concurrent callers cannot map the events twice.
                if (_eldadexNg3CduEventsMapped)
                    return;

                Map(Events.ELDADEX_NG3_CDU_R_NEXT_PAGE, EVT_CDU_R_NEXT_PAGE);
                Map(Events.ELDADEX_NG3_CDU_R_L3, EVT_CDU_R_L3);
                Map(Events.ELDADEX_NG3_CDU_R_L4, EVT_CDU_R_L4);
                Map(Events.ELDADEX_NG3_CDU_R_L6, EVT_CDU_R_L6);
                Map(Events.ELDADEX_NG3_CDU_R_R4, EVT_CDU_R_R4);
                Map(Events.ELDADEX_NG3_CDU_R_L5, EVT_CDU_R_L5);
                Map(Events.ELDADEX_NG3_DOOR_FWD_L, EVT_DOOR_FWD_L);
                Map(Events.ELDADEX_NG3_DOOR_AFT_L, EVT_DOOR_AFT_L);
                Map(Events.ELDADEX_NG3_DOOR_CARGO_FWD, EVT_DOOR_CARGO_FWD);
                Map(Events.ELDADEX_NG3_DOOR_CARGO_AFT, EVT_DOOR_CARGO_AFT);
                Map(Events.ELDADEX_NG3_DOOR_CARGO_MAIN, EVT_DOOR_CARGO_MAIN);
                Map(Events.ELDADEX_NG3_DOOR_AIRSTAIR, EVT_DOOR_AIRSTAIR);
                Map(Events.ELDADEX_NG3_CDU_R_R1, EVT_CDU_R_R1);
                Map(Events.ELDADEX_NG3_CDU_R_R6, EVT_CDU_R_R6);
                Map(Events.ELDADEX_NG3_CDU_R_MENU, EVT_CDU_R_MENU);
                Map(Events.ELDADEX_NG3_CDU_R_MENU_FANS_2B, EVT_CDU_R_MENU_FANS_2B);
                Map(Events.ELDADEX_NG3_CDU_R_L1, EVT_CDU_R_L1);
                Map(Events.ELDADEX_NG3_CDU_R_L2, EVT_CDU_R_L2);
                Map(Events.ELDADEX_NG3_CDU_R_R2, EVT_CDU_R_R2);
                Map(Events.ELDADEX_NG3_CDU_R_R3, EVT_CDU_R_R3);
                Map(Events.ELDADEX_NG3_CDU_R_DOT, EVT_CDU_R_DOT);
                Map(Events.ELDADEX_NG3_CDU_R_R5, EVT_CDU_R_R5);
                Map(Events.ELDADEX_NG3_CDU_R_0, EVT_CDU_R_0);
                Map(Events.ELDADEX_NG3_CDU_R_1, EVT_CDU_R_1);
                Map(Events.ELDADEX_NG3_CDU_R_2, EVT_CDU_R_2);
                Map(Events.ELDADEX_NG3_CDU_R_3, EVT_CDU_R_3);
                Map(Events.ELDADEX_NG3_CDU_R_4, EVT_CDU_R_4);
                Map(Events.ELDADEX_NG3_CDU_R_5, EVT_CDU_R_5);
                Map(Events.ELDADEX_NG3_CDU_R_6, EVT_CDU_R_6);
                Map(Events.ELDADEX_NG3_CDU_R_7, EVT_CDU_R_7);
                Map(Events.ELDADEX_NG3_CDU_R_8, EVT_CDU_R_8);
                Map(Events.ELDADEX_NG3_CDU_R_9, EVT_CDU_R_9);
                Map(Events.ELDADEX_NG3_CDU_R_CLR, EVT_CDU_R_CLR);
                // Set only after every mapping call succeeds. If one throws partway through, the
                // next call retries the full list.
                _eldadexNg3CduEventsMapped = true;
                Console.WriteLine("[ELDADEX NG3] Right CDU events mapped.");
                Log.WriteLog("[ELDADEX NG3] Right CDU events mapped.");
            }
        }
    }
}
