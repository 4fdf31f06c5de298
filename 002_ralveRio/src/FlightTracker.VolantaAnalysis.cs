/*
 * Inspects a zip of per-flight JSON exports and proposes how their fields map onto import
 * categories, then picks one representative flight to show as a worked example. AnalyzeVolantaZip
 * filters the archive entries and parses an evenly spread sample of flights. It accumulates every
 * field path and array path seen into case-insensitive tables, ranks them by how often they
 * appear, and asks a suggestion helper for the best path per category. The resulting path map is
 * then passed to FindVolantaExampleFlight, which re-reads a wider sample with those paths, scores
 * each flight for completeness and keeps the best one. GetVolantaExampleRoutePoints turns that
 * flight's route array into a thinned list of latitude/longitude pairs.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.IO.Compression;
using System.IO;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// Returns the field statistics, the suggested path per category, fixed unit guesses and an
        /// example flight; errors are reported as exceptions whose message is a short code.
        /// </summary>
        public static VolantaAnalysisResult AnalyzeVolantaZip(byte[] zipBytes)
        {
            if (zipBytes == null || zipBytes.Length == 0)
            {
                throw new InvalidOperationException("empty_zip");
            }

            // The archive reads from an in-memory copy of the bytes, so nothing touches disk; both
            // are disposed when the method returns.
            using var zipStream = new MemoryStream(zipBytes);
            using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: false);
            var flightEntries = archive.Entries
                .Where(IsPotentialVolantaFlightEntry)
                .ToList();
            if (flightEntries.Count == 0)
            {
                throw new InvalidOperationException("no_volanta_flights_found");
            }

            // Picks up to 120 indexes spread evenly from first to last entry. With 500 entries,
            // index = round(i * 499 / 119), so i=0 gives 0, i=1 gives 4 and i=119 gives 499. With
            // 50 entries the divisor is 49 and every entry is taken. A single entry always maps to
            // index 0, which also keeps the divisor away from zero. Distinct keeps each entry from
            // being read twice.
            var sampleIndexes = Enumerable.Range(0, Math.Min(120, flightEntries.Count))
                .Select(i => flightEntries.Count == 1
                    ? 0
                    : (int)Math.Round(i * (flightEntries.Count - 1) / (double)Math.Max(1, Math.Min(120, flightEntries.Count) - 1)))
                .Distinct()
                .ToList();

            // Both tables are keyed by path with case-insensitive comparison, so paths differing
            // only in letter case merge into one accumulator.
            var fields = new Dictionary<string, VolantaCandidateAccumulator>(StringComparer.OrdinalIgnoreCase);
            var arrays = new Dictionary<string, VolantaArrayAccumulator>(StringComparer.OrdinalIgnoreCase);
            int sampled = 0;
            foreach (var index in sampleIndexes)
            {
                // An entry that cannot be opened or parsed as a JSON object is skipped silently
                // and is not counted in sampled, so presence ratios use only readable flights.
                try
                {
                    using var stream = flightEntries[index].Open();
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    var flight = JObject.Parse(reader.ReadToEnd());
                    sampled++;
                    // The walk starts at the root with an empty path prefix and depth 0, filling
                    // both tables in place.
                    CollectVolantaAnalysisFields(flight, "", fields, arrays, 0);
                }
                catch
                {
                }
            }
            // Every sampled entry failed to parse, so there is nothing to rank.
            if (sampled == 0)
            {
                throw new InvalidOperationException("no_readable_volanta_flights_found");
            }

            // ToCandidate receives the readable-flight count; most-present paths come first, then
            // alphabetical order breaks ties. This order is what the suggestion helper sees.
            var sortedFields = fields.Values
                .Select(x => x.ToCandidate(sampled))
                .OrderByDescending(x => x.present)
                .ThenBy(x => x.path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var sortedArrays = arrays.Values
                .Select(x => x.ToCandidate(sampled))
                .OrderByDescending(x => x.present)
                .ThenBy(x => x.path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var result = new VolantaAnalysisResult
            {
                success = true,
                totalFlights = flightEntries.Count,
                sampledFlights = sampled,
                fields = sortedFields,
                arrays = sortedArrays
            };

            // Each suggestion passes the ranked candidates, a list of lowercase name hints and a
            // test on sample values; the returned path string is stored under the category key.
            result.suggested["sourceId"] = SuggestVolantaField(sortedFields,
                new[] { "id", "identifier", "reference", "index", "flightid", "sourceflightid", "importreference" },
                value => Guid.TryParse(value, out _) || value.Length >= 8);
            result.suggested["status"] = SuggestVolantaField(sortedFields,
                new[] { "status", "state", "flightstatus", "flightstate" },
                value => value.Equals("Completed", StringComparison.OrdinalIgnoreCase) ||
                         value.Equals("Complete", StringComparison.OrdinalIgnoreCase));
            result.suggested["departure"] = SuggestVolantaField(sortedFields,
                new[] { "departureicao", "sourceicao", "originicao", "fromicao", "originicaocode", "sourceicaocode", "fromicaocode" },
                IsLikelyIcao);
            result.suggested["arrival"] = SuggestVolantaField(sortedFields,
                new[] { "arrivalicao", "destinationicao", "targeticao", "toicao", "destinationicaocode", "targeticaocode", "toicaocode" },
                IsLikelyIcao);
            result.suggested["outTime"] = SuggestVolantaField(sortedFields,
                new[] { "pushbacktime", "offblockstime", "blockofftime", "departuretime", "outtime", "creationtime", "creationdate" },
                value => ParseMappedVolantaDate(value).HasValue);
            result.suggested["inTime"] = SuggestVolantaField(sortedFields,
                new[] { "gatearrivaltime", "onblockstime", "arrivaltime", "intime", "completedtime", "endtime" },
                value => ParseMappedVolantaDate(value).HasValue);
            result.suggested["blockDuration"] = SuggestVolantaField(sortedFields,
                new[] { "effectiveblocktime", "actualblocktime", "adjustedblocktime", "correctedblocktime", "realblocktime", "totalblocktime", "blockduration" },
                IsNumericText);
            result.suggested["flightNo"] = SuggestVolantaField(sortedFields,
                new[] { "flightcode", "servicenumber", "flightnumber", "aircraftcall", "flightcall", "callsign", "radiocall", "callsign" },
                value => !string.IsNullOrWhiteSpace(value) && value.Length <= 16);
            result.suggested["aircraftType"] = SuggestVolantaField(sortedFields,
                new[] { "aircrafticao", "aircrafttype", "aircraftcode", "planetype", "planename", "planetitle", "aircraftname" },
                value => !string.IsNullOrWhiteSpace(value) && value.Length <= 100);
            result.suggested["registration"] = SuggestVolantaField(sortedFields,
                new[] { "registration", "aircraftregistration", "planereg", "tailnumber" },
                value => !string.IsNullOrWhiteSpace(value) && value.Length <= 20);
            // Any value is accepted for remarks, so only the name hints and the ranking decide
            // this pick.
            result.suggested["remarks"] = SuggestVolantaField(sortedFields,
                new[] { "remarks", "note", "comment", "comments", "description" },
                _ => true);
            result.suggested["diverted"] = SuggestVolantaField(sortedFields,
                new[] { "isdiverted", "hasdiverted", "divertstatus", "diverted" },
                IsBooleanText);
            result.suggested["alternate"] = SuggestVolantaField(sortedFields,
                new[] { "diverticao", "alternateicao", "secondaryicao", "backupicao", "alternateicaocode", "diverticaocode" },
                IsLikelyIcao);

            // Only arrays whose items yield a latitude, a longitude and a time path qualify as
            // route arrays. They are ranked by a name score against route-like hints plus their
            // presence, and the top one wins. If none qualifies, routeArray stays null and no
            // route keys are added.
            var routeArray = sortedArrays
                .Select(array => new
                {
                    Array = array,
                    Lat = SuggestVolantaField(array.fields, new[] { "latitude", "lat", "northsouth", "ycoordinate" }, IsLatitudeText),
                    Lon = SuggestVolantaField(array.fields, new[] { "longitude", "lon", "lng", "eastwest", "xcoordinate" }, IsLongitudeText),
                    Time = SuggestVolantaField(array.fields, new[] { "time", "timestamp", "utc", "recordedat" }, value => ParseMappedVolantaDate(value).HasValue)
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.Lat) && !string.IsNullOrWhiteSpace(x.Lon) && !string.IsNullOrWhiteSpace(x.Time))
                .OrderByDescending(x => ScoreVolantaName(x.Array.path, new[] { "trackpoints", "positions", "flightpath", "coordinates", "routepoints", "samples", "points" }) + x.Array.present)
                .Select(x => x.Array)
                .FirstOrDefault();
            if (routeArray != null)
            {
                result.suggested["routeArray"] = routeArray.path;
                // The three lookups repeat the ones made during ranking, now stored as suggestions
                // for the chosen array.
                result.suggested["latitude"] = SuggestVolantaField(routeArray.fields, new[] { "latitude", "lat", "northsouth", "ycoordinate" }, IsLatitudeText);
                result.suggested["longitude"] = SuggestVolantaField(routeArray.fields, new[] { "longitude", "lon", "lng", "eastwest", "xcoordinate" }, IsLongitudeText);
                result.suggested["sampleTime"] = SuggestVolantaField(routeArray.fields, new[] { "time", "timestamp", "utc", "recordedat" }, value => ParseMappedVolantaDate(value).HasValue);
                result.suggested["altitude"] = SuggestVolantaField(routeArray.fields, new[] { "altitude", "altitudeft", "height", "elevation" }, IsNumericText);
                result.suggested["groundSpeed"] = SuggestVolantaField(routeArray.fields, new[] { "groundspeed", "groundspeedkt", "speed", "velocity" }, IsNumericText);
                result.suggested["onGround"] = SuggestVolantaField(routeArray.fields, new[] { "onground", "isonGround", "groundstatus", "surfacecontact" }, IsBooleanText);
            }

            // Any array with a rate-like numeric field is a landing candidate, ranked the same way
            // against event-like names.
            var eventArray = sortedArrays
                .Where(array => !string.IsNullOrWhiteSpace(SuggestVolantaField(array.fields, new[] { "landingrate", "ratefpm", "rate" }, IsNumericText)))
                .OrderByDescending(array => ScoreVolantaName(array.path, new[] { "flightevents", "eventlist", "events", "activitylog", "markers" }) + array.present)
                .FirstOrDefault();
            // If the best event array is the same path as the route array, no landing suggestion
            // is made at all, so the two mappings never share one array.
            if (eventArray != null &&
                !string.Equals(eventArray.path, routeArray?.path, StringComparison.OrdinalIgnoreCase))
            {
                result.suggested["landingArray"] = eventArray.path;
                result.suggested["landingRate"] = SuggestVolantaField(eventArray.fields, new[] { "landingrate", "ratefpm", "rate" }, IsNumericText);
                result.suggested["landingTime"] = SuggestVolantaField(eventArray.fields, new[] { "time", "timestamp", "utc" }, value => ParseMappedVolantaDate(value).HasValue);
                result.suggested["landingLatitude"] = SuggestVolantaField(eventArray.fields, new[] { "latitude", "lat", "northsouth", "ycoordinate" }, IsLatitudeText);
                result.suggested["landingLongitude"] = SuggestVolantaField(eventArray.fields, new[] { "longitude", "lon", "lng", "eastwest", "xcoordinate" }, IsLongitudeText);
            }

            // These units are fixed defaults, not derived from the sampled data.
            result.suggestedUnits["blockDurationUnit"] = "seconds";
            result.suggestedUnits["altitudeUnit"] = "feet";
            result.suggestedUnits["groundSpeedUnit"] = "knots";

            // Same even spread as above but up to 300 entries, a wider pool for choosing the
            // example flight than for field statistics.
            var exampleIndexes = Enumerable.Range(0, Math.Min(300, flightEntries.Count))
                .Select(i => flightEntries.Count == 1
                    ? 0
                    : (int)Math.Round(i * (flightEntries.Count - 1) / (double)Math.Max(1, Math.Min(300, flightEntries.Count) - 1)))
                .Distinct()
                .ToList();
            // Missing landing, rate or route paths are passed as empty strings, which the example
            // search treats as no mapping for that part.
            result.exampleFlight = FindVolantaExampleFlight(flightEntries, exampleIndexes, eventArray?.path ?? "", result.suggested.TryGetValue("landingRate", out var ratePath) ? ratePath : "", routeArray?.path ?? "", result.suggested);
            return result;
        }

        /// <summary>
        /// Scans the given entries and keeps the highest-scoring flight, then builds its example
        /// record; returns null when no entry could be read and scored.
        /// </summary>
        static VolantaExampleFlight? FindVolantaExampleFlight(
            IReadOnlyList<ZipArchiveEntry> flightEntries,
            IReadOnlyList<int> sampleIndexes,
            string landingArrayPath,
            string ratePath,
            string routeArrayPath,
            IReadOnlyDictionary<string, string> suggested)
        {
            JObject? selectedFlight = null;
            JObject? selectedEvent = null;
            string selectedSourceId = "";
            var selectedDate = DateTime.MinValue;
            // Starting at long.MinValue together with the null check below means the first scored
            // flight is always taken.
            long selectedScore = long.MinValue;

            foreach (var index in sampleIndexes)
            {
                try
                {
                    using var stream = flightEntries[index].Open();
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    var flight = JObject.Parse(reader.ReadToEnd());
                    // A flight with no status value is kept, but one whose status is present and
                    // is neither Completed nor Complete is skipped.
                    var status = GetSuggestedMappedString(flight, suggested, "status");
                    if (!string.IsNullOrWhiteSpace(status) &&
                        !status.Equals("Completed", StringComparison.OrdinalIgnoreCase) &&
                        !status.Equals("Complete", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var verifiedEvents = new List<(JObject item, double sink)>();
                    if (!string.IsNullOrWhiteSpace(landingArrayPath) && !string.IsNullOrWhiteSpace(ratePath) &&
                        GetMappedVolantaToken(flight, landingArrayPath) is JArray eventArray)
                    {
                        // Hidden items, missing or non-finite rates and rates of zero are dropped,
                        // so only real measured touchdowns remain.
                        verifiedEvents = eventArray.OfType<JObject>()
                            .Where(item => !GetVolantaBool(item, "isHidden", "hidden"))
                            .Select(item => (item, sink: GetMappedVolantaDouble(item, ratePath)))
                            .Where(x => x.sink.HasValue && !double.IsNaN(x.sink.Value) && !double.IsInfinity(x.sink.Value) && Math.Abs(x.sink.Value) > double.Epsilon)
                            .Select(x => (x.item, sink: x.sink ?? 0.0))
                            .ToList();
                    }
                    // Among rates between 20 and 2000 in magnitude, the one
                    // nearest 250 is preferred: rates of -180 and -310 are 70 and 60 away, so -310
                    // wins if both pass. With no match the default tuple has a null item.
                    var bestEvent = verifiedEvents
                        .Where(x => Math.Abs(x.sink) >= 20 && Math.Abs(x.sink) <= 2000)
                        .OrderBy(x => Math.Abs(Math.Abs(x.sink) - 250.0))
                        .FirstOrDefault();
                    // Used only to break score ties; falls back to the in time, then to
                    // DateTime.MinValue.
                    var messageTime = GetSuggestedMappedDate(flight, suggested, "outTime") ?? GetSuggestedMappedDate(flight, suggested, "inTime") ?? DateTime.MinValue;
                    var departure = GetSuggestedMappedString(flight, suggested, "departure");
                    var arrival = GetSuggestedMappedString(flight, suggested, "arrival");
                    var outTime = GetSuggestedMappedDate(flight, suggested, "outTime");
                    var inTime = GetSuggestedMappedDate(flight, suggested, "inTime");
                    // Block time is in time minus out time, so it is 0 when either is missing and
                    // negative when they are reversed.
                    var blockSeconds = outTime.HasValue && inTime.HasValue ? (inTime.Value - outTime.Value).TotalSeconds : 0.0;
                    var latKey = suggested.TryGetValue("latitude", out var routeLat) ? routeLat : "";
                    var lonKey = suggested.TryGetValue("longitude", out var routeLon) ? routeLon : "";
                    var routePoints = GetVolantaExampleRoutePoints(flight, routeArrayPath, latKey, lonKey);
                    var maximumRouteDistance = 0.0;
                    if (routePoints.Count >= 2)
                    {
                        var firstPoint = routePoints[0];
                        // This is the farthest point from the first fix, not the length flown
                        // along the path.
                        maximumRouteDistance = routePoints.Skip(1).Max(point => GreatCircleDistanceNm(firstPoint[0], firstPoint[1], point[0], point[1]));
                    }
                    // One point per mapped category with a non-blank value, plus one for a usable
                    // route, one each for altitude and ground speed found on any route point, and
                    // one for a landing event: at most 13.
                    var requiredCategoriesPresent = new[] { "status", "departure", "arrival", "outTime", "inTime", "blockDuration", "flightNo", "aircraftType", "registration" }
                        .Count(key => !string.IsNullOrWhiteSpace(GetSuggestedMappedString(flight, suggested, key)));
                    if (routePoints.Count >= 2) requiredCategoriesPresent++;
                    // Altitude and ground speed count only when the route array exists and at
                    // least one of its objects has a non-blank value at the mapped path.
                    if (GetMappedVolantaToken(flight, routeArrayPath) is JArray routeTokens)
                    {
                        foreach (var metric in new[] { "altitude", "groundSpeed" })
                        {
                            if (suggested.TryGetValue(metric, out var routeValuePath) &&
                                !string.IsNullOrWhiteSpace(routeValuePath) &&
                                routeTokens.OfType<JObject>().Any(point => !string.IsNullOrWhiteSpace(GetMappedVolantaString(point, routeValuePath))))
                            {
                                requiredCategoriesPresent++;
                            }
                        }
                    }
                    if (bestEvent.item != null) requiredCategoriesPresent++;

                    var completed = status.Equals("Completed", StringComparison.OrdinalIgnoreCase) ||
                                    status.Equals("Complete", StringComparison.OrdinalIgnoreCase);
                    var hasTimes = outTime.HasValue && inTime.HasValue && blockSeconds > 0;
                    // Block time must be between 900 seconds (15 minutes) and 86,400 seconds (24
                    // hours).
                    var blockDurationCredible = blockSeconds >= 900 && blockSeconds <= 86400;
                    // A trace needs at least 12 valid points and must reach at least 8 from its
                    // first point as measured by GreatCircleDistanceNm.
                    var traceCredible = routePoints.Count >= 12 && maximumRouteDistance >= 8;
                    var hasCompleteDisplaySet = !string.IsNullOrWhiteSpace(departure) &&
                                                !string.IsNullOrWhiteSpace(arrival) &&
                                                hasTimes &&
                                                !string.IsNullOrWhiteSpace(GetSuggestedMappedString(flight, suggested, "aircraftType")) &&
                                                !string.IsNullOrWhiteSpace(GetSuggestedMappedString(flight, suggested, "registration"));
                    // A strong candidate is completed, fully displayable, has a credible block
                    // time and trace, and a landing event.
                    var strongCandidate = completed && hasCompleteDisplaySet && blockDurationCredible && traceCredible && bestEvent.item != null;
                    // 20,000 per category gives at most 260,000. The other non-strong bonuses sum
                    // to at most 520,000, so any flight reaches at most 780,000 without the strong
                    // bonus, and a strong candidate therefore always outranks every other flight.
                    var score = (long)requiredCategoriesPresent * 20_000;
                    if (strongCandidate) score += 1_000_000;
                    if (completed) score += 150_000;
                    if (hasCompleteDisplaySet) score += 100_000;
                    if (blockDurationCredible) score += 80_000;
                    if (traceCredible) score += 80_000;
                    if (bestEvent.item != null) score += 60_000;
                    // Empty departure and arrival compare as equal, so flights missing both get no
                    // bonus here.
                    if (!departure.Equals(arrival, StringComparison.OrdinalIgnoreCase)) score += 30_000;
                    if (routePoints.Count >= 50) score += 10_000;
                    if (maximumRouteDistance >= 50) score += 10_000;
                    // A lower score is skipped, and an equal score replaces the kept flight only
                    // when its time is strictly later.
                    if (selectedFlight != null &&
                        (score < selectedScore || (score == selectedScore && messageTime <= selectedDate)))
                    {
                        continue;
                    }
                    var sourceId = GetSuggestedMappedString(flight, suggested, "sourceId");
                    if (string.IsNullOrWhiteSpace(sourceId))
                    {
                        // Without a mapped identifier, the entry's file name minus extension
                        // becomes the id.
                        sourceId = Path.GetFileNameWithoutExtension(flightEntries[index].Name);
                    }
                    selectedFlight = flight;
                    selectedEvent = bestEvent.item;
                    selectedSourceId = sourceId;
                    selectedDate = messageTime;
                    selectedScore = score;
                }
                catch
                {
                }
            }

            if (selectedFlight == null) return null;
            // Route points are rebuilt for the chosen flight with the same paths used during
            // scoring.
            var selectedLatKey = suggested.TryGetValue("latitude", out var selectedRouteLat) ? selectedRouteLat : "";
            var selectedLonKey = suggested.TryGetValue("longitude", out var selectedRouteLon) ? selectedRouteLon : "";
            var example = new VolantaExampleFlight
            {
                flightId = selectedSourceId,
                routeArrayPath = routeArrayPath,
                latitudePath = selectedLatKey,
                longitudePath = selectedLonKey,
                routePoints = GetVolantaExampleRoutePoints(selectedFlight, routeArrayPath, selectedLatKey, selectedLonKey)
            };
            // Walks the chosen flight from the root at depth 0, filling the example's field, array
            // and array-item collections; the landing path and the chosen event are passed along
            // with the route path.
            CollectVolantaExampleValues(selectedFlight, "", example.fields, example.arrays, example.arrayItems, landingArrayPath, selectedEvent, routeArrayPath, 0);
            return example;
        }

        /// <summary>
        /// Builds [latitude, longitude] pairs from the mapped route array, in array order, capped
        /// at 600 points.
        /// </summary>
        static List<double[]> GetVolantaExampleRoutePoints(JObject flight, string routeArrayPath, string latitudePath, string longitudePath)
        {
            // Any blank path, or a route token that is not a JSON array, yields an empty list
            // rather than an error.
            if (string.IsNullOrWhiteSpace(routeArrayPath) ||
                string.IsNullOrWhiteSpace(latitudePath) ||
                string.IsNullOrWhiteSpace(longitudePath) ||
                GetMappedVolantaToken(flight, routeArrayPath) is not JArray routeTokens)
            {
                return new List<double[]>();
            }

            // Non-object items are ignored, and a point is kept only when both coordinates parse
            // and lie within -90..90 and -180..180.
            var validPoints = routeTokens.OfType<JObject>()
                .Select(point =>
                {
                    var validLatitude = TryParseVolantaCoordinate(GetMappedVolantaString(point, latitudePath), out var latitude);
                    var validLongitude = TryParseVolantaCoordinate(GetMappedVolantaString(point, longitudePath), out var longitude);
                    return new { Valid = validLatitude && validLongitude, Latitude = latitude, Longitude = longitude };
                })
                .Where(point => point.Valid && point.Latitude >= -90 && point.Latitude <= 90 && point.Longitude >= -180 && point.Longitude <= 180)
                .Select(point => new[] { point.Latitude, point.Longitude })
                .ToList();
            if (validPoints.Count <= 600) return validPoints;
            // Thins to 600 evenly spaced points that keep the first and the last. For 1,000
            // points, index = round(i * 999 / 599): i=1 gives 2, i=599 gives 999.
            return Enumerable.Range(0, 600)
                .Select(i => validPoints[(int)Math.Round(i * (validPoints.Count - 1) / (double)Math.Max(1, 599))])
                .ToList();
        }
    }
}
