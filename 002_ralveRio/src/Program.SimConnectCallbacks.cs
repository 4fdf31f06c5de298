/*
 * Handles SimConnect callbacks for the connector and scans the machine for companion programs. The
 * open callback records the simulator identity, prepares MSFS 2024 extras and starts configured
 * executables once per session on a background task. The quit callback clears that per-session
 * state so the next open starts fresh. The aircraft-loaded and system-state callbacks share a
 * lock-guarded pending request ID and generation counter, so only the newest identity reply starts
 * a lookup, and it runs off the callback thread. The by-type data callback first completes any
 * pending one-shot read keyed by request ID, then spreads periodic telemetry to Location, the
 * payload snapshot, fuel tanks, door observers and the flight tracker.
 */
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// Runs when SimConnect accepts a new connection. simConnectConnectedEvent is set only at
        /// the very end, after the simulator identity and the version-specific setup, so any thread
        /// released by that event finds both already in place.
        /// </summary>
        private static void SimConnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {
            Console.WriteLine("Connected to MSFS");
            Log.WriteLog("Connected to MSFS");
            Console.WriteLine("Application: " + data.szApplicationName);
            // The four version fields are joined with dots in major, minor, build major, build
            // minor order; for example 12, 1, 282, 0 prints as 12.1.282.0.
            Console.WriteLine($"Version: {data.dwApplicationVersionMajor}.{data.dwApplicationVersionMinor}.{data.dwApplicationBuildMajor}.{data.dwApplicationBuildMinor}");
            Log.WriteLog("Application: " + data.szApplicationName);
            Log.WriteLog($"Version: {data.dwApplicationVersionMajor}.{data.dwApplicationVersionMinor}.{data.dwApplicationBuildMajor}.{data.dwApplicationBuildMinor}");

            // Detect MSFS version and set appropriate SimVar names
            SetSimulatorIdentity(data);
            // Only major version 12 runs the interactive-point setup. Major 11 and any other value
            // only write a console line, so no extra definitions are registered for them here.
            if (data.dwApplicationVersionMajor == 12) // MSFS 2024
            {
                Console.WriteLine("Detected MSFS 2024");
                SetupMsfs2024InteractivePointData();
            }
            else if (data.dwApplicationVersionMajor == 11) // MSFS 2020
            {
                Console.WriteLine("Detected MSFS 2020");
            }
            else
            {
                Console.WriteLine("Unknown MSFS version");
            }

            // Interlocked.Exchange stores 1 and returns the previous value. Only the first open
            // after a reset sees 0 and launches; a repeated open in the same session sees 1 and
            // skips. The quit handler puts the guard back to 0.
            if (Interlocked.Exchange(ref _launchpadTriggeredForCurrentSimSession, 1) == 0)
            {
                // Launching runs on the thread pool so starting external programs cannot hold up
                // the SimConnect message callback.
                Task.Run(() => LaunchConfiguredLaunchpadExecutables("simStart"));
            }

            simConnectConnectedEvent.Set();
        }
        /// <summary>
        /// Runs when the simulator closes the connection. It resets identity, ends the tracked
        /// flight, drops the connection flags, re-arms the launch guard, and clears the simulator
        /// identity, the MSFS 2024 interactive-point caches and the presence freshness flag.
        /// </summary>
        private static void SimConnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            // secondsSinceOpen logs -1 when no open time was recorded (the field still holds
            // DateTime.MinValue). Otherwise it logs elapsed seconds to one decimal; for example,
            // an open 12.34 s earlier logs 12.3.
            WriteSimConnectDiagnostic(
                $"RECV QUIT; session={Volatile.Read(ref _simConnectSessionNumber)}; " +
                $"secondsSinceOpen={(_simConnectLastOpenUtc == DateTime.MinValue ? -1 : (DateTime.UtcNow - _simConnectLastOpenUtc).TotalSeconds):F1}");
            Console.WriteLine("MSFS has quit. Disconnecting...");
            Log.WriteLog("MSFS has quit. Disconnecting...");
            ResetAircraftIdentity(false, "SimConnect_OnRecvQuit");
            // The tracked flight is broken using the quit time as its timestamp, before the
            // connection flags are cleared.
            FlightTracker.BreakCurrentFlightBecauseSimDisconnected(DateTime.UtcNow);
            Data.IsConnected = false;
            Data.IsRunning = false;
            // Re-arming the guard lets the next open launch the configured executables again.
            Interlocked.Exchange(ref _launchpadTriggeredForCurrentSimSession, 0);
            ResetSimulatorIdentity();
            // Both readiness flags are cleared so the next MSFS 2024 session repeats its
            // definition and door-event setup instead of reusing this session's state.
            _msfs2024InteractivePointsDefinitionReady = false;
            _msfs2024DoorEventsMapped = false;
            // The point list and its aircraft title are reset together under the same lock used
            // for them elsewhere, so no holder of that lock sees points without the matching
            // title.
            lock (_msfs2024InteractivePointsLock)
            {
                _msfs2024InteractivePoints.Clear();
                _msfs2024InteractivePointsAircraftTitle = "";
            }
            // Resetting the flag means the first aircraft callback of the next session again asks
            // for an immediate presence refresh; the refresh requested here reflects the
            // disconnect itself.
            Interlocked.Exchange(ref _socialPresenceFreshSimDataSeen, 0);
            RequestSocialPresenceImmediateUpdate();
        }

        /// <summary>
        /// Takes notice only of messages from the current SimConnect instance with event ID 41;
        /// anything else returns at once.
        /// </summary>
        private static void SimConnect_OnRecvAircraftIdentityLoaded(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME data)
        {
            if (!ReferenceEquals(sender, _simConnect) || data.uEventID != 41)
            {
                return;
            }

            // The reset and the storing of the cleaned event path share one lock section, so a
            // system-state reply handled concurrently never sees the reset without the new path.
            lock (_aircraftIdentityLock)
            {
                ResetAircraftIdentity(true, "SimConnect_OnRecvAircraftIdentityLoaded");
                _aircraftLoadedEventPath = CleanAircraftIdentityString(data.szFileName);
            }

            TraceAircraftIdentity(
                $"[Aircraft Identity] AircraftLoaded event path='{CleanAircraftIdentityString(data.szFileName)}'.");
        }

        /// <summary>
        /// Accepts a system-state reply only if it comes from the current connection, matches the
        /// one pending request ID and belongs to the current identity generation. An accepted reply
        /// clears the pending ID and passes a snapshot to a background lookup.
        /// </summary>
        private static void SimConnect_OnRecvSystemState(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data)
        {
            AircraftIdentitySnapshot identitySnapshot;
            long identityGeneration;
            string eventPath;
            lock (_aircraftIdentityLock)
            {
                // Reply IDs inside this fixed range are traced whether or not they are accepted,
                // so late identity replies are visible in the log; other system-state replies pass
                // without tracing.
                if (data.dwRequestID >= 1677721601 &&
                    data.dwRequestID <= 1694498815)
                {
                    TraceAircraftIdentity(
                        $"[Aircraft Identity] Response: id={data.dwRequestID}, expected={_aircraftIdentityPendingRequest}, " +
                        $"sameConnection={ReferenceEquals(sender, _simConnect)}, requestGeneration={_aircraftIdentityPendingGeneration}, " +
                        $"currentGeneration={_aircraftIdentityGeneration}, path='{CleanAircraftIdentityString(data.szString)}', " +
                        $"ageSeconds={(DateTime.UtcNow - _lastAircraftLoadedSystemStateRequestUtc).TotalSeconds:F1}.");
                }

                // Any one of four checks rejects the reply: a sender that is no longer
                // _simConnect, no request outstanding (0 means none), a different request ID, or a
                // generation that moved on after the request. For example, a request issued at
                // generation 5 and answered when the current generation is 6 is dropped.
                if (!ReferenceEquals(sender, _simConnect) ||
                    _aircraftIdentityPendingRequest == 0 ||
                    data.dwRequestID != _aircraftIdentityPendingRequest ||
                    _aircraftIdentityPendingGeneration != _aircraftIdentityGeneration)
                {
                    if (data.dwRequestID >= 1677721601 &&
                        data.dwRequestID <= 1694498815)
                    {
                        TraceAircraftIdentity(
                            $"[Aircraft Identity] Response ignored: id={data.dwRequestID}; " +
                            "connection, request ID or generation no longer current.");
                    }
                    return;
                }

                // The pending ID is cleared before the running check. A matching reply that
                // arrives while a lookup is still running is therefore used up and dropped rather
                // than queued, and a new request is needed to try again.
                _aircraftIdentityPendingRequest = 0;
                if (_aircraftIdentityResolutionRunning)
                {
                    TraceAircraftIdentity($"[Aircraft Identity] Response skipped: id={data.dwRequestID}; lookup already running.");
                    return;
                }

                // The running flag is set inside the lock, so at most one lookup runs at a time;
                // the finally block of the task clears it.
                _aircraftIdentityResolutionRunning = true;
                _aircraftIdentityResolutionStartedUtc = DateTime.UtcNow;
                // Generation, a cloned identity and the event path are captured under the lock, so
                // the background lookup works from one consistent view even if another aircraft
                // loads meanwhile.
                identityGeneration = _aircraftIdentityGeneration;
                identitySnapshot = CloneAircraftIdentitySnapshot(_aircraftIdentity);
                eventPath = _aircraftLoadedEventPath;
            }

            // The reply path is read into a local so the lambda captures only the string.
            string statePath = data.szString;
            Task.Run(() =>
            {
                try
                {
                    // The lookup receives the reply path, the cloned identity, the captured
                    // generation and the event path; how the result is applied is decided inside
                    // UpdateAircraftIdentityFromLoadedPath.
                    UpdateAircraftIdentityFromLoadedPath(statePath, identitySnapshot, identityGeneration, eventPath);
                }
                catch (Exception ex)
                {
                    // Exceptions are traced and swallowed. The package name then stays empty,
                    // which the finally trace reports as retryNeeded=True.
                    TraceAircraftIdentity(
                        $"[Aircraft Identity] Lookup failed for '{identitySnapshot.Title}', path='{statePath}'; will retry: {ex}");
                }
                finally
                {
                    lock (_aircraftIdentityLock)
                    {
                        TraceAircraftIdentity(
                            $"[Aircraft Identity] Lookup finished: generation={identityGeneration}, currentGeneration={_aircraftIdentityGeneration}, durationSeconds={(DateTime.UtcNow - _aircraftIdentityResolutionStartedUtc).TotalSeconds:F1}, currentPackage='{_aircraftIdentity.PackageName}', retryNeeded={string.IsNullOrWhiteSpace(_aircraftIdentity.PackageName)}.");
                        // The flag is cleared in finally even after an exception; if it stayed
                        // set, every later accepted reply would be skipped as "lookup already
                        // running".
                        _aircraftIdentityResolutionRunning = false;
                    }
                }
            });
        }

        /// <summary>
        /// Handles every by-type data reply for the current connection. One-shot read dictionaries
        /// are tried in a fixed order by request ID, and the first match completes its waiter and
        /// returns. Only IDs found in none of them reach the DataRequests switch.
        /// </summary>
        private static void simConnect_OnRecvSimobjectDataBytype(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            if (!ReferenceEquals(sender, _simConnect))
            {
                return;
            }

            // TryRemove both finds and unregisters the waiter, so a second reply with the same ID
            // no longer matches this branch.
            if (_profileGroundEquipmentReads.TryRemove(data.dwRequestID, out var profileRead))
            {
                try
                {
                    object raw = data.dwData[0];
                    // The payload may arrive as the single-field ProfileGroundEquipmentState or as
                    // the dual-profile struct. The single form is widened with only GpuAvailable
                    // copied, and any other type makes the cast throw, so the read completes with
                    // that exception.
                    profileRead.TrySetResult(raw is ProfileGroundEquipmentState profileState
                        ? new DualProfileGroundEquipmentState { GpuAvailable = profileState.GpuAvailable }
                        : (DualProfileGroundEquipmentState)raw);
                }
                catch (Exception ex)
                {
                    // Cast failures go to the waiting caller through its completion source instead
                    // of escaping the SimConnect callback.
                    profileRead.TrySetException(ex);
                }
                return;
            }

            // This and the remaining aircraft-specific branches repeat the same pattern: remove
            // the waiter, cast the first data element, then set the result or the exception.
            if (_iniA220GpuAttachInterlockReads.TryRemove(data.dwRequestID, out var iniA220GpuInterlockRead))
            {
                try
                {
                    iniA220GpuInterlockRead.TrySetResult((IniA220GpuAttachInterlockState)data.dwData[0]);
                }
                catch (Exception ex)
                {
                    iniA220GpuInterlockRead.TrySetException(ex);
                }
                return;
            }

            if (_ifly737MaxAirstairInstalledReads.TryRemove(data.dwRequestID, out var ifly737MaxAirstairRead))
            {
                try
                {
                    ifly737MaxAirstairRead.TrySetResult((Ifly737MaxAirstairInstalledState)data.dwData[0]);
                }
                catch (Exception ex)
                {
                    ifly737MaxAirstairRead.TrySetException(ex);
                }
                return;
            }

            if (_eldadexGroundEquipmentReads.TryRemove(data.dwRequestID, out var groundRead))
            {
                try
                {
                    var rawGroundEquipment = (Eldadex737GroundEquipmentState)data.dwData[0];
                    groundRead.TrySetResult(rawGroundEquipment);
                }
                catch (Exception ex)
                {
                    groundRead.TrySetException(ex);
                }
                return;
            }

            if (_eldadexZfwReads.TryRemove(data.dwRequestID, out var zfwRead))
            {
                try
                {
                    var rawZfwState = (Eldadex737ZfwState)data.dwData[0];
                    zfwRead.TrySetResult(rawZfwState);
                }
                catch (Exception ex)
                {
                    zfwRead.TrySetException(ex);
                }
                return;
            }

            if (_eldadexDoorReads.TryRemove(data.dwRequestID, out var doorRead))
            {
                try
                {
                    var rawDoorState = (Eldadex737DoorState)data.dwData[0];
                    doorRead.TrySetResult(rawDoorState);
                }
                catch (Exception ex)
                {
                    doorRead.TrySetException(ex);
                }
                return;
            }

            if (_tfdiDoorReads.TryRemove(data.dwRequestID, out var tfdiDoorRead))
            {
                try
                {
                    tfdiDoorRead.TrySetResult((TfdiMd11DoorState)data.dwData[0]);
                }
                catch (Exception ex)
                {
                    tfdiDoorRead.TrySetException(ex);
                }
                return;
            }

            if (_tfdiMd11EfbTargetReads.TryRemove(data.dwRequestID, out var tfdiMd11EfbRead))
            {
                try
                {
                    tfdiMd11EfbRead.TrySetResult((TfdiMd11EfbTargetReadState)data.dwData[0]);
                }
                catch (Exception ex)
                {
                    tfdiMd11EfbRead.TrySetException(ex);
                }
                return;
            }

            if (_bbsDoorReads.TryRemove(data.dwRequestID, out var bbsDoorRead))
            {
                try
                {
                    bbsDoorRead.TrySetResult((Bbs757DoorState)data.dwData[0]);
                }
                catch (Exception ex)
                {
                    bbsDoorRead.TrySetException(ex);
                }
                return;
            }

            // Periodic requests are told apart by casting the request ID to DataRequests; an ID
            // matching no case is ignored.
            switch ((DataRequests)data.dwRequestID)
            {
                case DataRequests.AircraftData:
                    var rawAircraftData = (AircraftStatus)data.dwData[0];
                    // Exchange stores the callback time and returns the previous value. That value
                    // is 0 only while the field still holds 0, so only that callback writes the
                    // first-callback diagnostic and reports recovery.
                    if (Interlocked.Exchange(ref _simConnectLastAircraftCallbackTicks, DateTime.UtcNow.Ticks) == 0L)
                    {
                        var firstAircraftCallbackSession = Interlocked.Read(ref _simConnectSessionNumber);
                        WriteSimConnectDiagnostic(
                            $"FIRST AIRCRAFT CALLBACK; session={firstAircraftCallbackSession}; " +
                            $"poll={Interlocked.Read(ref _simConnectPollNumber)}; title='{rawAircraftData.title}'");
                        ReportSimConnectRecoverySuccess(firstAircraftCallbackSession, rawAircraftData.title);
                    }
                    Location.UpdateTime = DateTime.UtcNow;
                    Location.Connected = Data.IsConnected;
                    Location.title = rawAircraftData.title;
                    // The live title is passed to identity tracking on every callback, not only
                    // when it changes.
                    UpdateAircraftIdentityTitleFromLiveData(rawAircraftData.title);

                    // Coordinates
                    Location.latitude = rawAircraftData.latitude;
                    Location.longitude = rawAircraftData.longitude;
                    RememberLastKnownSimPosition(rawAircraftData.latitude, rawAircraftData.longitude);
                    // Pressure is rounded to two decimals, for example 29.9213 becomes 29.92.
                    Location.pressure = Math.Round(rawAircraftData.pressure, 2);
                    // The in-cloud value counts as true when it is nonzero; visibility, cloud flag
                    // and cloud density are combined by CalculatePrevailingVisibilityMetres.
                    Location.VisibilityM = CalculatePrevailingVisibilityMetres(
                        rawAircraftData.ambientVisibilityM,
                        rawAircraftData.ambientInCloud != 0,
                        rawAircraftData.envCloudDensity
                    );

                    Location.heading = rawAircraftData.heading;
                    // Track arrives in radians. A value the helper cannot convert yields null,
                    // which is stored as 0 here, while the flight snapshot below keeps the null.
                    Location.track = RadiansToDegreesIfValid(rawAircraftData.track, normalizeHeading: true) ?? 0d;

                    // Math.Round uses round-half-to-even, so 251.6 becomes 252 and 250.5 becomes
                    // 250.
                    Location.speed = Math.Round(rawAircraftData.speed, 0);
                    Location.groundspeed = rawAircraftData.groundspeed;
                    // Only the first callback after the flag was reset to 0 queues an immediate
                    // presence refresh; later callbacks find 1 and skip it.
                    if (Interlocked.Exchange(ref _socialPresenceFreshSimDataSeen, 1) == 0)
                    {
                        RequestSocialPresenceImmediateUpdate();
                        Console.WriteLine("[Presence] Fresh SimConnect data received; queued immediate presence refresh.");
                    }
                    Location.magvar = rawAircraftData.MAGVAR;

                    // Attitude
                    Location.pitch = rawAircraftData.pitch;
                    Location.roll = rawAircraftData.roll;

                    // Fuel & Weight
                    Location.FOB = rawAircraftData.fob;
                    // A NaN or infinite capacity is stored as null rather than as a number.
                    Location.FuelTotalCapacityGal = double.IsFinite(rawAircraftData.fuelTotalCapacityGal) ? rawAircraftData.fuelTotalCapacityGal : (double?)null;
                    Location.GW = rawAircraftData.gw;
                    Location.EmptyWeight = rawAircraftData.emptyWeight;
                    Location.MaxGrossWeight = rawAircraftData.maxGrossWeight;
                    Location.CgPercent = rawAircraftData.cgPercent;
                    Location.CgPercentLateral = rawAircraftData.cgPercentLateral;
                    Location.CgFwdLimit = rawAircraftData.cgFwdLimit;
                    Location.CgAftLimit = rawAircraftData.cgAftLimit;
                    Location.PayloadStationCount = rawAircraftData.payloadStationCount;
                    // The station count is rounded and clamped at zero, for example 5.6 gives 6
                    // and -1.0 gives 0.
                    var payloadStations = new PayloadStationParseState
                    {
                        payloadStationCount = Math.Max(0, (int)Math.Round(rawAircraftData.payloadStationCount)),
                        payloadStations = new List<PayloadStationInfo>()
                    };
                    // All 24 slots are offered in index order. AddPayloadStation receives the
                    // parse state by ref and decides whether each slot is appended, so the final
                    // list can be shorter than 24.
                    AddPayloadStation(1, rawAircraftData.payloadStationName1, rawAircraftData.payloadStationWeight1, ref payloadStations);
                    AddPayloadStation(2, rawAircraftData.payloadStationName2, rawAircraftData.payloadStationWeight2, ref payloadStations);
                    AddPayloadStation(3, rawAircraftData.payloadStationName3, rawAircraftData.payloadStationWeight3, ref payloadStations);
                    AddPayloadStation(4, rawAircraftData.payloadStationName4, rawAircraftData.payloadStationWeight4, ref payloadStations);
                    AddPayloadStation(5, rawAircraftData.payloadStationName5, rawAircraftData.payloadStationWeight5, ref payloadStations);
                    AddPayloadStation(6, rawAircraftData.payloadStationName6, rawAircraftData.payloadStationWeight6, ref payloadStations);
                    AddPayloadStation(7, rawAircraftData.payloadStationName7, rawAircraftData.payloadStationWeight7, ref payloadStations);
                    AddPayloadStation(8, rawAircraftData.payloadStationName8, rawAircraftData.payloadStationWeight8, ref payloadStations);
                    AddPayloadStation(9, rawAircraftData.payloadStationName9, rawAircraftData.payloadStationWeight9, ref payloadStations);
                    AddPayloadStation(10, rawAircraftData.payloadStationName10, rawAircraftData.payloadStationWeight10, ref payloadStations);
                    AddPayloadStation(11, rawAircraftData.payloadStationName11, rawAircraftData.payloadStationWeight11, ref payloadStations);
                    AddPayloadStation(12, rawAircraftData.payloadStationName12, rawAircraftData.payloadStationWeight12, ref payloadStations);
                    AddPayloadStation(13, rawAircraftData.payloadStationName13, rawAircraftData.payloadStationWeight13, ref payloadStations);
                    AddPayloadStation(14, rawAircraftData.payloadStationName14, rawAircraftData.payloadStationWeight14, ref payloadStations);
                    AddPayloadStation(15, rawAircraftData.payloadStationName15, rawAircraftData.payloadStationWeight15, ref payloadStations);
                    AddPayloadStation(16, rawAircraftData.payloadStationName16, rawAircraftData.payloadStationWeight16, ref payloadStations);
                    AddPayloadStation(17, rawAircraftData.payloadStationName17, rawAircraftData.payloadStationWeight17, ref payloadStations);
                    AddPayloadStation(18, rawAircraftData.payloadStationName18, rawAircraftData.payloadStationWeight18, ref payloadStations);
                    AddPayloadStation(19, rawAircraftData.payloadStationName19, rawAircraftData.payloadStationWeight19, ref payloadStations);
                    AddPayloadStation(20, rawAircraftData.payloadStationName20, rawAircraftData.payloadStationWeight20, ref payloadStations);
                    AddPayloadStation(21, rawAircraftData.payloadStationName21, rawAircraftData.payloadStationWeight21, ref payloadStations);
                    AddPayloadStation(22, rawAircraftData.payloadStationName22, rawAircraftData.payloadStationWeight22, ref payloadStations);
                    AddPayloadStation(23, rawAircraftData.payloadStationName23, rawAircraftData.payloadStationWeight23, ref payloadStations);
                    AddPayloadStation(24, rawAircraftData.payloadStationName24, rawAircraftData.payloadStationWeight24, ref payloadStations);
                    Location.PayloadStations = payloadStations.payloadStations;
                    // A new snapshot object is published with Volatile.Write on each callback, so
                    // readers get either the previous or the new one whole. Pounds are converted
                    // with 0.45359237 kg per lb: gw 150000 and fob 30000 give a zero fuel weight
                    // of 120000 × 0.45359237 ≈ 54431 kg. Station indexes must be unique or
                    // ToDictionary throws.
                    Volatile.Write(ref _payloadWeightSnapshot, new PayloadWeightSnapshot
                    {
                        UpdatedUtc = DateTime.UtcNow,
                        AircraftTitle = rawAircraftData.title ?? "",
                        ZeroFuelWeightKg = (rawAircraftData.gw - rawAircraftData.fob) * 0.45359237,
                        FuelOnBoardKg = rawAircraftData.fob * 0.45359237,
                        StationWeightsKg = payloadStations.payloadStations.ToDictionary(
                            item => item.Index,
                            item => item.WeightLb * 0.45359237)
                    });

                    // Date/Time
                    Location.date = rawAircraftData.day;
                    Location.time = rawAircraftData.time;
                    Location.year = rawAircraftData.year;
                    // AGL is rounded to whole units, with half values going to the even neighbour.
                    Location.AGL = Math.Round(rawAircraftData.agl, 0);

                    Location.VS = rawAircraftData.vs;
                    Location.HdgTrue = rawAircraftData.headingTrue;
                    Location.TrackTrue = RadiansToDegreesIfValid(rawAircraftData.trackTrue, normalizeHeading: true) ?? 0d;

                    Location.Gear = rawAircraftData.gearPct;
                    Location.AltitudeAMSL = rawAircraftData.planeAltitude;
                    // Indicated altitude goes into a private field rather than into Location.
                    _indicatedAltitudeFt = rawAircraftData.indicatedAltitude;

                    Location.OnGround = rawAircraftData.onGround;
                    Location.ParkingBrakeSet = rawAircraftData.parkingBrakeSet != 0;
                    // A NaN, infinite, zero or negative rate falls back to 1.0; otherwise the rate
                    // is rounded to three decimals, for example 0.24999 gives 0.25.
                    Location.SimRate = double.IsFinite(rawAircraftData.simRate) && rawAircraftData.simRate > 0
                        ? Math.Round(rawAircraftData.simRate, 3)
                        : 1.0;
                    Location.LandingRate = rawAircraftData.vs;
                    // onGroundOld is overwritten with the current value on every callback.
                    onGroundOld = rawAircraftData.onGround;

                    // The list always has four entries, one per engine slot, each decided from
                    // that engine's combustion value and N1 percent.
                    List<bool> enginesRunning = new List<bool>()
                    {
                        IsEngineRunning(
                            rawAircraftData.eng1Combustion,
                            rawAircraftData.eng1N1Percent
                        ),
                        IsEngineRunning(
                            rawAircraftData.eng2Combustion,
                            rawAircraftData.eng2N1Percent
                        ),
                        IsEngineRunning(
                            rawAircraftData.eng3Combustion,
                            rawAircraftData.eng3N1Percent
                        ),
                        IsEngineRunning(
                            rawAircraftData.eng4Combustion,
                            rawAircraftData.eng4N1Percent
                        )
                    };

                    Location.EnginesRunning = enginesRunning;

                    // The vertical speed value is multiplied by 60 for both LandingRateFpm and
                    // VSFPM, so vs -10 gives -600. Wind direction is folded into 0 to 360: -30
                    // gives (-30 + 360) % 360 = 330, and 370 gives 10. A non-finite or negative
                    // wind speed becomes null. Touchdown coordinates are converted from radians
                    // without heading normalization.
                    var liveSnapshot = new FlightSnapshot
                    {
                        Utc = DateTime.UtcNow,
                        Title = rawAircraftData.title,
                        Latitude = rawAircraftData.latitude,
                        Longitude = rawAircraftData.longitude,
                        AltitudeFt = rawAircraftData.planeAltitude,
                        GroundSpeedKt = rawAircraftData.groundspeed,
                        OnGround = rawAircraftData.onGround,
                        LandingRateFpm = rawAircraftData.vs * 60.0,
                        VSFPM = rawAircraftData.vs * 60.0,
                        EnginesRunning = enginesRunning,
                        TrackTrueDeg = RadiansToDegreesIfValid(rawAircraftData.trackTrue, normalizeHeading: true),
                        WindDirectionDegTrue = double.IsFinite(rawAircraftData.ambientWindDirectionDegTrue)
                            ? (rawAircraftData.ambientWindDirectionDegTrue % 360d + 360d) % 360d
                            : null,
                        WindSpeedKt = double.IsFinite(rawAircraftData.ambientWindVelocityKt) && rawAircraftData.ambientWindVelocityKt >= 0
                            ? rawAircraftData.ambientWindVelocityKt
                            : null,
                        VisibilityM = Location.VisibilityM,
                        SimRate = Location.SimRate,
                        TouchdownLatitude = RadiansToDegreesIfValid(rawAircraftData.touchdownLatitudeRad, normalizeHeading: false),
                        TouchdownLongitude = RadiansToDegreesIfValid(rawAircraftData.touchdownLongitudeRad, normalizeHeading: false),
                        TouchdownNormalVelocityFps = double.IsFinite(rawAircraftData.touchdownNormalVelocityFps)
                            ? rawAircraftData.touchdownNormalVelocityFps
                            : null
                    };
                    // The tracker sees the snapshot before this connection is recorded as having
                    // delivered live data and before telemetry listeners are notified, so they
                    // observe state that already includes this update.
                    FlightTracker.ProcessSnapshot(liveSnapshot);
                    Volatile.Write(ref _simOperationReadySession, sender);
                    NotifyLiveActivityTelemetryChanged();
                    break;

                case DataRequests.RequestFuelCapacityInfo:
                    var fuelCapacityInfo = (FuelCapacityInfo)data.dwData[0];
                    // Each tank's capacity is converted from gallons to kilograms by its status
                    // object; the same eleven tanks are filled in the same order as the fill
                    // levels below.
                    Data.FuelTanksStatus[Data.FuelTank.CENTER].SetCapacityConvertGallonsToKg(fuelCapacityInfo.FuelTankCenterCapacity);
                    Data.FuelTanksStatus[Data.FuelTank.CENTER2].SetCapacityConvertGallonsToKg(fuelCapacityInfo.FuelTankCenter2Capacity);
                    Data.FuelTanksStatus[Data.FuelTank.CENTER3].SetCapacityConvertGallonsToKg(fuelCapacityInfo.FuelTankCenter3Capacity);
                    Data.FuelTanksStatus[Data.FuelTank.EXTERNAL1].SetCapacityConvertGallonsToKg(fuelCapacityInfo.FuelTankExternal1Capacity);
                    Data.FuelTanksStatus[Data.FuelTank.EXTERNAL2].SetCapacityConvertGallonsToKg(fuelCapacityInfo.FuelTankExternal2Capacity);
                    Data.FuelTanksStatus[Data.FuelTank.LEFTAUX].SetCapacityConvertGallonsToKg(fuelCapacityInfo.FuelTankLeftAuxCapacity);
                    Data.FuelTanksStatus[Data.FuelTank.LEFT].SetCapacityConvertGallonsToKg(fuelCapacityInfo.FuelTankLeftMainCapacity);
                    Data.FuelTanksStatus[Data.FuelTank.LEFTTIP].SetCapacityConvertGallonsToKg(fuelCapacityInfo.FuelTankLeftTipCapacity);
                    Data.FuelTanksStatus[Data.FuelTank.RIGHTAUX].SetCapacityConvertGallonsToKg(fuelCapacityInfo.FuelTankRightAuxCapacity);
                    Data.FuelTanksStatus[Data.FuelTank.RIGHT].SetCapacityConvertGallonsToKg(fuelCapacityInfo.FuelTankRightMainCapacity);
                    Data.FuelTanksStatus[Data.FuelTank.RIGHTTIP].SetCapacityConvertGallonsToKg(fuelCapacityInfo.FuelTankRightTipCapacity);

                    break;

                case DataRequests.RequestFuelFillLevel:
                    var fuelFillLevel = (FuelFillLevel)data.dwData[0];
                    // Fill levels use the same tank mapping as the capacities, so a tank's level
                    // and capacity come from matching fields.
                    Data.FuelTanksStatus[Data.FuelTank.CENTER].SetLevelConvertGallonsToKg(fuelFillLevel.FuelTankCenterFill);
                    Data.FuelTanksStatus[Data.FuelTank.CENTER2].SetLevelConvertGallonsToKg(fuelFillLevel.FuelTankCenter2Fill);
                    Data.FuelTanksStatus[Data.FuelTank.CENTER3].SetLevelConvertGallonsToKg(fuelFillLevel.FuelTankCenter3Fill);
                    Data.FuelTanksStatus[Data.FuelTank.EXTERNAL1].SetLevelConvertGallonsToKg(fuelFillLevel.FuelTankExternal1Fill);
                    Data.FuelTanksStatus[Data.FuelTank.EXTERNAL2].SetLevelConvertGallonsToKg(fuelFillLevel.FuelTankExternal2Fill);
                    Data.FuelTanksStatus[Data.FuelTank.LEFTAUX].SetLevelConvertGallonsToKg(fuelFillLevel.FuelTankLeftAuxFill);
                    Data.FuelTanksStatus[Data.FuelTank.LEFT].SetLevelConvertGallonsToKg(fuelFillLevel.FuelTankLeftMainFill);
                    Data.FuelTanksStatus[Data.FuelTank.LEFTTIP].SetLevelConvertGallonsToKg(fuelFillLevel.FuelTankLeftTipFill);
                    Data.FuelTanksStatus[Data.FuelTank.RIGHTAUX].SetLevelConvertGallonsToKg(fuelFillLevel.FuelTankRightAuxFill);
                    Data.FuelTanksStatus[Data.FuelTank.RIGHT].SetLevelConvertGallonsToKg(fuelFillLevel.FuelTankRightMainFill);
                    Data.FuelTanksStatus[Data.FuelTank.RIGHTTIP].SetLevelConvertGallonsToKg(fuelFillLevel.FuelTankRightTipFill);

                    break;

                case DataRequests.RequestGsxLVarStatus:
                    var gsxLVarStatus = (GsxLVarStatus)data.dwData[0];
                    // On the A220 route, a finite A220 cargo 3 request of 0.5 or more sets
                    // DoorRequest8 to 1.0. Because this happens before the struct is observed,
                    // stored or forwarded, every consumer below sees the forced value; NaN fails
                    // the finite check and leaves DoorRequest8 unchanged.
                    if (WebServer.CurrentAircraftUsesFuelRoute("inibuilds_a220_commbus") &&
                        double.IsFinite(gsxLVarStatus.A220Cargo3DoorRequest) &&
                        gsxLVarStatus.A220Cargo3DoorRequest >= 0.5)
                    {
                        gsxLVarStatus.DoorRequest8 = 1.0;
                    }
                    ObserveBbsGsxDoorHandover(gsxLVarStatus);
                    // The status, its receive time and the current identity generation (stored in
                    // _lastEldadexElectricalGeneration) are written together under the lock, so a
                    // reader can tell which aircraft generation the cached status belongs to.
                    lock (_gsxLVarStatusLock)
                    {
                        _lastEldadexElectricalGeneration = Interlocked.Read(ref _aircraftIdentityGeneration);
                        _lastGsxLVarStatus = gsxLVarStatus;
                        _lastGsxLVarStatusUtc = DateTime.UtcNow;
                    }
                    // Ten request values (requests 0 to 8 plus the A220 cargo value) and sixteen
                    // GSX door positions are passed as arrays in fixed order. The Couatl value
                    // counts as started at 0.5 or above.
                    WebServer.ObserveGsxDoorRequests(
                        [
                            gsxLVarStatus.DoorRequest0,
                            gsxLVarStatus.DoorRequest1,
                            gsxLVarStatus.DoorRequest2,
                            gsxLVarStatus.DoorRequest3,
                            gsxLVarStatus.DoorRequest4,
                            gsxLVarStatus.DoorRequest5,
                            gsxLVarStatus.DoorRequest6,
                            gsxLVarStatus.DoorRequest7,
                            gsxLVarStatus.DoorRequest8,
                            gsxLVarStatus.A220Cargo3DoorRequest
                        ],
                        [
                            gsxLVarStatus.GsxDoorPosition0,
                            gsxLVarStatus.GsxDoorPosition1,
                            gsxLVarStatus.GsxDoorPosition2,
                            gsxLVarStatus.GsxDoorPosition3,
                            gsxLVarStatus.GsxDoorPosition4,
                            gsxLVarStatus.GsxDoorPosition5,
                            gsxLVarStatus.GsxDoorPosition6,
                            gsxLVarStatus.GsxDoorPosition7,
                            gsxLVarStatus.GsxDoorPosition8,
                            gsxLVarStatus.GsxDoorPosition9,
                            gsxLVarStatus.GsxDoorPosition10,
                            gsxLVarStatus.GsxDoorPosition11,
                            gsxLVarStatus.GsxDoorPosition12,
                            gsxLVarStatus.GsxDoorPosition13,
                            gsxLVarStatus.GsxDoorPosition14,
                            gsxLVarStatus.GsxDoorPosition15
                        ],
                        gsxLVarStatus.CouatlStarted >= 0.5);
                    break;

                case DataRequests.RequestMsfs2024InteractivePoints:
                    var interactivePoints = (Msfs2024InteractivePointsData)data.dwData[0];
                    // The interactive-point reply is handed whole to
                    // StoreMsfs2024InteractivePoints, which owns how it is kept.
                    StoreMsfs2024InteractivePoints(interactivePoints);
                    break;
            }
        }

        /// <summary>
        /// Collects companion executables from three sources: fixed install paths, running
        /// processes and uninstall registry entries. Results are keyed by path case-insensitively,
        /// so one executable found by several sources ends up as one entry; which candidate is kept
        /// for a key is decided by AddLaunchpadExecutableCandidate.
        /// </summary>
        public static List<LaunchpadExecutableCandidate> ScanForLaunchpadExecutables()
        {
            var found = new Dictionary<string, LaunchpadExecutableCandidate>(StringComparer.OrdinalIgnoreCase);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            // These are fixed locations under LocalAppData and both Program Files folders. Each is
            // offered without a display name, and the helper decides whether the file is kept.
            string[] candidatePaths = new[]
            {
                Path.Combine(localAppData, "Programs", "BlueBird Simulations", "NEST", "bbs_nest.exe"),
                Path.Combine(localAppData, "vPilot", "vPilot.exe"),
                Path.Combine(localAppData, "Programs", "Volanta", "Volanta.exe"),
                Path.Combine(localAppData, "Programs", "Navigraph Simlink", "Navigraph Simlink.exe"),
                Path.Combine(localAppData, "Programs", "ELEVATEX", "ELEVATEX.exe"),
                Path.Combine(localAppData, "Programs", "ElevateX", "ElevateX.exe"),
                Path.Combine(programFiles, "FSUIPC7", "FSUIPC7.exe"),
                Path.Combine(programFilesX86, "FSUIPC7", "FSUIPC7.exe"),
                Path.Combine(programFiles, "SPAD.neXt", "SPAD.neXt.exe"),
                Path.Combine(programFilesX86, "SPAD.neXt", "SPAD.neXt.exe"),
                Path.Combine(programFiles, "MobiFlight", "MobiFlightConnector.exe"),
                Path.Combine(programFilesX86, "MobiFlight", "MobiFlightConnector.exe")
            };

            foreach (string path in candidatePaths)
            {
                AddLaunchpadExecutableCandidate(path, null, found);
            }

            // If listing processes throws, the whole process source is skipped and the registry
            // scan still runs.
            try
            {
                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        try
                        {
                            // Reading MainModule can throw for processes this one cannot inspect.
                            // The inner catch skips just that process, and the finally block
                            // disposes every Process object either way.
                            AddLaunchpadExecutableCandidate(process.MainModule?.FileName, process.ProcessName, found);
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
            catch
            {
            }

            // Per-user and machine hives are each read in the 64-bit and 32-bit registry views,
            // four passes in all; a hive without the uninstall key is skipped.
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                        using var uninstallKey = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                        if (uninstallKey is null)
                        {
                            continue;
                        }

                        foreach (string subName in uninstallKey.GetSubKeyNames())
                        {
                            // Each uninstall entry has its own try, so one unreadable entry or
                            // install folder does not stop the rest of the scan.
                            try
                            {
                                using var appKey = uninstallKey.OpenSubKey(subName);
                                string displayName = appKey?.GetValue("DisplayName")?.ToString() ?? "";
                                // Entries whose display name does not pass
                                // IsLikelyLaunchpadCompanion are skipped before any path is read;
                                // a missing name becomes an empty string.
                                if (!IsLikelyLaunchpadCompanion(displayName))
                                {
                                    continue;
                                }

                                // The DisplayIcon value is offered as a candidate path with the
                                // display name; the helper decides whether it is usable.
                                AddLaunchpadExecutableCandidate(appKey?.GetValue("DisplayIcon")?.ToString(), displayName, found);
                                string installLocation = appKey?.GetValue("InstallLocation")?.ToString() ?? "";
                                if (!string.IsNullOrWhiteSpace(installLocation) && Directory.Exists(installLocation))
                                {
                                    // Only the top level of the install folder is searched, and an
                                    // executable is added only if its own file stem also passes
                                    // the companion filter.
                                    foreach (string exe in Directory.EnumerateFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly))
                                    {
                                        string stem = Path.GetFileNameWithoutExtension(exe);
                                        if (IsLikelyLaunchpadCompanion(stem))
                                        {
                                            AddLaunchpadExecutableCandidate(exe, stem, found);
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Sorting is by name, then path, both case-insensitive, so "Volanta" comes before
            // "vPilot" because "o" sorts before "p".
            return found.Values
                .OrderBy(item => item.name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
