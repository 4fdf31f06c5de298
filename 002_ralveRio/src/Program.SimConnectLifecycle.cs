/*
 * Opens, rebuilds and tears down the single SimConnect session, and reads from a shared cache of
 * ground-service and aircraft values without changing it. ConnectToSimulator always disposes any
 * earlier session before it builds a new one. Every failure path and every disconnect goes through
 * DisposeSimConnect_NoLock. That method clears the readiness flags and the status timestamp, so
 * every getter here returns null until a new session reports again. The getters read the cached
 * _lastGsxLVarStatus under _gsxLVarStatusLock and accept it only when the definition is ready and
 * the last update is at most five seconds old. The scenery snapshot getter hands out a deep copy
 * under its own lock.
 */
using System;
using System.Text.Json;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using PdfSharp.Fonts;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Web;
using DiscordRPC;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Principal;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using Microsoft.Win32;


namespace ralveRio
{
    partial class Program
	{
        /// <summary>
        /// Builds a full copy of the cached scenery scan while holding _installedSceneryLock.
        /// Callers can then read or change the result freely without the lock, and a rescan cannot
        /// change an object a caller already holds. Every list and dictionary is rebuilt rather
        /// than shared. A null CommunityPaths or SourceSim becomes an empty list, so callers never
        /// see null there.
        /// </summary>
        public static InstalledScenerySnapshot GetInstalledSceneriesSnapshot()
        {
            lock (_installedSceneryLock)
            {

                // Scalar fields are copied as they are. Only the collections need new instances,
                // so nothing mutable is shared with the cached snapshot.
                return new InstalledScenerySnapshot
                {
                    Success = _installedScenerySnapshot.Success,
                    ScanSkipped = _installedScenerySnapshot.ScanSkipped,
                    Reason = _installedScenerySnapshot.Reason,
                    ScannedAtUtc = _installedScenerySnapshot.ScannedAtUtc,
                    UserCfgPath = _installedScenerySnapshot.UserCfgPath,
                    InstalledPackagesPath = _installedScenerySnapshot.InstalledPackagesPath,
                    CommunityPath = _installedScenerySnapshot.CommunityPath,

                    CommunityPaths = _installedScenerySnapshot.CommunityPaths?.ToList()
                                     ?? new List<string>(),

                    Count = _installedScenerySnapshot.Count,

                    SimDirectories = CloneSimDirectories(
                        _installedScenerySnapshot.SimDirectories
                    ),

                    Items = _installedScenerySnapshot.Items.Select(x => new InstalledSceneryInfo
                    {
                        FolderName = x.FolderName,
                        PackageName = x.PackageName,
                        Title = x.Title,
                        Creator = x.Creator,
                        Version = x.Version,
                        ContentType = x.ContentType,
                        PackagePath = x.PackagePath,
                        HasManifestJson = x.HasManifestJson,
                        HasLayoutJson = x.HasLayoutJson,
                        SourceFolderName = x.SourceFolderName,
                        SourceCommunityPath = x.SourceCommunityPath,

                        SourceType = x.SourceType,
                        SourceSim = x.SourceSim?.ToList() ?? new List<string>(),

                        FoundInMsfs2020 = x.FoundInMsfs2020,
                        FoundInMsfs2024 = x.FoundInMsfs2024,

                        DetectedAirports = x.DetectedAirports.ToDictionary(
                            kvp => kvp.Key,
                            kvp => new DetectedAirportInfo
                            {
                                Icao = kvp.Value.Icao,
                                ConfirmedIata = kvp.Value.ConfirmedIata,
                                Name = kvp.Value.Name,
                                Latitude = kvp.Value.Latitude,
                                Longitude = kvp.Value.Longitude,
                                CoordinatesConfirmed = kvp.Value.CoordinatesConfirmed,
                                CoordinateSource = kvp.Value.CoordinateSource
                            },
                            StringComparer.OrdinalIgnoreCase
                        )
                    }).ToList()
                };
            }
        }


