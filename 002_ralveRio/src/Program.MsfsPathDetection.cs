/*
 * Handles start-with-Windows registration, the developer-mode flag, and finding simulator
 * executables and package folders. The startup preference is stored in Settings.json under
 * root.windowsStartupPreference. SetWindowsStartupPreference writes it to a per-user registry
 * value under WindowsStartupRegistryPath and back into the settings, and the installer file and
 * the synchronise step both go through it. Executable detection tries Xbox game folders on every
 * fixed drive, then Steam library common folders gathered from default roots, drive layouts and
 * libraryfolders.vdf. Saved directories come from the logged-in user's index.msfsDirectories
 * block. Package-root tuples built from installs or saved directories feed the per-sim directory
 * map and the snapshot summary.
 */
using DiscordRPC;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Serialization;
using static ralveRio.WebServer;
using Rectangle = System.Drawing.Rectangle;
using Task = System.Threading.Tasks.Task;
using Timer = System.Threading.Timer;

namespace ralveRio
{
        partial class Program
        {
                /// <summary>
                /// Reads the preference from Settings.json and accepts only "windowed", "host" or
                /// "none" after trimming and lower-casing, so " Host " gives "host". A missing
                /// file, unreadable JSON, a missing key or any other word all end in "none", so
                /// callers always get one of the three values.
                /// </summary>
                public static string GetWindowsStartupPreference() {
                        try {
                                // The AppData subfolder is named with the same constant that names
                                // the registry value, so both settings files resolve to one
                                // folder.
                                string appDataRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), WindowsStartupRegistryValueName);
                                string settingsPath = Path.Combine(appDataRoot, "Settings.json");
                                if (!File.Exists(settingsPath)) return "none";

                                // The null-conditional chain turns a missing "root" object or a
                                // missing property into an empty string, which fails the check
                                // below and falls through to "none".
                                string preference = JObject.Parse(File.ReadAllText(settingsPath))["root"]?["windowsStartupPreference"]?.ToString().Trim().ToLowerInvariant() ?? "";
                                if (preference == "windowed" || preference == "host" || preference == "none") return preference;
                        } catch (Exception ex) {
                                Console.WriteLine("Unable to read Windows startup preference from Settings.json: " + ex.Message);
                        }

