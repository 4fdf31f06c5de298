/*
 * Reads the latest ground-handling LVar status, which is stored elsewhere under
 * _gsxLVarStatusLock, and shapes it into anonymous status and version snapshots. It also writes
 * single LVars, and every setter ends in SetGsxWritableLVar. Public setters wrap a Core method in
 * SimOperationRecovery.Execute, and the Core methods validate input before writing.
 * ObserveBbsGsxDoorHandover receives each status read, times door requests per aircraft identity
 * generation, and turns door automation on during boarding and back off afterwards. Payload
 * planning builds per-station ratio plans from Location.PayloadStations, using either explicit
 * indices or station names, and a separate path sends passenger and cargo weights in pounds.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Win32;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// Builds a read-only view of the most recent status: whether it is available and fresh,
        /// the door request slots, the state label map, grouped named values and a raw list. Each
        /// entry is built with its LVar name next to its value.
        /// </summary>
        public static object GetGsxLVarSnapshot()
        {
            GsxLVarStatus s;
            DateTime? readAtUtc;

            // Status and timestamp are taken together under the lock so the snapshot never pairs
            // one read's values with another read's time. The rest of the method works on these
            // locals without holding the lock.
            lock (_gsxLVarStatusLock)
            {
                s = _lastGsxLVarStatus;
                readAtUtc = _lastGsxLVarStatusUtc;
            }

            // Age is null when no read has happened yet; otherwise it is rounded to two decimals,
            // e.g. 1.23456 s becomes 1.23.
            double? ageSeconds = readAtUtc.HasValue
                ? Math.Round((DateTime.UtcNow - readAtUtc.Value).TotalSeconds, 2)
                : null;

            // Available means at least one read has happened, while Fresh also needs that read to
            // be at most 5 seconds old, so an old snapshot is Available but not Fresh. StateMap
            // keys are formatted with the invariant culture so they do not depend on the machine's
            // locale.
            return new
            {
                Available         = readAtUtc.HasValue,
                Fresh             = readAtUtc.HasValue &&
                                    DateTime.UtcNow - readAtUtc.Value <= TimeSpan.FromSeconds(5),

                ReadAtUtc         = readAtUtc?.ToString("o") ?? "",
                AgeSeconds        = ageSeconds,

                DoorRequests      = new[]
                {
                    s.DoorRequest0, s.DoorRequest1, s.DoorRequest2,
                    s.DoorRequest3, s.DoorRequest4, s.DoorRequest5,
                    s.DoorRequest6, s.DoorRequest7, s.DoorRequest8,
                    s.A220Cargo3DoorRequest
                },

                StateMap = GsxServiceStateLabels.ToDictionary(
                    kvp => kvp.Key.ToString(CultureInfo.InvariantCulture),
                    kvp => kvp.Value
                ),

                Core = new
                {
                    CouatlStarted      = BuildGsxNumber("L:FSDT_GSX_COUATL_STARTED", s.CouatlStarted, "Core",
                                             s.CouatlStarted >= 0.5 ? "Couatl started" : "Couatl not started / not reporting"),
                    MenuTimeoutSeconds = BuildGsxNumber("L:FSDT_GSX_SET_MENU_TIMEOUT", s.MenuTimeoutSeconds, "Core"),
                    UiVerbosity        = BuildGsxNumber("L:FSDT_GSX_SET_UI_VERBOSITY", s.UiVerbosity, "Core")
                },

                Services = new
                {
                    Boarding           = BuildGsxServiceState("L:FSDT_GSX_BOARDING_STATE",      s.BoardingState),
                    Deboarding         = BuildGsxServiceState("L:FSDT_GSX_DEBOARDING_STATE",    s.DeboardingState),
                    Catering           = BuildGsxServiceState("L:FSDT_GSX_CATERING_STATE",      s.CateringState),
                    Refueling          = BuildGsxServiceState("L:FSDT_GSX_REFUELING_STATE",     s.RefuelingState),
                    Departure          = BuildGsxServiceState("L:FSDT_GSX_DEPARTURE_STATE",     s.DepartureState),
                    Deicing            = BuildGsxServiceState("L:FSDT_GSX_DEICING_STATE",       s.DeicingState)
                },

                Passengers = new
                {
                    Total              = BuildGsxNumber("L:FSDT_GSX_NUMPASSENGERS", s.NumPassengers, "Passengers"),
                    Boarding           = BuildGsxNumber("L:FSDT_GSX_NUMPASSENGERS_BOARDING", s.NumPassengersBoarding, "Passengers"),
                    Deboarding         = BuildGsxNumber("L:FSDT_GSX_NUMPASSENGERS_DEBOARDING", s.NumPassengersDeboarding, "Passengers"),
                    BoardingTotal      = BuildGsxNumber("L:FSDT_GSX_NUMPASSENGERS_BOARDING_TOTAL", s.NumPassengersBoardingTotal, "Passengers"),
                    DeboardingTotal    = BuildGsxNumber("L:FSDT_GSX_NUMPASSENGERS_DEBOARDING_TOTAL", s.NumPassengersDeboardingTotal, "Passengers")
                },

                Cargo = new
                {
                    BoardingActive     = BuildGsxNumber("L:FSDT_GSX_BOARDING_CARGO", s.BoardingCargo, "Cargo",
                                            s.BoardingCargo >= 0.5 ? "Cargo loading" : "Cargo loading not active"),
                    DeboardingActive   = BuildGsxNumber("L:FSDT_GSX_DEBOARDING_CARGO", s.DeboardingCargo, "Cargo",
                                            s.DeboardingCargo >= 0.5 ? "Cargo unloading" : "Cargo unloading not active"),
                    BoardingPercent    = BuildGsxNumber("L:FSDT_GSX_BOARDING_CARGO_PERCENT", s.BoardingCargoPercent, "Cargo"),
                    DeboardingPercent  = BuildGsxNumber("L:FSDT_GSX_DEBOARDING_CARGO_PERCENT", s.DeboardingCargoPercent, "Cargo")
                },

                Refueling = new
                {
                    State              = BuildGsxServiceState("L:FSDT_GSX_REFUELING_STATE", s.RefuelingState),
                    FuelHoseConnected  = BuildGsxNumber("L:FSDT_GSX_FUELHOSE_CONNECTED", s.FuelHoseConnected, "Refueling",
                                            s.FuelHoseConnected >= 0.5 ? "Fuel hose connected" : "Fuel hose not connected"),
                    FuelCounter        = BuildGsxNumber("L:FSDT_GSX_FUEL_COUNTER", s.FuelCounter, "Refueling"),
                    FuelCounterMax     = BuildGsxNumber("L:FSDT_GSX_FUEL_COUNTER_MAX", s.FuelCounterMax, "Refueling"),
                    FuelPrice          = BuildGsxNumber("L:FSDT_GSX_FUEL_PRICE", s.FuelPrice, "Refueling")
                },

                Vehicles = new
                {
                    FuelTruck                = BuildGsxVehicleState("L:FSDT_GSX_VEHICLE_FUELTRUCK_STATE", s.VehicleFuelTruckState),
                    Pushback                 = BuildGsxVehicleState("L:FSDT_GSX_VEHICLE_PUSHBACK_STATE", s.VehiclePushbackState),
                    Catering                 = BuildGsxVehicleState("L:FSDT_GSX_VEHICLE_CATERING_STATE", s.VehicleCateringState),
                    PassengerStairsFront     = BuildGsxVehicleState("L:FSDT_GSX_VEHICLE_PASSENGERSTAIRSFRONT_STATE", s.VehiclePassengerStairsFrontState),
                    PassengerStairsMiddle    = BuildGsxVehicleState("L:FSDT_GSX_VEHICLE_PASSENGERSTAIRSMIDDLE_STATE", s.VehiclePassengerStairsMiddleState),
                    PassengerStairsRear      = BuildGsxVehicleState("L:FSDT_GSX_VEHICLE_PASSENGERSTAIRSREAR_STATE", s.VehiclePassengerStairsRearState),
                    BaggageLoaderFront       = BuildGsxVehicleState("L:FSDT_GSX_VEHICLE_BAGGAGELOADERFRONT_STATE", s.VehicleBaggageLoaderFrontState),
                    BaggageLoaderRear        = BuildGsxVehicleState("L:FSDT_GSX_VEHICLE_BAGGAGELOADERREAR_STATE", s.VehicleBaggageLoaderRearState),
                    BaggageLoaderMain        = BuildGsxVehicleState("L:FSDT_GSX_VEHICLE_BAGGAGELOADERMAIN_STATE", s.VehicleBaggageLoaderMainState)
                },

                Raw = BuildGsxRawLVarList(s)
            };
        }

        /// <summary>
        /// Accepts a version part only when it is finite, within 0..int.MaxValue and within 0.001
        /// of a whole number. For example, 2.9995 rounds to 3 and passes, 3.4 rounds to 3 but
        /// differs by 0.4 and fails, and NaN or -1 fail with value left at 0.
        /// </summary>
        private static bool TryGetGsxVersionComponent(double raw, out int value)
        {
            value = 0;
            if (!double.IsFinite(raw) || raw < 0 || raw > int.MaxValue)
            {
                return false;
            }

            // Away-from-zero rounding turns 2.5 into 3 rather than 2, though such a value then
            // fails the 0.001 check below.
            var rounded = (int)Math.Round(raw, MidpointRounding.AwayFromZero);
            if (Math.Abs(raw - rounded) > 0.001)
            {
                return false;
            }

            value = rounded;
            return true;
        }

        /// <summary>
        /// Reports the add-on version only when the reading is live and all three parts are whole
        /// numbers. Otherwise Value and the parts are null, so the client never gets a partial or
        /// stale version.
        /// </summary>
        public static object GetGsxVersionSnapshot()
        {
            // The whole snapshot is built under the lock, so the version parts and ReadAtUtc come
            // from the same read.
            lock (_gsxLVarStatusLock)
            {
                // Live requires the status data definition to be registered and a read no older
                // than 5 seconds.
                var live = _gsxLVarStatusDefinitionReady
                    && _lastGsxLVarStatusUtc.HasValue
                    && DateTime.UtcNow - _lastGsxLVarStatusUtc.Value <= TimeSpan.FromSeconds(5);

                var major = 0;
                var minor = 0;
                var build = 0;
                // The && chain stops at the first failure, which can leave later out values at 0,
                // but they are only used when validVersion is true. A major part of 0 counts as no
                // version, so an all-zero reading gives Available false.
                var validVersion = live
                    && TryGetGsxVersionComponent(_lastGsxLVarStatus.VersionMajor, out major)
                    && major > 0
                    && TryGetGsxVersionComponent(_lastGsxLVarStatus.VersionMinor, out minor)
                    && TryGetGsxVersionComponent(_lastGsxLVarStatus.VersionBuild, out build);

                return new
                {
                    Available = validVersion,
                    Fresh = live,
                    Value = validVersion ? $"{major}.{minor}.{build}" : null,
                    Major = validVersion ? (int?)major : null,
                    Minor = validVersion ? (int?)minor : null,
                    Build = validVersion ? (int?)build : null,
                    ReadAtUtc = _lastGsxLVarStatusUtc?.ToString("o") ?? ""
                };
            }
        }

        /// <summary>
        /// Public entry points like this one route the write through SimOperationRecovery.Execute;
        /// the matching Core method holds the validation and the write.
        /// </summary>
        public static void SetGsxPassengerCount(int passengerCount)
        {
            SimOperationRecovery.Execute(() => SetGsxPassengerCountCore(passengerCount));
        }

        public static void SetGsxPassengerCountCore(int passengerCount)
        {
            // Zero is allowed and written as is; only negative counts are rejected, before
            // anything reaches the simulator.
            if (passengerCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(passengerCount));
            }

            SetGsxWritableLVar("L:FSDT_GSX_NUMPASSENGERS", passengerCount);

            Console.WriteLine($"[GSX] L:FSDT_GSX_NUMPASSENGERS set to {passengerCount}");
            Log.WriteLog($"[GSX] L:FSDT_GSX_NUMPASSENGERS set to {passengerCount}");
        }

        public static void SetGsxSimBriefFuelTarget(double targetFuelValue, string targetFuelUnits)
        {
            SimOperationRecovery.Execute(() => SetGsxSimBriefFuelTargetCore(targetFuelValue, targetFuelUnits));
        }

        /// <summary>
        /// Only the numeric target is written to the simulator. The units are normalised and
        /// checked so that an unknown unit fails the call early, and the log line states which unit
        /// was meant.
        /// </summary>
        public static void SetGsxSimBriefFuelTargetCore(double targetFuelValue, string targetFuelUnits)
        {
            if (!double.IsFinite(targetFuelValue) || targetFuelValue < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(targetFuelValue));
            }

            // Null units become an empty string and fail the check below. " kgs " becomes "KG" and
            // "lb" becomes "LBS", while anything else, such as "T", throws.
            var units = (targetFuelUnits ?? "").Trim().ToUpperInvariant();
            if (units == "KGS")
            {
                units = "KG";
            }

            if (units == "LB")
            {
                units = "LBS";
            }

            if (units != "KG" && units != "LBS")
            {
                throw new ArgumentOutOfRangeException(nameof(targetFuelUnits));
            }

            SetGsxWritableLVar("L:FSDT_GSX_SIMBRIEF_FUEL", targetFuelValue);

            var message = $"[GSX Fuel] L:FSDT_GSX_SIMBRIEF_FUEL set to {targetFuelValue:0.###} {units} "
                        + "before custom refuelling.";
            Console.WriteLine(message);
            Log.WriteLog(message);
        }

        /// <summary>
        /// The released flag only counts for the aircraft it was set for. Once the aircraft
        /// identity generation moves on, this returns false even though the flag itself has not
        /// been cleared yet.
        /// </summary>
        private static bool BbsGsxDoorsReleased()
        {
            lock (_bbsGsxHandoverLock)
            {
                return _bbsGsxDoorsReleased
                    && _bbsGsxHandoverGeneration == Interlocked.Read(in _aircraftIdentityGeneration);
            }
        }

        /// <summary>
        /// Called with each status read. During boarding on a matching aircraft it times every door
        /// request slot. Once a slot has stayed requested for 10 seconds, it sets door automation
        /// to 1; when boarding leaves states 4 and 5, it sets door automation back to 0.
        /// </summary>
        private static void ObserveBbsGsxDoorHandover(GsxLVarStatus status)
        {
            // Computed before taking the lock. Every condition must hold, including the current
            // aircraft using the "bbs_757_toggle" door route; otherwise all request timers are
            // reset below.
            var boardingActive = SimOperationDataReady
                && Location.Connected
                && Location.OnGround
                && status.CouatlStarted >= 0.5
                && WebServer.CurrentAircraftUsesDoorRoute("bbs_757_toggle");

            lock (_bbsGsxHandoverLock)
            {
                var generation = Interlocked.Read(in _aircraftIdentityGeneration);
                // A new aircraft identity starts from a clean state: timers are zeroed and the
                // released flag is dropped, without writing anything to the simulator.
                if (_bbsGsxHandoverGeneration != generation)
                {
                    Array.Clear(_bbsGsxDoorRequestSince, 0, _bbsGsxDoorRequestSince.Length);
                    _bbsGsxDoorsReleased = false;
                    _bbsGsxHandoverGeneration = generation;
                }

                // Leaving the ground or losing the connection clears the timers but keeps the
                // released flag, so door automation is not written back on this path.
                if (!boardingActive)
                {
                    Array.Clear(_bbsGsxDoorRequestSince, 0, _bbsGsxDoorRequestSince.Length);
                    return;
                }

                // The state arrives as a double; rounding away from zero maps 3.6 to 4 and 4.5 to
                // 5 before comparing.
                var serviceState = (int)Math.Round(status.BoardingState, MidpointRounding.AwayFromZero);

                // Outside states 4 and 5 the timers are cleared and, if doors were handed over,
                // automation is set back to 0. The flag is cleared only after a successful write,
                // so a failed restore is tried again on the next status read.
                if (serviceState != 4 && serviceState != 5)
                {
                    Array.Clear(_bbsGsxDoorRequestSince, 0, _bbsGsxDoorRequestSince.Length);
                    if (_bbsGsxDoorsReleased)
                    {
                        try
                        {
                            SetGsxWritableLVar("L:FSDT_GSX_AUTOMATION_DOORS", 0);
                            _bbsGsxDoorsReleased = false;
                            Log.WriteLog(
                                "[BlueBird GSX Doors] Boarding ended; restored lanroNor door control (AUTOMATION_DOORS=0).");
                        }
                        catch (Exception e)
                        {
                            Log.WriteLog(
                                "[BlueBird GSX Doors] Could not restore door control: " + e.Message);
                        }
                    }
                    return;
                }

                // Once doors are released, no slot is timed until boarding ends or the aircraft
                // changes.
                if (_bbsGsxDoorsReleased)
                {
                    return;
                }

                // Only the nine numbered slots take part; the separate cargo door request shown in
                // the snapshot is not timed here.
                var requests = new[]
                {
                    status.DoorRequest0, status.DoorRequest1, status.DoorRequest2,
                    status.DoorRequest3, status.DoorRequest4, status.DoorRequest5,
                    status.DoorRequest6, status.DoorRequest7, status.DoorRequest8
                };

                // TickCount64 gives monotonic milliseconds, so wall-clock changes do not affect
                // the timers. A stored 0 means the slot is not currently requested.
                var requestTimeMs = Environment.TickCount64;
                for (var index = 0; index < requests.Length; index++)
                {
                    // A non-finite value or one below 0.5 counts as no request and restarts that
                    // slot's timer.
                    if (!double.IsFinite(requests[index]) || requests[index] < 0.5)
                    {
                        _bbsGsxDoorRequestSince[index] = 0;
                        continue;
                    }

                    // For example, slot 2 first seen at 50_000 ms stores 50_000. At 59_999 ms the
                    // difference is 9_999 and it keeps waiting; at 60_000 ms it reaches 10_000 and
                    // the handover is attempted.
                    if (_bbsGsxDoorRequestSince[index] == 0)
                    {
                        _bbsGsxDoorRequestSince[index] = requestTimeMs;
                    }

                    // Slots under the limit are skipped, so whichever slot reaches 10_000 ms first
                    // triggers the handover.
                    if (requestTimeMs - _bbsGsxDoorRequestSince[index] < 10_000)
                    {
                        continue;
                    }

                    // Only one handover attempt is made per call. The return below leaves the loop
                    // after the first slot at the limit, whether the write succeeded or threw.
                    try
                    {
                        // Once the flag is set, later calls return early and BbsGsxDoorsReleased
                        // reports true for this aircraft.
                        SetGsxWritableLVar("L:FSDT_GSX_AUTOMATION_DOORS", 1);
                        _bbsGsxDoorsReleased = true;
                        Log.WriteLog(
                            $"[BlueBird GSX Doors] Request slot {index} still active after 30s. "
                            + "Released door control to GSX (AUTOMATION_DOORS=1); lanroNor GSX door "
                            + "commands suspended until boarding ends.");
                    }
                    catch (Exception e)
                    {
                        // Avoid tight retry but allow a later retry.
                        _bbsGsxDoorRequestSince[index] = requestTimeMs;
                        Log.WriteLog("[BlueBird GSX Doors] Handover failed: " + e.Message);
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Sets door, fuel, payload and ground-equipment automation and the loaders-stay setting to
        /// 0, in that order.
        /// </summary>
        public static void DisableGsxAircraftAutomationForOrder()
        {
            SimOperationRecovery.Execute(DisableGsxAircraftAutomationForOrderCore);
        }

        public static void DisableGsxAircraftAutomationForOrderCore()
        {
            // The door write and the handover reset happen under both locks, so they cannot
            // interleave with ObserveBbsGsxDoorHandover. The generation is set to the current one
            // so the next observation does not treat the aircraft as new and clear state again.
            lock (_simConnectLifecycleLock)
            {
                lock (_bbsGsxHandoverLock)
                {
                    SetGsxWritableLVar("L:FSDT_GSX_AUTOMATION_DOORS", 0);
                    _bbsGsxDoorsReleased = false;
                    _bbsGsxHandoverGeneration = Interlocked.Read(in _aircraftIdentityGeneration);
                    Array.Clear(_bbsGsxDoorRequestSince, 0, _bbsGsxDoorRequestSince.Length);
                }
            }
            // The remaining flags are written one at a time outside the handover lock, and each
            // call takes the SimConnect lock itself. An exception part-way leaves the earlier
            // flags already written.
            SetGsxWritableLVar("L:FSDT_GSX_AUTOMATION_FUEL", 0);
            SetGsxWritableLVar("L:FSDT_GSX_AUTOMATION_PAYLOAD", 0);
            SetGsxWritableLVar("L:FSDT_GSX_AUTOMATION_GROUND_EQUIP", 0);
            SetGsxWritableLVar("L:FSDT_GSX_SET_LOADERS_STAY_UNTIL_DEPARTURE", 0);

            Console.WriteLine("[GSX Order] Sent automation flags: " +
                              "DOORS=0, FUEL=0, PAYLOAD=0, GROUND_EQUIP=0, LOADERS_STAY_UNTIL_DEPARTURE=0");
            Log.WriteLog("[GSX Order] Sent automation flags: " +
                         "DOORS=0, FUEL=0, PAYLOAD=0, GROUND_EQUIP=0, LOADERS_STAY_UNTIL_DEPARTURE=0");
        }

        public static void SetGsxPayloadAutomationEnabled(bool enabled)
        {
            SimOperationRecovery.Execute(() => SetGsxPayloadAutomationEnabledCore(enabled));
        }

        public static void SetGsxPayloadAutomationEnabledCore(bool enabled)
        {
            // true writes 1.0 and false writes 0.0; no copy of the setting is kept in this
            // process.
            SetGsxWritableLVar("L:FSDT_GSX_AUTOMATION_PAYLOAD", enabled ? 1.0 : 0.0);

            Console.WriteLine("[GSX] Payload automation " + (enabled ? "enabled" : "disabled"));
            Log.WriteLog("[GSX] Payload automation " + (enabled ? "enabled" : "disabled"));
        }

        public static void SetGsxRemoteControlEnabled(bool enabled)
        {
            // These simple toggles write 1 or 0 through SimOperationRecovery.Execute without a
            // separate Core method, then log the requested state.
            SimOperationRecovery.Execute(
                () => SetGsxWritableLVar("L:FSDT_GSX_SET_REMOTECONTROL", enabled ? 1.0 : 0.0));
            var message = "[GSX Order] eBrief remote control " + (enabled ? "enabled" : "released");
            Console.WriteLine(message);
            Log.WriteLog(message);
        }

        public static void SetGsxAutoStairsEnabled(bool enabled)
        {
            SimOperationRecovery.Execute(() =>
                SetGsxWritableLVar("L:FSDT_GSX_SET_AUTO_STAIRS", enabled ? 1.0 : 0.0));
            var message = "[GSX Order] GSX automatic stairs control " + (enabled ? "enabled" : "released");
            Console.WriteLine(message);
            Log.WriteLog(message);
        }

        public static void SetGsxMultipleTripsForcedOff(bool forcedOff)
        {
            // Forced off writes -1, and releasing writes 0 rather than any earlier value of the
            // setting.
            SimOperationRecovery.Execute(() =>
                SetGsxWritableLVar("L:FSDT_GSX_SET_MULTIPLE_TRIPS", forcedOff ? -1 : 0));
            var message = forcedOff
                ? "[GSX Fuel] Forced Multiple Trips off (SET_MULTIPLE_TRIPS=-1)"
                : "[GSX Fuel] Released Multiple Trips override (SET_MULTIPLE_TRIPS=0)";
            Console.WriteLine(message);
            Log.WriteLog(message);
        }

        public static void SetGsxRefuelingMinimumTimeSeconds(double seconds)
        {
            // The value is clamped before the write: 0.5 becomes 1, 5000 becomes 3600, and 90 is
            // sent unchanged. The log shows the clamped value rounded to whole seconds.
            var safeSeconds = Math.Clamp(seconds, 1.0, 3600.0);
            SimOperationRecovery.Execute(() =>
                SetGsxWritableLVar("L:FSDT_GSX_SET_REFUELING_TIME_MIN", safeSeconds));
            var message = $"[GSX Fuel] Set minimum refuelling time to {safeSeconds:F0} seconds";
            Console.WriteLine(message);
            Log.WriteLog(message);
        }

        /// <summary>
        /// Writes a caller-chosen LVar, but only a non-blank name starting with "L:" (in any case)
        /// and a finite value are accepted; anything else throws before the simulator is touched.
        /// </summary>
        internal static void SetGroundEquipmentLVar(string lvarName, double value)
        {
            if (string.IsNullOrWhiteSpace(lvarName)
                || !lvarName.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                || !double.IsFinite(value))
            {
                throw new InvalidOperationException("Invalid ground equipment LVAR or value.");
            }
            SetGsxWritableLVar(lvarName, value);
        }

        /// <summary>
        /// Every write reuses the single GsxNumPassengersSet data definition. The definition is
        /// cleared, redefined as the given LVar in "number" units as a 64-bit float, registered for
        /// double and then set on the user aircraft. The outer lock keeps _simConnect stable during
        /// the write; the inner lock stops two writers from redefining the shared definition at
        /// once.
        /// </summary>
        private static void SetGsxWritableLVar(string lvarName, double value)
        {
            lock (_simConnectLifecycleLock)
            {
                // Read once into a local, so the null check and the calls use the same instance.
                // With no connection the call throws; the write is not queued.
                var simConnect = _simConnect;
                if (simConnect is null)
                {
                    throw new InvalidOperationException("SimConnect is not connected.");
                }

                lock (_gsxLVarSetLock)
                {
                    simConnect.ClearDataDefinition(Definitions.GsxNumPassengersSet);
                    simConnect.AddToDataDefinition(
                        Definitions.GsxNumPassengersSet,
                        lvarName,
                        "number",
                        SIMCONNECT_DATATYPE.FLOAT64,
                        0.0f,
                        SimConnect.SIMCONNECT_UNUSED);
                    simConnect.RegisterDataDefineStruct<double>(Definitions.GsxNumPassengersSet);
                    simConnect.SetDataOnSimObject(
                        Definitions.GsxNumPassengersSet,
                        SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                        value);
                }
            }
        }

        public static PayloadWeightSnapshot GetPayloadWeightSnapshot()
        {
            // Returns the latest published snapshot reference without locking; Volatile.Read keeps
            // the read from being served from a stale cached value.
            return Volatile.Read(ref _payloadWeightSnapshot);
        }

        private static bool PayloadStationNameContainsAny(string? name, params string[] terms)
        {
            // Lower-cases the name and turns each run of characters other than letters and digits
            // into one space. It then looks for a term as a whole word, optionally followed by
            // digits. "Pax_Row12" becomes "pax row12" and matches both "pax" and "row". "copilot"
            // does not match "pilot", because a term must start the name or follow a space, so
            // callers list both.
            var normalised = Regex.Replace((name ?? "").ToLowerInvariant(), @"[^a-z0-9]+", " ");
            return terms.Any(term =>
                Regex.IsMatch(normalised, @"(^|\s)" + Regex.Escape(term) + @"([0-9]*)(\s|$)"));
        }

        /// <summary>
        /// Splits target passenger and cargo weight across stations 1 to 24, giving every station
        /// in a group an equal share of that group's weight. Stations come from the explicit index
        /// lists when either list is given, and from station names otherwise.
        /// </summary>
        public static PayloadLoadPlan CapturePassengerCargoPayloadLoadPlan(
            double targetPassengerKg,
            double targetCargoKg,
            IReadOnlyCollection<int>? explicitPassengerStationIndices = null,
            IReadOnlyCollection<int>? explicitCargoStationIndices = null)
        {
            if (!double.IsFinite(targetPassengerKg) || targetPassengerKg < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(targetPassengerKg));
            }

            if (!double.IsFinite(targetCargoKg) || targetCargoKg < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(targetCargoKg));
            }

            var payload = Location.PayloadStations;
            // Stations outside 1..24 are ignored and the rest are sorted by index, so plans and
            // logs list stations in index order. A null station list counts as empty.
            var ordered = payload?
                .Where(x => x.Index >= 1 && x.Index <= 24)
                .OrderBy(x => x.Index)
                .ToList() ?? new List<PayloadStationInfo>();

            if (ordered.Count == 0)
            {
                throw new InvalidOperationException(
                    "The aircraft did not report any writable payload stations.");
            }

            // Duplicate indices collapse in the sets, and an index present in both sets is
            // rejected before any mapping is built.
            var explicitPassenger = (explicitPassengerStationIndices ?? Array.Empty<int>()).ToHashSet();
            var explicitCargo = (explicitCargoStationIndices ?? Array.Empty<int>()).ToHashSet();
            if (explicitPassenger.Overlaps(explicitCargo))
            {
                throw new InvalidOperationException(
                    "The explicit payload mapping assigns the same station to both passengers and cargo.");
            }

            // If either list has entries, names are not used at all. A group with no explicit list
            // gets no stations, and explicit indices the aircraft did not report are left out.
            var usesExplicitStations = explicitPassenger.Count > 0 || explicitCargo.Count > 0;
            List<PayloadStationInfo> passengerStations;
            List<PayloadStationInfo> cargoStations;
            if (usesExplicitStations)
            {
                passengerStations = ordered.Where(x => explicitPassenger.Contains(x.Index)).ToList();
                cargoStations = ordered.Where(x => explicitCargo.Contains(x.Index)).ToList();
            }
            else
            {
                passengerStations = new List<PayloadStationInfo>();
                cargoStations = new List<PayloadStationInfo>();
                // Crew stations are skipped first. Of the rest, a name matching both passenger and
                // cargo terms, such as "Pax Bags", or matching neither gets no weight.
                foreach (var station in ordered)
                {
                    var name = station.Name ?? "";
                    if (PayloadStationNameContainsAny(
                            name, "pilot", "copilot", "co pilot", "crew", "flightdeck", "flight deck"))
                    {
                        continue;
                    }

                    var isPassenger = PayloadStationNameContainsAny(
                        name, "pax", "passenger", "passengers", "cabin", "seat", "seats",
                        "row", "first class", "business class", "economy class");
                    var isCargo = PayloadStationNameContainsAny(
                        name, "cargo", "baggage", "bag", "bags", "freight", "hold", "luggage");

                    if (isPassenger && !isCargo)
                    {
                        passengerStations.Add(station);
                    }
                    else if (isCargo && !isPassenger)
                    {
                        cargoStations.Add(station);
                    }
                }
            }

            // Each station in a group gets ratio 1/count, so three passenger stations get 0.333
            // each. An empty group yields an empty list without dividing.
            List<PayloadLoadStation> BuildLoadStations(List<PayloadStationInfo> source)
            {
                return source
                    .Select(x => new PayloadLoadStation
                    {
                        Index = x.Index,
                        Name = x.Name ?? $"Station {x.Index}",
                        Ratio = 1.0 / source.Count
                    })
                    .ToList();
            }

            // An empty group is only an error when it has weight to place; a group with target 0
            // may be empty, but at least one group must have stations.
            if (passengerStations.Count == 0 && targetPassengerKg > 0)
            {
                throw new InvalidOperationException(
                    "No unambiguous passenger payload stations were found; "
                    + "passenger weights were left unchanged.");
            }
            if (cargoStations.Count == 0 && targetCargoKg > 0)
            {
                throw new InvalidOperationException(
                    "No unambiguous cargo payload stations were found; "
                    + "cargo weights were left unchanged.");
            }
            if (passengerStations.Count == 0 && cargoStations.Count == 0)
            {
                throw new InvalidOperationException(
                    "No unambiguous passenger or cargo payload stations were found; "
                    + "payload weights were left unchanged.");
            }

            var passengerLoadStations = BuildLoadStations(passengerStations);
            var cargoLoadStations = BuildLoadStations(cargoStations);
            Console.WriteLine(
                $"[PayloadFallback] {(usesExplicitStations ? "Explicit" : "MSFS station-name")} mapping: "
                + $"pax=[{string.Join(",", passengerLoadStations.Select(x => x.Index))}], "
                + $"cargo=[{string.Join(",", cargoLoadStations.Select(x => x.Index))}].");

            // Stations is left unset on this plan. The per-group lists and
            // UsesPassengerCargoStations mark it as a split plan, and the total is the sum of both
            // targets.
            return new PayloadLoadPlan
            {
                TargetPayloadKg = targetPassengerKg + targetCargoKg,
                TargetPassengerKg = targetPassengerKg,
                TargetCargoKg = targetCargoKg,
                PassengerStations = passengerLoadStations,
                CargoStations = cargoLoadStations,
                UsesPassengerCargoStations = true
            };
        }

        /// <summary>
        /// Spreads one total payload evenly over every reported station from 1 to 24, with no
        /// passenger, cargo or crew distinction; five stations get ratio 0.2 each.
        /// </summary>
        public static PayloadLoadPlan CapturePayloadLoadPlan(double targetPayloadKg)
        {
            if (!double.IsFinite(targetPayloadKg) || targetPayloadKg < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(targetPayloadKg));
            }

            var payload = Location.PayloadStations;
            var ordered = payload?
                .Where(x => x.Index >= 1 && x.Index <= 24)
                .OrderBy(x => x.Index)
                .ToList();

            // A null station list and an empty one both end in the same exception.
            if (ordered is null || ordered.Count == 0)
            {
                throw new InvalidOperationException(
                    "The aircraft did not report any writable payload stations.");
            }

            var equalRatio = 1.0 / ordered.Count;
            return new PayloadLoadPlan
            {
                TargetPayloadKg = targetPayloadKg,
                Stations = ordered.Select(x => new PayloadLoadStation
                {
                    Index = x.Index,
                    Name = x.Name ?? $"Station {x.Index}",
                    Ratio = equalRatio
                }).ToList()
            };
        }

        public static void SetBbs757PayloadWeightsKg(double passengerWeightKg, double cargoWeightKg)
        {
            SimOperationRecovery.Execute(() => SetBbs757PayloadWeightsKgCore(passengerWeightKg, cargoWeightKg));
        }

        /// <summary>
        /// Converts both weights to pounds with KgToLb and writes them to two aircraft-specific
        /// payload LVars. The finite check on each product rejects values so large that the
        /// conversion overflows to infinity.
        /// </summary>
        public static void SetBbs757PayloadWeightsKgCore(double passengerWeightKg, double cargoWeightKg)
        {
            if (!double.IsFinite(passengerWeightKg) || passengerWeightKg < 0
                || !double.IsFinite(passengerWeightKg * KgToLb))
            {
                throw new ArgumentOutOfRangeException(nameof(passengerWeightKg));
            }

            if (!double.IsFinite(cargoWeightKg) || cargoWeightKg < 0
                || !double.IsFinite(cargoWeightKg * KgToLb))
            {
                throw new ArgumentOutOfRangeException(nameof(cargoWeightKg));
            }

            // Both writes happen under _bbs757PayloadLVarLock, so two callers cannot interleave
            // their passenger and cargo values. The connection check fails the call before either
            // write.
            lock (_bbs757PayloadLVarLock)
            {
                if (_simConnect is null)
                {
                    throw new InvalidOperationException("SimConnect is not connected.");
                }

                SetBbs757PayloadLVarLocked(
                    "L:BBS_LANRONOR_SET_PAX_WEIGHT_LBS",
                    passengerWeightKg * KgToLb);
                SetBbs757PayloadLVarLocked(
                    "L:BBS_LANRONOR_SET_CARGO_WEIGHT_LBS",
                    cargoWeightKg * KgToLb);
            }

            // Logged only after both writes have returned without throwing.
            Log.WriteLog(
                $"[BlueBird 757 Payload] Sent pax={passengerWeightKg:F1}kg, " +
                $"cargo={cargoWeightKg:F1}kg as pounds.");
        }
    }
}