        /// <summary>
        /// Returns true only after the native session is open, its handlers are attached and every
        /// setup step has run. Any exception thrown during setup is logged, the half-built session
        /// is torn down through DisconnectFromSimulator, and false is returned.
        /// </summary>
        private static bool ConnectToSimulator()
		{
            // A disabled component returns false before the attempt counter moves, so disabled
            // runs never show up as failed attempts.
            if (IsDiagnosticComponentDisabled("simconnect"))
            {
                return false;
            }

            // Counted before the try, so attempts minus successes gives the number of failed
            // connects.
            IncrementNetworkDiagnosticCounter(ref _diagnosticSimConnectAttempts);

            try
			{
                // Holding the lifecycle lock keeps a concurrent disconnect from disposing the
                // session while it is half built.
                lock (_simConnectLifecycleLock)
                {
                    // Drops any previous session first, so at most one native connection and one
                    // set of event subscriptions exist at a time.
                    DisposeSimConnect_NoLock();

                    // No window handle, user event id or wait handle is passed here, so none of
                    // those notification paths is set up by this call.
                    _simConnect = new SimConnect(
                        "lanronorConnector",
                        IntPtr.Zero,
                        0u,
                        null,
                        SimConnect.SIMCONNECT_OPEN_CONFIGINDEX_LOCAL);

                    // A zero value marks that no aircraft callback has arrived yet in the new
                    // session. The session number goes up by one on each connect so that log lines
                    // can be matched to a session.
                    Interlocked.Exchange(ref _simConnectLastAircraftCallbackTicks, 0L);
                    long diagnosticSessionNumber = Interlocked.Increment(ref _simConnectSessionNumber);
                    WriteSimConnectDiagnostic($"NATIVE SESSION CREATED; session={diagnosticSessionNumber}");

                    // Open and quit handlers are attached before the data setup calls, so those
                    // events reach this code.
                    _simConnect.OnRecvOpen += SimConnect_OnRecvOpen;
                    _simConnect.OnRecvQuit += SimConnect_OnRecvQuit;

                    // The three setup calls run against the new _simConnect. If any of them
                    // throws, the catch blocks below dispose the session.
                    SetupSimconnectData();
                    SetupAirportParkingFacilityData();
                    SetupNativeJetwayData();

                    // This check only picks the console message. The remote API client is started
                    // below in both branches.
                    if (ShouldLaunchGsxOnStartup())
                    {
                        Console.WriteLine("GSX Remote auto-connect enabled for logged-in user. Using Couatl Remote API v2.");
                    }
                    else
                    {
                        Console.WriteLine(
                            "GSX Remote auto-launch disabled for logged-in user. " +
                            "Couatl Remote API v2 remains available on demand.");
                    }

                    StartGsxRemoteApiV2Client();
                    // The success counter moves only after every setup step has returned without
                    // throwing.
                    IncrementNetworkDiagnosticCounter(ref _diagnosticSimConnectSuccesses);
                    return true;
                }
            }
            catch (COMException comEx)
            {
                WriteSimConnectDiagnostic("CONNECT COM FAILURE; " + DescribeSimConnectException(comEx));
                // The exception has already left the lock block, so DisconnectFromSimulator can
                // take the lifecycle lock itself and dispose whatever part of the session was
                // created.
                DisconnectFromSimulator();
                return false;
            }
            catch (Exception ex)
            {
                WriteSimConnectDiagnostic("CONNECT SETUP FAILURE; " + DescribeSimConnectException(ex));
                DisconnectFromSimulator();
                return false;
            }
        }

        /// <summary>
        /// Clears the shared connection flags first, then disposes the native session under the
        /// lifecycle lock. Calling it with no open session still resets the flags and the aircraft
        /// identity.
        /// </summary>
        private static void DisconnectFromSimulator()
        {
            // Clearing the ready-session reference before the flags means no caller sees a ready
            // session once the flags say disconnected.
            Volatile.Write(ref _simOperationReadySession, null);
            Location.Connected = false;
            Data.IsConnected = false;
            Data.IsRunning = false;
            lock (_simConnectLifecycleLock)
            {
                DisposeSimConnect_NoLock();
            }

        }

