/*
 * Implements two HTTP handlers that talk to the Fenix aircraft through its GraphQL data-ref
 * interface. The planned-fuel handler runs a chain of guards before it writes anything: method,
 * origin, body size, aircraft route, plan request id, fuel value, tank capacity and an exclusive
 * gate. Only then does it write the value to two data refs and read both back before reporting
 * success. The door handler checks the aircraft profile and sim readiness, then returns live door
 * fractions within a four-second timeout. Both answer failures with JSON error codes and mark
 * every response no-store so clients do not cache fuel or door state.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Each rejection writes its JSON and returns, so the order of the guards decides which
        /// error a caller sees. The cheap checks run before the capacity read and the gate.
        /// </summary>
        private async Task HandleFenixPlannedFuelRequestAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            if (context.Request.HttpMethod != "POST")
            {
                WriteJson(context, 405, new { success = false, error = "post_required" });
                return;
            }

            string origin = context.Request.Headers["Origin"];
            Uri requestUrl = context.Request.Url;
            if (!string.IsNullOrWhiteSpace(origin)
                && (requestUrl == null || !origin.Equals(requestUrl.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)))
            {
                WriteJson(context, 403, new { success = false, error = "cross_origin_denied" });
                return;
            }

            // The limit checks only the declared length, so bodies of up to 8192 bytes reach the
            // JSON parser.
            if (context.Request.ContentLength64 > 8192)
            {
                WriteJson(context, 413, new { success = false, error = "request_too_large" });
                return;
            }

            // Only the fenix_graphql route accepts writes. Other aircraft get 409 before the body
            // is read.
            if (ResolvePayloadAircraftRoute().Route != "fenix_graphql")
            {
                WriteJson(context, 409, new { success = false, error = "fenix_not_detected" });
                return;
            }

            JObject request;
            try
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                request = JObject.Parse(await reader.ReadToEndAsync());
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException)
            {
                WriteJson(context, 400, new { success = false, error = "invalid_json" });
                return;
            }

            // The request id must match the request_id in the cached plan, which is read under its
            // lock. An empty id on either side fails, so a confirmation made against an older plan
            // is refused with simbrief_plan_changed.
            string requestId = request["requestId"]?.ToString()?.Trim() ?? "";
            string latestRequestId;
            lock (_simBriefCacheLock)
                latestRequestId = _simBriefCache?["params"]?["request_id"]?.ToString()?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(requestId) || requestId != latestRequestId)
            {
                WriteJson(context, 409, new { success = false, error = "simbrief_plan_changed" });
                return;
            }

            JToken fuelToken = request["fuelKg"];
            // The value must be a finite whole number from 0 to 100000 kg. The 0.0001 tolerance
            // lets 5400.00005 through as 5400, while 5400.5 is rejected.
            if (fuelToken == null || !Program.TryReadJsonNumberInvariant(fuelToken, out double fuelValue)
                || !double.IsFinite(fuelValue) || fuelValue < 0 || fuelValue > 100000
                || Math.Abs(fuelValue - Math.Round(fuelValue)) > 0.0001)
            {
                WriteJson(context, 400, new { success = false, error = "invalid_planned_fuel" });
                return;
            }
            int plannedFuelInt = (int)Math.Round(fuelValue);

            try
            {
                // The capacity read is limited to five seconds. A timeout or any other failure
                // falls into the catch and yields 503, so no write is attempted without a known
                // capacity.
                using var capacityCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var capacityState = await GetFenixUsableFuelCapacityAsync(capacityCts.Token);
                // Item3 of the capacity result is the upper bound, and it is also sent back to the
                // caller as maxFuelCapacityKg.
                if (plannedFuelInt > capacityState.Item3)
                {
                    WriteJson(context, 409, new
                    {
                        success = false,
                        error = "fenix_fuel_over_capacity",
                        maxFuelCapacityKg = capacityState.Item3
                    });
                    return;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Fenix Fuel] Planned-fuel update blocked: capacity unavailable: {ex.Message}");
                WriteJson(context, 503, new { success = false, error = "fenix_fuel_capacity_unavailable" });
                return;
            }

            // WaitAsync(0) tries the gate without waiting, so a second import or fuel write
            // running at the same time gets 409 instead of queuing. The finally below releases the
            // gate and is reached only after this acquire succeeds.
            if (!await _fenixSimBriefGate.WaitAsync(0))
            {
                WriteJson(context, 409, new { success = false, error = "fenix_import_in_progress" });
                return;
            }

            try
            {
                // The planned-fuel ref is written as an Int and the refuel target as a Float, both
                // with the same rounded value. A mutation reply other than true throws and skips
                // any remaining write.
                foreach (string path in new[] { "fenix.efb.ui.plannedFuel", "aircraft.refuel.fuelTarget.kg" })
                {
                    string method = path == "fenix.efb.ui.plannedFuel" ? "writeInt" : "writeFloat";
                    string graphQlType = method == "writeInt" ? "Int" : "Float";
                    JObject writeVariables = new JObject { ["value"] = plannedFuelInt };
                    // Doubled braces are literal GraphQL braces in the interpolated string, and
                    // the value travels as a query variable.
                    string query = $"mutation($value: {graphQlType}!) {{ dataRef {{ {method}(name: \"{path}\", value: $value) }} }}";
                    JObject response = await SendFenixGraphQlAsync(query, writeVariables);
                    if ((response["data"]?["dataRef"]?[method]?.Value<bool>()) != true)
                        throw new InvalidOperationException($"Fenix rejected {path}");
                }

                // Both refs are read back in one query under the aliases planned and target. Each
                // must be within 1 kg of the written value, so 5399.4 passes for 5400, while a
                // missing or non-numeric value fails.
                JObject readbackResponse = await SendFenixGraphQlAsync(
                    "query { dataRef { planned: dataRef(name: \"fenix.efb.ui.plannedFuel\") { value } target: dataRef(name: \"aircraft.refuel.fuelTarget.kg\") { value } } }");
                JToken dataRef = readbackResponse["data"]?["dataRef"];
                bool plannedOk = Program.TryReadJsonNumberInvariant(dataRef?["planned"]?["value"], out double planned)
                    && Math.Abs(planned - plannedFuelInt) < 1.0;
                bool targetOk = Program.TryReadJsonNumberInvariant(dataRef?["target"]?["value"], out double target)
                    && Math.Abs(target - plannedFuelInt) < 1.0;
                if (!plannedOk || !targetOk)
                    throw new InvalidOperationException("Fenix planned-fuel readback did not match the confirmed tanks value.");

                Console.WriteLine($"[Fenix Fuel] Planned tanks updated: {plannedFuelInt} kg; SimBrief request_id={requestId}");
                WriteJson(context, 200, new
                {
                    success = true,
                    requestId,
                    fuelKg = plannedFuelInt,
                    verified = true
                });
            }
            catch (Exception ex)
            {
                // Any write or readback failure becomes a 502 with the exception message as
                // detail. The first write may already be applied when the second one or the
                // readback fails.
                Console.WriteLine($"[Fenix Fuel] Planned fuel sync failed: {ex}");
                WriteJson(context, 502, new
                {
                    success = false,
                    error = "fenix_planned_fuel_failed",
                    detail = ex.Message
                });
            }
            finally
            {
                // Releasing in finally means a failed write never leaves the gate held for later
                // requests.
                _fenixSimBriefGate.Release();
            }
        }

        /// <summary>
        /// Reports live door positions and is read-only, so it never takes the fuel gate.
        /// </summary>
        private async Task HandleFenixDoorRequestAsync(HttpListenerContext context)
        {
            context.Response.Headers["Cache-Control"] = "no-store";
            if (context.Request.HttpMethod != "GET")
            {
                WriteJson(context, 405, new { success = false, error = "get_required" });
                return;
            }

            var identitySnapshot = Program.GetAircraftIdentitySnapshot();
            var profile = ResolveAircraftProfile(identitySnapshot.AircraftFolder);
            // Readiness needs the profile's door route to be fenix_graphql, sim operation data to
            // be ready and Location to be connected. If any one is missing, the handler returns
            // 409 fenix_not_ready.
            if (profile?.Doors?["route"]?.ToString() != "fenix_graphql"
                || !Program.SimOperationDataReady
                || !Location.Connected)
            {
                WriteJson(context, 409, new { success = false, error = "fenix_not_ready" });
                return;
            }

            try
            {
                // The door read is capped at four seconds, and a timeout or failure gives 503. The
                // fractions are returned as ReadFenixDoorFractionsAsync produces them, together
                // with the title and folder from the same identity snapshot.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                var fractions = await ReadFenixDoorFractionsAsync(cts.Token);
                WriteJson(context, 200, new
                {
                    success = true,
                    aircraftTitle = identitySnapshot.Title,
                    aircraftFolder = identitySnapshot.AircraftFolder,
                    fractions
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Fenix Doors] Live state read unavailable: {ex.Message}");
                WriteJson(context, 503, new { success = false, error = "fenix_door_states_unavailable" });
            }
        }
    }
}
