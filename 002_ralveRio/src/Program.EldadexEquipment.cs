/*
 * The ELDADEX 737 door, airstair, ground-equipment and zero-fuel-weight state the readers and
 * commands of Program.PayloadAndAirstairs, .Eldadex737GroundEquipment and .AddonAircraftDoors
 * share, and the two pieces that join those readers to the door pages and the GSX airplane-stairs
 * choice: the GSX door section to L:var table, and the follower that moves the built-in airstairs
 * with the forward left door. Door positions are read in percent (0 closed, 100 open); the GPU hose
 * reads above 0.01 when connected.
 */
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// The session each read definition was registered on; a read on any other session
        /// registers its definition again.
        /// </summary>
        private static SimConnect? _eldadexGroundEquipmentDefinitionConnection;
        private static SimConnect? _eldadexZfwDefinitionConnection;
        private static SimConnect? _eldadexDoorDefinitionConnection;

        /// <summary>
        /// 1 while a GPU command holds the FO CDU, else 0; written with Interlocked and Volatile.
        /// </summary>
        private static int _eldadexGpuCommandInProgress;

        /// <summary>
        /// The last airstair toggles sent, as Environment.TickCount64 stamps, so a deploy or
        /// retract is not sent twice while the stairs are still moving.
        /// </summary>
        private static bool _eldadexAirStairsDeploySent;
        private static long _eldadexAirStairsLastDeployTick;
        private static bool _eldadexAirStairsRetractSent;
        private static long _eldadexAirStairsLastRetractTick;

        /// <summary>
        /// The main cargo door's wait for hydraulic pressure: 0 no wait, 1 opening, 2 closing, and
        /// 1 when a GSX request governs the wait. Written and read with Volatile.
        /// </summary>
        private static int _eldadexMainCargoHydraulicWaitDirection;
        private static int _eldadexMainCargoHydraulicWaitRequiresGsxRequest;

        /// <summary>
        /// The cached door sample of the doors page and the session it was read on; the busy flag
        /// keeps one background read at a time. Guarded by _aircraftIdentityLock.
        /// </summary>
        private static Eldadex737DoorState? _eldadexDoorSnapshot;
        private static bool _eldadexDoorSnapshotBusy;
        private static SimConnect? _eldadexDoorSnapshotConnection;

        /// <summary>
        /// The cached L:ZFW_Lvar reading in kilograms (null until one lands), the session it
        /// belongs to and whether a background read is running. Guarded by _eldadexZfwTelemetryLock.
        /// </summary>
        private static double? _eldadexZfwTelemetryKg;
        private static SimConnect? _eldadexZfwTelemetryConnection;
        private static bool _eldadexZfwTelemetryReading;

        /// <summary>
        /// GSX door sections and the ELDADEX 737 door L:vars they stand for.
        /// </summary>
        private static readonly Dictionary<string, string> Eldadex737GsxDoorSectionLvars =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["exit1"] = "L:FwdLeftCabinDoor",
                ["exit2"] = "L:AftLeftCabinDoor",
                ["service1"] = "L:FwdRightCabinDoor",
                ["service2"] = "L:AftRightCabinDoor",
                ["cargo1"] = "L:FwdLwrCargoDoor",
                ["cargo2"] = "L:AftLwrCargoDoor",
                ["cargomain"] = "L:MainCargoDoor"
            };

        /// <summary>
        /// Gives the door L:var behind a GSX door section (exit1, service1, cargo1, ...) on the
        /// ELDADEX 737. Every variant the door rule may name uses the same door L:vars, so the
        /// variant does not change the answer; false for a section the 737 has no door for.
        /// </summary>
        internal static bool TryGetEldadex737DoorLvar(string aircraft, string door, out string lvar)
        {
            lvar = "";
            if (string.IsNullOrWhiteSpace(door) ||
                !Eldadex737GsxDoorSectionLvars.TryGetValue(door.Trim(), out var found))
                return false;
            lvar = found;
            return true;
        }

        /// <summary>
        /// Moves the built-in airstairs with the forward left door until the token ends it: once
        /// the door reads fully open the stairs are deployed if retracted, and when an open door
        /// is seen fully closed again they are retracted. A door between its end positions and a
        /// read that times out change nothing; a change of aircraft or session ends the follower.
        /// </summary>
        internal static async Task FollowEldadex737AirStairsDoorAsync(string title, CancellationToken token)
        {
            bool? lastOpen = null;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                bool? open;
                try
                {
                    open = await GetEldadex737DoorOpenAsync("L:FwdLeftCabinDoor", title, token);
                }
                catch (TimeoutException)
                {
                    open = null;
                }
                if (open == true && lastOpen != true)
                    await DeployEldadex737AirStairsIfRetractedAsync(title, "Forward door open", token);
                else if (open == false && lastOpen == true)
                    await RetractEldadex737AirStairsAfterBoardingAsync(title, token, "Forward door closed");
                if (open.HasValue)
                    lastOpen = open;
                await Task.Delay(500, token);
            }
        }
    }
}
