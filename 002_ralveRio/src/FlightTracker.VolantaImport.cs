/*
 * Turns exported flight archives into logbook entries and drives the live flight state machine.
 * The helper walkers flatten each flight's JSON into slash-joined paths. One walker keeps a single
 * display value per path; the other builds presence counts, types and up to three examples, which
 * SuggestVolantaField uses to rank candidate paths for each logbook field. ImportVolantaZip
 * converts each archive entry with a caller-supplied mapping under the shared _sync lock, drops
 * duplicates and writes the logbook back once. On the live side, StartNewFlight resets the static
 * tracking fields; each later snapshot goes through UpdateFlightLifecycle, which calls
 * ObserveTouchdown to record landings and refine them through ApplyTouchdownTelemetry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// Flattens one flight object into slash-joined paths for a preview. Scalar values go to
        /// fields. Each array of objects yields one representative item in arrays and an evenly
        /// sampled item list in arrayItems. Nested objects recurse with depth + 1.
        /// </summary>
        private static void CollectVolantaExampleValues(
            JObject obj,
            string parentPath,
            Dictionary<string, string> fields,
            Dictionary<string, Dictionary<string, string>> arrays,
            Dictionary<string, List<Dictionary<string, string>>> arrayItems,
            string landingArrayPath,
            JObject landingEvent,
            string routeArrayPath,
            int depth)
        {
            // A call with depth above 2 returns without reading anything. Starting at depth 0, the
            // scalar a/b/c is read, but an object at a/b/c contributes nothing.
            if (depth > 2)
            {
                return;
            }

            foreach (JProperty p in obj.Properties())
            {
                // Top-level properties use the bare name and nested ones are joined with '/', the
                // same separator ScoreVolantaName counts for its depth penalty.
                string path = string.IsNullOrWhiteSpace(parentPath) ? p.Name : parentPath + "/" + p.Name;

                if (p.Value is JObject childObject)
                {
                    CollectVolantaExampleValues(childObject, path, fields, arrays, arrayItems, landingArrayPath, landingEvent, routeArrayPath, depth + 1);
                    continue;
                }

                if (p.Value is JArray array)
                {
                    // Only object elements count, so an array of plain numbers or strings adds no
                    // entry anywhere and is not written to fields either.
                    List<JObject> objectItems = array.OfType<JObject>().ToList();
                    if (objectItems.Count > 0)
                    {
                        // Picks the representative item. The landing array uses the caller's
                        // chosen landing event, the route array uses its middle element (index 4
                        // of 9, or 5 of 10), and any other array uses its first element. Path
                        // matching ignores case.
                        JObject firstObject = string.Equals(path, landingArrayPath, StringComparison.OrdinalIgnoreCase) && landingEvent != null
                            ? landingEvent
                            : string.Equals(path, routeArrayPath, StringComparison.OrdinalIgnoreCase)
                                ? objectItems[objectItems.Count / 2]
                                : objectItems[0];
                        arrays[path] = firstObject.Properties()
                            .Where(x => x.Value is JValue)
                            .ToDictionary(x => x.Name, x => GetVolantaExampleValue(x.Value), StringComparer.OrdinalIgnoreCase);

                        // Samples up to 600 items evenly, both ends included. With 1000 items,
                        // index i maps to round(i * 999 / 599), giving 0, 2, 3, ... 999. With 600
                        // or fewer items, every index is taken once, and a single item always maps
                        // to index 0.
                        int previewItemCount = Math.Min(600, objectItems.Count);
                        IEnumerable<int> previewIndexes = Enumerable.Range(0, previewItemCount)
                            .Select(i => objectItems.Count == 1
                                ? 0
                                : (int)Math.Round(i * (objectItems.Count - 1d) / Math.Max(1, previewItemCount - 1)))
                            .Distinct();
                        arrayItems[path] = previewIndexes
                            .Select(index => objectItems[index].Properties()
                                .Where(x => x.Value is JValue)
                                .ToDictionary(x => x.Name, x => GetVolantaExampleValue(x.Value), StringComparer.OrdinalIgnoreCase))
                            .ToList();
                    }

                    continue;
                }

                // Scalars, including JSON nulls (which become ""), overwrite any earlier value
                // stored at the same path.
                fields[path] = GetVolantaExampleValue(p.Value);
            }
        }

        /// <summary>
        /// Turns a token into trimmed display text. Null or missing becomes "", strings are taken
        /// unquoted, and other values use compact JSON text, so true stays true and 1.5 stays 1.5.
        /// </summary>
        private static string GetVolantaExampleValue(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return "";
            }

            string value = token.Type == JTokenType.String
                ? token.Value<string>() ?? ""
                : token.ToString(Formatting.None);

            return value.Trim();
        }

        /// <summary>
        /// Looks up which path the mapping assigned to a logbook key and reads that path from the
        /// flight. A key with no mapping yields "".
        /// </summary>
        private static string GetSuggestedMappedString(
            JObject flight,
            IReadOnlyDictionary<string, string> suggested,
            string key)
        {
            return suggested.TryGetValue(key, out string mapped)
                ? GetMappedVolantaString(flight, mapped)
                : "";
        }

        /// <summary>
        /// Date counterpart of the string lookup; an unmapped key hands "" to
        /// ParseMappedVolantaDate.
        /// </summary>
        private static DateTime? GetSuggestedMappedDate(
            JObject flight,
            IReadOnlyDictionary<string, string> suggested,
            string key)
        {
            return ParseMappedVolantaDate(GetSuggestedMappedString(flight, suggested, key));
        }

        /// <summary>
        /// Gathers statistics for mapping suggestions. Further calls keep adding to the same
        /// accumulators, so Present becomes a count of the objects in which a path appeared.
        /// </summary>
        private static void CollectVolantaAnalysisFields(
            JObject obj,
            string parentPath,
            Dictionary<string, VolantaCandidateAccumulator> scalars,
            Dictionary<string, VolantaArrayAccumulator> arrays,
            int depth)
        {
            // Uses the same depth limit as the preview walker, so both see the same set of paths.
            if (depth > 2)
            {
                return;
            }

            foreach (JProperty p in obj.Properties())
            {
                string path = string.IsNullOrWhiteSpace(parentPath) ? p.Name : parentPath + "/" + p.Name;

                if (p.Value is JObject childObject)
                {
                    CollectVolantaAnalysisFields(childObject, path, scalars, arrays, depth + 1);
                    continue;
                }

                if (p.Value is JArray array)
                {
                    // Only the first 40 object items are inspected, which bounds the cost of long
                    // arrays; field names that appear only in later items are never seen.
                    List<JObject> objectItems = array.OfType<JObject>().Take(40).ToList();
                    if (objectItems.Count == 0)
                    {
                        continue;
                    }

                    if (!arrays.TryGetValue(path, out VolantaArrayAccumulator arrayInfo))
                    {
                        arrayInfo = new VolantaArrayAccumulator(path);
                        arrays[path] = arrayInfo;
                    }

                    // Counted once per array occurrence, not once per item.
                    arrayInfo.Present++;
                    // Collects the names seen in any inspected item, so a field's Present rises
                    // once per array even if all 40 items carry it. Compared with the array's own
                    // Present, this gives the share of arrays that contain the field.
                    HashSet<string> fieldsInArray = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (JObject item in objectItems)
                    {
                        foreach (JProperty itemProperty in item.Properties().Where(x => x.Value is JValue))
                        {
                            if (!arrayInfo.Fields.TryGetValue(itemProperty.Name, out VolantaCandidateAccumulator item_field))
                            {
                                item_field = new VolantaCandidateAccumulator(itemProperty.Name);
                                arrayInfo.Fields[itemProperty.Name] = item_field;
                            }

                            // Unlike Present, types, value observations and examples are fed by
                            // every item.
                            item_field.Types.Add(itemProperty.Value.Type);
                            item_field.ObserveValue(itemProperty.Value);
                            AddVolantaExample(item_field.Examples, itemProperty.Value);
                            fieldsInArray.Add(itemProperty.Name);
                        }
                    }

                    foreach (string fieldName in fieldsInArray)
                    {
                        arrayInfo.Fields[fieldName].Present++;
                    }

                    continue;
                }

                // Nulls are not counted as present and add no type or example, unlike the preview
                // walker, which stores them as "".
                if (p.Value.Type == JTokenType.Null)
                {
                    continue;
                }

                if (!scalars.TryGetValue(path, out VolantaCandidateAccumulator scalar))
                {
                    scalar = new VolantaCandidateAccumulator(path);
                    scalars[path] = scalar;
                }

                scalar.Present++;
                scalar.Types.Add(p.Value.Type);
                scalar.ObserveValue(p.Value);
                AddVolantaExample(scalar.Examples, p.Value);
            }
        }

        /// <summary>
        /// Keeps at most three distinct, non-blank examples. Once three are held, further tokens
        /// are ignored; a repeat of a held value uses no slot because the set removes duplicates.
        /// </summary>
        private static void AddVolantaExample(HashSet<string> examples, JToken token)
        {
            if (examples.Count >= 3 || token.Type == JTokenType.Null)
            {
                return;
            }

            string value = token.Type == JTokenType.String
                ? token.Value<string>() ?? ""
                : token.ToString(Formatting.None);
            value = value.Trim();
            // Long values are cut to 77 characters plus "...", so a stored example is never longer
            // than 80 characters.
            if (value.Length > 80)
            {
                value = value.Substring(0, 77) + "...";
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                examples.Add(value);
            }
        }

        /// <summary>
        /// Picks the candidate path that best matches a list of aliases given in priority order.
        /// Returns "" when no candidate scores at least 45.
        /// </summary>
        private static string SuggestVolantaField(
            IReadOnlyList<VolantaFieldCandidate> fields,
            IEnumerable<string> aliases,
            Func<string, bool> validator)
        {
            // Aliases that normalize to empty text are dropped so they cannot match anything.
            List<string> normalizedAliases = aliases
                .Select(NormalizeVolantaPropertyName)
                .Where(x => x.Length > 0)
                .ToList();
            string best = "";
            int bestScore = int.MinValue;

            foreach (VolantaFieldCandidate field in fields)
            {
                // A candidate whose examples all fail the validator is ruled out. A candidate with
                // no examples stays in but misses the validator bonus below.
                if (field.examples.Count > 0 && !field.examples.Any(validator))
                {
                    continue;
                }

                int score = 0;
                for (int i = 0; i < normalizedAliases.Count; i++)
                {
                    // Earlier aliases earn a larger bonus: with three aliases, a leaf match on the
                    // first scores 100 + 9 and on the third 100 + 3. A zero name score gets no
                    // bonus, and only the best alias counts, not the sum.
                    int nameScore = ScoreVolantaName(field.path, new[] { normalizedAliases[i] });
                    if (nameScore > 0)
                    {
                        nameScore += (normalizedAliases.Count - i) * 3;
                    }
                    score = Math.Max(score, nameScore);
                }

                // Adds a fifth of the confidence, plus 10 when every example passes the validator.
                // Example: a leaf match one level deep (100 - 12 = 88) on the first of two aliases
                // gives 94; confidence 50 lifts it to 104, and the validator bonus to 114.
                score += field.confidence / 5;
                if (field.examples.Count > 0 && field.examples.All(validator))
                {
                    score += 10;
                }

                // The comparison is strictly greater, so on a tie the earlier candidate in the
                // list is kept.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = field.path;
                }
            }

            // A contains-match two levels deep scores 55 - 24 = 31 plus at least 3, so it needs
            // confidence or the validator bonus to reach 45.
            return bestScore >= 45 ? best : "";
        }

        /// <summary>
        /// Scores how well a path fits any alias: 100 for an exact leaf match, 85 when the
        /// normalized path ends with the alias, and 55 when the path contains the alias or the
        /// alias contains the leaf. It then subtracts 12 per '/' and never returns less than 0.
        /// </summary>
        private static int ScoreVolantaName(string path, IEnumerable<string> aliases)
        {
            string normalizedPath = NormalizeVolantaPropertyName(path);
            // The leaf is the last segment of the raw path, normalized on its own, so for
            // aircraft/registration it is the normalized form of registration.
            string leaf = NormalizeVolantaPropertyName(path.Split('/').LastOrDefault() ?? path);
            int score = 0;
            foreach (string alias in aliases)
            {
                string normalizedAlias = NormalizeVolantaPropertyName(alias);
                if (leaf == normalizedAlias)
                {
                    score = Math.Max(score, 100);
                }
                else if (normalizedPath.EndsWith(normalizedAlias, StringComparison.OrdinalIgnoreCase))
                {
                    score = Math.Max(score, 85);
                }
                else if (normalizedPath.Contains(normalizedAlias, StringComparison.OrdinalIgnoreCase) ||
                         normalizedAlias.Contains(leaf, StringComparison.OrdinalIgnoreCase))
                {
                    score = Math.Max(score, 55);
                }
            }

            // Example: an exact leaf match at a/b/reg loses 24 and scores 76.
            int depthPenalty = path.Count(c => c == '/') * 12;
            return Math.Max(0, score - depthPenalty);
        }

        /// <summary>
        /// Uses the invariant culture, so a dot is the only decimal separator. "1,5" and thousands
        /// separators fail, while exponents such as "1e3" pass.
        /// </summary>
        private static bool IsNumericText(string value)
        {
            return double.TryParse(
                value,
                NumberStyles.Float | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out _
            );
        }

        /// <summary>
        /// Accepts true or false in any letter case, plus the digits "0" and "1", so a numeric
        /// field holding only zeros and ones also passes as boolean.
        /// </summary>
        private static bool IsBooleanText(string value)
        {
            return bool.TryParse(value, out _) || value == "0" || value == "1";
        }

        private static bool IsLikelyIcao(string value)
        {
            // Requires three or four ASCII letters or digits after trimming; null is treated as
            // empty and fails.
            return System.Text.RegularExpressions.Regex.IsMatch((value ?? "").Trim(), @"^[A-Za-z0-9]{3,4}$");
        }

        private static bool IsLatitudeText(string value)
        {
            // The text must first parse through TryParseVolantaCoordinate, and both bounds are
            // inclusive.
            return TryParseVolantaCoordinate(value, out double lat) && lat >= -90 && lat <= 90;
        }

        private static bool IsLongitudeText(string value)
        {
            return TryParseVolantaCoordinate(value, out double lon) && lon >= -180 && lon <= 180;
        }

        /// <summary>
        /// Imports flights from a Volanta export ZIP into the logbook.
        ///
        /// The existing logbook is backed up first. When the mapping asks for it, earlier Volanta imports
        /// are removed from the logbook before the new flights are added. Flights already present (by
        /// Volanta flight id or by signature) are counted as duplicates and skipped.
        /// </summary>
        public static LogbookImportResult ImportVolantaZip(byte[] zipBytes, string requestedJobId = null, VolantaImportMapping mapping = null)
        {
            // Checked before any progress job begins, so an empty upload leaves no job record.
            if (zipBytes == null || zipBytes.Length == 0)
            {
                throw new InvalidOperationException("empty_zip");
            }

            // This job id is used for every progress report and for the final complete or fail
            // call.
            string jobId = BeginLogbookImport("Volanta", requestedJobId);
            LogbookImportResult result = new LogbookImportResult { success = false, source = "Volanta" };
            try
            {
                // The whole import, including reading and converting every archive entry, runs
                // under _sync. Other code that takes the same lock waits until the logbook is
                // saved.
                lock (_sync)
                {
                    Directory.CreateDirectory(BaseFolder);
                    EnsureLogbookExists();

                    // Progress stays at 2-4 during setup, 5-95 while converting and 97 while
                    // saving. Completion is reported only after the lock is released.
                    UpdateLogbookImportProgress(jobId, "Backing up existing logbook", 2, 0, 0, result);
                    BackupLogbookBeforeVolantaImport();
                    UpdateLogbookImportProgress(jobId, "Reading existing logbook", 3, 0, 0, result);

                    List<LogbookEntry> entries = ReadLogbookEntries();
                    // Removal happens before the duplicate sets are built, so replaced flights are
                    // imported again rather than counted as duplicates. Entries whose notes carry
                    // no flight id stay.
                    if (mapping?.overwriteExistingVolantaImports == true)
                    {
                        result.removedExistingVolanta = entries.RemoveAll(entry =>
                            !string.IsNullOrWhiteSpace(ExtractImportNoteValue(entry.notes, "volantaFlightId:")));
                    }

                    HashSet<string> existingIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> existingSignatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Fills the known ids and signatures from the remaining entries. Blank values
                    // are left out, so empty notes never match each other.
                    foreach (LogbookEntry existing in entries)
                    {
                        string id = ExtractImportNoteValue(existing.notes, "volantaFlightId:");
                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            existingIds.Add(id);
                        }

                        string sig = BuildImportSignature(existing);
                        if (!string.IsNullOrWhiteSpace(sig))
                        {
                            existingSignatures.Add(sig);
                        }
                    }

                    // The next id is one past the highest numeric id, and ids that don't parse
                    // count as 0. Example: ids "00000000007" and "x1" give 8, written below as
                    // "00000000008"; an empty logbook starts at 1.
                    int nextLogbookId = entries.Select(x => int.TryParse(x.id, out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1;

                    using MemoryStream ms = new MemoryStream(zipBytes);
                    using ZipArchive archive = new ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read, false);
                    // Entries that IsPotentialVolantaFlightEntry rejects are not counted in any
                    // total.
                    List<ZipArchiveEntry> tripEntries = archive.Entries.Where(IsPotentialVolantaFlightEntry).ToList();
                    result.totalFlights = tripEntries.Count;
                    if (result.totalFlights == 0)
                    {
                        // Thrown inside the try, so the job is marked failed, the exception
                        // reaches the caller and nothing is written.
                        throw new InvalidOperationException("no_volanta_flights_found");
                    }

                    UpdateLogbookImportProgress(
                        jobId,
                        $"Preparing {result.totalFlights:N0} flights",
                        4,
                        0,
                        result.totalFlights,
                        result);

                    int processed = 0;
                    foreach (ZipArchiveEntry zipEntry in tripEntries)
                    {
                        try
                        {
                            // A null result counts as skipped, not as an error.
                            LogbookEntry entry = ConvertVolantaFlight(zipEntry, mapping);
                            if (entry == null)
                            {
                                result.skipped++;
                                continue;
                            }

                            string flightId = ExtractImportNoteValue(entry.notes, "volantaFlightId:");
                            string signature = BuildImportSignature(entry);
                            // Either a known flight id or a known signature marks the entry as a
                            // duplicate.
                            if ((!string.IsNullOrWhiteSpace(flightId) && existingIds.Contains(flightId)) ||
                                (!string.IsNullOrWhiteSpace(signature) && existingSignatures.Contains(signature)))
                            {
                                result.duplicates++;
                                continue;
                            }

                            // Ids are assigned only to accepted entries, so duplicates and
                            // failures leave no gaps in the numbering.
                            entry.id = nextLogbookId.ToString("D11", CultureInfo.InvariantCulture);
                            nextLogbookId++;
                            entries.Add(entry);
                            // Adding the new keys catches the same flight appearing twice within
                            // one archive.
                            if (!string.IsNullOrWhiteSpace(flightId)) existingIds.Add(flightId);
                            if (!string.IsNullOrWhiteSpace(signature)) existingSignatures.Add(signature);
                            result.imported++;
                        }
                        catch (Exception ex)
                        {
                            // One bad entry does not stop the import. It is counted as skipped,
                            // and only the first 10 messages are kept, each prefixed with the
                            // entry's file name.
                            result.skipped++;
                            if (result.errors.Count < 10)
                            {
                                result.errors.Add(Path.GetFileName(zipEntry.FullName) + ": " + ex.Message);
                            }
                        }
                        finally
                        {
                            processed++;
                            // Maps progress into 5-95. With 200 flights, after 50 the value is 5 +
                            // floor(0.25 * 90) = 27, and the last flight gives exactly 95.
                            // Math.Max(1, ...) guards against a zero total.
                            int percent = 5 + (int)Math.Floor((processed / (double)Math.Max(1, result.totalFlights)) * 90.0);
                            UpdateLogbookImportProgress(
                                jobId,
                                $"Processing flight {processed:N0} of {result.totalFlights:N0}",
                                Math.Min(percent, 95),
                                processed,
                                result.totalFlights,
                                result);
                        }
                    }

                    // The logbook is rewritten only when something changed; removing old imports
                    // counts even when nothing new was added. A run that found only duplicates
                    // still ends with success.
                    if (result.imported > 0 || result.removedExistingVolanta > 0)
                    {
                        UpdateLogbookImportProgress(jobId, "Saving logbook", 97, processed, result.totalFlights, result);
                        WriteLogbookJsonAtomically(JsonConvert.SerializeObject(entries, Formatting.Indented));
                    }
                    result.success = true;
                }

                // Reported after leaving the lock.
                CompleteLogbookImportProgress(jobId, result);
                return result;
            }
            catch (Exception ex)
            {
                FailLogbookImportProgress(jobId, ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Resets all per-flight static state and opens a new tracked flight from its first
        /// snapshot. UpdateFlightLifecycle does nothing until this has run, since it returns while
        /// there is no current flight.
        /// </summary>
        private static void StartNewFlight(FlightSnapshot snapshot)
        {
            // Clearing the pending touchdown and making this snapshot the previous one keeps
            // ObserveTouchdown from comparing against the last flight's data.
            _pendingTouchdown = null;
            _previousSnapshot = snapshot;
            WebServer.ResetLoadingStateForNewFlight();
            DeleteCurrentFlightStateFiles();
            _stationarySinceUtc = null;
            _belowOutSpeedSinceUtc = null;
            _belowInSpeedSinceUtc = null;
            _offCandidateSinceUtc = null;
            _onCandidateSinceUtc = null;

            string safeTitle = SanitizeIdPart(snapshot.Title ?? "unknown-aircraft");
            // The id is the snapshot's UTC time as yyyyMMdd_HHmmss, an underscore, then the
            // sanitized title; "unknown-aircraft" is used when the title is null.
            string flightId = $"{snapshot.Utc:yyyyMMdd_HHmmss}_{safeTitle}";
            // A flight first seen in the air starts in an airborne phase; otherwise it starts
            // parked and waits for Out.
            bool startedAirborne = IsPlausibleAirborneSnapshot(snapshot);

            _currentFlight = new TrackedFlight
            {
                Id = flightId,
                AircraftTitle = snapshot.Title,
                StartedUtc = snapshot.Utc.ToString("o"),
                StartedAirborne = startedAirborne,
                Status = startedAirborne ? "airborne" : "tracking",
                FlightPhase = startedAirborne ? GetAirborneFlightPhase(snapshot.VSFPM) : "parked"
            };

            if (startedAirborne)
            {
                // Out and Off share the first snapshot's time, and no departure position or
                // airport is recorded, because the ground part of the flight was never seen.
                string takeoffUtc = snapshot.Utc.ToString("o");
                _currentFlight.OutUtc = takeoffUtc;
                _currentFlight.OffUtc = takeoffUtc;
                _currentFlight.OutLatLon = null;
                _currentFlight.OutIcao = null;
                _currentFlight.Status = "airborne";
                _offCandidateSinceUtc = null;
                ClearRetainedPresenceFlightCore();
                Program.NotifySocialPresenceFlightStarted();
                // The sim was loaded mid-flight; populate the flight plan right away.
                TryPopulateExpectedSimBriefData();
            }
            // Cleared to DateTime.MinValue so timestamps from the previous flight do not carry
            // over.
            _lastPersistUtc = DateTime.MinValue;
            _lastSampleWrittenUtc = DateTime.MinValue;

            // The first snapshot becomes the first sample before the flight is saved.
            AddSample(snapshot);
            PersistCurrentFlight(finalWrite: false);
        }

        /// <summary>
        /// Advances the flight one snapshot at a time through Out, Off, On, In and Completed. Each
        /// step must hold its condition for a set time, measured with snapshot UTC times, and any
        /// snapshot that breaks the condition resets that step's timer.
        /// </summary>
        private static void UpdateFlightLifecycle(FlightSnapshot snapshot)
        {
            if (_currentFlight == null) return;

            bool onGround = snapshot.OnGround;

            // Out: on the ground and above 2 kt for 5 s. The recorded time is the snapshot that
            // completes the 5 s: moving from t=10 s sets Out at the first snapshot at or after
            // t=15 s.
            if (_currentFlight.OutUtc == null && onGround)
            {
                if (snapshot.GroundSpeedKt > 2)
                {
                    _belowOutSpeedSinceUtc ??= snapshot.Utc;
                    if ((snapshot.Utc - _belowOutSpeedSinceUtc.Value).TotalSeconds >= 5)
                    {
                        _currentFlight.OutUtc = snapshot.Utc.ToString("o");
                        _currentFlight.OutLatLon = new[] { snapshot.Latitude, snapshot.Longitude };
                        _currentFlight.OutIcao = null;
                        ClearRetainedPresenceFlightCore();
                        Program.NotifySocialPresenceFlightStarted();
                        UpdateCachedIcaosIfNeeded();
                    }
                }
                else
                {
                    _belowOutSpeedSinceUtc = null;
                }
            }

            // Off: plausibly airborne for 2 s. Unlike Out, the time is back-dated to the first
            // airborne snapshot, so candidates at t=100 s and t=102 s give Off at t=100 s.
            if (_currentFlight.OffUtc == null)
            {
                if (IsPlausibleAirborneSnapshot(snapshot))
                {
                    _offCandidateSinceUtc ??= snapshot.Utc;
                    if ((snapshot.Utc - _offCandidateSinceUtc.Value).TotalSeconds >= 2)
                    {
                        if (_currentFlight.OutUtc == null)
                        {
                            // A Save & Reload can restore the aircraft while it is still in the
                            // departure sequence. Keep that short ground/taxi history, but anchor Out and Off to
                            // the first sustained airborne snapshot instead of treating the entire taxi window
                            // as an already-airborne trip.
                            _currentFlight.StartedAirborne = true;
                            DateTime takeoffUtc = _offCandidateSinceUtc.Value;
                            string takeoffUtcText = takeoffUtc.ToString("o");
                            _currentFlight.OutUtc = takeoffUtcText;
                            _currentFlight.OffUtc = takeoffUtcText;
                            _currentFlight.OutLatLon = null;
                            _currentFlight.OutIcao = null;
                        }
                        else
                        {
                            _currentFlight.OffUtc = _offCandidateSinceUtc.Value.ToString("o");
                        }
                        _currentFlight.Status = "airborne";
                        _offCandidateSinceUtc = null;
                        // Runs on every detected takeoff.
                        TryPopulateExpectedSimBriefData();
                    }
                }
                else
                {
                    _offCandidateSinceUtc = null;
                }
            }

            // Touchdowns are checked on every snapshot, whatever the phase, so later air-to-ground
            // transitions after On are recorded as further landings.
            ObserveTouchdown(_currentFlight, snapshot);

            // On: on the ground for 3 s after Off, back-dated to first ground contact. Going back
            // into the air before 3 s restarts the wait.
            if (_currentFlight.OffUtc != null && _currentFlight.OnUtc == null)
            {
                if (onGround)
                {
                    _onCandidateSinceUtc ??= snapshot.Utc;
                    if ((snapshot.Utc - _onCandidateSinceUtc.Value).TotalSeconds >= 3)
                    {
                        _currentFlight.OnUtc = _onCandidateSinceUtc.Value.ToString("o");
                        _currentFlight.Status = "landed";
                        _onCandidateSinceUtc = null;
                    }
                }
                else
                {
                    _onCandidateSinceUtc = null;
                }
            }

            // In: below 1 kt for 20 s after On. The time, parking position and airport are taken
            // from the snapshot that completes the 20 s.
            if (_currentFlight.OnUtc != null && _currentFlight.InUtc == null && onGround)
            {
                if (snapshot.GroundSpeedKt < 1)
                {
                    _belowInSpeedSinceUtc ??= snapshot.Utc;
                    if ((snapshot.Utc - _belowInSpeedSinceUtc.Value).TotalSeconds >= 20)
                    {
                        _currentFlight.InUtc = snapshot.Utc.ToString("o");
                        _currentFlight.InLatLon = new[] { snapshot.Latitude, snapshot.Longitude };
                        _currentFlight.InIcao = null;
                        UpdateCachedIcaosIfNeeded();
                        _currentFlight.Status = "parked";
                    }
                }
                else
                {
                    _belowInSpeedSinceUtc = null;
                }
            }

            // Before completion, parking is undone if the aircraft reaches 1 kt or leaves the
            // ground. The flight returns to landed and must earn In again.
            if (_currentFlight.InUtc != null && _currentFlight.CompletedUtc == null)
            {
                if (!onGround || snapshot.GroundSpeedKt >= 1)
                {
                    _currentFlight.InUtc = null;
                    _currentFlight.InLatLon = null;
                    _currentFlight.InIcao = null;
                    _currentFlight.Status = "landed";
                    _belowInSpeedSinceUtc = null;
                    _stationarySinceUtc = null;
                }
            }

            // Completed: parked, stopped and with every engine off for 1 s; an empty engine list
            // counts as all off. Saving is forced at this point.
            if (_currentFlight.InUtc != null && _currentFlight.CompletedUtc == null)
            {
                bool allEnginesOff = !snapshot.EnginesRunning.Any(x => x);
                if (snapshot.GroundSpeedKt < 1 && onGround && allEnginesOff)
                {
                    _stationarySinceUtc ??= snapshot.Utc;
                    if ((snapshot.Utc - _stationarySinceUtc.Value).TotalSeconds >= 1)
                    {
                        _currentFlight.CompletedUtc = snapshot.Utc.ToString("o");
                        _currentFlight.Status = "completed";
                        WebServer.ScheduleArrivalGroundEquipment();
                        PersistCurrentFlight(finalWrite: true);
                    }
                }
                else
                {
                    _stationarySinceUtc = null;
                }
            }
        }

        /// <summary>
        /// Records a landing when the previous snapshot was airborne above 30 kt and this one is
        /// either on the ground or reports a new sim touchdown position. The landing is then
        /// refined for up to 3 s after contact.
        /// </summary>
        private static void ObserveTouchdown(TrackedFlight flight, FlightSnapshot snapshot)
        {
            FlightSnapshot previous = _previousSnapshot;
            if (previous == null)
            {
                return;
            }

            // A pending landing is refined while the snapshot is within 3 s of contact and is
            // either on the ground or belongs to a contact that was detected in the air. Otherwise
            // the pending landing is dropped and a new touchdown may be detected below.
            if (_pendingTouchdown != null)
            {
                if (snapshot.Utc <= _pendingTouchdown.Contact.Utc.AddSeconds(3))
                {
                    if (snapshot.OnGround || !_pendingTouchdown.Contact.OnGround)
                    {
                        ApplyTouchdownTelemetry(_pendingTouchdown, snapshot);
                        return;
                    }
                }
                _pendingTouchdown = null;
            }

            if (previous.OnGround)
            {
                return;
            }

            // Written as a negation so that a NaN ground speed is also rejected.
            if (!(previous.GroundSpeedKt > 30))
            {
                return;
            }

            bool newTouchdownPosition = HasNewTouchdownPosition(snapshot, previous, snapshot);
            if (!newTouchdownPosition && !snapshot.OnGround)
            {
                return;
            }

            // Time, rate, visibility and position come from the last airborne snapshot. Track and
            // wind prefer this snapshot and fall back to the previous one when missing.
            LandingEvent landing = new LandingEvent
            {
                Utc = previous.Utc.ToString("o"),
                RateFpm = Math.Round(previous.LandingRateFpm, 0),
                DetectionMethod = newTouchdownPosition ? "sim_touchdown_position" : "air_to_ground",
                RateMethod = "last_airborne_vertical_speed",
                TrackTrueDeg = snapshot.TrackTrueDeg ?? previous.TrackTrueDeg,
                WindDirectionDegTrue = snapshot.WindDirectionDegTrue ?? previous.WindDirectionDegTrue,
                WindSpeedKt = snapshot.WindSpeedKt ?? previous.WindSpeedKt,
                VisibilityM = previous.VisibilityM,
                LatLon = new[] { previous.Latitude, previous.Longitude }
            };

            flight.Landings.Add(landing);
            _pendingTouchdown = new PendingTouchdownCorrection
            {
                Landing = landing,
                BeforeContact = previous,
                Contact = snapshot
            };
            // The contact snapshot is applied at once, so the landing is enriched before the next
            // snapshot arrives.
            ApplyTouchdownTelemetry(_pendingTouchdown, snapshot);
        }

        /// <summary>
        /// Refines a pending landing. The first snapshot showing a new sim touchdown position
        /// supplies the landing's coordinates, and a later snapshot may replace the rate with the
        /// sim's touchdown normal velocity.
        /// </summary>
        private static void ApplyTouchdownTelemetry(PendingTouchdownCorrection pending, FlightSnapshot snapshot)
        {
            LandingEvent landing = pending.Landing;

            // The position is fixed only once. The landing is enriched when its coordinates
            // change, or failing that when the contact snapshot itself is applied, so it may be
            // enriched twice.
            if (pending.PositionSample == null && HasNewTouchdownPosition(snapshot, pending.BeforeContact, pending.Contact))
            {
                pending.PositionSample = snapshot;
                landing.LatLon = new[]
                {
                    snapshot.TouchdownLatitude.Value,
                    snapshot.TouchdownLongitude.Value
                };

                EnrichLandingEvent(landing);
            }
            else if (ReferenceEquals(snapshot, pending.Contact))
            {
                EnrichLandingEvent(landing);
            }

            FlightSnapshot position = pending.PositionSample;
            if (position == null)
            {
                return;
            }

            // Once a position is fixed, a snapshot with a different touchdown position ends
            // refinement and leaves the landing as it is.
            if (!SameTouchdownPosition(snapshot, position))
            {
                _pendingTouchdown = null;
                return;
            }

            // The rate is replaced at most once, since RateMethod changes afterwards.
            if (landing.RateMethod == "last_airborne_vertical_speed" &&
                pending.BeforeContact.TouchdownNormalVelocityFps.HasValue &&
                snapshot.TouchdownNormalVelocityFps.HasValue)
            {
                double before = pending.BeforeContact.TouchdownNormalVelocityFps.Value;
                double sim = snapshot.TouchdownNormalVelocityFps.Value;
                // The sim value must be nonzero and differ from the pre-contact reading, showing
                // it was updated for this contact. Feet per second times 60 gives feet per minute,
                // stored as negative: 3.2 fps becomes -192.
                if (Math.Abs(sim) > 0 && Math.Abs(sim - before) > 0.000001)
                {
                    landing.RateFpm = Math.Round(-Math.Abs(sim) * 60.0, 0);
                    landing.RateMethod = "sim_touchdown_normal_velocity";
                }
            }
        }
    }
}
