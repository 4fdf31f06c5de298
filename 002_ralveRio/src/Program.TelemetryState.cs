/*
 * The shared state of the telemetry loop in ManageConnection. Its receive handler copies each
 * reply of its own SimConnect connection into these statics, by request id, and the loop, the
 * weather code and the flight-completion checks read whatever value was written last. Nothing here
 * is locked: the handlers run on the loop's thread inside ReceiveMessage, and readers on other
 * threads take a possibly older value. The session timestamps and start flags are set anew for
 * each connection the loop opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>TITLE and LIVERY NAME of the user aircraft from the last PreFlightData packet.</summary>
        internal static string GlobalAircraftTitle = "";
        internal static string GlobalAircraftLivery = "";

        /// <summary>
        /// Set by the flight-start packet; while it is set the loop sends its data requests and
        /// refreshes the weather. Cleared when a connection's handlers are in place.
        /// </summary>
        internal static bool MSFSstarted;

        /// <summary>
        /// Set by the flight-start packet, the Ctrl+Shift+A hotkey and a livery change the livery
        /// client sees; it opens the weather block and the per-category requests like MSFSstarted.
        /// </summary>
        internal static bool AircraftChangedLivery;

        /// <summary>
        /// The overhead-activity status rebuilt on each ATC_DATA packet. Both names hold the same
        /// object: AtcControllerData for the loop, SimConnectLatestAtcData for the HTTP side.
        /// </summary>
        internal static AtcData? AtcControllerData;
        internal static AtcData? SimConnectLatestAtcData;

        /// <summary>Combustion and starter state of engines 1 and 2 from the last EngineData packet.</summary>
        internal static EngineStatus EngStatus;

        /// <summary>The five APU values of the last APUData packet (switch and active flags, volts, bleed pressure, percent RPM).</summary>
        internal static double APU_Generator_Switch;
        internal static double APU_Generator_Active;
        internal static double APU_Generator_Voltage;
        internal static double APU_Bleed_Air;
        internal static double APU_RPM_Percent;

        /// <summary>The last POSITION packet; null until the first one arrives.</summary>
        internal static Data? PositionData;

        /// <summary>Transponder code and state, and the whiskey compass heading, of the last packets.</summary>
        internal static TransponderData Transponder;
        internal static CompassData CompassHeading;

        /// <summary>
        /// The airport the flight progress monitor last found nearest, and the destination of the
        /// plan adopted there (null until a plan is adopted); the distance to it gates the
        /// deferred reverse route.
        /// </summary>
        internal static string? currentICA;
        internal static FlightProgressMonitor.AirportPosition? currentDest;

        /// <summary>
        /// Origin and destination of the route a reverse-route acceptance refers to, and the status
        /// of that acceptance; the status is cleared once the reverse route has been applied.
        /// </summary>
        internal static string? originICA;
        internal static string? destICA;
        internal static string _pendingReverseRouteStatus = "";

        /// <summary>Flap position reached, from the last FlapData packet.</summary>
        internal static double GlobalFlapsAttained;

        /// <summary>
        /// Autopilot targets, modes and divergences from the FCU packets, one key each; created on
        /// first use, and the last packet of either kind wins a shared key.
        /// </summary>
        internal static JObject? GlobalFleet;

        /// <summary>Avionics master, battery and alternator switches (1 on) from the last MasterSwitchData packet.</summary>
        internal static int MasterSwitchAvionicsBus;
        internal static int MasterSwitchBattery;
        internal static int MasterSwitchAlternative;

        /// <summary>The cross-feed valve switch from the last FuelSystemData packet.</summary>
        internal static double GlobalCrossFeedValveSwitch;

        /// <summary>Beacon and strobe of the last LightData packet, read by the night dimming checks.</summary>
        internal static LightData GlobalLightData;

        /// <summary>True while the strobe of the last LightStrobeData packet was exactly 1.</summary>
        internal static bool GlobalStrobeLightValue;

        /// <summary>The autobrake mode name (AutobrakeArmState) and "Ready" or "Not Ready" for the rejected-takeoff arming.</summary>
        internal static string GlobalAutobrakeArmDisplay = "Off";
        internal static string GlobalAutobrakeRtoStatus = "Not Ready";

        /// <summary>Throttle lever positions of engines 1 and 2 in percent.</summary>
        internal static double GlobalThrottleLeverPosition1;
        internal static double GlobalThrottleLeverPosition2;

        /// <summary>"FAULT" while the transponder failure reads 100, otherwise "NORMAL".</summary>
        internal static string GlobalXpdrFailureLight = "NORMAL";

        /// <summary>
        /// Values the in-sim side publishes in client data areas: on the ground (exactly 1.0), the
        /// overcast visibility value. Until the first reply the aircraft counts as airborne.
        /// </summary>
        internal static bool GlobalIsOnGround;
        internal static double GlobalVisOVC;

        /// <summary>
        /// Names of the script events received, in arrival order, and when the last one was logged
        /// (logging is limited to one line every five seconds).
        /// </summary>
        internal static readonly List<string> _scriptEvents = new List<string>();
        internal static DateTime _lastScriptEventLog = DateTime.MinValue;

        /// <summary>
        /// File names a SimbriefFileDropped event may name by its data word; a file id that is not
        /// listed is ignored.
        /// </summary>
        internal static readonly Dictionary<int, string> _fileNameByEventFileId = new Dictionary<int, string>();

        /// <summary>
        /// Callback id an earlier request wants the next frame capture to carry; used at most once.
        /// </summary>
        internal static string? _pendingFrameCallbackId;

        /// <summary>Counter the loop bumps and resets on every full pass; logged with the pass time.</summary>
        internal static int cityFinderCount;

        /// <summary>
        /// The planned ramp weight and the cost index the plan was calculated with, from the
        /// SimBrief plan being flown, as the plan adoption logs them; empty without a plan.
        /// </summary>
        internal static string GlobalORWeight => SimbriefClient.simbriefData?.SelectToken("weights.est_ramp")?.ToString() ?? "";
        internal static string GlobalPreCalcCiAnlg => SimbriefClient.simbriefData?.SelectToken("general.costindex")?.ToString() ?? "";

        /// <summary>
        /// The connector port the MSFS 2024 EFB is told to call back on; written into the
        /// simulator on each qualifying pass.
        /// </summary>
        internal static int? GlobalMSFS2024EFBBackend => ConnectorPort;

        /// <summary>
        /// The feels-like temperature (whole degrees Celsius) TempConverter works out from the
        /// temperature client; null until it has a sample. Written into the simulator like the
        /// backend port.
        /// </summary>
        internal static int? GlobalMSFSFeelsLikeBackend;

        /// <summary>
        /// When the current telemetry connection opened and when the simulator process was last
        /// looked for and last seen while a connect attempt failed.
        /// </summary>
        internal static DateTime SimConnectInitialConnectCompletedAtUtc;
        internal static DateTime SimConnectLastSimulatorProcessSnapshotAtUtc;
        internal static DateTime SimConnectLastSimulatorProcessObservedAtUtc;

        /// <summary>Start flags of the current telemetry connection, cleared when it opens.</summary>
        internal static bool SimConnectSimulatorStartSkippedYoke;
        internal static bool SimConnectSimulatorStarted;

        /// <summary>
        /// The default time a completion is given to finalise, and the time in force; a value
        /// below the default marks the completion context as abnormal.
        /// </summary>
        internal const int SimConnectFinalizationTimeoutDefaultSeconds = 30;
        internal static int SimConnectCompletionFinalizationTimeoutSeconds = SimConnectFinalizationTimeoutDefaultSeconds;

        /// <summary>
        /// The simulator's UTC time as a METAR time group (day, hours, minutes and Z), from the
        /// ZULU TIME of the last LOCATION_DATA_SIM packet and the simulator day of the year; empty
        /// until a packet has arrived. For example day 74 of 2024 at 13:05:40Z gives "141305Z".
        /// </summary>
        internal static string TimeDataSim
        {
            get
            {
                double zulu = TimeConverter.GlobalTimeInfo.ZuluTime;
                if (!TimeConverter.HasTimeInfo || !double.IsFinite(zulu))
                {
                    return "";
                }

                int seconds = (int)Math.Floor(((zulu % 86400) + 86400) % 86400);
                DateTime day = TimeConverter.SimulatorUtcDate;
                return string.Format(CultureInfo.InvariantCulture, "{0:00}{1:00}{2:00}Z", day.Day, seconds / 3600, seconds % 3600 / 60);
            }
        }
    }
}