                        return "none";
                }

                /// <summary>
                /// Applies a one-shot choice left as a text file. The file is deleted only after
                /// the registry write succeeds, so a failed attempt is retried on the next call.
                /// Any text other than the three known values is treated as "none", which removes
                /// the startup registration.
                /// </summary>
                private static void ApplyPendingInstallerWindowsStartupPreference() {
                        string appDataRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), WindowsStartupRegistryValueName);
                        string preferencePath = Path.Combine(appDataRoot, "WindowsStartupPreference.install");

                        try {
                                if (!File.Exists(preferencePath)) return;

                                string preference = File.ReadAllText(preferencePath).Trim().ToLowerInvariant();
                                if (preference != "none" && preference != "windowed" && preference != "host")
                                        preference = "none";

                                string applyError;
                                if (SetWindowsStartupPreference(preference, out applyError)) {
                                        File.Delete(preferencePath);
                                        Console.WriteLine("Applied Windows startup preference selected during installation.");
                                } else {
                                        Console.WriteLine("Unable to apply installer Windows startup preference: " + applyError);
                                }
                        } catch (Exception ex) {
                                Console.WriteLine("Unable to process installer Windows startup preference: " + ex.Message);
                        }
                }

                /// <summary>
                /// Re-applies whatever Settings.json holds, so a registry value changed outside the
                /// app is brought back in line. The preference is returned even when the registry
                /// write fails, and the failure is only logged.
                /// </summary>
                private static string SynchroniseWindowsStartupRegistrationFromSettings() {
                        string preference = GetWindowsStartupPreference();
                        string error;
                        if (!SetWindowsStartupPreference(preference, out error)) {
                                Console.WriteLine("Unable to synchronise Windows startup preference: " + error);
                        }
                        return preference;
                }

                /// <summary>
                /// Validates first and returns false with a message for anything but none, windowed
                /// or host, with null treated as empty. On success the registry value and the
                /// Settings.json copy both hold the normalised word.
                /// </summary>
                public static bool SetWindowsStartupPreference(string preference, out string error) {
                        error = "";
                        string normalised = (preference ?? "").Trim().ToLowerInvariant();
                        if (normalised != "none" && normalised != "windowed" && normalised != "host") {
                                error = "The Windows startup preference must be none, windowed, or host.";
                                return false;
                        }

                        try {
                                // CreateSubKey opens the key for writing, or creates it, so a
                                // first run with no key is not an error. The using block closes
                                // the handle on every return path.
                                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(WindowsStartupRegistryPath, true)) {
                                        if (key == null) {
                                                error = "Windows did not allow lanroNor to open the current user's startup settings.";
                                                return false;
                                        }

                                        if (normalised == "none") {
                                                // Passing false makes deleting an absent value a
                                                // no-op, so choosing "none" twice still succeeds.
                                                key.DeleteValue(WindowsStartupRegistryValueName, false);
                                        } else {
                                                string launcherPath = Path.Combine(AppContext.BaseDirectory, "lanroNor Launcher.exe");
                                                string startupArgument = normalised == "host" ? Program.WindowsStartupHostArgument : Program.WindowsStartupWindowedArgument;
                                                // The launcher path is quoted because it contains a
                                                // space, for example "C:\App\lanroNor Launcher.exe"
                                                // followed by the host or windowed argument
                                                // constant. Without the quotes the command line
                                                // would split at the space.
                                                string commandLine = "\"" + launcherPath + "\" " + startupArgument;
                                                key.SetValue(WindowsStartupRegistryValueName, commandLine, RegistryValueKind.String);
                                        }

                                        // Runs only after the registry step succeeded. The return
                                        // value of TryUpdateSettings is not checked, so the true
                                        // returned below reflects the registry write.
                                        WebServer.TryUpdateSettings(settings => {
                                                var root = settings["root"] as JObject;
                                                // A missing "root", or one that is not an object, is
                                                // replaced by a fresh object so the preference
                                                // always has somewhere to be stored.
                                                if (root == null) {
                                                        root = new JObject();
                                                        settings["root"] = root;
                                                }
                                                root["windowsStartupPreference"] = normalised;
                                        }, "Windows startup preference changed");

                                        return true;
                                }
                        } catch (Exception ex) {
                                error = ex.Message;
                                Console.WriteLine("Unable to update Windows startup preference: " + ex.Message);
                                return false;
                        }
                }

                /// <summary>
                /// Sets devMode from config.json when the file has a "devMode" entry. Any failure
                /// is logged and leaves devMode as it was.
                /// </summary>
                private static void LoadConfig()
                {
                        try
                        {
                                string appDataRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), WindowsStartupRegistryValueName);
                                string configPath = Path.Combine(appDataRoot, "config.json");
                                if (File.Exists(configPath))
                                {
                                        var config = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(configPath));
                                        // A JSON boolean is used directly. A string is accepted
                                        // when bool.TryParse reads it, which ignores case, so
                                        // "True" works. Numbers and other values leave devMode
                                        // unchanged.
                                        if (config.TryGetValue("devMode", out object val)) {
                                                if (val is bool b) {
                                                        devMode = b;
                                                } else if (val is string s && bool.TryParse(s, out bool parsed)) {
                                                        devMode = parsed;
                                                }
                                        }
                                }
                                Console.WriteLine($"devMode: {devMode}");
                        }
                        catch (Exception ex)
                        {
                                Console.WriteLine("Failed to load config.json: " + ex.Message);
                        }
                }

                /// <summary>
                /// Looks for each simulator separately and turns a null result into an empty
                /// string, so callers never see null paths.
                /// </summary>
                public static MsfsExePaths DetectMsfsExePaths()
                {
                        var result = new MsfsExePaths();
                        result.FlightSimulator2020ExePath = FindMsfsExePath(
                                exeName: "FlightSimulator.exe",
                                steamAppId: "1250410",
                                xboxKnownRelativeFolders: new[] { "MicrosoftFlightSimulator\\Content", "Microsoft Flight Simulator\\Content" },
                                steamKnownCommonFolders: new[] { "MicrosoftFlightSimulator", "Microsoft Flight Simulator", "MSFS" }
                        ) ?? "";

                        result.FlightSimulator2024ExePath = FindMsfsExePath(
                                exeName: "FlightSimulator2024.exe",
                                steamAppId: "2537590",
                                xboxKnownRelativeFolders: new[] { "MicrosoftFlightSimulator2024\\Content", "Microsoft Flight Simulator 2024\\Content", "Limitless\\Content" },
                                steamKnownCommonFolders: new[] { "MSFS2024", "MicrosoftFlightSimulator2024", "Microsoft Flight Simulator 2024", "Limitless" }
                        ) ?? "";

                        return result;
                }

                /// <summary>
                /// Returns the first match from an ordered search. The order is fixed paths under
                /// each drive's XboxGames, then a full scan of that XboxGames tree, then the Steam
                /// appmanifest installdir in each common folder, then known folder names, then a
                /// full scan of every common folder. When both stores hold a copy, the Xbox one
                /// wins because it is checked first. Any exception ends the search with null.
                /// </summary>
                private static string? FindMsfsExePath(string exeName, string steamAppId, string[] xboxKnownRelativeFolders, string[] steamKnownCommonFolders)
                {
                        try
                        {
                                // Only ready fixed drives are checked, so removable, network and
                                // empty optical drives are skipped.
                                var drives = DriveInfo.GetDrives()
                                        .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                                        .Select(d => d.RootDirectory.FullName)
                                        .ToList();

                                foreach (string root in drives)
                                {
                                        string xboxGames = Path.Combine(root, "XboxGames");
                                        // Drives without an XboxGames folder are skipped before
                                        // any per-drive scan.
                                        if (!Directory.Exists(xboxGames)) continue;

                                        foreach (string rel in xboxKnownRelativeFolders)
                                        {
                                                string candidate = Path.Combine(xboxGames, rel, exeName);
                                                if (File.Exists(candidate)) return candidate;
                                        }

                                        // Runs before moving on to the next drive, so an
                                        // unexpected layout on an early drive is still found. The
                                        // scan walks the whole XboxGames tree and can take a while
                                        // on large libraries.
                                        string xboxHit = SafeFindFile(xboxGames, exeName);
                                        if (!string.IsNullOrWhiteSpace(xboxHit)) return xboxHit;
                                }

                                // The common folder list is built once and reused by the three
                                // Steam passes below.
                                var commonFolders = GetSteamCommonFolders();

                                foreach (string common in commonFolders)
                                {
                                        // installdir is a folder name relative to the common
                                        // folder, so it is joined onto that folder to make the
                                        // candidate.
                                        string? installDir = TryGetSteamInstallFolderFromManifest(common, steamAppId);
                                        if (!string.IsNullOrWhiteSpace(installDir))
                                        {
                                                string candidate = Path.Combine(common, installDir, exeName);
                                                if (File.Exists(candidate)) return candidate;
                                        }
                                }

                                // Used when no manifest exists or its installdir holds no
                                // executable. This pass tries each known folder name in every
                                // library.
                                foreach (string common in commonFolders)
                                {
                                        foreach (string folderName in steamKnownCommonFolders)
                                        {
                                                string candidate = Path.Combine(common, folderName, exeName);
                                                if (File.Exists(candidate)) return candidate;
                                        }
                                }

                                // Last resort: a recursive search of each library, run only after
                                // every cheaper check has failed.
                                foreach (string common in commonFolders)
                                {
                                        string steamHit = SafeFindFile(common, exeName);
                                        if (!string.IsNullOrWhiteSpace(steamHit)) return steamHit;
                                }
                        }
                        catch (Exception ex)
                        {
                                Console.WriteLine($"FindMsfsExePath failed for {exeName}: {ex.Message}");
                        }

                        return null;
                }
                /// <summary>
                /// Gathers every existing steamapps\common folder the probes can reach. A
                /// case-insensitive set removes duplicates, because the same library is often found
                /// both from a Steam root and from its own vdf. The list order comes from the set,
                /// which does not promise insertion order.
                /// </summary>
                private static List<string> GetSteamCommonFolders()
                {
                        var commonFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                        AddSteamRootCommonFolder(Path.Combine(programFilesX86, "Steam"));
                        AddSteamRootCommonFolder(Path.Combine(programFiles, "Steam"));

                        var fixedDrives = DriveInfo.GetDrives()
                                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed);

                        foreach (var drive in fixedDrives)
                        {
                                string root = drive.RootDirectory.FullName;

                                AddSteamRootCommonFolder(Path.Combine(root, "Steam"));
                                AddSteamRootCommonFolder(Path.Combine(root, "SteamLibrary"));
                                AddSteamRootCommonFolder(Path.Combine(root, "Games", "Steam"));
                                AddSteamRootCommonFolder(Path.Combine(root, "Games", "SteamLibrary"));
                                AddSteamRootCommonFolder(Path.Combine(root, "Program Files (x86)", "Steam"));
                                AddSteamRootCommonFolder(Path.Combine(root, "Program Files", "Steam"));

                                AddDriveLibraryFoldersFromKnownPaths(root);
                        }

                        // Local helper sharing commonFolders. It adds the root's own common folder
                        // and the common folder of each library listed in its libraryfolders.vdf,
                        // but only for folders that exist.
                        void AddSteamRootCommonFolder(string steamRoot)
                        {
                                if (string.IsNullOrWhiteSpace(steamRoot) || !Directory.Exists(steamRoot))
                                        return;

                                string primaryCommon = Path.Combine(steamRoot, "steamapps", "common");
                                if (Directory.Exists(primaryCommon))
                                        commonFolders.Add(primaryCommon);

                                string libraryFoldersVdf = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
                                foreach (string libraryRoot in ReadSteamLibraryRootsFromVdf(libraryFoldersVdf))
                                {
                                        string libraryCommon = Path.Combine(libraryRoot, "steamapps", "common");
                                        if (Directory.Exists(libraryCommon))
                                                commonFolders.Add(libraryCommon);
                                }
                        }

                        // Covers libraries with no Steam root on the drive. It checks the two
                        // direct layouts, then every child of <drive>\Games that has a steamapps
                        // folder, and also reads that child's vdf.
                        void AddDriveLibraryFoldersFromKnownPaths(string root)
                        {
                                string[] directPaths =
                                {
                                        Path.Combine(root, "SteamLibrary", "steamapps", "common"),
                                        Path.Combine(root, "Steam", "steamapps", "common")
                                };

                                foreach (string path in directPaths)
                                {
                                        if (Directory.Exists(path))
                                                commonFolders.Add(path);
                                }

                                string gamesPath = Path.Combine(root, "Games");
                                if (!Directory.Exists(gamesPath))
                                        return;

                                try
                                {
                                        // Errors while listing Games, such as access denied, are
                                        // swallowed. The folders collected so far for that drive
                                        // stay in the set.
                                        foreach (var child in Directory.EnumerateDirectories(gamesPath))
                                        {
                                                string steamapps = Path.Combine(child, "steamapps");
                                                if (!Directory.Exists(steamapps))
                                                        continue;

                                                string common = Path.Combine(steamapps, "common");
                                                if (Directory.Exists(common))
                                                        commonFolders.Add(common);

                                                string libraryFoldersVdf = Path.Combine(steamapps, "libraryfolders.vdf");
                                                foreach (string libraryRoot in ReadSteamLibraryRootsFromVdf(libraryFoldersVdf))
                                                {
                                                        string libraryCommon = Path.Combine(libraryRoot, "steamapps", "common");
                                                        if (Directory.Exists(libraryCommon))
                                                                commonFolders.Add(libraryCommon);
                                                }
                                        }
                                }
                                catch
                                {
                                }
                        }

                        return commonFolders.ToList();
                }

                /// <summary>
                /// Reads installdir from appmanifest_&lt;id&gt;.acf. That file sits in steamapps,
                /// the parent of the given common folder. Any failure, or a manifest without
                /// installdir, gives null.
                /// </summary>
                private static string? TryGetSteamInstallFolderFromManifest(string steamCommonFolder, string steamAppId)
                {
                        try
                        {
                                string? steamappsFolder = Directory.GetParent(steamCommonFolder)?.FullName;
                                if (string.IsNullOrWhiteSpace(steamappsFolder))
                                        return null;

                                string manifest = Path.Combine(steamappsFolder, $"appmanifest_{steamAppId}.acf");
                                if (!File.Exists(manifest))
                                        return null;

                                string text = File.ReadAllText(manifest);

                                // Matches "installdir", whitespace, then a quoted value that may
                                // contain backslash-escaped characters. For example, "installdir"
                                // then tabs then "Foo Bar" captures Foo Bar.
                                var m = Regex.Match(
                                        text,
                                        "\"installdir\"\\s+\"(?<dir>(?:\\\\.|[^\"])*)\"",
                                        RegexOptions.IgnoreCase);

                                if (!m.Success)
                                        return null;

                                string installDir = m.Groups["dir"].Value;
                                installDir = UnescapeSteamVdfPath(installDir);

                                return installDir;
                        }
                        catch
                        {
                                return null;
                        }
                }

                /// <summary>
                /// Lazy iterator over library root paths in a vdf file. The file is read in its own
                /// try block because C# does not allow yield return inside a try that has a catch.
                /// A missing or unreadable file yields nothing.
                /// </summary>
                private static IEnumerable<string> ReadSteamLibraryRootsFromVdf(string libraryFoldersVdf)
                {
                        if (!File.Exists(libraryFoldersVdf))
                                yield break;

                        string text;

                        try
                        {
                                text = File.ReadAllText(libraryFoldersVdf);
                        }
                        catch
                        {
                                yield break;
                        }

                        // Handles entries written as "path" "<root>" inside each numbered library
                        // block.
                        var quotedPathMatches = Regex.Matches(
                                text,
                                "\"path\"\\s+\"(?<path>(?:\\\\.|[^\"])*)\"",
                                RegexOptions.IgnoreCase);

                        foreach (Match match in quotedPathMatches)
                        {
                                string raw = match.Groups["path"].Value;
                                string fixedPath = UnescapeSteamVdfPath(raw);

                                if (!string.IsNullOrWhiteSpace(fixedPath))
                                        yield return fixedPath;
                        }

                        // Handles the flat form where a numeric key maps straight to a quoted
                        // value. Numbered keys followed by a { block do not match. Every quoted
                        // numeric key with a quoted value is yielded, and callers keep only values
                        // whose steamapps\common exists, so the same root can come out of both
                        // passes.
                        var oldStylePathMatches = Regex.Matches(
                                text,
                                "\"\\d+\"\\s+\"(?<path>(?:\\\\.|[^\"])*)\"",
                                RegexOptions.IgnoreCase);

                        foreach (Match match in oldStylePathMatches)
                        {
                                string raw = match.Groups["path"].Value;
                                string fixedPath = UnescapeSteamVdfPath(raw);

                                if (!string.IsNullOrWhiteSpace(fixedPath))
                                        yield return fixedPath;
                        }
                }

                /// <summary>
                /// Undoes vdf escaping. A doubled backslash becomes one, so D:\\SteamLibrary reads
                /// as D:\SteamLibrary, and an escaped slash becomes a plain slash. Surrounding
                /// whitespace is trimmed.
                /// </summary>
                private static string UnescapeSteamVdfPath(string path)
                {
                        return path
                                .Replace(@"\\", @"\")
                                .Replace(@"\/", "/")
                                .Trim();
                }
                /// <summary>
                /// Depth-first search with an explicit stack, so deep trees cannot overflow the
                /// call stack. Each folder's own files are checked before its subfolders are
                /// queued. Folders that throw, such as those without access, are skipped silently.
                /// Returns the first match found or null, with no depth limit.
                /// </summary>
                private static string? SafeFindFile(string rootFolder, string fileName)
                {
                        var stack = new Stack<string>();
                        stack.Push(rootFolder);

                        while (stack.Count > 0)
                        {
                                string folder = stack.Pop();

                                try
                                {
                                        // fileName is used as the search pattern, so a plain
                                        // executable name matches only that exact file in this
                                        // folder.
                                        foreach (var file in Directory.EnumerateFiles(folder, fileName))
                                                return file;

                                        foreach (var sub in Directory.EnumerateDirectories(folder))
                                                stack.Push(sub);
                                }
                                catch
                                {
                                }
                        }

                        return null;
                }

                /// <summary>
                /// Expands each install into the subfolders where packages may live. MSFS2024 gets
                /// six roots and MSFS2020 gets four, and any other Sim value adds none. Type keeps
                /// the exact subfolder, while KeyTypeForApi and SimDirKind fold them into Community
                /// or Official. For example, Official\Steam is reported as Official. Folder
                /// existence is not checked here.
                /// </summary>
                private static List<(string Sim, string Type, string Path, string KeyTypeForApi, string SimDirKind)> BuildPackageRootsFromInstalls(IEnumerable<MsfsInstallInfo> installs) {
                        var roots = new List<(string Sim, string Type, string Path, string KeyTypeForApi, string SimDirKind)>();
                        foreach (var install in installs) {
                                if (install.Sim == "MSFS2024") {
                                        roots.Add((install.Sim, "Community", Path.Combine(install.InstalledPackagesPath, "Community"), "Community", "Community"));
                                        roots.Add((install.Sim, "Community2024", Path.Combine(install.InstalledPackagesPath, "Community2024"), "Community", "Community"));
                                        roots.Add((install.Sim, "Official", Path.Combine(install.InstalledPackagesPath, "Official"), "Official", "Official"));
                                        roots.Add((install.Sim, "Official2024", Path.Combine(install.InstalledPackagesPath, "Official2024"), "Official", "Official"));
                                        roots.Add((install.Sim, "OneStore", Path.Combine(install.InstalledPackagesPath, "Official", "OneStore"), "Official", "Official"));
                                        roots.Add((install.Sim, "Steam", Path.Combine(install.InstalledPackagesPath, "Official", "Steam"), "Official", "Official"));
                                } else if (install.Sim == "MSFS2020") {
                                        roots.Add((install.Sim, "Community", Path.Combine(install.InstalledPackagesPath, "Community"), "Community", "Community"));
                                        roots.Add((install.Sim, "Official", Path.Combine(install.InstalledPackagesPath, "Official"), "Official", "Official"));
                                        roots.Add((install.Sim, "OneStore", Path.Combine(install.InstalledPackagesPath, "Official", "OneStore"), "Official", "Official"));
                                        roots.Add((install.Sim, "Steam", Path.Combine(install.InstalledPackagesPath, "Official", "Steam"), "Official", "Official"));
                                }
                        }
                        return roots;
                }

                /// <summary>
                /// Starts from CloneSimDirectories(baseSimDirectories) and merges in each install.
                /// The entry key comes from NormaliseSimDirectoryKey, and the install's cfg and
                /// packages paths are added through AddDistinctPath.
                /// </summary>
                private static Dictionary<string, MsfsSimDirectories> BuildSimDirectoriesFromInstalls(
                        IEnumerable<MsfsInstallInfo> installs,
                        IEnumerable<(string Sim, string Type, string Path, string KeyTypeForApi, string SimDirKind)> packageRoots,
                        Dictionary<string, MsfsSimDirectories>? baseSimDirectories) {
                        var result = CloneSimDirectories(baseSimDirectories);

                        foreach (var install in installs) {
                                string simKey = NormaliseSimDirectoryKey(install.Sim);
                                if (!result.TryGetValue(simKey, out MsfsSimDirectories? dirs)) {
                                        dirs = new MsfsSimDirectories();
                                        result[simKey] = dirs;
                                }

                                AddDistinctPath(dirs.UserCfgPaths, install.UserCfgPath);
                                AddDistinctPath(dirs.InstalledPackagesPaths, install.InstalledPackagesPath);

                                // Roots are matched on the raw Sim label, ignoring case, and only
                                // folders that exist on disk are recorded. Each is sorted into
                                // CommunityPaths or OfficialPaths by SimDirKind.
                                foreach (var root in packageRoots.Where(x => x.Sim.Equals(install.Sim, StringComparison.OrdinalIgnoreCase) && Directory.Exists(x.Path))) {
                                        if (root.SimDirKind.Equals("Community", StringComparison.OrdinalIgnoreCase))
                                                AddDistinctPath(dirs.CommunityPaths, root.Path);
                                        if (root.SimDirKind.Equals("Official", StringComparison.OrdinalIgnoreCase))
                                                AddDistinctPath(dirs.OfficialPaths, root.Path);
                                }
                        }

                        return result;
                }

                /// <summary>
                /// Accepts a setting stored either as a plain string or as an object. For an
                /// object, "path", "value" and "fullPath" are tried in that order and the first
                /// non-blank string wins. For example, {"path":"", "fullPath":"D:\\Pkgs"} gives
                /// D:\Pkgs. Blank values, other JSON kinds and errors give null.
                /// </summary>
                private static string? ExtractSettingsPath(JsonElement token) {
                        try {
                                if (token.ValueKind == JsonValueKind.String) {
                                        string? value = token.GetString()?.Trim();
                                        return string.IsNullOrWhiteSpace(value) ? null : value;
                                }

                                if (token.ValueKind == JsonValueKind.Object) {
                                        string[] pathProperties = { "path", "value", "fullPath" };
                                        foreach (string propertyName in pathProperties) {
                                                if (token.TryGetProperty(propertyName, out JsonElement pathTokenValue) && pathTokenValue.ValueKind == JsonValueKind.String) {
                                                        string? value = pathTokenValue.GetString()?.Trim();
                                                        if (!string.IsNullOrWhiteSpace(value)) return value;
                                                }
                                        }
                                }
                        } catch {
                        }

                        return null;
                }

                /// <summary>
                /// Flattens any nesting of arrays and objects into a path list. An object that
                /// carries a recognised path property counts as one entry and is not searched
                /// further. Other objects are searched through all their property values. For
                /// example, ["A", {"path":"B"}, {"x":{"value":"C"}}] adds A, B and C.
                /// </summary>
                private static void AddSettingsPathsFromToken(List<string> output, JsonElement token) {
                        try {
                                if (token.ValueKind == JsonValueKind.Array) {
                                        foreach (JsonElement child in token.EnumerateArray()) {
                                                AddSettingsPathsFromToken(output, child);
                                        }
                                        return;
                                }

                                if (token.ValueKind == JsonValueKind.Object) {
                                        string? objectPath = ExtractSettingsPath(token);
                                        if (objectPath != null) {
                                                AddDistinctPath(output, objectPath);
                                                return;
                                        }

                                        foreach (JsonProperty child in token.EnumerateObject()) {
                                                AddSettingsPathsFromToken(output, child.Value);
                                        }
                                        return;
                                }

                                string? stringPath = ExtractSettingsPath(token);
                                if (stringPath != null) AddDistinctPath(output, stringPath);
                        } catch {
                        }
                }

                /// <summary>
                /// Returns an empty list, never null, when the property is missing or cannot be
                /// read.
                /// </summary>
                private static List<string> GetSettingsPathList(JsonElement simObject, string propertyName) {
                        var result = new List<string>();
                        try {
                                if (simObject.TryGetProperty(propertyName, out JsonElement token)) {
                                        AddSettingsPathsFromToken(result, token);
                                }
                        } catch {
                        }
                        return result;
                }

                /// <summary>
                /// Starts from defaults that name the sim and executable with Detected false, then
                /// overrides them from an optional "launch" object. An explicit JSON true or false
                /// sets Detected. Without one, Detected is true exactly when a non-blank exePath
                /// was read, so "detected":"yes" counts only if exePath is present.
                /// </summary>
                private static MsfsLaunchInfo ReadLaunchInfoFromSettings(JsonElement simObject, string sim, string exeName) {
                        var result = new MsfsLaunchInfo {
                                Detected = false,
                                Sim = sim,
                                ExeName = exeName,
                                ExePath = null,
                                WorkingDirectory = null
                        };

                        try {
                                if (!simObject.TryGetProperty("launch", out JsonElement launch) || launch.ValueKind != JsonValueKind.Object) {
                                        return result;
                                }

                                if (launch.TryGetProperty("sim", out JsonElement simToken) && simToken.ValueKind == JsonValueKind.String) {
                                        result.Sim = simToken.GetString() ?? sim;
                                }

                                if (launch.TryGetProperty("exeName", out JsonElement exeToken) && exeToken.ValueKind == JsonValueKind.String) {
                                        result.ExeName = exeToken.GetString() ?? exeName;
                                }

                                if (launch.TryGetProperty("exePath", out JsonElement exePathToken)) {
                                        result.ExePath = ExtractSettingsPath(exePathToken);
                                }

                                if (launch.TryGetProperty("workingDirectory", out JsonElement workingDirectoryToken)) {
                                        result.WorkingDirectory = ExtractSettingsPath(workingDirectoryToken);
                                }

                                if (launch.TryGetProperty("detected", out JsonElement detectedToken)) {
                                        if (detectedToken.ValueKind == JsonValueKind.True || detectedToken.ValueKind == JsonValueKind.False) {
                                                result.Detected = detectedToken.GetBoolean();
                                        } else {
                                                result.Detected = !string.IsNullOrWhiteSpace(result.ExePath);
                                        }
                                } else {
                                        result.Detected = !string.IsNullOrWhiteSpace(result.ExePath);
                                }
                        } catch {
                        }

                        return result;
                }

                /// <summary>
                /// Walks the path Settings.json, root.loggedInUserID, the object keyed by that user
                /// id, .index, .msfsDirectories, with an optional "sims" wrapper. Any missing or
                /// wrongly typed step returns null, as does any exception, so null means no usable
                /// saved directories. An empty result is never returned for that case.
                /// </summary>
                public static Dictionary<string, MsfsSimDirectories>? TryLoadMsfsDirectoriesFromSettings() {
                        try {
                                string settingsPath = Environment.ExpandEnvironmentVariables(@"%AppData%\lanroNor\Settings.json");
                                if (!File.Exists(settingsPath)) return null;

                                using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
                                JsonElement rootElement = doc.RootElement;
                                if (!rootElement.TryGetProperty("root", out JsonElement root) || root.ValueKind != JsonValueKind.Object) return null;
                                if (!root.TryGetProperty("loggedInUserID", out JsonElement loggedInToken) || loggedInToken.ValueKind != JsonValueKind.String) return null;

                                string userId = loggedInToken.GetString()!;
                                if (string.IsNullOrWhiteSpace(userId)) return null;
                                if (!rootElement.TryGetProperty(userId, out JsonElement userSettings) || userSettings.ValueKind != JsonValueKind.Object) return null;
                                if (!userSettings.TryGetProperty("index", out JsonElement index) || index.ValueKind != JsonValueKind.Object) return null;
                                if (!index.TryGetProperty("msfsDirectories", out JsonElement msfsDirectories) || msfsDirectories.ValueKind != JsonValueKind.Object) return null;

                                JsonElement simsObject = msfsDirectories;
                                if (msfsDirectories.TryGetProperty("sims", out JsonElement simsToken) && simsToken.ValueKind == JsonValueKind.Object)
                                        simsObject = simsToken;

                                // Sims that are absent from the settings keep whatever
                                // CreateDefaultSimDirectories supplied.
                                var result = CreateDefaultSimDirectories();

                                // Replaces the sim's entry with the saved lists, then rebuilds
                                // InstalledPackagesPaths. An entry that points at UserCfg.opt is
                                // moved into UserCfgPaths and resolved through
                                // GetInstalledPackagesPathFromUserCfg. Fully qualified folders are
                                // kept. Relative entries, such as Packages alone, are traced and
                                // dropped.
                                void ReadSim(string simKey, string sim, string exeName) {
                                        if (!simsObject.TryGetProperty(simKey, out JsonElement simObject) || simObject.ValueKind != JsonValueKind.Object) return;

                                        result[simKey] = new MsfsSimDirectories {
                                                UserCfgPaths = GetSettingsPathList(simObject, "userCfgPaths"),
                                                InstalledPackagesPaths = GetSettingsPathList(simObject, "installedPackagesPaths"),
                                                CommunityPaths = GetSettingsPathList(simObject, "communityPaths"),
                                                OfficialPaths = GetSettingsPathList(simObject, "officialPaths"),
                                                Launch = ReadLaunchInfoFromSettings(simObject, sim, exeName)
                                        };

                                        var dirs = result[simKey];
                                        var validRoots = new List<string>();
                                        foreach (string rawPath in dirs.InstalledPackagesPaths) {
                                                // Trailing slashes are trimmed first so a value like
                                                // ...\UserCfg.opt\ is still recognised as the file.
                                                if (Path.GetFileName(rawPath.TrimEnd('\\', '/')).Equals("UserCfg.opt", StringComparison.OrdinalIgnoreCase)) {
                                                        AddDistinctPath(dirs.UserCfgPaths, rawPath);
                                                        string? valid = GetInstalledPackagesPathFromUserCfg(rawPath);
                                                        if (valid != null) AddDistinctPath(validRoots, valid);
                                                } else if (Path.IsPathFullyQualified(rawPath)) {
                                                        AddDistinctPath(validRoots, rawPath);
                                                } else {
                                                        TraceAircraftIdentity($"[MSFS Discovery] Ignoring relative saved packages root: sim={simKey}, path='{rawPath}'.");
                                                }
                                        }
                                        dirs.InstalledPackagesPaths = validRoots;
                                }

                                // The 2020 sim is stored under the key "MSFS" and the 2024 one
                                // under "MSFS2024". The second argument only seeds the default
                                // Launch.Sim value.
                                ReadSim("MSFS", "2020", "FlightSimulator.exe");
                                ReadSim("MSFS2024", "2024", "FlightSimulator2024.exe");
                                return result;
                        } catch (Exception ex) {
                                Console.WriteLine("Failed to load MSFS directories from Settings.json: " + ex.Message);
                                return null;
                        }
                }

                /// <summary>
                /// Turns saved directories into package-root tuples. The settings key "MSFS" is
                /// relabelled "MSFS2020" so it matches the labels used by
                /// BuildPackageRootsFromInstalls. Null lists are treated as empty. Each saved
                /// Community and Official path goes to AddSimDirectory, and further roots come from
                /// AddMsfsSimDirectories.
                /// </summary>
                private static List<(string Sim, string Type, string Path, string KeyTypeForApi, string SimDirKind)> BuildPackageRootsFromSimDirectories(Dictionary<string, MsfsSimDirectories> simDirectories) {
                        var packageRoots = new List<(string Sim, string Type, string Path, string KeyTypeForApi, string SimDirKind)>();
                        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var ctx = new MsfsDetectionContext { packageRoots = packageRoots, seenPaths = seenPaths };
                        var sims = new[] { new { Key = "MSFS", Sim = "MSFS2020" }, new { Key = "MSFS2024", Sim = "MSFS2024" } };
                        foreach (var sim in sims) {
                                if (!simDirectories.TryGetValue(sim.Key, out MsfsSimDirectories? dirs) || dirs == null) continue;
                                foreach (var path in dirs.CommunityPaths ?? new List<string>()) AddSimDirectory(sim.Sim, "Community", path, "Community", "Community", ref ctx);
                                foreach (var path in dirs.OfficialPaths ?? new List<string>()) AddSimDirectory(sim.Sim, "Official", path, "Official", "Official", ref ctx);
                                AddMsfsSimDirectories(sim.Key, sim.Sim, dirs, ref ctx);
                        }
                        return packageRoots;
                }

                /// <summary>
                /// Fills the snapshot's text summary. Cfg and packages paths from all sims are
                /// joined with " | " after blanks are dropped and duplicates are removed ignoring
                /// case, so "C:\A" and "c:\a" appear once. CommunityPaths takes every root whose
                /// SimDirKind is Community, including Community2024. CommunityPath is the first of
                /// those, or an empty string when there are none.
                /// </summary>
                private static void ApplyPathSummaryToSnapshot(
                        InstalledScenerySnapshot snapshot,
                        Dictionary<string, MsfsSimDirectories> simDirectories,
                        IEnumerable<(string Sim, string Type, string Path, string KeyTypeForApi, string SimDirKind)> packageRoots) {
                        snapshot.UserCfgPath = string.Join(" | ", simDirectories.Values.SelectMany(x => x.UserCfgPaths ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase));
                        snapshot.InstalledPackagesPath = string.Join(" | ", simDirectories.Values.SelectMany(x => x.InstalledPackagesPaths ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase));
                        snapshot.CommunityPaths = packageRoots.Where(x => x.SimDirKind.Equals("Community", StringComparison.OrdinalIgnoreCase)).Select(x => x.Path).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        snapshot.CommunityPath = snapshot.CommunityPaths.FirstOrDefault() ?? "";
                }
        }
}
