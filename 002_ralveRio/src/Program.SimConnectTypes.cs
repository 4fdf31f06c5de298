/*
 * The data blocks SimConnect fills for the main connection. Each struct mirrors one data
 * definition: SimConnect copies the reply into the registered type field by field in the order
 * the AddToDataDefinition calls added the variables, so the fields below follow those calls
 * exactly (sequential layout, Pack = 1, no padding), with double for FLOAT64, int for INT32 and a
 * 256-character ANSI string for STRING256. The client-data blocks follow the byte offsets and
 * sizes of their AddToClientDataDefinition calls instead. Blocks whose definition is built by a
 * reader elsewhere say in their summary which variables that reader adds, in which order.
 */
using System.Runtime.InteropServices;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// The aircraft-state block of SetupSimconnectData: position, pressure, headings, speeds
        /// and attitude, weights and CG, the station count followed by 24 interleaved station
        /// name/weight pairs, zulu date and time, height, vertical speed, true heading and track,
        /// gear and altitudes, the parking brake and on-ground flags (INT32), the simulation rate,
        /// four combustion flags then four N1 values, wind, visibility, the in-cloud flag (INT32),
        /// cloud density, the touchdown values and the total fuel capacity. Tracks and touchdown
        /// position are in radians, vertical speeds in feet per second and weights in pounds, as
        /// the definition requests them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct AircraftStatus
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string title;
            public double latitude;
            public double longitude;
            public double pressure;
            public double heading;
            public double track;
            public double speed;
            public double groundspeed;
            public double MAGVAR;
            public double pitch;
            public double roll;
            public double gw;
            public double fob;
            public double emptyWeight;
            public double maxGrossWeight;
            public double cgPercent;
            public double cgPercentLateral;
            public double cgFwdLimit;
            public double cgAftLimit;
            public double payloadStationCount;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName1;
            public double payloadStationWeight1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName2;
            public double payloadStationWeight2;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName3;
            public double payloadStationWeight3;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName4;
            public double payloadStationWeight4;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName5;
            public double payloadStationWeight5;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName6;
            public double payloadStationWeight6;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName7;
            public double payloadStationWeight7;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName8;
            public double payloadStationWeight8;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName9;
            public double payloadStationWeight9;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName10;
            public double payloadStationWeight10;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName11;
            public double payloadStationWeight11;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName12;
            public double payloadStationWeight12;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName13;
            public double payloadStationWeight13;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName14;
            public double payloadStationWeight14;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName15;
            public double payloadStationWeight15;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName16;
            public double payloadStationWeight16;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName17;
            public double payloadStationWeight17;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName18;
            public double payloadStationWeight18;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName19;
            public double payloadStationWeight19;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName20;
            public double payloadStationWeight20;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName21;
            public double payloadStationWeight21;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName22;
            public double payloadStationWeight22;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName23;
            public double payloadStationWeight23;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string payloadStationName24;
            public double payloadStationWeight24;
            public double day;
            public double time;
            public double year;
            public double agl;
            public double vs;
            public double headingTrue;
            public double trackTrue;
            public double gearPct;
            public double planeAltitude;
            public double indicatedAltitude;
            public int parkingBrakeSet;
            /// <summary>
            /// SIM ON GROUND arrives as a 4-byte INT32; as a Win32 BOOL it reads 0 as false and any
            /// other value as true.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool onGround;
            public double simRate;
            public double eng1Combustion;
            public double eng2Combustion;
            public double eng3Combustion;
            public double eng4Combustion;
            public double eng1N1Percent;
            public double eng2N1Percent;
            public double eng3N1Percent;
            public double eng4N1Percent;
            public double ambientWindDirectionDegTrue;
            public double ambientWindVelocityKt;
            public double ambientVisibilityM;
            public int ambientInCloud;
            public double envCloudDensity;
            public double touchdownLatitudeRad;
            public double touchdownLongitudeRad;
            public double touchdownNormalVelocityFps;
            public double fuelTotalCapacityGal;
        }

        /// <summary>
        /// Capacities in gallons of the eleven tanks, in the order SetupSimconnectData adds them;
        /// field n describes the same tank as field n of FuelFillLevel.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct FuelCapacityInfo
        {
            public double FuelTankCenterCapacity;
            public double FuelTankCenter2Capacity;
            public double FuelTankCenter3Capacity;
            public double FuelTankExternal1Capacity;
            public double FuelTankExternal2Capacity;
            public double FuelTankLeftAuxCapacity;
            public double FuelTankLeftMainCapacity;
            public double FuelTankLeftTipCapacity;
            public double FuelTankRightAuxCapacity;
            public double FuelTankRightMainCapacity;
            public double FuelTankRightTipCapacity;
        }

        /// <summary>
        /// Quantities in gallons of the same eleven tanks, in the same order as FuelCapacityInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct FuelFillLevel
        {
            public double FuelTankCenterFill;
            public double FuelTankCenter2Fill;
            public double FuelTankCenter3Fill;
            public double FuelTankExternal1Fill;
            public double FuelTankExternal2Fill;
            public double FuelTankLeftAuxFill;
            public double FuelTankLeftMainFill;
            public double FuelTankLeftTipFill;
            public double FuelTankRightAuxFill;
            public double FuelTankRightMainFill;
            public double FuelTankRightTipFill;
        }

        /// <summary>
        /// The ground-service block: GSX core, version, service states, passenger and cargo
        /// counters, refuelling values and vehicle states, the nine exit/service/cargo toggles
        /// (DoorRequest0 to DoorRequest8), the sixteen INTERACTIVE POINT OPEN values
        /// (GsxDoorPosition0 to 15), then the iniBuilds A380 integration flag, the ELDADEX ground
        /// power values, the late cargo 3 toggle and the refuelling time setting, in the order
        /// SetupSimconnectData adds them. The receive handler may overwrite DoorRequest8 on a
        /// local copy before storing it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct GsxLVarStatus
        {
            public double CouatlStarted;
            public double MenuTimeoutSeconds;
            public double UiVerbosity;
            public double VersionMajor;
            public double VersionMinor;
            public double VersionBuild;
            public double BoardingState;
            public double DeboardingState;
            public double CateringState;
            public double RefuelingState;
            public double DepartureState;
            public double DeicingState;
            public double NumPassengers;
            public double NumPassengersBoarding;
            public double NumPassengersDeboarding;
            public double NumPassengersBoardingTotal;
            public double NumPassengersDeboardingTotal;
            public double BoardingCargo;
            public double DeboardingCargo;
            public double BoardingCargoPercent;
            public double DeboardingCargoPercent;
            public double FuelHoseConnected;
            public double FuelCounter;
            public double FuelCounterMax;
            public double FuelPrice;
            public double VehicleFuelTruckState;
            public double VehiclePushbackState;
            public double VehicleCateringState;
            public double VehiclePassengerStairsFrontState;
            public double VehiclePassengerStairsMiddleState;
            public double VehiclePassengerStairsRearState;
            public double VehicleBaggageLoaderFrontState;
            public double VehicleBaggageLoaderRearState;
            public double VehicleBaggageLoaderMainState;
            public double DoorRequest0;
            public double DoorRequest1;
            public double DoorRequest2;
            public double DoorRequest3;
            public double DoorRequest4;
            public double DoorRequest5;
            public double DoorRequest6;
            public double DoorRequest7;
            public double DoorRequest8;
            public double GsxDoorPosition0;
            public double GsxDoorPosition1;
            public double GsxDoorPosition2;
            public double GsxDoorPosition3;
            public double GsxDoorPosition4;
            public double GsxDoorPosition5;
            public double GsxDoorPosition6;
            public double GsxDoorPosition7;
            public double GsxDoorPosition8;
            public double GsxDoorPosition9;
            public double GsxDoorPosition10;
            public double GsxDoorPosition11;
            public double GsxDoorPosition12;
            public double GsxDoorPosition13;
            public double GsxDoorPosition14;
            public double GsxDoorPosition15;
            public double IniA380GsxIntegrationEnabled;
            public double EldadexGroundPowerLightConnected;
            public double EldadexPowerSource;
            public double A220Cargo3DoorRequest;
            public double RefuelingMinimumTimeSeconds;
        }

        /// <summary>
        /// The nine iFly 737 MAX payload stations in kilograms, stations 1 to 9 in order, as the
        /// Ifly737MaxPayloadSet definition adds PAYLOAD STATION WEIGHT:1 to :9.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct Ifly737MaxPayloadStationData
        {
            public double PaxA;
            public double PaxB;
            public double PaxC;
            public double PaxD;
            public double PaxE;
            public double PaxF;
            public double PaxG;
            public double CargoForward;
            public double CargoAft;
        }

        /// <summary>
        /// L:VC_Airstair_Display_VAL (1 when the airstair option is installed) and
        /// L:Animation_FWD_Entry_VAL (forward left door, 0 to 100).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct Ifly737MaxAirstairInstalledState
        {
            public double Installed;
            public double ForwardLeftDoorPosition;
        }

        /// <summary>
        /// The six ELDADEX 737 ground-equipment L:vars in definition order: wheel chocks, GPU hose,
        /// forward stair tape, forward and aft baggage loader lifts, and the airstairs position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct Eldadex737GroundEquipmentState
        {
            public double Chocks;
            public double Gpu;
            public double StairsForwardTape;
            public double BaggageLoaderForwardLift;
            public double BaggageLoaderAftLift;
            public double AirStairs;
        }

        /// <summary>
        /// L:ZFW_Lvar, the ELDADEX 737 zero fuel weight in pounds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct Eldadex737ZfwState
        {
            public double Pounds;
        }

        /// <summary>
        /// The 3 bytes at the model/unit offset of the ELDADEX 737 data area: the aircraft model
        /// number (0 means none) followed by the weight-unit flag (1 kilograms, 0 pounds). Pack = 1
        /// keeps the marshalled size at exactly 3, which the subscription checks.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct EldadexNg3ModelAndWeightData
        {
            public ushort AircraftModel;
            public byte WeightInKg;
        }

        /// <summary>
        /// The single bool-sized byte at the weight-unit offset of the ELDADEX 777 data area:
        /// nonzero means kilograms.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct EldadexNg3WeightUnitData
        {
            public byte WeightInKg;
        }

        /// <summary>
        /// The whole ELDADEX FO CDU client-data block, read from offset 0: 14 rows by 24 columns of
        /// 3-byte cells in column-major order (bytes 0 to 1007) and the powered byte at 1008. A fixed
        /// buffer keeps it blittable at exactly 1009 bytes, the size the screen read requires.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal unsafe struct EldadexFoCduWire
        {
            public fixed byte Bytes[1009];
        }

        /// <summary>
        /// The one L:var a TFDi MD-11 EFB target read defines.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct TfdiMd11EfbTargetReadState
        {
            public double Value;
        }

        /// <summary>
        /// What the iniBuilds A220 GPU attach needs to know before it writes: the beacon light
        /// state (at least 0.5 means on) and the current L:INI_AUTO_GPU_DISCONNECT value, which a
        /// later restore writes back. The read defines LIGHT BEACON and then
        /// L:INI_AUTO_GPU_DISCONNECT, both as FLOAT64.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct IniA220GpuAttachInterlockState
        {
            public double BeaconLights;
            public double AutoGpuDisconnect;
        }

        /// <summary>
        /// A profile GPU monitor read that defines only the monitor's lvar.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct ProfileGroundEquipmentState
        {
            public double GpuAvailable;
        }

        /// <summary>
        /// A profile GPU monitor read that defines the monitor's lvar and then its secondLvar.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct DualProfileGroundEquipmentState
        {
            public double GpuAvailable;
            public double SecondGpuAvailable;
        }

        /// <summary>
        /// Sixteen MSFS 2024 interactive points (Msfs2024InteractivePointCount is 16), six values
        /// each in the order SetupMsfs2024InteractivePointData adds them: type, open EX1, open, and
        /// the X, Y and Z position in feet. StoreMsfs2024InteractivePoints reads the fields by
        /// their Point{i}{suffix} names.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct Msfs2024InteractivePointsData
        {
            public double Point0Type;
            public double Point0Open;
            public double Point0StandardOpen;
            public double Point0PosX;
            public double Point0PosY;
            public double Point0PosZ;
            public double Point1Type;
            public double Point1Open;
            public double Point1StandardOpen;
            public double Point1PosX;
            public double Point1PosY;
            public double Point1PosZ;
            public double Point2Type;
            public double Point2Open;
            public double Point2StandardOpen;
            public double Point2PosX;
            public double Point2PosY;
            public double Point2PosZ;
            public double Point3Type;
            public double Point3Open;
            public double Point3StandardOpen;
            public double Point3PosX;
            public double Point3PosY;
            public double Point3PosZ;
            public double Point4Type;
            public double Point4Open;
            public double Point4StandardOpen;
            public double Point4PosX;
            public double Point4PosY;
            public double Point4PosZ;
            public double Point5Type;
            public double Point5Open;
            public double Point5StandardOpen;
            public double Point5PosX;
            public double Point5PosY;
            public double Point5PosZ;
            public double Point6Type;
            public double Point6Open;
            public double Point6StandardOpen;
            public double Point6PosX;
            public double Point6PosY;
            public double Point6PosZ;
            public double Point7Type;
            public double Point7Open;
            public double Point7StandardOpen;
            public double Point7PosX;
            public double Point7PosY;
            public double Point7PosZ;
            public double Point8Type;
            public double Point8Open;
            public double Point8StandardOpen;
            public double Point8PosX;
            public double Point8PosY;
            public double Point8PosZ;
            public double Point9Type;
            public double Point9Open;
            public double Point9StandardOpen;
            public double Point9PosX;
            public double Point9PosY;
            public double Point9PosZ;
            public double Point10Type;
            public double Point10Open;
            public double Point10StandardOpen;
            public double Point10PosX;
            public double Point10PosY;
            public double Point10PosZ;
            public double Point11Type;
            public double Point11Open;
            public double Point11StandardOpen;
            public double Point11PosX;
            public double Point11PosY;
            public double Point11PosZ;
            public double Point12Type;
            public double Point12Open;
            public double Point12StandardOpen;
            public double Point12PosX;
            public double Point12PosY;
            public double Point12PosZ;
            public double Point13Type;
            public double Point13Open;
            public double Point13StandardOpen;
            public double Point13PosX;
            public double Point13PosY;
            public double Point13PosZ;
            public double Point14Type;
            public double Point14Open;
            public double Point14StandardOpen;
            public double Point14PosX;
            public double Point14PosY;
            public double Point14PosZ;
            public double Point15Type;
            public double Point15Open;
            public double Point15StandardOpen;
            public double Point15PosX;
            public double Point15PosY;
            public double Point15PosZ;
        }

        /// <summary>
        /// One TAXI_PARKING entry of an airport facility reply. The facility definition adds TYPE,
        /// NAME, SUFFIX, NUMBER, HEADING, RADIUS, BIAS_X and BIAS_Z in this order; type, name and
        /// suffix are the raw enum numbers, heading is in degrees and radius and the X/Z offsets
        /// from the airport reference point are in metres.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct NativeTaxiParkingFacilityData
        {
            public int Type;
            public int Name;
            public int Suffix;
            public uint Number;
            public float Heading;
            public float Radius;
            public float BiasX;
            public float BiasZ;
        }
    }
}
