/*
 * The turnaround panel's state and the actions behind its buttons (WebServer.TurnaroundPanel). The
 * status builder hashes what it renders and keeps the hash, a revision that rises with every new
 * hash, and the phase with the time it began, under _turnaroundStateLock. The actions run the
 * connector's own routes, the same ones the tablet's pages use, so an action behaves exactly like
 * the page it stands for: ORDER posts the flight's SimBrief plan as a GSX ground-handling order,
 * COMPLETE NOW completes the running GSX order instantly, CANCEL stops a non-GSX loading, RESET ALL
 * resets the aircraft and the form, and after every other action the next flight's plan is taken up
 * once the arrival and the loading are over.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Guards the four fields below.
        /// </summary>
        private static readonly object _turnaroundStateLock = new object();

        /// <summary>
        /// Hash of everything the last status rendered; a different hash raises the revision.
        /// </summary>
        private static string _turnaroundSignature = "";

        /// <summary>
        /// Rises by one for each distinct rendered status; clients echo it with every action.
        /// </summary>
        private static long _turnaroundRevision;

        /// <summary>
        /// The phase of the last status and when that phase began.
        /// </summary>
        private static string _turnaroundPhase = "";
        private static DateTime _turnaroundPhaseChangedUtc = DateTime.UtcNow;

        /// <summary>
        /// Forgets the GSX ground-handling order (the navBlue task) the panel follows, cancelling
        /// its workers and handing GSX remote control back.
        /// </summary>
        private static void ClearNavBlueTaskState()
        {
            ClearGsxFuelJobHistory("turnaround task cleared");
        }

        /// <summary>
        /// Orders GSX ground handling for flightId from its SimBrief plan: the planned block fuel,
        /// and boarding of the planned passengers and cargo when there are any. Needs the plan of
        /// that flight in the SimBrief cache and a running GSX; a refused order throws with the
        /// order route's reason.
        /// </summary>
        private static async Task<JObject> StartTurnaroundOrderAsync(string flightId)
        {
            if (TryGetAircraftResetBlockReason(out string block))
                throw new InvalidOperationException(block);
            if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning)
                throw new InvalidOperationException("GSX is not running, so ground handling cannot be ordered.");
            JObject plan = GetSimBriefPlanForFinalLoadsheet(flightId)
                ?? throw new InvalidOperationException("The SimBrief plan of this flight is not loaded. Refresh SimBrief and try again.");

            string units = (plan["params"]?["units"]?.ToString() ?? "kgs").Trim().ToLowerInvariant();
            bool pounds = units == "lbs" || units == "lb" || units == "pounds";
            double kilogramsPerPlanUnit = pounds ? 0.45359237 : 1.0;
            double? blockFuel = ParseFinalLoadsheetNumber(plan["fuel"]?["plan_ramp"]);
            if (!blockFuel.HasValue || blockFuel.Value < 0)
                throw new InvalidOperationException("The SimBrief plan has no planned block fuel.");
            var (passengers, cargoKg) = GetSimBriefPayloadTargetsKg(flightId);
            double InKilograms(JToken? token) => ParseFinalLoadsheetNumber(token) is double value ? Math.Round(value * kilogramsPerPlanUnit, 1) : -1;

            var order = new JObject
            {
                ["requestSource"] = "eBrief",
                ["requestId"] = flightId,
                ["targetFuelKg"] = Math.Round(blockFuel.Value * kilogramsPerPlanUnit, 1),
                ["orderedFuelValue"] = blockFuel.Value,
                ["orderedFuelUnits"] = pounds ? "LBS" : "KG",
                ["loadPassengersCargo"] = passengers > 0 || cargoKg > 0.05,
                ["passengerCount"] = passengers,
                ["passengerWeightPerPersonKg"] = InKilograms(plan["weights"]?["pax_weight"]),
                ["cargoKg"] = cargoKg,
                ["targetPayloadKg"] = InKilograms(plan["weights"]?["payload"]),
                ["plannedZfwKg"] = InKilograms(plan["weights"]?["est_zfw"]),
                ["originIcao"] = plan["origin"]?["icao_code"]?.ToString() ?? "",
                ["destinationIcao"] = plan["destination"]?["icao_code"]?.ToString() ?? "",
                ["flightNumber"] = (plan["general"]?["icao_airline"]?.ToString() ?? "") + (plan["general"]?["flight_number"]?.ToString() ?? "")
            };
            JObject reply = await PostAircraftResetRouteAsync("/lanronor/gsx/fuel/order", order);
            if (reply["success"]?.Value<bool?>() != true)
                throw new InvalidOperationException(reply["detail"]?.Value<string>() ?? reply["error"]?.Value<string>() ?? "Ground handling could not be ordered.");
            return new JObject { ["success"] = true, ["message"] = "Ground handling ordered.", ["order"] = reply };
        }

        /// <summary>
        /// Stops the ground-handling preparation that is not run by GSX: the fuel load and the
        /// progressive payload loading stop, any GSX order gives way, and the flight's loadsheet
        /// forgets the order, so the panel returns to ORDER.
        /// </summary>
        private static Task<JObject> CancelTurnaroundOrderAsync(string flightId)
        {
            const string reason = "turnaround loading cancelled";
            CancelGsxFuelJobForNonGsxOrder(reason);
            ResetFuelingStatusForNewOrder(reason);
            ResetFinalLoadsheetForFlightEnd(reason);
            Console.WriteLine("[Turnaround] Ground-handling preparation cancelled for " + flightId + ".");
            return Task.FromResult(new JObject { ["success"] = true, ["message"] = "Current ground-handling preparation cancelled." });
        }

        /// <summary>
        /// Completes the running GSX ground-handling order instantly through the order's Complete
        /// Now route. Throws when no order runs or the route refuses.
        /// </summary>
        private static async Task<JObject> CompleteActiveNavBlueGroundServicingAsync()
        {
            string jobId;
            lock (_gsxFuelJobLock)
                jobId = _gsxFuelJob?.Active == true ? _gsxFuelJob.JobId : "";
            if (string.IsNullOrWhiteSpace(jobId))
                throw new InvalidOperationException("No GSX ground handling is in progress.");
            // The route waits up to a minute for the worker and then has four minutes for the
            // aircraft, so the client allows for both.
            using var client = new HostedHttpClient { Timeout = TimeSpan.FromMinutes(6) };
            JObject reply = await PostAircraftResetRouteAsync("/lanronor/gsx/order/cancel", new JObject { ["jobId"] = jobId }, client);
            if (reply["success"]?.Value<bool?>() != true)
                throw new InvalidOperationException(reply["detail"]?.Value<string>() ?? reply["error"]?.Value<string>() ?? "Ground handling could not be completed.");
            return new JObject { ["success"] = true, ["message"] = "Ground handling completed instantly.", ["order"] = reply };
        }

        /// <summary>
        /// RESET ALL: resets the aircraft through the reset route (fuel to 5%, passengers and
        /// cargo cleared) and then the whole turnaround form. A reset the route refuses throws
        /// with its reason and leaves the form as it is.
        /// </summary>
        private static async Task<JObject> PerformAircraftResetAsync()
        {
            JObject reset = await PostAircraftResetRouteAsync("/lanronor/fuel/reset-aircraft", new JObject());
            if (reset["success"]?.Value<bool?>() != true)
                throw new InvalidOperationException(reset["detail"]?.Value<string>() ?? reset["error"]?.Value<string>() ?? "Aircraft reset failed.");
            JObject form = ResetCurrentFlightForm(true);
            return new JObject
            {
                ["success"] = true,
                ["message"] = reset["detail"]?.Value<string>() ?? "Aircraft reset.",
                ["aircraftReset"] = reset,
                ["form"] = form
            };
        }

        /// <summary>
        /// Takes up the next flight: once no arrival offer is open and no loading is running, a
        /// SimBrief plan other than the loadsheet's becomes the flight the panel prepares.
        /// Otherwise the current flight stays.
        /// </summary>
        private static Task<JObject> LoadNextTurnaroundAsync()
        {
            string nextPlanId;
            lock (_simBriefCacheLock)
                nextPlanId = _simBriefCache?["params"]?["request_id"]?.ToString()?.Trim() ?? "";
            bool arrivalOpen;
            lock (_disembarkLock)
                arrivalOpen = _disembarkOffer != null;
            bool loadingRunning;
            lock (_gsxFuelJobLock)
                loadingRunning = _gsxFuelJob?.Active == true;
            string planId;
            lock (_finalLoadsheetLock)
            {
                planId = _finalLoadsheetState.PlanId ?? "";
                loadingRunning |= _finalLoadsheetState.FuelOrdered && _finalLoadsheetState.Snapshot == null;
            }

            if (arrivalOpen || loadingRunning || string.IsNullOrWhiteSpace(nextPlanId) ||
                string.Equals(planId, nextPlanId, StringComparison.Ordinal))
                return Task.FromResult(new JObject { ["success"] = true, ["loaded"] = false, ["flightId"] = planId });

            EnsureFinalLoadsheetPlan(nextPlanId);
            Console.WriteLine("[Turnaround] Next flight " + nextPlanId + " taken up.");
            return Task.FromResult(new JObject
            {
                ["success"] = true,
                ["loaded"] = true,
                ["flightId"] = nextPlanId,
                ["message"] = "Next flight loaded."
            });
        }
    }
}
