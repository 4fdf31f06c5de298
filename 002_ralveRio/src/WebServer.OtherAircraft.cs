/*
 * Shared state of the smaller aircraft integrations of the web server: the BlueBird 757 door cache
 * (WebServer.ManualDoors), the FSLabs SetFuel client (WebServer.AddonFuelChannels), the L:var lists
 * the FlyByWire fuel route reports (WebServer.AddonFuelChannels), the title markers of the
 * iniBuilds aircraft fuelled through their FuelEvent (WebServer.IflyIniBuilds), the A220 beacon
 * override of the GPU attach (WebServer.GroundPowerDeparture, .GsxMenuCommandSender) with the
 * aircraft folder its GPU monitor belongs to, and the identity check of the iniBuilds A380 payload
 * reset (WebServer.UnifiedPayload).
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// The door cache of GetCachedBbs757DoorFractions, keyed by BlueBird door number and
        /// guarded by _bbs757DoorSnapshotLock: the aircraft it belongs to, the last fractions,
        /// when they were read and last attempted, whether a read is running, and when a failure
        /// was last logged.
        /// </summary>
        private static readonly object _bbs757DoorSnapshotLock = new object();
        private static string _bbs757DoorSnapshotAircraft;
        private static Dictionary<int, double?> _bbs757DoorSnapshotFractions;
        private static DateTime _bbs757DoorSnapshotReadUtc = DateTime.MinValue;
        private static DateTime _bbs757DoorSnapshotAttemptUtc = DateTime.MinValue;
        private static bool _bbs757DoorSnapshotReading;
        private static DateTime _bbs757DoorLastErrorLogUtc = DateTime.MinValue;

        /// <summary>
        /// Client of the FSLabs SetFuel endpoint on localhost:8080; callers pass their tokens, and
        /// a call still ends after ten seconds.
        /// </summary>
        private static readonly HttpClient _fslabsFuelHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// The L:vars the A32NX instant fuel writer sets, in the order it sets them.
        /// </summary>
        private static readonly string[] FbwA32nxFuelLvars =
        {
            "L:A32NX_FUEL_DESIRED",
            "L:A32NX_FUEL_TOTAL_DESIRED",
            "L:A32NX_FUEL_DESIRED_PERCENT",
            "L:A32NX_FUEL_LEFT_AUX_DESIRED",
            "L:A32NX_FUEL_RIGHT_AUX_DESIRED",
            "L:A32NX_FUEL_LEFT_MAIN_DESIRED",
            "L:A32NX_FUEL_RIGHT_MAIN_DESIRED",
            "L:A32NX_FUEL_CENTER_DESIRED",
            "L:A32NX_EFB_REFUEL_RATE_SETTING",
            "L:A32NX_REFUEL_STARTED_BY_USR"
        };

        /// <summary>
        /// The L:vars the A380X writer sets: the totals, the rate and the start latch only.
        /// </summary>
        private static readonly string[] FbwA380xFuelLvars =
        {
            "L:A32NX_FUEL_DESIRED",
            "L:A32NX_FUEL_TOTAL_DESIRED",
            "L:A32NX_FUEL_DESIRED_PERCENT",
            "L:A32NX_EFB_REFUEL_RATE_SETTING",
            "L:A32NX_REFUEL_STARTED_BY_USR"
        };

        /// <summary>
        /// Title markers of the iniBuilds aircraft that take fuel through the FuelEvent route: the
        /// A350 and the A340, which share iniBuilds' weight-and-balance events.
        /// </summary>
        private static readonly string[] IniBuildsFuelEventAircraftMarkers = { "A350", "A340" };

        /// <summary>
        /// The A220 beacon override: while the beacon was on at GPU attach, L:INI_AUTO_GPU_DISCONNECT
        /// is held at 0 and a watcher restores it once the beacon is off. The watcher's task and
        /// its cancellation are replaced together under _iniA220GpuBeaconOverrideLock.
        /// </summary>
        private static readonly object _iniA220GpuBeaconOverrideLock = new object();
        private static CancellationTokenSource _iniA220GpuBeaconRestoreCancel;
        private static Task _iniA220GpuBeaconRestoreTask;

        /// <summary>
        /// Before each write and check of the A380 payload reset: throws OperationCanceledException
        /// once a newer payload operation has started or another aircraft is loaded, and
        /// InvalidOperationException when an aircraft reset is no longer allowed.
        /// </summary>
        private static void PreserveA380ResetIdentity(ref A380PayloadOperation identity)
        {
            ThrowIfPayloadResetSuperseded(identity.resetOperationId, identity.resetAircraftTitle);
        }

        internal sealed partial record GroundEquipmentStateMonitor
        {
            /// <summary>
            /// The aircraft folder whose profile the monitor was read from; the A220 GPU route
            /// tests it and confirms its attach on that aircraft only. Null when not known.
            /// </summary>
            public string AircraftFolder { get; init; }
        }
    }
}
