/*
 * Holds the small state-carrying classes that WebServer's payload, fuel, door, chart,
 * arrival-equipment and stand logic hand to callbacks and LINQ queries. The operation scopes keep
 * copies of WebServer's shared static operation counters, taken when work starts. Before acting or
 * publishing, they compare those copies with Interlocked reads of the live counters, so starting
 * any newer fuel, payload or weight operation makes older work quietly stand down. The door
 * classes turn a timed door's route into an open fraction and a state label, using source
 * snapshots collected beforehand. The arrival-equipment and stand-rebase scopes run guarded
 * multi-step actions that re-check the aircraft state or the job's identity before each write.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio;

internal partial class WebServer
{
    /// <summary>
    /// One door's reported state, built by DescribeDoor; when no source gives a reading,
    /// OpenFraction is null and State is "unknown".
    /// </summary>
    private sealed class GsxDoorStateEntry
    {
        public string Section { get; init; } = "";
        public string Name { get; init; } = "";
        public string Route { get; init; } = "";
        public int PointIndex { get; init; }
        public int DoorId { get; init; }
        public double? OpenFraction { get; init; }
        public string State { get; init; } = "";
    }

    /// <summary>
    /// Holds the fuel, payload and weight operation ids taken at start; IsCurrent stays true only
    /// while none of the three shared counters has moved since.
    /// </summary>
    private sealed class FuelPayloadOperationGuard
    {
        public long fuelOperationId;

        public long payloadOperationId;

        public ProgressivePayloadRequest request;

        public FuelPayloadOperationGuard()
        {
        }

        internal bool IsCurrent()
        {
            // Any later operation changes its counter and turns this false; for example, a guard
            // that took fuel id 7 fails once another fuel request moves the counter to 8.
            return fuelOperationId == Interlocked.Read(ref _fuelingOperationId) && payloadOperationId == Interlocked.Read(ref _payloadLoadingOperationId) && request.WeightOperationId == Interlocked.Read(ref _payloadWeightOperationId);
        }
    }

    /// <summary>
    /// Checks the same three counters as FuelPayloadOperationGuard, but also carries the token,
    /// fuel delivery and cancellation source, so the code that ends the load can report progress
    /// and clean up.
    /// </summary>
    private sealed class PayloadLoadingOperationScope
    {
        public long payloadOperation;

        public ProgressivePayloadRequest request;

        public long fuelOperation;

        public System.Threading.CancellationToken token;

        public FuelDeliverySelection delivery;

        /// <summary>
        /// The cancellation source owned by this load; VerifyZfwAsync disposes it in its finally
        /// block whether or not the load is still current.
        /// </summary>
        public CancellationTokenSource cancellation;

        public PayloadLoadingOperationScope()
        {
        }

        internal bool IsCurrent()
        {
            return payloadOperation == Interlocked.Read(ref _payloadLoadingOperationId) && request.WeightOperationId == Interlocked.Read(ref _payloadWeightOperationId) && fuelOperation == Interlocked.Read(ref _fuelingOperationId);
        }
    }

    private sealed class TfdiZfwVerificationScope
    {
        public PayloadZfwPlan plan;

        public PayloadLoadingOperationScope operation;

        public TfdiZfwVerificationScope()
        {
        }

        /// <summary>
        /// Confirms the planned ZFW, then reports the outcome and ends the load's progress,
        /// publishing results only while the load is still current.
        /// </summary>
        internal async Task VerifyZfwAsync()
        {
            using Program.SimOperationRecovery verification = new Program.SimOperationRecovery(operation.token, operation.IsCurrent, "MD-11 Instant ZFW verification");
            try
            {
                double? num = await ConfirmTfdiPayloadZfwAsync(plan, operation.token, false);
                if (operation.IsCurrent())
                {
                    // The matched flag printed here comes from whether the plan carries a capacity
                    // ZFW, not from the observed value.
                    Console.WriteLine($"[TFDi MD-11 Instant] Actual ZFW verification finished: observed={num?.ToString("F1", CultureInfo.InvariantCulture) ?? "unavailable"}kg, matched={!plan.CapacityZfwKg.HasValue}.");
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception obj)
            {
                // Failures from a superseded operation are dropped, so they can't overwrite the
                // status published by a newer load.
                if (operation.IsCurrent())
                {
                    Console.WriteLine("[TFDi MD-11 Instant] ZFW verification failed: " + obj);
                    PublishPayloadZfwStatus(plan, "capacity_limited", null, "Actual ZFW could not be confirmed. Check ZFW.");
                }
            }
            finally
            {
                // Progress is reset and the loadsheet re-evaluated only for the current load, so a
                // newer load's progress display isn't cleared.
                if (operation.IsCurrent())
                {
                    SetPayloadLoadingProgress(operation.request, operation.delivery, operation.request.PassengerCount, operation.request.CargoKg, active: false);
                    EvaluateFinalLoadsheetStateAndMaybeIssue();
                }
                // Clears the shared field only if it still points at this load's source; a newer
                // load may have replaced it, and clearing that one would lose it.
                if (_payloadLoadingCancellationTokenSource == operation.cancellation)
                {
                    _payloadLoadingCancellationTokenSource = null;
                }
                operation.cancellation.Dispose();
            }
        }
    }

    private sealed class EldadexResetScope
    {
        public long resetOperation;

        public string resetTitle;

        public EldadexResetScope()
        {
        }

        internal void EnsureResetStillValid()
        {
            // Cancels if the weight counter moved, the simulator disconnected, or the loaded
            // aircraft title no longer matches the one captured; a null title is compared as
            // empty.
            if (resetOperation != Interlocked.Read(ref _payloadWeightOperationId) || !Location.Connected || (Location.title ?? "") != resetTitle)
            {
                throw new OperationCanceledException("ELDADEX reset aircraft or operation changed.");
            }
            // Block reasons raise InvalidOperationException rather than cancellation, so callers
            // can tell a real refusal from stale work.
            if (TryGetAircraftResetBlockReason(out string reason))
            {
                throw new InvalidOperationException(reason);
            }
        }

        internal void RunReset()
        {
            // Passes EnsureResetStillValid to the CDU reset routine as its validity check.
            Program.ResetEldadex737PayloadAndFuelViaCdu(EnsureResetStillValid);
        }
    }

    private sealed class AppSignalMatcher
    {
        public string appSignal;

        public AppSignalMatcher()
        {
        }

        internal bool Matches(JProperty entry)
        {
            // Matches on either the property name or its FolderName value, both ignoring case.
            return string.Equals(entry.Name, appSignal, StringComparison.OrdinalIgnoreCase) || string.Equals((string?)entry.Value["FolderName"], appSignal, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ChartProxyRequest
    {
        public string upstreamUrl;

        public string accessCode;

        public string accept;

        public ChartProxyRequest()
        {
        }

        /// <summary>
        /// Sends the chart request with the stored access code and, on a 401, renews the token once
        /// and resends; the caller owns and must dispose the returned response.
        /// </summary>
        internal async Task<HttpResponseMessage> SendWithTokenRefreshAsync()
        {
            HttpResponseMessage upstreamResponse = await SendChartProxyRequestAsync(upstreamUrl, accessCode, accept);
            if (upstreamResponse.StatusCode == HttpStatusCode.Unauthorized)
            {
                Console.WriteLine("Chart request returned 401. Refreshing access token and retrying once...");
                string text = await RefreshAccessTokenAsync();
                // A blank result or the "fail" marker counts as a failed refresh, and the original
                // 401 response is returned unchanged.
                if (!string.IsNullOrWhiteSpace(text) && text != "fail")
                {
                    // The first response is disposed before it is replaced, so only one response
                    // is ever handed back.
                    upstreamResponse.Dispose();
                    upstreamResponse = await SendChartProxyRequestAsync(upstreamUrl, text, accept);
                }
            }
            return upstreamResponse;
        }
    }

    private sealed class GsxDoorControlMatcher
    {
        public GsxDoorControl control;

        public int point;

        public GsxDoorControlMatcher()
        {
        }

        /// <summary>
        /// IsSameControl and IsSameControlDoor both compare only the control Id.
        /// </summary>
        internal bool IsSameControl(GsxTimedDoor d)
        {
            return d.Control.Id == control.Id;
        }

        internal bool IsSameControlDoor(GsxTimedDoor d)
        {
            return d.Control.Id == control.Id;
        }

        internal bool IsRuntimePoint(Program.MsfsInteractivePointInfo p)
        {
            return p.Index == point;
        }
    }

    /// <summary>
    /// Door-state snapshots gathered before a report, so each door lookup reads from memory; a null
    /// dictionary gives a null fraction for every door on that route.
    /// </summary>
    private sealed class DoorStateSources
    {
        public Ifly737MaxAirStairsDoorSnapshot? iflyAirstairs;

        public Dictionary<string, double?>? fenix;

        public Dictionary<int, double?>? bbs757;

        public Dictionary<string, double?>? tfdi;

        public DoorStateSources()
        {
        }

        internal bool IsDoorAvailable(GsxTimedDoor door)
        {
            // Reads as Route == the airstair route: only that route depends on the install state,
            // and every other route counts as available.
            if (!(door.Route != "ifly_737max_airstair"))
            {
                return iflyAirstairs?.Installed ?? false;
            }
            return true;
        }

        internal GsxDoorStateEntry DescribeDoor(GsxTimedDoor door)
        {
            // Each route has its own source: native and lvar routes are read live, while the
            // dictionary routes look up the snapshots by control Id, DoorId or Lvar respectively;
            // a missing dictionary, missing key or unknown route yields null.
            double? fraction = door.Route switch
            {
                "msfs2024_native" => GetGsxNativeDoorPosition(door.Point),
                "eldadex_737_lvar" => Program.GetEldadex737DoorFraction(door.Control.Lvar),
                "fenix_graphql" => (fenix != null && fenix.TryGetValue(door.Control.Id, out double? value)) ? value : null,
                "bbs_757_toggle" => (bbs757 != null && bbs757.TryGetValue(door.Control.DoorId, out double? value2)) ? value2 : null,
                "tfdi_md11_lvars" => (tfdi != null && tfdi.TryGetValue(door.Control.Lvar, out double? value3)) ? value3 : null,
                "ifly_737max_airstair" => iflyAirstairs?.OpenFraction,
                _ => null,
            };
            return new GsxDoorStateEntry
            {
                Section = GetManualDoorSection(door),
                Name = door.Name,
                Route = door.Route,
                PointIndex = door.Point,
                DoorId = door.Control.DoorId,
                OpenFraction = fraction,
                State = (!fraction.HasValue) ? "unknown" : ((fraction <= 0.001) ? "closed" : ((fraction >= 0.999) ? "open" : "moving"))
            };
        }
    }

    private sealed class GsxRuntimePointMatcher
    {
        public int runtimePoint;

        public string slot;

        public GsxDoorControl control;

        public GsxRuntimePointMatcher()
        {
        }

        internal bool MatchesRuntimePoint(GsxDoorControl c)
        {
            // Only controls addressed by point can match; the HasValue check keeps a null
            // PointIndex from matching runtime point 0 through GetValueOrDefault.
            if (c.GsxByPoint)
            {
                int? pointIndex = c.PointIndex;
                int num = runtimePoint;
                return pointIndex.GetValueOrDefault() == num && pointIndex.HasValue;
            }
            return false;
        }

        internal bool MatchesSlot(GsxDoorControl c)
        {
            // Slot names are compared ignoring case.
            return string.Equals(c.GsxSection, slot, StringComparison.OrdinalIgnoreCase);
        }

        internal bool MatchesControl(GsxTimedDoor d)
        {
            return d.Control.Id == control.Id;
        }
    }

    private sealed class DoorTraceRequestComparer
    {
        public double[] requests;

        public bool initial;

        public DoorTraceRequestComparer()
        {
        }

        /// <summary>
        /// An initial trace reports every index as changed; otherwise each value is compared with
        /// the shared array at the same index, and double.Equals treats NaN as equal to NaN, so NaN
        /// entries don't count as changes.
        /// </summary>
        internal bool HasChanged(int i)
        {
            return initial || !requests[i].Equals(_gsxDoorTraceRequests[i]);
        }
    }

    private sealed class DoorSectionMatcher
    {
        public int index;

        public DoorSectionMatcher()
        {
        }

        internal bool MatchesSection(GsxTimedDoor d)
        {
            // Selects doors belonging to one section index.
            return d.SectionIndex == index;
        }
    }

    private sealed class InteractivePointMatcher
    {
        public int point;

        public InteractivePointMatcher()
        {
        }

        internal bool MatchesPoint(Program.MsfsInteractivePointInfo p)
        {
            return p.Index == point;
        }
    }

    private sealed class KeyMatcher
    {
        public string key;

        public KeyMatcher()
        {
        }

        internal bool Matches(JObject x)
        {
            // Reads the "key" property as text, ignoring case; an object without "key" gives null.
            return string.Equals(((object?)x["key"])?.ToString(), key, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ArrivalEquipmentScope
    {
        public long generation;

        public string title;

        public Program.AircraftIdentitySnapshot identity;

        public long start;

        public ArrivalEquipmentScope()
        {
        }

        /// <summary>
        /// Sets chocks and ground power once the aircraft has stayed parked for 30 seconds after
        /// the captured start, stopping on any state change; errors are logged and never rethrown.
        /// </summary>
        internal async Task ApplyAsync()
        {
            try
            {
                JObject? route = ResolveGroundEquipmentAircraftRoute();
                string routeName = route?["route"]?.Value<string>() ?? "";
                // Only four route kinds go ahead; the lvars route also needs a non-empty
                // arrivalActions array, and anything else returns with nothing written.
                if (routeName != "fenix_graphql" && routeName != "eldadex_737_cdu" && routeName != "ifly_737max_efb"
                    && !(routeName == "lvars" && route?["arrivalActions"] is JArray { Count: > 0 }))
                {
                    return;
                }
                // Re-checks validity on every poll until 30000 ms have passed since start; if that
                // time has already passed, the loop is skipped and only the check below runs.
                while (Environment.TickCount64 - start < 30000)
                {
                    EnsureStillValid();
                    await Task.Delay(FenixFuelSettlePollMs);
                }
                EnsureStillValid();
                if (routeName == "fenix_graphql")
                {
                    await SendFenixGraphQlAsync("mutation LanronorArrivalEquipment {\n  dataRef {\n    chocks: writeBool(name: \"fenix.efb.chocks\", value: true)\n    gpu: writeBool(name: \"groundservice.groundpower\", value: true)\n  }\n}", null, default(CancellationToken));
                }
                else if (routeName == "eldadex_737_cdu")
                {
                    // The CDU lock is shared with fuel work; if it is still busy after 30 seconds,
                    // a TimeoutException ends up in the general catch and is logged.
                    if (!await _eldadex737FuelCduLock.WaitAsync(TimeSpan.FromSeconds(30)))
                    {
                        throw new TimeoutException("ELDADEX CDU is busy.");
                    }
                    try
                    {
                        EnsureStillValid();
                        // The check runs once before the CDU sequence and is also passed in, so
                        // the routine can repeat it.
                        await Program.ApplyEldadex737ArrivalGroundEquipmentAsync(title, EnsureStillValid);
                    }
                    finally
                    {
                        _eldadex737FuelCduLock.Release();
                    }
                }
                else if (routeName == "ifly_737max_efb")
                {
                    await SetIfly737MaxGroundEquipmentAsync(true, EnsureStillValid, default(CancellationToken));
                }
                else
                {
                    // Every action is checked before any is written, so one bad entry (an lvar
                    // outside the L: pattern, or a missing or non-finite value) means none are
                    // written.
                    List<(string Lvar, double Value)> actions = new List<(string Lvar, double Value)>();
                    foreach (JToken action in (JArray)route!["arrivalActions"]!)
                    {
                        string lvar = action["lvar"]?.Value<string>() ?? "";
                        if (!Regex.IsMatch(lvar, "^L:[A-Za-z0-9_:.\\-]+$") || !Program.TryReadJsonNumberInvariant(action["value"], out double value) || !double.IsFinite(value))
                        {
                            throw new InvalidOperationException("Invalid arrival ground equipment action.");
                        }
                        actions.Add((lvar, value));
                    }
                    foreach ((string Lvar, double Value) action in actions)
                    {
                        // Re-checking before each write stops the remaining writes if the aircraft
                        // state changes partway through the list.
                        EnsureStillValid();
                        Program.SetGroundEquipmentLVar(action.Lvar, action.Value);
                    }
                }
                Log.WriteLog("[Arrival Equipment] Chocks and ground power requested for " + route?["label"]?.ToString());
            }
            catch (OperationCanceledException ex)
            {
                Log.WriteLog("[Arrival Equipment] " + ex.Message);
            }
            catch (Exception ex)
            {
                Log.WriteLog("[Arrival Equipment] Could not apply equipment: " + ex.Message);
            }
        }

        internal void EnsureStillValid()
        {
            Program.AircraftIdentitySnapshot aircraftIdentitySnapshot = Program.GetAircraftIdentitySnapshot();
            // Cancels on any of these: a newer generation, disconnection, being airborne, a state
            // snapshot older than 5000 ms, ground speed non-finite or above 0.5 in size, an engine
            // list that is null, empty or has any engine running, or a changed title, aircraft
            // folder or cfg path; for example, ground speed 0.6 cancels.
            if (generation != Interlocked.Read(ref _arrivalEquipmentGeneration) || !Location.Connected || !Location.OnGround || Environment.TickCount64 - Interlocked.Read(ref _arrivalEquipmentSnapshotTick) > 5000 || !double.IsFinite(Location.groundspeed) || Math.Abs(Location.groundspeed) > 0.5 || Location.EnginesRunning == null || Location.EnginesRunning.Count == 0 || Location.EnginesRunning.Any((bool x) => x) || !string.Equals(title, Location.title, StringComparison.Ordinal) || !string.Equals(identity.AircraftFolder, aircraftIdentitySnapshot.AircraftFolder, StringComparison.Ordinal) || !string.Equals(identity.AircraftCfgPath, aircraftIdentitySnapshot.AircraftCfgPath, StringComparison.Ordinal))
            {
                throw new OperationCanceledException("Arrival equipment cancelled: aircraft state changed.");
            }
        }
    }

    private sealed class GsxAccessChoiceFilter
    {
        public bool requireJetwayChoice;

        public GsxAccessChoiceFilter()
        {
        }

        internal bool Matches(KeyValuePair<string, int> item)
        {
            // Without a jetway requirement, only choices combining aircraft and airport stairs
            // pass.
            if (!requireJetwayChoice)
            {
                return IsGsxCombinedAirplaneAndAirportStairsChoice(item.Key);
            }
            return IsGsxJetwayChoice(item.Key);
        }
    }

    private sealed class EquipmentMatcher
    {
        public string equipment;

        public Func<JObject, bool> cachedMatcher;

        public EquipmentMatcher()
        {
        }

        internal bool Matches(JObject item)
        {
            // The id is read from "id" or, failing that, "Id", and compared ignoring case.
            string? text = (item["id"] ?? item["Id"])?.Value<string>();
            return string.Equals(text, equipment, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class GsxStandRebaseScope
    {
        public string jobId;

        public bool targetHasJetway;

        public string targetName;

        public string airportIcao;

        public JObject target;

        public string selectedParking;

        public string[] targetNames;

        public string[] servicesToRevoke;

        public Func<JObject, bool> cachedServiceFilter;

        public GsxStandRebaseScope()
        {
        }

        /// <summary>
        /// Checks the external-service error first and fuel readiness only if that is blank; either
        /// error rejects the job and throws cancellation, and the method returns normally only when
        /// both are blank.
        /// </summary>
        internal void ContinueWithoutRebase(string reason)
        {
            Log.WriteLog("[GSX Order] No automatic stand rebase: " + reason + " Continuing with normal GSX order readiness.");
            string? text = GetEbriefGsxExternalServiceError();
            if (string.IsNullOrWhiteSpace(text))
            {
                text = GetGsxFuelOrderReadinessError();
            }
            if (!string.IsNullOrWhiteSpace(text))
            {
                RejectGsxFuelJobBeforeStart(jobId, text);
                throw new OperationCanceledException(text);
            }
        }

        internal void ApplyPassengerAccess()
        {
            // The job is replaced or ended under this lock, so the id and active checks and the
            // three writes happen as one step.
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob?.JobId != jobId || !_gsxFuelJob.Active)
                {
                    throw new OperationCanceledException("GSX order is no longer active.");
                }
                // A target with a jetway is given the jetway service; any other target gets
                // stairs.
                _gsxFuelJob.PassengerAccessService = (targetHasJetway ? "OperateJetways" : "OperateStairs");
                _gsxFuelJob.PassengerAccessParking = targetName;
                _gsxFuelJob.PassengerAccessAirport = airportIcao;
            }
        }

        internal string? ReadTargetText(string name)
        {
            return NormaliseGsxFuelText(target[name]?.Value<string>());
        }

        internal bool IsSelectedParking(string name)
        {
            return string.Equals(name, selectedParking, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when the published airport, parking and gate all match the target; the gate
        /// must be a JSON object, or the result is false straight away.
        /// </summary>
        internal bool IsTargetPublished(JObject currentSnapshot)
        {
            string? value = NormaliseGsxFuelText(ReadGsxJsonPath(currentSnapshot, new[] { "airport", "icao" })?.Value<string>());
            string? publishedParking = NormaliseGsxFuelText(currentSnapshot["parking"]?.Value<string>());
            bool flag = targetNames.Any((string name) => string.Equals(name, publishedParking, StringComparison.OrdinalIgnoreCase));
            if (!(ReadGsxJsonPath(currentSnapshot, new[] { "handlerData", "gate" }) is JObject jObject))
            {
                return false;
            }
            bool flag3;
            int? targetIndex = target["index"]?.Value<int?>();
            int? publishedIndex = jObject["index"]?.Value<int?>();
            // Gate indexes decide when both are present (target 12 and published 12 match whatever
            // the names say); otherwise any of the four gate name fields matching a target name
            // counts.
            if (targetIndex.HasValue && publishedIndex.HasValue)
            {
                flag3 = (targetIndex.Value == publishedIndex.Value);
            }
            else
            {
                IEnumerable<string?> enumerable = new string[4] { "bglName", "uiGateName", "uiName", "uiGateNameWithParkingSystem" }.Select((string name) => NormaliseGsxFuelText(jObject[name]?.Value<string>())).Where((string? name) => !string.IsNullOrWhiteSpace(name));
                flag3 = enumerable.Any((string? name) => targetNames.Contains(name, StringComparer.OrdinalIgnoreCase));
            }
            return string.Equals(value, NormaliseGsxFuelText(airportIcao), StringComparison.OrdinalIgnoreCase) && flag && flag3;
        }

        internal bool ShouldRevokeService(JObject service)
        {
            // The service id is read from "id" or "Id" and looked up ignoring case.
            return servicesToRevoke.Contains((service["id"] ?? service["Id"])?.Value<string>() ?? "", StringComparer.OrdinalIgnoreCase);
        }
    }

    private sealed partial class ServiceNameScope
    {
        public string serviceName;

        public Predicate<string> cachedServiceMatcher;

        public ServiceNameScope()
        {
        }
    }
}
