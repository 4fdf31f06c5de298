using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Threading;
using System.Globalization;

namespace ralveRio
{

internal partial class WebServer
{
    /// <summary>
    /// Callers get the shared cached dictionary, not a copy. Changing the requested path resets the
    /// cache. Within one path, the disk is checked at most every 10 seconds, and the file is only
    /// re-parsed when its timestamp or size differs from the last successful read.
    /// </summary>
    private static Dictionary<string, string> GetSimDataAircraftCfgGeneral(string aircraftCfgPath)
    {
        // Null and blank paths both become "", so they share one cache entry that always resolves
        // to an empty result.
        var requestedPath = aircraftCfgPath?.Trim() ?? "";
        lock (_simDataGeneralLock)
        {
            var now = DateTime.UtcNow;
            // Setting the next-check time to MinValue forces the new path to be read on this same
            // call instead of waiting out the old path's window.
            if (!string.Equals(requestedPath, _simDataGeneralPath, StringComparison.OrdinalIgnoreCase))
            {
                _simDataGeneralPath = requestedPath;
                _simDataGeneralValues = new(StringComparer.OrdinalIgnoreCase);
                _simDataGeneralWriteUtc = DateTime.MinValue;
                _simDataGeneralLength = -1;
                _simDataGeneralNextCheckUtc = DateTime.MinValue;
            }
            if (now < _simDataGeneralNextCheckUtc) return _simDataGeneralValues;
            // The window is set before the read, so a missing file or failed read also waits 10 s
            // before retrying. For example, a read at t=0 serves cached values at t=5 without
            // touching the disk and checks the file again at t=11.
            _simDataGeneralNextCheckUtc = now.AddSeconds(10);
            try
            {
                var aircraftCfg = string.IsNullOrWhiteSpace(requestedPath) ? null : new FileInfo(requestedPath);
                if (aircraftCfg is null || !aircraftCfg.Exists)
                {
                    // Clearing the stamps here means a file that reappears is always parsed, even
                    // if it has its old timestamp and size.
                    _simDataGeneralValues = new(StringComparer.OrdinalIgnoreCase);
                    _simDataGeneralWriteUtc = DateTime.MinValue;
                    _simDataGeneralLength = -1;
                    return _simDataGeneralValues;
                }
                // Both values must match to skip parsing; a change in either one causes a full
                // re-parse.
                if (aircraftCfg.LastWriteTimeUtc == _simDataGeneralWriteUtc && aircraftCfg.Length == _simDataGeneralLength)
                    return _simDataGeneralValues;

                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var inGeneral = false;
                foreach (var rawLine in File.ReadLines(requestedPath))
                {
                    var line = StripSimDataAircraftCfgComment(rawLine).Trim();
                    if (line.Length == 0) continue;
                    if (line[0] == '[')
                    {
                        var closing = line.IndexOf(']');
                        // "[GENERAL]" gives closing=8 and Substring(1,7)="GENERAL". Any other
                        // header, or a "[" with no "]", turns collection off until the next
                        // GENERAL header, and a repeated GENERAL section turns it back on.
                        inGeneral = closing > 0 && string.Equals(line.Substring(1, closing - 1).Trim(), "GENERAL", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    if (!inGeneral) continue;
                    var equals = line.IndexOf('=');
                    // Skips lines with no '=' and lines that start with '=', so every stored key
                    // has text before the separator.
                    if (equals <= 0) continue;
                    var key = line.Substring(0, equals).Trim();
                    if (key.Length == 0) continue;
                    var value = line.Substring(equals + 1).Trim();
                    // Only one pair of enclosing double quotes is removed: title = "My Plane"
                    // stores My Plane. Duplicate keys keep the last value.
                    if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value.Substring(1, value.Length - 2);
                    values[key] = value;
                }
                // A new dictionary is swapped in rather than the old one being edited, so
                // dictionaries already handed to callers never change under them.
                _simDataGeneralValues = values;
                _simDataGeneralWriteUtc = aircraftCfg.LastWriteTimeUtc;
                _simDataGeneralLength = aircraftCfg.Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
            {
                // A read error empties the cache and clears the stamps. The next attempt waits for
                // the 10 s window already set.
                _simDataGeneralValues = new(StringComparer.OrdinalIgnoreCase);
                _simDataGeneralWriteUtc = DateTime.MinValue;
                _simDataGeneralLength = -1;
                Console.WriteLine($"[SimData] Could not read aircraft.cfg [GENERAL]: {ex.Message}");
            }
            return _simDataGeneralValues;
        }
    }

    /// <summary>
    /// Cuts a line at the first ';' or "//" outside double quotes. For example, a = "x;y" ; note
    /// becomes a = "x;y" followed by a space. An unmatched quote marks the rest of the line as
    /// quoted, so no comment is stripped after it.
    /// </summary>
    private static string StripSimDataAircraftCfgComment(string line)
    {
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"') quoted = !quoted;
            if (quoted) continue;
            if (line[i] == ';' || (line[i] == '/' && i + 1 < line.Length && line[i + 1] == '/')) return line.Substring(0, i);
        }
        return line;
    }
    /// <summary>
    /// Returns right away; StartAsync (startup work, then the connector port) runs on the thread
    /// pool, and the loopback accept loop runs from StartWebServer on the new thread.
    /// </summary>
    public static void CreateWebServer()
    {
        // Start monitoring the FinalLoadsheet.html file for changes
        StartFinalLoadsheetMonitor();

        // Startup work (session id, settings watcher, navigation data), then the connector port.
        Task.Run(StartAsync);

        // Start the original web server method in a separate thread
        Thread serverThread = new Thread(StartWebServer);
        serverThread.Start();
    }

    // Cryptographically secure session ID: timestamp prefix plus random suffix.
    private static string GenerateSessionID()
    {
        long unixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // ToHexString returns uppercase, so ToLower makes the suffix lowercase hex.
        string random = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLower();// 12 hex characters
        return $"{unixMs}-{random}"; 
    }

    private static void WriteRunwayCache(string path, string runwayJson)
    {
        // UTF8Encoding(false) writes the JSON without a byte-order mark.
        File.WriteAllText(path, runwayJson, new UTF8Encoding(false));
    }

    /// <summary>
    /// Detects the cache format: after leading whitespace, a '[' means a JSON array, which is
    /// returned unchanged. Anything else is decoded from Base64 as UTF-8 and written back as JSON.
    /// An empty file decodes to "" and is rewritten empty. Content that is not valid Base64 throws
    /// FormatException to the caller.
    /// </summary>
    private static string ReadAndMigrateRunwayCache(string path)
    {
        string content = File.ReadAllText(path, Encoding.UTF8);
        int index = 0;
        while (index < content.Length && char.IsWhiteSpace(content[index]))
        {
            index++;
        }
        if (index < content.Length && content[index] == '[')
        {
            return content;
        }
        string migrated = Encoding.UTF8.GetString(Convert.FromBase64String(content));
        // A failed rewrite is only logged. The decoded text is still returned, so this call works
        // and the migration is tried again on the next read.
        try
        {
            WriteRunwayCache(path, migrated);
            Console.WriteLine("Migrated runway cache from Base64 to JSON.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"Could not migrate runway cache to JSON: {e.Message}");
        }
        return migrated;
    }

    /// <summary>
    /// Runs a blocking, compacting collection of every generation and logs live heap and committed
    /// memory in MB (1048576 bytes each) before and after. For example, 52428800 bytes prints 50.0.
    /// </summary>
    private static void ReleaseStartupDataMemory(string phase)
    {
        try
        {
            long beforeCommitted = GC.GetGCMemoryInfo().TotalCommittedBytes;
            long beforeHeap = GC.GetTotalMemory(false);
            // CompactOnce applies to the next full blocking collection only and then reverts, so
            // the large object heap is compacted just this once.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            long afterCommitted = GC.GetGCMemoryInfo().TotalCommittedBytes;
            long afterHeap = GC.GetTotalMemory(false);
            Console.WriteLine(
                $"Startup memory cleanup ({phase}): live {beforeHeap / 1048576.0:F1} -> {afterHeap / 1048576.0:F1} MB, " +
                $"committed {beforeCommitted / 1048576.0:F1} -> {afterCommitted / 1048576.0:F1} MB.");
        }
        catch (Exception e)
        {
            // Any failure is logged and swallowed, so cleanup never interrupts startup.
            Console.WriteLine($"Startup memory cleanup was skipped: {e.Message}");
        }
    }

    // Single-flight guard: the cleanup is scheduled only once.
    private static void SchedulePostLaunchMemoryCleanup()
    {
        // Exchange stores 1 and returns the old value, so only the first caller sees 0. The flag
        // is never reset, which means the cleanup runs at most once per process.
        if (Interlocked.Exchange(ref _postLaunchMemoryCleanupScheduled, 1) != 0) return;
        // Fire-and-forget: the caller does not wait for the 30 s delay or the collection.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(30));
            ReleaseStartupDataMemory("after app loading");
        });
    }

    /// <summary>
    /// The prefix binds to the loopback address only, so only clients on this machine can connect.
    /// Any exception, such as a failed Start, ends the accept loop after logging, and nothing
    /// restarts it.
    /// </summary>
    private static async void StartWebServer()
    {
        // Start the HTTP server on port 8083
        HttpListener browserServer = new HttpListener();
        try
        {
            browserServer.Prefixes.Add("http://127.0.0.1:8083/");
            browserServer.Start();
            Console.WriteLine("Browser server is running...");
            while (true)
            {
                // wait for a client request
                var context = await browserServer.GetContextAsync();
                // Each request runs on the thread pool, so a slow request does not hold up
                // accepting the next one. The context is declared inside the loop, so each task
                // captures its own request.
                _ = Task.Run(() => BrowserListenerCallback(context));
            }
        }
        catch (Exception e)
        {
            // Show the error
            LogMessage(e.Message);
            Log.WriteLog(e.ToString());
        }
    }

    internal static void LogMessage(string message)
    {
        Console.WriteLine(message);
        Log.WriteLog(message);
    }

    /// <summary>
    /// Expects an array of {key, value} objects. It skips non-object items, matches the key
    /// ignoring case, takes the first match, and returns null when there is no match or no value.
    /// </summary>
    private static string FindSettingValue(string key, JArray settings)
    {
        return settings.OfType<JObject>().FirstOrDefault(x => string.Equals(x["key"]?.ToString(), key, StringComparison.OrdinalIgnoreCase))?["value"]?.ToString();
    }

    internal static double? ReadFiniteDouble(JToken token)
    {
        // Non-numeric tokens, NaN and infinities all give null.
        if (!Program.TryReadJsonNumberInvariant(token, out double value) || !double.IsFinite(value))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Aliases are checked in order, and the first usable one wins. A boolean maps true to "KG" and
    /// false to "LBS". A string is returned untrimmed and in its original case. For example, names
    /// ["unit","weightUnit"] with unit null and weightUnit "kg" gives "kg".
    /// </summary>
    internal static string ReadWeightUnit(JObject obj, string[] names)
    {
        // Null/empty fields cannot win over a later non-empty alias.
        foreach (var name in names)
        {
            var token = obj[name];
            if (token is null || token.Type == JTokenType.Null)
            {
                continue;
            }
            if (token.Type == JTokenType.Boolean)
            {
                return token.Value<bool>() ? "KG" : "LBS";
            }
            string s = token.Value<string>();
            if (!string.IsNullOrWhiteSpace(s))
            {
                return s;
            }
        }
        return null;
    }

    /// <summary>
    /// Only boolean true, integer 1, and the strings "true" (any case) and "1" count as true. The
    /// float 1.0, "yes" and null all give false.
    /// </summary>
    internal static bool IsTruthy(JToken value)
    {
        if (value == null) return false;
        if (value.Type == JTokenType.Boolean && value.Value<bool>()) return true;
        if (value.Type == JTokenType.Integer && value.Value<int>() == 1) return true;
        return value.Type == JTokenType.String && (value.ToString().Equals("true", StringComparison.OrdinalIgnoreCase) || value.ToString() == "1");
    }

    /// <summary>
    /// Null becomes an empty string, so the result is never null.
    /// </summary>
    internal static string HtmlEncodeOrEmpty(string value) => WebUtility.HtmlEncode(value ?? "");

    /// <summary>
    /// Maps a two-position setting to a 0/1 value: "1" gives 0.0 and "2" gives 1.0. A missing key,
    /// missing value or any other text gives null.
    /// </summary>
    private static double? ReadOneTwoSwitch(string key, JToken values)
    {
        return values[key]?["value"]?.ToString().Trim() switch
        {
            "1" => 0.0,
            "2" => 1.0,
            _ => null
        };
    }

    /// <summary>
    /// Trimmed and case-insensitive: "TRUE " gives 1.0 and "0" gives 0.0. Anything else gives null.
    /// </summary>
    private static double? ReadBooleanSwitch(string key, JToken values)
    {
        return values[key]?["value"]?.ToString().Trim().ToLowerInvariant() switch
        {
            "false" or "0" => 0.0,
            "true" or "1" => 1.0,
            _ => null
        };
    }

    /// <summary>
    /// Rejects blank names, "." and "..", characters the platform forbids in file names, and both
    /// slash kinds. The explicit slash checks apply on every platform.
    /// </summary>
    internal static bool IsSafeFileName(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value != "." &&
               value != ".." &&
               value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
               !value.Contains('\\') &&
               !value.Contains('/');
    }

    /// <summary>
    /// The caller passes the title captured when its work started. The method throws
    /// OperationCanceledException on token cancellation, on a lost simulator connection, when the
    /// aircraft is not on the ground, or when the loaded title differs even by case.
    /// </summary>
    private static void ThrowIfAircraftChanged(CancellationToken token, string title)
    {
        token.ThrowIfCancellationRequested();
        if (!Location.Connected || !Location.OnGround || Location.title != title)
        {
            throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// A station with a missing, non-finite or negative weight aborts the whole sum instead of
    /// being skipped. For example, weights 80 and 75 give 155.
    /// </summary>
    private static double SumStationWeightsKg(IEnumerable<Program.PayloadLoadStation> stations, IReadOnlyDictionary<int, double> stationWeightsKg)
    {
        double total = 0.0;
        foreach (var station in stations)
        {
            if (!stationWeightsKg.TryGetValue(station.Index, out double weight) || !double.IsFinite(weight) || weight < 0)
            {
                throw new InvalidOperationException("Current passenger/cargo station weights are unavailable.");
            }
            total += weight;
        }
        return total;
    }

    /// <summary>
    /// Removes whitespace, underscores and hyphens, then uppercases: "a 380-800" becomes "A380800".
    /// A null value throws from Regex.Replace.
    /// </summary>
    internal static string NormalizeIdentifier(string value) => Regex.Replace(value, @"[\s_-]+", "").ToUpperInvariant();

    private static void AddGsxTimeoutHealthObservation(string key, string[] path, JObject observation, JToken lvars)
    {
        // JObject.Add throws if the key already exists, so each key can be observed once per
        // object.
        observation.Add(key, ReadGsxTimeoutHealthValue(ReadGsxJsonPath(lvars, path)?["Value"]));
    }

    /// <summary>
    /// Matching is case-sensitive and order matters. "deboard" is tested first, so "deboarding",
    /// which also contains "boarding", returns "" rather than "Boarding".
    /// </summary>
    internal static string GetGsxServicePhase(string text)
    {
        if (text.Contains("deboard")) return "";
        if (text.Contains("refuel")) return "Refueling";
        if (text.Contains("boarding")) return "Boarding";
        return "";
    }

    /// <summary>
    /// Precedence for the exe path is the configured launch entry for simKey, then the
    /// auto-detected path, then null. The working directory falls back to the exe's folder. For
    /// example, with no config and an auto path of C:\Sim\Sim.exe, the result has working directory
    /// C:\Sim, detected true and source "auto". The exe name and sim fall back to the defaults
    /// passed in.
    /// </summary>
    private static (string exeName, string exePath, string workingDirectory, bool detected, string source, string sim)
        ResolveSimLaunch(string simKey, string defaultSim, string defaultExeName, string autoDetectedExePath, IReadOnlyDictionary<string, Program.MsfsSimDirectories> configuredSimDirectories)
    {
        Program.MsfsLaunchInfo configuredLaunch = null;
        if (configuredSimDirectories != null && configuredSimDirectories.TryGetValue(simKey, out Program.MsfsSimDirectories configuredDirectories))
        {
            configuredLaunch = configuredDirectories?.Launch;
        }

        string configuredPath = configuredLaunch?.ExePath;
        string configuredWorkingDirectory = configuredLaunch?.WorkingDirectory;
        string configuredExeName = configuredLaunch?.ExeName;
        string configuredSim = configuredLaunch?.Sim;

        string exePath = !string.IsNullOrWhiteSpace(configuredPath)
            ? configuredPath.Trim()
            : (string.IsNullOrWhiteSpace(autoDetectedExePath) ? null : autoDetectedExePath.Trim());

        string workingDirectory = !string.IsNullOrWhiteSpace(configuredWorkingDirectory)
            ? configuredWorkingDirectory.Trim()
            : (string.IsNullOrWhiteSpace(exePath) ? null : Path.GetDirectoryName(exePath));

        return (
            !string.IsNullOrWhiteSpace(configuredExeName) ? configuredExeName.Trim() : defaultExeName,
            string.IsNullOrWhiteSpace(exePath) ? null : exePath,
            string.IsNullOrWhiteSpace(workingDirectory) ? null : workingDirectory,
            !string.IsNullOrWhiteSpace(exePath),
            !string.IsNullOrWhiteSpace(configuredPath)
                ? "settings"
                : (!string.IsNullOrWhiteSpace(autoDetectedExePath) ? "auto" : "none"),
            !string.IsNullOrWhiteSpace(configuredSim) ? configuredSim.Trim() : defaultSim
        );
    }

    /// <summary>
    /// 1 is beta, 2 is alpha and 3 is dev. Every other value, including 0 and negatives, is public.
    /// </summary>
    internal static string GetUpdateGroupName(int group)
    {
        return group switch
        {
            1 => "beta",
            2 => "alpha",
            3 => "dev",
            _ => "public"
        };
    }

    /// <summary>
    /// Parses the token's text with invariant culture. Decimals such as "3.5", out-of-range values
    /// and non-numbers give null.
    /// </summary>
    internal static int? ParseInvariantInt(JToken token)
    {
        if (token == null) return null;
        return int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : null;
    }

    /// <summary>
    /// A parsed double is returned as is; any other result becomes null.
    /// </summary>
    internal static double? ParseOptionalFinalLoadsheetNumber(JToken token) => ParseFinalLoadsheetNumber(token) is double value ? value : null;

    /// <summary>
    /// Shoelace formula over the closed ring, with each longitude first passed through
    /// NormalizeLongitudeNear against referenceLongitude. The absolute value makes winding order
    /// irrelevant. For example, the square (0,0),(1,0),(1,1),(0,1) gives terms 0,0,1,1, a sum of 2
    /// and an area of 1. Empty or two-point rings give 0.
    /// </summary>
    private static double ComputeRingArea(List<(double X, double Y)> ring, double referenceLongitude)
    {
        double area = 0.0;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            double xi = NormalizeLongitudeNear(ring[i].X, referenceLongitude);
            double xj = NormalizeLongitudeNear(ring[j].X, referenceLongitude);
            area += (xj * ring[i].Y - xi * ring[j].Y);
        }
        return Math.Abs(area / 2.0);
    }

    private static void ThrowIfPayloadResetSuperseded(long resetOperationId, string resetAircraftTitle)
    {
        // Check order matters: a newer payload operation id or a changed title (ordinal
        // comparison) cancels first. Only then is a reset block reason raised as
        // InvalidOperationException.
        if (resetOperationId != Interlocked.Read(ref _payloadWeightOperationId) || !string.Equals(Location.title, resetAircraftTitle, StringComparison.Ordinal))
            throw new OperationCanceledException("A380 payload reset was superseded or the aircraft changed.");
        if (TryGetAircraftResetBlockReason(out var reason))
            throw new InvalidOperationException(reason);
    }

    /// <summary>
    /// For example, 1000 kg with ratios 0.333, 0.333 and 0.334 assigns 333, 333, then 1000-666=334.
    /// Each share is clamped at zero, so no station gets a negative weight. An empty plan assigns
    /// nothing.
    /// </summary>
    internal static void DistributeStationWeights(IReadOnlyList<Program.PayloadLoadStation> planStations, double totalKg, IDictionary<int, double> target)
    {
        // Rounding residual lands on the last station so totals always agree
        double assigned = 0.0;
        for (int i = 0; i < planStations.Count; i++)
        {
            double v = (i == planStations.Count - 1) ? Math.Max(0, totalKg - assigned) : Math.Max(0, totalKg * planStations[i].Ratio);
            target[planStations[i].Index] = v;
            assigned += v;
        }
    }

    /// <summary>
    /// Blank or null gives null; otherwise the text is trimmed.
    /// </summary>
    internal static string TrimToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Blank input becomes an explicit JSON null rather than an empty string.
    /// </summary>
    internal static JToken ToJValueOrNull(string value)
    {
        string normalized = TrimToNull(value);
        return normalized is null ? JValue.CreateNull() : new JValue(normalized);
    }

    internal static JObject CreatePathEntry(string path, string source)
        => new JObject { ["path"] = path, ["source"] = source };

    /// <summary>
    /// Accepts a plain string or an object with path, value or fullPath, taken in that order. A
    /// present but empty "path" stops the fallback: {"path":"","value":"C:\X"} gives null.
    /// </summary>
    internal static string ReadEntryPath(JToken token)
    {
        if (token == null || token.Type is JTokenType.Null or JTokenType.Undefined) return null;
        if (token is JObject o)
            return TrimToNull(o["path"]?.ToString() ?? o["value"]?.ToString() ?? o["fullPath"]?.ToString());
        if (token.Type == JTokenType.String) return TrimToNull(token.ToString());
        return null;
    }

    /// <summary>
    /// A missing or blank source, or a non-object token, counts as "auto". Other sources are
    /// returned trimmed and lowercased.
    /// </summary>
    internal static string ReadEntrySource(JToken token)
    {
        if (token is JObject o)
        {
            string source = o["source"]?.ToString();
            if (!string.IsNullOrWhiteSpace(source)) return source.Trim().ToLowerInvariant();
        }
        return "auto";
    }

    /// <summary>
    /// Flattens the stored shapes lazily. An array yields its items. An object with path, value or
    /// fullPath yields itself. Any other object is treated as a keyed map and yields its property
    /// values. A scalar yields itself.
    /// </summary>
    internal static IEnumerable<JToken> EnumeratePathEntries(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null) yield break;
        if (token.Type == JTokenType.Undefined) yield break;
        if (token is JArray array)
        {
            foreach (var item in array)
            {
                yield return item;
            }
        }
        else if (token is JObject obj)
        {
            if (obj["path"] != null || obj["value"] != null || obj["fullPath"] != null)
            {
                yield return obj;
            }
            else
            {
                foreach (JProperty property in obj.Properties())
                {
                    yield return property.Value;
                }
            }
        }
        else
        {
            yield return token;
        }
    }

    /// <summary>
    /// True when at least one entry has a path and a source of "manual", ignoring case.
    /// </summary>
    internal static bool HasManualEntry(JToken token)
    {
        foreach (JToken item in EnumeratePathEntries(token))
        {
            string path = ReadEntryPath(item);
            if (path is not null && ReadEntrySource(item).Equals("manual", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Objects are deep-cloned, so extra properties survive while path and source are overwritten,
    /// and the input token is never changed.
    /// </summary>
    internal static JObject ToPathEntry(JToken token, string fallbackSource)
    {
        string path = ReadEntryPath(token) ?? "";
        string source = ReadEntrySource(token);
        if (string.IsNullOrWhiteSpace(source)) source = fallbackSource;
        if (token is JObject obj)
        {
            JObject copy = (JObject)obj.DeepClone();
            copy["path"] = path;
            copy["source"] = source;
            return copy;
        }
        return new JObject { ["path"] = path, ["source"] = source };
    }

    /// <summary>
    /// Priority: saved manual entries, de-duplicated ignoring case, replace the scan entirely.
    /// Otherwise scanned paths become auto entries. Otherwise saved entries are kept, and if none
    /// exist the result is JSON null. For example, saved [A manual, B auto] with scan [C] gives [A
    /// manual]; saved [B auto] with an empty scan gives [B auto].
    /// </summary>
    internal static JToken MergePathList(IEnumerable<string> scannedPaths, JToken existingToken)
    {
        JArray manualPathList = new JArray();
        HashSet<string> existingManualPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (JToken item in EnumeratePathEntries(existingToken))
        {
            string path = ReadEntryPath(item);
            if (path is not null && ReadEntrySource(item).Equals("manual", StringComparison.OrdinalIgnoreCase) && existingManualPaths.Add(path))
            {
                manualPathList.Add(ToPathEntry(item, "manual"));
            }
        }
        if (manualPathList.Count > 0) return manualPathList;

        JArray scannedPathList = new JArray();
        HashSet<string> seenScannedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string value in scannedPaths ?? Enumerable.Empty<string>())
        {
            string path = TrimToNull(value);
            if (path is not null && seenScannedPaths.Add(path)) scannedPathList.Add(CreatePathEntry(path, "auto"));
        }
        if (scannedPathList.Count > 0) return scannedPathList;

        // An empty scan cannot erase the last successful automatic paths.
        foreach (JToken item in EnumeratePathEntries(existingToken))
        {
            string path = ReadEntryPath(item);
            // No manual entries reach this point, so retained entries keep their own non-manual
            // source.
            if (path is not null && seenScannedPaths.Add(path)) scannedPathList.Add(ToPathEntry(item, "auto"));
        }
        if (scannedPathList.Count > 0)
        {
            Console.WriteLine($"[MSFS Discovery] Empty scan: retained saved automatic path list: {scannedPathList.ToString(Formatting.None)}");
        }
        return scannedPathList.Count > 0 ? scannedPathList : JValue.CreateNull();
    }

    /// <summary>
    /// The same priority for a single path: the first saved manual entry, then the scanned path as
    /// auto, then the first saved entry with any path, and otherwise JSON null.
    /// </summary>
    internal static JToken MergeLaunchPath(string scannedPath, JToken existingToken)
    {
        foreach (JToken item in EnumeratePathEntries(existingToken))
        {
            string existingPath = ReadEntryPath(item);
            if (existingPath != null && ReadEntrySource(item).Equals("manual", StringComparison.OrdinalIgnoreCase))
            {
                return ToPathEntry(item, "manual");
            }
        }
        string normalizedScannedPath = TrimToNull(scannedPath);
        if (normalizedScannedPath != null) return CreatePathEntry(normalizedScannedPath, "auto");
        foreach (JToken item in EnumeratePathEntries(existingToken))
        {
            string existingPath = ReadEntryPath(item);
            if (existingPath is not null)
            {
                Console.WriteLine($"[MSFS Discovery] Empty scan: retained saved automatic launch path.");
                return ToPathEntry(item, "auto");
            }
        }
        return JValue.CreateNull();
    }

    internal static Program.MsfsSimDirectories GetSimDirectoriesOrEmpty(Program.InstalledScenerySnapshot snapshot, string simKey)
    {
        // Never returns null, so callers can read the list properties directly.
        if (snapshot.SimDirectories != null && snapshot.SimDirectories.TryGetValue(simKey, out var d) && d != null)
            return d;
        return new Program.MsfsSimDirectories();
    }

    internal static JObject GetExistingSimObject(JObject existingMsfsDirectories, string simKey)
    {
        if (existingMsfsDirectories == null) return null;
        // Supports both saved layouts, {"sims":{key:...}} and {key:...}. The nested "sims" form is
        // checked first.
        if (existingMsfsDirectories["sims"] is JObject simsObject && simsObject[simKey] is JObject simObject) return simObject;
        return existingMsfsDirectories[simKey] as JObject;
    }

    /// <summary>
    /// Works on a deep clone of the saved sim object. It moves UserCfg.opt entries found under
    /// installedPackagesPaths into userCfgPaths, adds the packages path read from each, and drops
    /// installed paths that are not fully qualified. Then it merges every list with the scan and
    /// builds the launch block.
    /// </summary>
    internal static JObject BuildSimDirectoriesObject(Program.MsfsSimDirectories dirs, string sim, string exeName, JObject existingSimObject)
    {
        if (existingSimObject != null)
        {
            existingSimObject = (JObject)existingSimObject.DeepClone();
            var cleanedUserCfgPaths = new JArray(EnumeratePathEntries(existingSimObject["userCfgPaths"]).Select(x => x.DeepClone()));
            var cleanedInstalledPackagesPaths = new JArray();
            foreach (var token in EnumeratePathEntries(existingSimObject["installedPackagesPaths"]))
            {
                string path = ReadEntryPath(token);
                // Trailing separators are trimmed first, so a path ending in UserCfg.opt\ still
                // matches.
                if (path != null && Path.GetFileName(path.TrimEnd('\\', '/')).Equals("UserCfg.opt", StringComparison.OrdinalIgnoreCase))
                {
                    // A moved config path is only added when userCfgPaths does not already list
                    // it, ignoring case.
                    if (!cleanedUserCfgPaths.Any(x => string.Equals(ReadEntryPath(x), path, StringComparison.OrdinalIgnoreCase)))
                    {
                        cleanedUserCfgPaths.Add(ToPathEntry(token, "auto"));
                    }
                    string packagesPath = Program.GetInstalledPackagesPathFromUserCfg(path);
                    if (packagesPath != null)
                    {
                        cleanedInstalledPackagesPaths.Add(CreatePathEntry(packagesPath, ReadEntrySource(token)));
                    }
                    Console.WriteLine($"[MSFS Discovery] Moved misplaced config into userCfgPaths: sim={sim}, path='{path}', packagesResolved={packagesPath != null}.");
                }
                else if (path != null && System.IO.Path.IsPathFullyQualified(path))
                {
                    // Kept unchanged only when fully qualified. Relative or empty paths are
                    // dropped from the cleaned list.
                    cleanedInstalledPackagesPaths.Add(token.DeepClone());
                }
            }
            existingSimObject["userCfgPaths"] = cleanedUserCfgPaths;
            existingSimObject["installedPackagesPaths"] = cleanedInstalledPackagesPaths;
        }
        // With no scanned launch info, a placeholder carries the default sim and exe name and no
        // paths.
        Program.MsfsLaunchInfo launchInfo = dirs.Launch ?? new Program.MsfsLaunchInfo { Detected = false, Sim = sim, ExeName = exeName, ExePath = null, WorkingDirectory = null };
        JObject launchObject = existingSimObject?["launch"] as JObject;
        string scannedExePath = TrimToNull(launchInfo.ExePath);
        JToken effectiveExeToken = MergeLaunchPath(scannedExePath, launchObject?["exePath"]);
        string effectiveExePath = ReadEntryPath(effectiveExeToken);
        bool manualExe = HasManualEntry(launchObject?["exePath"]);
        string scannedWorkingDirectory = TrimToNull(launchInfo.WorkingDirectory);
        // A scanned exe with no scanned working directory falls back to the exe's folder.
        if (scannedWorkingDirectory == null && scannedExePath is not null) scannedWorkingDirectory = Path.GetDirectoryName(scannedExePath);
        // Manual launch files mean the manual process is what gets launched.
        // If that manual launch file has no directory, use its containing folder.
        if (manualExe && effectiveExePath is not null && !HasManualEntry(launchObject?["workingDirectory"]))
        {
            // Passing the manual exe's folder as the scanned value lets it beat a saved automatic
            // directory in MergeLaunchPath. A manual working directory still wins.
            scannedWorkingDirectory = Path.GetDirectoryName(effectiveExePath);
        }
        JToken effectiveWorkingDirectoryToken = MergeLaunchPath(scannedWorkingDirectory, launchObject?["workingDirectory"]);
        return new JObject
        {
            ["userCfgPaths"] = MergePathList(dirs.UserCfgPaths, existingSimObject?["userCfgPaths"]),
            ["installedPackagesPaths"] = MergePathList(dirs.InstalledPackagesPaths, existingSimObject?["installedPackagesPaths"]),
            ["communityPaths"] = MergePathList(dirs.CommunityPaths, existingSimObject?["communityPaths"]),
            ["officialPaths"] = MergePathList(dirs.OfficialPaths, existingSimObject?["officialPaths"]),
            ["launch"] = new JObject
            {
                ["detected"] = effectiveExePath is not null,
                ["sim"] = string.IsNullOrWhiteSpace(launchInfo.Sim) ? sim : launchInfo.Sim,
                ["exeName"] = string.IsNullOrWhiteSpace(launchInfo.ExeName) ? exeName : launchInfo.ExeName,
                ["exePath"] = effectiveExeToken,
                ["workingDirectory"] = effectiveWorkingDirectoryToken
            }
        };
    }
}

}
