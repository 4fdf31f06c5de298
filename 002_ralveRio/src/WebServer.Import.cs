/*
 * Reads, queries and filters airspace GeoJSON. Cached encrypted packs are streamed one feature at
 * a time by ScanEncryptedAirspacePack. ScanReadyAirspacePacks wraps that scan and drops features
 * with the same ShouldSuppressAirspaceFeature rule that FilterAirspacePack applies when rewriting
 * a downloaded file. GetAirspaceAlertCandidates keeps those results in a short-lived static cache
 * of features near a requested area, keyed by a stamp of the pack files; the point-in-polygon
 * tests and altitude-limit parsing then work on those features. Query samples are bucketed into
 * whole-degree grid cells, and ValidateAirspaceDownloadLightweight checks a downloaded file's head
 * and tail without parsing it.
 */
using DiscordRPC;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ralveRio
{
    partial class WebServer
    {
        #region Airspace bundle

        /// <summary>
        /// Returns the bounding box that encloses all of the given airspace samples.
        /// </summary>
        private static AirspaceQueryBounds GetAirspaceSampleBounds(List<AirspaceQuerySample> samples)
        {
            // The list must not be empty, because LINQ Min and Max throw InvalidOperationException
            // on an empty sequence.
            return new AirspaceQueryBounds(
                samples.Min(sample => sample.Longitude),
                samples.Min(sample => sample.Latitude),
                samples.Max(sample => sample.Longitude),
                samples.Max(sample => sample.Latitude));
        }
        /// <summary>
        /// Buckets samples into one-degree cells so that a bounds query only visits the cells it
        /// overlaps instead of every sample.
        /// </summary>
        private static Dictionary<(int, int), List<AirspaceQuerySample>> BuildAirspaceSampleGrid(List<AirspaceQuerySample> samples)
        {
            var grid = new Dictionary<(int, int), List<AirspaceQuerySample>>();
            foreach (var sample in samples)
            {
                // Math.Floor rather than a plain cast keeps negative coordinates in the right
                // cell: longitude -0.5 goes to column -1, not 0, so cells never straddle the
                // meridian or equator.
                var cell = ((int)Math.Floor(sample.Longitude), (int)Math.Floor(sample.Latitude));
                if (!grid.TryGetValue(cell, out var cellSamples))
                {
                    cellSamples = new List<AirspaceQuerySample>();
                    grid[cell] = cellSamples;
                }
                cellSamples.Add(sample);
            }
            return grid;
        }
        /// <summary>
        /// Returns the samples in every grid cell touched by the bounds, using the same floor-based
        /// indexing as BuildAirspaceSampleGrid; samples in touched cells but outside the exact
        /// bounds are still returned.
        /// </summary>
        private static IEnumerable<AirspaceQuerySample> GetAirspaceSamplesForBounds(
            List<AirspaceQuerySample> allSamples,
            Dictionary<(int, int), List<AirspaceQuerySample>> grid,
            AirspaceQueryBounds bounds)
        {
            // Example: bounds with longitude 10.2 to 12.7 and latitude 50.1 to 50.9 give columns
            // 10 to 12 and row 50, so three cells are looked up.
            int colMin = (int)Math.Floor(bounds.MinLongitude);
            int colMax = (int)Math.Floor(bounds.MaxLongitude);
            int rowMin = (int)Math.Floor(bounds.MinLatitude);
            int rowMax = (int)Math.Floor(bounds.MaxLatitude);

            // The cast to long happens before the multiply, so a world-sized box (361 by 181
            // cells) cannot overflow int while it is being counted.
            long tileCount = (long)(colMax - colMin + 1) * (rowMax - rowMin + 1);
            // Beyond 10000 cells, walking the grid would cost more than returning the whole list,
            // so the full sample list is returned unchanged.
            if (tileCount > 10000)
            {
                // Very large bounds — use all samples
                return allSamples;
            }

            // Each sample sits in exactly one cell and each cell is visited once, so the result
            // holds no duplicates.
            var results = new List<AirspaceQuerySample>();
            for (int col = colMin; col <= colMax; col++)
            {
                for (int row = rowMin; row <= rowMax; row++)
                {
                    if (grid.TryGetValue((col, row), out var cellSamples))
                        results.AddRange(cellSamples);
                }
            }
            return results;
        }

        /// <summary>
        /// Visits every feature of every pack whose cache is usable, skipping suppressed types, so
        /// the callers see the same view of the data that FilterAirspacePack would write.
        /// </summary>
        private static void ScanReadyAirspacePacks(Action<JObject> visitFeature)
        {
            foreach (var pack in AirspacePacks)
            {
                if (!IsAirspacePackCacheUsable(pack.Id)) continue;

                // A fresh tally is made for each pack, because ShouldSuppressAirspaceFeature needs
                // one to count into; the counts are not reported from this path.
                var suppression = new AirspacePackFilterResult();
                ScanEncryptedAirspacePack(GetAirspacePackCachePath(pack.Id), feature =>
                {
                    if (ShouldSuppressAirspaceFeature(feature, suppression)) return;
                    visitFeature(feature);
                });
            }
        }

        /// <summary>
        /// Returns the features whose bounds intersect a padded box around the request, reusing the
        /// last scan while it is under three minutes old, the pack files are unchanged, and the
        /// request lies wholly inside the box that was cached.
        /// </summary>
        private static List<JObject> GetAirspaceAlertCandidates(AirspaceQueryBounds requestedBounds)
        {
            var stamp = GetAirspaceQueryCacheStamp();
            // The padding of 1.5 degrees on each side, clamped to valid coordinates, lets small
            // moves of the request reuse the cache. Example: longitude 10 to 11 is cached as 8.5
            // to 12.5.
            var cacheBroad = new AirspaceQueryBounds(
                Math.Max(-180, requestedBounds.MinLongitude - 1.5),
                Math.Max(-90, requestedBounds.MinLatitude - 1.5),
                Math.Min(180, requestedBounds.MaxLongitude + 1.5),
                Math.Min(90, requestedBounds.MaxLatitude + 1.5));
            // All three conditions must hold; a newer pack file, an expired timer or a request
            // reaching past the cached box forces a full rescan.
            if (DateTime.UtcNow < _airspaceAlertCandidatesExpiresUtc
                && string.Equals(stamp, _airspaceAlertCandidateCacheStamp, StringComparison.Ordinal)
                && requestedBounds.MinLongitude >= _airspaceAlertCandidateBounds.MinLongitude
                && requestedBounds.MaxLongitude <= _airspaceAlertCandidateBounds.MaxLongitude
                && requestedBounds.MinLatitude >= _airspaceAlertCandidateBounds.MinLatitude
                && requestedBounds.MaxLatitude <= _airspaceAlertCandidateBounds.MaxLatitude)
            {
                return _airspaceAlertCandidates!;
            }

            // The filter lambda below reads the local box, so the cached box field stays matched
            // to the cached list until the scan has finished.
            var candidates = new List<JObject>();
            ScanReadyAirspacePacks(feature =>
            {
                if (TryGetAirspaceFeatureBounds(feature, out var featureBounds)
                    && cacheBroad.Intersects(featureBounds))
                {
                    // A deep copy is kept, so the cached list does not share token objects with
                    // the feature handed to the visitor.
                    candidates.Add((JObject)feature.DeepClone());
                }
            });
            // The list, the box, the stamp and the expiry are written together after the scan, and
            // are checked together on the next call.
            _airspaceAlertCandidates = candidates;
            _airspaceAlertCandidateBounds = cacheBroad;
            _airspaceAlertCandidateCacheStamp = stamp;
            _airspaceAlertCandidatesExpiresUtc = DateTime.UtcNow.AddMinutes(3);
            return _airspaceAlertCandidates;
        }

        /// <summary>
        /// Builds a string from each pack id with its cache file's length and last-write ticks, so
        /// that any rewrite of a pack changes the stamp and invalidates the candidate cache.
        /// </summary>
        private static string GetAirspaceQueryCacheStamp()
        {
            var stamp = new StringBuilder();
            foreach (var pack in AirspacePacks)
            {
                var path = GetAirspacePackCachePath(pack.Id);
                try
                {
                    var file = new System.IO.FileInfo(path);
                    // Missing files add nothing to the stamp, so a pack that appears or disappears
                    // also changes it.
                    if (file.Exists) stamp.Append(pack.Id).Append(':').Append(file.Length).Append(':').Append(file.LastWriteTimeUtc.Ticks).Append('|');
                }
                catch
                {
                    // Cache pack unavailable
                }
            }
            return stamp.ToString();
        }

        /// <summary>
        /// Decrypts a pack as a stream and calls visitFeature for each object in the root
        /// "features" array, so the whole pack is never held in memory at once.
        /// </summary>
        private static void ScanEncryptedAirspacePack(string path, Action<JObject> visitFeature)
        {
            using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
            var header = new byte[9];
            fileStream.ReadExactly(header);
            if (Encoding.ASCII.GetString(header, 0, 8) != "LANRONOR" || header[8] != 1)
                throw new InvalidDataException("Encrypted airspace cache header was invalid.");
            // The 16 bytes after the 9-byte header are the IV, so the ciphertext starts at byte
            // 25.
            var iv = new byte[16];
            fileStream.ReadExactly(iv);

            // .NET Aes defaults to CBC mode with PKCS7 padding, so the file must have been written
            // with the same mode, key and IV.
            using var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(Program.AesCode);
            aes.IV = iv;
            using var decryptor = aes.CreateDecryptor();
            using var cryptoStream = new CryptoStream(fileStream, decryptor, CryptoStreamMode.Read);
            using var textReader = new StreamReader(cryptoStream, Encoding.UTF8, true, 64 * 1024);
            using var jsonReader = new JsonTextReader(textReader)
            {
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Double
            };

            // The decrypted text must start with a JSON object; anything else throws
            // InvalidDataException before any feature is visited.
            if (!jsonReader.Read() || jsonReader.TokenType != JsonToken.StartObject)
                throw new InvalidDataException("Airspace pack root was not a JSON object.");

            while (jsonReader.Read())
            {
                if (jsonReader.TokenType == JsonToken.EndObject) return;
                if (jsonReader.TokenType != JsonToken.PropertyName)
                    throw new InvalidDataException("Airspace pack contained an unexpected root token.");

                // Root properties are walked in order, and only one named "features", in any
                // letter case, is read; the values of all others are skipped whole.
                var propertyName = Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture) ?? "";
                if (!jsonReader.Read()) throw new InvalidDataException("Airspace pack property had no value.");
                // After the Read above, the reader sits on the property's value, so Skip moves
                // past that whole value, however deeply nested.
                if (!propertyName.Equals("features", StringComparison.OrdinalIgnoreCase))
                {
                    jsonReader.Skip();
                    continue;
                }
                if (jsonReader.TokenType != JsonToken.StartArray)
                    throw new InvalidDataException("Airspace pack features value was not an array.");

                // JToken.Load takes in one array element and leaves the reader on its last token,
                // so the next Read moves to the following element; elements that are not objects
                // are ignored.
                while (jsonReader.Read() && jsonReader.TokenType != JsonToken.EndArray)
                {
                    if (JToken.Load(jsonReader) is JObject feature) visitFeature(feature);
                }
            }
        }

        /// <summary>
        /// Only Polygon and MultiPolygon geometries can contain a point; any other type, or a
        /// missing coordinates array, gives false.
        /// </summary>
        private static bool IsPointInsideAirspace(JObject feature, double longitude, double latitude)
        {
            var geometry = feature["geometry"] as JObject;
            var type = geometry?.Value<string>("type") ?? "";
            // The type defaults to an empty string, so a geometry without a type falls through
            // both checks and returns false.
            if (geometry?["coordinates"] is not JArray coordinates) return false;

            if (type.Equals("Polygon", StringComparison.OrdinalIgnoreCase)) return IsPointInsidePolygon(coordinates, longitude, latitude);
            return type.Equals("MultiPolygon", StringComparison.OrdinalIgnoreCase)
                && coordinates.OfType<JArray>().Any(polygon => IsPointInsidePolygon(polygon, longitude, latitude));
        }

        /// <summary>
        /// Follows GeoJSON polygon layout: ring 0 is the outer boundary and any later rings are
        /// holes, so a point inside a hole counts as outside.
        /// </summary>
        private static bool IsPointInsidePolygon(JArray polygon, double longitude, double latitude)
        {
            if (polygon.Count == 0 || polygon[0] is not JArray outer || !IsPointInsideRing(outer, longitude, latitude)) return false;
            // Holes are tested only after the outer ring has matched, which the early return above
            // guarantees.
            for (var holeIndex = 1; holeIndex < polygon.Count; holeIndex++)
            {
                if (polygon[holeIndex] is JArray hole && IsPointInsideRing(hole, longitude, latitude)) return false;
            }
            return true;
        }

        /// <summary>
        /// Even-odd ray casting: a ray cast east from the point toggles inside at every edge it
        /// crosses, so an odd number of crossings means inside.
        /// </summary>
        private static bool IsPointInsideRing(JArray ring, double longitude, double latitude)
        {
            var inside = false;
            // j trails i by one vertex and starts at the last vertex, so the closing edge from the
            // last point back to the first is also tested.
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                if (!TryReadCoordinate(ring[i], out var xi, out var yi)
                    || !TryReadCoordinate(ring[j], out var xj, out var yj)) continue;
                // The edge must straddle the point's latitude, which also guarantees yj is not
                // equal to yi, so the division is safe. Example: square (0,0) to (10,10), point
                // (5,5): only the edge at x=10 lies east of it, one crossing, inside.
                if ((yi > latitude) != (yj > latitude)
                    && longitude < (xj - xi) * (latitude - yi) / (yj - yi) + xi)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Reads the lower and upper limits from the first matching property names and returns them
        /// in feet, with a default of 0 below and 10000 above when absent.
        /// </summary>
        private static void GetAirspaceFeatureLimits(JObject feature, out double lowerFeet, out double upperFeet)
        {
            var properties = feature["properties"] as JObject ?? new JObject();
            var lowerRaw = GetFirstProperty(properties, "lowerLimit", "lower_limit", "lower", "lower_alt", "lowerAlt", "lowerAltitude", "base", "floor", "bottom");
            var upperRaw = GetFirstProperty(properties, "upperLimit", "upper_limit", "upper", "upper_alt", "upperAlt", "upperAltitude", "top", "ceiling");
            // The lower limit is clamped to at least 0 after rounding, so negative values become
            // 0.
            lowerFeet = Math.Max(0, Math.Round(ParseAirspaceLimitFeet(lowerRaw, 0)));
            // The upper limit is forced at least 100 ft above the lower one. Example: lower "FL95"
            // gives 9500 and upper "2000" gives max(9600, 2000) = 9600.
            upperFeet = Math.Max(lowerFeet + 100, Math.Round(ParseAirspaceLimitFeet(upperRaw, 10000)));
        }

        /// <summary>
        /// Names are tried in order and matched ignoring case; the first one whose value is not
        /// null or undefined wins, so a null "lowerLimit" falls through to "lower_limit".
        /// </summary>
        private static JToken? GetFirstProperty(JObject properties, params string[] names)
        {
            foreach (var name in names)
            {
                var property = properties.Properties().FirstOrDefault(candidate => candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                // Each name scans all the properties again, which is linear in the property count
                // for every name tried.
                if (property != null && property.Value.Type is not JTokenType.Null and not JTokenType.Undefined) return property.Value;
            }
            return null;
        }

        /// <summary>
        /// Converts a limit given as a number, a string or an object to feet. Plain numbers are
        /// taken as feet, and unparseable input returns the fallback.
        /// </summary>
        private static double ParseAirspaceLimitFeet(JToken? limit, double fallback)
        {
            if (limit == null) return fallback;
            if (limit.Type is JTokenType.Integer or JTokenType.Float) return limit.Value<double>();
            if (limit.Type == JTokenType.String)
            {
                var value = limit.Value<string>()?.Trim() ?? "";
                // Only whole-string matches count, so "SFC" gives 0 but "1000 AGL" falls through
                // to the number parse below and gives 1000.
                if (Regex.IsMatch(value, "^(SFC|SURFACE|GND|GROUND|AGL)$", RegexOptions.IgnoreCase)) return 0;
                if (Regex.IsMatch(value, "^(UNL|UNLIMITED)$", RegexOptions.IgnoreCase)) return 60000;
                // Flight levels are checked before metres and plain numbers. Example: "FL 245"
                // gives 24500, and "FL245 (7500M)" also gives 24500.
                var flMatch = Regex.Match(value, @"FL\s*(\d+)", RegexOptions.IgnoreCase);
                if (flMatch.Success) return double.Parse(flMatch.Groups[1].Value, CultureInfo.InvariantCulture) * 100;
                // Example: "1500 M" gives 1500 × 3.28084 ≈ 4921.26 ft.
                var metricMatch = Regex.Match(value, @"(-?\d+(?:\.\d+)?)\s*(M|METRE|METRES|METER|METERS)\b", RegexOptions.IgnoreCase);
                if (metricMatch.Success) return double.Parse(metricMatch.Groups[1].Value, CultureInfo.InvariantCulture) * 3.28084;
                // The first number found anywhere in the string is used as feet, so "3500 ft MSL"
                // gives 3500.
                var numberMatch = Regex.Match(value, @"-?\d+(?:\.\d+)?");
                return numberMatch.Success ? double.Parse(numberMatch.Value, CultureInfo.InvariantCulture) : fallback;
            }
            // Object limits pair a value with a unit and a reference datum; arrays and other token
            // types return the fallback.
            if (limit is not JObject obj) return fallback;
            var number = GetFirstProperty(obj, "value", "altitude", "alt", "flightLevel", "fl", "height", "feet", "ft");
            var unit = GetFirstProperty(obj, "unit", "units", "uom");
            var reference = GetFirstProperty(obj, "referenceDatum", "reference", "datum", "referenceDatumType")?.ToString().Trim() ?? "";
            // A surface reference returns 0 whatever the value is, so a value given above ground
            // level is treated as ground level here.
            if (Regex.IsMatch(reference, "^(SFC|SURFACE|GND|GROUND|AGL|0)$", RegexOptions.IgnoreCase)) return 0;
            // A string value is sent back through the string rules above, so its own text such as
            // "FL100" decides the unit and any unit property is ignored.
            if (number?.Type == JTokenType.String) return ParseAirspaceLimitFeet(number, fallback);
            if (number == null || !double.TryParse(number.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return fallback;
            var unitText = unit?.ToString().Trim().ToUpperInvariant() ?? "";
            // Flight-level units multiply by 100; the single-character codes "F" and "6" are
            // handled the same way, as is an isFlightLevel flag set to true.
            if (unitText.Contains("FL") || unitText.Contains("FLIGHT") || unitText == "F" || unitText == "6" || obj.Value<bool?>("isFlightLevel") == true) return parsed * 100;
            if (unitText.Contains("METER") || unitText.Contains("METRE") || unitText == "M" || unitText == "2") return parsed * 3.28084;
            return parsed;
        }
        /// <summary>
        /// Streams the input GeoJSON to the output file, copying root properties as they are and
        /// writing only the features that are not suppressed, and returns the tally of totals and
        /// removals.
        /// </summary>
        private static AirspacePackFilterResult FilterAirspacePack(string inputPath, string outputPath)
        {
            var result = new AirspacePackFilterResult();
            using var inputStream = new StreamReader(inputPath, Encoding.UTF8, true, 64 * 1024);
            using var jsonReader = new JsonTextReader(inputStream)
            {
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Double
            };
            using var outputStream = new StreamWriter(outputPath, false, new UTF8Encoding(false), 64 * 1024);
            using var jsonWriter = new JsonTextWriter(outputStream)
            {
                Formatting = Formatting.None
            };

            if (!jsonReader.Read() || jsonReader.TokenType != JsonToken.StartObject)
                throw new InvalidDataException("Airspace pack root was not a JSON object.");

            jsonWriter.WriteStartObject();
            var foundFeatures = false;
            while (jsonReader.Read())
            {
                if (jsonReader.TokenType == JsonToken.EndObject) break;
                if (jsonReader.TokenType != JsonToken.PropertyName)
                    throw new InvalidDataException("Airspace pack contained an unexpected root token.");

                var propertyName = Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture) ?? "";
                // The property name is written before its value is checked, so the output keeps
                // the input's root property order.
                jsonWriter.WritePropertyName(propertyName);
                if (!jsonReader.Read()) throw new InvalidDataException($"Airspace pack property '{propertyName}' had no value.");

                // The match on "features" ignores case, as in ScanEncryptedAirspacePack, and the
                // name is written back in its original case.
                if (propertyName.Equals("features", StringComparison.OrdinalIgnoreCase))
                {
                    foundFeatures = true;
                    if (jsonReader.TokenType != JsonToken.StartArray)
                        throw new InvalidDataException("Airspace pack features value was not an array.");
                    jsonWriter.WriteStartArray();
                    while (jsonReader.Read() && jsonReader.TokenType != JsonToken.EndArray)
                    {
                        var feature = JToken.Load(jsonReader);
                        // Every array element is counted, including elements that are not objects;
                        // those are always copied because they cannot be suppressed.
                        result.TotalFeatures++;
                        if (feature is not JObject featureObject || !ShouldSuppressAirspaceFeature(featureObject, result))
                        {
                            feature.WriteTo(jsonWriter);
                        }
                    }
                    jsonWriter.WriteEndArray();
                }
                else
                {
                    // Copies the whole current value, including nested children, so unknown root
                    // properties pass through unchanged.
                    jsonWriter.WriteToken(jsonReader, writeChildren: true);
                }
            }

            // This is checked after the copy loop, so a file without features throws only once it
            // has been read to the end of its root object.
            if (!foundFeatures)
                throw new InvalidDataException("Airspace pack did not contain a features array.");

            jsonWriter.WriteEndObject();
            // Flushing both the JSON writer and the stream writer makes sure the file is complete
            // before the result is returned.
            jsonWriter.Flush();
            outputStream.Flush();
            return result;
        }

        /// <summary>
        /// Suppresses FIR features, FIS sector features and United States class E features, and
        /// counts each removal in the given result.
        /// </summary>
        private static bool ShouldSuppressAirspaceFeature(JObject feature, AirspacePackFilterResult result)
        {
            var properties = feature["properties"] as JObject;
            if (properties == null) return false;

            // The type may be numeric or text; text is upper-cased and each run of other
            // characters becomes one underscore. Example: "Flight Information Region (FIR)"
            // becomes FLIGHT_INFORMATION_REGION_FIR.
            var typeRaw = Convert.ToString(ReadFirstAirspaceProperty(properties, "type", "TYPE", "airspaceType", "airspace_type", "category"), CultureInfo.InvariantCulture)?.Trim() ?? "";
            var typeIsInteger = int.TryParse(typeRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var typeNumber);
            // Trim removes the underscores left at the ends by leading or trailing punctuation,
            // such as a closing bracket.
            var normalizedType = Regex.Replace(typeRaw.ToUpperInvariant(), "[^A-Z0-9]+", "_").Trim('_');
            bool isFir = (typeIsInteger && typeNumber == 10) || normalizedType == "FIR" || normalizedType == "FLIGHT_INFORMATION_REGION_FIR";
            bool isFisSector = (typeIsInteger && typeNumber == 33) || normalizedType == "FIS" || normalizedType == "FIS_SECTOR";

            var country = Convert.ToString(ReadFirstAirspaceProperty(properties, "country", "countryCode", "country_code", "isoCountry", "iso_country"), CultureInfo.InvariantCulture)?.Trim().ToUpperInvariant() ?? "";
            var icaoClassRaw = Convert.ToString(ReadFirstAirspaceProperty(properties, "icaoClass", "ICAOClass", "icao_class", "class", "Class"), CultureInfo.InvariantCulture)?.Trim() ?? "";
            // Class E is matched either as the letter E or as the integer 4.
            bool isClassE = icaoClassRaw.Equals("E", StringComparison.OrdinalIgnoreCase)
                || (int.TryParse(icaoClassRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var classNumber) && classNumber == 4);
            bool isUsClassE = (country == "US" || country == "USA") && isClassE;

            // Features without properties, or matching none of the three groups, are kept and
            // leave the counts unchanged.
            if (!isFir && !isFisSector && !isUsClassE) return false;

            // RemovedFeatures counts each feature once, while the group counters can each rise for
            // the same feature if it matches more than one group.
            result.RemovedFeatures++;
            if (isUsClassE) result.RemovedUsClassE++;
            if (isFir) result.RemovedFir++;
            if (isFisSector) result.RemovedFis++;
            return true;
        }

        /// <summary>
        /// Same lookup as GetFirstProperty, but only explicit nulls are skipped, so an undefined
        /// value can still be returned here.
        /// </summary>
        private static JToken? ReadFirstAirspaceProperty(JObject properties, params string[] names)
        {
            foreach (var name in names)
            {
                var property = properties.Properties().FirstOrDefault(candidate => candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (property != null && property.Value.Type != JTokenType.Null) return property.Value;
            }
            return null;
        }

        /// <summary>
        /// Lightweight validation that does not read the full JSON file onto the heap.
        /// </summary>
        private static void ValidateAirspaceDownloadLightweight(string path)
        {
            // Refresh makes the length and existence reflect the file as it is now on disk.
            var info = new System.IO.FileInfo(path);
            info.Refresh();
            if (!info.Exists)
                throw new InvalidDataException("Downloaded airspace file does not exist.");
            // Files under 100 bytes are rejected before any reading is done.
            if (info.Length < 100)
                throw new InvalidDataException($"Downloaded airspace file is unexpectedly small ({info.Length:N0} bytes).");

            AirspaceLog($"Lightweight validation: inspecting first 64 KiB and final non-whitespace byte. File bytes={info.Length:N0}");

            // Reads at most the first 64 KiB; Read may return fewer bytes than asked, so the loop
            // continues until the buffer is full or the end of the file is reached.
            var buffer = new byte[Math.Min(64 * 1024, info.Length)];
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan))
            {
                int read = 0;
                while (read < buffer.Length)
                {
                    var n = fs.Read(buffer, read, buffer.Length - read);
                    if (n <= 0) break;
                    read += n;
                }

                if (read <= 0)
                    throw new InvalidDataException("Downloaded airspace file could not be read.");

                // This is a text search, not a parse: both quoted markers only have to appear
                // somewhere in the head, in any letter case.
                var head = System.Text.Encoding.UTF8.GetString(buffer, 0, read);
                if (!head.Contains("\"FeatureCollection\"", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Downloaded airspace file does not appear to be a GeoJSON FeatureCollection.");
                if (!head.Contains("\"features\"", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Downloaded airspace file does not appear to contain a features array.");
            }

            // Scans backward one byte at a time from the end, skipping whitespace, so a truncated
            // download is caught without reading the middle of the file.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.RandomAccess))
            {
                long pos = fs.Length - 1;
                bool foundNonWhitespace = false;
                // Example: a file ending "]}\r\n" skips the newline and carriage return, then
                // finds '}' and passes.
                while (pos >= 0)
                {
                    fs.Position = pos;
                    var b = fs.ReadByte();
                    if (b < 0) break;
                    var ch = (char)b;
                    if (!char.IsWhiteSpace(ch))
                    {
                        foundNonWhitespace = true;
                        // Any other final byte, such as ']' or ',' from a cut-off transfer, throws
                        // with that byte shown in hex.
                        if (ch != '}')
                            throw new InvalidDataException($"Downloaded airspace GeoJSON appears incomplete; final non-whitespace byte was 0x{b:X2} ('{ch}') instead of '}}'.");
                        break;
                    }
                    pos--;
                }

                if (!foundNonWhitespace)
                    throw new InvalidDataException("Downloaded airspace GeoJSON contained no meaningful data.");
            }

            AirspaceLog($"Lightweight validation passed. FeatureCollection/features markers found and file terminates with '}}'. Bytes={info.Length:N0}");
        }

        #endregion
    }
}
