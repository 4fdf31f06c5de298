/*
 * Two HTTP handlers read the remote API state (after asking Program to start its client) as a JSON
 * tree and pull the destination airport and its parking list out of the published snapshot. The
 * consume handler runs gate checks from cheapest to most involved and calls the claim only after
 * all of them pass. Every refusal returns the same bare offer=false body. The local handler
 * converts the parking entries into stand payloads and reports 503 or 409 status codes when the
 * state is unusable.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        private async static Task HandleGsxStandOfferConsumeAsync(HttpListenerContext context)
        {
            // A successful call claims the offer and changes server state, so neither a refusal
            // nor a claim response should be replayed from a cache.
            context.Response.Headers["Cache-Control"] = "no-store";
            // This check is made before the remote client is started or its state is read, so
            // requests with nothing pending skip that work.
            if (!FlightTracker.HasPendingGsxStandRouteManualOffer())
            {
                await WriteJsonResponse(context, new
                {
                    offer = false
                });
                return;
            }
            Program.StartGsxRemoteApiV2Client();
            // The state object is converted to a JSON tree and read by property name. A missing
            // Connected or GsxRunning property yields null, and GetValueOrDefault turns that into
            // false.
            JObject state = JObject.FromObject(Program.GetGsxRemoteV2State());
            bool? flag = state["Connected"]?.Value<bool?>();
            bool connected = flag.GetValueOrDefault();
            flag = state["GsxRunning"]?.Value<bool?>();
            bool gsxRunning = flag.GetValueOrDefault();
            JObject airport = (state["Snapshot"] as JObject)?["handlerData"]?["airport"] as JObject;
            JArray parkings = airport?["parkings"] as JArray;
            // The ICAO code is trimmed and uppercased, so " eddf " becomes "EDDF". A missing code
            // becomes an empty string, which fails the four-character pattern below.
            string airportIcao = airport?["icao"]?.Value<string>()?.Trim().ToUpperInvariant() ?? "";
            // An entry counts as a stand unless isParking is explicitly false. A missing isParking
            // gives null, and null != false is true, so the entry is counted.
            int standCount = ((parkings != null) ? parkings.OfType<JObject>()
                                                          .Count(parking => parking["isParking"]?.Value<bool?>() != false) : 0);
            if (!connected || !gsxRunning || standCount < 1 || !Regex.IsMatch(airportIcao, "^[A-Z0-9]{4}$"))
            {
                await WriteJsonResponse(context, new
                {
                    offer = false
                });
                return;
            }
            // Beyond having a pending offer, the offer has to match the airport the snapshot
            // currently describes.
            if (!FlightTracker.HasPendingGsxStandRouteManualOfferForDestination(airportIcao))
            {
                await WriteJsonResponse(context, new
                {
                    offer = false
                });
                return;
            }
            // The access check is awaited only after the cheaper, synchronous checks have passed.
            if (!(await HasCachedGsxStandOfferRouteManualAccessAsync()))
            {
                await WriteJsonResponse(context, new
                {
                    offer = false
                });
                return;
            }
            // The claim call is made last, so any earlier refusal returns before it runs. The
            // flight number comes back through the out parameter and is sent to the caller as
            // flightId.
            if (!FlightTracker.TryClaimGsxStandRouteManualOffer(airportIcao, out string claimedFlightNumber))
            {
                await WriteJsonResponse(context, new
                {
                    offer = false
                });
                return;
            }
            Log.WriteLog($"[GSX Stand Offer] Claimed flight={claimedFlightNumber}, airport={airportIcao}, stands={standCount}.");
            // The count sent here is the same filtered stand count that was checked above, so it
            // is at least 1.
            await WriteJsonResponse(context, new
            {
                offer = true,
                flightId = claimedFlightNumber,
                airport = new
                {
                    icao = airportIcao
                },
                count = standCount
            });
        }

        private async static Task HandleGsxStandOfferLocalAsync(HttpListenerContext context)
        {
            // Best-effort, local-only stand metadata. Do not use this as authoritative occupancy.
            Program.StartGsxRemoteApiV2Client();
            JObject stateObj = JObject.FromObject(Program.GetGsxRemoteV2State());
            bool gsxConnected = stateObj["Connected"]?.Value<bool?>() ?? false;
            bool gsxRunning = stateObj["GsxRunning"]?.Value<bool?>() ?? false;
            JObject? hello = stateObj["Hello"] as JObject;
            JObject? airport = ((stateObj["Snapshot"] as JObject)?["handlerData"] as JObject)?["airport"] as JObject;
            JArray? parkings = airport?["parkings"] as JArray;

            if (!gsxConnected || !gsxRunning)
            {
                // HttpListener requires the status code to be set before the body is written,
                // which is why it is assigned ahead of WriteJsonResponse.
                context.Response.StatusCode = 503;
                await WriteJsonResponse(context, new
                {
                    available = false,
                    connected = gsxConnected,
                    gsxRunning = gsxRunning,
                    error = "gsx_remote_api_unavailable",
                    message = stateObj["LastError"]?.Value<string>() is { Length: > 0 } err ? err : "GSX Remote API v2 is not connected and running.",
                    stands = Array.Empty<object>()
                });
                return;
            }

            if (airport is null || parkings is null)
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new
                {
                    available = false,
                    connected = gsxConnected,
                    gsxRunning = gsxRunning,
                    error = "no_airport_context",
                    message = "GSX has not published handlerData.airport.parkings for an airport yet.",
                    stands = Array.Empty<object>()
                });
                return;
            }

            // Gate selection is reported only when the Hello capabilities array contains "gate",
            // compared case-insensitively. A missing Hello or capabilities array makes the
            // expression null, and null == true is false.
            bool supportsGate = (hello?["capabilities"] as JArray)
                ?.Values<string>()
                .Any(value => string.Equals(value, "gate", StringComparison.OrdinalIgnoreCase)) == true;
            var knownParkings = parkings
                .OfType<JObject>()
                .Where(parking =>
                {
                    JToken? isParking = parking["isParking"];
                    // This applies the same rule as the consume handler: an absent isParking still
                    // counts as a stand.
                    return isParking is null || isParking.Value<bool?>() != false;
                })
                .ToArray();

            // Profile keys are looked up by each entry's position in the filtered array. Entries
            // without a key get a null Key.
            var profileKeys = ResolveGsxProfileParkingKeys(airport, knownParkings);
            var stands = knownParkings
                .Select((parking, index) =>
                {
                    // Missing fields fall back to defaults: hide is false, number and index are 0,
                    // and name is empty.
                    bool hide = parking.Value<bool?>("hide") ?? false;
                    int number = parking.Value<int?>("number") ?? 0;
                    int gsxIndex = parking.Value<int?>("index") ?? 0;
                    string name = parking.Value<string>("name") ?? "";
                    return new GsxStandPayload
                    {
                        Key = profileKeys.TryGetValue(index, out string? key) ? key : null,
                        Index = index,
                        RequestedNumber = hide ? null : gsxIndex,
                        Parking = parking.ToString(Formatting.None),
                        IsParking = parking.Value<bool?>("isParking") ?? true,
                        Number = number,
                        RequestedNumberRaw = gsxIndex,
                        HidesInMsfs = hide,
                        Name = name,
                        UiName = hide ? "Beside Stand" : $"{number}",
                        DisplayName = $"{number} - {name}",
                        Type = parking.Value<string>("type") ?? "",
                        TypeCode = parking.Value<int?>("typeCode") ?? 0,
                        Airline = parking.Value<string>("airline") ?? "",
                        OccupiedBy = parking.Value<string>("occupiedBy") ?? "",
                        Database = parking.Value<string>("database") ?? "",
                        Runways = (parking["runways"] as JArray)?
                            .Select(runway => runway.ToString(Formatting.None))
                            .ToArray() ?? Array.Empty<string>()
                    };
                })
                .OrderBy(stand => stand.Index ?? int.MaxValue)
                .ThenBy(stand => stand.UiName, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // The airport ICAO here is passed through unnormalized, unlike in the consume handler.
            // Count equals the number of stands returned.
            await WriteJsonResponse(context, new
            {
                available = true,
                connected = gsxConnected,
                gsxRunning = gsxRunning,
                gateSelectionSupported = supportsGate,
                source = "gsx_remote_api_v2",
                availabilityScope = "known_stands_not_live_occupancy",
                airport = new
                {
                    icao = airport["icao"]?.Value<string>() ?? "",
                    name = airport["name"]?.Value<string>() ?? ""
                },
                count = stands.Length,
                stands = stands
            });
        }
    }
}
