/*
 * Retracts ground-service equipment once the aircraft is parked: first the jetway, then the
 * passenger stairs, each handled in its own polling loop with its own deadline. Each pass
 * re-checks that the aircraft, the loadsheet plan and the GSX link are still valid, refreshes the
 * GSX state and reads the service list from it. It decides whether the equipment is attached and
 * waits while refuelling or boarding runs. A request is sent only once per stand and equipment
 * within two minutes. A shared semaphore lets only one such sequence run at a time, and the
 * attempt timestamps are kept in a shared dictionary.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using PdfSharpImages = PdfSharp.Drawing;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;
using PdfSharpFormX = PdfSharp.Pdf.Advanced.PdfFormXObject;
using PdfSharpPage = PdfSharp.Pdf.PdfPage;
using PdfSharpReader = PdfSharp.Pdf.IO.PdfReader;
using PdfSharpTarget = PdfSharp.Drawing.XGraphicsPdfPageOptions;
using WinFormsMouseButtons = System.Windows.Forms.MouseButtons;



namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Returns early, skipping any remaining equipment, when conditions stop holding. It moves
        /// on to the next equipment when one needs no action.
        /// </summary>
        private static async Task OperateGsxRemoteV2EquipmentWhenAvailableAsync(
            string aircraftTitle,
            bool requireFinalLoadsheet,
            string operationId,
            string source,
            CancellationToken token)
        {
            // Serialises concurrent callers so two sequences cannot both toggle the same
            // equipment; released in the finally block below.
            await _gsxEquipmentReleaseGate.WaitAsync(token);
            try
            {
                // Order matters: the jetway is handled before the stairs, with a short pause in
                // between.
                foreach (var equipment in new[] { "OperateJetways", "OperateStairs" })
                {
                    // Stairs get two minutes because they may first have to finish attaching; the
                    // jetway gets 30 seconds.
                    var deadline = equipment == "OperateStairs"
                        ? DateTime.UtcNow.AddMinutes(2)
                        : DateTime.UtcNow.AddSeconds(30);
                    var servicesFetched = false;
                    // Only used so the "stairs are attaching" message is logged once per equipment
                    // instead of on every 500 ms poll.
                    var targetStateWasActionable = false;

                    // Each pass ends in a break (decision made), a return (abort everything), or a
                    // delay plus continue (poll again until the deadline).
                    while (!servicesFetched && DateTime.UtcNow < deadline)
                    {
                        token.ThrowIfCancellationRequested();

                        // A different aircraft, a disconnect or being airborne means the request
                        // no longer applies, so the whole sequence stops.
                        if (!Location.Connected || !Location.OnGround || !string.Equals(Location.title, aircraftTitle, StringComparison.Ordinal))
                            return;

                        // When a final loadsheet is required, the stored plan must still be this
                        // operation, have a snapshot and be GSX-managed; a newer plan or a cleared
                        // state cancels the release.
                        if (requireFinalLoadsheet)
                        {
                            lock (_finalLoadsheetLock)
                            {
                                if (_finalLoadsheetState.PlanId != operationId ||
                                    _finalLoadsheetState.Snapshot == null ||
                                    !_finalLoadsheetState.GsxManaged)
                                {
                                    return;
                                }
                            }
                        }

                        if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning)
                        {
                            Console.WriteLine($"[{source}] {equipment}: GSX unavailable; skipping.");
                            return;
                        }

                        // Cancellation is rethrown so the caller sees it; any other refresh
                        // failure abandons the sequence rather than acting on stale state.
                        try
                        {
                            await Program.RefreshGsxRemoteV2StateAsync(token);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[{source}] {equipment}: state refresh failed: {ex.Message}");
                            return;
                        }

                        var state = Program.GetGsxRemoteV2State();
                        // The state object is converted to JSON so the snapshot can be read under
                        // either property casing.
                        var stateJson = JObject.FromObject(state);
                        var snapshot = stateJson["Snapshot"] as JObject ??
                            stateJson["snapshot"] as JObject;
                        var services = GetEbriefGsxServiceArray(stateJson);
                        if (snapshot == null || services == null)
                        {
                            Console.WriteLine($"[{source}] {equipment}: missing fresh GSX snapshot/services; skipping.");
                            return;
                        }

                        // The service entry is matched by name without regard to case, for example
                        // "operatejetways".
                        var service = services
                            .OfType<JObject>()
                            .FirstOrDefault(item => string.Equals(
                                ReadGsxJsonPath(item, "name")?.Value<string>(),
                                equipment,
                                StringComparison.OrdinalIgnoreCase));
                        // A missing service only skips this equipment; the loop continues with the
                        // next one.
                        if (service == null)
                        {
                            Console.WriteLine($"[{source}] {equipment}: service not present; skipping.");
                            break;
                        }

                        var serviceState = NormaliseGsxFuelText(
                            ReadGsxJsonPath(service, "detail", "phase")?.Value<string>());
                        var rawServiceState = (service["state"] ?? service["State"])?.Value<string>();
                        var normalisedRawServiceState = NormaliseGsxFuelText(rawServiceState);
                        // Attached means phase "docked" for the jetway and "in position" for the
                        // stairs; anything else means there is nothing to retract.
                        var targetState = equipment == "OperateJetways"
                            ? serviceState == "docked"
                            : serviceState == "in position";

                        var passengerStairsTimerRunning = false;
                        if (equipment == "OperateStairs")
                        {
                            var billingTimers = ReadGsxJsonPath(snapshot, "billing", "timers") as JArray;
                            var passengerStairsTimer = billingTimers?
                                .OfType<JObject>()
                                .FirstOrDefault(item => string.Equals(
                                    item["subService"]?.Value<string>(),
                                    "PassengerStairs",
                                    StringComparison.OrdinalIgnoreCase));

                            // The billing timer's running flag wins when present; otherwise the
                            // status text is checked for a leading h:mm:ss followed by "running",
                            // e.g. "0:12:34 (running)".
                            passengerStairsTimerRunning = passengerStairsTimer?["running"]?.Value<bool?>() ??
                                Regex.IsMatch(
                                    service["statusText"]?.Value<string>() ?? "",
                                    @"^\s*\d+:\d{2}:\d{2}\s+\(?running\)?(?:\s|$)",
                                    RegexOptions.IgnoreCase);

                            // Stairs also count as attached when GSX reports them "available" with
                            // no phase while their timer still runs.
                            targetState |=
                                (normalisedRawServiceState == "available") &&
                                string.IsNullOrWhiteSpace(serviceState) &&
                                passengerStairsTimerRunning;

                            var observedStairs = Program.GetGsxPassengerStairsStates();
                            var stairsTargetDecision = DecideGsxPassengerStairsTarget(observedStairs, false);
                            // The stairs are mid-attach, so deciding now could toggle them the
                            // wrong way; poll every 500 ms until they settle.
                            if (stairsTargetDecision == GsxPassengerStairsTargetDecision.WaitForOppositeMotion)
                            {
                                if (!targetStateWasActionable)
                                {
                                    Console.WriteLine(
                                        $"[{source}] OperateStairs: stairs are attaching " +
                                        $"({FormatGsxPassengerStairsStates(observedStairs)}); waiting for state 1 or 3 before deciding whether to retract.");
                                    targetStateWasActionable = true;
                                }

                                await Task.Delay(500, token);
                                continue;
                            }

                            // Stairs already detached or detaching: toggling again would reverse
                            // them, so nothing is sent.
                            if (stairsTargetDecision == GsxPassengerStairsTargetDecision.AlreadyAtOrMovingToTarget)
                            {
                                Console.WriteLine(
                                    $"[{source}] OperateStairs: detach already satisfied " +
                                    $"({FormatGsxPassengerStairsStates(observedStairs)}); no toggle required.");
                                break;
                            }
                            // A Trigger decision overrides the phase-based result; other decisions
                            // keep it.
                            if (stairsTargetDecision == GsxPassengerStairsTargetDecision.Trigger)
                            {
                                targetState = true;
                            }
                        }
                        if (!targetState)
                        {
                            Console.WriteLine($"[{source}] {equipment}: no detach required (state={normalisedRawServiceState}, phase={serviceState}, passengerStairsTimer={passengerStairsTimerRunning}).");
                            break;
                        }

                        // A Refueling or Boarding service that is in progress blocks retraction;
                        // matching uses the id, not the name.
                        var hasActivePassengerService = services
                            .OfType<JObject>()
                            .Any(item =>
                            {
                                var id = (item["id"] ?? item["Id"])?.Value<string>() ??
                                    "";
                                return (id.Equals("Refueling", StringComparison.OrdinalIgnoreCase) ||
                                    id.Equals("Boarding", StringComparison.OrdinalIgnoreCase)) &&
                                    IsGsxServiceInProgress(NormaliseGsxFuelText(
                                        (item["state"] ?? item["State"])?.Value<string>()));
                            });
                        // Waits and re-polls, so the deadline still bounds how long boarding can
                        // delay the release.
                        if (hasActivePassengerService)
                        {
                            await Task.Delay(600, token);
                            continue;
                        }

                        var parking = snapshot["parking"]?.Value<string>() ?? "";
                        var icao = ReadGsxJsonPath(snapshot, "airport", "icao")?.Value<string>() ?? "";
                        var sid = ReadGsxJsonPath(snapshot, "startup", "sid")?.ToString() ?? "";
                        // The key ties an attempt to aircraft, airport, stand, GSX session and
                        // equipment, e.g. "A320|EGLL|512||OperateStairs".
                        var actionKey = $"{aircraftTitle}|{icao}|{parking}|{sid}|{equipment}";
                        // A second request for the same key within 120 seconds, say 90 seconds
                        // later, is refused.
                        if (_gsxEquipmentReleaseAttempts.TryGetValue(actionKey, out var last) &&
                            DateTime.UtcNow - last < TimeSpan.FromSeconds(120))
                        {
                            Console.WriteLine($"[{source}] {equipment}: already attempted recently; preventing duplicate toggle.");
                            break;
                        }

                        // The timestamp is stored before sending, so a failed send also blocks
                        // retries for 120 seconds.
                        _gsxEquipmentReleaseAttempts[actionKey] = DateTime.UtcNow;
                        var commandResult = await Program.SendGsxRemoteV2CommandAsync(
                            "service.trigger",
                            new JObject { ["service"] = equipment });
                        Console.WriteLine(
                            $"[{source}] {equipment}: retract request (state={normalisedRawServiceState}, phase={serviceState}, timer={passengerStairsTimerRunning}): " +
                            $"success={commandResult.Success}, sent={commandResult.Sent}, code={commandResult.Code}, error={commandResult.Error}.");
                        // One request per equipment; the result is logged but not retried.
                        break;
                    }

                    // Reached after a break as well, so a deadline that passed during the last
                    // await also stops the sequence and the stairs are not handled.
                    if (DateTime.UtcNow >= deadline)
                    {
                        Console.WriteLine($"[{source}] {equipment}: target state was not safely actionable before the deadline; no toggle.");
                        return;
                    }

                    // Gives the jetway time to start moving before the stairs are evaluated.
                    if (equipment == "OperateJetways")
                        await Task.Delay(1200, token);
                }
            }
            finally
            {
                // Runs on every return, break and exception, including cancellation, so the gate
                // is never left held.
                _gsxEquipmentReleaseGate.Release();
            }
        }
    }
}