        /// <summary>
        /// The caller must hold _simConnectLifecycleLock, and both callers shown here do. Aircraft
        /// identity is reset on every call, even when no connection exists, and the early return
        /// skips only the native teardown.
        /// </summary>
        private static void DisposeSimConnect_NoLock()
        {
            Volatile.Write(ref _simOperationReadySession, null);
            ResetAircraftIdentity(false, nameof(DisposeSimConnect_NoLock));

            // Interlocked.Exchange takes the connection out and nulls the field in one step, so
            // only one caller ever gets a given instance to dispose.
            SimConnect connection = Interlocked.Exchange(ref _simConnect, null);
            if (connection is null)
            {
                return;
            }

            WriteSimConnectDiagnostic(
                $"DISPOSING NATIVE SESSION; session={Volatile.Read(ref _simConnectSessionNumber)}; " +
                $"connected={Data.IsConnected}; running={Data.IsRunning}");

            // Each handler is removed inside its own try, so a failure on one removal does not
            // stop the others or the dispose below.
            try { connection.OnRecvOpen -= SimConnect_OnRecvOpen; }
            catch { }

            try { connection.OnRecvQuit -= SimConnect_OnRecvQuit; }
            catch { }

            try { connection.OnRecvEventFilename -= SimConnect_OnRecvAircraftIdentityLoaded; }
            catch { }

            try { connection.OnRecvSystemState -= SimConnect_OnRecvSystemState; }
            catch { }

            try { connection.OnRecvFacilityData -= SimConnect_OnRecvAirportParkingFacilityData; }
            catch { }

            try { connection.OnRecvFacilityDataEnd -= SimConnect_OnRecvAirportParkingFacilityDataEnd; }
            catch { }

            try { connection.OnRecvJetwayData -= SimConnect_OnRecvNativeJetwayData; }
            catch { }

            // The facility and jetway reset calls receive the old connection before it is
            // disposed.
            ResetAirportParkingFacilityData(connection);
            ResetNativeJetwayData(connection);

            // A failed Dispose is only logged. The reset steps below still run.
            try
            {
                connection.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"SimConnect disposal failed: {ex.Message}");
            }

            // Clearing the readiness flag and the timestamp makes every status getter below return
            // null until the next session defines and receives its data again.
            _gsxLVarStatusDefinitionReady = false;
            lock (_gsxLVarStatusLock)
            {
                _lastGsxLVarStatusUtc = null;
            }

            // These flags and caches are cleared so the next session maps its events and
            // subscribes to its data again, instead of trusting state tied to the disposed
            // connection.
            _msfs2024InteractivePointsDefinitionReady = false;
            _msfs2024DoorEventsMapped = false;

            lock (_msfs2024InteractivePointsLock)
            {
                _msfs2024InteractivePoints.Clear();
                _msfs2024InteractivePointsAircraftTitle = "";
            }

            lock (_eldadexNg3DataLock)
            {
                _eldadexNg3DataSubscriptionAttempted = false;
                _eldadexNg3DataSubscribed = false;
                _eldadexNg3DefinitionConnection = null;
                _eldadexNg3DecodeError = "";
                _eldadexNg3AircraftModel = null;
                // A generation of -1 and a probe time of MinValue make the next session treat the
                // variant as unknown and due for a probe right away.
                _eldadexNg3VariantAircraftGeneration = -1;
                _eldadexNg3VariantNextProbeUtc = DateTime.MinValue;
            }

            lock (_eldadex777DataLock)
            {
                _eldadex777DataSubscriptionAttempted = false;
                _eldadex777DataSubscribed = false;
            }

            lock (_eldadexNg3CduEventLock)
            {
                _eldadexNg3CduEventsMapped = false;
                _eldadexNg3ConfirmedMenuKeyConnection = null;
                _eldadexNg3ConfirmedMenuKeyTitle = "";
                _eldadexNg3ConfirmedMenuKey = null;
            }

            lock (_eldadex777CenterCduEventLock)
            {
                _eldadex777CenterCduEventsMapped = false;
            }
        }
        #region SimConnect Data

