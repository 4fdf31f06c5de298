/*
 * Keeps a desktop app's server-side session record and its local EFB files root in step with the
 * server. The startup log returns a session ID, and the session-end log later awaits it through
 * the shared `_lanroNorSessionStart` task and sends it back once. The validate-response appliers
 * reset the static premium, founder and dev-environment flags and then rebuild them from a flat
 * string dictionary. `EnsureRequiredEfbFoldersExistAsync` uses `DevEnvFolderName`: it downloads
 * missing server-listed folders and deletes any folder the server does not list.
 * `PostEfbFolderHashesAsync` then re-downloads folders whose hashes the server rejects. Shared
 * position and blocked-folder state is guarded by dedicated locks, and a launcher-argument guard
 * decides whether startup may continue.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Principal;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ralveRio

{
    internal partial class Program
    {
        /// <summary>
        /// Returns the server-issued session ID, or null on any failure. Every exception is caught,
        /// so startup never fails because of this log.
        /// </summary>
        private static async Task<string?> LogLanroNorStartupAsync(string? startupAccessCode)
        {
            // With no token there is no network call, and the null result later makes the
            // session-end log send nothing.
            if (string.IsNullOrWhiteSpace(startupAccessCode))
            {
                Console.WriteLine("Startup log skipped because there is no validated access token.");
                return null;
            }

            try
            {
                var fileVersion = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
                // The version falls back in order: file version, product version, assembly
                // version, then the literal "0.0.0".
                var currentVersion = fileVersion.FileVersion
                    ?? fileVersion.ProductVersion
                    ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                    ?? "0.0.0";
                // The value "unknown" means the stream has not been resolved yet, so it is looked
                // up again here.
                var stream = UsageStream;
                // Only the listed exception types are swallowed, which leaves `stream` as
                // "unknown". Any other exception reaches the outer catch and the method returns
                // null.
                if (stream == "unknown")
                {
                    // Keep the stream attribution even if startup begins before the shell stream handshake has completed.
                    try { stream = await GetAppStreamAsync().ConfigureAwait(false); }
                    catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or UnauthorizedAccessException or InvalidOperationException or JsonException) { }
                }

                // A request slower than 10 seconds throws, is caught below, and yields no session
                // ID.
                using var client = new HostedHttpClient { Timeout = TimeSpan.FromSeconds(10) };
                using var request = new HttpRequestMessage(HttpMethod.Post, "https://api2.portal.example/auth/logStartup.php");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", startupAccessCode);
                request.Content = new StringContent(
                    JsonConvert.SerializeObject(new { action = "start", version = currentVersion, stream }),
                    Encoding.UTF8,
                    "application/json");

                using var response = await client.SendAsync(request);
                var responseBody = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    // A non-JSON body makes `JObject.Parse` throw, and the outer catch returns
                    // null. A missing or blank `sessionID` also gives null.
                    var sessionId = JObject.Parse(responseBody)["sessionID"]?.Value<string>();
                    if (string.IsNullOrWhiteSpace(sessionId))
                    {
                        Console.WriteLine("lanroNor startup log did not return a session ID.");
                        return null;
                    }

                    Console.WriteLine($"lanroNor startup logged for version {currentVersion}; session {sessionId}.");
                    return sessionId;
                }

                // A non-success status only logs here and then falls through to the final `return
                // null`.
                Console.WriteLine($"Unable to log lanroNor startup (HTTP {(int)response.StatusCode}): {responseBody}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to log lanroNor startup: " + ex.Message);
            }

            return null;
        }

        // Sends the session's end event only once; bounded to 2 s total (startup may still be in flight).
        private static async Task LogLanroNorSessionEndAsync(string exitReason, int exitCode)
        {
            // The atomic swap lets exactly one caller proceed: the first sees 0, later callers see
            // 1 and return. The flag is never cleared here, so a failed first attempt is not
            // retried.
            if (Interlocked.Exchange(ref _lanroNorSessionEndSent, 1) == 1)
            {
                return;
            }

            // One 2-second token covers waiting for the startup task, sending and reading. The
            // budget is total, not per step.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                // If the startup log is still running, this waits only for what remains of the
                // budget. For example, a startup call needing 3 seconds is cancelled at 2 seconds
                // and caught below. A startup that failed yields null, and nothing is sent.
                var sessionId = await Volatile.Read(ref _lanroNorSessionStart).WaitAsync(deadline.Token).ConfigureAwait(false);
                // The static access code is read at send time, so a blank code at shutdown
                // suppresses the end event.
                var token = accessCode;
                if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(token))
                {
                    return;
                }

                // No client timeout is set here; the deadline token alone bounds this request.
                using var client = new HostedHttpClient();
                using var request = new HttpRequestMessage(HttpMethod.Post, "https://api2.portal.example/auth/logStartup.php");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // `lastSeenSimLoc` serialises as JSON null when no valid position was ever
                // recorded.
                request.Content = new StringContent(
                    JsonConvert.SerializeObject(new { action = "end", sessionID = sessionId, exitReason, exitCode, lastSeenSimLoc = GetLastKnownSimPositionSnapshot() }),
                    Encoding.UTF8,
                    "application/json");
                using var response = await client.SendAsync(request, deadline.Token).ConfigureAwait(false);
                var result = await response.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"lanroNor session {sessionId} end logged ({exitReason}).");
                }
                else
                {
                    Console.WriteLine($"Unable to log lanroNor session end (HTTP {(int)response.StatusCode}): {result}");
                }
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
                // Only cancellation from this method's own deadline lands here; any other
                // cancellation goes to the general catch.
                Console.WriteLine("lanroNor session end logging exceeded its shutdown budget.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to log lanroNor session end: " + ex.Message);
            }
        }

        /// <summary>
        /// Stores a position only if both values are finite and inside ±90 latitude and ±180
        /// longitude; anything else is silently ignored.
        /// </summary>
        private static void RememberLastKnownSimPosition(double latitude, double longitude)
        {
            if (!double.IsFinite(latitude)
                || !double.IsFinite(longitude)
                || latitude < -90
                || latitude > 90
                || longitude < -180
                || longitude > 180)
            {
                return;
            }

            // The rounded values are used only for the filter below; the stored position keeps
            // full precision.
            var lat2 = Math.Round(latitude, 2);
            var lon3 = Math.Round(longitude, 3);
            // Positions that round to latitude 0 with longitude 0 or 90 are dropped. For example,
            // (0.004, 89.9996) rounds to (0.00, 90.000) and is ignored.
            if (lat2 == 0 && (lon3 == 0 || lon3 == 90))
            {
                return;
            }

            // Latitude and longitude are written under one lock, so the snapshot never pairs one
            // update's latitude with another's longitude.
            lock (_lastKnownSimPositionLock)
            {
                _lastKnownSimLatitude = latitude;
                _lastKnownSimLongitude = longitude;
            }
        }

        private static JObject? GetLastKnownSimPositionSnapshot()
        {
            lock (_lastKnownSimPositionLock)
            {
                // Both fields stay null until the first accepted position, so the result is null
                // until then.
                if (_lastKnownSimLatitude is not double latitude || _lastKnownSimLongitude is not double longitude)
                {
                    return null;
                }

                // The copy is rounded to five decimals: 47.1234567 becomes 47.12346.
                return new JObject
                {
                    ["latitude"] = Math.Round(latitude, 5),
                    ["longitude"] = Math.Round(longitude, 5)
                };
            }
        }

        /// <summary>
        /// Both outputs are cleared first, so a response with none of the keys leaves the user
        /// non-premium. A truthy flag key wins over every expiry key. A flag that is present but
        /// falsy, such as "0", does not stop the search; the expiry keys are still checked.
        /// </summary>
        private static void ApplyPremiumStatusFromValidateResponse(Dictionary<string, string> json)
        {
            IsPremiumUser = false;
            PremiumExpiresUtc = null;

            // A flat 1/0 (or yes/true) premium indicator is treated as authoritative.
            foreach (var flagKey in new[] { "isPremium", "premium", "premiumActive", "hasPremium", "isPrem" })
            {
                if (json.TryGetValue(flagKey, out var flagValue) && IsTruthyString(flagValue))
                {
                    IsPremiumUser = true;
                    Console.WriteLine($"Premium status from validate response: active ({flagKey}={flagValue})");
                    return;
                }
            }

            // Otherwise use the subscription expiry UTC timestamp.
            foreach (var expiryKey in new[] { "premExp", "premiumExpiry", "premiumExpires", "premiumExpiresUtc" })
            {
                if (json.TryGetValue(expiryKey, out var rawExpiry) && TryParsePremiumExpiryUtc(rawExpiry, out var expiryUtc))
                {
                    // The expiry is kept in round-trip ISO 8601 form; a past expiry is still
                    // stored, but premium is false.
                    PremiumExpiresUtc = expiryUtc.ToString("o");
                    IsPremiumUser = expiryUtc > DateTimeOffset.UtcNow;
                    Console.WriteLine($"Premium status from validate response: {(IsPremiumUser ? "active" : "expired")} ({expiryKey}={PremiumExpiresUtc})");
                    return;
                }
            }

            Console.WriteLine("Premium status from validate response: inactive");
        }

        /// <summary>
        /// Turns off Premium-only preferences in this user's settings and empties the Launchpad
        /// list. A failure in either part is logged, not thrown.
        /// </summary>
        private static void ResetPremiumOnlySettingsForNonPremiumUser(string userId)
        {
            if (!WebServer.TryUpdateSettings(settings =>
            {
                // The callback returns whether anything changed. A user with no `index` object is
                // left untouched.
                if (settings[userId]?["index"] is not JObject index) return false;
                bool changed = false;
                foreach (var key in new[] { "backgroundSyncAirline", "logoLinkAirline", "autoHostModeOnAppConnect", "vatsimPlayback" })
                {
                    var token = index[key];
                    // Any present value that is not boolean false is forced to false. A string
                    // "true" or a number 1 is reset, boolean false is left alone, and a missing
                    // key stays missing.
                    if (token is not null && (token.Type != JTokenType.Boolean || token.Value<bool>()))
                    {
                        index[key] = false;
                        changed = true;
                    }
                }
                return changed;
            }, "reset Premium-only settings for non-Premium user " + userId))
            {
                Console.WriteLine("[Premium settings] Unable to reset Premium-only preferences.");
            }

            try
            {
                // The reset is written only when the settings file exists and at least one
                // executable is configured, which avoids needless rewrites.
                if (File.Exists(LaunchpadSettingsPath) && GetConfiguredLaunchpadExecutables().Count > 0)
                {
                    if (TrySaveLaunchpadExecutables(new JArray(), out var error))
                        Console.WriteLine("[Premium settings] Launchpad configuration reset for non-Premium user.");
                    else
                        Console.WriteLine("[Premium settings] Unable to reset Launchpad configuration: " + error);
                }
            }
            catch (Exception ex) { Console.WriteLine("[Premium settings] Unable to reset Launchpad configuration: " + ex.Message); }
        }

        /// <summary>
        /// Unlike premium, the first founder key that is present decides, even if it is falsy. With
        /// isFounder="0" and founder="1", the result is not founder.
        /// </summary>
        private static void ApplyFounderStatusFromValidateResponse(Dictionary<string, string> json)
        {
            IsFounderUser = false;
            foreach (var flagKey in new[] { "isFounder", "founder", "founderUser" })
            {
                if (json.TryGetValue(flagKey, out var flagValue))
                {
                    IsFounderUser = IsTruthyString(flagValue);
                    Console.WriteLine($"Founder status from validate response: {(IsFounderUser ? "founder" : "not founder")} ({flagKey}={flagValue})");
                    return;
                }
            }

            Console.WriteLine("Founder status from validate response: not supplied; defaulting to false");
        }

        /// <summary>
        /// Grants dev-environment access only on a truthy `hasDevEnv`, and binds a folder only when
        /// access is granted.
        /// </summary>
        private static void ApplyDevEnvAccessFromValidateResponse(Dictionary<string, string> json)
        {
            HasDevEnvAccess = false;
            DevEnvFolderName = "";
            if (json.TryGetValue("hasDevEnv", out var raw))
            {
                HasDevEnvAccess = IsTruthyString(raw);
                // The anchored pattern accepts exactly `lanronor_dev_` followed by 12 letters,
                // digits, underscores or hyphens. Any other value leaves `DevEnvFolderName` empty.
                if (HasDevEnvAccess && json.TryGetValue("devEnvFolder", out var folder)
                    && Regex.IsMatch(folder ?? "", @"\Aefbx_dev_[A-Za-z0-9_-]{12}\z", RegexOptions.CultureInvariant))
                    DevEnvFolderName = folder;
                Console.WriteLine($"DevEnv access from validate response: {(HasDevEnvAccess ? "granted" : "not granted")}; " + $"folder binding: {(DevEnvFolderName.Length > 0 ? "present" : "missing")}");
            }
            else
                Console.WriteLine("DevEnv access not supplied; defaulting to not granted");
        }

        /// <summary>
        /// Parses an expiry given as Unix seconds, Unix milliseconds or a date string. Blank,
        /// "null" and "never" all count as no expiry.
        /// </summary>
        private static bool TryParsePremiumExpiryUtc(string? value, out DateTimeOffset expiryUtc)
        {
            expiryUtc = default;
            if (string.IsNullOrWhiteSpace(value)) return false;
            var trimmed = value.Trim();
            if (trimmed.Equals("null", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("never", StringComparison.OrdinalIgnoreCase))
                return false;
            if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epoch))
            {
                try
                {
                    // Values above 10,000,000,000 are taken as milliseconds, so a 13-digit value
                    // is milliseconds and a 10-digit value is seconds. A value outside the
                    // supported range throws, and the catch returns false.
                    expiryUtc = epoch > 10_000_000_000L
                        ? DateTimeOffset.FromUnixTimeMilliseconds(epoch)
                        : DateTimeOffset.FromUnixTimeSeconds(epoch);
                    return true;
                }
                catch { return false; }
            }

            // Text with no offset is assumed UTC, and the result is adjusted to UTC.
            return DateTimeOffset.TryParse(
                trimmed,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out expiryUtc);
        }

        /// <summary>
        /// After trimming, only "1", "true", "yes", "active" or "premium" count as true, in any
        /// case.
        /// </summary>
        private static bool IsTruthyString(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var trimmed = value.Trim();
            return trimmed.Equals("1", StringComparison.OrdinalIgnoreCase)
                   || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase)
                   || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase)
                   || trimmed.Equals("active", StringComparison.OrdinalIgnoreCase)
                   || trimmed.Equals("premium", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is the reverse of `IsTruthyString`: any non-blank value except "null", "0", "false"
        /// or "no" counts as set. "2" and "Y" therefore mark an app premium.
        /// </summary>
        private static bool IsPremiumAppFlagSet(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var trimmed = value.Trim();
            return !trimmed.Equals("null", StringComparison.OrdinalIgnoreCase)
                   && !trimmed.Equals("0", StringComparison.OrdinalIgnoreCase)
                   && !trimmed.Equals("false", StringComparison.OrdinalIgnoreCase)
                   && !trimmed.Equals("no", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An app is premium if any of the three keys holds a set value. Null metadata means not
        /// premium.
        /// </summary>
        private static bool IsPremiumAppMetadata(Dictionary<string, string>? metadata)
        {
            if (metadata is null) return false;
            foreach (var key in new[] { "isPrem", "isPremium", "premium" })
            {
                if (metadata.TryGetValue(key, out var value) && IsPremiumAppFlagSet(value))
                    return true;
            }
            return false;
        }

        public static bool IsPremiumAppFlagValueSet(string? value)
            => IsPremiumAppFlagSet(value);

        /// <summary>
        /// This does nothing for premium users and blank names, so only non-premium sessions record
        /// blocked folders.
        /// </summary>
        public static void TrackBlockedPremiumAppFolderForNonPremiumUser(string folderName)
        {
            if (IsPremiumUser || string.IsNullOrWhiteSpace(folderName)) return;
            TrackBlockedPremiumAppFolder(folderName);
        }

        public static void DeleteLocalPremiumAppFolderForNonPremiumUser(string folderName)
        {
            if (IsPremiumUser || string.IsNullOrWhiteSpace(folderName)) return;
            // Deletion is confined to the EFB files root through the overload below.
            DeleteLocalPremiumAppFolderForNonPremiumUser(GetEfbFilesRoot(), folderName);
        }

        /// <summary>
        /// Returns the trimmed first non-blank value among the keys, in order. With appID blank and
        /// id " abc ", the result is "abc". It returns "" when nothing matches.
        /// </summary>
        private static string GetMetadataValue(Dictionary<string, string>? metadata, params string[] keys)
        {
            if (metadata is null) return "";
            foreach (var key in keys)
            {
                if (metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
            return "";
        }

        /// <summary>
        /// Each install validation clears the set first, so entries from an earlier pass do not
        /// carry over.
        /// </summary>
        private static void ResetBlockedPremiumAppFolders()
        {
            lock (_blockedPremiumAppsLock)
            {
                _blockedPremiumAppFolders.Clear();
            }
        }

        private static void TrackBlockedPremiumAppFolder(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName)) return;
            lock (_blockedPremiumAppsLock)
            {
                _blockedPremiumAppFolders.Add(folderName.Trim());
            }
        }

        private static bool IsBlockedPremiumAppFolder(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName)) return false;
            lock (_blockedPremiumAppsLock)
            {
                return _blockedPremiumAppFolders.Contains(folderName.Trim());
            }
        }

        public static bool ShouldServeNotPremForAppFolder(string folderName)
            => false;

        /// <summary>
        /// Deletes only a single folder directly under the root. Names with separators or invalid
        /// characters are rejected first.
        /// </summary>
        private static void DeleteLocalPremiumAppFolderForNonPremiumUser(string rootPath, string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName)) return;
            folderName = folderName.Trim();
            if (folderName != Path.GetFileName(folderName) || folderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Console.WriteLine("Skipping invalid premium app folder name from validateInstall.php: " + folderName);
                return;
            }

            // A trailing separator is appended so the prefix test cannot match a sibling path,
            // such as a root `efb` against `efb2`. A name of ".." resolves to the parent directory
            // and is skipped here.
            var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(Path.Combine(root, folderName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Skipping unsafe premium app folder path: " + target);
                return;
            }
            if (!Directory.Exists(target)) return;

            // The loading label is updated before the recursive delete. A delete failure is logged
            // and does not stop startup.
            browserWindowInstance?.UpdateLoadingLabel("Removing premium app " + folderName);
            try
            {
                Console.WriteLine("Non-premium user: deleting premium app folder '" + folderName + "'.");
                Directory.Delete(target, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to delete premium app folder '" + folderName + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the access code, builds the set of folders that should exist, downloads missing
        /// server-listed folders, then deletes every other top-level folder. The dev folder must
        /// already be set by `ApplyDevEnvAccessFromValidateResponse`, or it counts as unexpected.
        /// </summary>
        private static async Task EnsureRequiredEfbFoldersExistAsync(string accessCode, bool failOnRemoteError = false)
        {
            string rootPath = GetEfbFilesRoot();
            if (!Directory.Exists(rootPath))
            {
                Directory.CreateDirectory(rootPath);
            }

            using var client = new HostedHttpClient();
            var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("code", accessCode) });

            browserWindowInstance?.UpdateLoadingLabel("VALIDATING INSTALLATION");
            // Errors from the stream lookup or the request itself are not caught here and reach
            // the caller. A non-success status throws only when `failOnRemoteError` is set.
            var response = await client.PostAsync("https://portal.example/php/validateInstall.php?stream=" + await GetAppStreamAsync(), content);
            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine("Failed to fetch required EFB folders.");
                if (failOnRemoteError)
                {
                    throw new Exception("Failed to fetch required EFB folders.");
                }
                return;
            }

            var json = await response.Content.ReadAsStringAsync();
            // The body maps folder names to string metadata. A JSON null gives an empty map, so
            // only the built-in folders stay expected and all others are deleted.
            var remoteApps = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(json)
                             ?? new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            ResetBlockedPremiumAppFolders();

            // The set ignores case, so a local "CSS" folder matches "css" and survives.
            var expectedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "css",
                "js",
                "json",
                "audio",
                "img",
                "pdfviewer",
                "fonts",
                "notPrem"
            };
            if (!string.IsNullOrWhiteSpace(DevEnvFolderName)) expectedFolders.Add(DevEnvFolderName);

            // Each non-blank key is marked as expected before its ID is checked, so an entry
            // without an ID is kept on disk but never downloaded.
            foreach (var existing in remoteApps)
            {
                var folderName = (existing.Key ?? "").Trim();
                if (string.IsNullOrWhiteSpace(folderName)) continue;
                expectedFolders.Add(folderName);

                var repoId = GetMetadataValue(existing.Value, "appID", "id", "repoId");
                if (string.IsNullOrWhiteSpace(repoId))
                {
                    Console.WriteLine("Skipping '" + folderName + "' because validateInstall.php did not return an appID/repoId.");
                    continue;
                }

                // Only absent folders are fetched here; outdated contents are handled by the hash
                // check.
                if (!Directory.Exists(Path.Combine(rootPath, folderName)))
                {
                    Console.WriteLine($"Missing folder '{folderName}', downloading from {repoId}...");
                    browserWindowInstance?.UpdateLoadingLabel("Downloading " + folderName + " from lanroNor Servers...");

                    // The progress callback ignores the percentage and shows only the stage text.
                    await DownloadAndExtractEfbFilesAsync(
                        repoId,
                        folderName,
                        (percent, stage) => browserWindowInstance?.UpdateLoadingLabel(stage),
                        folderName);
                }
            }

            // Local dev-environment workspaces are spared as well. The list is built in full
            // before any deletion starts.
            var rogueFolders = Directory.GetDirectories(rootPath)
                .Where(dir =>
                {
                    var n = Path.GetFileName(dir);
                    return !expectedFolders.Contains(n) && !IsLocalDevEnvWorkspaceFolder(n);
                })
                .ToList();
            if (rogueFolders.Count > 0)
            {
                foreach (var dir in rogueFolders)
                {
                    var folderName = Path.GetFileName(dir);
                    try
                    {
                        Console.WriteLine("Deleting rogue folder: " + folderName);
                        Directory.Delete(dir, true);
                        // The cache entry is invalidated only after a successful delete.
                        WebServer.InvalidateAppBinCache(folderName);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed to delete rogue folder '" + folderName + "': " + ex.Message);
                    }
                }
            }
        }

        public static string LoginPagePath => Path.Combine(GetEfbFilesRoot(), "index_login.html");
        /// <summary>
        /// The fallback page is written only when absent, so a downloaded login page is never
        /// overwritten by it.
        /// </summary>
        public static void EnsureLocalLoginPage()
        {
            Directory.CreateDirectory(GetEfbFilesRoot());
            if (!File.Exists(LoginPagePath)) File.WriteAllText(LoginPagePath, "<!doctype html><html><head><meta name='viewport' content='width=device-width,initial-scale=1'></head>\n<body style='background:#171a21;color:white;font:18px system-ui;text-align:center;padding:12vh 20px'>\n<h1>lanroNor</h1><p>Sign-in is currently unavailable. Check your connection, then retry.</p>\n<button onclick='fetch(&quot;/lanronor/auth/retry&quot;,{method:&quot;POST&quot;}).then(()=>{document.querySelector(&quot;p&quot;).textContent=&quot;Restarting lanroNor…&quot;})'>Retry</button>\n</body></html>");
        }

        /// <summary>
        /// A valid session downloads `index.html` for the user's stream. Otherwise the public
        /// `index_inval.html` replaces the login page, together with its logo and background. Only
        /// the valid case rethrows, so an invalid-session failure leaves the local fallback page in
        /// place.
        /// </summary>
        public static async Task DownloadAndSaveIndexHtmlAsync(bool isValid)
        {
            // This runs before any network call, so a login page exists even when the downloads
            // fail.
            EnsureLocalLoginPage();
            try
            {
                string rootPath = GetEfbFilesRoot();
                if (!Directory.Exists(rootPath))
                {
                    Directory.CreateDirectory(rootPath);
                }

                using var client = new HostedHttpClient();
                var stream = isValid ? await GetAppStreamAsync() : "public";
                var initBaseUrl = stream == "public"
                    ? "https://init.portal.example/initFiles/"
                    : "https://repo.portal.example/initFiles/" + stream + "/";
                var indexUrl = initBaseUrl + (isValid ? "index.html" : "index_inval.html");
                var html = await client.GetStringAsync(indexUrl);
                // An invalid-session page must contain the login endpoint path, or it is rejected
                // before anything is written.
                if (string.IsNullOrWhiteSpace(html) || (!isValid && !html.Contains("/auth/login.php"))) throw new InvalidDataException("The downloaded startup page was invalid.");
                var outputPath = isValid ? Path.Combine(rootPath, "index.html") : LoginPagePath;
                // Writing to a `.download` file and then moving it over the target means a failed
                // or partial download never replaces the existing page.
                await File.WriteAllTextAsync(outputPath + ".download", html);
                File.Move(outputPath + ".download", outputPath, true);
                // `LoadedShellStream` is updated only after the page has been saved.
                LoadedShellStream = stream;

                Console.WriteLine("index.html downloaded from " + (isValid ? "index.html" : "index_inval.html") + " and saved to efbFiles.");

                if (!isValid)
                {
                    string logoUrl = initBaseUrl + "imgInit/logo/single.svg";
                    string logoPath = Path.Combine(rootPath, "imgInit", "logo");
                    Directory.CreateDirectory(logoPath);
                    var logoBytes = await client.GetByteArrayAsync(logoUrl);
                    await File.WriteAllBytesAsync(Path.Combine(logoPath, "single.svg"), logoBytes);

                    Console.WriteLine("single.svg downloaded and saved to efbFiles/imgInit/logo/");
                    string bgUrl = initBaseUrl + "imgInit/bg.png";
                    string bgPath = Path.Combine(rootPath, "imgInit");
                    Directory.CreateDirectory(bgPath);
                    var bgBytes = await client.GetByteArrayAsync(bgUrl);
                    await File.WriteAllBytesAsync(Path.Combine(bgPath, "bg.png"), bgBytes);
                    Console.WriteLine("bg.png downloaded and saved to efbFiles/imgInit/");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to download index.html or logo: " + ex.Message);
                Log.WriteLog("Failed to download index.html or logo: " + ex);
                if (isValid) throw;
            }
        }
        
        /// <summary>
        /// Hashes each top-level folder except local dev workspaces and posts the hashes. It then
        /// downloads every folder the server reports as outdated and restores any missing mandatory
        /// folder. Errors are thrown only when `failOnRemoteError` is set.
        /// </summary>
        private static async Task PostEfbFolderHashesAsync(bool failOnRemoteError = false)
        {
            string rootPath = GetEfbFilesRoot();
            if (!Directory.Exists(rootPath))
            {
                return;
            }

            var hashData = new Dictionary<string, string>();
            var directories = Directory.GetDirectories(rootPath);

            foreach (var dir in directories)
            {
                var folderName = Path.GetFileName(dir);
                if (IsLocalDevEnvWorkspaceFolder(folderName)) continue;
                try
                {
                    string hash = Hash.CalculateFolderHash(dir);
                    hashData[folderName] = hash;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to hash folder '" + folderName + "': " + ex.Message);
                }
            } 

            // With no folders, an empty JSON object is sent.
            var jsonPayload = hashData.Count > 0 ? JsonConvert.SerializeObject(hashData, Formatting.Indented) : "{}";
           
            Console.WriteLine(hashData.Count);
            Console.WriteLine(jsonPayload);

            try
            {
                using var client = new HostedHttpClient();
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessCode);

                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                var response = await client.PostAsync("https://portal.example/php/validateHashes.php?stream=" + await GetAppStreamAsync(), content);

                var resultJson = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"validateHashes.php failed with HTTP {(int)response.StatusCode}: {resultJson}");
                }

                // Values are deserialised as objects, so a number, boolean or nested value fails
                // the `as string` cast and is skipped.
                var hashChecks = JsonConvert.DeserializeObject<Dictionary<string, object>>(resultJson);
                if (hashChecks is null)
                {
                    throw new Exception("validateHashes.php returned an empty or invalid response.");
                }

                foreach (var item in hashChecks)
                {
                    var folderKey = item.Key;
                    var result = item.Value as string;

                    if (result != null && !string.IsNullOrWhiteSpace(result))
                    {
                        // The server value names a file; the name without its extension becomes
                        // the repository ID, so "abc123.zip" gives "abc123".
                        var repoId = Path.GetFileNameWithoutExtension(result);
                        Console.WriteLine($"Folder '{folderKey}' is outdated. Downloading update: {repoId}.zip");
                        browserWindowInstance?.UpdateLoadingLabel("Updating " + folderKey + " from lanroNor Servers...");

                        await DownloadAndExtractEfbFilesAsync(
                            repoId,
                            folderKey,
                            (percent, stage) => browserWindowInstance?.UpdateLoadingLabel(stage),
                            folderKey);
                    }
                }

                // These are the same built-in names that install validation treats as expected. A
                // missing one is fetched using its own name as the repository ID.
                string[] mandatoryFolders = { "css", "js", "json", "audio", "img", "pdfviewer", "fonts", "notPrem" };
                foreach (var folder in mandatoryFolders)
                {
                    if (!Directory.Exists(Path.Combine(rootPath, folder)))
                    {
                        Console.WriteLine($"Folder '{folder}' is missing. Downloading...");
                        await DownloadAndExtractEfbFilesAsync(
                            folder,
                            folder,
                            (percent, stage) => browserWindowInstance?.UpdateLoadingLabel(stage),
                            folder);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error posting folder hashes: " + ex.Message);
                if (failOnRemoteError) throw;
            }
        }

        /// <summary>
        /// Returns true when the launcher argument is present. Otherwise it shows a message box,
        /// logs to the console if the box cannot be shown, and returns false.
        /// </summary>
        private static bool EnforceLauncherStartupGuard(string[] args)
        {
            if (WasStartedByLauncher(args)) return true;

            try
            {
                System.Windows.Forms.MessageBox.Show(
                    "Please start lanroNor using 'lanroNor Launcher.exe'.\n\nThis app is started by the launcher so updates and startup checks can run properly.",
                    "Start lanroNor from Launcher",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch
            {
                Console.WriteLine("Blocked direct launch: lanroNor must be started by Launcher.exe.");
            }

            return false;
        }

        private static bool WasStartedByLauncher(string[] args)
        {
            try
            {
                // Arguments are trimmed and compared ignoring case, and null entries are
                // tolerated. A null array throws inside `Any` and yields false.
                return args.Any(arg => string.Equals(arg?.Trim(), LauncherLaunchArgument, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same trimmed, case-insensitive match for any argument. A null array also yields
        /// false.
        /// </summary>
        private static bool HasCommandLineArgument(string[] args, string expected)
        {
            try
            {
                return args.Any(arg => string.Equals(arg?.Trim(), expected, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }
    }
}
