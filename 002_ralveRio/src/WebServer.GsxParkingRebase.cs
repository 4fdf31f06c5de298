/*
 * Moves the ground-handling add-on to the parking stand nearest the aircraft before a service
 * order continues. It checks the aircraft position, refreshes the add-on state and confirms that
 * gate selection is advertised. It then ranks the published stands by distance and either stops
 * with a failure message or sends a gate.select request that revokes services. After the request,
 * it polls every half second until non-passive services from the old stand are gone and the new
 * stand context is confirmed. A fallback lets it continue after 20 seconds, and it throws if
 * revocation takes longer than 45 seconds.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        private static async Task SelectCurrentGsxParkingThenRebaseOrderAsync(string jobId, CancellationToken token)
        {
            UpdateGsxFuelJob(jobId, "selecting_current_stand", "Activating GSX at current position");
            // Non-finite or out-of-range coordinates are rejected. A position within a millionth
            // of a degree of 0,0 on both axes is also treated as no position.
            if (!double.IsFinite(Location.latitude) || !double.IsFinite(Location.longitude)
                || Math.Abs(Location.latitude) > 90.0 || Math.Abs(Location.longitude) > 180.0
                || (Math.Abs(Location.latitude) < 0.000001 && Math.Abs(Location.longitude) < 0.000001))
            {
                FailGsxOrderSelection("aircraft position is unavailable.");
                return;
            }

            // The state is refreshed before it is read, so the capability and parking checks see
            // current data rather than a cached snapshot.
            await Program.RefreshGsxRemoteV2StateAsync(token);
            var gsxStateBeforeSelection = JObject.FromObject(Program.GetGsxRemoteV2State());
            // The serialised state may use either key casing, so both spellings are tried.
            var snapshotBeforeSelection = gsxStateBeforeSelection["Snapshot"] as JObject
                ?? gsxStateBeforeSelection["snapshot"] as JObject;
            var capabilitiesBeforeSelection = (gsxStateBeforeSelection["Hello"] as JObject)?["capabilities"] as JArray;
            if (capabilitiesBeforeSelection == null || !capabilitiesBeforeSelection.Values<string>()
                .Any(capability => string.Equals(capability, "gate", StringComparison.OrdinalIgnoreCase)))
            {
                FailGsxOrderSelection("gate.select is not advertised.");
                return;
            }

            var airport = (snapshotBeforeSelection?["handlerData"] as JObject)?["airport"] as JObject;
            var parkingList = airport?["parkings"] as JArray;
            // The ICAO code is trimmed and upper-cased. When it is missing it becomes empty, and
            // an empty value fails the next check just like a missing parking list.
            string parkingAirportIcao = airport?["icao"]?.Value<string>()?.Trim().ToUpperInvariant() ?? "";
            if (parkingList == null || parkingList.Count == 0 || string.IsNullOrWhiteSpace(parkingAirportIcao))
            {
                FailGsxOrderSelection("GSX has not published an airport parking list.");
                return;
            }

            // Entries that are not objects are skipped. A stand is dropped only when isParking is
            // explicitly false, so a missing or null flag keeps it. Stands without finite
            // coordinates are also dropped, and the rest are sorted nearest first.
            var parkingMatches = parkingList
                .OfType<JObject>()
                .Where(parking => parking["isParking"] == null || parking["isParking"].Value<bool?>() != false)
                .Select(parking => new
                {
                    Parking = parking,
                    Latitude = ReadFiniteGsxStandNumber(parking, "lat"),
                    Longitude = ReadFiniteGsxStandNumber(parking, "lon")
                })
                .Where(candidate => candidate.Latitude.HasValue && candidate.Longitude.HasValue)
                .Select(candidate => new
                {
                    candidate.Parking,
                    Distance = GsxStandDistanceMeters(
                        Location.latitude,
                        Location.longitude,
                        candidate.Latitude.Value,
                        candidate.Longitude.Value)
                })
                .OrderBy(candidate => candidate.Distance)
                .ToArray();
            // The three nearest candidates are logged whatever their distance, to help diagnose a
            // failed or ambiguous match.
            foreach (var candidate in parkingMatches.Take(3))
            {
                string candidateName = candidate.Parking["uiName"]?.Value<string>()
                    ?? candidate.Parking["uiGateName"]?.Value<string>()
                    ?? candidate.Parking["number"]?.ToString()
                    ?? "unknown";
                Log.WriteLog($"[GSX Stand Match] candidate='{candidateName}', distanceMeters={candidate.Distance:F1}.");
            }

            // At most the two nearest stands within 80 m are kept. The second one is needed only
            // for the ambiguity test below.
            var matches = parkingMatches
                .Where(candidate => candidate.Distance <= 80.0)
                .Take(2)
                .ToArray();
            if (matches.Length == 0)
            {
                FailGsxOrderSelection("no nearby GSX parking position was found.");
                return;
            }
            // Two stands closer together than 3 m are refused as ambiguous. For example, distances
            // of 12.0 and 14.5 m (gap 2.5) fail, while 12.0 and 15.0 m (gap exactly 3.0) go ahead
            // with the first stand.
            if (matches.Length > 1 && matches[1].Distance - matches[0].Distance < 3.0)
            {
                FailGsxOrderSelection("the nearby GSX parking position is ambiguous.");
                return;
            }

            var target = matches[0].Parking;
            string targetName = target["uiName"]?.Value<string>()
                ?? target["uiGateName"]?.Value<string>()
                ?? target["bglName"]?.Value<string>()
                ?? "current stand";
            // An explicit hasJetway flag takes priority. Without one, a jetway count above zero
            // counts as having a jetway, and a missing count counts as none.
            bool targetHasJetway = target["hasJetway"]?.Value<bool?>() ?? (ReadGsxStandJetwayCount(target) ?? 0) > 0;
            string selectedParking = NormaliseGsxFuelText(snapshotBeforeSelection?["parking"]?.Value<string>());
            var targetNames = new[] { "bglName", "uiGateName", "uiName" }
                .Select(name => target[name]?.Value<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A rebase happens when no stand is currently selected, or when the target has names
            // and none of them matches the selected stand. If the target has no names while a
            // stand is selected, the else branch reports the stand as already selected.
            if (string.IsNullOrWhiteSpace(selectedParking)
                || (targetNames.Length > 0 && !targetNames.Any(name => PositionsMatch(selectedParking, name))))
            {
                // Only in-progress services with a non-blank id are captured, de-duplicated
                // without regard to case. Passive equipment services are split off and are not
                // waited for.
                var activeServices = GetEbriefGsxServiceArray(gsxStateBeforeSelection);
                string[] activeServiceIds = activeServices == null
                    ? Array.Empty<string>()
                    : activeServices.OfType<JObject>()
                        .Where(service => IsGsxServiceInProgress(NormaliseGsxFuelText(
                            (service["state"] ?? service["State"])?.Value<string>())))
                        .Select(service => (service["id"] ?? service["Id"])?.Value<string>() ?? "")
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                string[] serviceIdsToWaitFor = activeServiceIds
                    .Where(id => !IsGsxPassiveEquipmentService(id))
                    .ToArray();
                string[] retainedPassiveServiceIds = activeServiceIds
                    .Where(IsGsxPassiveEquipmentService)
                    .ToArray();

                // The request carries cloned copies of the stand's identifying fields plus freshly
                // re-read finite coordinates, so the add-on can match the stand by index, number,
                // name or position.
                var rebaseParking = new JObject
                {
                    ["airportIcao"] = parkingAirportIcao,
                    ["index"] = target["index"]?.DeepClone(),
                    ["number"] = target["number"]?.DeepClone(),
                    ["bglName"] = target["bglName"]?.DeepClone(),
                    ["uiGateName"] = target["uiGateName"]?.DeepClone(),
                    ["uiName"] = target["uiName"]?.DeepClone(),
                    ["latitude"] = ReadFiniteGsxStandNumber(target, "lat"),
                    ["longitude"] = ReadFiniteGsxStandNumber(target, "lon")
                };
                // revokeServices asks the add-on to drop the services from the previous stand, and
                // force is false.
                Program.GsxRemoteV2CommandResult rebaseResult = await SelectLiveGsxParkingAsync(new JObject
                {
                    ["parking"] = rebaseParking,
                    ["revokeServices"] = true,
                    ["force"] = false
                });
                // A null code becomes empty. The codes already_selected and already_parked count
                // as success even when Success is false.
                string rebaseCode = (rebaseResult.Code ?? "").Trim().ToLowerInvariant();
                if (!rebaseResult.Success && rebaseCode != "already_selected" && rebaseCode != "already_parked")
                {
                    FailGsxOrderSelection(
                        "gate.select did not rebase GSX: " + (rebaseResult.Error ?? rebaseResult.Code ?? "unknown error") + ".");
                    return;
                }
                // The bridge is cancelled only after gate.select has been accepted, so a failed
                // request leaves it untouched.
                CancelGsxOrderSelectionBridge();
                Log.WriteLog($"[GSX Order] Rebasing from '{selectedParking}' to '{targetName}', airport={parkingAirportIcao}, "
                    + $"distanceMeters={matches[0].Distance:F1}, revokeServices=true, force=false, code={rebaseCode}, "
                    + $"activeBefore=[{string.Join(",", activeServiceIds)}], "
                    + $"waitForRevocation=[{string.Join(",", serviceIdsToWaitFor)}], "
                    + $"passiveRetained=[{string.Join(",", retainedPassiveServiceIds)}].");

                var revocationDeadline = DateTime.UtcNow.AddSeconds(45);
                var settlementDeadline = DateTime.UtcNow.AddSeconds(20);
                bool immediatelyConfirmed = rebaseCode == "already_selected" || rebaseCode == "already_parked";
                // An immediate confirmation starts the counter at the two fresh snapshots that
                // polling would otherwise have to collect.
                int consecutiveStampFreshSnapshots = immediatelyConfirmed ? 2 : 0;
                if (immediatelyConfirmed)
                {
                    Log.WriteLog(FormattableString.Invariant(
                        $"[GSX Order] Current stand context confirmed by gate.select code={rebaseCode}: airport={parkingAirportIcao}, parking={targetName}."));
                }
                // When there is nothing to wait for, revocation counts as settled from the start,
                // and only stand confirmation or the 20-second fallback remains.
                bool revocationSettled = serviceIdsToWaitFor.Length == 0;
                while (DateTime.UtcNow < revocationDeadline)
                {
                    // Cancellation is checked on every poll and also stops the delay at the end of
                    // the loop, ending the wait with an exception.
                    token.ThrowIfCancellationRequested();
                    await Program.RefreshGsxRemoteV2StateAsync(token);
                    var gsxState = JObject.FromObject(Program.GetGsxRemoteV2State());
                    var snapshot = gsxState["Snapshot"] as JObject ?? gsxState["snapshot"] as JObject;
                    // Confirmation needs two fresh snapshots in a row that match the target
                    // context. Any snapshot that does not match resets the count to zero.
                    if (snapshot != null && StampMatchesTargetContext(snapshot))
                    {
                        consecutiveStampFreshSnapshots++;
                        if (consecutiveStampFreshSnapshots >= 2 && !immediatelyConfirmed)
                        {
                            immediatelyConfirmed = true;
                            Log.WriteLog(FormattableString.Invariant(
                                $"[GSX Order] Current stand context confirmed: airport={parkingAirportIcao}, parking={targetName}, consecutiveFreshSnapshots={consecutiveStampFreshSnapshots}."));
                        }
                    }
                    else
                    {
                        consecutiveStampFreshSnapshots = 0;
                    }
                    // If the service array disappears partway through the wait, an exception is
                    // thrown instead of treating the absence as revocation complete.
                    var serviceArray = GetEbriefGsxServiceArray(gsxState);
                    if (serviceArray == null)
                        throw new IOException("GSX service state disappeared while revoking services at the previous parking.");
                    // The remaining list is rebuilt each time from every in-progress non-passive
                    // service, not just the ids captured before the rebase. A service that starts
                    // after the rebase therefore also delays settlement.
                    var remainingIds = serviceArray.OfType<JObject>()
                        .Where(service => !IsGsxPassiveEquipmentService((service["id"] ?? service["Id"])?.Value<string>()))
                        .Where(service => IsGsxServiceInProgress(NormaliseGsxFuelText(
                            (service["state"] ?? service["State"])?.Value<string>())))
                        .Select(service => (service["id"] ?? service["Id"])?.Value<string>() ?? "")
                        .ToArray();
                    revocationSettled = remainingIds.Length == 0;
                    if (revocationSettled && immediatelyConfirmed)
                    {
                        Log.WriteLog("[GSX Order] Previous-parking services revoked and current stand context settled; starting normal order flow.");
                        return;
                    }
                    // Once revocation has settled but 20 seconds have passed without two matching
                    // snapshots, the method carries on with the accepted gate.select target
                    // instead of waiting out the full 45 seconds.
                    if (revocationSettled && DateTime.UtcNow >= settlementDeadline)
                    {
                        Log.WriteLog(FormattableString.Invariant(
                            $"[GSX Order] Current stand context was not published within 20 seconds; continuing with confirmed gate.select target '{targetName}' as fallback."));
                        return;
                    }
                    // The progress message tells which condition is still pending: revocation of
                    // old services, or activation of the new stand.
                    UpdateGsxFuelJob(
                        jobId,
                        revocationSettled ? "settling_current_stand" : "revoking_previous_services",
                        revocationSettled
                            ? "Waiting for GSX to activate the current position"
                            : "Waiting for GSX to revoke services at the previous position");
                    await Task.Delay(500, token);
                }
                // A timeout is thrown only while services are still pending. A settled but
                // unconfirmed stand ends with the fallback log message and returns normally.
                if (!revocationSettled)
                    throw new TimeoutException("GSX did not revoke the services active at the previous parking within 45 seconds.");
                Log.WriteLog(FormattableString.Invariant(
                    $"[GSX Order] Current stand context remained unpublished; continuing with confirmed gate.select target '{targetName}' as fallback."));
            }
            else
            {
                // The bridge is cancelled here as well, so this path ends with it cancelled just
                // like a successful rebase, and only the failure message differs.
                CancelGsxOrderSelectionBridge();
                FailGsxOrderSelection(string.IsNullOrWhiteSpace(selectedParking)
                    ? "GSX has not published a different selected parking position."
                    : $"GSX is already selected at '{selectedParking}'.");
                return;
            }
        }
    }
}