        /// <summary>
        /// Rounds half away from zero before the label lookup: 4.5 becomes 5 and -0.5 becomes -1.
        /// Values with no label still return text, for example "Unknown service state 9".
        /// </summary>
        private static string DescribeGsxServiceState(double value)
        {
            int rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);
            return GsxServiceStateLabels.TryGetValue(rounded, out string label)
                ? label
                : $"Unknown service state {rounded}";
        }

        /// <summary>
        /// Flags are derived from the rounded value. A raw 4.6 rounds to 5 and gives
        /// RequestedOrActive=true and Active=true, while 6 gives Completed=true. RawValue keeps
        /// three decimals, so the unrounded reading stays visible.
        /// </summary>
        private static object BuildGsxServiceState(string name, double value)
        {
            int rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);
            return new
            {
                Name = name,
                Value = rounded,
                RawValue = Math.Round(value, 3),
                State = DescribeGsxServiceState(value),
                RequestedOrActive = rounded == 4 || rounded == 5,
                Active = rounded == 5,
                Completed = rounded == 6
            };
        }

        /// <summary>
        /// Bool is true when the magnitude is at least 0.5, so -0.7 and 0.5 both count as true and
        /// 0.49 counts as false. A null meaning is returned as an empty string.
        /// </summary>
        private static object BuildGsxNumber(string name, double value, string group, string meaning = null)
        {
            return new
            {
                Name = name,
                Group = group,
                Value = Math.Round(value, 3),
                Bool = Math.Abs(value) >= 0.5,
                Meaning = meaning ?? ""
            };
        }

        /// <summary>
        /// The idle label is used only when the value is exactly 0. A raw 0.2 still rounds to 0 but
        /// is labelled "Vehicle state 0".
        /// </summary>
        private static object BuildGsxVehicleState(string name, double value)
        {
            int rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);
            return new
            {
                Name = name,
                Value = rounded,
                RawValue = Math.Round(value, 3),
                State = value == 0 ? "Unset / idle / not reporting" : $"Vehicle state {rounded}"
            };
        }

        /// <summary>
        /// Lists every cached value in a fixed order, each tagged with a group name. Service states
        /// carry the text from DescribeGsxServiceState. Vehicle states go through BuildGsxNumber,
        /// so they carry only the rounded number and the 0.5 Bool.
        /// </summary>
        private static object[] BuildGsxRawLVarList(GsxLVarStatus s)
        {
            return new object[]
            {
                // Core/session/UI.
                BuildGsxNumber("L:FSDT_GSX_COUATL_STARTED", s.CouatlStarted, "Core", s.CouatlStarted >= 0.5 ? "Couatl started" : "Couatl not started / not reporting"),
                BuildGsxNumber("L:FSDT_GSX_SET_MENU_TIMEOUT", s.MenuTimeoutSeconds, "Core"),
                BuildGsxNumber("L:FSDT_GSX_SET_UI_VERBOSITY", s.UiVerbosity, "Core"),

                // Service states.
                BuildGsxNumber("L:FSDT_GSX_BOARDING_STATE", s.BoardingState, "ServiceState", DescribeGsxServiceState(s.BoardingState)),
                BuildGsxNumber("L:FSDT_GSX_DEBOARDING_STATE", s.DeboardingState, "ServiceState", DescribeGsxServiceState(s.DeboardingState)),
                BuildGsxNumber("L:FSDT_GSX_CATERING_STATE", s.CateringState, "ServiceState", DescribeGsxServiceState(s.CateringState)),
                BuildGsxNumber("L:FSDT_GSX_REFUELING_STATE", s.RefuelingState, "ServiceState", DescribeGsxServiceState(s.RefuelingState)),
                BuildGsxNumber("L:FSDT_GSX_DEPARTURE_STATE", s.DepartureState, "ServiceState", DescribeGsxServiceState(s.DepartureState)),
                BuildGsxNumber("L:FSDT_GSX_DEICING_STATE", s.DeicingState, "ServiceState", DescribeGsxServiceState(s.DeicingState)),

                // Passengers / cargo.
                BuildGsxNumber("L:FSDT_GSX_NUMPASSENGERS", s.NumPassengers, "Passengers"),
                BuildGsxNumber("L:FSDT_GSX_NUMPASSENGERS_BOARDING", s.NumPassengersBoarding, "Passengers"),
                BuildGsxNumber("L:FSDT_GSX_NUMPASSENGERS_DEBOARDING", s.NumPassengersDeboarding, "Passengers"),
                BuildGsxNumber("L:FSDT_GSX_NUMPASSENGERS_BOARDING_TOTAL", s.NumPassengersBoardingTotal, "Passengers"),
                BuildGsxNumber("L:FSDT_GSX_NUMPASSENGERS_DEBOARDING_TOTAL", s.NumPassengersDeboardingTotal, "Passengers"),
                BuildGsxNumber("L:FSDT_GSX_BOARDING_CARGO", s.BoardingCargo, "Cargo", s.BoardingCargo >= 0.5 ? "Cargo loading" : "Cargo loading not active"),
                BuildGsxNumber("L:FSDT_GSX_DEBOARDING_CARGO", s.DeboardingCargo, "Cargo", s.DeboardingCargo >= 0.5 ? "Cargo unloading" : "Cargo unloading not active"),
                BuildGsxNumber("L:FSDT_GSX_BOARDING_CARGO_PERCENT", s.BoardingCargoPercent, "Cargo"),
                BuildGsxNumber("L:FSDT_GSX_DEBOARDING_CARGO_PERCENT", s.DeboardingCargoPercent, "Cargo"),

                // Refueling.
                BuildGsxNumber("L:FSDT_GSX_FUELHOSE_CONNECTED", s.FuelHoseConnected, "Refueling", s.FuelHoseConnected >= 0.5 ? "Fuel hose connected" : "Fuel hose not connected"),
                BuildGsxNumber("L:FSDT_GSX_FUEL_COUNTER", s.FuelCounter, "Refueling"),
                BuildGsxNumber("L:FSDT_GSX_FUEL_COUNTER_MAX", s.FuelCounterMax, "Refueling"),
                BuildGsxNumber("L:FSDT_GSX_FUEL_PRICE", s.FuelPrice, "Refueling"),
                BuildGsxNumber("L:FSDT_GSX_SET_REFUELING_TIME_MIN", s.RefuelingMinimumTimeSeconds, "Refueling"),

                // Vehicles.
                BuildGsxNumber("L:FSDT_GSX_VEHICLE_FUELTRUCK_STATE", s.VehicleFuelTruckState, "VehicleState"),
                BuildGsxNumber("L:FSDT_GSX_VEHICLE_PUSHBACK_STATE", s.VehiclePushbackState, "VehicleState"),
                BuildGsxNumber("L:FSDT_GSX_VEHICLE_CATERING_STATE", s.VehicleCateringState, "VehicleState"),
                BuildGsxNumber("L:FSDT_GSX_VEHICLE_PASSENGERSTAIRSFRONT_STATE", s.VehiclePassengerStairsFrontState, "VehicleState"),
                BuildGsxNumber("L:FSDT_GSX_VEHICLE_PASSENGERSTAIRSMIDDLE_STATE", s.VehiclePassengerStairsMiddleState, "VehicleState"),
                BuildGsxNumber("L:FSDT_GSX_VEHICLE_PASSENGERSTAIRSREAR_STATE", s.VehiclePassengerStairsRearState, "VehicleState"),
                BuildGsxNumber("L:FSDT_GSX_VEHICLE_BAGGAGELOADERFRONT_STATE", s.VehicleBaggageLoaderFrontState, "VehicleState"),
                BuildGsxNumber("L:FSDT_GSX_VEHICLE_BAGGAGELOADERREAR_STATE", s.VehicleBaggageLoaderRearState, "VehicleState"),
                BuildGsxNumber("L:FSDT_GSX_VEHICLE_BAGGAGELOADERMAIN_STATE", s.VehicleBaggageLoaderMainState, "VehicleState")
            };
        }

        /// <summary>
        /// Returns null unless the current aircraft folder matches one of the two fuel routes
        /// checked here. It holds the identity lock and then the status lock, in that order, so the
        /// generation check and the cached values are read together.
        /// </summary>
        public static object GetEldadexElectricalPowerSnapshot()
        {
            lock (_aircraftIdentityLock)
            {
                if (!WebServer.AircraftFolderUsesFuelRoute(_aircraftIdentity.AircraftFolder, "eldadex_737") &&
                    !WebServer.AircraftFolderUsesFuelRoute(_aircraftIdentity.AircraftFolder, "eldadex_777"))
                {
                    return null;
                }

                lock (_gsxLVarStatusLock)
                {
                    // The values count as fresh only when the definition is ready, they were
                    // captured for the current aircraft generation, and they are at most five
                    // seconds old. A change of aircraft therefore hides values taken from the
                    // previous one.
                    bool fresh = _gsxLVarStatusDefinitionReady &&
                        _lastEldadexElectricalGeneration == _aircraftIdentityGeneration &&
                        _lastGsxLVarStatusUtc.HasValue &&
                        DateTime.UtcNow - _lastGsxLVarStatusUtc.Value <= TimeSpan.FromSeconds(5);

                    // Stale or non-finite readings become null instead of numbers.
                    double? groundPowerLight = fresh && double.IsFinite(_lastGsxLVarStatus.EldadexGroundPowerLightConnected)
                        ? _lastGsxLVarStatus.EldadexGroundPowerLightConnected
                        : null;
                    double? powerSource = fresh && double.IsFinite(_lastGsxLVarStatus.EldadexPowerSource)
                        ? _lastGsxLVarStatus.EldadexPowerSource
                        : null;

                    // Power is reported only for an exact 1 on the light or an exact 2 on the
                    // source. A null on either side compares false, so stale data always gives
                    // HasElectricalPower=false.
                    return new
                    {
                        Fresh = fresh,
                        GroundPowerLightConnected = groundPowerLight,
                        PowerSource = powerSource,
                        HasElectricalPower = groundPowerLight == 1 || powerSource == 2
                    };
                }
            }
        }

        /// <summary>
        /// Turns cached door position percentages into a 0 to 1 fraction. Valid point indexes are 0
        /// to 15, and anything else returns null before the lock is taken.
        /// </summary>
        public static double? GetLegacyInteractivePointOpenFraction(int point)
        {
            if (point < 0 || point > 15)
            {
                return null;
            }

            lock (_gsxLVarStatusLock)
            {
                if (!_gsxLVarStatusDefinitionReady ||
                    !_lastGsxLVarStatusUtc.HasValue ||
                    DateTime.UtcNow - _lastGsxLVarStatusUtc.Value > TimeSpan.FromSeconds(5))
                {
                    return null;
                }

                // Out-of-range indexes were already rejected above. The NaN default only makes the
                // switch exhaustive, and it is turned into null by the finite check below.
                double percent = point switch
                {
                    0 => _lastGsxLVarStatus.GsxDoorPosition0,
                    1 => _lastGsxLVarStatus.GsxDoorPosition1,
                    2 => _lastGsxLVarStatus.GsxDoorPosition2,
                    3 => _lastGsxLVarStatus.GsxDoorPosition3,
                    4 => _lastGsxLVarStatus.GsxDoorPosition4,
                    5 => _lastGsxLVarStatus.GsxDoorPosition5,
                    6 => _lastGsxLVarStatus.GsxDoorPosition6,
                    7 => _lastGsxLVarStatus.GsxDoorPosition7,
                    8 => _lastGsxLVarStatus.GsxDoorPosition8,
                    9 => _lastGsxLVarStatus.GsxDoorPosition9,
                    10 => _lastGsxLVarStatus.GsxDoorPosition10,
                    11 => _lastGsxLVarStatus.GsxDoorPosition11,
                    12 => _lastGsxLVarStatus.GsxDoorPosition12,
                    13 => _lastGsxLVarStatus.GsxDoorPosition13,
                    14 => _lastGsxLVarStatus.GsxDoorPosition14,
                    15 => _lastGsxLVarStatus.GsxDoorPosition15,
                    _ => double.NaN
                };

                // A tolerance of 0.1 around 0 to 100 absorbs small float error. 100.05 is accepted
                // and clamped to 1.0, -0.05 becomes 0.0, 50 gives 0.5, and 101 gives null.
                if (!double.IsFinite(percent) || percent < -0.1 || percent > 100.1)
                {
                    return null;
                }

                return Math.Clamp(percent / 100.0, 0.0, 1.0);
            }
        }

        /// <summary>
        /// Returns the three stair values only when all three are finite and non-negative. If any
        /// one is bad, the whole tuple is null instead of a partial result.
        /// </summary>
        internal static (double FrontPercent, double MiddlePercent, double RearPercent)? GetGsxPassengerStairsStates()
        {
            lock (_gsxLVarStatusLock)
            {
                if (!_gsxLVarStatusDefinitionReady ||
                    !_lastGsxLVarStatusUtc.HasValue ||
                    DateTime.UtcNow - _lastGsxLVarStatusUtc.Value > TimeSpan.FromSeconds(5))
                {
                    return null;
                }

                double front = _lastGsxLVarStatus.VehiclePassengerStairsFrontState;
                double middle = _lastGsxLVarStatus.VehiclePassengerStairsMiddleState;
                double rear = _lastGsxLVarStatus.VehiclePassengerStairsRearState;
                if (!double.IsFinite(front) || !double.IsFinite(middle) || !double.IsFinite(rear) ||
                    front < 0d || middle < 0d || rear < 0d)
                {
                    return null;
                }

                return (front, middle, rear);
            }
        }

        /// <summary>
        /// Same all-or-nothing rule as the stairs getter. Note that the tuple order here is front,
        /// rear, main.
        /// </summary>
        internal static (double FrontPercent, double RearPercent, double MainPercent)? GetGsxBaggageLoaderStates()
        {
            lock (_gsxLVarStatusLock)
            {
                if (!_gsxLVarStatusDefinitionReady ||
                    !_lastGsxLVarStatusUtc.HasValue ||
                    DateTime.UtcNow - _lastGsxLVarStatusUtc.Value > TimeSpan.FromSeconds(5))
                {
                    return null;
                }

                double front = _lastGsxLVarStatus.VehicleBaggageLoaderFrontState;
                double rear = _lastGsxLVarStatus.VehicleBaggageLoaderRearState;
                double main = _lastGsxLVarStatus.VehicleBaggageLoaderMainState;
                if (!double.IsFinite(front) || !double.IsFinite(rear) || !double.IsFinite(main) ||
                    front < 0d || rear < 0d || main < 0d)
                {
                    return null;
                }

                return (front, rear, main);
            }
        }

        /// <summary>
        /// Accepts only whole-number states from 0 to 8, within 0.001. 3.0004 is returned
        /// unchanged, 2.5 rounds to 3 but is 0.5 away and gives null, 9 gives null, and NaN is
        /// mapped to -1 and gives null.
        /// </summary>
        internal static double? GetGsxFrontPassengerStairsState()
        {
            lock (_gsxLVarStatusLock)
            {
                if (!_gsxLVarStatusDefinitionReady ||
                    !_lastGsxLVarStatusUtc.HasValue ||
                    DateTime.UtcNow - _lastGsxLVarStatusUtc.Value > TimeSpan.FromSeconds(5))
                {
                    return null;
                }

                double percent = _lastGsxLVarStatus.VehiclePassengerStairsFrontState;
                int rounded = double.IsFinite(percent) ? (int)Math.Round(percent, MidpointRounding.AwayFromZero) : -1;
                return rounded >= 0 && rounded <= 8 && Math.Abs(percent - rounded) < 0.001 ? percent : null;
            }
        }

        /// <summary>
        /// Only a finite timeout from 3 to 600 seconds is returned. Anything outside that range is
        /// reported the same way as stale data.
        /// </summary>
        internal static double? GetGsxMenuTimeoutSeconds()
        {
            lock (_gsxLVarStatusLock)
            {
                if (!_gsxLVarStatusDefinitionReady ||
                    !_lastGsxLVarStatusUtc.HasValue ||
                    DateTime.UtcNow - _lastGsxLVarStatusUtc.Value > TimeSpan.FromSeconds(5))
                {
                    return null;
                }

                double value = _lastGsxLVarStatus.MenuTimeoutSeconds;
                return double.IsFinite(value) && value >= 3 && value <= 600 ? value : null;
            }
        }

        /// <summary>
        /// Only a finite minimum time from 1 to 3600 seconds is returned. Zero, negative,
        /// non-finite or larger values give null.
        /// </summary>
        internal static double? GetGsxRefuelingMinimumTimeSeconds()
        {
            lock (_gsxLVarStatusLock)
            {
                if (!_gsxLVarStatusDefinitionReady ||
                    !_lastGsxLVarStatusUtc.HasValue ||
                    DateTime.UtcNow - _lastGsxLVarStatusUtc.Value > TimeSpan.FromSeconds(5))
                {
                    return null;
                }

                double value = _lastGsxLVarStatus.RefuelingMinimumTimeSeconds;
                return double.IsFinite(value) && value >= 1 && value <= 3600 ? value : null;
            }
        }
        #endregion
    }
}
