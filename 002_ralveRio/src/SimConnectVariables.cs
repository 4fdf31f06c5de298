/*
 * The helper ManageConnection's message loop builds for its recurring requests. It works on the
 * telemetry connection AttachTempsClient recorded when the connection opened. Nothing is defined
 * on that connection beforehand, so the first pass finds RequestClimate reporting false and has
 * EstablishSimVariableDefinitions define every data block of the loop, each with its variables in
 * the field order of the struct its reply is read as (Program.TelemetryTypes.cs and Data), and then
 * ask once for the flight-start packet that opens the loop's request blocks. Every request method
 * asks once for one block; the reply reaches the receive handler through OnRecvSimobjectData, by
 * the DataRequests id the handler switches on. A COMException from the connection is left to the
 * loop, which decides whether the session goes on.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal partial class Program
    {
        internal sealed class SimConnectVariables
        {
            private const SIMCONNECT_DATATYPE F64 = SIMCONNECT_DATATYPE.FLOAT64;
            private const SIMCONNECT_DATATYPE I32 = SIMCONNECT_DATATYPE.INT32;
            private const SIMCONNECT_DATATYPE S256 = SIMCONNECT_DATATYPE.STRING256;

            /// <summary>The connection the helper was built on; null when no telemetry connection was recorded.</summary>
            private readonly SimConnect? _connection = TelemetrySimConnect;
            private bool _established;

            /// <summary>
            /// Defines every data block of the loop on the connection (replacing what an earlier
            /// call defined) and asks once for the flight-start packet. Does nothing without a
            /// connection.
            /// </summary>
            public void EstablishSimVariableDefinitions()
            {
                SimConnect? sc = _connection;
                if (sc == null)
                {
                    return;
                }

                Define<PreFlightData>(sc, DataDefinitions.PreFlightData,
                    ("TITLE", null, S256), ("LIVERY NAME", null, S256));
                Define<SkyTimeInfo>(sc, DataDefinitions.LOCATION_DATA_SIM,
                    ("LOCAL TIME", "seconds", F64), ("ZULU TIME", "seconds", F64), ("TIME OF DAY", "number", F64));
                // WEATHER TYPE is the preset name the in-sim side exposes; MAGVAR is the direction
                // of magnetic north, which turns the true wind direction into a magnetic one.
                Define<Weather>(sc, DataDefinitions.WEATHER_DATA,
                    ("WEATHER TYPE", null, S256), ("AMBIENT WIND VELOCITY", "knots", S256),
                    ("AMBIENT WIND DIRECTION", "degrees", F64), ("MAGVAR", "degrees", F64),
                    ("AMBIENT TEMPERATURE", "celsius", F64), ("TOTAL AIR TEMPERATURE", "celsius", F64),
                    ("SEA LEVEL AMBIENT TEMPERATURE", "celsius", F64));
                // The ATC packet's content is not read; its arrival rebuilds the overhead status.
                Define<AtcIdentity>(sc, DataDefinitions.ATC_DATA, ("ATC ID", null, S256));
                Define<EngineStatus>(sc, DataDefinitions.EngineData,
                    ("GENERAL ENG COMBUSTION:1", "Bool", F64), ("GENERAL ENG COMBUSTION:2", "Bool", F64),
                    ("GENERAL ENG STARTER:1", "Bool", F64), ("GENERAL ENG STARTER:2", "Bool", F64));
                Define<APUData>(sc, DataDefinitions.APUData,
                    ("APU GENERATOR SWITCH", "Bool", F64), ("APU GENERATOR ACTIVE", "Bool", F64),
                    ("APU VOLTS", "volts", F64), ("APU BLEED PRESSURE RECEIVED BY ENGINE", "psi", F64),
                    ("APU PCT RPM", "percent", F64));
                Define<Data>(sc, DataDefinitions.POSITION,
                    ("PLANE LATITUDE", "degrees", F64), ("PLANE LONGITUDE", "degrees", F64),
                    ("PLANE ALTITUDE", "feet", I32), ("PLANE ALT ABOVE GROUND", "feet", F64),
                    ("GROUND VELOCITY", "knots", F64), ("VERTICAL SPEED", "feet per minute", I32),
                    ("GPS WP PREV ID", null, SIMCONNECT_DATATYPE.STRING8), ("ATC RUNWAY AIRPORT NAME", null, S256));
                Define<TransponderData>(sc, DataDefinitions.TransponderData,
                    ("TRANSPONDER CODE:1", "number", F64), ("TRANSPONDER STATE:1", "number", F64));
                Define<Climate>(sc, DataDefinitions.Climate,
                    ("AMBIENT TEMPERATURE", "celsius", F64), ("AMBIENT PRESSURE", "inHg", F64));
                Define<flightData>(sc, DataDefinitions.FlightProgressMonitor,
                    ("PLANE LATITUDE", "degrees", F64), ("PLANE LONGITUDE", "degrees", F64),
                    ("PLANE ALTITUDE", "feet", F64), ("GROUND VELOCITY", "knots", F64),
                    ("PLANE HEADING DEGREES TRUE", "degrees", F64));
                Define<visbilityDataOLD>(sc, DataDefinitions.visbilityDataOLD, ("AMBIENT VISIBILITY", "meters", F64));
                Define<FlapData>(sc, DataDefinitions.FlapData,
                    ("TRAILING EDGE FLAPS LEFT PERCENT", "percent", F64), ("LIGHT LANDING", "Bool", F64));
                Define<FCUData>(sc, DataDefinitions.FcuData,
                    ("AUTOPILOT AIRSPEED HOLD", "Bool", F64), ("AUTOPILOT MACH HOLD", "Bool", F64),
                    ("AUTOPILOT AIRSPEED HOLD VAR", "knots", F64), ("AUTOPILOT MANAGED SPEED IN MACH", "Bool", F64),
                    ("AUTOPILOT HEADING LOCK DIR", "degrees", F64), ("AUTOPILOT ALTITUDE ARM", "Bool", F64),
                    ("AUTOPILOT ALTITUDE LOCK VAR", "feet", F64), ("AUTOPILOT VERTICAL HOLD", "Bool", F64),
                    ("AUTOPILOT VERTICAL HOLD VAR", "feet per minute", F64));
                Define<FCUDivergenceData>(sc, DataDefinitions.FCUDivergenceData,
                    ("AUTOPILOT HEADING LOCK DIR", "degrees", F64), ("PLANE HEADING DEGREES TRUE", "degrees", F64),
                    ("PLANE HEADING DEGREES GYRO", "degrees", F64), ("AUTOPILOT ALTITUDE LOCK VAR", "feet", F64),
                    ("PLANE ALTITUDE", "feet", F64), ("AUTOPILOT VERTICAL HOLD VAR", "feet per minute", F64),
                    ("VERTICAL SPEED", "feet per minute", F64), ("AUTOPILOT AIRSPEED HOLD VAR", "knots", F64),
                    ("AIRSPEED INDICATED", "knots", F64), ("AUTOPILOT MACH HOLD VAR", "number", F64),
                    ("AIRSPEED MACH", "mach", F64));
                Define<PressureData>(sc, DataDefinitions.PressureData, ("KOHLSMAN SETTING HG", "inHg", F64));
                Define<MasterSwitchData>(sc, DataDefinitions.MasterSwitchData,
                    ("AVIONICS MASTER SWITCH", "Bool", I32), ("ELECTRICAL MASTER BATTERY", "Bool", I32),
                    ("GENERAL ENG MASTER ALTERNATOR:1", "Bool", I32));
                Define<FuelSystemData>(sc, DataDefinitions.FuelSystemData,
                    ("FUEL TOTAL QUANTITY WEIGHT", "kilograms", F64), ("FUELSYSTEM VALVE SWITCH:1", "Bool", F64),
                    ("FUEL CROSS FEED", "number", F64), ("FUEL LEFT MAIN QUANTITY", "gallons", F64),
                    ("FUEL LEFT AUX QUANTITY", "gallons", F64), ("FUEL LEFT TIP QUANTITY", "gallons", F64),
                    ("FUEL TANK CENTER QUANTITY", "gallons", F64), ("FUEL RIGHT MAIN QUANTITY", "gallons", F64),
                    ("FUEL RIGHT AUX QUANTITY", "gallons", F64), ("FUEL RIGHT TIP QUANTITY", "gallons", F64));
                Define<EngineThrottleData>(sc, DataDefinitions.EngineThrottleData,
                    ("GENERAL ENG THROTTLE LEVER POSITION:1", "percent", F64),
                    ("GENERAL ENG THROTTLE LEVER POSITION:2", "percent", F64));
                // Every light reply is read as LightData, so all three blocks carry both values.
                foreach (DataDefinitions lights in new[] { DataDefinitions.LIGHT_DATA, DataDefinitions.LIGHT_BECAON_DATA, DataDefinitions.LIGHT_STROBE_DATA })
                {
                    Define<LightData>(sc, lights, ("LIGHT BEACON", "Bool", I32), ("LIGHT STROBE", "Bool", I32));
                }
                Define<AutoBrakeData>(sc, DataDefinitions.AUTOBRAKE_DATA,
                    ("AUTO BRAKE SWITCH CB", "number", F64), ("REJECTED TAKEOFF BRAKES ACTIVE", "Bool", F64));
                // A failed transponder reads 1, which is 100 in percent.
                Define<FailureData>(sc, DataDefinitions.XPDR_FailureData, ("PARTIAL PANEL TRANSPONDER", "percent", F64));
                Define<CompassData>(sc, DataDefinitions.COMPASSDATA, ("WISKEY COMPASS INDICATION DEGREES", "degrees", F64));
                Define<SingleCameraState>(sc, DataDefinitions.SingleCameraData,
                    ("CAMERA STATE", "number", F64), ("CAMERA SUBSTATE", "number", F64));
                Define<FlightStartNotify>(sc, DataDefinitions.FLIGHT_START_NOTIFY, ("SIM DISABLED", "Bool", I32));
                // The two values the loop writes back for the in-sim EFB.
                DefineVariables(sc, DATA_DEFINITIONS.DEF_MSFS2024_EFB_BACKEND_SIM, ("L:LANRONOR_EFB_BACKEND_PORT", "number", F64));
                DefineVariables(sc, DATA_DEFINITIONS.DefMSFSFeelsLikeBackendSim, ("L:LANRONOR_FEELS_LIKE_TEMPERATURE", "celsius", F64));

                _established = true;
                Request(DataRequests.FLIGHT_START_NOTIFY, DataDefinitions.FLIGHT_START_NOTIFY);
            }

            /// <summary>
            /// Asks for the climate block. False while the definitions are not in place (the loop
            /// then establishes them), true once the request has been sent.
            /// </summary>
            public bool RequestClimate()
            {
                if (!_established || _connection == null)
                {
                    return false;
                }

                Request(DataRequests.ClimateData, DataDefinitions.Climate);
                return true;
            }

            /// <summary>Asks for the simulator clock (LOCAL TIME, ZULU TIME, TIME OF DAY).</summary>
            public void RequestZuluTime() => Request(DataRequests.LOCATION_DATA_SIM, DataDefinitions.LOCATION_DATA_SIM);

            /// <summary>Asks for the position block, whose height above ground tells whether the plane is on the ground.</summary>
            public void RequestPlaneOnGround() => Request(DataRequests.POSITION, DataDefinitions.POSITION);

            /// <summary>Asks for the aircraft's title and livery.</summary>
            public void RequestCopyright() => Request(DataRequests.PreFlightData, DataDefinitions.PreFlightData);

            /// <summary>Asks for any block under the request id its reply is handled by.</summary>
            public void RequestSpecificSimVar(DataDefinitions definition, DataRequests request) => Request(request, definition);

            /// <summary>
            /// Asks for the ambient weather on the user aircraft. The reply comes as object data,
            /// which the receive handler stores in WeatherSim.
            /// </summary>
            public void RequestWeatherData() => Request(DataRequests.WEATHER_DATA, DataDefinitions.WEATHER_DATA);

            /// <summary>Asks for the ATC block, whose arrival rebuilds the overhead-activity status.</summary>
            public void RequestAtcData() => Request(DataRequests.ATC_DATA, DataDefinitions.ATC_DATA);

            public void RequestFlapSpecificSimVar(DataDefinitions definition) => Request(DataRequests.FlapData, definition);
            public void RequestFcuSpecificSimVar(DataDefinitions definition) => Request(DataRequests.FcuData, definition);
            public void RequestFcuDivergenceSpecificSimVar(DataDefinitions definition) => Request(DataRequests.FcuDivergenceData, definition);
            public void RequestPressureSpecificSimVar(DataDefinitions definition) => Request(DataRequests.PressureData, definition);
            public void RequestMasterSwitchSpecificSimVar(DataDefinitions definition) => Request(DataRequests.MasterSwitchData, definition);
            public void RequestFuelSystemSpecificSimVar(DataDefinitions definition) => Request(DataRequests.FuelSystemData, definition);
            public void RequestLightSpecificSimVar(DataDefinitions definition) => Request(DataRequests.LightData, definition);
            public void RequestLightStrobeSpecificSimVar(DataDefinitions definition) => Request(DataRequests.LightStrobeData, definition);
            public void RequestEngineThrottleSpecificSimVar(DataDefinitions definition) => Request(DataRequests.EngineThrottleData, definition);
            public void RequestLightBeaconSpecificSimVar(DataDefinitions definition) => Request(DataRequests.LightBeaconData, definition);
            public void RequestAutobrakeSpecificSimVar(DataDefinitions definition) => Request(DataRequests.AutobrakeData, definition);
            public void RequestXPDRFailureSpecificSimVar(DataDefinitions definition) => Request(DataRequests.XPDR_FailureData, definition);
            public void RequestCompassSimVar(DataDefinitions definition) => Request(DataRequests.COMPASSDATA, definition);
            public void RequestSingleCameraSimVar(DataDefinitions definition) => Request(DataRequests.SingleCameraData, definition);

            /// <summary>Asks once for a block on the user aircraft; nothing is sent before the definitions exist.</summary>
            private void Request(DataRequests request, DataDefinitions definition)
            {
                if (!_established || _connection == null)
                {
                    return;
                }

                _connection.RequestDataOnSimObject(request, definition, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            }

            /// <summary>Replaces a definition with the given variables and names the type its replies are read as.</summary>
            private static void Define<T>(SimConnect sc, Enum definition, params (string Name, string? Units, SIMCONNECT_DATATYPE Type)[] variables)
            {
                DefineVariables(sc, definition, variables);
                sc.RegisterDataDefineStruct<T>(definition);
            }

            /// <summary>Replaces a definition with the given variables, for a block that is only written.</summary>
            private static void DefineVariables(SimConnect sc, Enum definition, params (string Name, string? Units, SIMCONNECT_DATATYPE Type)[] variables)
            {
                sc.ClearDataDefinition(definition);
                foreach (var variable in variables)
                {
                    sc.AddToDataDefinition(definition, variable.Name, variable.Units, variable.Type, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                }
            }

            /// <summary>The ATC block as it arrives; nothing reads it.</summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
            private struct AtcIdentity
            {
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                public string AtcId;
            }
        }
    }
}
