/*
 * The id enums the connector hands to SimConnect. SimConnect takes every data definition, data
 * request, client event, notification group and client-data id as an Enum and sends the number
 * back with each reply, so the handlers tell replies apart by casting that number to the same
 * enum. Values are plain sequential numbers except where the code depends on a fixed number:
 * the AircraftLoaded filename event is checked as 41, the ELDADEX 737 model/unit client-data
 * definition is checked as 1313289010 (the ASCII tag "NG32", so the other client-data ids use
 * four-character tags as well), and the notification groups double as priorities because every
 * TransmitClientEvent call passes GROUPID_IS_PRIORITY. Per-read ids handed out at run time are
 * cast into these enums from counters that start at 0x60000000 and above, so the named values
 * stay well below that range. On the telemetry connection of ManageConnection the fixed EVENTS
 * use 900 and up and the livery events 950 and up, apart from the script-event range.
 */
namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Data definitions on the main connection (_simConnect). Each value is filled by
        /// AddToDataDefinition calls and, where a struct reads the reply, RegisterDataDefineStruct.
        /// The first value is 0, the definition the one-second DATA_REQUESTS.DEFAULT request in
        /// SetupSimconnectData asks for.
        /// </summary>
        internal enum Definitions
        {
            AircraftStatus,
            FuelCapacityInfo,
            FuelFillLevel,
            GsxLVarStatus,
            FuelSetSingleTank,
            GsxNumPassengersSet,
            PayloadSetSingleStation,
            Ifly737MaxPayloadSet,
            Ifly737MaxAirstairInstalledRead,
            Eldadex737GroundEquipmentRead,
            Eldadex737ZfwRead,
            Eldadex737DoorRead,
            TfdiMd11DoorRead,
            TfdiMd11EfbTargetRead,
            TfdiMd11EfbTargetSet,
            TfdiMd11EfbReadySet,
            TfdiMd11LVarSet,
            Bbs757DoorRead,
            Bbs757DoorWrite,
            Bbs757FuelLVarSet,
            Bbs757PayloadLVarSet,
            IniA380DoorGoalWrite,
            FbwA32nxLVarSet,
            Msfs2024InteractivePoints,
            IniA220GpuAttachInterlockRead
        }

        /// <summary>
        /// Request ids for sim-object data. The main connection uses the first block for its
        /// periodic requests, the telemetry connection of ManageConnection the rest; both switch
        /// on (DataRequests)dwRequestID. One-off reads cast their own counter values into this
        /// enum.
        /// </summary>
        internal enum DataRequests
        {
            AircraftData,
            RequestFuelCapacityInfo,
            RequestFuelFillLevel,
            RequestGsxLVarStatus,
            RequestMsfs2024InteractivePoints,

            PreFlightData,
            LOCATION_DATA_SIM,
            FLIGHT_START_NOTIFY,
            WEATHER_DATA,
            ATC_DATA,
            EngineData,
            APUData,
            POSITION,
            TransponderData,
            ClimateData,
            FlightProgressMonitor,
            VisibilityData,
            FlapData,
            FcuData,
            FcuDivergenceData,
            PressureData,
            MasterSwitchData,
            FuelSystemData,
            EngineThrottleData,
            LightData,
            LightBeaconData,
            LightStrobeData,
            AutobrakeData,
            XPDR_FailureData,
            COMPASSDATA,
            SingleCameraData
        }

        /// <summary>
        /// Data definitions of the telemetry connection of ManageConnection. LIGHT_DATA,
        /// LIGHT_BECAON_DATA and LIGHT_STROBE_DATA are all read as LightData. FLIGHT_START_NOTIFY
        /// is the definition behind the flight-start request (read as FlightStartNotify).
        /// </summary>
        internal enum DataDefinitions
        {
            PreFlightData,
            LOCATION_DATA_SIM,
            WEATHER_DATA,
            ATC_DATA,
            EngineData,
            APUData,
            POSITION,
            TransponderData,
            Climate,
            FlightProgressMonitor,
            visbilityDataOLD,
            FlapData,
            FcuData,
            FCUDivergenceData,
            PressureData,
            MasterSwitchData,
            FuelSystemData,
            EngineThrottleData,
            LIGHT_DATA,
            LIGHT_BECAON_DATA,
            LIGHT_STROBE_DATA,
            AUTOBRAKE_DATA,
            XPDR_FailureData,
            COMPASSDATA,
            SingleCameraData,
            FLIGHT_START_NOTIFY
        }

        /// <summary>
        /// Client events of the main connection. AircraftIdentityLoaded is subscribed to the
        /// AircraftLoaded system event and must stay 41, the id its filename handler checks; the
        /// others follow it. Door events resolved at run time are numbered from 0x72000000, and
        /// the commands SendCommand maps from 0x53430000.
        /// </summary>
        internal enum Events
        {
            AircraftIdentityLoaded = 41,
            OPEN_AIRCRAFT_DOORS,
            CLOSE_AIRCRAFT_DOORS,
            INIB_SET_ZFW,
            INIB_SET_FUEL,

            ELDADEX_NG3_CDU_R_MENU,
            ELDADEX_NG3_CDU_R_MENU_FANS_2B,
            /// <summary>
            /// The alternate physical MENU position that PressMenu falls back to is the FANS-2B
            /// MENU key, the one of the two that EnsureEldadexNg3CduEventsMapped maps.
            /// </summary>
            ELDADEX_NG3_CDU_R_MENU_Alt = ELDADEX_NG3_CDU_R_MENU_FANS_2B,
            ELDADEX_NG3_CDU_R_NEXT_PAGE,
            ELDADEX_NG3_CDU_R_L1,
            ELDADEX_NG3_CDU_R_L2,
            ELDADEX_NG3_CDU_R_L3,
            ELDADEX_NG3_CDU_R_L4,
            ELDADEX_NG3_CDU_R_L5,
            ELDADEX_NG3_CDU_R_L6,
            ELDADEX_NG3_CDU_R_R1,
            ELDADEX_NG3_CDU_R_R2,
            ELDADEX_NG3_CDU_R_R3,
            ELDADEX_NG3_CDU_R_R4,
            ELDADEX_NG3_CDU_R_R5,
            ELDADEX_NG3_CDU_R_R6,
            ELDADEX_NG3_CDU_R_0,
            ELDADEX_NG3_CDU_R_1,
            ELDADEX_NG3_CDU_R_2,
            ELDADEX_NG3_CDU_R_3,
            ELDADEX_NG3_CDU_R_4,
            ELDADEX_NG3_CDU_R_5,
            ELDADEX_NG3_CDU_R_6,
            ELDADEX_NG3_CDU_R_7,
            ELDADEX_NG3_CDU_R_8,
            ELDADEX_NG3_CDU_R_9,
            ELDADEX_NG3_CDU_R_DOT,
            ELDADEX_NG3_CDU_R_CLR,
            ELDADEX_NG3_DOOR_FWD_L,
            ELDADEX_NG3_DOOR_AFT_L,
            ELDADEX_NG3_DOOR_CARGO_FWD,
            ELDADEX_NG3_DOOR_CARGO_AFT,
            ELDADEX_NG3_DOOR_CARGO_MAIN,
            ELDADEX_NG3_DOOR_AIRSTAIR,

            ELDADEX_777_CDU_C_MENU,
            ELDADEX_777_CDU_C_L1,
            ELDADEX_777_CDU_C_R6,
            ELDADEX_777_CDU_C_0,
            ELDADEX_777_CDU_C_1,
            ELDADEX_777_CDU_C_2,
            ELDADEX_777_CDU_C_3,
            ELDADEX_777_CDU_C_4,
            ELDADEX_777_CDU_C_5,
            ELDADEX_777_CDU_C_6,
            ELDADEX_777_CDU_C_7,
            ELDADEX_777_CDU_C_8,
            ELDADEX_777_CDU_C_9,
            ELDADEX_777_CDU_C_CLR
        }

        /// <summary>
        /// Notification groups. Every transmit passes the group with GROUPID_IS_PRIORITY, so the
        /// number is also read as the event priority; starting at 1 keeps all three in the highest,
        /// non-maskable band (1 is SIMCONNECT_GROUP_PRIORITY_HIGHEST).
        /// </summary>
        internal enum Groups
        {
            ELDADEX_NG3_EVENTS = 1,
            INI_EVENTS,
            ELDADEX_777_EVENTS
        }

        /// <summary>
        /// Client-data area ids mapped to the ELDADEX add-on's named areas, as four-character tags.
        /// </summary>
        internal enum ClientDataAreas
        {
            /// <summary>"NG3D"</summary>
            EldadexNg3Data = 0x4E473344,
            /// <summary>"777D"</summary>
            Eldadex777Data = 0x37373744,
            /// <summary>"FOCD"</summary>
            EldadexFoCdu = 0x464F4344
        }

        /// <summary>
        /// Client-data definitions. EldadexNg3WeightUnit must stay 1313289010 ("NG32"): the
        /// client-data handler only accepts a model/unit reply whose dwDefineID has that value.
        /// </summary>
        internal enum ClientDataDefinitions
        {
            /// <summary>"NG32"</summary>
            EldadexNg3WeightUnit = 1313289010,
            /// <summary>"7772"</summary>
            Eldadex777WeightUnit = 0x37373732,
            /// <summary>"FOCW"</summary>
            EldadexFoCdu = 0x464F4357
        }

        /// <summary>
        /// Fixed client-data request ids. FO CDU screen reads use counter ids from 0x68000001
        /// instead, which the handler looks up before comparing with these. The telemetry loop's
        /// Request*FromSim helpers are static members added to this type by a C# extension block,
        /// because an enum cannot declare methods itself.
        /// </summary>
        internal enum ClientDataRequests
        {
            /// <summary>"NG3R"</summary>
            EldadexNg3WeightUnit = 0x4E473352,
            /// <summary>"NG3S"</summary>
            EldadexNg3WeightUnitSnapshot = 0x4E473353,
            /// <summary>"777R"</summary>
            Eldadex777WeightUnit = 0x37373752
        }

        /// <summary>
        /// Client-data definitions of the telemetry connection. They start at 1000 so they never
        /// share a number with DataDefinitions, because DEF_MSFS2024_EFB_BACKEND_SIM and
        /// DefMSFSFeelsLikeBackendSim are also written with SetDataOnSimObject.
        /// </summary>
        internal enum DATA_DEFINITIONS
        {
            DEF_IS_ON_GROUND_SIM = 1000,
            DEF_VIS_OVC_SIM,
            DEF_MSFS2024_EFB_BACKEND_SIM,
            DefMSFSFeelsLikeBackendSim
        }

        /// <summary>
        /// DEFAULT is the one-second request SetupSimconnectData sends for definition 0. The
        /// REQUEST_* ids are the client-data requests of the telemetry connection, whose handler
        /// switches on (DATA_REQUESTS)dwRequestID; they start at 1000 to stay apart from
        /// DataRequests.
        /// </summary>
        internal enum DATA_REQUESTS
        {
            DEFAULT = 0,
            REQUEST_IS_ON_GROUND_SIM = 1000,
            REQUEST_VIS_OVC_SIM,
            REQUEST_MSFS2024_EFB_BACKEND_SIM
        }

        /// <summary>
        /// Fixed client events of the telemetry connection, compared as (int) with the received
        /// event id after the livery ids and the script-event range have been tried.
        /// </summary>
        internal enum EVENTS
        {
            SimbriefFileDropped = 900,
            FlightPlanLoaded,
            FrameCaptureTriggered
        }

        /// <summary>
        /// Event ids of the livery client on the telemetry connection. Any received id defined
        /// here is routed to HandleLiveryEvent before every other branch, so the livery client's
        /// ids belong in this enum, numbered from 950 to keep clear of EVENTS.
        /// </summary>
        internal enum LiveryEventIds
        {
        }

        /// <summary>
        /// Autobrake arming state as the Airbus-style armed mode reports it (0 disarmed, 1 low,
        /// 2 medium, 3 max). The telemetry loop rounds the raw value and shows its name; values
        /// outside this set are shown as Off.
        /// </summary>
        internal enum AutobrakeArmState
        {
            Off = 0,
            Low = 1,
            Medium = 2,
            Max = 3
        }
    }
}
