/*
 * Locates and reads flight fields in JSON exports stored in a zip archive. Entries under a flights
 * folder are screened first, and then each flight object is tested for an identity and a date.
 * Values are fetched either through tolerant key lookup or through an explicit slash-separated
 * mapping path. The tolerant lookup tries exact, case-insensitive, punctuation-insensitive and
 * dotted nested keys in turn, so differing export layouts can be read without a fixed schema. Key
 * finders pick which sample field carries a value, unit converters bring values to feet, knots,
 * feet per minute and seconds, and the route is thinned and rounded separately.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Text;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// Returns the first key whose values pass the validator in at least 60% of the samples.
        /// Aliases are tried in the caller's order first. Only after that are scalar keys seen in
        /// any sample scanned, and only those whose folded name contains a hint. Returns null when
        /// nothing qualifies.
        /// </summary>
        private static string FindVolantaNumericKey(
            IReadOnlyList<JObject> samples,
            IEnumerable<string> aliases,
            IEnumerable<string> normalizedNameHints,
            Func<double, bool> validator)
        {
            // With 7 samples, 7 × 0.6 = 4.2 rounds up to 5. The Max keeps the bar at one, so an
            // empty sample list can never match.
            var requiredSamples = Math.Max(1, (int)Math.Ceiling(samples.Count * 0.6));
            foreach (var alias in aliases)
            {
                // GetVolantaDouble counts numeric strings as well as JSON numbers, so a key
                // holding "123" qualifies if the validator accepts 123.
                if (samples.Count(sample =>
                {
                    var value = GetVolantaDouble(sample, alias);
                    return value.HasValue && validator(value.Value);
                }) >= requiredSamples)
                {
                    return alias;
                }
            }

            // Keys come from all samples with case-insensitive duplicates removed. A key present
            // in only some samples still needs enough passing samples to be chosen.
            foreach (var key in GetScalarVolantaPropertyNames(samples))
            {
                var normalized = NormalizeVolantaPropertyName(key);
                // Hints are matched against the lowercase letters-and-digits-only name, so a hint
                // containing punctuation or spaces can never match.
                if (!normalizedNameHints.Any(hint => normalized.Contains(hint, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                if (samples.Count(sample =>
                {
                    var value = GetVolantaDouble(sample, key);
                    return value.HasValue && validator(value.Value);
                }) >= requiredSamples)
                {
                    return key;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike the numeric search, a single sample with a boolean-like value is enough to choose
        /// a key, and aliases again take priority over hinted keys.
        /// </summary>
        private static string FindVolantaBooleanKey(
            IReadOnlyList<JObject> samples,
            IEnumerable<string> aliases,
            IEnumerable<string> normalizedNameHints)
        {
            foreach (var alias in aliases)
            {
                if (samples.Any(sample => IsVolantaBooleanToken(GetVolantaToken(sample, alias))))
                {
                    return alias;
                }
            }

            foreach (var key in GetScalarVolantaPropertyNames(samples))
            {
                var normalized = NormalizeVolantaPropertyName(key);
                if (!normalizedNameHints.Any(hint => normalized.Contains(hint, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                if (samples.Any(sample => IsVolantaBooleanToken(GetVolantaToken(sample, key))))
                {
                    return key;
                }
            }

            return null;
        }

        /// <summary>
        /// Counts JSON booleans, any JSON integer, and text that bool.TryParse accepts, such as
        /// "true" or "False". Floats and strings like "1" or "yes" do not count.
        /// </summary>
        private static bool IsVolantaBooleanToken(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return false;
            }

            if (token.Type == JTokenType.Boolean || token.Type == JTokenType.Integer)
            {
                return true;
            }

            return bool.TryParse(token.ToString(), out _);
        }

        /// <summary>
        /// Yields each scalar property name once across all samples, ignoring case. Null, array and
        /// object values are skipped, so only leaf fields become candidate keys.
        /// </summary>
        private static IEnumerable<string> GetScalarVolantaPropertyNames(IEnumerable<JObject> samples)
        {
            return samples
                .SelectMany(sample => sample.Properties())
                .Where(property =>
                    property.Value != null &&
                    property.Value.Type != JTokenType.Null &&
                    property.Value.Type != JTokenType.Array &&
                    property.Value.Type != JTokenType.Object)
                .Select(property => property.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Thins a route to roughly 800 points by taking every step-th sample, then appends the
        /// last sample. Points that repeat the previous kept position are dropped. Example: 2,000
        /// samples give step Ceiling(2.5) = 3, so indices 0, 3, …, 1998 are kept (667 points) plus
        /// index 1999.
        /// </summary>
        private static List<FlightSample> PrepareImportedRoute(List<FlightSample> samples)
        {
            if (samples == null || samples.Count == 0)
            {
                return new List<FlightSample>();
            }

            // The step is at least one, so routes of up to 800 samples keep every sample before
            // deduplication.
            var step = Math.Max(1, (int)Math.Ceiling(samples.Count / 800.0));
            var finalRoute = new List<FlightSample>();
            FlightSample previous = null;

            for (int i = 0; i < samples.Count; i += step)
            {
                AddImportedRouteSample(samples[i], finalRoute, ref previous);
            }

            // The final sample is added even when the stride skipped it. When the stride already
            // ended on it, the duplicate check in AddImportedRouteSample discards the second copy.
            if (samples.Count > 0)
            {
                AddImportedRouteSample(samples[samples.Count - 1], finalRoute, ref previous);
            }

            return finalRoute;
        }

        /// <summary>
        /// Rounds latitude and longitude to five decimals and altitude to whole feet. The sample is
        /// skipped when all three equal the previous kept point, so a stationary aircraft adds one
        /// point instead of many. previous is updated through ref, so the caller compares against
        /// the last point kept, not the last point seen.
        /// </summary>
        private static void AddImportedRouteSample(FlightSample sample, List<FlightSample> finalRoute, ref FlightSample previous)
        {
            var lat = Math.Round(sample.Lat, 5, MidpointRounding.AwayFromZero);
            var lon = Math.Round(sample.Lon, 5, MidpointRounding.AwayFromZero);
            var alt = (int)Math.Round(sample.AltFt, MidpointRounding.AwayFromZero);

            // previous already holds rounded values, so rounding it again leaves it unchanged.
            // Speed, ground state, vertical speed and time are not compared, so a point differing
            // only in those is dropped.
            if (previous != null &&
                Math.Round(previous.Lat, 5, MidpointRounding.AwayFromZero) == lat &&
                Math.Round(previous.Lon, 5, MidpointRounding.AwayFromZero) == lon &&
                (int)Math.Round(previous.AltFt, MidpointRounding.AwayFromZero) == alt)
            {
                return;
            }

            // A new sample is built rather than changing the input, so the caller's list keeps its
            // unrounded values.
            var cleanedSample = new FlightSample
            {
                Utc = sample.Utc,
                Lat = lat,
                Lon = lon,
                AltFt = alt,
                GroundSpeedKt = sample.GroundSpeedKt,
                OnGround = sample.OnGround,
                VSFPM = sample.VSFPM
            };

            finalRoute.Add(cleanedSample);
            previous = cleanedSample;
        }

        /// <summary>
        /// Builds one LandingEvent per object in the landing array whose rate can be read and that
        /// is not flagged hidden. With a mapping, fields come from slash paths; without one, the
        /// first matching array name and field alias wins. The rate is converted to feet per minute
        /// and scaled by the guarded multiplier. A missing time gives an empty Utc string, and
        /// missing coordinates give an empty LatLon array.
        /// </summary>
        private static List<LandingEvent> GetVolantaLandingEvents(JObject flight, VolantaImportMapping mapping = null)
        {
            var result = new List<LandingEvent>();
            // The ?? chain binds inside the false branch only. With a mapping, no alias fallback
            // is attempted, and a path that is not an array yields no events.
            var logs = mapping != null
                ? GetMappedVolantaToken(flight, mapping.landingArray) as JArray
                : GetVolantaToken(flight, "activity.log") as JArray
                  ?? GetVolantaToken(flight, "event.list") as JArray
                  ?? GetVolantaToken(flight, "events") as JArray;
            if (logs == null) return result;

            foreach (var item in logs.OfType<JObject>())
            {
                var landingRate = mapping == null
                    ? GetVolantaDouble(item, "landingRate", "landing.rate", "rateFpm", "rate")
                    : GetMappedVolantaDouble(item, mapping.landingRate);
                // The hidden flag is always read by alias, even when a mapping is given. A rate of
                // zero still produces an event.
                if (!landingRate.HasValue || GetVolantaBool(item, "isHidden", "hidden")) continue;

                var timeValue = mapping == null
                    ? ParseVolantaDate(GetVolantaString(item, "time", "timestamp", "utc"))
                    : ParseMappedVolantaDate(GetMappedVolantaString(item, mapping.landingTime));
                var latitude = mapping == null
                    ? GetVolantaDouble(item, "latitude", "lat")
                    : GetMappedVolantaDouble(item, mapping.landingLatitude);
                var longitude = mapping == null
                    ? GetVolantaDouble(item, "longitude", "lon", "lng")
                    : GetMappedVolantaDouble(item, mapping.landingLongitude);

                // The dates come back with Kind Utc, so the round-trip "o" format ends in Z.
                result.Add(new LandingEvent
                {
                    Utc = timeValue?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                    RateFpm = ConvertVerticalSpeedToFpm(landingRate.Value, mapping?.landingRateUnit) *
                              GetSafeVolantaLandingRateMultiplier(mapping),
                    LatLon = latitude.HasValue && longitude.HasValue ? new[] { latitude.Value, longitude.Value } : Array.Empty<double>()
                });
            }

            return result;
        }

        /// <summary>
        /// Returns 1 when there is no mapping, or when the multiplier is NaN, infinite, or has a
        /// magnitude below 1e-6 or above 1e6. Negative values in range are kept, so -1 flips the
        /// sign of every rate.
        /// </summary>
        private static double GetSafeVolantaLandingRateMultiplier(VolantaImportMapping mapping)
        {
            if (mapping == null) return 1d;
            var multiplier = mapping.landingRateMultiplier;
            if (!double.IsFinite(multiplier) || Math.Abs(multiplier) < 0.000001 || Math.Abs(multiplier) > 1000000)
            {
                return 1d;
            }

            return multiplier;
        }

        /// <summary>
        /// Walks a slash path such as a/b/c one object level per segment, trying the exact name and
        /// then a case-insensitive match. Unlike GetVolantaToken, it does no punctuation folding
        /// and cannot step into arrays. Empty segments are ignored, so a//b equals a/b, and a path
        /// of only slashes returns the object itself.
        /// </summary>
        private static JToken GetMappedVolantaToken(JObject obj, string path)
        {
            if (obj == null || string.IsNullOrWhiteSpace(path)) return null;

            JToken current = obj;
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (var segment in segments)
            {
                if (current is not JObject currentObj) return null;
                // The indexer returns a null-type token for a property whose value is JSON null.
                // That token is kept rather than triggering the case-insensitive search, and a
                // further segment then returns null.
                current = currentObj[segment] ?? currentObj.Properties()
                    .FirstOrDefault(p => string.Equals(p.Name, segment, StringComparison.OrdinalIgnoreCase))?.Value;
                if (current == null) return null;
            }

            return current;
        }

        /// <summary>
        /// Returns "" for a missing, null, array or object token. Strings come back trimmed, and
        /// other scalars as compact JSON text, so true becomes "true" and 1.5 becomes "1.5".
        /// </summary>
        private static string GetMappedVolantaString(JObject obj, string path)
        {
            var token = GetMappedVolantaToken(obj, path);
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Array || token.Type == JTokenType.Object)
            {
                return "";
            }

            var value = token.Type == JTokenType.String
                ? token.Value<string>() ?? ""
                : token.ToString(Newtonsoft.Json.Formatting.None);
            return value.Trim();
        }

        /// <summary>
        /// Takes JSON numbers directly and otherwise parses the text with invariant culture. So
        /// "1.5" works but "1,5" does not, and a boolean yields null.
        /// </summary>
        private static double? GetMappedVolantaDouble(JObject obj, string path)
        {
            var token = GetMappedVolantaToken(obj, path);
            if (token == null || token.Type == JTokenType.Null) return null;

            if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
            {
                return token.Value<double>();
            }

            return double.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Falls back from a JSON boolean to bool.TryParse, then to a number test. So "1" and 2.5
        /// are true, "0" is false, and unparseable text is false. Unlike GetVolantaBool, fractional
        /// numbers count.
        /// </summary>
        private static bool GetMappedVolantaBool(JObject obj, string path)
        {
            var token = GetMappedVolantaToken(obj, path);
            if (token == null || token.Type == JTokenType.Null) return false;
            if (token.Type == JTokenType.Boolean) return token.Value<bool>();

            var text = token.ToString().Trim();
            if (bool.TryParse(text, out var parsed)) return parsed;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                   && Math.Abs(number) > double.Epsilon;
        }

        /// <summary>
        /// Null or unknown units are taken as seconds. Matching ignores case and surrounding
        /// spaces, so " Minutes " with 2 gives 120.
        /// </summary>
        private static double ConvertDurationToSeconds(double value, string unit)
        {
            return (unit ?? "seconds").Trim().ToLowerInvariant() switch
            {
                "milliseconds" => value / 1000.0,
                "minutes" => value * 60.0,
                "hours" => value * 3600.0,
                _ => value
            };
        }

        /// <summary>
        /// Only metres or meters convert; any other unit, including null, is taken as feet. For
        /// example, 1,000 m gives about 3,280.84 ft.
        /// </summary>
        private static double ConvertAltitudeToFeet(double value, string unit)
        {
            var normalized = (unit ?? "feet").Trim().ToLowerInvariant();
            return normalized is "metres" or "meters" ? value * 3.280839895 : value;
        }

        /// <summary>
        /// Null or unknown units are taken as knots. For example, 100 km/h ÷ 1.852 ≈ 54.0 kt, and
        /// 10 m/s × 1.9438 ≈ 19.4 kt.
        /// </summary>
        private static double ConvertGroundSpeedToKnots(double value, string unit)
        {
            return (unit ?? "knots").Trim().ToLowerInvariant() switch
            {
                "kilometres_per_hour" or "kilometers_per_hour" => value / 1.852,
                "miles_per_hour" => value / 1.150779448,
                "metres_per_second" or "meters_per_second" => value * 1.943844492,
                _ => value
            };
        }

        /// <summary>
        /// Null or unknown units are taken as feet per minute. One m/s is 196.85 ft/min, so a rate
        /// of -3 m/s becomes about -590.6.
        /// </summary>
        private static double ConvertVerticalSpeedToFpm(double value, string unit)
        {
            return (unit ?? "feet_per_minute").Trim().ToLowerInvariant() switch
            {
                "metres_per_second" or "meters_per_second" => value * 196.8503937,
                "metres_per_minute" or "meters_per_minute" => value * 3.280839895,
                _ => value
            };
        }

        /// <summary>
        /// Tries text dates first, then treats a number as a Unix epoch. Magnitudes of 1e11 or more
        /// are read as milliseconds and smaller ones as seconds, so 1700000000 is seconds while
        /// 1700000000000 is milliseconds.
        /// </summary>
        private static DateTime? ParseMappedVolantaDate(string value)
        {
            var parsed = ParseVolantaDate(value);
            if (parsed.HasValue || string.IsNullOrWhiteSpace(value)) return parsed;

            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var epoch) ||
                double.IsNaN(epoch) || double.IsInfinity(epoch))
            {
                return null;
            }

            // Values outside the range the FromUnixTime methods accept throw, and the catch turns
            // that into null.
            try
            {
                return Math.Abs(epoch) >= 100000000000
                    ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(epoch)).UtcDateTime
                    : DateTimeOffset.FromUnixTimeSeconds((long)Math.Round(epoch)).UtcDateTime;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first alias whose value is non-null and not blank, trimmed. Unlike
        /// GetMappedVolantaString, it returns arrays and objects as compact JSON text.
        /// </summary>
        private static string GetVolantaString(JObject obj, params string[] keys)
        {
            foreach (var key in keys)
            {
                var token = GetVolantaToken(obj, key);
                if (token == null || token.Type == JTokenType.Null) continue;
                var value = token.Type == JTokenType.String
                    ? token.Value<string>() ?? ""
                    : token.ToString(Newtonsoft.Json.Formatting.None);
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return "";
        }

        /// <summary>
        /// Looks a key up in four stages and stops at the first hit: exact name, case-insensitive
        /// name, folded name, then dotted path. Folding runs before the path stage, so
        /// "landing.rate" first matches a flat property such as landingRate or LANDING_RATE, and
        /// only otherwise is read as landing then rate.
        /// </summary>
        private static JToken GetVolantaToken(JObject obj, string key)
        {
            if (obj == null || string.IsNullOrWhiteSpace(key)) return null;

            // A property holding JSON null comes back as a null-type token, which is why callers
            // check Type == Null as well as null.
            var direct = obj[key];
            if (direct != null) return direct;

            foreach (var property in obj.Properties())
            {
                if (string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value;
                }
            }

            var normalizedKey = NormalizeVolantaPropertyName(key);
            foreach (var property in obj.Properties())
            {
                if (string.Equals(NormalizeVolantaPropertyName(property.Name), normalizedKey, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value;
                }
            }

            // Each path segment recurses into GetVolantaToken, so every level also gets
            // case-insensitive and folded matching. An array or scalar midway ends the walk with
            // null.
            if (!key.Contains('.')) return null;

            JToken current = obj;
            foreach (var segment in key.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (current is JObject currentObj)
                {
                    current = GetVolantaToken(currentObj, segment);
                }
                else
                {
                    return null;
                }

                if (current == null) return null;
            }

            return current;
        }

        /// <summary>
        /// Accepts non-empty entries up to 67,108,864 bytes that sit anywhere below a folder named
        /// flights, in any case. Backslashes are normalized, so Windows-style paths count too. For
        /// example, export/Flights/a.json passes, but a root-level flights.json and the folder
        /// entry itself do not.
        /// </summary>
        private static bool IsPotentialVolantaFlightEntry(ZipArchiveEntry entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Name) || entry.Length <= 0) return false;
            if (entry.Length > 67108864L) return false;
            var normalized = entry.FullName.Replace('\\', '/');
            var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return false;
            return parts.Take(parts.Length - 1).Any(part => part.Equals("flights", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// With no route schema, a flight needs both a readable date and an identity. With a schema
        /// whose Confidence is 85 or more, it needs neither. With a lower-confidence schema, it
        /// needs an identity.
        /// </summary>
        private static bool LooksLikeVolantaFlight(JObject flight, VolantaRouteSchema routeSchema)
        {
            if (flight == null) return false;

            // Any non-blank value counts, including numbers or objects rendered as JSON text.
            var hasIdentity = !string.IsNullOrWhiteSpace(GetVolantaString(flight,
                "id",
                "key",
                "index",
                "flight.id",
                "imported.flight.id",
                "reference",
                "session.key",
                "session.guid"));

            var hasDate = GetVolantaDate(flight,
                "pushback.time",
                "creation.date",
                "creation.time",
                "gate.arrival.time",
                "departure.time",
                "date.created",
                "on.blocks.time").HasValue;

            return (routeSchema != null || hasDate) &&
                   (hasIdentity || (routeSchema != null && routeSchema.Confidence >= 85));
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased invariantly, so "Landing_Rate", "landing.rate"
        /// and "landingRate" all become "landingrate". Null gives "".
        /// </summary>
        private static string NormalizeVolantaPropertyName(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";

            var builder = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(char.ToLowerInvariant(c));
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the first alias holding a number or invariant-parseable text. A non-numeric
        /// value under one alias does not stop the search; the next alias is tried.
        /// </summary>
        private static double? GetVolantaDouble(JObject obj, params string[] keys)
        {
            foreach (var key in keys)
            {
                var token = GetVolantaToken(obj, key);
                if (token == null || token.Type == JTokenType.Null) continue;
                if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
                {
                    return token.Value<double>();
                }
                if (double.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts JSON booleans, "true"/"false" text, and integers, where any non-zero value is
        /// true. A value like 0.5 is skipped in favour of the next alias, and false is returned
        /// when nothing matches.
        /// </summary>
        private static bool GetVolantaBool(JObject obj, params string[] keys)
        {
            foreach (var key in keys)
            {
                var token = GetVolantaToken(obj, key);
                if (token == null || token.Type == JTokenType.Null) continue;
                if (token.Type == JTokenType.Boolean)
                {
                    return token.Value<bool>();
                }

                var stringValue = token.ToString().Trim();
                if (bool.TryParse(stringValue, out var boolParsed))
                {
                    return boolParsed;
                }

                if (int.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intParsed))
                {
                    return intParsed != 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads coordinates from the airport object under objectKey, then fills whichever is still
        /// missing from dotted keys on the flight. Returns [lat, lon] only when both are found, and
        /// null otherwise.
        /// </summary>
        private static double[] GetVolantaAirportLatLon(JObject flight, string objectKey)
        {
            var airport = GetVolantaToken(flight, objectKey) as JObject;
            var lat = airport == null ? null : GetVolantaDouble(airport, "latitude", "lat");
            var lon = airport == null ? null : GetVolantaDouble(airport, "longitude", "lon", "lng");
            lat ??= GetVolantaDouble(flight, $"{objectKey}.latitude", $"{objectKey}.lat");
            lon ??= GetVolantaDouble(flight, $"{objectKey}.longitude", $"{objectKey}.lon", $"{objectKey}.lng");
            return lat.HasValue && lon.HasValue ? new[] { lat.Value, lon.Value } : null;
        }

        /// <summary>
        /// Returns the first key whose text parses as a date; unparseable values fall through to
        /// the next key.
        /// </summary>
        private static DateTime? GetVolantaDate(JObject obj, params string[] keys)
        {
            foreach (var key in keys)
            {
                var parsed = ParseVolantaDate(GetVolantaString(obj, key));
                if (parsed.HasValue) return parsed;
            }
            return null;
        }

        /// <summary>
        /// Checks preferred timestamp keys first, which may also resolve as nested or folded paths.
        /// After that, it scans top-level scalar properties whose name contains time or date, in
        /// document order.
        /// </summary>
        private static DateTime? FindAnyTopLevelVolantaDate(JObject flight)
        {
            var preferred = new[]
            {
                "pushback.time",
                "arrival.time",
                "creation.time",
                "created.time",
                "completed.time",
                "departure.time",
                "date.created",
                "on.blocks.time",
                "out.time",
                "in.time"
            };

            var parsed = GetVolantaDate(flight, preferred);
            if (parsed.HasValue) return parsed;

            foreach (var prop in flight.Properties())
            {
                var name = prop.Name ?? "";
                if ((name.Contains("time", StringComparison.OrdinalIgnoreCase) ||
                     name.Contains("date", StringComparison.OrdinalIgnoreCase)) &&
                    prop.Value != null &&
                    prop.Value.Type != JTokenType.Null &&
                    prop.Value.Type != JTokenType.Array &&
                    prop.Value.Type != JTokenType.Object)
                {
                    var value = ParseVolantaDate(prop.Value.ToString());
                    if (value.HasValue) return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Tries an offset-aware parse, then ISO-like exact formats, then a general parse, all in
        /// invariant culture. Text without an offset is assumed to be UTC, and text with one is
        /// converted, so 10:00+02:00 yields 08:00 UTC. The result always has Kind Utc.
        /// </summary>
        private static DateTime? ParseVolantaDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Removes surrounding double quotes, which compact JSON rendering adds around
            // non-string tokens such as parsed dates.
            var cleaned = value.Trim().Trim('"');
            if (DateTimeOffset.TryParse(cleaned, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var offset))
            {
                return offset.UtcDateTime;
            }

            var formats = new[]
            {
                "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
                "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF",
                "yyyy-MM-dd'T'HH:mm:ssK",
                "yyyy-MM-dd'T'HH:mm:ss",
                "yyyy-MM-dd HH:mm:ss.FFFFFFF",
                "yyyy-MM-dd HH:mm:ss"
            };

            if (DateTime.TryParseExact(cleaned, formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var exact))
            {
                // SpecifyKind marks the value as UTC without shifting it, in line with
                // AssumeUniversal.
                return exact.Kind == DateTimeKind.Utc ? exact : DateTime.SpecifyKind(exact, DateTimeKind.Utc);
            }

            if (DateTime.TryParse(cleaned, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            {
                return parsed.Kind == DateTimeKind.Utc ? parsed : DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }

            return null;
        }

        /// <summary>
        /// Delegates entirely to TryParseVolantaDms, so degrees holds whatever that method
        /// produces.
        /// </summary>
        private static bool TryParseVolantaCoordinate(string value, out double degrees)
        {
            return TryParseVolantaDms(value, out degrees);
        }
    }
}
