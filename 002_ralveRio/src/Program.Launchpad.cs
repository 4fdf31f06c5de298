/*
 * The Launchpad: companion programs (vPilot, Volanta, SimLink, FSUIPC, …) that the user has chosen
 * to start automatically, either when the simulator opens (trigger "simStart") or when a chosen
 * aircraft loads (trigger "aircraftLoad"). The list is the account's Launchpad.json; it is checked
 * and normalised on save and read back for the settings page and for launching. The scan of
 * installed programs (ScanForLaunchpadExecutables) offers candidates through the helpers here,
 * which clean the paths found in the registry and keep out lanroNor and the simulator themselves.
 * Launching is a Premium Apps feature like the rest of the Launchpad.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// 1 once the configured "simStart" programs were launched for the current simulator
        /// session; SimConnect_OnRecvOpen sets it and SimConnect_OnRecvQuit clears it.
        /// </summary>
        private static int _launchpadTriggeredForCurrentSimSession;

        /// <summary>
        /// Serialises reads and writes of Launchpad.json.
        /// </summary>
        private static readonly object _launchpadSettingsLock = new object();

        /// <summary>
        /// The two moments a Launchpad entry can start its program at.
        /// </summary>
        private const string LaunchpadTriggerSimStart = "simStart";
        private const string LaunchpadTriggerAircraftLoad = "aircraftLoad";

        /// <summary>
        /// The working state of one scan: candidates keyed by cleaned path (ignoring case).
        /// </summary>
        private struct LaunchpadCandidateScan
        {
            public Dictionary<string, LaunchpadExecutableCandidate> found;
        }

        /// <summary>
        /// Distinct (ignoring case) comma-separated parts collected from one or more values.
        /// </summary>
        private struct LaunchpadCsvParts
        {
            public List<string> parts;
        }

        /// <summary>
        /// Offers one path found by the scan; AddLaunchpadCandidate decides whether it is kept.
        /// </summary>
        private static void AddLaunchpadExecutableCandidate(
            string? path,
            string? displayName,
            Dictionary<string, LaunchpadExecutableCandidate> found)
        {
            var scan = new LaunchpadCandidateScan { found = found };
            AddLaunchpadCandidate(path ?? "", displayName ?? "", ref scan);
        }

        /// <summary>
        /// Turns a path as programs register it into a plain full path: surrounding quotes go, a
        /// trailing icon index (",0") of a DisplayIcon value goes, environment variables are
        /// expanded. Returns an empty string for a blank or unusable path. For example,
        /// "\"%LOCALAPPDATA%\\vPilot\\vPilot.exe\",0" gives C:\Users\…\AppData\Local\vPilot\vPilot.exe.
        /// </summary>
        private static string CleanLaunchpadExecutablePath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }

            string cleaned = path.Trim();
            cleaned = Regex.Replace(cleaned, @",\s*-?\d+\s*$", "");
            cleaned = cleaned.Trim().Trim('"').Trim();
            if (cleaned.Length == 0)
            {
                return "";
            }

            try
            {
                cleaned = Environment.ExpandEnvironmentVariables(cleaned);
                return Path.IsPathRooted(cleaned) ? Path.GetFullPath(cleaned) : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// True for lanroNor's own programs and for the simulators, which the Launchpad must never
        /// start itself.
        /// </summary>
        private static bool IsLanronorOrSimulatorExecutable(string path)
        {
            string fileName = Path.GetFileName(path ?? "");
            if (fileName.Equals("FlightSimulator.exe", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("FlightSimulator2024.exe", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("lanroNor.exe", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("lanroNor Launcher.exe", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("LanroNor.UpdateCoordinator.exe", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            try
            {
                string fullPath = Path.GetFullPath(path);
                return string.Equals(fullPath, Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath), StringComparison.OrdinalIgnoreCase) ||
                    fullPath.StartsWith(Path.GetFullPath(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the text (a display name, a file name or both) names one of the companion
        /// programs.
        /// </summary>
        private static bool IsLikelyLaunchpadCompanion(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalised = text.Trim().ToLowerInvariant();
            return LaunchpadCompanionKeywords.Any(keyword => normalised.Contains(keyword));
        }

        /// <summary>
        /// The configured Launchpad programs of the signed-in account, in their saved order; an
        /// empty list when none are saved or the file cannot be read.
        /// </summary>
        internal static List<LaunchpadExecutableCandidate> GetConfiguredLaunchpadExecutables()
        {
            try
            {
                lock (_launchpadSettingsLock)
                {
                    string path = LaunchpadSettingsPath;
                    if (!File.Exists(path))
                    {
                        return new List<LaunchpadExecutableCandidate>();
                    }

                    JToken root = JToken.Parse(File.ReadAllText(path, Encoding.UTF8));
                    JArray? executables = root as JArray ?? root["executables"] as JArray;
                    return executables?.ToObject<List<LaunchpadExecutableCandidate>>()?.Where(item => item != null).ToList()
                        ?? new List<LaunchpadExecutableCandidate>();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Launchpad] Unable to read the Launchpad configuration: " + ex.Message);
                return new List<LaunchpadExecutableCandidate>();
            }
        }

        /// <summary>
        /// Checks and normalises the list and replaces the saved one with it. Every entry needs an
        /// existing .exe that is not lanroNor or a simulator, and a trigger of simStart or
        /// aircraftLoad (simStart when omitted); an aircraftLoad entry needs at least one aircraft
        /// package or folder. Package paths and folders may come as lists or comma-separated text
        /// and are stored in both forms. Returns false with the reason when the list is refused;
        /// nothing is written then.
        /// </summary>
        internal static bool TrySaveLaunchpadExecutables(JArray? executables, out string error)
        {
            error = "";
            if (executables == null)
            {
                error = "executables must be an array.";
                return false;
            }

            var normalised = new List<LaunchpadExecutableCandidate>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken token in executables)
            {
                if (token is not JObject item)
                {
                    error = "Each Launchpad entry must be an object.";
                    return false;
                }

                string path = CleanLaunchpadExecutablePath((string?)item["path"]);
                if (path.Length == 0 || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    error = "Each Launchpad entry needs the full path of an .exe file.";
                    return false;
                }
                if (!File.Exists(path))
                {
                    error = "The program could not be found: " + path;
                    return false;
                }
                if (IsLanronorOrSimulatorExecutable(path))
                {
                    error = "lanroNor and the simulator cannot be added to the Launchpad: " + path;
                    return false;
                }

                string trigger = ((string?)item["trigger"] ?? "").Trim();
                if (trigger.Length == 0 || trigger.Equals(LaunchpadTriggerSimStart, StringComparison.OrdinalIgnoreCase))
                {
                    trigger = LaunchpadTriggerSimStart;
                }
                else if (trigger.Equals(LaunchpadTriggerAircraftLoad, StringComparison.OrdinalIgnoreCase))
                {
                    trigger = LaunchpadTriggerAircraftLoad;
                }
                else
                {
                    error = "The Launchpad trigger must be simStart or aircraftLoad.";
                    return false;
                }

                List<string> packagePaths = ReadLaunchpadCsvList(item["aircraftPackagePaths"], item["aircraftPackagePath"]);
                List<string> aircraftFolders = ReadLaunchpadCsvList(item["aircraftFolders"], item["aircraftFolder"]);
                if (trigger == LaunchpadTriggerAircraftLoad && packagePaths.Count == 0 && aircraftFolders.Count == 0)
                {
                    error = "An aircraftLoad entry needs an aircraft package or aircraft folder.";
                    return false;
                }

                string arguments = ((string?)item["arguments"] ?? "").Trim();
                // The same program may be listed once per trigger and argument set.
                if (!seen.Add(path + "\0" + trigger + "\0" + arguments))
                {
                    continue;
                }

                string name = ((string?)item["name"] ?? "").Trim();
                string source = ((string?)item["source"] ?? "").Trim();
                JToken? enabledToken = item["enabled"];
                normalised.Add(new LaunchpadExecutableCandidate
                {
                    name = name.Length > 0 ? name : Path.GetFileNameWithoutExtension(path),
                    path = path,
                    arguments = arguments,
                    source = source.Equals("auto", StringComparison.OrdinalIgnoreCase) ? "auto" : "manual",
                    sim = ((string?)item["sim"] ?? "").Trim(),
                    trigger = trigger,
                    enabled = enabledToken == null || enabledToken.Type != JTokenType.Boolean || enabledToken.Value<bool>(),
                    aircraftPackagePaths = packagePaths,
                    aircraftPackagePath = string.Join(", ", packagePaths),
                    aircraftFolders = aircraftFolders,
                    aircraftFolder = string.Join(", ", aircraftFolders)
                });
            }

            try
            {
                lock (_launchpadSettingsLock)
                {
                    string settingsPath = LaunchpadSettingsPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
                    var document = new JObject
                    {
                        ["version"] = 1,
                        ["updatedUtc"] = DateTime.UtcNow.ToString("o"),
                        ["executables"] = JArray.FromObject(normalised)
                    };
                    // Written beside the file first, so a failed write leaves the old list intact.
                    string staging = settingsPath + ".tmp";
                    File.WriteAllText(staging, document.ToString(Formatting.Indented), new UTF8Encoding(false));
                    if (File.Exists(settingsPath))
                    {
                        File.Replace(staging, settingsPath, null);
                    }
                    else
                    {
                        File.Move(staging, settingsPath);
                    }
                }
                Console.WriteLine($"[Launchpad] Saved {normalised.Count} Launchpad program(s).");
                return true;
            }
            catch (Exception ex)
            {
                error = "The Launchpad configuration could not be saved: " + ex.Message;
                Console.WriteLine("[Launchpad] " + error);
                return false;
            }
        }

        /// <summary>
        /// The parts of a list value (an array or comma-separated text) followed by those of the
        /// single-value form, without duplicates.
        /// </summary>
        private static List<string> ReadLaunchpadCsvList(JToken? listValue, JToken? singleValue)
        {
            var parts = new LaunchpadCsvParts { parts = new List<string>() };
            foreach (JToken? value in new[] { listValue, singleValue })
            {
                if (value is JArray array)
                {
                    foreach (JToken element in array)
                    {
                        AddCsvParts(element.Type == JTokenType.String ? (string?)element : null, ref parts);
                    }
                }
                else if (value != null && value.Type == JTokenType.String)
                {
                    AddCsvParts((string?)value, ref parts);
                }
            }
            return parts.parts;
        }

        /// <summary>
        /// Starts the enabled Launchpad programs configured for the trigger. For "aircraftLoad" only
        /// the entries naming the loaded aircraft's package (its own or its base package) or its
        /// SimObjects folder run, each once per loaded aircraft, and nothing runs once another
        /// aircraft has loaded since (generation). An entry tied to one simulator runs only in that one. A program that is
        /// already running is not started again. Needs a signed-in account with Premium Apps.
        /// </summary>
        internal static void LaunchConfiguredLaunchpadExecutables(
            string trigger,
            long generation = -1,
            string packagePath = "",
            string basePackagePath = "",
            string aircraftFolder = "")
        {
            try
            {
                if (!UserDataStorage.IsBound || !IsPremiumUser)
                {
                    return;
                }

                bool aircraftLoad = string.Equals(trigger, LaunchpadTriggerAircraftLoad, StringComparison.OrdinalIgnoreCase);
                if (aircraftLoad && generation >= 0 && generation != Interlocked.Read(ref _aircraftIdentityGeneration))
                {
                    return;
                }

                string simulator = GetSimulatorIdentitySnapshot().Generation;
                foreach (LaunchpadExecutableCandidate entry in GetConfiguredLaunchpadExecutables())
                {
                    if (!entry.enabled ||
                        !string.Equals(entry.trigger, trigger, StringComparison.OrdinalIgnoreCase) ||
                        !LaunchpadEntryMatchesSimulator(entry.sim, simulator))
                    {
                        continue;
                    }

                    if (aircraftLoad)
                    {
                        if (!LaunchpadEntryMatchesAircraft(entry, packagePath, basePackagePath, aircraftFolder) ||
                            !TryClaimAircraftLaunch(generation, entry))
                        {
                            continue;
                        }
                    }

                    StartLaunchpadProgram(entry, trigger);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Launchpad] {trigger} launch failed: " + ex.Message);
                Log.WriteLog($"[Launchpad] {trigger} launch failed: " + ex);
            }
        }

        /// <summary>
        /// An aircraftLoad entry starts once per loaded aircraft: the first claim for the aircraft
        /// generation wins, and repeated load notices for the same aircraft are refused. A new
        /// generation forgets the claims of the previous aircraft.
        /// </summary>
        private static bool TryClaimAircraftLaunch(long generation, LaunchpadExecutableCandidate entry)
        {
            lock (_launchpadExecutionLock)
            {
                if (generation != _launchpadAircraftGeneration)
                {
                    _launchpadAircraftGeneration = generation;
                    _launchpadAircraftLaunched.Clear();
                }

                return _launchpadAircraftLaunched.Add(CleanLaunchpadExecutablePath(entry.path) + "\0" + (entry.arguments ?? "").Trim());
            }
        }

        /// <summary>
        /// A blank sim (or "any") matches every simulator; otherwise "2024" names MSFS 2024 and
        /// "2020" or "MSFS" names MSFS 2020. While the simulator is not known, every entry matches.
        /// </summary>
        private static bool LaunchpadEntryMatchesSimulator(string? sim, string simulatorGeneration)
        {
            string value = (sim ?? "").Trim().ToLowerInvariant();
            if (value.Length == 0 || value == "any" || value == "both" || simulatorGeneration == "unknown")
            {
                return true;
            }

            string wanted = value.Contains("2024") ? "msfs2024" : value.Contains("2020") || value == "msfs" ? "msfs2020" : value;
            return string.Equals(wanted, simulatorGeneration, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when one of the entry's package paths names the loaded package or its base package
        /// (a full path is compared as a path, a bare name with the package folder's name), or one
        /// of its aircraft folders is the loaded aircraft's folder.
        /// </summary>
        private static bool LaunchpadEntryMatchesAircraft(
            LaunchpadExecutableCandidate entry,
            string packagePath,
            string basePackagePath,
            string aircraftFolder)
        {
            IEnumerable<string> configuredPackages = (entry.aircraftPackagePaths ?? new List<string>())
                .Concat((entry.aircraftPackagePath ?? "").Split(','))
                .Select(value => value.Trim())
                .Where(value => value.Length > 0);
            foreach (string configured in configuredPackages)
            {
                foreach (string loaded in new[] { packagePath, basePackagePath })
                {
                    if (string.IsNullOrWhiteSpace(loaded))
                    {
                        continue;
                    }

                    string loadedTrimmed = loaded.Trim().TrimEnd('\\', '/');
                    string configuredTrimmed = configured.TrimEnd('\\', '/');
                    bool bareName = configuredTrimmed.IndexOfAny(new[] { '\\', '/' }) < 0;
                    string compared = bareName ? Path.GetFileName(loadedTrimmed) : loadedTrimmed;
                    if (string.Equals(compared, configuredTrimmed, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(aircraftFolder))
            {
                return false;
            }

            return (entry.aircraftFolders ?? new List<string>())
                .Concat((entry.aircraftFolder ?? "").Split(','))
                .Select(value => value.Trim())
                .Any(value => value.Length > 0 && string.Equals(value, aircraftFolder.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Starts one Launchpad program in its own folder unless a process of the same executable
        /// name already runs. Failures are logged.
        /// </summary>
        private static void StartLaunchpadProgram(LaunchpadExecutableCandidate entry, string trigger)
        {
            string path = CleanLaunchpadExecutablePath(entry.path);
            if (path.Length == 0 || !File.Exists(path))
            {
                Console.WriteLine($"[Launchpad] {entry.name}: program not found ({entry.path}).");
                return;
            }

            if (IsNamedProcessRunning(Path.GetFileNameWithoutExtension(path)))
            {
                Console.WriteLine($"[Launchpad] {entry.name} is already running.");
                return;
            }

            try
            {
                using Process? started = Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = entry.arguments ?? "",
                    WorkingDirectory = Path.GetDirectoryName(path) ?? "",
                    UseShellExecute = true
                });
                Console.WriteLine($"[Launchpad] Started {entry.name} ({trigger}).");
                Log.WriteLog($"[Launchpad] Started {entry.name} ({trigger}): {path}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Launchpad] Unable to start {entry.name}: " + ex.Message);
                Log.WriteLog($"[Launchpad] Unable to start {entry.name}: " + ex);
            }
        }
    }
}
