/*
 * The data blocks of the telemetry connection that ManageConnection opens. Its receive handler
 * casts dwData[0] of each reply to one of these types by request id, and SimConnectVariables
 * builds the matching data definitions, adding the variables in the field order given here
 * (double for FLOAT64, int for INT32, a 256-character ANSI string for STRING256). Types the
 * handler compares with null are sequential classes, which marshal the same way; the others are
 * structs, read without a null check. Values the handler derives, such as the autopilot
 * differences, are computed properties and take no place in the layout.
 */
using System.Runtime.InteropServices;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// TITLE and LIVERY NAME of the user aircraft, sent every visual frame; a title that
        /// differs from the previous packet counts as an aircraft change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal sealed class PreFlightData
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Title;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Livery;
        }

        /// <summary>
        /// The simulator clock for the sunset and sky calculations: LOCAL TIME and ZULU TIME in
        /// seconds since midnight, and TIME OF DAY (0 dawn, 1 day, 2 dusk, 3 night).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct SkyTimeInfo
        {
            public double LocalTime;
            public double ZuluTime;
            public double TimeOfDay;
        }

        /// <summary>
        /// The flight-start packet: SIM DISABLED as an INT32 flag. Its arrival alone opens the
        /// weather block and the per-pass requests.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct FlightStartNotify
        {
            public int SimDisabled;
        }

        /// <summary>
        /// Ambient weather around the user aircraft, requested by type. The weather type is the
        /// preset text the loop maps to a cloud string, and the wind velocity comes as text because
        /// the METAR builder takes it as a string. The loop also reads loadedMetar, the METAR the
        /// weather code has loaded; it is not part of the reply, so it belongs beside that code as
        /// a computed property of this partial class and takes no place in the layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal sealed partial class Weather
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string weatherType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ambientWindVelocity;
            public double ambientWindDirection;
            public double windDirectionOfMagNorthInDegs;
            public double ambientTemperature;
            public double ambientinCloudTemperature;
            public double seaLevelTemperature;
        }

        /// <summary>
        /// GENERAL ENG COMBUSTION and GENERAL ENG STARTER of engines 1 and 2, each 1 when on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct EngineStatus
        {
            public double eng1State;
            public double eng2State;
            public double eng1Starter;
            public double eng2Starter;
        }

        /// <summary>
        /// APU GENERATOR SWITCH, APU GENERATOR ACTIVE, APU VOLTS, APU BLEED PRESSURE RECEIVED BY
        /// ENGINE and APU PCT RPM.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct APUData
        {
            public double generatorSwitch;
            public double generatorActive;
            public double generatorVoltage;
            public double bleedAir;
            public double rpmPercent;
        }

        /// <summary>
        /// TRANSPONDER CODE:1 and TRANSPONDER STATE:1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct TransponderData
        {
            public double Code;
            public double State;
        }

        /// <summary>
        /// AMBIENT TEMPERATURE in Celsius and AMBIENT PRESSURE in inches of mercury.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct Climate
        {
            public double AmbientTemperature;
            public double AmbientPressure;
        }

        /// <summary>
        /// The position block the flight progress monitor works from: latitude and longitude in
        /// degrees, altitude in feet, ground speed in knots and true heading in degrees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct flightData
        {
            public double Latitude;
            public double Longitude;
            public double Altitude;
            public double GroundSpeed;
            public double Heading;
        }

        /// <summary>
        /// AMBIENT VISIBILITY in metres. VisibilityLibrary hands that reading to the METAR and
        /// sky-condition code, or null while it is not a usable distance (NaN or negative).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct visbilityDataOLD
        {
            public double AmbientVisibility;

            public double? VisibilityLibrary =>
                double.IsFinite(AmbientVisibility) && AmbientVisibility >= 0 ? AmbientVisibility : null;
        }

        /// <summary>
        /// The flap position reached (TRAILING EDGE FLAPS LEFT PERCENT) and LIGHT LANDING.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct FlapData
        {
            public double GlobalFlapsAttained;
            public double GlobalLandingLight;
        }

        /// <summary>
        /// The autopilot targets and modes the FCU shows: speed and Mach modes, the selected speed,
        /// the previous Mach mode, heading, altitude arm and lock, and vertical-speed arm and hold.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal sealed class FCUData
        {
            public double AutopilotAirspeedActive;
            public double AutopilotMachActive;
            public double AutopilotAirspeedHoldVar;
            public double PreviousAutopilotMachActive;
            public double AutopilotHeadingLockDir;
            public double AutopilotAltitudeArmed;
            public double AutopilotAltitudeLockVar;
            public double AutopilotVsArmed;
            public double AutopilotVsHoldVar;
        }

        /// <summary>
        /// Each autopilot target next to the value it steers: heading bug against true and gyro
        /// heading, altitude, vertical speed, indicated airspeed and Mach. Each difference is
        /// target minus actual, the heading one folded into -180 to 180 degrees, with its absolute
        /// value beside it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal sealed class FCUDivergenceData
        {
            public double AutopilotHeadingLockDir;
            public double PlaneHeadingDegreesTrue;
            public double PlaneHeadingDegreesGyro;
            public double AutopilotAltitude;
            public double PlaneAltitude;
            public double AutopilotVS;
            public double VerticalSpeed;
            public double AutopilotAirspeedHoldVar;
            public double AirspeedIndicated;
            public double AutopilotMachHoldVar;
            public double AirspeedMach;

            /// <summary>
            /// For example a bug at 10 with the heading at 350 gives 20, and a bug at 350 with the
            /// heading at 10 gives -20.
            /// </summary>
            public double AutopilotHeadingLockDiff =>
                ((AutopilotHeadingLockDir - PlaneHeadingDegreesTrue) % 360d + 540d) % 360d - 180d;
            public double AutopilotHeadingLockAbsDiff => Math.Abs(AutopilotHeadingLockDiff);
            public double AutopilotAltitudeDiff => AutopilotAltitude - PlaneAltitude;
            public double AutopilotAltitudeAbsDiff => Math.Abs(AutopilotAltitudeDiff);
            public double AutopilotVSDiff => AutopilotVS - VerticalSpeed;
            public double AutopilotVSAbsDiff => Math.Abs(AutopilotVSDiff);
            public double AutopilotAirspeedDiff => AutopilotAirspeedHoldVar - AirspeedIndicated;
            public double AutopilotAirspeedAbsDiff => Math.Abs(AutopilotAirspeedDiff);
            public double AutopilotMachDiff => AutopilotMachHoldVar - AirspeedMach;
            public double AutopilotMachAbsDiff => Math.Abs(AutopilotMachDiff);
        }

        /// <summary>
        /// The altimeter setting in inches of mercury (KOHLSMAN SETTING HG).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal sealed class PressureData
        {
            public double baroPres;
        }

        /// <summary>
        /// AVIONICS MASTER SWITCH, ELECTRICAL MASTER BATTERY and GENERAL ENG MASTER ALTERNATOR as
        /// INT32 flags (1 on).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct MasterSwitchData
        {
            public int MasterSwitchAvionicsBus;
            public int MasterSwitchBattery;
            public int MasterSwitchAlternator;
        }

        /// <summary>
        /// The fuel system: total fuel weight in kilograms, the low-pressure and cross-feed valve
        /// switches, and the quantities of the seven main, auxiliary, tip and centre tanks.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal sealed class FuelSystemData
        {
            public double GlobalTotalFuelWeight;
            public double GlobalLowPressureValveSwitch;
            public double GlobalCrossFeedValveSwitch;
            public double GlobalLeftMainFuelQuantity;
            public double GlobalLeftAuxiliaryFuelQuantity;
            public double GlobalLeftTipFuelQuantity;
            public double GlobalCenterFuelQuantity;
            public double GlobalRightMainFuelQuantity;
            public double GlobalRightAuxiliaryFuelQuantity;
            public double GlobalRightTipFuelQuantity;
        }

        /// <summary>
        /// LIGHT BEACON and LIGHT STROBE as INT32 flags (1 on). The general, beacon and strobe light
        /// definitions all carry both values in this order, since each reply is read as this type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct LightData
        {
            public int LightingBeacon;
            public int Strobe;
        }

        /// <summary>
        /// The autobrake armed mode (see AutobrakeArmState) and the rejected-takeoff arming, nonzero
        /// when ready.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct AutoBrakeData
        {
            public double GlobalAutoBrakeArmingState;
            public double GlobalBrakeRejectedTakeOff;
        }

        /// <summary>
        /// GENERAL ENG THROTTLE LEVER POSITION of engines 1 and 2 in percent.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct EngineThrottleData
        {
            public double ThrottleLeverPosition1;
            public double ThrottleLeverPosition2;
        }

        /// <summary>
        /// The transponder failure value; 100 means failed, which lights the XPDR fault.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal sealed class FailureData
        {
            public double GlobalAvionicsFailureXPDR;
        }

        /// <summary>
        /// WISKEY COMPASS INDICATION DEGREES.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct CompassData
        {
            public double Heading;
        }

        /// <summary>
        /// CAMERA STATE and CAMERA SUBSTATE of the single active camera.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct SingleCameraState
        {
            public double CameraState;
            public double CameraSubstate;
        }
    }
}
