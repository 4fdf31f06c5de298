/*
 * Holds the shared static state of the Program class, plus a few helpers used when finding
 * installed aircraft folders, Steam library folders and package roots, and when handling the tray
 * icon. Most fields come in groups: a lock or SemaphoreSlim gate, a counter that seeds uint
 * request ids, a ConcurrentDictionary of TaskCompletionSource objects keyed by those ids, and
 * snapshot fields paired with a generation number and UTC times. The folder helpers take a
 * collector by ref and only ever add to it, returning early on blank input. The Steam helpers rely
 * on Directory.Exists or swallow file-system errors, so one bad location does not stop a scan. The
 * tray helpers treat the static trayIcon as possibly gone and check it before each use.
 */
using DiscordRPC;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// Shared by the tray helpers below. ExitProcessNowForForcedRemoteShutdown disposes it and
        /// sets it to null, so every other user must check for null first.
        /// </summary>
        private static NotifyIcon trayIcon;
        /// <summary>
        /// Holds in-flight parking-facility requests keyed by uint request id. The concurrent
        /// dictionary lets different threads add and remove entries without an outside lock.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, AirportParkingFacilityRequest> _airportParkingFacilityRequests = new ConcurrentDictionary<uint, AirportParkingFacilityRequest>();
        private static readonly object _airportParkingFacilityCacheLock = new object();
        /// <summary>
        /// A plain Dictionary, which is not thread-safe, so every access goes through
        /// _airportParkingFacilityCacheLock. Keys compare ignoring case, so "abcd" and "ABCD" share
        /// one entry.
        /// </summary>
        private static readonly Dictionary<string, AirportParkingFacilityCacheEntry> _airportParkingFacilityCache = new Dictionary<string, AirportParkingFacilityCacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starting value of the counter that hands out parking-facility request ids.
        /// </summary>
        private static int _nextAirportParkingFacilityRequest = 0x45504210;
        private static readonly TimeSpan AirportParkingFacilityCacheLifetime = TimeSpan.FromMinutes(10);
        public static bool devMode = true;
        private static DateTime _simConnectLastOpenUtc = DateTime.MinValue;
        private static readonly object _simConnectRecoveryLogLock = new object();
        private static string _simConnectRecoveryReason = "";
        private static readonly object _simConnectLifecycleLock = new object();
        /// <summary>
        /// Retry timing for the simulator connection: poll every 2 s while no simulator is found,
        /// with a retry delay that starts at 5 s and is capped at 30 s.
        /// </summary>
        private static readonly TimeSpan _simConnectNoSimulatorPollInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan _simConnectInitialRetryDelay = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan _simConnectMaximumRetryDelay = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Lazy&lt;T&gt; runs the loader only on first access and runs it once, even when several
        /// threads ask at the same time, so this setting is read a single time per process.
        /// </summary>
        private static readonly Lazy<bool> _networkDiagnosticsEnabled = new Lazy<bool>(LoadNetworkDiagnosticsEnabled);
        private static readonly Lazy<HashSet<string>> _diagnosticIsolationComponents = new Lazy<HashSet<string>>(LoadDiagnosticIsolationComponents);
        private static readonly TimeSpan SocialPresenceUpdateInterval = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan LiveActivityUpdateInterval = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan SocialPresenceReconnectDelay = TimeSpan.FromMinutes(1);
        private static readonly object _socialPresenceLock = new object();
        /// <summary>
        /// Starts with no count and allows at most one. Each Release queues one wake-up, and a
        /// second Release before a waiter takes the first throws SemaphoreFullException, so
        /// signalling code must allow for that.
        /// </summary>
        private static readonly SemaphoreSlim _socialPresenceImmediateSignal = new SemaphoreSlim(0, 1);
        private static int _socialPresenceFreshSimDataSeen;
        private static double _indicatedAltitudeFt = 0;
        private static int _liveActivityRemoteActive;
        private static long _lastLiveActivitySignalTicks;
        private static readonly object _liveActivityStateLock = new object();
        private static string _lastLiveActivityStateKey = "";
        private static readonly object _liveActivityRegistrationLock = new object();
        private static readonly object _lastKnownSimPositionLock = new object();
        private static bool _clearAccessCodeOnProcessExit = true;
        public static bool IsKillingGui = false;
        /// <summary>
        /// These premium and account properties have private setters, so only this class changes
        /// them. PremiumExpiresUtc stays null until a value is assigned.
        /// </summary>
        public static bool IsPremiumUser { get; private set; } = false;
        public static bool HasDevEnvAccess { get; private set; } = false;
        public static string DevEnvFolderName { get; private set; } = "";
        public static bool IsFounderUser { get; private set; } = false;
        public static string PremiumExpiresUtc { get; private set; } = null;

        private static readonly object _blockedPremiumAppsLock = new object();
        /// <summary>
        /// Case-insensitive set of folder names. Every read and write must hold
        /// _blockedPremiumAppsLock, because HashSet is not thread-safe.
        /// </summary>
        private static readonly HashSet<string> _blockedPremiumAppFolders =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A SemaphoreSlim with an initial and maximum count of 1 works as an async-friendly mutex:
        /// one holder at a time, taken with Wait or WaitAsync and freed with Release. The other (1,
        /// 1) gates in this class follow the same pattern.
        /// </summary>
        private static readonly SemaphoreSlim _appInstallValidationLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Passing false to UTF8Encoding means no byte-order mark is written at the start of the
        /// file.
        /// </summary>
        private static readonly Encoding CouatlAddonsIniWriteEncoding = new UTF8Encoding(false);
        private static readonly object _installedSceneryLock = new object();
        /// <summary>
        /// Starts as an explicit "not scanned yet" result instead of null, so code that reads the
        /// snapshot before the first scan gets Success false with a reason.
        /// </summary>
        private static InstalledScenerySnapshot _installedScenerySnapshot = new InstalledScenerySnapshot
        {
            Success = false,
            ScanSkipped = true,
            Reason = "not_scanned_yet"
        };

        private static readonly object _installedAircraftLock = new object();
        private static readonly object _installedAircraftScanLock = new object();
        private static InstalledAircraftSnapshot _installedAircraftSnapshot = new InstalledAircraftSnapshot();

        private static readonly object _aircraftIdentityLock = new object();
        private static AircraftIdentitySnapshot _aircraftIdentity = new AircraftIdentitySnapshot();
        /// <summary>
        /// DateTime.MinValue stands for "never". Elapsed-time checks against it therefore treat the
        /// first request as long overdue.
        /// </summary>
        private static DateTime _lastAircraftLoadedSystemStateRequestUtc = DateTime.MinValue;
        private static uint _aircraftIdentityRequestSequence = 0x64000000;
        private static string _aircraftLoadedEventPath = "";
        private static DateTime _aircraftIdentityLastWaitDiagnosticUtc = DateTime.MinValue;
        private static DateTime _aircraftIdentityResolutionStartedUtc = DateTime.MinValue;

        private static readonly SemaphoreSlim _screenshotCaptureLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// One long-lived client shared by every call, with a 45-second timeout for each request.
        /// </summary>
        private static readonly HttpClient _friendScreenshotHttpClient = new HostedHttpClient
        {
            Timeout = TimeSpan.FromSeconds(45)
        };
        private static readonly SemaphoreSlim _friendScreenshotShareGate = new SemaphoreSlim(1, 1);

        private static readonly object _gsxRemoteV2Lock = new object();
        private static readonly SemaphoreSlim _gsxRemoteV2SendLock = new SemaphoreSlim(1, 1);
        private static DateTime _gsxRemoteV2LastStateUtc = DateTime.MinValue;
        private static bool _gsxRemoteV2Connected;
        private static bool _gsxRemoteV2GsxRunning;
        private static int _gsxRemoteV2Port = 8744;
        private static string _gsxRemoteV2LastError = "";
        /// <summary>
        /// Nullable timestamps: null means no connection or message has been recorded yet.
        /// </summary>
        private static DateTime? _gsxRemoteV2ConnectedUtc;
        private static DateTime? _gsxRemoteV2LastMessageUtc;
        private static string _gsxRemoteV2LastLoggedUiMessageFingerprint = "";
        private static long _gsxRemoteV2CommandSequence;
        private static readonly object _gsxRemoteV2PendingCommandLock = new object();
        /// <summary>
        /// A plain Dictionary of pending command replies keyed by string. It must only be touched
        /// while holding _gsxRemoteV2PendingCommandLock.
        /// </summary>
        private static readonly Dictionary<string, TaskCompletionSource<JObject>> _gsxRemoteV2PendingCommands = new Dictionary<string, TaskCompletionSource<JObject>>();
        private static readonly TimeSpan GsxRemoteV2CommandTimeout = TimeSpan.FromSeconds(30);
        private static string _gsxDepartureStage = "UNKNOWN";
        private static string _nonGsxDepartureEvidence = "none";
        private static string _gsxDepartureEvidence = "none";
        private static readonly SemaphoreSlim _gsxDepartureUiVerbosityGate = new SemaphoreSlim(1, 1);
        private static readonly SemaphoreSlim _gsxSessionCommandGate = new SemaphoreSlim(1, 1);
        
        /// <summary>
        /// Starts unsignaled. Each Set releases exactly one waiter and then resets on its own, so a
        /// second waiter blocks until the next Set.
        /// </summary>
        private static readonly AutoResetEvent simConnectConnectedEvent = new AutoResetEvent(false);
        private static bool onGroundOld = true;

        private static readonly object DeviceIdentityGate = new object();
        public static string AuthenticationFailure { get; private set; } = "sign_in_required";
        private static readonly SemaphoreSlim AuthenticationGate = new SemaphoreSlim(1, 1);
        private static int _backgroundShutdownStarted = 0;
        private static int _safeShutdownStarted = 0;
        private static int _lanroNorSessionEndSent = 0;
        /// <summary>
        /// Starts as an already-completed task with a null result, so awaiting it before any
        /// session start returns at once instead of hitting a null task.
        /// </summary>
        private static Task<string> _lanroNorSessionStart = Task.FromResult<string>(null);

        private static readonly SemaphoreSlim AppStreamLock = new SemaphoreSlim(1, 1);
        public static string LoadedShellStream { get; private set; } = "unknown";
        /// <summary>
        /// Four-letter codes rejected as ICAO identifiers. Matching ignores case, so "orbx" is
        /// rejected just like "ORBX".
        /// </summary>
        private static readonly HashSet<string> InvalidIcaos = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ORBX", "TEST", "MISC", "VDGS", "BASE", "FVFR", "NODE", "NULL", "DOOR",
            "ELDADEX", "OPEN", "PAPA", "FSDT", "PARO", "BLUE", "DATA"
        };

        private static readonly object _gsxLVarStatusLock = new object();
        private static readonly object _gsxLVarSetLock = new object();
        private static readonly object _payloadSetLock = new object();
        private static readonly object _msfs2024InteractivePointsLock = new object();
        private static readonly object _msfs2024DoorEventLock = new object();
        /// <summary>
        /// Last status read and when it was read. The timestamp is null until the first status
        /// arrives.
        /// </summary>
        private static GsxLVarStatus _lastGsxLVarStatus;
        private static DateTime? _lastGsxLVarStatusUtc;
        private static long _lastEldadexElectricalGeneration = -1;
        private static bool _gsxLVarStatusDefinitionReady = false;
        private static bool _msfs2024InteractivePointsDefinitionReady = false;
        private static bool _msfs2024DoorEventsMapped = false;
        private static readonly object _simConnectApplicationIdentityLock = new object();
        private static string _simConnectApplicationName = "";
        private static int _simConnectApplicationVersionMajor = 0;
        private static int _simConnectApplicationVersionMinor = 0;
        private static int _simConnectApplicationBuildMajor = 0;
        private static int _simConnectApplicationBuildMinor = 0;
        private static List<MsfsInteractivePointInfo> _msfs2024InteractivePoints = new List<MsfsInteractivePointInfo>();
        private static string _msfs2024InteractivePointsAircraftTitle = "";
        /// <summary>
        /// Maps service state codes 0 to 6 to display text. Any other code has no entry: the
        /// indexer throws KeyNotFoundException for it, while TryGetValue returns false.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, string> GsxServiceStateLabels =
            new Dictionary<int, string>
            {
                [0] = "Unset / reset / not reporting",
                [1] = "Available to call",
                [2] = "Not available",
                [3] = "Bypassed",
                [4] = "Requested",
                [5] = "In progress",
                [6] = "Completed"
            };

        private static readonly object _bbsGsxHandoverLock = new object();
        /// <summary>
        /// Nine slots, so only indexes 0 to 8 are valid.
        /// </summary>
        private static readonly long[] _bbsGsxDoorRequestSince = new long[9];
        private static long _bbsGsxHandoverGeneration = -1;
        private static PayloadWeightSnapshot _payloadWeightSnapshot = new PayloadWeightSnapshot();
        private static readonly object _bbs757PayloadLVarLock = new object();
        private static readonly object _ifly737MaxPayloadSetLock = new object();
        private static readonly object _ifly737MaxAirstairInstalledIoLock = new object();
        private static int _ifly737MaxAirstairInstalledRequestId = 0x65000000;
        private static readonly ConcurrentDictionary<uint, TaskCompletionSource<Ifly737MaxAirstairInstalledState>> _ifly737MaxAirstairInstalledReads = new ConcurrentDictionary<uint, TaskCompletionSource<Ifly737MaxAirstairInstalledState>>();

        private static readonly object _eldadexGroundEquipmentIoLock = new object();
        private static int _eldadexGroundEquipmentRequestId = 0x63000000;
        private static readonly ConcurrentDictionary<uint, TaskCompletionSource<Eldadex737GroundEquipmentState>> _eldadexGroundEquipmentReads = new ConcurrentDictionary<uint, TaskCompletionSource<Eldadex737GroundEquipmentState>>();

        private static readonly object _eldadexZfwIoLock = new object();
        private static int _eldadexZfwRequestId = 0x62000000;
        private static readonly ConcurrentDictionary<uint, TaskCompletionSource<Eldadex737ZfwState>> _eldadexZfwReads = new ConcurrentDictionary<uint, TaskCompletionSource<Eldadex737ZfwState>>();
        private static readonly object _eldadexZfwFallbackLogLock = new object();
        private static DateTime _eldadexZfwFallbackLastLogUtc = DateTime.MinValue;
        private static readonly object _eldadexZfwTelemetryLock = new object();
        private static long _eldadexZfwTelemetryGeneration = -1;
        private static string _eldadexZfwTelemetryTitle = "";
        private static DateTime _eldadexZfwTelemetryUpdatedUtc = DateTime.MinValue;
        private static DateTime _eldadexZfwTelemetryNextReadUtc = DateTime.MinValue;

        /// <summary>
        /// Eight door L:var names. The door gate array below takes its size from this array's
        /// length.
        /// </summary>
        private static readonly string[] Eldadex737DoorLvars = new[]
        {
            "L:FwdLeftCabinDoor",
            "L:AftLeftCabinDoor",
            "L:FwdLwrCargoDoor",
            "L:AftLwrCargoDoor",
            "L:MainCargoDoor",
            "L:FwdRightCabinDoor",
            "L:AftRightCabinDoor",
            "L:AirStairs"
        };

        /// <summary>
        /// Eight event ids, the same count as Eldadex737DoorLvars.
        /// </summary>
        private static readonly uint[] Eldadex737DoorEvents = new uint[]
        {
            83637u,
            83639u,
            83645u,
            83646u,
            83647u,
            83638u,
            83640u,
            83649u
        };

        private static readonly object _eldadexDoorIoLock = new object();
        /// <summary>
        /// Builds one single-holder gate for each entry in Eldadex737DoorLvars. Adding an L:var
        /// therefore adds a gate automatically, and commands on different indexes do not block each
        /// other.
        /// </summary>
        private static readonly SemaphoreSlim[] _eldadexDoorGates = Enumerable
            .Range(0, Eldadex737DoorLvars.Length)
            .Select(_ => new SemaphoreSlim(1, 1))
            .ToArray();
        private static int _eldadexDoorRequestId = 0x61000000;
        private static readonly ConcurrentDictionary<uint, TaskCompletionSource<Eldadex737DoorState>> _eldadexDoorReads = new ConcurrentDictionary<uint, TaskCompletionSource<Eldadex737DoorState>>();
        private static long _eldadexDoorSnapshotGeneration = -1;
        private static DateTime _eldadexDoorSnapshotUtc = DateTime.MinValue;
        private static DateTime _eldadexDoorSnapshotNextUtc = DateTime.MinValue;

        /// <summary>
        /// Not thread-safe on its own. It maps uint keys handed out from _nextProfileDoorEvent to
        /// Events values.
        /// </summary>
        private static readonly Dictionary<uint, Events> _profileDoorEvents = new Dictionary<uint, Events>();
        private static uint _nextProfileDoorEvent = 0x72000000;

        /// <summary>
        /// Twelve door names: eight passenger doors followed by four cargo doors.
        /// </summary>
        private static readonly string[] TfdiDoorNames = new[]
        {
            "PAX_1L",
            "PAX_2L",
            "PAX_3L",
            "PAX_4L",
            "PAX_1R",
            "PAX_2R",
            "PAX_3R",
            "PAX_4R",
            "CARGO_1R",
            "CARGO_2R",
            "CARGO_BULK",
            "CARGO_MAIN"
        };
        private static readonly object _tfdiDoorReadDefinitionLock = new object();
        private static int _tfdiDoorRequestId = 0x64000000;
        private static readonly ConcurrentDictionary<uint, TaskCompletionSource<TfdiMd11DoorState>> _tfdiDoorReads = new ConcurrentDictionary<uint, TaskCompletionSource<TfdiMd11DoorState>>();

        private static readonly object _bbsDoorReadLock = new object();
        private static readonly SemaphoreSlim _bbsDoorCommandGate = new SemaphoreSlim(1, 1);
        private static int _bbsDoorRequestId = 0x60000000;
        private static readonly ConcurrentDictionary<uint, TaskCompletionSource<Bbs757DoorState>> _bbsDoorReads = new ConcurrentDictionary<uint, TaskCompletionSource<Bbs757DoorState>>();

        private static readonly object _interactivePointGoalLock = new object();

        private static readonly string[] LaunchpadCompanionKeywords =
        {
            "fsuipc", "vpilot", "simlink", "navigraph", "volanta", "yourcontrols",
            "pilot2atc", "beyondatc", "sayintentions", "fsltl", "aig traffic", "elevatex", "elevate x", "spad.next",
            "axis and ohs", "mobiflight", "rex", "bbs_nest", "bluebird nest", "bluebird simulations"
        };

        private static readonly object _launchpadExecutionLock = new object();
        private static long _launchpadAircraftGeneration = -1;
        /// <summary>
        /// Case-insensitive set, guarded by _launchpadExecutionLock.
        /// </summary>
        private static readonly HashSet<string> _launchpadAircraftLaunched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly object _bbs757FuelLVarLock = new object();

        private static readonly object _iniZfwLock = new object();
        private static readonly object _iniCommBusLock = new object();

        private static readonly object _eldadexNg3DataLock = new object();
        private static readonly object _eldadexClientDataRegistrationLock = new object();
        private static readonly object _eldadexNg3SubscriptionLock = new object();
        private static string _eldadexNg3DecodeError = "";
        private static bool _eldadexNg3DataSubscriptionAttempted;
        private static bool _eldadexNg3DataSubscribed;
        private static bool? _eldadexNg3WeightInKg;
        private static ushort? _eldadexNg3AircraftModel;
        private static DateTime _eldadexNg3VariantNextProbeUtc = DateTime.MinValue;
        private static long _eldadexNg3VariantAircraftGeneration = -1;
        private static DateTime _eldadexNg3WeightInKgUpdatedUtc = DateTime.MinValue;
        private static bool _eldadexNg3WeightUnitCheckAttempted;
        private static DateTime _eldadexNg3WeightUnitLastCheckedUtc = DateTime.MinValue;
        private static bool _eldadexNg3DataBroadcastMissing;
        private static string _eldadexNg3DataBroadcastWarningCode = "";
        private static string _eldadexNg3DataBroadcastWarning = "";
        private static readonly object _eldadex777DataLock = new object();
        private static bool _eldadex777DataSubscriptionAttempted;
        private static bool _eldadex777DataSubscribed;
        private static bool? _eldadex777WeightInKg;
        private static DateTime _eldadex777WeightInKgUpdatedUtc = DateTime.MinValue;
        private static bool _eldadex777WeightUnitCheckAttempted;
        private static DateTime _eldadex777WeightUnitLastCheckedUtc = DateTime.MinValue;
        private static bool _eldadex777DataBroadcastMissing;
        private static string _eldadex777DataBroadcastWarningCode = "";
        private static string _eldadex777DataBroadcastWarning = "";
        private static readonly object _eldadexCduDiagnosticsLock = new object();
        /// <summary>
        /// A plain Dictionary of last log times per key, guarded by _eldadexCduDiagnosticsLock.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _eldadexCduDiagnosticsLastLogUtc = new Dictionary<string, DateTime>();
        private static readonly object _eldadexFoCduIoLock = new object();
        private static readonly object _eldadexFoCduReadTransactionLock = new object();
        private static int _eldadexFoCduRequestId = 0x68000000;

        private static readonly ConcurrentDictionary<uint, TaskCompletionSource<EldadexFoCduWire>> _eldadexFoCduReads = new ConcurrentDictionary<uint, TaskCompletionSource<EldadexFoCduWire>>();
        private static long _eldadexCduHealthGeneration = -1;
        private static string _eldadexCduHealthState = "checking";
        private static string _eldadexCduHealthDetail = "Awaiting first CDU screen readback.";
        private static DateTime _eldadexCduHealthLastFailureLoggedUtc = DateTime.MinValue;
        private static DateTime _eldadexCduHealthCheckedUtc = DateTime.MinValue;
        private static DateTime _eldadexCduHealthNextUtc = DateTime.MinValue;
        private static readonly object _eldadexNg3CduEventLock = new object();
        private static bool _eldadexNg3CduEventsMapped;
        private static string _eldadexNg3ConfirmedMenuKeyTitle = "";
        private static readonly object _eldadex777CenterCduEventLock = new object();
        private static bool _eldadex777CenterCduEventsMapped;
        private static DateTime _eldadexPayloadPageUntilUtc = DateTime.MinValue;
        private static string _eldadexPayloadPageTitle = "";
        private static readonly object _eldadexNg3RightCduFuelPageStateLock = new object();
        private static DateTime _eldadexNg3RightCduFuelPageLikelyUntilUtc = DateTime.MinValue;
        /// <summary>
        /// A five-minute window used with _eldadexNg3RightCduFuelPageLikelyUntilUtc.
        /// </summary>
        private static readonly TimeSpan EldadexNg3RightCduFuelPageCacheDuration = TimeSpan.FromMinutes(5);
        private static readonly object _eldadexNg3RightCduUserInteractionLock = new object();
        private static bool _eldadexNg3RightCduUserInteractionMonitorActive;
        private static bool _eldadexNg3RightCduUserInteractionDetected;
        private static DateTime _eldadexNg3RightCduUserInteractionLastUtc = DateTime.MinValue;
        private static readonly object _tfdiMd11LVarLock = new object();
        private static readonly SemaphoreSlim _tfdiMd11EfbApplyGate = new SemaphoreSlim(1, 1);
        private static int _tfdiMd11EfbReadRequestId = 0x65000000;
        private static readonly ConcurrentDictionary<uint, TaskCompletionSource<TfdiMd11EfbTargetReadState>> _tfdiMd11EfbTargetReads = new ConcurrentDictionary<uint, TaskCompletionSource<TfdiMd11EfbTargetReadState>>();
        private static TfdiMd11EfbReadbackSnapshot _tfdiMd11EfbVerified = new TfdiMd11EfbReadbackSnapshot();
        private static readonly SemaphoreSlim _tfdiMd11DirectFuelGate = new SemaphoreSlim(1, 1);
        private static readonly SemaphoreSlim _tfdiMd11FuelZfwSequenceGate = new SemaphoreSlim(1, 1);
        private static string _tfdiMd11LastDirectFuelTitle = "";
        private static string _tfdiMd11ErTitle = "";
        /// <summary>
        /// Eight fuel-tank L:var names in a fixed order. Code that reads them by position depends
        /// on that order.
        /// </summary>
        private static readonly string[] TfdiMd11DirectTankLvars = new[]
        {
            "L:MD11_EXTCTL_FUEL_TANK1",
            "L:MD11_EXTCTL_FUEL_TANK3",
            "L:MD11_EXTCTL_FUEL_TANK2",
            "L:MD11_EXTCTL_FUEL_AUXUPR",
            "L:MD11_EXTCTL_FUEL_AUXLWR",
            "L:MD11_EXTCTL_FUEL_TAIL",
            "L:MD11_EXTCTL_FUEL_FWDAUXL",
            "L:MD11_EXTCTL_FUEL_FWDAUXR"
        };
        private static readonly object _fbwA32nxLVarLock = new object();
        private static readonly SemaphoreSlim _nativeJetwayRequestLock = new SemaphoreSlim(1, 1);
        private static readonly object _nativeJetwayPendingLock = new object();
        private static readonly object _profileGroundEquipmentIoLock = new object();
        private static int _profileGroundEquipmentRequestId = 0x69000000;
        private static readonly ConcurrentDictionary<uint, TaskCompletionSource<DualProfileGroundEquipmentState>> _profileGroundEquipmentReads = new ConcurrentDictionary<uint, TaskCompletionSource<DualProfileGroundEquipmentState>>();
        private static int _iniA220GpuAttachInterlockRequestId = 0x69100000;
        private static readonly ConcurrentDictionary<uint, TaskCompletionSource<IniA220GpuAttachInterlockState>> _iniA220GpuAttachInterlockReads = new ConcurrentDictionary<uint, TaskCompletionSource<IniA220GpuAttachInterlockState>>();
        private static long _profileGroundEquipmentSnapshotGeneration = -1;
        private static DateTime _profileGroundEquipmentSnapshotUtc = DateTime.MinValue;
        private static DateTime _profileGroundEquipmentSnapshotNextUtc = DateTime.MinValue;

        /// <summary>
        /// Records that a package path names an aircraft.cfg or panel cfg directly inside
        /// SimObjects/Airplanes/&lt;folder&gt;. It creates the folder's entry on first sight and
        /// sets one flag per call, so an aircraft file and a panel file from the same folder end up
        /// on one entry.
        /// </summary>
        private static void AddCfgAircraftAnchor(string rawPath, ref CfgAircraftAnchorScanner scanner)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return;
            }

            // Backslashes become slashes and leading slashes are dropped before matching. For
            // example, "\\x\\SimObjects\\Airplanes\\A320\\panel.cfg" becomes
            // "x/SimObjects/Airplanes/A320/panel.cfg", which gives folder "A320" and kind "panel".
            // The (?:^|/) prefix means "MySimObjects/..." does not match. Because [^/]+ cannot
            // contain a slash, a cfg file nested deeper than the folder is also rejected.
            var match = Regex.Match(
                rawPath.Replace('\\', '/').TrimStart('/'),
                @"(?:^|/)SimObjects/Airplanes/([^/]+)/(aircraft|panel(?:\.[^/]+)?)\.cfg$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return;
            }

            var folder = match.Groups[1].Value.Trim();
            // "." and ".." would point at the current or parent directory rather than an aircraft
            // folder, so they are skipped.
            if (string.IsNullOrWhiteSpace(folder) || folder == "." || folder == "..")
            {
                return;
            }

            if (!scanner.folders.TryGetValue(folder, out var files))
            {
                files = new AircraftFolderFiles { Folder = folder };
                scanner.folders[folder] = files;
            }

            // Group 2 is either "aircraft" or starts with "panel". The else branch therefore
            // covers both panel.cfg and panel.<suffix>.cfg, such as panel.xml.cfg.
            if (match.Groups[2].Value.Equals("aircraft", StringComparison.OrdinalIgnoreCase))
            {
                files.HasAircraftCfg = true;
            }
            else
            {
                files.HasPanelCfg = true;
            }
        }
        /// <summary>
        /// Turns null into an empty string, collapses every run of whitespace (newlines included)
        /// into one space, and trims. Text longer than maximumLength is cut and an ellipsis is
        /// appended, so the result can be one character longer than the limit. For example, "a\n\n
        /// b  c" with a limit of 3 becomes "a b c" (5 chars) and then "a b…". maximumLength must be
        /// zero or more, or Substring throws.
        /// </summary>
        internal static string BoundedSecurityEvidence(string value, int maximumLength)
        {
            value = Regex.Replace(value ?? "", @"\s+", " ").Trim();
            return value.Length <= maximumLength
                ? value
                : value.Substring(0, maximumLength) + "…";
        }

        /// <summary>
        /// Adds the folder only if it exists. Directory.Exists returns false rather than throwing
        /// for bad or inaccessible paths. Nothing here checks for duplicates.
        /// </summary>
        private static void AddSteamRootFolderOnly(string folder, ref FolderOnlySteamRootCollector collector)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            if (Directory.Exists(folder))
            {
                collector.results.Add(folder);
            }
        }

        /// <summary>
        /// Hides the icon, clears its image, disposes it and sets the field to null, so later tray
        /// code sees it as gone. It then ends the message loop on the calling thread with
        /// Application.ExitThread. All exceptions are swallowed, so a failure in one step never
        /// interrupts the shutdown.
        /// </summary>
        internal static void ExitProcessNowForForcedRemoteShutdown()
        {
            try
            {
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Icon = null;
                    trayIcon.Dispose();
                    trayIcon = null;
                }

                try
                {
                    System.Windows.Forms.Application.ExitThread();
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Tries a Windows toast first and stops there if it succeeds. Otherwise it falls back to a
        /// tray balloon, but only while the icon exists and is visible. Any failure is written to
        /// the console instead of being thrown.
        /// </summary>
        internal static void ShowHostModeTrayNotification()
        {
            try
            {
                if (TryShowHostModeWindowsToast())
                {
                    return;
                }

                if (trayIcon == null || !trayIcon.Visible)
                {
                    return;
                }

                trayIcon.BalloonTipTitle = "lanroNor is running in Host Mode";
                trayIcon.BalloonTipText = "The lanroNor window has been closed, but lanroNor is still running. Use the system tray icon to reopen it.";
                trayIcon.BalloonTipIcon = ToolTipIcon.None;
                // Asks Windows Forms to show the balloon with a 5000 ms timeout.
                trayIcon.ShowBalloonTip(5000);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Tray] Failed to show Host Mode notification: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the steamapps/common folder of the Steam root, then of every extra library listed
        /// in steamapps/libraryfolders.vdf. Environment variables are expanded first, so
        /// "%ProgramFiles(x86)%\\Steam" works.
        /// </summary>
        private static void AddSteamLibraryCommonFoldersOnly(string steamRoot, ref RecursiveSteamLibraryCommonCollector collector)
        {
            if (string.IsNullOrWhiteSpace(steamRoot))
            {
                return;
            }

            // One catch covers the whole sequence. If reading the VDF throws, the root's common
            // folder is already added, but the libraries it lists are skipped.
            try
            {
                steamRoot = Environment.ExpandEnvironmentVariables(steamRoot);
                if (!Directory.Exists(steamRoot))
                {
                    return;
                }

                AddSteamLibraryCommonFolderOnly(steamRoot, ref collector);
                var libraryVdf = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
                var roots = ReadSteamLibraryRootsFromVdf(libraryVdf);

                foreach (var root in roots)
                {
                    AddSteamLibraryCommonFolderOnly(root, ref collector);
                }
            }
            catch
            {
                // Ignore missing Steam installs and VDF parse errors.
            }
        }
        /// <summary>
        /// For "D:\\SteamLibrary" it checks "D:\\SteamLibrary\\steamapps\\common" and adds that
        /// path only if it exists. Errors are ignored, so one unreachable library does not stop the
        /// others.
        /// </summary>
        private static void AddSteamLibraryCommonFolderOnly(string libraryRoot, ref RecursiveSteamLibraryCommonCollector collector)
        {
            if (string.IsNullOrWhiteSpace(libraryRoot))
            {
                return;
            }

            try
            {
                libraryRoot = Environment.ExpandEnvironmentVariables(libraryRoot);
                var commonFolder = Path.Combine(libraryRoot, "steamapps", "common");

                if (Directory.Exists(commonFolder))
                {
                    collector.commonFolders.Add(commonFolder);
                }
            }
            catch
            {
                // Ignore inaccessible Steam library locations.
            }
        }
        /// <summary>
        /// Records one package root per simulator and path. The folder name comes from the last
        /// path segment after trailing separators are removed. If that is empty, for instance when
        /// the path is only separators, fallbackFolderName is used instead.
        /// </summary>
        private static void AddIniPackageRoot(
            string sim,
            string fallbackFolderName,
            string fullPath,
            string sourceType,
            string sourceBucket,
            ref IniPackageRootCollector collector)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return;
            }

            var root = fullPath.Trim();
            var normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var folderName = Path.GetFileName(normalizedRoot);

            if (string.IsNullOrWhiteSpace(folderName))
            {
                folderName = fallbackFolderName;
            }

            // The NUL character cannot appear in a path, so joining with it keeps every distinct
            // pair of sim and path on a distinct key. Paths that differ only by a trailing
            // separator share a key.
            var key = sim + "\0" + normalizedRoot;

            // HashSet.Add returns false for a key it already holds, so only the first call for a
            // sim and path is kept. The stored root keeps any trailing separator, because only
            // whitespace is trimmed from it.
            if (collector.seenPaths.Add(key))
            {
                collector.packageRoots.Add((sim, folderName, root, sourceType, sourceBucket));
            }
        }
    }
}
