/*
 * The shared state of aircraft door automation and the door operations the GSX jobs, the doors
 * page and the arrival steps share. GsxDoorSections names GSX's ten door request slots in the
 * order GSX reports them (the four exits, the two service doors, then the forward, aft, main and
 * third cargo doors), so a slot index, a section index and a request index are the same number.
 * Every door task is registered under _gsxDoorAutomationLock, per section, in _gsxDoorTasks
 * (GSX-driven work) or _manualDoorTasks (doors page and stairs work), so a new task for a section
 * waits for the ones already running. The file also holds the native interactive point writer,
 * the BlueBird and MSFS 2024 door group resolvers, the runtime door values, the route dispatcher
 * that opens or closes one mapped door, and the group operations built on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// GSX's door request slots in request order: L:FSDT_GSX_AIRCRAFT_EXIT_1..4_TOGGLE,
        /// SERVICE_1..2, CARGO_1..2, MAINCARGO and the third cargo door. The runtime handler's exit
        /// groups fill it in slices of 4, 2 and 4.
        /// </summary>
        internal static readonly string[] GsxDoorSections =
        {
            "exit1", "exit2", "exit3", "exit4",
            "service1", "service2",
            "cargo1", "cargo2", "cargomain", "cargo3"
        };

        /// <summary>
        /// Guards the task maps, the handled set, the door session and the BlueBird cargo owner.
        /// </summary>
        private static readonly object _gsxDoorAutomationLock = new object();

        /// <summary>
        /// The latest GSX-driven door task per section; a finished task left here counts as idle.
        /// </summary>
        private static readonly Dictionary<int, Task> _gsxDoorTasks = new Dictionary<int, Task>();

        /// <summary>
        /// The latest doors-page or stairs task per section; a finished task counts as idle.
        /// </summary>
        private static readonly Dictionary<int, Task> _manualDoorTasks = new Dictionary<int, Task>();

        /// <summary>
        /// Numbers the doors-page commands so the reply and the completion log line match.
        /// </summary>
        private static int _manualDoorCommandSequence;

        /// <summary>
        /// Sections whose current GSX request has already been acted on.
        /// </summary>
        private static readonly HashSet<int> _gsxDoorHandled = new HashSet<int>();

        /// <summary>
        /// Cancels every GSX-driven door task of the current aircraft session; replaced when GSX
        /// stops or the aircraft key changes.
        /// </summary>
        private static CancellationTokenSource _gsxDoorSession = new CancellationTokenSource();

        /// <summary>
        /// The identity, profile and mapping key the current door session belongs to.
        /// </summary>
        private static string? _gsxDoorAircraftKey;

        /// <summary>
        /// 1 while the GSX door worker runs, so only one worker scans the requests at a time.
        /// </summary>
        private static int _gsxDoorWorkerBusy;

        /// <summary>
        /// The loading session that currently owns the BlueBird forward and aft cargo doors, or null.
        /// </summary>
        private static GsxFallbackDoorSession? _bbsCargoDoorOwner;

        /// <summary>
        /// Guards the cached section-to-control mapping and its key.
        /// </summary>
        private static readonly object _gsxDoorMappingLock = new object();

        /// <summary>
        /// The key the cached mapping was built for; null until the first build.
        /// </summary>
        private static string? _gsxDoorMappingKey;

        /// <summary>
        /// The cached section-to-control mapping of the current aircraft.
        /// </summary>
        private static List<GsxTimedDoor> _gsxTimedDoors = new List<GsxTimedDoor>();

        /// <summary>
        /// Guards the door request trace baseline below.
        /// </summary>
        private static readonly object _gsxDoorTraceLock = new object();

        /// <summary>
        /// The aircraft the trace baseline belongs to.
        /// </summary>
        private static string? _gsxDoorTraceIdentity;

        /// <summary>
        /// GSX's running flag at the last trace; null before the first trace or after a reset.
        /// </summary>
        private static bool? _gsxDoorTraceRunning;

        /// <summary>
        /// The request values of the last trace, compared with the next observation.
        /// </summary>
        private static double[] _gsxDoorTraceRequests = Array.Empty<double>();

        /// <summary>
        /// Serialises the airplane-stairs choice and the ELDADEX stairs follower replacement.
        /// </summary>
        private static readonly SemaphoreSlim _airplaneStairsChoiceLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Stops the running ELDADEX stairs follower; null while none runs.
        /// </summary>
        private static CancellationTokenSource? _airplaneStairsChoiceCts;

        /// <summary>
        /// The running ELDADEX stairs follower; null while none runs.
        /// </summary>
        private static Task? _airplaneStairsChoiceTask;

        /// <summary>
        /// Guards the runtime door values below.
        /// </summary>
        private static readonly object _gsxDoorRuntimeCacheLock = new object();

        /// <summary>
        /// The aircraft title the runtime door values belong to.
        /// </summary>
        private static string _gsxDoorRuntimeCacheTitle = "";

        /// <summary>
        /// Door id to the latest runtime value, open percent and whether the value is derived from
        /// another door rather than read for that door itself.
        /// </summary>
        private static readonly Dictionary<int, (int Value, int OpenPercent, bool Derived)> _gsxDoorRuntimeCache =
            new Dictionary<int, (int Value, int OpenPercent, bool Derived)>();

        /// <summary>
        /// When the airstairs part of the runtime door values was last refreshed.
        /// </summary>
        private static DateTime _gsxDoorRuntimeAirstairsUtc = DateTime.MinValue;

        /// <summary>
        /// Opens or closes native interactive points. MSFS 2024 aircraft take the indexed door
        /// events; MSFS 2020 and the A380 route, which read the standard open fraction, take the
        /// interactive point goal. False when nothing could be sent.
        /// </summary>
        private static bool TrySetNativePayloadDoors(IEnumerable<int> points, bool open, string reason)
        {
            List<int> indices = (points ?? Array.Empty<int>()).ToList();
            if (indices.Count == 0)
                return false;
            if (Program.IsMsfs2024Connected && ResolvePayloadAircraftRoute().Route != "inibuilds_a380_stations")
                return Program.TrySetMsfs2024AircraftDoors(indices, open, reason);
            return Program.TrySetInteractivePointGoals(indices, open, reason);
        }

        /// <summary>
        /// The current aircraft's door rule when it drives BlueBird 757 doors by door id, else null.
        /// </summary>
        private static DoorAircraftRouteRule? ResolveBbsGsxDoorRoute()
        {
            DoorAircraftRouteRule? rule = ResolveAircraftProfile(Program.GetAircraftIdentitySnapshot().AircraftFolder)
                ?.Doors?.ToObject<DoorAircraftRouteRule>();
            return rule?.Route == "bbs_757_toggle" ? rule : null;
        }

        /// <summary>
        /// The interactive points of the payload route's configured passenger and cargo doors.
        /// While MSFS 2024 reports points, only configured points it knows are kept, and cargo
        /// points split into forward and rear by their longitudinal position. With waitForPoints
        /// set, it first waits up to five seconds for the point snapshot to arrive.
        /// </summary>
        private static async Task<Msfs2024PayloadDoorGroups> ResolveMsfs2024PayloadDoorGroupsAsync(
            PayloadAircraftRouteMatch route, CancellationToken token, bool waitForPoints)
        {
            IReadOnlyList<Program.MsfsInteractivePointInfo> points = Program.GetMsfs2024InteractivePointsSnapshot();
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (waitForPoints && points.Count == 0 && Program.IsMsfs2024Connected && DateTime.UtcNow < deadline)
            {
                await Task.Delay(250, token);
                points = Program.GetMsfs2024InteractivePointsSnapshot();
            }

            List<int> Known(IEnumerable<int> configured) => configured
                .Where(index => points.Count == 0 || points.Any(point => point.Index == index))
                .Distinct()
                .ToList();

            var groups = new Msfs2024PayloadDoorGroups
            {
                Passenger = Known(route?.PassengerDoorIndices ?? new List<int>()),
                Cargo = Known(route?.CargoDoorIndices ?? new List<int>())
            };
            foreach (int index in groups.Cargo)
            {
                Program.MsfsInteractivePointInfo? point = points.FirstOrDefault(candidate => candidate.Index == index);
                if (point == null)
                    continue;
                (point.PosZ >= 0 ? groups.ForwardCargo : groups.RearCargo).Add(index);
            }
            return groups;
        }

        /// <summary>
        /// Refreshes the runtime door values of one aircraft: every door id of its door rule and
        /// every id already held gets the value the resolver returns for it. Values of another
        /// aircraft are dropped first. affectsAirstairs records that the airstairs were read.
        /// </summary>
        private static void UpdateGsxDoorRuntimeCache(string title, Func<int, (int, int, bool)> resolve, bool affectsAirstairs)
        {
            DoorAircraftRouteRule? rule = ResolveAircraftProfile(Program.GetAircraftIdentitySnapshot().AircraftFolder)
                ?.Doors?.ToObject<DoorAircraftRouteRule>();
            lock (_gsxDoorRuntimeCacheLock)
            {
                if (!string.Equals(_gsxDoorRuntimeCacheTitle, title ?? "", StringComparison.Ordinal))
                {
                    _gsxDoorRuntimeCache.Clear();
                    _gsxDoorRuntimeCacheTitle = title ?? "";
                    _gsxDoorRuntimeAirstairsUtc = DateTime.MinValue;
                }
                IEnumerable<int> doorIds = (rule?.DoorControls ?? new List<GsxDoorControl>())
                    .Select(control => control.DoorId)
                    .Where(id => id > 0)
                    .Concat(_gsxDoorRuntimeCache.Keys)
                    .Distinct()
                    .ToList();
                foreach (int doorId in doorIds)
                    _gsxDoorRuntimeCache[doorId] = resolve(doorId);
                if (affectsAirstairs)
                    _gsxDoorRuntimeAirstairsUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Opens or closes one mapped door through its route and returns once the route has
        /// confirmed it. An unsupported route throws.
        /// </summary>
        private static async Task SetMappedDoorAsync(GsxTimedDoor door, bool open, string title, CancellationToken token)
        {
            switch (door.Route)
            {
                case "msfs2024_native":
                    await SetGsxNativeDoorAsync(door, open, title, token);
                    break;
                case "eldadex_737_lvar":
                    await Program.SetEldadex737DoorOpenAsync(door.Control.Lvar, open, title, token, door.Control.Event, null, true);
                    break;
                case "bbs_757_toggle":
                    await Program.EnsureBbs757DoorStateAsync(door.Control.DoorId, open, title, token, true);
                    break;
                case "tfdi_md11_lvars":
                    await Program.EnsureTfdiMd11DoorStateAsync(door.Control.Lvar, open, title, token);
                    break;
                case "fenix_graphql":
                    await SetGsxFenixDoorAsync(door.Control.DataRef, open, token);
                    break;
                default:
                    throw new InvalidOperationException($"Door route '{door.Route}' cannot be operated automatically.");
            }
        }

        /// <summary>
        /// Queues one door operation as the section's GSX task behind the section's running
        /// manual and GSX tasks. The operation ends quietly when the aircraft has changed, left the
        /// ground or disconnected by the time it runs.
        /// </summary>
        private static Task StartSectionDoorTask(GsxTimedDoor door, bool open, string title, CancellationToken token)
        {
            lock (_gsxDoorAutomationLock)
            {
                _gsxDoorTasks.TryGetValue(door.SectionIndex, out Task? previousGsx);
                _manualDoorTasks.TryGetValue(door.SectionIndex, out Task? previousManual);
                Task task = Task.Run(async () =>
                {
                    if (previousManual != null)
                    {
                        try { await previousManual; } catch { }
                    }
                    if (previousGsx != null)
                    {
                        try { await previousGsx; } catch { }
                    }
                    token.ThrowIfCancellationRequested();
                    if (!Location.Connected || !Location.OnGround || !string.Equals(Location.title, title, StringComparison.Ordinal))
                        return;
                    await SetMappedDoorAsync(door, open, title, token);
                    Log.WriteLog($"[GSX Doors] {door.Name}: {(open ? "open" : "closed")} confirmed.");
                });
                _gsxDoorTasks[door.SectionIndex] = task;
                return task;
            }
        }

        /// <summary>
        /// Opens or closes every GSX-mapped passenger door (exit sections) and, with cargo, every
        /// cargo door of the current aircraft, all at once. A door that fails is logged and left
        /// to the user through a manual-door notice; the others still move.
        /// </summary>
        internal static async Task SetGsxDoorGroupsOpenAsync(bool passengers, bool cargo, bool open, CancellationToken token)
        {
            string title = Location.title ?? "";
            if (!Location.Connected || !Location.OnGround)
                return;
            List<GsxTimedDoor> doors = ResolveGsxTimedDoors()
                .Where(door => door.SectionIndex >= 0 && door.SectionIndex < GsxDoorSections.Length)
                .Where(door => (passengers && GsxDoorSections[door.SectionIndex].StartsWith("exit", StringComparison.Ordinal))
                    || (cargo && GsxDoorSections[door.SectionIndex].StartsWith("cargo", StringComparison.Ordinal)))
                .ToList();
            await Task.WhenAll(doors.Select(door => RunDoorWithNoticeAsync(door, open, title, token)));
        }

        /// <summary>
        /// Opens the mapped doors GSX is currently requesting open that do not yet read open, so
        /// a closing cycle starts from the doors GSX expects.
        /// </summary>
        internal static async Task OpenRequestedGsxDoorsAsync(CancellationToken token)
        {
            string title = Location.title ?? "";
            if (!Location.Connected || !Location.OnGround)
                return;
            var snapshot = Newtonsoft.Json.Linq.JObject.FromObject(Program.GetGsxLVarSnapshot());
            DoorStateSources sources = BuildDoorStateSources(Program.GetAircraftIdentitySnapshot());
            List<GsxTimedDoor> requested = GsxTimedDoorInventory.Capture(snapshot, true, 0, GsxDoorSections.Length, "route door groups")
                .Where(door => GsxTimedDoorInventory.IsOpen(door.SectionIndex, door.DoorIndex, door.Openness))
                .Where(door => sources.DescribeDoor(door).State != "open")
                .ToList();
            await Task.WhenAll(requested.Select(door => RunDoorWithNoticeAsync(door, true, title, token)));
        }

        /// <summary>
        /// Opens or closes the door behind one door control: the mapped door that carries it, or
        /// else a door built from the aircraft's door rule. The control is passed as object so the
        /// program side can hand it on.
        /// </summary>
        internal static async Task SetDoorControlStateAsync(object control, bool open, CancellationToken token)
        {
            if (control is not GsxDoorControl doorControl)
                throw new ArgumentException("A door control is required.", nameof(control));
            string title = Location.title ?? "";
            GsxTimedDoor? door = ResolveGsxTimedDoors().FirstOrDefault(candidate => ReferenceEquals(candidate.Control, doorControl));
            if (door == null)
            {
                string route = ResolveAircraftProfile(Program.GetAircraftIdentitySnapshot().AircraftFolder)
                    ?.Doors?.ToObject<DoorAircraftRouteRule>()?.Route ?? "";
                door = new GsxTimedDoor
                {
                    SectionIndex = doorControl.LegacySectionIndex,
                    Name = doorControl.DoorNames?.FirstOrDefault() ?? doorControl.Id,
                    Route = route,
                    Point = doorControl.MsfsPoint,
                    Control = doorControl
                };
            }
            if (door.SectionIndex >= 0)
                await StartSectionDoorTask(door, open, title, token);
            else
                await SetMappedDoorAsync(door, open, title, token);
        }

        /// <summary>
        /// Runs one section door operation and turns a failure into a log line and a
        /// manual-door notice; a cancellation while the aircraft is no longer current stays quiet.
        /// </summary>
        private static async Task RunDoorWithNoticeAsync(GsxTimedDoor door, bool open, string title, CancellationToken token)
        {
            try
            {
                await StartSectionDoorTask(door, open, title, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested || !Location.Connected
                                                       || !string.Equals(Location.title, title, StringComparison.Ordinal))
            {
            }
            catch (Exception ex)
            {
                Log.WriteLog($"[GSX Doors] {door.Name}: {(open ? "open" : "close")} failed: {ex.Message}");
                NotifyManualDoors(title,
                    $"lanroNor could not {(open ? "open" : "close")} {door.Name} automatically ({ex.Message}). Operate it manually in the aircraft or Doors page.",
                    (open ? "Open " : "Close ") + door.Name + " manually");
            }
        }

        /// <summary>
        /// Closes (or opens) one door of a close-all pass and waits for its route to confirm it.
        /// Cargo doors first wait for the shared baggage-loader settle task. A door tracked by a
        /// section runs as that section's closure task, which also marks the section handled so
        /// GSX's still-active request does not reopen it; an untracked door is driven directly.
        /// Failures end in a manual-door notice rather than an exception.
        /// </summary>
        private static async Task SetGsxSectionAndWaitForDoorStateAsync(
            string route,
            string name,
            bool lvarRoute,
            DoorAircraftRouteRule? rule,
            int sectionIndex,
            bool closed,
            bool isCargoDoor,
            bool trackSection,
            GsxDoorControl? control,
            bool hasPoint,
            int point,
            string loadName,
            Task baggageLoadersSettled,
            bool independentOfGsxDoorSession,
            CancellationToken token)
        {
            string title = Location.title ?? "";
            var door = new GsxTimedDoor
            {
                SectionIndex = sectionIndex,
                Name = string.IsNullOrWhiteSpace(name) ? "Door " + sectionIndex : name,
                Route = route,
                Point = hasPoint || route == "msfs2024_native" ? point : -1,
                Control = control ?? new GsxDoorControl()
            };
            if (lvarRoute && string.IsNullOrWhiteSpace(door.Control.Lvar))
            {
                Log.WriteLog($"[GSX Doors] {loadName}: {door.Name} has no Lvar on route '{rule?.Route}'; left as it is.");
                return;
            }
            if (isCargoDoor && baggageLoadersSettled != null)
                await baggageLoadersSettled;
            token.ThrowIfCancellationRequested();

            if (closed && trackSection)
            {
                await CloseGsxTimedDoorAfterLoadingAsync(door, title, loadName, token, independentOfGsxDoorSession);
                return;
            }
            try
            {
                if (trackSection)
                    await StartSectionDoorTask(door, !closed, title, token);
                else
                    await SetMappedDoorAsync(door, !closed, title, token);
                Log.WriteLog($"[GSX Doors] {loadName}: {door.Name} {(closed ? "closed" : "open")} confirmed.");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested || !Location.Connected
                                                       || !string.Equals(Location.title, title, StringComparison.Ordinal))
            {
            }
            catch (Exception ex)
            {
                Log.WriteLog($"[GSX Doors] {loadName}: {door.Name} could not be {(closed ? "closed" : "opened")}: {ex.Message}");
                NotifyManualDoors(title,
                    $"{loadName}: lanroNor could not {(closed ? "close" : "open")} {door.Name} automatically ({ex.Message}). Operate it manually.",
                    (closed ? "Close " : "Open ") + door.Name + " manually");
            }
        }

        private sealed partial class DoorAircraftRouteRule
        {
            /// <summary>
            /// The aircraft variant the profile's door rule names ("aircraft" in the Doors
            /// block), which picks the variant's door Lvars; empty when the rule names none.
            /// </summary>
            public string Aircraft { get; set; } = "";
        }
    }
}
