/*
 * Serves the local web interface in two ways. One endpoint queues a stairs or loader release on
 * the verified airliner. A set of lookups returns a ground-service door profile as a JObject with
 * Found, Status and Sections. That profile comes from the live service handler when one is
 * available, and otherwise from a merge of the aircraft package file with the user's per-aircraft,
 * per-airline and per-airframe files. Both file lookups cache their result under a key built from
 * the aircraft identity and hand out deep clones, so callers never change the cached copy. The
 * identity key also lets the release endpoint notice that the aircraft changed while it waited for
 * the CDU lock.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Validates the item, checks the loaded aircraft against what the client saw and against
        /// the expected door route, reserves the item, then sends the release through the CDU while
        /// holding a shared lock. Every failure, including bad input, is answered with 409 and the
        /// exception message.
        /// </summary>
        private static async Task HandleEldadexExternalEquipmentReleaseAsync(HttpListenerContext context)
        {
            // Both values are declared outside the try so the finally block can drop the
            // reservation whatever happens.
            string? equipment = null;
            bool reserved = false;

            try
            {
                var req = await ReadJsonBodyObjectAsync(context);
                equipment = req["equipment"]?.Value<string>();
                // Only these four names pass; a missing or non-string value becomes null and fails
                // here.
                if (equipment != "stairs_forward" && equipment != "stairs_aft" &&
                    equipment != "loader_forward" && equipment != "loader_aft")
                {
                    throw new ArgumentException("Unknown external equipment item.");
                }

                var identity = Program.GetAircraftIdentitySnapshot();
                // Ready means sim data is available, the sim is connected and the aircraft is on
                // the ground. The profile is resolved only when ready, so an unready sim never
                // reaches the profile lookup.
                bool ready = Program.SimOperationDataReady && Location.Connected && Location.OnGround;
                var profile = ready ? ResolveAircraftProfile(identity.AircraftFolder) : null;
                // The title must match exactly and the folder case-insensitively, so a client
                // holding a stale page for another aircraft is rejected.
                bool identityMatches = ready &&
                    string.Equals(req["aircraftTitle"]?.Value<string>(), identity.Title, StringComparison.Ordinal) &&
                    string.Equals(req["aircraftFolder"]?.Value<string>(), identity.AircraftFolder, StringComparison.OrdinalIgnoreCase);
                if (!identityMatches || profile?.Doors?.Value<string>("route") != "eldadex_737_lvar")
                {
                    throw new InvalidOperationException("The ELDADEX 737 is not ready or has changed. Refresh and try again.");
                }

                lock (_eldadexExternalReleaseLock)
                {
                    // Add reports false when the item is already pending, so two requests for the
                    // same item cannot both queue, while different items may queue together.
                    if (!_eldadexExternalReleasePending.Add(equipment))
                    {
                        throw new InvalidOperationException("That item is already queued for release.");
                    }
                    // The flag is set only after a successful add, so a rejected duplicate never
                    // removes another request's reservation in the finally block.
                    reserved = true;
                }

                // One 170-second budget covers both the wait of up to 120 seconds for the lock and
                // the release itself. Expiry ends either step with a cancellation, which is
                // reported as 409.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(170));
                // A false result means the lock was never taken, so this path must not call
                // Release.
                if (!await _eldadex737FuelCduLock.WaitAsync(TimeSpan.FromSeconds(120), timeout.Token))
                {
                    throw new TimeoutException("ELDADEX FO CDU busy; external equipment release was not sent.");
                }

                try
                {
                    // The aircraft may have changed during the wait, so the identity key is
                    // rebuilt from a fresh snapshot before anything is sent.
                    if (GetGsxDoorIdentityKey(Program.GetAircraftIdentitySnapshot()) != GetGsxDoorIdentityKey(identity))
                    {
                        throw new OperationCanceledException("Aircraft changed while the release was queued.");
                    }
                    await Program.ReleaseEldadex737ExternalServiceViaCduAsync(identity.Title, equipment, timeout.Token);
                }
                finally
                {
                    // Release runs only after a successful wait, which keeps the lock count
                    // balanced even when the release call throws.
                    _eldadex737FuelCduLock.Release();
                }

                await WriteJsonResponse(context, new { success = true, equipment });
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new { success = false, error = ex.Message });
            }
            finally
            {
                // Runs on success and failure alike, so the item can be queued again once this
                // request ends.
                if (reserved && equipment != null)
                {
                    lock (_eldadexExternalReleaseLock) _eldadexExternalReleasePending.Remove(equipment);
                }
            }
        }

        /// <summary>
        /// Looks for the package's own gsx.cfg. It first walks upward from each known aircraft path
        /// while staying inside the package roots, then falls back to a recursive scan of the roots
        /// that accepts only a single match. The result is cached, error states included.
        /// </summary>
        private static JObject GetPackageGsxAircraftConfig(Program.AircraftIdentitySnapshot identity)
        {
            // Only path-related identity fields form the key, and the cache has no time limit, so
            // an edited file is re-read only after the key changes.
            string cacheKey = string.Join("|", new[] {
                identity.Title, identity.PackagePath, identity.BasePackagePath,
                identity.AircraftCfgPath, identity.AircraftCfgDirectory,
                identity.AircraftLoadedPath, identity.ResolvedBaseContainerPath
            });
            lock (_gsxAircraftConfigLock)
            {
                // Callers get a clone so their edits never reach the cache.
                if (_gsxAircraftConfigCache != null && cacheKey == _gsxAircraftConfigCacheKey)
                    return (JObject)_gsxAircraftConfigCache.DeepClone();

                var result = new JObject {
                    ["Found"] = false, ["Source"] = "aircraft_package", ["Status"] = "not_found",
                    ["Path"] = null, ["Content"] = null, ["Sections"] = new JObject(), ["Candidates"] = new JArray()
                };

                try
                {
                    // Roots are the package and base package folders that exist, turned into full
                    // paths and de-duplicated case-insensitively.
                    var roots = new[] { identity.PackagePath, identity.BasePackagePath }
                        .Where(x => !string.IsNullOrWhiteSpace(x) && Directory.Exists(x))
                        .Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // Requiring a separator after the root means C:\Pkg matches C:\Pkg\a but not
                    // C:\PkgOther.
                    bool InPackage(string path) => roots.Any(root => path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                        path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase));

                    string? configPath = null;
                    var candidates = new List<string>();
                    // Sources are tried in this order and the first file found wins. Example: for
                    // root\SimObjects\Airplanes\Jet\aircraft.cfg, the walk checks Jet, Airplanes,
                    // SimObjects and root in turn, each for gsx.cfg and then config\gsx.cfg.
                    foreach (string source in new[] { identity.AircraftCfgDirectory, identity.AircraftCfgPath,
                        identity.AircraftLoadedPath, identity.ResolvedBaseContainerPath })
                    {
                        if (string.IsNullOrWhiteSpace(source)) continue;
                        string full = Path.GetFullPath(source);
                        // A source that names a file starts the walk at the folder holding it.
                        string? dir = Directory.Exists(full) ? full : Path.GetDirectoryName(full);
                        // Check each package ancestor from nearest to furthest. This supports
                        // package\aircraft\model\gsx.cfg without scanning unrelated packages.
                        for (; dir != null && InPackage(dir); dir = Path.GetDirectoryName(dir))
                        {
                            foreach (string name in new[] {
                                Path.Combine(dir, "gsx.cfg"),
                                Path.Combine(dir, "config", "gsx.cfg") })
                            {
                                if (File.Exists(name)) { configPath = name; break; }
                            }
                            if (configPath != null) break;
                        }
                        if (configPath != null) break;
                    }

                    if (configPath == null)
                    {
                        // Reparse points are skipped and unreadable folders are ignored, so the
                        // scan neither follows links nor fails on access errors.
                        var enumOptions = new EnumerationOptions
                        {
                            RecurseSubdirectories = true, IgnoreInaccessible = true,
                            AttributesToSkip = FileAttributes.ReparsePoint, MatchCasing = MatchCasing.CaseInsensitive
                        };
                        foreach (string root in roots)
                        {
                            candidates.AddRange(Directory.EnumerateFiles(root, "gsx.cfg", enumOptions));
                        }
                        // Sorting keeps the Candidates list stable from call to call.
                        candidates = candidates.Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                        // One candidate is used. Several give ambiguous with no path chosen. None
                        // with no roots gives package_path_unavailable, and none with roots leaves
                        // not_found.
                        if (candidates.Count == 1) configPath = candidates[0];
                        else if (candidates.Count > 1) result["Status"] = "ambiguous";
                        else if (roots.Count == 0) result["Status"] = "package_path_unavailable";
                    }
                    else candidates.Add(configPath);
                    result["Candidates"] = JArray.FromObject(candidates);

                    if (configPath != null)
                    {
                        var fileInfo = new FileInfo(configPath);
                        // The size is checked before reading, so an oversized file becomes
                        // read_error instead of being loaded.
                        if (fileInfo.Length > 1048576) throw new IOException("Aircraft gsx.cfg exceeds the 1 MiB read limit.");
                        string content = File.ReadAllText(configPath);
                        var sections = new JObject();
                        JObject? current = null;
                        // Splitting on newline and then trimming also drops carriage returns, so
                        // files with CRLF line endings parse the same way.
                        foreach (string rawLine in content.Split('\n'))
                        {
                            string line = rawLine.Trim();
                            if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                            if (line.StartsWith("[") && line.EndsWith("]"))
                            {
                                // Section names are lowercased, and a repeated header reuses the
                                // existing object, so [Exit1] and [exit1] merge and later keys
                                // overwrite earlier ones.
                                string name = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                                current = sections[name] as JObject;
                                if (current == null) { current = new JObject(); sections[name] = current; }
                            }
                            else
                            {
                                // Only the first '=' splits, so values may contain '='. Lines
                                // before any header and lines starting with '=' are dropped.
                                // Example: "Name = Door 1" under [Exit1] gives sections.exit1.name
                                // = "Door 1".
                                int sep = line.IndexOf('=');
                                if (current != null && sep > 0)
                                    current[line.Substring(0, sep).Trim().ToLowerInvariant()] = line.Substring(sep + 1).Trim();
                            }
                        }
                        result["Found"] = true;
                        result["Status"] = "found";
                        result["Path"] = configPath;
                        result["Content"] = content;
                        result["Sections"] = sections;
                        result["LastModifiedUtc"] = fileInfo.LastWriteTimeUtc.ToString("o");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as a vanished or oversized file, gives read_error with the
                    // message, and that result is still cached below.
                    result["Status"] = "read_error";
                    result["Error"] = ex.Message;
                }

                _gsxAircraftConfigCacheKey = cacheKey;
                _gsxAircraftConfigCache = result;
                return (JObject)result.DeepClone();
            }
        }

        /// <summary>
        /// Uses the same parse rules as the package reader, but failures propagate to the caller,
        /// which turns them into a read_error result.
        /// </summary>
        private static JObject ReadGsxProfileFile(string path)
        {
            var fileInfo = new FileInfo(path);
            if (fileInfo.Length > 1048576) throw new IOException("GSX profile exceeds 1 MiB.");
            string content = File.ReadAllText(path);
            var sections = new JObject();
            JObject? current = null;
            foreach (string rawLine in content.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                    current = sections[name] as JObject;
                    if (current == null) { current = new JObject(); sections[name] = current; }
                }
                else
                {
                    int sep = line.IndexOf('=');
                    if (current != null && sep > 0)
                        current[line.Substring(0, sep).Trim().ToLowerInvariant()] = line.Substring(sep + 1).Trim();
                }
            }
            return new JObject {
                ["Found"] = true, ["Status"] = "found", ["Path"] = path, ["Content"] = content,
                ["Sections"] = sections, ["LastModifiedUtc"] = fileInfo.LastWriteTimeUtc.ToString("o")
            };
        }

        /// <summary>
        /// Builds a profile from the live handler snapshot. It returns null when the snapshot has
        /// no exits object, which makes GetActiveGsxAircraftConfig fall back to the file profiles.
        /// </summary>
        private static JObject? GetRuntimeGsxAircraftConfig()
        {
            var handler = Program.GetGsxRemoteV2AircraftHandlerSnapshot();
            if (!(handler?["exits"] is JObject exits)) return null;

            var sections = new JObject();
            var metadata = new JObject();
            // Values are stored as "1"/"0" and as text to match the string form the file profiles
            // use.
            if (handler["isCargo"] != null) metadata["iscargo"] = handler["isCargo"].Value<bool>() ? "1" : "0";
            if (handler["icaoType"] != null) metadata["icaotype"] = handler["icaoType"].ToString();
            sections["aircraft"] = metadata;

            // Each exits group fills a consecutive slice of GsxDoorSections: group 0 takes entries
            // 0–3, group 1 takes 4–5 and group 2 takes 6–9, so that array needs at least ten
            // names. Example: exits["1"][1] becomes GsxDoorSections[5] with runtimeindex 1.
            foreach (var (key, first, count) in new[] {
                ("0", 0, 4), ("1", 4, 2), ("2", 6, 4)
            })
            {
                var entries = exits[key] as JArray;
                for (int point = 0; point < count; point++)
                {
                    var native = entries != null && point < entries.Count ? entries[point] as JObject : null;
                    string door = GsxDoorSections[first + point];
                    // A slot that is missing from the live list, or is not an object, still gets a
                    // section, marked remove=1.
                    if (native == null) { sections[door] = new JObject { ["remove"] = "1" }; continue; }
                    var section = new JObject
                    {
                        ["name"] = native["name"]?.ToString() ?? door,
                        ["runtimeindex"] = point
                    };

                    // GSX exit.x.0 is already a zero-based live interactive point.
                    // Preserve it as a local control value; do not use it as gsx_# code.
                    if (native["code"]?.Type is JTokenType.Integer or JTokenType.Float)
                        section["runtimepointindex"] = native["code"].Value<int>();
                    // The live calculatorcode is stored under code; blank values leave the key
                    // out.
                    if (!string.IsNullOrWhiteSpace(native["calculatorcode"]?.ToString()))
                        section["code"] = native["calculatorcode"].ToString();
                    if (!string.IsNullOrWhiteSpace(native["toggle"]?.ToString()))
                        section["toggle"] = native["toggle"].ToString();
                    sections[door] = section;
                }
            }

            string dataSource = handler["dataSourceUsed"]?.ToString() ?? "GSX resolved runtime handler";
            // The stamp is the compact JSON of the data source and the exits, so any change in the
            // live exits produces a new stamp.
            string stamp = new JObject {
                ["dataSourceUsed"] = dataSource,
                ["exits"] = exits.DeepClone()
            }.ToString(Formatting.None);
            return new JObject {
                ["Found"] = true, ["Status"] = "found", ["Source"] = "gsx_runtime_handler", ["Path"] = null,
                ["DataSourceUsed"] = dataSource, ["DataSourcesAvailable"] = handler["dataSourcesAvailable"]?.DeepClone(),
                ["Sections"] = sections,
                ["Scope"] = "GSX resolved runtime handler",
                ["MappingStamp"] = stamp
            };
        }

        /// <summary>
        /// The live handler wins whenever it yields a profile; the file profiles are used only when
        /// it does not.
        /// </summary>
        private static JObject? GetActiveGsxAircraftConfig(Program.AircraftIdentitySnapshot identity)
            => GetRuntimeGsxAircraftConfig() ?? GetEffectiveGsxAircraftConfig(identity);

        /// <summary>
        /// Merges the file profiles in tier order: package, user aircraft, user airline, then user
        /// airframe. A later file overwrites earlier keys within a section but keeps the keys it
        /// does not set. Results are cached per identity key for five seconds.
        /// </summary>
        private static JObject GetEffectiveGsxAircraftConfig(Program.AircraftIdentitySnapshot identity)
        {
            // Accepts only a single, non-empty path segment, so names combined into the user
            // folder cannot climb out of it or add subfolders.
            static bool SafeComponent(string value) =>
                !string.IsNullOrWhiteSpace(value) && value != "." && value != ".." &&
                value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                !value.Contains('\\') && !value.Contains('/');

            string key = GetGsxDoorIdentityKey(identity);
            lock (_effectiveGsxConfigLock)
            {
                // A fresh cache entry is reused for five seconds. After that the files are re-read
                // even for the same aircraft, so edits show up within seconds.
                if (_effectiveGsxConfig != null && key == _effectiveGsxConfigKey &&
                    DateTime.UtcNow - _effectiveGsxConfigCheckedUtc < TimeSpan.FromSeconds(5))
                    return (JObject)_effectiveGsxConfig.DeepClone();

                var result = new JObject
                {
                    ["Found"] = false,
                    ["Status"] = "not_found",
                    ["Sections"] = new JObject(),
                    ["Path"] = null
                };
                try
                {
                    string simObjectFolder = "";
                    foreach (string source in new[] { identity.AircraftCfgPath, identity.AircraftLoadedPath, identity.ResolvedBaseContainerPath })
                    {
                        // Example: ...\SimObjects\Airplanes\Jet_A\aircraft.cfg gives Jet_A; the
                        // first of the three paths that matches is used.
                        var match = Regex.Match(source ?? "", @"(?:^|[\\/])SimObjects[\\/]Airplanes[\\/](?<folder>[^\\/]+)", RegexOptions.IgnoreCase);
                        if (match.Success) { simObjectFolder = match.Groups["folder"].Value; break; }
                    }

                    var paths = new List<(string Path, string Tier)>();
                    var packageConfig = GetPackageGsxAircraftConfig(identity);
                    // An ambiguous or unreadable package profile aborts the whole merge as
                    // read_error instead of merging without it.
                    if (packageConfig["Status"]?.ToString() == "ambiguous")
                        throw new IOException("Multiple package GSX profiles; effective profile cannot be determined.");
                    if (packageConfig["Status"]?.ToString() == "read_error")
                        throw new IOException("Package GSX profile cannot be read.");
                    string packagePath = packageConfig["Path"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(packagePath)) paths.Add((packagePath, "aircraft_package"));

                    if (SafeComponent(simObjectFolder))
                    {
                        // User profiles sit under the roaming application-data folder, in a
                        // subfolder named after the SimObjects folder.
                        string userDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "Virtuali", "Airplanes", simObjectFolder);
                        string effectiveUserDir = userDir;
                        string effectiveUserConfig = Path.Combine(effectiveUserDir, "gsx.cfg");
                        // Some Virtuali packages place the real profile one folder deeper, usually
                        // without moving the downloadable setup guide/checklist folders. Keep the
                        // top-level path as GSX Root, but accept one exact deeper file so ordinary
                        // regenerable cache files are not mistaken for multiple aircraft variants.
                        if (!File.Exists(effectiveUserConfig) && Directory.Exists(userDir))
                        {
                            var nestedConfigs = Directory.EnumerateFiles(
                                    userDir, "gsx.cfg", new EnumerationOptions {
                                        RecurseSubdirectories = true,
                                        IgnoreInaccessible = true,
                                        AttributesToSkip = FileAttributes.ReparsePoint
                                    })
                                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                                .ToList();
                            // Exactly one nested file is adopted, and its folder becomes the place
                            // to look for airline and airframe files. Example: with
                            // Jet_A\v2\gsx.cfg, the airline file gsx-ABC.cfg is sought in
                            // Jet_A\v2.
                            if (nestedConfigs.Count == 1)
                            {
                                effectiveUserConfig = nestedConfigs[0];
                                effectiveUserDir = Path.GetDirectoryName(effectiveUserConfig) ?? userDir;
                                result["UserProfileDiscovery"] = "nested_unique";
                            }
                            else if (nestedConfigs.Count > 1)
                            {
                                // The list stays in the result even after the throw, because the
                                // catch block does not clear it.
                                result["NestedProfileCandidates"] = new JArray(nestedConfigs);
                                throw new IOException($"Multiple nested GSX aircraft profiles were found under '{userDir}'; the active variant cannot be determined safely.");
                            }
                        }
                        if (File.Exists(effectiveUserConfig)) paths.Add((effectiveUserConfig, "user_aircraft"));
                        string airline = (identity.IcaoAirline ?? "").Trim();
                        // Only an airline code of exactly three letters is used to form a file
                        // name.
                        if (Regex.IsMatch(airline, "^[A-Za-z]{3}$"))
                        {
                            string airlineConfig = Path.Combine(effectiveUserDir, $"gsx-{airline}.cfg");
                            if (File.Exists(airlineConfig)) paths.Add((airlineConfig, "user_airline"));
                        }
                        string atc = (identity.AtcId ?? "").Trim();
                        if (SafeComponent(atc))
                        {
                            string airframeConfig = Path.Combine(effectiveUserDir, $"gsx-{atc}.cfg");
                            if (File.Exists(airframeConfig)) paths.Add((airframeConfig, "user_airframe"));
                        }
                        result["UserDirectory"] = userDir;
                        result["UserProfileDirectory"] = effectiveUserDir;
                    }
                    else result["UserProfileDiscovery"] = "simobject_folder_unavailable";

                    var sections = new JObject();
                    var sources = new JArray();
                    // ReadGsxProfileFile throws if a file vanished or grew past the limit, and
                    // that turns the whole result into read_error.
                    foreach (var pair in paths)
                    {
                        var file = ReadGsxProfileFile(pair.Path);
                        if (file["Sections"] is JObject fileSections)
                        {
                            foreach (var prop in fileSections.Properties())
                            {
                                // Merging is done per key, not per section, so a later tier can
                                // change one value without restating the whole section.
                                if (!(sections[prop.Name] is JObject target)) { target = new JObject(); sections[prop.Name] = target; }
                                if (prop.Value is JObject values)
                                    foreach (var value in values.Properties()) target[value.Name] = value.Value.DeepClone();
                            }
                            // Path and Source end up naming the last, most specific file applied.
                            result["Path"] = pair.Path;
                            result["Source"] = pair.Tier;
                            sources.Add(new JObject { ["Path"] = pair.Path, ["Tier"] = pair.Tier, ["LastModifiedUtc"] = file["LastModifiedUtc"]?.DeepClone() });
                        }
                    }
                    result["Sections"] = sections;
                    result["Sources"] = sources;
                    result["Found"] = paths.Count > 0;
                    result["Status"] = paths.Count > 0 ? "found" : "not_found";
                    result["SimObjectFolder"] = simObjectFolder;
                    result["Scope"] = "file_profiles_only";
                    result["Limitations"] = "GSX internal database, handlers and runtime overrides cannot be read.";
                    // The stamp combines the identity key, the merged sections and each source's
                    // modification time, so editing any profile changes it.
                    result["MappingStamp"] = $"{key}|{sections.ToString(Formatting.None)}|{sources.ToString(Formatting.None)}";
                }
                catch (Exception ex)
                {
                    result["Found"] = false;
                    result["Status"] = "read_error";
                    result["Sections"] = new JObject();
                    result["Error"] = ex.Message;
                    // The error message is part of the stamp, so a different failure also gives a
                    // different stamp.
                    result["MappingStamp"] = $"{key}|read_error|{ex.Message}";
                }

                // Errors are cached too, so a failing lookup is retried at most every five
                // seconds.
                _effectiveGsxConfigKey = key;
                _effectiveGsxConfigCheckedUtc = DateTime.UtcNow;
                _effectiveGsxConfig = result;
                return (JObject)result.DeepClone();
            }
        }

        /// <summary>
        /// Joins every identity field with '|', and string.Join writes null as empty. A change in
        /// any field gives a new key, which invalidates the file-profile cache and cancels a queued
        /// release.
        /// </summary>
        private static string GetGsxDoorIdentityKey(Program.AircraftIdentitySnapshot identity)
        {
            return string.Join("|", new[] {
                identity.Title, identity.IcaoTypeDesignator, identity.PackageName, identity.PackagePath, identity.BasePackagePath,
                identity.AircraftCfgPath, identity.AircraftCfgDirectory, identity.AircraftLoadedPath,
                identity.ResolvedBaseContainerPath, identity.PackageTitle, identity.PackageCreator,
                identity.UiManufacturer, identity.UiType, identity.AircraftCfgTitle,
                identity.AtcId, identity.IcaoAirline
            });
        }

        /// <summary>
        /// Turns a door code into a zero-based interactive point. A plain number is one-based: "3"
        /// gives 2, while "0" gives -1 and fails. Otherwise only the exact comparison form is
        /// accepted: "(A:INTERACTIVE POINT OPEN:2, percent over 100) 0.9 &gt;" gives 2, and the
        /// same text without ":2" gives 0.
        /// </summary>
        private static bool TryResolveGsxNativeDoorPoint(string? code, out int point)
        {
            point = -1;
            // Interactive point indexes are zero-based; numeric door codes are one higher.
            if (int.TryParse(code?.Trim(), out int index))
            {
                point = index - 1;
            }
            else
            {
                var exact = Regex.Match(code ?? "",
                    @"^\s*\(A:INTERACTIVE POINT OPEN(?::(?<index>\d+))?,\s*percent over 100\)\s*0\.(?:9|95)\s*>\s*$",
                    RegexOptions.IgnoreCase);
                if (!exact.Success) return false;
                if (exact.Groups["index"].Success)
                {
                    // TryParse fails on a digit run too long for an int, which rejects the code.
                    if (!int.TryParse(exact.Groups["index"].Value, out point)) return false;
                }
                else
                {
                    point = 0;
                }
            }
            // Both branches end here, where the point must be non-negative. A null or empty code
            // never reaches this line, because the regex fails first.
            return point >= 0;
        }
    }
}
