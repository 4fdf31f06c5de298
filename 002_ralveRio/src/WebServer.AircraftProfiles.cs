/*
 * Serves aircraft photo lookups by registration and decides per-aircraft handling for fuel,
 * payload, doors and ground equipment from a JSON profile file. A photo request is normalised and
 * checked, answered from an in-memory cache while its entry is fresh, and otherwise fetched from
 * the remote API; the reply is rebuilt, cached and written. When a fetch fails, any older cache
 * entry is served, and only with no entry at all does the client get a 502. Profiles are loaded
 * under a lock, fully validated, and reloaded only when the file's write time or size changes.
 * Every route query goes through ResolveAircraftProfile, which picks the first matching profile
 * for the simulator's aircraft folder. Disembarkation offers are kept in one shared slot guarded
 * by its own lock.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Geometry;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Graphics.Operations.General;
using UglyToad.PdfPig.Graphics.Operations.PathPainting;
using UglyToad.PdfPig.Graphics.Operations.SpecialGraphicsState;
using UglyToad.PdfPig.Graphics.Operations.TextObjects;
using UglyToad.PdfPig.Graphics.Operations.TextPositioning;
using UglyToad.PdfPig.Tokenization.Scanner;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Util;
using UglyToad.PdfPig.XObjects;

namespace ralveRio
{
    internal partial class WebServer
    {

        /// <summary>
        /// Handles one photo request end to end. Every outcome writes a response: 400 for a bad
        /// registration, a cached or freshly fetched body, an older cached body after a failure, or
        /// 502.
        /// </summary>
        private static async Task HandleAircraftImageRequestAsync(HttpListenerContext context)
                {
                    var rawRegistration = context.Request.QueryString["registration"] ?? "";
                    // Uppercases the registration and strips whitespace, underscores and hyphens,
                    // so " g-abcd " becomes "GABCD". A missing query value becomes "" and then
                    // fails the length check below.
                    string registration = Regex.Replace(
                        rawRegistration.Trim().ToUpperInvariant(),
                        @"[\s_-]",
                        "");
                    // Allows 1 to 12 ASCII letters or digits after normalisation, so an empty
                    // result or any other character gets a 400 before the cache or the API is
                    // touched.
                    if (!Regex.IsMatch(registration, @"^[A-Z0-9]{1,12}$"))
                    {
                        context.Response.StatusCode = 400;
                        await WriteJsonResponse(context, new
                        {
                            success = false,
                            source = "lanronor",
                            error = "invalid_registration",
                            detail = "registration must contain between 1 and 12 letters or numbers"
                        });
                        return;
                    }

                    // Serves only entries whose expiry is still ahead. Expired entries stay in the
                    // cache and are used as the fallback in the catch block below.
                    if (_aircraftImageCache.TryGetValue(registration, out var cached)
                        && cached.ExpiresUtc > DateTime.UtcNow)
                    {
                        await WriteAircraftImageResponseAsync(
                            context,
                            cached.ResponseBytes,
                            200);
                        return;
                    }

                    // Any failure in this block lands in the catch: network errors, non-success
                    // status, unparsable JSON or a rejected image URL. None of these writes a
                    // cache entry.
                    try
                    {
                        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            ["dataReg"] = registration
                        });
                        using var upstreamResponse = await _aircraftImageHttpClient.PostAsync(
                            AircraftImageApiUrl,
                            form);
                        string responseBody = await upstreamResponse.Content.ReadAsStringAsync();
                        // Reads the body before checking the status, but a non-success status
                        // throws, so an error body is never parsed or cached.
                        if (!upstreamResponse.IsSuccessStatusCode)
                        {
                            throw new HttpRequestException(
                                $"Aircraft image API returned HTTP {(int)upstreamResponse.StatusCode}.");
                        }

                        JObject upstream;
                        // Wraps the JSON parse failure in InvalidDataException so it reaches the
                        // same fallback path as the other failures.
                        try
                        {
                            upstream = JObject.Parse(responseBody);
                        }
                        catch (Newtonsoft.Json.JsonException ex)
                        {
                            throw new InvalidDataException(
                                "Aircraft image API returned invalid JSON.",
                                ex);
                        }

                        JObject payload;
                        TimeSpan cacheDuration;
                        // Takes the success branch only when "success" is literally true. A
                        // missing, null or false value goes to the not-found branch.
                        if ((bool?)upstream["success"] == true)
                        {
                            string imageSource = upstream["image_src"]?.ToString()?.Trim() ?? "";
                            // Falls back to thumbnail_large when image_src is blank. That field
                            // may be an object carrying "src" or a plain string; any other shape
                            // gives "" and is then rejected by the URL check.
                            if (string.IsNullOrWhiteSpace(imageSource))
                            {
                                imageSource = (upstream["thumbnail_large"] as JObject)?["src"]?.ToString()?.Trim()
                                    ?? (upstream["thumbnail_large"]?.Type == JTokenType.String
                                        ? upstream["thumbnail_large"]?.ToString()?.Trim()
                                        : "")
                                    ?? "";
                            }
                            // Only the URL handed back through the out parameter goes into the
                            // payload. When the check fails, the request takes the failure path
                            // rather than returning the raw upstream value.
                            if (!IsAllowedAircraftImageUrl(imageSource, out string trustedUrl))
                            {
                                throw new InvalidDataException(
                                    "Aircraft image API returned an untrusted image URL.");
                            }

                            string photographer = upstream["photographer"]?.ToString()?.Trim() ?? "";
                            // Caps the photographer text at 200 characters. Longer upstream values
                            // are cut, not rejected.
                            if (photographer.Length > 200)
                            {
                                photographer = photographer.Substring(0, 200);
                            }

                            payload = new JObject
                            {
                                ["success"] = true,
                                ["source"] = "planespotters",
                                ["regNo"] = registration,
                                ["thumbnail_large"] = new JObject { ["src"] = trustedUrl },
                                ["image_src"] = trustedUrl,
                                ["photographer"] = photographer
                            };
                            // Found and not-found results are cached for different durations,
                            // which are chosen here and in the else branch.
                            cacheDuration = AircraftImageFoundCacheDuration;
                        }
                        else
                        {
                            // A missing "error" field gets a default message. The text is then
                            // capped at 300 characters, the same way as the photographer.
                            string upstreamError = upstream["error"]?.ToString()?.Trim()
                                ?? "No aircraft image was found.";
                            if (upstreamError.Length > 300)
                            {
                                upstreamError = upstreamError.Substring(0, 300);
                            }
                            payload = new JObject
                            {
                                ["success"] = false,
                                ["source"] = "planespotters",
                                ["regNo"] = registration,
                                ["error"] = upstreamError
                            };
                            // Not-found answers are cached too, so repeated requests for an
                            // unknown registration do not hit the API again until the entry
                            // expires.
                            cacheDuration = AircraftImageMissingCacheDuration;
                        }

                        // Serialises once without indentation. The same bytes are cached and
                        // written, so a later cache hit returns an identical body.
                        byte[] responseBytes = Encoding.UTF8.GetBytes(
                            payload.ToString(Newtonsoft.Json.Formatting.None));
                        CacheAircraftImageResponse(registration, responseBytes, cacheDuration);
                        await WriteAircraftImageResponseAsync(
                            context,
                            responseBytes,
                            200);
                    }
                    catch (Exception ex)
                    {
                        // Logs the failure, then tries the cache again regardless of expiry.
                        Console.WriteLine(
                            $"Aircraft image lookup failed for {registration}: {ex.Message}");
                        // This lookup does not check ExpiresUtc, so even a long-expired entry is
                        // served.
                        if (_aircraftImageCache.TryGetValue(registration, out var stale))
                        {
                            // Keep the last known-good result during temporary API/network outages.
                            await WriteAircraftImageResponseAsync(
                                context,
                                stale.ResponseBytes,
                                200);
                            return;
                        }

                        // Reached only when the registration has never been cached in this
                        // process.
                        context.Response.StatusCode = 502;
                        await WriteJsonResponse(context, new
                        {
                            success = false,
                            source = "lanronor",
                            regNo = registration,
                            error = "aircraft_image_service_unavailable"
                        });
                    }
                }

        /// <summary>
        /// Maps payload route aliases to one canonical name, returning "" for anything unknown.
        /// GetAircraftProfiles treats that "" as an invalid profile.
        /// </summary>
        private static string NormalisePayloadAircraftRouteName(string? route)
        {
            // Trims the input, lowercases it and turns hyphens into underscores before matching,
            // so "Generic-MSFS" becomes "generic_msfs" and then "generic_msfs_stations". A null
            // input gives "" and so "".
            string value = (route ?? "").Trim().ToLowerInvariant().Replace("-", "_");
            switch (value)
            {
                case "eldadex_737_cdu_zfw":
                    return "eldadex_737_cdu_zfw";
                case "inibuilds_a350_setzfw":
                    return "inibuilds_a350_setzfw";
                case "inibuilds_a380_setzfw":
                case "inibuilds_a380_stations":
                    return "inibuilds_a380_stations";
                case "ifly_737_max_zfw":
                case "ifly_737max_zfw":
                case "ifly_set_zfw":
                    return "ifly_737max_zfw";
                case "bbs_757_lvars":
                    return "bbs_757_lvars";
                case "tfdi_md11_zfw":
                    return "tfdi_md11_zfw";
                case "fenix_graphql":
                case "fenix":
                case "fnx":
                    return "fenix_graphql";
                case "generic_msfs_stations":
                case "generic_msfs":
                case "generic":
                case "simconnect":
                    return "generic_msfs_stations";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Builds the payload route for the current aircraft folder. When there is no profile or no
        /// payload section, it returns a default-constructed match instead of throwing.
        /// </summary>
        private static PayloadAircraftRouteMatch ResolvePayloadAircraftRoute()
        {
            string folder = Program.GetAircraftIdentitySnapshot().AircraftFolder;
            var profile = ResolveAircraftProfile(folder);
            var payload = profile?.Payload;
            if (payload == null)
            {
                return new PayloadAircraftRouteMatch();
            }

            // The route is normalised here, so callers compare canonical names. Load-time
            // validation has already rejected routes that would normalise to "".
            string route = NormalisePayloadAircraftRouteName((string?)payload["route"]);
            AircraftPayloadSettings settings = payload.ToObject<AircraftPayloadSettings>()!;
            // The profile is non-null here because payload was read from it. Null index lists
            // become empty lists, so callers can iterate them without null checks.
            return new PayloadAircraftRouteMatch
            {
                Route = route,
                Label = profile!.Name,
                MatchedBy = "AircraftFolder",
                PassengerStationIndices = settings.PassengerStationIndices ?? new List<int>(),
                CargoStationIndices = settings.CargoStationIndices ?? new List<int>(),
                PassengerDoorIndices = settings.PassengerDoorIndices ?? new List<int>(),
                CargoDoorIndices = settings.CargoDoorIndices ?? new List<int>()
            };
        }

        /// <summary>
        /// Builds a change stamp from the write time in ticks and the file length, joined by a
        /// colon. An absent file gives "missing", which never equals a real stamp.
        /// </summary>
        private static string GetAircraftProfilesStamp()
        {
            var info = new FileInfo(AircraftProfilesPath);
            if (!info.Exists)
            {
                return "missing";
            }
            // A change in either the write time or the size triggers a reload. An edit that keeps
            // both the same is not noticed.
            return $"{info.LastWriteTimeUtc.Ticks}:{info.Length}";
        }

        /// <summary>
        /// Returns the cached profile list, rereading and validating the whole file under the lock
        /// when the stamp changes. The lock also serialises concurrent reloads.
        /// </summary>
        private static List<AircraftProfile> GetAircraftProfiles()
        {
            lock (_aircraftProfilesLock)
            {
                string stamp = GetAircraftProfilesStamp();
                // Reuses the cached list only when it exists and the stamp is unchanged. If the
                // file is deleted, the stamp becomes "missing" and ReadAllText below throws on
                // every call.
                if (_aircraftProfiles != null && stamp == _aircraftProfilesStamp)
                {
                    return _aircraftProfiles;
                }

                string json = File.ReadAllText(AircraftProfilesPath);
                var document = JsonConvert.DeserializeObject<AircraftProfilesConfig>(json)
                    ?? throw new InvalidOperationException("AircraftProfiles.json is empty.");
                // Requires schema version 2 and at least one aircraft entry. Otherwise every
                // caller that resolves a profile gets this exception.
                if (document.SchemaVersion != 2
                    || document.Aircraft == null || document.Aircraft.Count == 0)
                {
                    throw new InvalidOperationException(
                        "AircraftProfiles.json requires schemaVersion 2 and an aircraft array.");
                }

                foreach (var item in document.Aircraft)
                {
                    // A profile needs a non-blank name and two non-null matcher lists with no
                    // blank tokens, and an equals matcher, if present, must not be blank. At least
                    // one of the three matchers must be non-empty, so a profile can never match
                    // nothing.
                    if (item == null || string.IsNullOrWhiteSpace(item.Name)
                        || item.AircraftFolderContains == null
                        || item.AircraftFolderContains.Any(string.IsNullOrWhiteSpace)
                        || item.AircraftFolderContainsAny == null
                        || item.AircraftFolderContainsAny.Any(string.IsNullOrWhiteSpace)
                        || (item.AircraftFolderEquals != null
                            && string.IsNullOrWhiteSpace(item.AircraftFolderEquals))
                        || (item.AircraftFolderContains.Count == 0
                            && item.AircraftFolderContainsAny.Count == 0
                            && string.IsNullOrWhiteSpace(item.AircraftFolderEquals)))
                    {
                        throw new InvalidOperationException(
                            "Every aircraft profile requires a name and a non-empty aircraft folder matcher.");
                    }

                    // Fuel routes are checked through the same alias normaliser used at run time,
                    // so an alias such as "generic" is accepted here.
                    if (item.Fuel != null)
                    {
                        string fuelRoute = NormaliseFuelAircraftRouteName((string?)item.Fuel["route"]);
                        if (string.IsNullOrEmpty(fuelRoute))
                        {
                            throw new InvalidOperationException(
                                $"Unknown fuel route in aircraft profile '{item.Name}'.");
                        }
                        // Every canonical fuel route except the one compared here needs a finite
                        // refuel rate above zero. For example, 0, a negative value or a non-number
                        // fails, while that one route may omit the rate.
                        if (fuelRoute != "inibuilds_setfuel"
                            && (!Program.TryReadJsonNumberInvariant(
                                    item.Fuel["gsxRefuelRateKgPerMinute"],
                                    out double rate)
                                || !double.IsFinite(rate)
                                || rate <= 0))
                        {
                            throw new InvalidOperationException(
                                $"Aircraft profile '{item.Name}' requires a positive fuel.gsxRefuelRateKgPerMinute.");
                        }
                    }
                    // A payload section whose route normalises to "" is rejected, and that
                    // includes a payload object with no route at all.
                    if (item.Payload != null
                        && string.IsNullOrEmpty(NormalisePayloadAircraftRouteName(
                            (string?)item.Payload["route"])))
                    {
                        throw new InvalidOperationException(
                            $"Unknown payload route in aircraft profile '{item.Name}'.");
                    }
                    // Door routes are matched exactly and case-sensitively, with no alias
                    // normalisation. A doors object without a route gives null and fails the
                    // check.
                    string? doorsRoute = item.Doors?["route"]?.Value<string>();
                    if (item.Doors != null
                        && doorsRoute != "bbs_757_toggle"
                        && doorsRoute != "tfdi_md11_lvars"
                        && doorsRoute != "fenix_graphql"
                        && doorsRoute != "msfs2024_native"
                        && doorsRoute != "eldadex_737_lvar")
                    {
                        throw new InvalidOperationException(
                            $"Unknown door route in aircraft profile '{item.Name}'.");
                    }
                    // Ground equipment routes are also matched exactly and case-sensitively
                    // against four names. A missing route fails the same way.
                    string? groundEquipmentRoute = item.GroundEquipment?["route"]?.Value<string>();
                    if (item.GroundEquipment != null
                        && groundEquipmentRoute != "fenix_graphql"
                        && groundEquipmentRoute != "lvars"
                        && groundEquipmentRoute != "eldadex_737_cdu"
                        && groundEquipmentRoute != "ifly_737max_efb")
                    {
                        throw new InvalidOperationException(
                            $"Unknown ground equipment route in aircraft profile '{item.Name}'.");
                    }
                    // The GPU monitor is optional. When stateMonitors is present it must be an
                    // object, and a "gpu" entry inside it must pass every rule below.
                    JToken? stateMonitors = item.GroundEquipment?["stateMonitors"];
                    if (stateMonitors != null)
                    {
                        if (!(stateMonitors is JObject monitorObject))
                        {
                            throw new InvalidOperationException(
                                $"groundEquipment.stateMonitors must be an object in aircraft profile '{item.Name}'.");
                        }
                        JToken? gpuToken = monitorObject["gpu"];
                        if (gpuToken != null)
                        {
                            // The GPU entry must be an object whose lvar matches the L: pattern.
                            // An optional secondLvar must be a string, match the same pattern and
                            // differ from lvar ignoring case. Both values must be finite numbers
                            // and differ from each other; connected 1 and disconnected 1 would be
                            // rejected, for example.
                            if (!(gpuToken is JObject gpu) || !Regex.IsMatch(
                                    (string?)gpu["lvar"] ?? "",
                                    @"^L:[A-Za-z0-9_:.\-]+$")
                                || (gpu["secondLvar"] is not null && (
                                    gpu["secondLvar"]!.Type != JTokenType.String
                                    || !Regex.IsMatch(
                                        (string?)gpu["secondLvar"] ?? "",
                                        @"^L:[A-Za-z0-9_:.\-]+$")
                                    || string.Equals(
                                        (string?)gpu["secondLvar"],
                                        (string?)gpu["lvar"],
                                        StringComparison.OrdinalIgnoreCase)))
                                || !Program.TryReadJsonNumberInvariant(
                                    gpu["connectedValue"], out double connected)
                                || !Program.TryReadJsonNumberInvariant(
                                    gpu["disconnectedValue"], out double disconnected)
                                || !double.IsFinite(connected)
                                || !double.IsFinite(disconnected)
                                || connected == disconnected)
                            {
                                throw new InvalidOperationException(
                                    $"Invalid GPU state monitor in aircraft profile '{item.Name}'.");
                            }
                        }
                    }
                }

                // The fields are assigned only after every profile has passed, so a bad file never
                // replaces the list. The stamp stays old, though, so each later call rereads and
                // throws until the file is fixed.
                _aircraftProfiles = document.Aircraft;
                _aircraftProfilesStamp = stamp;
                Console.WriteLine($"[AircraftProfiles] Loaded {_aircraftProfiles.Count} aircraft folder profiles.");
                return _aircraftProfiles;
            }
        }

        /// <summary>
        /// Compares the normalised route with the argument using ordinal equality, so the argument
        /// must be a canonical name. Passing "generic" returns false even for a generic profile,
        /// whose route normalises to "generic_msfs_tanks". With no profile the left side is "",
        /// which matches only "".
        /// </summary>
        internal static bool AircraftFolderUsesFuelRoute(string? aircraftFolder, string route)
        {
            return NormaliseFuelAircraftRouteName((string?)ResolveAircraftProfile(aircraftFolder)
                ?.Fuel?["route"]) == route;
        }

        internal static bool CurrentAircraftUsesFuelRoute(string route)
        {
            return AircraftFolderUsesFuelRoute(
                Program.GetAircraftIdentitySnapshot().AircraftFolder,
                route);
        }

        /// <summary>
        /// Compares the raw door route ordinally, which works because loading accepts only the
        /// exact lowercase names. No profile or no doors section gives false.
        /// </summary>
        internal static bool CurrentAircraftUsesDoorRoute(string route)
        {
            return string.Equals(
                (string?)ResolveAircraftProfile(
                    Program.GetAircraftIdentitySnapshot().AircraftFolder)?.Doors?["route"],
                route,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns "" when there is no matching profile or no ground equipment section. Trimming
        /// and lowercasing do not change the names that loading accepts.
        /// </summary>
        internal static string GetGroundEquipmentRoute(string? aircraftFolder)
        {
            return ((string?)ResolveAircraftProfile(aircraftFolder)
                        ?.GroundEquipment?["route"] ?? "")
                .Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Repeats the load-time GPU rules and returns null instead of throwing, so a missing or
        /// malformed monitor simply means no GPU monitoring.
        /// </summary>
        internal static GroundEquipmentStateMonitor? GetGroundEquipmentGpuMonitor(
            string? aircraftFolder)
        {
            if (ResolveAircraftProfile(aircraftFolder)?.GroundEquipment?["stateMonitors"]?["gpu"]
                    is not JObject monitor
                || !Program.TryReadJsonNumberInvariant(monitor["connectedValue"], out double connected)
                || !Program.TryReadJsonNumberInvariant(monitor["disconnectedValue"], out double disconnected))
            {
                return null;
            }

            // The L: pattern has no whitespace, so any value that passed loading is unchanged by
            // the trim.
            string intensityVar = ((string?)monitor["lvar"] ?? "").Trim();
            if (!Regex.IsMatch(intensityVar, @"^L:[A-Za-z0-9_:.\-]+$")
                || !double.IsFinite(connected)
                || !double.IsFinite(disconnected)
                || connected == disconnected)
            {
                return null;
            }

            // secondLvar is passed on without a recheck here. It relies on load-time validation
            // and is null when absent.
            return new GroundEquipmentStateMonitor(
                intensityVar, connected, disconnected,
                (string?)monitor["secondLvar"]) { AircraftFolder = aircraftFolder };
        }

        /// <summary>
        /// Returns null for a blank folder without loading profiles. Otherwise it may throw
        /// whatever GetAircraftProfiles throws.
        /// </summary>
        private static AircraftProfile? ResolveAircraftProfile(string? aircraftFolder)
        {
            if (string.IsNullOrWhiteSpace(aircraftFolder))
            {
                return null;
            }

            var folder = aircraftFolder!.Trim();
            // Takes the first profile in file order that matches, so an earlier, broader profile
            // shadows later ones. A profile matches when its non-empty contains list is fully
            // present in the folder name, or any contains-any token is present, or the folder
            // equals the equals value. All comparisons trim the token and ignore case.
            return GetAircraftProfiles().FirstOrDefault(profile =>
                (profile.AircraftFolderContains.Count > 0
                    && profile.AircraftFolderContains.All(
                        token => folder.Contains(token.Trim(), StringComparison.OrdinalIgnoreCase)))
                || profile.AircraftFolderContainsAny.Any(
                    token => folder.Contains(token.Trim(), StringComparison.OrdinalIgnoreCase))
                || (profile.AircraftFolderEquals != null
                    && folder.Equals(profile.AircraftFolderEquals.Trim(), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Builds the status object for the current identity. Fuel and door routes are reported as
        /// written in the file, not normalised.
        /// </summary>
        private static object GetAircraftProfileStatus(Program.AircraftIdentitySnapshot identity)
        {
            var profile = ResolveAircraftProfile(identity.AircraftFolder);
            // For a matched profile without a payload section, PayloadRoute is reported as
            // "generic_msfs_stations". With no profile every route field is "".
            return new
            {
                Supported = profile != null,
                Name = profile?.Name ?? "",
                UiLayout = profile?.UiLayout ?? "",
                MatchedBy = profile == null ? "" : "AircraftFolder",
                FuelRoute = (string?)profile?.Fuel?["route"]
                    ?? "",
                PayloadRoute = profile == null
                    ? ""
                    : (string?)profile.Payload?["route"] ?? "generic_msfs_stations",
                DoorRoute = (string?)profile?.Doors?["route"] ?? "",
                ShowDoorsTab = profile?.ShowDoorsTab ?? false
            };
        }

        /// <summary>
        /// Throws for a blank folder as well as for an unmatched one, since ResolveAircraftProfile
        /// returns null in both cases.
        /// </summary>
        private static void RequireSupportedAircraft()
        {
            if (ResolveAircraftProfile(Program.GetAircraftIdentitySnapshot().AircraftFolder) == null)
            {
                throw new InvalidOperationException(
                    "This aircraft is not supported by eBrief, or its aircraft folder has not been identified yet.");
            }
        }

        /// <summary>
        /// Maps fuel route aliases to one canonical name, using the same trimming, lowercasing and
        /// hyphen rules as the payload normaliser. "Generic-MSFS-Tanks" becomes
        /// "generic_msfs_tanks", and unknown input gives "".
        /// </summary>
        private static string NormaliseFuelAircraftRouteName(string? route)
        {
            string value = (route ?? "").Trim().ToLowerInvariant().Replace("-", "_");
            switch (value)
            {
                case "bbs_757_setfuel":
                    return "bbs_757_setfuel";
                case "ifly_737max":
                case "ifly_set_fuel":
                case "ifly_737_max":
                    return "ifly_737max";
                case "fenix_graphql":
                case "fenix":
                case "fnx":
                    return "fenix_graphql";
                case "ini":
                case "inibuilds_setfuel":
                case "inibuilds":
                case "inibuilds_set_fuel":
                    return "inibuilds_setfuel";
                case "a380_commbus":
                case "inibuilds_a380_commbus":
                case "inibuilds_a380":
                case "ini_a380":
                    return "inibuilds_a380_commbus";
                case "a220_commbus":
                case "inibuilds_a220_commbus":
                case "inibuilds_a220":
                case "ini_a220":
                    return "inibuilds_a220_commbus";
                case "fslabs_set_fuel":
                case "fsl":
                case "fslabs_setfuel":
                case "fslabs":
                case "fsl_a3":
                    return "fslabs_setfuel";
                case "eldadex_777":
                case "eldadex777":
                case "eldadex_aircraft_77":
                    return "eldadex_777";
                case "eldadex_737":
                case "eldadex737":
                case "eldadex_aircraft_73":
                case "eldadex":
                    return "eldadex_737";
                case "md_11":
                case "tfdi_md11":
                case "tfdi":
                case "md11":
                case "tfdi_md_11":
                    return "tfdi_md11";
                case "flybywire_a32nx":
                case "fbw":
                case "fbw_a32nx":
                case "flybywire":
                    return "flybywire_a32nx";
                case "flybywire_a380x":
                case "fbw_a380x":
                case "flybywire_a380":
                case "fbw_a380":
                    return "flybywire_a380x";
                case "generic_msfs":
                case "generic_msfs_tanks":
                case "generic":
                case "simconnect":
                    return "generic_msfs_tanks";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Normalises the route here, so the match always carries a canonical name. When the label
        /// is blank, the raw route text is shown instead.
        /// </summary>
        private static FuelAircraftRouteMatch BuildFuelAircraftRouteMatch(
            string route,
            double gsxRefuelRateKgPerMinute,
            string label,
            string matchedBy,
            Program.AircraftIdentitySnapshot identity,
            string aircraftTitle)
        {
            return new FuelAircraftRouteMatch
            {
                Route = NormaliseFuelAircraftRouteName(route),
                GsxRefuelRateKgPerMinute = gsxRefuelRateKgPerMinute,
                Label = string.IsNullOrWhiteSpace(label) ? route : label,
                MatchedBy = matchedBy,
                AircraftTitle = aircraftTitle,
                SimObjectFolder = identity.AircraftFolder,
                PackageName = identity.PackageName,
                BasePackageName = identity.BasePackageName,
                AircraftCfgPath = identity.AircraftCfgPath
            };
        }

        /// <summary>
        /// Resolves fuel handling for the current aircraft. Without a profile or fuel section it
        /// falls back to the generic tank route with a refuel rate of 0.
        /// </summary>
        private static FuelAircraftRouteMatch ResolveFuelAircraftRoute()
        {
            var identity = Program.GetAircraftIdentitySnapshot();
            // Prefers the live Location title when it is not blank, falls back to the identity
            // title, and uses "" when both are null.
            string aircraftTitle = (string.IsNullOrWhiteSpace(Location.title)
                ? identity.Title
                : Location.title) ?? "";
            var profile = ResolveAircraftProfile(identity.AircraftFolder);
            // A profile with no fuel section takes the same generic default as having no profile
            // at all, but keeps the profile name as its label.
            string route = (string?)profile?.Fuel?["route"]
                ?? "generic_msfs_tanks";
            // The rate is 0 when the value is missing or not a number, as it may be for the one
            // fuel route that loading lets skip the rate.
            double gsxRate = profile?.Fuel != null
                && Program.TryReadJsonNumberInvariant(
                    profile.Fuel["gsxRefuelRateKgPerMinute"], out double rate)
                    ? rate
                    : 0;
            return BuildFuelAircraftRouteMatch(
                route,
                gsxRate,
                profile?.Name ?? "Generic MSFS Tanks",
                profile == null
                    ? "no matching aircraft folder profile"
                    : "AircraftFolder",
                identity,
                aircraftTitle);
        }

        /// <summary>
        /// Writes the whole match to the console on a single line, wrapping the text values in
        /// quotes so empty ones are still visible.
        /// </summary>
        private static void LogFuelAircraftRoute(FuelAircraftRouteMatch route)
        {
            Console.WriteLine(
                $"[FuelRoute] route={route.Route}, label='{route.Label}', matchedBy='{route.MatchedBy}', " +
                $"title='{route.AircraftTitle}', simObjectFolder='{route.SimObjectFolder}', " +
                $"packageName='{route.PackageName}', basePackageName='{route.BasePackageName}', " +
                $"aircraftCfgPath='{route.AircraftCfgPath}'");
        }

        /// <summary>
        /// Updates the single shared offer slot under _disembarkLock, so concurrent callers never
        /// see a half-built offer.
        /// </summary>
        internal static void OfferDisembarkation(string flightId, string breakReason)
        {
            lock (_disembarkLock)
            {
                // A non-blank break reason clears any pending offer, whatever its flight id.
                if (!string.IsNullOrWhiteSpace(breakReason))
                {
                    _disembarkOffer = null;
                    return;
                }
                // When the same flight is offered again, the existing offer is kept as it is,
                // including the aircraft title captured the first time.
                if (_disembarkOffer?.Id == flightId)
                {
                    return;
                }
                // A different flight replaces the previous offer, recording the current Location
                // title or "" when it is null.
                _disembarkOffer = new DisembarkOffer
                {
                    Id = flightId,
                    Aircraft = Location.title ?? ""
                };
            }
        }
    }
}
