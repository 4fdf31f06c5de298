/*
 * Nested helper types for the web server: an in-memory app bundle cache, small result holders for
 * install checks and network sign-in, GSX door mappings, and a session that opens and closes
 * aircraft doors around ground loading. The session's StartAsync resolves which doors are timed,
 * native or manual for the current aircraft route, and either leaves opening to individual GSX
 * requests, opens BlueBird cargo doors itself, or starts native interactive-point control. The
 * close methods and FinishAsync then shut the same doors once loading completes, and Dispose
 * cancels whatever is still running. Sessions share _gsxDoorAutomationLock, _bbsCargoDoorOwner and
 * _gsxDoorTasks with the rest of WebServer, and every step rechecks that the same aircraft is
 * still connected and on the ground.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio;

internal partial class WebServer
{
    /// <summary>
    /// Records compare arrays by reference, so two drafts with equal contents in BaseOrder or Order
    /// are not equal unless they share the same array instances.
    /// </summary>
    private sealed record AppOrderDraft(string BaseRevision, string[] BaseOrder, string[] Order);

    /// <summary>
    /// Keeps a zip archive open over an in-memory stream, with entries looked up by name ignoring
    /// case, a byte cache per entry, and a last-access time that lets a caller measure how long the
    /// bundle has sat unused.
    /// </summary>
    private sealed class AppBinMemoryCache : IDisposable
    {
        public MemoryStream ZipMemory { get; init; }

        public ZipArchive Zip { get; init; }

        public void Touch()
        {
            // Interlocked keeps the 64-bit timestamp from tearing when Touch and IdleTime run on
            // different threads.
            Interlocked.Exchange(ref _lastAccessTimestamp, Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// Built from Stopwatch ticks rather than wall-clock time, so changes to the system clock
        /// do not shift the idle time.
        /// </summary>
        public TimeSpan IdleTime => Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastAccessTimestamp));

        /// <summary>
        /// The archive is disposed before its backing stream, each in its own try, so a failure in
        /// one still lets the other be released; exceptions are swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Zip.Dispose();
            }
            catch
            {
            }
            try
            {
                ZipMemory.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Set at construction, so a new cache counts as just used until Touch is first called.
        /// </summary>
        private long _lastAccessTimestamp = Stopwatch.GetTimestamp();

        /// <summary>
        /// Init-only so the creator can supply a prefilled map; the default uses OrdinalIgnoreCase
        /// so entry names match regardless of case.
        /// </summary>
        public Dictionary<string, ZipArchiveEntry> Entries { get; init; } = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Get-only, so every user of this cache locks on the same instance for its whole lifetime.
        /// </summary>
        public object ZipReadLock { get; } = new object();

        /// <summary>
        /// Uses the same case-insensitive comparer as Entries so both maps resolve a name to the
        /// same key.
        /// </summary>
        public Dictionary<string, byte[]> EntryBytes { get; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Known separates "not determined" from a determined IsPremiumApp of false; Source defaults to
    /// empty rather than null.
    /// </summary>
    private sealed class InstallPremiumResolution
    {
        public bool Known { get; set; }

        public bool IsPremiumApp { get; set; }

        public string Source { get; set; } = "";
    }

    /// <summary>
    /// Property names are lower_snake to line up with the token response's JSON field names; every
    /// reference member defaults to a non-null value.
    /// </summary>
    private class VatsimTokenResponse
    {
        public int expires_in { get; set; }

        public string token_type { get; set; } = "";

        public string access_token { get; set; } = "";

        public string refresh_token { get; set; } = "";

        public List<string> scopes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Token stays null unless set, and Error defaults to empty.
    /// </summary>
    private class TokenExchangeResult
    {
        public bool Success { get; set; }

        public VatsimTokenResponse? Token { get; set; }

        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Carries the unparsed user JSON in RawJson alongside a success flag and error text.
    /// </summary>
    private class VatsimUserResult
    {
        public bool Success { get; set; }

        public string Error { get; set; } = "";

        public string RawJson { get; set; } = "";
    }

    /// <summary>
    /// Holds the alternative ways one door can be addressed: by GSX section or point, by event, by
    /// door id, or by name, data ref or Lvar.
    /// </summary>
    private sealed partial class GsxDoorControl
    {
        public bool ShowOnDoorsPage { get; set; }

        public string? GsxSection { get; set; }

        public bool GsxByPoint { get; set; }

        public int? PointIndex { get; set; }

        public uint? Event { get; set; }

        public int DoorId { get; set; }

        public List<string> DoorNames { get; set; } = new List<string>();

        public string Id { get; set; } = "";

        public string DataRef { get; set; } = "";

        public string Lvar { get; set; } = "";
    }

    /// <summary>
    /// SectionIndex indexes GsxDoorSections, which StartAsync uses to split doors into passenger
    /// and cargo groups.
    /// </summary>
    private sealed partial class GsxTimedDoor
    {
        public int SectionIndex;

        public string Name = "";

        public string Route = "";

        public GsxDoorControl Control = new GsxDoorControl();

        /// <summary>
        /// -1 means the door has no native interactive point; AddNativeControl matches only points
        /// of 0 or above.
        /// </summary>
        public int Point = -1;
    }

    /// <summary>
    /// Tracks one loading run, which doors it requested and the tasks that open and close them; it
    /// is bound to the aircraft loaded when it was created.
    /// </summary>
    private sealed class GsxFallbackDoorSession : IDisposable
    {
        private readonly CancellationTokenSource _cancel;

        private bool _passengersRequested;

        private Task? _timedPassengerClosing;

        private bool _cargoRequested;

        private bool _bbsCargoOwned;

        private Task? _timedCargoClosing;

        /// <summary>
        /// Ownership lapses as soon as the session is cancelled, the sim disconnects, the aircraft
        /// leaves the ground or a different aircraft is loaded.
        /// </summary>
        public bool OwnsBbsCargoDoors => _bbsCargoOwned && !_cancel.IsCancellationRequested && Location.Connected && Location.OnGround && Location.title == _title;

        /// <summary>
        /// Captured when the object is built, since field initializers run before the constructor
        /// body; CheckCurrent compares against it to notice an aircraft change.
        /// </summary>
        private readonly string _title = Location.title ?? "";

        private readonly List<Func<bool, Task>> _controls = new List<Func<bool, Task>>();

        private readonly List<string> _manual = new List<string>();

        /// <summary>
        /// Starts out completed, so FinishAsync, CloseTimedCargoAsyncCore and Dispose can await it
        /// even on routes where StartAsync never assigns it.
        /// </summary>
        private Task _opening = Task.CompletedTask;

        private List<GsxTimedDoor> _timedPassengerDoors = new List<GsxTimedDoor>();

        private List<GsxTimedDoor> _timedCargoDoors = new List<GsxTimedDoor>();

        public GsxFallbackDoorSession(CancellationToken token)
        {
            // Linked so cancelling the caller's token cancels this session, while Dispose can
            // still cancel the session on its own.
            _cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        }

        private void CheckCurrent()
        {
            _cancel.Token.ThrowIfCancellationRequested();
            // An aircraft change, disconnect or takeoff is reported as cancellation so every door
            // step stops on the same path as a real cancel.
            if (!Location.Connected || !Location.OnGround || Location.title != _title)
            {
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Cancellation is ignored silently only while the session is actually invalid; any other
        /// failure, including a stray cancellation, is logged and the user is asked to work that
        /// door by hand unless the session was cancelled.
        /// </summary>
        private async Task RunControlAsync(string name, bool open, Func<Task> action)
        {
            try
            {
                await Program.SimOperationRecovery.ExecuteAsync(async () =>
                {
                    CheckCurrent();
                    await action();
                });
            }
            catch (OperationCanceledException) when (_cancel.IsCancellationRequested || !Location.Connected || !Location.OnGround || Location.title != _title)
            {
            }
            catch (Exception ex)
            {
                Log.WriteLog("[GSX Doors] " + name + ": " + ex.Message);
                if (!_cancel.IsCancellationRequested)
                {
                    NotifyManualDoors(_title, $"Please {(open ? "open" : "close")} {name} manually.", null);
                }
            }
        }

        public async Task StartAsync(PayloadAircraftRouteMatch route, bool passengers, bool cargo)
        {
            List<GsxTimedDoor> timed = ResolveGsxTimedDoors();
            _passengersRequested = passengers;
            // Sections exit1 to exit4 count as passenger doors; cargo1, cargo2, cargomain and
            // cargo3 count as cargo doors.
            _timedPassengerDoors = timed.Where(d => GsxDoorSections[d.SectionIndex] is "exit1" or "exit2" or "exit3" or "exit4").ToList();
            _cargoRequested = cargo;
            _timedCargoDoors = timed.Where(d => GsxDoorSections[d.SectionIndex] is "cargo1" or "cargo2" or "cargomain" or "cargo3").ToList();
            // Lower 2L and 4L are added with native points 1 and 3 when no mapping covers them, so
            // the passenger close step still shuts them after loading.
            if (route.Route == "inibuilds_a380_stations")
            {
                CheckCurrent();
                if (!_timedPassengerDoors.Any(d => d.Point == 3))
                {
                    _timedPassengerDoors.Add(new GsxTimedDoor { SectionIndex = 2, Name = "Lower 4L", Route = "msfs2024_native", Point = 3 });
                }
                if (!_timedPassengerDoors.Any(d => d.Point == 1))
                {
                    _timedPassengerDoors.Add(new GsxTimedDoor { SectionIndex = 1, Name = "Lower 2L", Route = "msfs2024_native", Point = 1 });
                }
                Log.WriteLog("[GSX Doors] A380 Lower 4L remains under manual control during boarding.");
            }
            // These routes return without opening anything, leaving _opening completed; each door
            // waits for its own GSX request.
            if (route.Route is "inibuilds_a350_setzfw" or "inibuilds_a380_stations")
            {
                string label = route.Route == "inibuilds_a380_stations" ? "A380" : "A350";
                CheckCurrent();
                Log.WriteLog($"[GSX Doors] {label} waiting for individual GSX door requests: {timed.Count} timed mappings.");
                // && binds tighter than ||, so the warning appears when passengers are requested
                // with no passenger mapping, or cargo is requested with no cargo mapping.
                if (passengers && _timedPassengerDoors.Count == 0 || cargo && _timedCargoDoors.Count == 0)
                {
                    NotifyManualDoors(_title, label + " GSX door mapping unavailable for one or more loading groups. Please operate those doors when GSX requests them.", null);
                }
                return;
            }
            if (route.Route == "tfdi_md11_zfw")
            {
                CheckCurrent();
                Log.WriteLog($"[GSX Doors] TFDi MD-11 waiting for individual GSX door requests: {timed.Count} mappings.");
                if (passengers && _timedPassengerDoors.Count == 0 || cargo && _timedCargoDoors.Count == 0)
                {
                    Log.WriteLog("[GSX Doors] TFDi MD-11: no mapped doors for one or more loading groups; ignoring unsupported requests without a toast.");
                }
                return;
            }
            // Chosen by the fuel route resolver, not by the payload route that was passed in.
            if (ResolveFuelAircraftRoute().Route == "eldadex_737")
            {
                CheckCurrent();
                Log.WriteLog($"[GSX Doors] ELDADEX 737 waiting for individual GSX door requests: {timed.Count} mappings.");
                if (passengers && _timedPassengerDoors.Count == 0 || cargo && _timedCargoDoors.Count == 0)
                {
                    NotifyManualDoors(_title, "ELDADEX 737 door mapping unavailable. Please operate doors as requested by GSX.", null);
                }
                return;
            }
            DoorAircraftRouteRule? bbsRoute = ResolveBbsGsxDoorRoute();
            if (route.Route == "fenix_graphql")
            {
                CheckCurrent();
                Log.WriteLog($"[GSX Doors] Fenix v3 waiting for individual GSX door requests: mapped={timed.Count}, passenger={_timedPassengerDoors.Count}, cargo={_timedCargoDoors.Count}.");
                if (passengers && _timedPassengerDoors.Count == 0 || cargo && _timedCargoDoors.Count == 0)
                {
                    NotifyManualDoors(_title, "Fenix GSX door mapping unavailable for one or more loading groups. Please operate those doors when GSX requests them.", null);
                }
                return;
            }
            if (bbsRoute != null)
            {
                CheckCurrent();
                if (cargo)
                {
                    // Replaces the cargo mapping with BlueBird door ids: forward ids become
                    // section 6 entries and aft ids become section 7 entries.
                    _timedCargoDoors = bbsRoute.ForwardCargoDoorIds
                        .Select(id => new GsxTimedDoor { SectionIndex = 6, Name = "Forward cargo", Route = "bbs_757_toggle", Point = -1, Control = new GsxDoorControl { DoorId = id } })
                        .Concat(bbsRoute.AftCargoDoorIds.Select(id => new GsxTimedDoor { SectionIndex = 7, Name = "Aft cargo", Route = "bbs_757_toggle", Point = -1, Control = new GsxDoorControl { DoorId = id } }))
                        .ToList();
                    Task[] priorRequests;
                    // Ownership is claimed under the shared lock, and any pending request tasks
                    // for sections 6 or 7 are captured at that moment so opening can wait for
                    // them.
                    lock (_gsxDoorAutomationLock)
                    {
                        _bbsCargoOwned = true;
                        Volatile.Write(ref _bbsCargoDoorOwner, this);
                        priorRequests = _timedCargoDoors.Where(d => _gsxDoorTasks.ContainsKey(d.SectionIndex)).Select(d => _gsxDoorTasks[d.SectionIndex]).ToArray();
                    }
                    // Assigned before awaiting so CloseTimedCargoAsyncCore and FinishAsync await
                    // this same opening.
                    _opening = OpenBbsCargoAsync(priorRequests);
                    await _opening;
                }
                Log.WriteLog("[GSX Doors] BlueBird cargo follows loading start/completion; passengers follow individual GSX requests.");
                return;
            }
            bool nativePassengers = passengers;
            bool nativeCargo = cargo;
            if (nativePassengers | nativeCargo)
            {
                Msfs2024PayloadDoorGroups groups = await ResolveMsfs2024PayloadDoorGroupsAsync(route, _cancel.Token, false);
                if (nativePassengers && groups.Passenger.Count == 0)
                {
                    // Fallback: if the resolver found no passenger doors and exactly one Type 0
                    // point sits at PosX below -0.1, that point is used. For example, Type 0
                    // points at PosX -1.2 and 1.3 leave just the first, so its index is added.
                    List<Program.MsfsInteractivePointInfo> leftPoints = Program.GetMsfs2024InteractivePointsSnapshot().Where(p => p.Type == 0 && p.PosX < -0.1).ToList();
                    if (leftPoints.Count == 1)
                    {
                        groups.Passenger.Add(leftPoints[0].Index);
                    }
                }
                if (nativePassengers)
                {
                    AddNativeControl("passenger doors", groups.Passenger);
                }
                if (nativeCargo)
                {
                    AddNativeControl("cargo doors", groups.Cargo);
                }
            }
            CheckCurrent();
            if (_manual.Count > 0)
            {
                NotifyManualDoors(_title, "Please open " + string.Join(" and ", _manual) + " manually for loading.", null);
            }
            // Every native control is started in parallel to open; this task is stored, not
            // awaited, so StartAsync returns while the doors move.
            _opening = Task.WhenAll(_controls.Select(c => c(true)));

            void AddNativeControl(string name, List<int> indices)
            {
                // Keeps only indices 0 through 15 with no repeats; for example [3, 3, 20, -1]
                // becomes [3].
                List<int> valid = indices.Where(i => i >= 0 && i < 16).Distinct().ToList();
                if (valid.Count == 0)
                {
                    // A group with no usable index is named in the manual-door notice instead of
                    // getting a control.
                    _manual.Add(name);
                    return;
                }
                // Points that a timed msfs2024_native mapping already covers are dropped; if none
                // remain, the group gets no control and is not reported as manual either.
                valid.RemoveAll(i => timed.Any(d => d.Route == "msfs2024_native" && d.Point == i));
                if (valid.Count == 0)
                {
                    return;
                }
                // One delegate serves both directions: StartAsync calls it with true and
                // FinishAsyncCore calls it with false.
                _controls.Add(open => RunControlAsync(name, open, async () =>
                {
                    if (!TrySetNativePayloadDoors(valid, open, "GSX loading fallback"))
                    {
                        throw new InvalidOperationException("Native door control unavailable.");
                    }
                    // Polls for up to 30 seconds until every index reports an OpenPercent within 0
                    // to 1 that is at least 0.99 when opening or at most 0.01 when closing; NaN or
                    // out-of-range values count as unconfirmed, and the timeout ends in a
                    // manual-door notice.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(30d);
                    while (DateTime.UtcNow < deadline)
                    {
                        CheckCurrent();
                        IReadOnlyList<Program.MsfsInteractivePointInfo> points = Program.GetMsfs2024InteractivePointsSnapshot();
                        if (valid.All(i => points.Any(p => p.Index == i && double.IsFinite(p.OpenPercent) && p.OpenPercent >= 0d && p.OpenPercent <= 1d && (open ? p.OpenPercent >= 0.99 : p.OpenPercent <= 0.01))))
                        {
                            return;
                        }
                        await Task.Delay(FenixFuelSettlePollMs, _cancel.Token);
                    }
                    throw new TimeoutException("Native door movement was not confirmed.");
                }));
            }
        }

        private async Task OpenBbsCargoAsync(Task[] priorRequests)
        {
            // Waits for earlier requests on the same sections, so this session does not drive a
            // door while such a request is still running.
            await Task.WhenAll(priorRequests);
            // Doors open one after another, and each door's failure is handled on its own inside
            // RunControlAsync.
            foreach (GsxTimedDoor door in _timedCargoDoors)
            {
                await RunControlAsync(door.Name, true, async () =>
                {
                    await Program.EnsureBbs757DoorStateAsync(door.Control.DoorId, true, _title, _cancel.Token, true);
                    Log.WriteLog("[GSX Doors] " + door.Name + ": open confirmed for BlueBird cargo loading.");
                });
            }
        }

        public Task CloseTimedPassengerDoorsAsync()
        {
            // The public form runs the core through SimOperationRecovery; the core only
            // checkpoints and rechecks the aircraft.
            return Program.SimOperationRecovery.ExecuteAsync(() => CloseTimedPassengerDoorsAsyncCore());
        }

        public async Task CloseTimedPassengerDoorsAsyncCore()
        {
            await Program.SimOperationRecovery.CheckpointAsync();
            CheckCurrent();
            if (!_passengersRequested)
            {
                return;
            }
            // ??= caches the first close task, so later calls await the same operation instead of
            // closing the doors again.
            await (_timedPassengerClosing ??= Task.WhenAll(_timedPassengerDoors.Select(d => CloseGsxTimedDoorAfterLoadingAsync(d, _title, "Passenger", _cancel.Token, false))));
        }

        public Task CloseTimedCargoAsync()
        {
            return Program.SimOperationRecovery.ExecuteAsync(() => CloseTimedCargoAsyncCore());
        }

        public async Task CloseTimedCargoAsyncCore()
        {
            await Program.SimOperationRecovery.CheckpointAsync();
            CheckCurrent();
            if (!_cargoRequested)
            {
                return;
            }
            // When this session owns the BlueBird cargo doors, closing waits until opening has
            // finished so the two do not overlap.
            if (_bbsCargoOwned)
            {
                await _opening;
            }
            // Cargo doors close only after the baggage loaders have settled.
            await WaitForGsxBaggageLoadersToSettleAsync("cargo loading completion", _cancel.Token);
            await (_timedCargoClosing ??= Task.WhenAll(_timedCargoDoors.Select(d => CloseGsxTimedDoorAfterLoadingAsync(d, _title, "Cargo", _cancel.Token, false))));
        }

        public Task FinishAsync()
        {
            return Program.SimOperationRecovery.ExecuteAsync(() => FinishAsyncCore());
        }

        public async Task FinishAsyncCore()
        {
            // Order matters: opening must finish first, then timed passenger and cargo doors close
            // in parallel, manual doors are announced, and native controls are closed last.
            await _opening;
            await Program.SimOperationRecovery.CheckpointAsync();
            CheckCurrent();
            await Task.WhenAll(CloseTimedPassengerDoorsAsync(), CloseTimedCargoAsync());
            if (_manual.Count > 0)
            {
                NotifyManualDoors(_title, "Loading complete. Please close " + string.Join(" and ", _manual) + " manually.", null);
            }
            await Task.WhenAll(_controls.Select(c => c(false)));
        }

        public void Dispose()
        {
            // Cancelling and releasing ownership happen under the same lock that StartAsync uses
            // to claim it, and the owner is cleared only if it is still this session.
            lock (_gsxDoorAutomationLock)
            {
                _cancel.Cancel();
                if (ReferenceEquals(_bbsCargoDoorOwner, this))
                {
                    Volatile.Write(ref _bbsCargoDoorOwner, null);
                }
            }
            // Disposing the token source waits until opening completes, because operations still
            // running use its token.
            _opening.ContinueWith(_ => _cancel.Dispose());
        }
    }
}
