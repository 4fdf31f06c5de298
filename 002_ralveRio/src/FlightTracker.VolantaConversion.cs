/*
 * Turns one JSON flight record from a zip archive into a logbook entry, either by auto-detecting
 * field names and the route array or by following a user-supplied field mapping. The converter
 * parses the record, gets a route schema from detection or the mapping, then reads identity,
 * airports, diversion, block time, out/in times and remarks. The schema drives sample extraction;
 * those samples also fill in missing times and coordinates. Route detection samples up to 40
 * points and scores candidate keys by how many values parse, then keeps the array with the best
 * confidence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        private static LogbookEntry ConvertVolantaFlight(ZipArchiveEntry zipEntry, VolantaImportMapping mapping)
        {
            // Both the entry stream and its reader are disposed when the method returns, so the
            // whole record is read into memory first.
            using var stream = zipEntry.Open();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            JObject flight = JObject.Parse(reader.ReadToEnd());
            // A null mapping selects auto-detection; a mapping builds the schema only from its own
            // keys, and that can yield null when route keys are missing.
            VolantaRouteSchema routeSchema = mapping == null
                ? FindVolantaRouteSchema(flight)
                : BuildMappedVolantaRouteSchema(flight, mapping);
            // The shape check runs only in auto mode; a mapped import trusts the user's field
            // paths and is checked later by the times test.
            if (mapping == null && !LooksLikeVolantaFlight(flight, routeSchema))
                throw new InvalidOperationException("invalid_volanta_flight_record");
            string str = mapping == null ? GetVolantaString(flight, "state", "status", "flight.state") : GetMappedVolantaString(flight, mapping.status);
            // A blank status is accepted; any other value than "Completed" or "Complete"
            // (case-insensitive) makes the method return null so the caller can skip the flight
            // rather than fail.
            if (!string.IsNullOrWhiteSpace(str) && !str.Equals("Completed", StringComparison.OrdinalIgnoreCase) && !str.Equals("Complete", StringComparison.OrdinalIgnoreCase))
                return null;
            // With a mapping, a record that has no route and neither an out nor an in time cannot
            // be dated, so it is reported as not matching the mapping.
            if (mapping != null && routeSchema == null && string.IsNullOrWhiteSpace(GetMappedVolantaString(flight, mapping.outTime)) && string.IsNullOrWhiteSpace(GetMappedVolantaString(flight, mapping.inTime)))
                throw new InvalidOperationException("mapped_fields_not_present_in_record");
            string str2 = mapping == null ? GetVolantaString(flight, "id", "key", "index", "flight.id", "imported.flight.id", "reference", "session.guid", "session.key") : GetMappedVolantaString(flight, mapping.sourceId);
            // Falls back to the archive entry's name, e.g. "abc123.json" becomes "abc123", so
            // every entry still carries a source id in its notes.
            if (string.IsNullOrWhiteSpace(str2))
                str2 = Path.GetFileNameWithoutExtension(zipEntry.Name);
            string upperInvariant1 = (mapping == null ? GetVolantaString(flight, "from.icao", "from.icaoCode", "source.icao", "source.icaoCode", "origin.icao", "origin.icaoCode", "departure.icao", "departure.icaoCode") : GetMappedVolantaString(flight, mapping.departure)).ToUpperInvariant();
            string upperInvariant2 = (mapping == null ? GetVolantaString(flight, "arrival.icao", "arrival.icaoCode", "target.icao", "target.icaoCode", "destination.icao", "destination.icaoCode") : GetMappedVolantaString(flight, mapping.arrival)).ToUpperInvariant();
            bool flag = mapping == null ? GetVolantaBool(flight, "is.diverted", "divert.status", "diverted") : GetMappedVolantaBool(flight, mapping.diverted);
            string upperInvariant3 = (mapping == null ? GetVolantaString(flight, "secondary.icao", "secondary.icaoCode", "alternate.icao", "alternate.icaoCode") : GetMappedVolantaString(flight, mapping.alternate)).ToUpperInvariant();
            // In auto mode a dedicated divert code overrides the alternate; in mapped mode the
            // mapped alternate doubles as the divert airport.
            if (flag)
            {
                string upperInvariant4 = mapping == null ? GetVolantaString(flight, "divert.icao", "divert.icaoCode").ToUpperInvariant() : upperInvariant3;
                if (!string.IsNullOrWhiteSpace(upperInvariant4))
                    upperInvariant3 = upperInvariant4;
            }
            // A diverted flight is logged as arriving where it landed, e.g. planned EDDF, diverted
            // to EDDM, gives arrival EDDM; without a usable code the planned arrival stays.
            if (flag && !string.IsNullOrWhiteSpace(upperInvariant3))
                upperInvariant2 = upperInvariant3;
            // Block time is in seconds; the first present field in the chain wins, and 0 means
            // unknown, which later switches duration to the time span.
            double num1 = mapping == null
                ? (GetVolantaDouble(flight, "effective.block.time") ?? GetVolantaDouble(flight, "actual.block.time") ?? GetVolantaDouble(flight, "block.duration") ?? GetVolantaDouble(flight, "adjusted.block.time") ?? GetVolantaDouble(flight, "total.block.time") ?? GetVolantaDouble(flight, "actual.flight.time") ?? GetVolantaDouble(flight, "adjusted.flight.time") ?? 0.0)
                : ConvertDurationToSeconds(GetMappedVolantaDouble(flight, mapping.blockDuration) ?? 0.0, mapping.blockDurationUnit);
            List<FlightSample> source;
            // Route problems must not sink the whole import; a throwing sample parse just leaves
            // the entry without a track.
            try
            {
                source = GetVolantaRouteSamples(routeSchema, mapping);
            }
            catch
            {
                source = new List<FlightSample>();
            }
            // On an empty list DefaultIfEmpty yields one default DateTime, so Min returns
            // DateTime.MinValue rather than null; the next two lines turn that back into "no
            // time".
            DateTime? nullable1 = source.Select(x => ParseIsoUtc(x.Utc)).Where(x => x.HasValue).Select(x => x.Value).DefaultIfEmpty().Min();
            DateTime minValue1 = DateTime.MinValue;
            DateTime? nullable2 = (nullable1.HasValue ? (nullable1.GetValueOrDefault() == minValue1 ? 1 : 0) : 0) != 0 ? new DateTime?() : nullable1;
            // Same MinValue-to-null handling for the latest sample time.
            DateTime? nullable3 = source.Select(x => ParseIsoUtc(x.Utc)).Where(x => x.HasValue).Select(x => x.Value).DefaultIfEmpty().Max();
            DateTime minValue2 = DateTime.MinValue;
            DateTime? nullable4 = (nullable3.HasValue ? (nullable3.GetValueOrDefault() == minValue2 ? 1 : 0) : 0) != 0 ? new DateTime?() : nullable3;
            DateTime? nullable5 = mapping == null ? GetVolantaDate(flight, "pushback.time", "departure.time", "out.time", "block.off.time") : ParseMappedVolantaDate(GetMappedVolantaString(flight, mapping.outTime));
            DateTime? nullable6 = !(mapping == null) ? new DateTime?() : GetVolantaDate(flight, "creation.time", "creation.date", "created.time", "createdAt", "created.at", "date.created");
            DateTime? nullable7 = mapping == null ? GetVolantaDate(flight, "arrival.time", "gate.arrival.time", "in.time", "completed.time", "completion.time", "ended.time", "end.time", "on.blocks.time") : ParseMappedVolantaDate(GetMappedVolantaString(flight, mapping.inTime));
            // Out time priority: explicit off-block time, then the record's creation time (auto
            // mode only), then the first track sample.
            DateTime? nullable8 = nullable5 ?? (nullable6 ?? nullable2);
            DateTime? nullable9 = nullable7 ?? nullable4;
            // Derives the missing side from block time, e.g. out 10:00 and 5400 s gives in 11:30;
            // with no block time nothing is derived.
            if (!nullable9.HasValue && nullable8.HasValue && num1 > 0.0)
                nullable9 = new DateTime?(nullable8.Value.AddSeconds(num1));
            if (!nullable8.HasValue && nullable9.HasValue && num1 > 0.0)
                nullable8 = new DateTime?(nullable9.Value.AddSeconds(-num1));
            // Last resort in auto mode: any top-level date becomes the out time and block time is
            // applied again to fill the other side.
            if (mapping == null && (!nullable8.HasValue || !nullable9.HasValue))
            {
                DateTime? nullable10 = FindAnyTopLevelVolantaDate(flight);
                if (!nullable8.HasValue && nullable10.HasValue)
                    nullable8 = new DateTime?(nullable10.Value);
                if (!nullable9.HasValue && nullable8.HasValue && num1 > 0.0)
                    nullable9 = new DateTime?(nullable8.Value.AddSeconds(num1));
                if (!nullable8.HasValue && nullable9.HasValue && num1 > 0.0)
                    nullable8 = new DateTime?(nullable9.Value.AddSeconds(-num1));
            }
            // At least one time is needed to date the entry.
            if (!nullable8.HasValue && !nullable9.HasValue)
                throw new InvalidOperationException("missing_volanta_times");
            // Copying the known side makes out and in equal, so without block time the duration
            // comes out as zero.
            if (!nullable9.HasValue)
                nullable9 = nullable8;
            if (!nullable8.HasValue)
                nullable8 = nullable9;
            // The prepared route feeds the fallback coordinates, the encoded polyline and the
            // altitude list, so all three stay consistent.
            List<FlightSample> preparedRoute = PrepareImportedRoute(source);
            // Mapped imports have no airport coordinate fields, so only the first and last route
            // points are used; auto mode tries airport objects before the track.
            double[] nullable11 = mapping != null
                ? (preparedRoute.Count > 0 ? new[] { preparedRoute[0].Lat, preparedRoute[0].Lon } : null)
                : GetVolantaAirportLatLon(flight, "from") ?? GetVolantaAirportLatLon(flight, "source") ?? GetVolantaAirportLatLon(flight, "origin") ?? (preparedRoute.Count > 0 ? new[] { preparedRoute[0].Lat, preparedRoute[0].Lon } : null);
            double[] nullable12 = mapping != null
                ? (preparedRoute.Count > 0 ? new[] { preparedRoute[preparedRoute.Count - 1].Lat, preparedRoute[preparedRoute.Count - 1].Lon } : null)
                : GetVolantaAirportLatLon(flight, "target") ?? GetVolantaAirportLatLon(flight, "arrival") ?? GetVolantaAirportLatLon(flight, "destination") ?? (preparedRoute.Count > 0 ? new[] { preparedRoute[preparedRoute.Count - 1].Lat, preparedRoute[preparedRoute.Count - 1].Lon } : null);
            // Block seconds take priority, e.g. 5400 s gives 1.5 h; otherwise the out-to-in span
            // is used, and an in time before out leaves 0.
            double num2 = 0.0;
            if (num1 > 0.0)
                num2 = num1 / 3600.0;
            else if (nullable8.HasValue && nullable9.HasValue && nullable9.Value >= nullable8.Value)
                num2 = (nullable9.Value - nullable8.Value).TotalHours;
            // Remarks always start with a fixed import marker, followed by the record's own remark
            // when present.
            string str3 = mapping == null ? GetVolantaString(flight, "note", "remarks", "comment", "comments") : GetMappedVolantaString(flight, mapping.remarks);
            string str4 = string.IsNullOrWhiteSpace(str3) ? "Volanta Import" : "Volanta Import; " + str3;
            // The diversion tag is added once; an existing remark already mentioning it (any case)
            // is not repeated.
            if (flag && !str4.Contains("Diversion", StringComparison.OrdinalIgnoreCase))
                str4 += "; Diversion";
            // Landing-event failures are swallowed the same way as route failures, giving an empty
            // list.
            List<LandingEvent> landingEvents;
            try
            {
                landingEvents = GetVolantaLandingEvents(flight, mapping);
            }
            catch
            {
                landingEvents = new List<LandingEvent>();
            }
            // The date comes from the out time (UTC) and outZ/inZ are HH:mm of the same values;
            // crew role, engine class and captain are fixed defaults, night is not computed, and
            // routeAltFt has one rounded value per polyline point.
            return new LogbookEntry
            {
                id = "",
                date = (nullable8 ?? nullable9)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                flightNo = mapping == null ? GetVolantaString(flight, "flight.code", "aircraft.call", "callsign") : GetMappedVolantaString(flight, mapping.flightNo),
                aircraftType = mapping == null ? GetVolantaString(flight, "aircraft.icao", "aircraft.type", "aircraft.title", "plane.title", "plane.name", "aircraft.name") : GetMappedVolantaString(flight, mapping.aircraftType),
                registration = mapping == null ? GetVolantaString(flight, "registration", "aircraft.registration") : GetMappedVolantaString(flight, mapping.registration),
                departure = upperInvariant1,
                arrival = upperInvariant2,
                outLatLon = nullable11,
                inLatLon = nullable12,
                outZ = nullable8.HasValue ? nullable8.GetValueOrDefault().ToString("HH:mm", CultureInfo.InvariantCulture) : "",
                inZ = nullable9.HasValue ? nullable9.GetValueOrDefault().ToString("HH:mm", CultureInfo.InvariantCulture) : "",
                totalTime = Math.Round(num2, 2, MidpointRounding.AwayFromZero),
                night = 0.0,
                landingEvents = landingEvents,
                role = "PIC",
                engine = "ME",
                captain = "Self",
                otherCrew = "",
                remarks = str4,
                notes = "volantaFlightId:" + str2,
                routePolyline = EncodePolyline(preparedRoute),
                routeAltFt = preparedRoute.Select(s => (int)Math.Round(s.AltFt, MidpointRounding.AwayFromZero)).ToList()
            };
        }

        /// <summary>
        /// Builds a schema straight from mapped keys with a fixed confidence of 100; it returns
        /// null when no route array is mapped, the path does not resolve to an array, or latitude,
        /// longitude or sample time are unmapped. Altitude, speed, on-ground and vertical-speed
        /// keys may stay null.
        /// </summary>
        private static VolantaRouteSchema BuildMappedVolantaRouteSchema(JObject flight, VolantaImportMapping mapping)
        {
            if (string.IsNullOrWhiteSpace(mapping.routeArray)) return null;
            var arr = GetMappedVolantaToken(flight, mapping.routeArray) as JArray;
            if (arr == null || string.IsNullOrWhiteSpace(mapping.latitude) || string.IsNullOrWhiteSpace(mapping.longitude) || string.IsNullOrWhiteSpace(mapping.sampleTime))
                return null;
            return new VolantaRouteSchema
            {
                Points = arr,
                LatitudeKey = mapping.latitude,
                LongitudeKey = mapping.longitude,
                TimeKey = mapping.sampleTime,
                AltitudeKey = mapping.altitude,
                SpeedKey = mapping.groundSpeed,
                OnGroundKey = mapping.onGround,
                VerticalSpeedKey = mapping.verticalSpeed,
                Confidence = 100
            };
        }

        /// <summary>
        /// Reads route samples from the schema's array; returns an empty list for a null schema.
        /// Non-object items, points whose coordinates fail to parse or fall outside ±90/±180,
        /// points without a readable time and points with an implausible altitude are dropped. In
        /// auto mode the schema key is tried first, then built-in aliases (an empty string stands
        /// in for a missing key); mapped imports read only their key and convert units. The result
        /// is ordered by time, with unparseable stamps sorted first.
        /// </summary>
        private static List<FlightSample> GetVolantaRouteSamples(VolantaRouteSchema schema, VolantaImportMapping mapping = null)
        {
            var result = new List<FlightSample>();
            if (schema == null) return result;

            foreach (var sampleToken in schema.Points.OfType<JObject>())
            {
                string latRaw = GetVolantaString(sampleToken, schema.LatitudeKey);
                string lonRaw = GetVolantaString(sampleToken, schema.LongitudeKey);
                if (!TryParseVolantaCoordinate(latRaw, out double lat) || !TryParseVolantaCoordinate(lonRaw, out double lon))
                    continue;
                if (lat < -90 || lat > 90 || lon < -180 || lon > 180)
                    continue;

                DateTime? dt = mapping == null ? ParseVolantaDate(GetVolantaString(sampleToken, schema.TimeKey)) : ParseMappedVolantaDate(GetMappedVolantaString(sampleToken, schema.TimeKey));
                if (dt == null) continue;

                // A missing altitude becomes 0 before the plausibility check, so the point
                // survives whenever 0 is accepted.
                double altitude = (mapping == null ? GetVolantaDouble(sampleToken, schema.AltitudeKey ?? "", "altitude", "altitude.ft", "altitudeFeet", "agl.altitude") : GetMappedVolantaDouble(sampleToken, schema.AltitudeKey)) ?? 0.0;
                // Unit conversion happens before the check, so mapped values are compared in feet.
                if (mapping != null) altitude = ConvertAltitudeToFeet(altitude, mapping.altitudeUnit);
                if (!IsPlausibleAltitude(altitude))
                    continue;

                result.Add(new FlightSample
                {
                    Utc = dt.Value.ToString("o", CultureInfo.InvariantCulture),
                    Lat = lat,
                    Lon = lon,
                    AltFt = altitude,
                    GroundSpeedKt = ConvertGroundSpeedToKnots((mapping == null ? GetVolantaDouble(sampleToken, schema.SpeedKey ?? "", "speed", "groundSpeed", "ground.speed") : GetMappedVolantaDouble(sampleToken, schema.SpeedKey)) ?? 0.0, mapping?.groundSpeedUnit),
                    OnGround = mapping == null ? GetVolantaBool(sampleToken, schema.OnGroundKey ?? "", "on.ground", "surface.contact", "onGround") : GetMappedVolantaBool(sampleToken, schema.OnGroundKey),
                    VSFPM = ConvertVerticalSpeedToFpm((mapping == null ? GetVolantaDouble(sampleToken, schema.VerticalSpeedKey ?? "", "vertical.speed", "verticalSpeed") : GetMappedVolantaDouble(sampleToken, schema.VerticalSpeedKey)) ?? 0.0, mapping?.verticalSpeedUnit)
                });
            }

            // Stamps are written in round-trip "o" format so this sort and the later min/max scans
            // read them back the same way.
            return result.OrderBy(x => ParseIsoUtc(x.Utc) ?? DateTime.MinValue).ToList();
        }

        /// <summary>
        /// Returns the first known-named array that yields a schema, in list order, even if a later
        /// generic array would score higher. Otherwise it scans every array in the record and keeps
        /// the highest confidence; on a tie the array met first wins because the test is strictly
        /// greater.
        /// </summary>
        private static VolantaRouteSchema FindVolantaRouteSchema(JObject flight)
        {
            if (flight == null) return null;

            // Prefer well-known route array names.
            foreach (var knownName in new[] { "track.points", "positions", "flight.path", "route.points", "route.path", "samples", "points" })
            {
                if (GetVolantaToken(flight, knownName) is JArray knownArray &&
                    TryBuildVolantaRouteSchema(knownArray, true, out VolantaRouteSchema preferredKnown))
                    return preferredKnown;
            }

            // Fall back to any non-trivial JSON array that looks like a GPS/time series.
            VolantaRouteSchema best = null;
            foreach (var arr in EnumerateVolantaArrays(flight))
            {
                if (!TryBuildVolantaRouteSchema(arr, false, out VolantaRouteSchema schema)) continue;
                if (best == null || schema.Confidence > best.Confidence)
                    best = schema;
            }
            return best;
        }

        /// <summary>
        /// Lazily yields arrays found as property values, walking nested objects down to depth 4;
        /// arrays inside arrays and objects inside arrays are not searched.
        /// </summary>
        private static IEnumerable<JArray> EnumerateVolantaArrays(JObject obj, int depth = 0)
        {
            if (obj == null || depth > 4) yield break;
            foreach (var prop in obj.Properties())
            {
                if (prop.Value is JArray arr)
                    yield return arr;
                else if (prop.Value is JObject child)
                    foreach (var nested in EnumerateVolantaArrays(child, depth + 1))
                        yield return nested;
            }
        }

        /// <summary>
        /// Only the first 40 object items are examined; known-named arrays need one sample and one
        /// valid point, others need at least three samples. Latitude and longitude are found by
        /// alias first and by scanning all scalar properties second, with the latitude key excluded
        /// from the longitude search. Time is found the same way. Non-known arrays need 70% valid
        /// points, e.g. 10 samples need 7. Confidence is the valid percentage rounded, plus 20 for
        /// a known name and 5 each for altitude and speed keys, so it can exceed 100.
        /// </summary>
        private static bool TryBuildVolantaRouteSchema(JArray points, bool isKnownRoute, out VolantaRouteSchema schema)
        {
            schema = null;
            var samples = points.OfType<JObject>().Take(40).ToList();
            int minimumSamples = isKnownRoute ? 1 : 3;
            if (samples.Count < minimumSamples) return false;

            string latKey = FindVolantaAliasKey(samples, new[] { "north.south", "latitude", "lat", "position.latitude", "position.lat" }, value => TryParseVolantaCoordinate(value, out double v) && v >= -90 && v <= 90);
            if (latKey == null) latKey = FindVolantaCoordinateKey(samples, true, null);

            string lonKey = FindVolantaAliasKey(samples, new[] { "east.west", "longitude", "lon", "lng", "position.longitude", "position.lon" }, value => TryParseVolantaCoordinate(value, out double v) && v >= -180 && v <= 180, latKey);
            if (lonKey == null) lonKey = FindVolantaCoordinateKey(samples, false, latKey);

            string timeKey = FindVolantaAliasKey(samples, new[] { "time", "timestamp", "utc", "sim.zulu.time", "date.time", "recorded.at" }, value => ParseVolantaDate(value).HasValue);
            if (timeKey == null) timeKey = FindVolantaTimeKey(samples);

            if (string.IsNullOrWhiteSpace(latKey) || string.IsNullOrWhiteSpace(lonKey) || string.IsNullOrWhiteSpace(timeKey))
                return false;

            int validCount = samples.Count(point =>
                TryParseVolantaCoordinate(GetVolantaString(point, latKey), out double lat) && TryParseVolantaCoordinate(GetVolantaString(point, lonKey), out double lon) &&
                lat >= -90 && lat <= 90 && lon >= -180 && lon <= 180 && ParseVolantaDate(GetVolantaString(point, timeKey)).HasValue);
            // Example: 40 samples need ceil(28.0) = 28 valid; 3 samples need all 3 because the
            // floor is 3.
            int requiredValidCount = isKnownRoute ? 1 : Math.Max(3, (int)Math.Ceiling(samples.Count * 0.70));
            if (validCount < requiredValidCount) return false;

            string altKey = FindVolantaNumericKey(samples, new[] { "altitude", "altitude.ft", "altitudeFeet", "agl.altitude", "height", "elevation" }, new[] { "alt", "height", "elevation" }, IsPlausibleAltitude);
            string speedKey = FindVolantaNumericKey(samples, new[] { "speed", "groundSpeed", "ground.speed", "groundSpeedKt" }, new[] { "speed", "velocity" }, value => value >= 0 && value <= ImpossibleSpeedThresholdKt);
            string verticalSpeedKey = FindVolantaNumericKey(samples, new[] { "vertical.speed", "verticalSpeed", "vsFpm" }, new[] { "verticalspeed", "vsfpm", "verticalrate" }, value => value >= -20000 && value <= 20000);
            string onGroundKey = FindVolantaBooleanKey(samples, new[] { "on.ground", "surface.contact", "onGround", "isOnGround" }, new[] { "onground", "surfacecontact", "groundcontact" });

            // Example: 38 of 40 valid gives 95, and an unknown-named array with altitude gives
            // 100.
            int confidence = (int)Math.Round(validCount * 100.0 / samples.Count);
            if (isKnownRoute) confidence += 20; // prefer well-known route array names
            if (altKey != null) confidence += 5;
            if (speedKey != null) confidence += 5;

            schema = new VolantaRouteSchema
            {
                Points = points,
                LatitudeKey = latKey,
                LongitudeKey = lonKey,
                TimeKey = timeKey,
                AltitudeKey = altKey,
                SpeedKey = speedKey,
                OnGroundKey = onGroundKey,
                VerticalSpeedKey = verticalSpeedKey,
                Confidence = confidence
            };
            return true;
        }

        /// <summary>
        /// Returns the first alias, in list order, whose values pass the validator in at least 70%
        /// of samples (minimum one), not the alias with the highest count. The excluded key is
        /// compared case-insensitively so latitude and longitude never share one field.
        /// </summary>
        private static string FindVolantaAliasKey(IReadOnlyList<JObject> samples, IEnumerable<string> aliases, Func<string, bool> validator, string excludedKey = null)
        {
            int required = Math.Max(1, (int)Math.Ceiling(samples.Count * 0.70));
            foreach (var alias in aliases)
            {
                if (!string.IsNullOrWhiteSpace(excludedKey) && alias.Equals(excludedKey, StringComparison.OrdinalIgnoreCase)) continue;
                int count = samples.Count(sample => validator(GetVolantaString(sample, alias)));
                if (count >= required) return alias;
            }
            return null;
        }

        /// <summary>
        /// Scans every scalar property for coordinates when no alias fits. A candidate needs
        /// in-range values in at least 70% of samples (minimum 2) and no compass letter of the
        /// other axis. It also needs either a matching letter or a name hint. Score is in-range
        /// count + 4 per matching letter + sample count for a name hint, e.g. with 10 samples a
        /// hinted key with no letters scores 20 while an unhinted key with 10 "N" values scores 50.
        /// Ties keep the earlier key.
        /// </summary>
        private static string FindVolantaCoordinateKey(IReadOnlyList<JObject> samples, bool latitude, string excludedKey)
        {
            int required = Math.Max(2, (int)Math.Ceiling(samples.Count * 0.70));
            string best = null;
            int bestScore = int.MinValue;

            foreach (var candidate in GetScalarVolantaPropertyNames(samples))
            {
                if (!string.IsNullOrWhiteSpace(excludedKey) && candidate.Equals(excludedKey, StringComparison.OrdinalIgnoreCase)) continue;

                int parsed = 0;
                int directional = 0;
                int wrongAxis = 0;
                foreach (var sample in samples)
                {
                    string raw = GetVolantaString(sample, candidate);
                    if (!TryParseVolantaCoordinate(raw, out double value))
                        continue;
                    if ((latitude && value >= -90 && value <= 90) || (!latitude && value >= -180 && value <= 180))
                        parsed++;
                    char direction = GetVolantaCoordinateDirection(raw);
                    // Letters are counted for any parsable value, even one outside the axis range
                    // that was not counted as parsed.
                    if ((latitude && (direction == 'N' || direction == 'S')) || (!latitude && (direction == 'E' || direction == 'W')))
                        directional++;
                    else if (direction != '\0')
                        wrongAxis++;
                }

                // A single opposite-axis letter rules the key out, so a longitude column tagged
                // E/W is never taken for latitude.
                if (parsed < required || wrongAxis > 0)
                    continue;

                string normalizedKey = NormalizeVolantaPropertyName(candidate);
                bool aliasMatch = latitude
                    ? normalizedKey.Contains("lat") || normalizedKey.Contains("north") || normalizedKey.Contains("south")
                    : normalizedKey.Contains("lon") || normalizedKey.Contains("lng") || normalizedKey.Contains("east") || normalizedKey.Contains("west");

                if (directional == 0 && !aliasMatch)
                    continue;

                int score = parsed + directional * 4 + (aliasMatch ? samples.Count : 0);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best;
        }

        /// <summary>
        /// Reads a compass letter from either end of the trimmed text, with the first character
        /// taking priority, e.g. "N51.5" gives 'N', "0.12W" gives 'W', and "-0.12" or blank gives
        /// '\0'.
        /// </summary>
        private static char GetVolantaCoordinateDirection(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return '\0';
            string text = value.Trim();
            char first = char.ToUpperInvariant(text[0]);
            char last = char.ToUpperInvariant(text[text.Length - 1]);
            if (first == 'N' || first == 'S' || first == 'E' || first == 'W') return first;
            if (last == 'N' || last == 'S' || last == 'E' || last == 'W') return last;
            return '\0';
        }

        /// <summary>
        /// Picks the scalar property with the most parsable dates, needing at least 70% of samples
        /// (minimum 2). A name hint (time, date, utc, zulu) adds the sample count, so a hinted key
        /// beats an unhinted one that parses in every sample. Ties keep the earlier key, and null
        /// means no key qualified.
        /// </summary>
        private static string FindVolantaTimeKey(IReadOnlyList<JObject> samples)
        {
            int required = Math.Max(2, (int)Math.Ceiling(samples.Count * 0.70));
            string best = null;
            int bestScore = int.MinValue;

            foreach (var candidate in GetScalarVolantaPropertyNames(samples))
            {
                int valid = samples.Count(sample => ParseVolantaDate(GetVolantaString(sample, candidate)).HasValue);
                if (valid < required)
                    continue;
                string normalizedKey = NormalizeVolantaPropertyName(candidate);
                bool aliasMatch = normalizedKey.Contains("time") || normalizedKey.Contains("date") || normalizedKey.Contains("utc") || normalizedKey.Contains("zulu");
                int score = valid + (aliasMatch ? samples.Count : 0);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            return best;
        }
    }
}
