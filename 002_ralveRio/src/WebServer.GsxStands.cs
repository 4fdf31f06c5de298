/*
 * The stand side of the GSX link: the bridge that WebServer.GsxFuelJobState's stand routes call
 * with a command name ("list_airport_stands", "get_current_gsx_parking", "assign_ground_equipment")
 * and that answers every command with a GsxRemoteV2CommandResult carrying an HTTP status and a
 * payload document. The bridge reads the airport and parking list that GSX publishes in its
 * remote-API snapshot (handlerData.airport), builds stand payloads with the profile matching of
 * WebServer.GsxProfileParkings, and hands a stand selection to HandleGsxStandSelectRemoteAsync
 * (WebServer.GsxStandSelect), which sends gate.select. The small readers here (finite numbers,
 * distances, stand identities, size classes) are shared by WebServer.GsxFuelJobState,
 * .GsxProfileParkings, .GsxParkingRebase and .GsxStandOfferRoutes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GsxRemoteV2CommandResult = ralveRio.Program.GsxRemoteV2CommandResult;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Version of the remote-control API the bridge speaks to GSX (Couatl Remote API v2).
        /// </summary>
        private const int GsxRemoteControlApiVersion = 2;

        /// <summary>
        /// Guards the profile-parking cache pair below, so the signature and the array always
        /// belong together.
        /// </summary>
        private static readonly object GsxProfileParkingCacheLock = new object();
        private static GsxProfileParking[]? _gsxProfileParkingCache;
        private static string _gsxProfileParkingCacheSignature = "";

        private static readonly object _gsxStandSelectionTargetLock = new object();
        /// <summary>
        /// Airport and names of the stand the bridge last asked GSX to select; the order's stand
        /// confirmation compares fresh snapshots against it.
        /// </summary>
        private static (string AirportIcao, string[] Names)? _gsxStandSelectionTarget;

        /// <summary>
        /// Runs one bridge command and never throws for GSX-side problems: a refused or
        /// impossible command comes back with Ok false, an error code in Error and a status
        /// (400 unknown command, 409 refused, 503 GSX unavailable, 504 timed out).
        /// </summary>
        private static async Task<GsxRemoteV2CommandResult> HandleGsxRemoteControlV2BridgeCommandAsync(string command, JObject args = null)
        {
            args ??= new JObject();
            GsxRemoteV2CommandResult result;
            try
            {
                Program.StartGsxRemoteApiV2Client();
                switch ((command ?? "").Trim())
                {
                    case "list_airport_stands":
                        result = await ListGsxAirportStandsForBridgeAsync(args);
                        break;
                    case "get_current_gsx_parking":
                        result = await GetCurrentGsxParkingForBridgeAsync();
                        break;
                    case "assign_ground_equipment":
                        result = await AssignGsxStandForBridgeAsync(args);
                        break;
                    default:
                        result = BridgeFailure(400, "unknown_bridge_command", "Unknown GSX bridge command '" + command + "'.");
                        break;
                }
            }
            catch (TimeoutException ex)
            {
                result = BridgeFailure(504, "gsx_timeout", ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                result = BridgeFailure(Program.IsGsxRemoteV2Connected ? 409 : 503, "gsx_bridge_refused", ex.Message);
            }

            result.ApiVersion = GsxRemoteControlApiVersion;
            if (string.IsNullOrEmpty(result.Verb)) result.Verb = command ?? "";
            return result;
        }

        private static GsxRemoteV2CommandResult BridgeFailure(int statusCode, string error, string message)
        {
            return new GsxRemoteV2CommandResult
            {
                Ok = false,
                Connected = Program.IsGsxRemoteV2Connected,
                Port = Program.GsxRemoteV2Port,
                StatusCode = statusCode,
                Code = error,
                Error = error,
                Message = message,
                MessagePayload = new JObject { ["ok"] = false, ["error"] = error, ["message"] = message }
            };
        }

        /// <summary>
        /// Asks GSX for a fresh snapshot and returns the state as JSON, or throws
        /// InvalidOperationException when GSX is not connected and running.
        /// </summary>
        private static async Task<JObject> ReadFreshGsxStateForBridgeAsync()
        {
            if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning)
                throw new InvalidOperationException("GSX Remote API v2 is not connected and running.");
            await Program.RefreshGsxRemoteV2StateAsync(CancellationToken.None);
            return JObject.FromObject(Program.GetGsxRemoteV2State());
        }

        /// <summary>
        /// Lists the stands GSX publishes for the requested airport. GSX only publishes the
        /// airport the aircraft is at, so another airport is refused with 409.
        /// </summary>
        private static async Task<GsxRemoteV2CommandResult> ListGsxAirportStandsForBridgeAsync(JObject args)
        {
            string icao = (args["icao"]?.Value<string>() ?? "").Trim().ToUpperInvariant();
            JObject state = await ReadFreshGsxStateForBridgeAsync();
            JObject snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject;
            JObject airport = (snapshot?["handlerData"] as JObject)?["airport"] as JObject;
            JArray parkings = airport?["parkings"] as JArray;
            string liveIcao = (airport?["icao"]?.Value<string>() ?? "").Trim().ToUpperInvariant();
            if (airport == null || parkings == null)
            {
                var noAirport = BridgeFailure(409, "no_airport_context", "GSX has not published an airport parking list yet.");
                ((JObject)noAirport.MessagePayload)["icao"] = icao;
                ((JObject)noAirport.MessagePayload)["listAction"] = "none";
                return noAirport;
            }
            if (!string.Equals(liveIcao, icao, StringComparison.Ordinal))
            {
                var otherAirport = BridgeFailure(409, "airport_not_loaded", $"GSX publishes stands for {liveIcao}, not {icao}.");
                ((JObject)otherAirport.MessagePayload)["icao"] = icao;
                ((JObject)otherAirport.MessagePayload)["liveIcao"] = liveIcao;
                ((JObject)otherAirport.MessagePayload)["listAction"] = "none";
                otherAirport.ResultJson = airport.ToString(Formatting.None);
                return otherAirport;
            }

            JObject[] knownParkings = parkings.OfType<JObject>()
                .Where(parking => parking["isParking"]?.Value<bool?>() != false)
                .ToArray();
            var builder = new StandPayloadBuilder { profileKeys = ResolveGsxProfileParkingKeys(airport, knownParkings) };
            GsxStandPayload[] stands = knownParkings.Select(builder.Build).ToArray();
            bool gateSelectionSupported = ((state["Hello"] as JObject)?["capabilities"] as JArray)?
                .Values<string>()
                .Any(capability => string.Equals(capability, "gate", StringComparison.OrdinalIgnoreCase)) == true;

            var document = new JObject
            {
                ["ok"] = true,
                ["status"] = "success",
                ["listAction"] = "list",
                ["icao"] = icao,
                ["airport"] = new JObject
                {
                    ["icao"] = liveIcao,
                    ["name"] = airport["name"]?.Value<string>() ?? ""
                },
                ["currentParking"] = snapshot?["parking"]?.Value<string>() ?? "",
                ["gateSelectionSupported"] = gateSelectionSupported,
                ["standOfferAccessAllowed"] = args["standOfferAccessAllowed"]?.Value<bool?>() ?? false,
                ["stands"] = JArray.FromObject(stands),
                ["count"] = stands.Length
            };
            return new GsxRemoteV2CommandResult
            {
                Ok = true,
                Connected = true,
                Port = Program.GsxRemoteV2Port,
                StatusCode = 200,
                MessagePayload = document,
                Message = $"{stands.Length} stands at {liveIcao}.",
                ResultJson = airport.ToString(Formatting.None)
            };
        }

        /// <summary>
        /// Finds the parking GSX has selected: the one published parking whose bglName,
        /// uiGateName or uiName matches the snapshot's parking name. The returned parking carries
        /// the airport's ICAO code as airportIcao.
        /// </summary>
        private static async Task<GsxRemoteV2CommandResult> GetCurrentGsxParkingForBridgeAsync()
        {
            JObject state = await ReadFreshGsxStateForBridgeAsync();
            JObject snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject;
            JObject airport = (snapshot?["handlerData"] as JObject)?["airport"] as JObject;
            string selected = snapshot?["parking"]?.Value<string>() ?? "";
            if (string.IsNullOrWhiteSpace(selected) || !(airport?["parkings"] is JArray parkings))
                return BridgeFailure(409, "no_current_parking", "GSX has not published a selected parking position.");

            JObject[] matches = parkings.OfType<JObject>()
                .Where(parking => new[] { "bglName", "uiGateName", "uiName" }
                    .Any(field => PositionsMatch(selected, parking[field]?.Value<string>())))
                .ToArray();
            if (matches.Length != 1)
                return BridgeFailure(409, matches.Length == 0 ? "current_parking_not_found" : "current_parking_ambiguous",
                    $"GSX's selected parking '{selected}' matches {matches.Length} published stands.");

            var parking = (JObject)matches[0].DeepClone();
            string icao = (airport["icao"]?.Value<string>() ?? "").Trim().ToUpperInvariant();
            parking["airportIcao"] = icao;
            return new GsxRemoteV2CommandResult
            {
                Ok = true,
                Connected = true,
                Port = Program.GsxRemoteV2Port,
                StatusCode = 200,
                MessagePayload = new JObject
                {
                    ["ok"] = true,
                    ["airportIcao"] = icao,
                    ["selectedParking"] = selected,
                    ["parking"] = parking
                },
                ResultJson = matches[0].ToString(Formatting.None)
            };
        }

        /// <summary>
        /// Selects a stand in GSX through gate.select. The requested parking is completed from the
        /// live GSX identity that ApplyGsxParkingIdentity put in args (gsxParking, airportIcao),
        /// so a native parking row without GSX names still finds its stand. A stand that is already
        /// selected or parked counts as done.
        /// </summary>
        private static async Task<GsxRemoteV2CommandResult> AssignGsxStandForBridgeAsync(JObject args)
        {
            var requested = (args["parking"] as JObject)?.DeepClone() as JObject
                ?? throw new InvalidOperationException("The GSX parking selection is missing.");
            JObject live = args["gsxParking"] as JObject;
            JToken First(params JToken[] candidates) =>
                candidates.FirstOrDefault(token => token != null && token.Type != JTokenType.Null && token.ToString().Length > 0);

            requested["airportIcao"] = First(requested["airportIcao"], args["airportIcao"], args["icao"])?.ToString().Trim().ToUpperInvariant();
            requested["index"] = First(requested["index"], live?["index"]);
            requested["number"] = First(requested["number"], requested["Number"], live?["number"]);
            foreach (string field in new[] { "bglName", "uiGateName", "uiName" })
                requested[field] = First(requested[field], live?[field]);
            requested["latitude"] = First(requested["latitude"], requested["Latitude"], requested["lat"], live?["lat"]);
            requested["longitude"] = First(requested["longitude"], requested["Longitude"], requested["lon"], live?["lon"]);

            string airportIcao = requested["airportIcao"]?.Value<string>() ?? "";
            string[] names = new[] { "bglName", "uiGateName", "uiName" }
                .Select(field => requested[field]?.Type == JTokenType.String ? requested[field].Value<string>() : null)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToArray();
            lock (_gsxStandSelectionTargetLock)
            {
                _gsxStandSelectionTarget = (airportIcao, names);
            }

            GsxRemoteV2CommandResult selection = await HandleGsxStandSelectRemoteAsync(new JObject
            {
                ["parking"] = requested,
                ["revokeServices"] = args["revokeServices"]?.Value<bool?>() == true,
                ["force"] = args["force"]?.Value<bool?>() == true
            });
            if (selection == null)
                return BridgeFailure(409, "stand_identity_unavailable", "GSX published this parking without a selectable identity.");

            string code = (selection.Code ?? "").Trim().ToLowerInvariant();
            if (code == "already_selected" || code == "already_parked")
                selection.Ok = true;
            selection.StatusCode = selection.Ok ? 200 : selection.Connected ? 409 : 503;
            if (!(selection.MessagePayload is JObject))
            {
                selection.MessagePayload = new JObject
                {
                    ["ok"] = selection.Ok,
                    ["code"] = code,
                    ["error"] = selection.Ok ? "" : selection.Error
                };
            }
            selection.Message = selection.Ok
                ? "GSX selected the stand."
                : (string.IsNullOrWhiteSpace(selection.Error) ? "GSX did not select the stand." : selection.Error);

            if (selection.Ok && string.Equals(args["routeMode"]?.Value<string>(), "standoffer", StringComparison.OrdinalIgnoreCase))
            {
                string standName = args["standName"]?.Value<string>() ?? names.FirstOrDefault() ?? "";
                try
                {
                    using var database = await CommunityFlightLogDatabase.OpenCurrentAsync(true);
                    await database.RecordAppliedStandAsync(Program.SimOperationRecovery.FlightId(), airportIcao, standName);
                }
                catch (Exception ex)
                {
                    Log.WriteLog("[GSX Stand Offer] Could not record the applied stand: " + ex.Message);
                }
            }
            return selection;
        }

        /// <summary>
        /// Copies the live GSX parking's identity into the request arguments: the parking itself
        /// as gsxParking, and airportIcao and standName when the request has none.
        /// </summary>
        private static void ApplyGsxParkingIdentity(JObject args, JObject liveParking)
        {
            if (args == null || liveParking == null) return;
            args["gsxParking"] = new JObject
            {
                ["index"] = liveParking["index"]?.DeepClone(),
                ["number"] = liveParking["number"]?.DeepClone(),
                ["suffix"] = liveParking["suffix"]?.DeepClone(),
                ["bglName"] = liveParking["bglName"]?.DeepClone(),
                ["uiGateName"] = liveParking["uiGateName"]?.DeepClone(),
                ["uiName"] = liveParking["uiName"]?.DeepClone(),
                ["lat"] = ReadFiniteGsxStandNumber(liveParking, "lat"),
                ["lon"] = ReadFiniteGsxStandNumber(liveParking, "lon")
            };
            if (string.IsNullOrWhiteSpace(args["airportIcao"]?.Value<string>()))
                args["airportIcao"] = liveParking["airportIcao"]?.Value<string>() ?? "";
            if (string.IsNullOrWhiteSpace(args["standName"]?.Value<string>()))
                args["standName"] = FirstNonEmptyGsxStandIdentifier(
                    liveParking["uiName"]?.Value<string>(),
                    liveParking["uiGateName"]?.Value<string>(),
                    liveParking["bglName"]?.Value<string>());
        }

        /// <summary>
        /// Brings a stands response into one shape: a stands array of objects only (each with an
        /// identifier and an occupancy), a count that matches it, an ok flag and an upper-case
        /// icao.
        /// </summary>
        private static void NormalizeGsxStandsResponsePayloads(JObject document)
        {
            if (document == null) return;
            var stands = new JArray();
            foreach (JObject stand in (document["stands"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                if (string.IsNullOrWhiteSpace(stand["identifier"]?.Value<string>()))
                {
                    stand["identifier"] = FirstNonEmptyGsxStandIdentifier(
                        stand["bglName"]?.Value<string>(),
                        stand["profileKey"]?.Value<string>(),
                        stand["uiGateName"]?.Value<string>(),
                        stand["uiName"]?.Value<string>(),
                        stand["number"]?.ToString());
                }
                if (string.IsNullOrWhiteSpace(stand["occupancy"]?.Value<string>()))
                    stand["occupancy"] = "unknown";
                stands.Add(stand);
            }
            document["stands"] = stands;
            document["count"] = stands.Count;
            if (document["ok"]?.Type != JTokenType.Boolean)
                document["ok"] = false;
            document["icao"] = (document["icao"]?.Value<string>() ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Reads a number (or numeric text) from the object; null when it is missing, not a
        /// number or not finite.
        /// </summary>
        private static double? ReadFiniteGsxStandNumber(JObject source, string key) => ReadFiniteDouble(source?[key]);

        /// <summary>
        /// Great-circle (haversine) distance in metres between two latitude/longitude points, the
        /// one the native jetway lookup measures.
        /// </summary>
        private static double GsxStandDistanceMeters(double latitude1, double longitude1, double latitude2, double longitude2)
            => NativeJetwayDistanceMeters(latitude1, longitude1, latitude2, longitude2);

        /// <summary>
        /// The first value that is not blank, trimmed; "" when all are blank.
        /// </summary>
        private static string FirstNonEmptyGsxStandIdentifier(params string?[] values)
            => values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

        /// <summary>
        /// Size class of a stand from its GSX type text ("Gate Heavy", "RAMP_GA_SMALL", …) or the
        /// simulator's numeric parking type: small, medium, large, heavy, extra, or "" when unknown.
        /// </summary>
        private static string GetGsxStandSizeClass(string uiType, string type)
        {
            string text = Regex.Replace(((uiType ?? "") + " " + (type ?? "")).ToUpperInvariant(), @"[\s_-]+", " ");
            if (text.Contains("EXTRA")) return "extra";
            if (text.Contains("HEAVY")) return "heavy";
            if (text.Contains("LARGE")) return "large";
            if (text.Contains("MEDIUM")) return "medium";
            if (text.Contains("SMALL")) return "small";
            if (int.TryParse((type ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
            {
                return code switch
                {
                    2 or 8 => "small",
                    3 or 9 => "medium",
                    4 => "large",
                    10 => "heavy",
                    14 or 15 => "extra",
                    _ => ""
                };
            }
            return "";
        }

        /// <summary>
        /// The aerodrome reference code letter that fits a size class.
        /// </summary>
        private static string GetGsxStandIcaoClass(string sizeClass) => sizeClass switch
        {
            "small" => "B",
            "medium" => "C",
            "large" => "D",
            "heavy" => "E",
            "extra" => "F",
            _ => ""
        };

        /// <summary>
        /// Splits a stand name into its number and letter suffix from the last number in it:
        /// "Gate A 12" gives ("12", ""), "Stand 105L" gives ("105", "L"), "Ramp 7 B" gives ("7",
        /// "B"). Leading zeros are dropped; a name without digits gives ("", "").
        /// </summary>
        private static (string Number, string Suffix) ParseGsxStandIdentity(string name)
        {
            MatchCollection matches = Regex.Matches(name ?? "", @"(?<number>\d+)\s*(?<suffix>[A-Za-z]{1,2})?(?![A-Za-z0-9])", RegexOptions.CultureInvariant);
            if (matches.Count == 0) return ("", "");
            Match last = matches[matches.Count - 1];
            string number = last.Groups["number"].Value.TrimStart('0');
            return (number.Length == 0 ? "0" : number, last.Groups["suffix"].Value.ToUpperInvariant());
        }

        /// <summary>
        /// The stand's numeric type as used by GSX profile sections; null when the live parking
        /// has no whole-number type.
        /// </summary>
        private static int? ReadGsxProfileMatchType(JObject parking)
        {
            double? value = ReadFiniteGsxStandNumber(parking, "type");
            if (!value.HasValue || Math.Abs(value.Value - Math.Round(value.Value)) > 0.001) return null;
            return (int)Math.Round(value.Value);
        }

        /// <summary>
        /// True when two stand names are the same once case, spaces and punctuation are ignored,
        /// so "Gate A-12" matches "gate a12". Blank names never match.
        /// </summary>
        private static bool PositionsMatch(string first, string second)
        {
            static string Compact(string value) => new string((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
            string a = Compact(first);
            return a.Length > 0 && a == Compact(second);
        }

        /// <summary>
        /// True when the snapshot shows GSX at the stand the bridge last selected: the same
        /// airport and a selected parking whose name matches one of the target's names.
        /// </summary>
        private static bool StampMatchesTargetContext(JObject snapshot)
        {
            (string AirportIcao, string[] Names)? target;
            lock (_gsxStandSelectionTargetLock)
            {
                target = _gsxStandSelectionTarget;
            }
            if (target == null || snapshot == null) return false;
            string icao = ((snapshot["handlerData"] as JObject)?["airport"]?["icao"]?.Value<string>() ?? "").Trim().ToUpperInvariant();
            string parking = snapshot["parking"]?.Value<string>() ?? "";
            return string.Equals(icao, target.Value.AirportIcao, StringComparison.OrdinalIgnoreCase)
                && target.Value.Names.Any(name => PositionsMatch(parking, name));
        }

        /// <summary>
        /// Stops the order because GSX could not be put at the aircraft's stand; the order's
        /// worker turns the exception into its failure.
        /// </summary>
        private static void FailGsxOrderSelection(string reason)
        {
            string message = "GSX could not be activated at the current position: " + reason;
            Log.WriteLog("[GSX Order] " + message);
            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Closes the GSX menu left open for a stand choice, since the order has settled the
        /// stand itself. Runs in the background and only when the menu is shown.
        /// </summary>
        private static void CancelGsxOrderSelectionBridge()
        {
            JObject state = JObject.FromObject(Program.GetGsxRemoteV2State());
            if (state["MenuShown"]?.Value<bool?>() != true) return;
            _ = Task.Run(async () =>
            {
                GsxRemoteV2CommandResult result = await Program.SendGsxRemoteV2CommandAsync("menu.close");
                Log.WriteLog($"[GSX Order] Closed the GSX stand-choice menu: success={result.Success}, error={result.Error}.");
            });
        }

        private sealed partial class GsxStandPayload
        {
            [JsonProperty("key")] public string? Key { get; init; }
            [JsonProperty("requestedNumber")] public int? RequestedNumber { get; init; }
            [JsonProperty("parking")] public string Parking { get; init; } = "";
            [JsonProperty("isParking")] public bool IsParking { get; init; } = true;
            [JsonProperty("requestedNumberRaw")] public int RequestedNumberRaw { get; init; }
            [JsonProperty("hidesInMsfs")] public bool HidesInMsfs { get; init; }
            [JsonProperty("name")] public string Name { get; init; } = "";
            [JsonProperty("displayName")] public string DisplayName { get; init; } = "";
            [JsonProperty("typeCode")] public int TypeCode { get; init; }
            [JsonProperty("airline")] public string Airline { get; init; } = "";
            [JsonProperty("occupiedBy")] public string OccupiedBy { get; init; } = "";
            [JsonProperty("database")] public string Database { get; init; } = "";
            [JsonProperty("runways")] public string[] Runways { get; init; } = Array.Empty<string>();
        }
    }
}
