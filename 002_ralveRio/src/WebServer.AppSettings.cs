/*
 * Stores, validates and streams the app's settings file, and reads flight-plan fields for presence
 * displays. All writes go through TryUpdateSettings or TrySaveSettingsJson, which read, change,
 * back up and rewrite the file under _settingsFileLock and then queue a debounced broadcast. A
 * file watcher queues the same broadcast when the file changes on disk, so edits from outside the
 * app also reach clients. Each broadcast rereads the file, adds the privacy-consent data, passes
 * it through CreateClientSafeSettings and writes it to every open event-stream response in
 * _settingsEventClients. Restart, install-folder recording and the flight-plan getters share the
 * settings file or the _simBriefCache lock.
 */
using System.Net;
using System.Reflection.Emit;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Linq.Expressions;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Net.Http;
using Svg;
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Runtime;


namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Its Current state is sent to each new event-stream client, right after
        /// RefreshBackgroundSelection runs.
        /// </summary>
        private static readonly BackgroundSyncCoordinator BackgroundSync = new(PrepareBackgroundPresetAsync, OnBackgroundSyncStateChangedAsync);
        /// <summary>
        /// The watcher, the broadcast reader and ReadClientSettings expand this constant directly.
        /// Backup seeding, saves, updates and the flight-plan user lookup go through
        /// GetSettingsPath instead.
        /// </summary>
        private const string SettingsFilePath = "%AppData%\\lanroNor\\Settings.json";
        /// <summary>
        /// Used as the rolling copy under the configured backup root's Settings folder, next to its
        /// History folder.
        /// </summary>
        private const string SettingsBackupFileName = "Settings.backup.json";
        /// <summary>
        /// Serialises every read-modify-write of the settings file, plus backup seeding and the
        /// flight-plan user lookup. The broadcast and client readers never take it, which is why
        /// the broadcast read retries.
        /// </summary>
        private static readonly object _settingsFileLock = new();
        private const string PrivacyConsentFilePath = "%AppData%\\lanroNor\\PrivacyConsent.json";
        /// <summary>
        /// Holds the last settings text that was written here or read by a broadcast.
        /// </summary>
        private static string? _storedSettings;
        private static readonly object _simBriefCacheLock = new();
        /// <summary>
        /// Read only under _simBriefCacheLock by the flight-plan getters below. A null cache makes
        /// every field come back empty.
        /// </summary>
        private static JObject? _simBriefCache;
        private static readonly object _settingsEventClientsLock = new();
        /// <summary>
        /// Maps each connected event-stream client's id to its open response. Guarded by
        /// _settingsEventClientsLock, and broadcasts copy it before writing so no lock is held
        /// during I/O.
        /// </summary>
        private static readonly Dictionary<Guid, HttpListenerResponse> _settingsEventClients = new();
        /// <summary>
        /// Only one watcher is ever created, because StartSettingsFileWatcher returns early once
        /// this is set.
        /// </summary>
        private static FileSystemWatcher? _settingsFileWatcher;
        /// <summary>
        /// Holds the token of the one pending debounced broadcast, which each new queue request
        /// cancels.
        /// </summary>
        private static CancellationTokenSource? _settingsBroadcastDebounceCts;
        /// <summary>
        /// Stays 0 while idle and becomes 1 once a restart has begun. It is reset to 0 when
        /// launching the new instance fails.
        /// </summary>
        private static int _restartApplicationStarted;

        /// <summary>
        /// Mirrors the current settings file into the configured backup root, both as the rolling
        /// backup and as a UTC-timestamped history copy, then prunes the history. Returns quietly
        /// when there is no settings file or no configured root. A file that does not parse throws
        /// InvalidDataException, so a bad file is never copied over good backups.
        /// </summary>
        internal static void SeedSettingsBackupAtConfiguredLocation()
        {
            lock (_settingsFileLock)
            {
                var settingsPath = GetSettingsPath();
                if (!File.Exists(settingsPath)) return;
                if (!TryParseSettingsObject(File.ReadAllText(settingsPath, Encoding.UTF8), out _))
                    throw new InvalidDataException("The current Settings.json is not valid and cannot be backed up.");
                var root = BackupStorage.ConfiguredRoot;
                if (string.IsNullOrWhiteSpace(root)) return;
                var now = DateTime.UtcNow;
                var settingsRoot = Path.Combine(root, "Settings");
                BackupStorage.TryMirrorFile(settingsPath, Path.Combine(settingsRoot, SettingsBackupFileName), "current Settings file");
                // The name carries a UTC stamp to the second, so two seeds in the same second aim
                // at the same history file name.
                BackupStorage.TryMirrorFile(settingsPath, Path.Combine(settingsRoot, "History", $"Settings_{now:yyyyMMdd_HHmmss}.json"), "current Settings history file");
                // Pruning runs while the lock is still held, so it never races a concurrent
                // history write.
                CleanupSettingsHistoryUnsafe(Path.Combine(settingsRoot, "History"));
            }
        }

        /// <summary>
        /// Replaces the whole settings file with the given JSON and returns false instead of
        /// throwing. Input is validated before the lock is taken, so bad JSON never blocks other
        /// writers. The reason text is used only in log lines.
        /// </summary>
        public static bool TrySaveSettingsJson(string json, string reason = "")
        {
            if (!TryParseSettingsObject(json, out var incomingSettings))
            {
                Console.WriteLine("[Settings] Rejected invalid JSON" + (string.IsNullOrWhiteSpace(reason) ? "." : $" ({reason})."));
                return false;
            }
            try
            {
                lock (_settingsFileLock)
                {
                    string settingsPath = GetSettingsPath();
                    if (File.Exists(settingsPath))
                    {
                        var existingJson = File.ReadAllText(settingsPath, Encoding.UTF8);
                        // A live file that exists but does not parse makes the save refuse, rather
                        // than overwrite data that could not be merged.
                        if (!TryParseSettingsObject(existingJson, out var existingSettings))
                        {
                            Console.WriteLine("[Settings] Save rejected because live Settings.json is invalid" + (string.IsNullOrWhiteSpace(reason) ? "." : $" ({reason})."));
                            return false;
                        }
                        // The parsed live settings and the incoming object go to
                        // PreserveRefreshCredentials before anything is written.
                        PreserveRefreshCredentials(existingSettings, incomingSettings);
                    }
                    else
                    {
                        // With no file on disk there is nothing to carry over, and the incoming
                        // object has its refresh-credential and account-connection values stripped
                        // by these two calls.
                        RemoveRefreshCredentials(incomingSettings);
                        RemoveAccountConnectionValues(incomingSettings);
                    }
                    // Serialised once, so the exact text written to disk is also the text cached
                    // in _storedSettings.
                    var serializedSettings = incomingSettings.ToString(Formatting.Indented);

                    // The backup step runs before the write, and both run under the lock, so a
                    // backup always sees the file as it was before this save.
                    MaybeBackupExistingSettingsUnsafe(settingsPath);
                    WriteSettingsTextAtomicallyUnsafe(settingsPath, serializedSettings);
                    _storedSettings = serializedSettings;
                }
                // Queued after the lock is released. The watcher will also queue one for this
                // write, and the debounce folds the two into a single broadcast.
                QueueSettingsJsonBroadcast();
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    Console.WriteLine($"[Settings] Saved safely: {reason}");
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Settings] Safe save failed{(string.IsNullOrWhiteSpace(reason) ? "" : $" ({reason})")}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Core read-modify-write. It loads the live file, or an empty object when none exists, and
        /// runs updateAction on it while holding the lock. It writes back only when the action
        /// returns true. A live file that does not parse is refused and left untouched. Exceptions
        /// from the action or from I/O are logged and turned into false.
        /// </summary>
        public static bool TryUpdateSettings(Func<JObject, bool> updateAction, string reason = "")
        {
            try
            {
                lock (_settingsFileLock)
                {
                    string settingsPath = GetSettingsPath();
                    JObject currentSettings;
                    if (File.Exists(settingsPath))
                    {
                        var existingJson = File.ReadAllText(settingsPath, Encoding.UTF8);
                        if (!TryParseSettingsObject(existingJson, out currentSettings))
                        {
                            Console.WriteLine("[Settings] Update rejected because live Settings.json is invalid" + (string.IsNullOrWhiteSpace(reason) ? "." : $" ({reason})."));
                            return false;
                        }
                    }
                    else
                    {
                        currentSettings = new JObject();
                    }

                    // An action that returns false means nothing changed. There is then no backup,
                    // no write and no broadcast, yet the call still returns true.
                    if (!updateAction(currentSettings))
                    {
                        return true;
                    }

                    var serializedSettings = currentSettings.ToString(Formatting.Indented);

                    MaybeBackupExistingSettingsUnsafe(settingsPath);
                    WriteSettingsTextAtomicallyUnsafe(settingsPath, serializedSettings);
                    _storedSettings = serializedSettings;
                }
                QueueSettingsJsonBroadcast();
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    Console.WriteLine($"[Settings] Updated safely: {reason}");
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Settings] Safe update failed{(string.IsNullOrWhiteSpace(reason) ? "" : $" ({reason})")}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Wraps an Action so that every call counts as a change and always writes.
        /// </summary>
        public static bool TryUpdateSettings(Action<JObject> updateAction, string reason = "")
        {
            return TryUpdateSettings(settings =>
            {
                updateAction(settings);
                return true;
            }, reason);
        }

        /// <summary>
        /// Watches the settings folder for Settings.json and queues a broadcast on every change,
        /// creation or rename. It is safe to call again once started. Failures are only logged, so
        /// the app runs on without live push.
        /// </summary>
        private static void StartSettingsFileWatcher()
        {
            try
            {
                if (_settingsFileWatcher != null)
                {
                    return;
                }

                string settingsPath = Environment.ExpandEnvironmentVariables(SettingsFilePath);
                string? settingsDir = Path.GetDirectoryName(settingsPath);
                if (string.IsNullOrWhiteSpace(settingsDir))
                {
                    Console.WriteLine("Unable to start Settings.json watcher - invalid settings directory.");
                    return;
                }

                // FileSystemWatcher throws on a missing folder, so the folder is created first.
                // This also covers a first run before any settings exist.
                Directory.CreateDirectory(settingsDir);
                _settingsFileWatcher = new FileSystemWatcher(settingsDir, "Settings.json")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };

                FileSystemEventHandler onChanged = (s, e) =>
                {
                    QueueSettingsJsonBroadcast();
                };

                // A rename event also queues a broadcast, so a file renamed onto the watched name
                // still reaches clients.
                RenamedEventHandler onRenamed = (s, e) =>
                {
                    QueueSettingsJsonBroadcast();
                };

                _settingsFileWatcher.Changed += onChanged;
                _settingsFileWatcher.Created += onChanged;
                _settingsFileWatcher.Renamed += onRenamed;
                _settingsFileWatcher.EnableRaisingEvents = true;
                Console.WriteLine("Settings.json watcher started: " + settingsPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to start Settings.json watcher: " + ex.Message);
            }
        }

        /// <summary>
        /// Debounces broadcasts. Each call cancels the pending one and starts a new 300 ms wait, so
        /// only the last call in a burst sends. For example, a save at 0 ms and a watcher event at
        /// 50 ms produce one broadcast at about 350 ms.
        /// </summary>
        private static void QueueSettingsJsonBroadcast()
        {
            try
            {
                _settingsBroadcastDebounceCts?.Cancel();
                _settingsBroadcastDebounceCts = new CancellationTokenSource();
                var token = _settingsBroadcastDebounceCts.Token;

                _ = Task.Run(async () =>
                {
                    try
                    {
                        // A cancelled delay throws TaskCanceledException. It is caught silently
                        // below, because being superseded is the normal outcome.
                        await Task.Delay(300, token);
                        // This check also catches a cancellation that lands after the delay has
                        // already finished.
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }
                        await BroadcastSettingsJsonChangedAsync();
                    }
                    catch (TaskCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Settings broadcast debounce failed: " + ex.Message);
                    }
                }, token);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to queue Settings.json broadcast: " + ex.Message);
            }
        }

        /// <summary>
        /// Serves one event-stream client for the life of its connection. It registers the
        /// response, sends a connected message, the current client settings and the background
        /// state, then sends a heartbeat every 25 seconds. Any write failure, including the client
        /// going away, leaves the loop through the empty catch. The finally block unregisters and
        /// closes the response.
        /// </summary>
        private static async Task HandleSettingsEventsClientAsync(HttpListenerContext context)
        {
            var clientId = Guid.NewGuid();
            var response = context.Response;

            try
            {
                response.StatusCode = 200;
                response.ContentType = "text/event-stream";
                response.Headers["Cache-Control"] = "no-cache";
                response.Headers["Connection"] = "keep-alive";
                // Chunked transfer lets the response stay open with no content length, so messages
                // can keep flowing.
                response.SendChunked = true;
                response.KeepAlive = true;

                // Registered before the first messages go out, so a broadcast that fires during
                // setup reaches this client too.
                lock (_settingsEventClientsLock)
                {
                    _settingsEventClients[clientId] = response;
                }
                Console.WriteLine($"Settings SSE client connected: {clientId}");

                await WriteSseMessageAsync(response, new
                {
                    type = "settings_stream_connected",
                    connectedAt = DateTime.UtcNow.ToString("o")
                });

                // A read or parse failure gives null here. The settings message is then skipped
                // but the stream stays open.
                var settings = TryReadClientSettings();
                if (settings != null)
                {
                    await WriteSseMessageAsync(response, SettingsChangedPayload(settings));
                }

                RefreshBackgroundSelection();
                await WriteSseMessageAsync(response, BackgroundStatePayload(BackgroundSync.Current));

                while (true)
                {
                    await Task.Delay(25_000);
                    // A line that starts with a colon is a comment in the event-stream format and
                    // is ignored by clients. The write still fails once the peer is gone, which
                    // ends the loop.
                    var heartbeatBytes = Encoding.UTF8.GetBytes($": heartbeat {DateTime.UtcNow:o}\n\n");
                    await WriteSseBytesAsync(response, heartbeatBytes);
                }
            }
            catch
            {
            }
            finally
            {
                lock (_settingsEventClientsLock)
                {
                    _settingsEventClients.Remove(clientId);
                }
                try { response.OutputStream.Close(); } catch { }
                try { response.Close(); } catch { }
                Console.WriteLine($"Settings SSE client disconnected: {clientId}");
            }
        }

        /// <summary>
        /// Sends one payload to all clients in parallel, using a snapshot taken under the lock so
        /// no lock is held during network writes. A client whose write throws is removed from the
        /// map and its response is aborted, while the others still receive the payload.
        /// </summary>
        private static async Task BroadcastSettingsPayloadAsync(object payload)
        {
            KeyValuePair<Guid, HttpListenerResponse>[] clients;
            lock (_settingsEventClientsLock)
            {
                clients = _settingsEventClients.ToArray();
            }

            await Task.WhenAll(clients.Select(async client =>
            {
                try
                {
                    await WriteSseMessageAsync(client.Value, payload);
                }
                catch
                {
                    lock (_settingsEventClientsLock)
                    {
                        _settingsEventClients.Remove(client.Key);
                    }
                    try { client.Value.Abort(); } catch { }
                }
            }));
        }

        /// <summary>
        /// Rereads the settings file after a debounced change and pushes it to all clients, shaped
        /// the same way ReadClientSettings shapes it. A missing, empty, unreadable or unparsable
        /// file ends the call with no broadcast. Every error is logged and none is thrown.
        /// </summary>
        private static async Task BroadcastSettingsJsonChangedAsync()
        {
            try
            {
                var settingsPath = Environment.ExpandEnvironmentVariables(SettingsFilePath);
                if (!File.Exists(settingsPath))
                {
                    return;
                }

                // Read settings with short retries to avoid transient file lock race windows.
                string settingsJson = "";
                // This reader does not take the settings lock, so a write may still hold the file.
                // It makes five attempts with a 100 ms wait after each failure, which adds at most
                // about 500 ms.
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        settingsJson = File.ReadAllText(settingsPath);
                        break;
                    }
                    catch
                    {
                        await Task.Delay(100);
                    }
                }

                // If every attempt failed, the text is still empty and this returns, the same way
                // it does for a truly empty file.
                if (string.IsNullOrWhiteSpace(settingsJson))
                {
                    return;
                }

                // The cache takes the raw text before it is parsed, so it also stores text that
                // fails to parse below.
                _storedSettings = settingsJson;
                JObject settings;
                try
                {
                    settings = JObject.Parse(settingsJson);
                }
                catch
                {
                    Console.WriteLine("Settings.json changed but could not be parsed. Broadcast skipped.");
                    return;
                }

                // The background selection is refreshed alongside each settings broadcast.
                RefreshBackgroundSelection();
                await BroadcastSettingsPayloadAsync(SettingsChangedPayload(CreateClientSafeSettings(IncludePrivacyConsent(settings))));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to broadcast Settings.json change: " + ex.Message);
            }
        }




        // ─── Saving users info ───────────────────────────────────────────────────────────────────
        private static void SaveJsonObjectToSettings(string key, string rawJsonObject)
        {
            // The raw text is parsed outside the update callback, so malformed input throws here
            // before the lock is taken and is caught and logged below.
            JToken updatedValue;
            try
            {
                updatedValue = JToken.Parse(rawJsonObject);

                if (TryUpdateSettings(settings =>
                {
                    if (settings["root"] is not JObject rootObj)
                    {
                        rootObj = new JObject();
                        settings["root"] = rootObj;
                    }

                    // DeepClone keeps the stored token separate from the parsed instance.
                    rootObj[key] = updatedValue.DeepClone();
                }, $"root.{key}") && key.Equals("vatsimUser", StringComparison.OrdinalIgnoreCase))
                {
                    // The presence notification fires only when the key matches vatsimUser,
                    // ignoring case, and TryUpdateSettings reported success.
                    Program.NotifySocialPresenceIdentityChanged();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving JSON object to settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Records the scanned simulator install folders at
        /// settings[root.loggedInUserID].index.msfsDirectories, creating each missing level on the
        /// way. The whole msfsDirectories object is rebuilt on each call, and only the copy paths
        /// are carried over from the previous one. Without a logged-in user id, the callback
        /// returns false and the file is not written.
        /// </summary>
        public static void SaveMsfsDirectoriesToLoggedInUserIndex(Program.InstalledScenerySnapshot snapshot)
        {
            try
            {
                if (TryUpdateSettings(settings =>
                {
                    if (settings["root"] is not JObject rootObj)
                    {
                        rootObj = new JObject();
                        settings["root"] = rootObj;
                    }

                    var loggedInUserId = rootObj["loggedInUserID"]?.ToString();
                    if (string.IsNullOrWhiteSpace(loggedInUserId))
                    {
                        Console.WriteLine("MSFS directories not saved - no root.loggedInUserID in Settings.json.");
                        return false;
                    }

                    if (settings[loggedInUserId] is not JObject userObj)
                    {
                        userObj = new JObject();
                        settings[loggedInUserId] = userObj;
                    }

                    if (userObj["index"] is not JObject indexObj)
                    {
                        indexObj = new JObject();
                        userObj["index"] = indexObj;
                    }

                    // The previous object is read before it is replaced, so GetExistingSimObject can
                    // carry each sim's stored paths into the new entries.
                    var existingMsfsDirectories = indexObj["msfsDirectories"] as JObject;
                    var msfs2020 = GetSimDirectoriesOrEmpty(snapshot, "MSFS");
                    var msfs2024 = GetSimDirectoriesOrEmpty(snapshot, "MSFS2024");
                    indexObj["msfsDirectories"] = new JObject
                    {
                        ["lastScannedAtUtc"] = snapshot.ScannedAtUtc.HasValue ? new JValue(snapshot.ScannedAtUtc.Value.ToString("o")) : JValue.CreateNull(),
                        ["success"] = snapshot.Success,
                        ["scanSkipped"] = snapshot.ScanSkipped,
                        ["reason"] = ToJsonValue(snapshot.Reason),
                        ["sims"] = new JObject
                        {
                            ["MSFS"] = BuildSimDirectoriesObject(msfs2020, "2020", "FlightSimulator.exe", GetExistingSimObject(existingMsfsDirectories, "MSFS")),
                            ["MSFS2024"] = BuildSimDirectoriesObject(msfs2024, "2024", "FlightSimulator2024.exe", GetExistingSimObject(existingMsfsDirectories, "MSFS2024"))
                        }
                    };
                    return true;
                }, "MSFS directories"))
                {
                    Console.WriteLine("Saved MSFS directories to Settings.json under logged-in user's index.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to save MSFS directories to Settings.json: " + ex.Message);
            }
        }

        //Simple private methods for specific quick data saves
        private static void SaveAccessCodeToSettings(string key, string value)
        {
            try
            {
                TryUpdateSettings(settings =>
                {
                    if (settings["root"] is not JObject rootObj)
                    {
                        rootObj = new JObject();
                        settings["root"] = rootObj;
                    }
                    rootObj[key] = value;
                }, $"root.{key}");

                Console.WriteLine($"{key} updated in settings.json.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving {key}: {ex.Message}");
            }
        }

        /// <summary>
        /// Restarts the application: launches a new instance that waits for this
        /// process to exit, then shuts this instance down in the background.
        /// </summary>
        private static void RestartApplication()
        {
            // CompareExchange lets only the first of several concurrent calls go on. Later calls
            // return at once while the flag is 1.
            try
            {
                if (Interlocked.CompareExchange(ref _restartApplicationStarted, 1, 0) != 0)
                {
                    return;
                }

                Console.WriteLine("Restarting application...");

                var exePath = System.Windows.Forms.Application.ExecutablePath;
                var workingDirectory = AppContext.BaseDirectory;
                var restartStart = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = workingDirectory,
                    Arguments = $"--lanronor-launched-by-launcher --lanronor-restart-wait={Environment.ProcessId}",
                    UseShellExecute = true
                };

                // The using statement only releases this handle to the child process. It does not
                // stop the child.
                using var restartProcess = Process.Start(restartStart);
                if (restartProcess is null)
                {
                    // The flag is cleared after a failed launch, so a later call can try again.
                    Interlocked.Exchange(ref _restartApplicationStarted, 0);
                    Console.WriteLine("Restart failed: Process.Start returned null.");
                    return;
                }

                Console.WriteLine("Restart process launched; waiting for this instance to exit.");
                Program.BeginBackgroundShutdown(0, false, "restart");
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _restartApplicationStarted, 0);
                Console.WriteLine($"Restart failed: {ex}");
            }
        }

        /// <summary>
        /// Returns the client-shaped settings as compact JSON. Read and parse errors are not caught
        /// here.
        /// </summary>
        private static string GetSettingsWithPrivacyConsentJson()
        {
            return ReadClientSettings().ToString(Formatting.None);
        }

        /// <summary>
        /// Returns null only for I/O, access and JSON errors. Any other exception still propagates.
        /// </summary>
        private static JObject? TryReadClientSettings()
        {
            try
            {
                return ReadClientSettings();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Wraps settings in a settings_json_changed message. The JObject is turned into a
        /// System.Text.Json JsonElement through its compact text, so the anonymous payload holds no
        /// Newtonsoft object.
        /// </summary>
        private static object SettingsChangedPayload(JObject settings)
        {
            return new
            {
                type = "settings_json_changed",
                settings = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(settings.ToString(Formatting.None)),
                changedAt = DateTime.UtcNow.ToString("o")
            };
        }

        /// <summary>
        /// Reads the settings file without the lock. A missing or whitespace-only file becomes an
        /// empty object, and text that does not parse throws a Newtonsoft JSON exception. The
        /// result then gets the privacy consent data and goes through CreateClientSafeSettings.
        /// </summary>
        private static JObject ReadClientSettings()
        {
            var path = Environment.ExpandEnvironmentVariables(SettingsFilePath);
            JObject settings;
            if (File.Exists(path))
            {
                var text = File.ReadAllText(path);
                settings = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            }
            else
            {
                settings = new JObject();
            }

            return CreateClientSafeSettings(IncludePrivacyConsent(settings));
        }

        /// <summary>
        /// Changes and returns the same settings object, attaching the consent file's contents as
        /// privacyConsent. A consent file that cannot be read or parsed becomes an empty object.
        /// </summary>
        private static JObject IncludePrivacyConsent(JObject settings)
        {
            var consentPath = Environment.ExpandEnvironmentVariables(PrivacyConsentFilePath);
            JObject consent;
            try
            {
                consent = ReadPrivacyConsentFile(consentPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Newtonsoft.Json.JsonException)
            {
                consent = new JObject();
            }
            // analytics is overwritten in every case. It is true only when aggregateUsage is a
            // JSON boolean true, so a string "true" or a missing value gives false.
            consent["analytics"] = consent["aggregateUsage"] is JValue { Type: JTokenType.Boolean } analytics && analytics.Value<bool>();
            settings["privacyConsent"] = consent;
            return settings;
        }

        /// <summary>
        /// Normalises the cached callsign by trimming it, upper-casing it, removing every character
        /// that is not A-Z or 0-9, and cutting it to 16 characters. For example, " ba 123-x "
        /// becomes "BA123X". With no cache or no callsign, the result is an empty string.
        /// </summary>
        internal static string? GetSimBriefCallsignForPresence()
        {
            lock (_simBriefCacheLock)
            {
                var callsign = _simBriefCache?["atc"]?["callsign"]?.ToString().Trim() ?? "";
                callsign = Regex.Replace(callsign.ToUpperInvariant(), "[^A-Z0-9]", "");
                return callsign.Length > 16 ? callsign[..16] : callsign;
            }
        }

        internal static string GetVatsimCidForPresence()
        {
            return GetAccountOwnedVatsimCid();
        }

        /// <summary>
        /// Returns callsign, departure and destination codes from the cache, capped at 16, 4 and 4
        /// characters by LimitForDiscord, under the cache lock.
        /// </summary>
        internal static (string Callsign, string DepartureIcao, string DestinationIcao) GetSimBriefFlightForDiscord()
        {
            lock (_simBriefCacheLock)
            {
                var callsign = LimitForDiscord(_simBriefCache?["atc"]?["callsign"]?.ToString(), 16);
                var departure = LimitForDiscord(_simBriefCache?["origin"]?["icao_code"]?.ToString(), 4);
                var destination = LimitForDiscord(_simBriefCache?["destination"]?["icao_code"]?.ToString(), 4);
                return (callsign, departure, destination);
            }
        }

        internal static (
            string Callsign,
            string DepartureIcao,
            string DestinationIcao,
            string AircraftType,
            string AircraftRegistration,
            string SchedOut,
            string EstimatedTimeEnroute,
            (long ScheduledOutUnix,
             long ScheduledInUnix,
             long EstimatedInUnix,
             long EstimatedTimeEnrouteSeconds,
             double? OriginLat,
             double? OriginLon,
             double? DestinationLat,
             double? DestinationLon) NativeRoute
        ) GetSimBriefFlightForPresence()
        {
            // The whole snapshot is taken under one lock, so every field comes from the same
            // cached plan even if the cache is replaced at the same time.
            lock (_simBriefCacheLock)
            {
                var callsign = LimitForPresence(_simBriefCache?["atc"]?["callsign"]?.ToString(), 16);
                var departure = LimitForPresence(_simBriefCache?["origin"]?["icao_code"]?.ToString(), 4);
                var destination = LimitForPresence(_simBriefCache?["destination"]?["icao_code"]?.ToString(), 4);
                var aircraftType = LimitForPresence(_simBriefCache?["aircraft"]?["icao_code"]?.ToString(), 12);
                // The registration is read from reg first, and from registration only when reg is
                // missing.
                var registration = _simBriefCache?["aircraft"]?["reg"]?.ToString()
                    ?? _simBriefCache?["aircraft"]?["registration"]?.ToString();
                var aircraftRegistration = LimitForPresence(registration, 16);
                var schedOut = FormatPresenceSchedOut(_simBriefCache?["times"]?["sched_out"]?.ToString());
                var enroute = FormatPresenceEnroute(_simBriefCache?["times"]?["est_time_enroute"]?.ToString());
                // Raw time fields are parsed separately from the formatted strings above, so the
                // nested NativeRoute tuple carries numeric values for the same plan.
                var schedOutUnix = ParsePresenceSeconds(_simBriefCache?["times"]?["sched_out"]?.ToString());
                var schedIn = ParsePresenceSeconds(_simBriefCache?["times"]?["sched_in"]?.ToString());
                var estIn = ParsePresenceSeconds(_simBriefCache?["times"]?["est_in"]?.ToString());
                var enrouteSeconds = ParsePresenceSeconds(_simBriefCache?["times"]?["est_time_enroute"]?.ToString());
                // Each coordinate is read with its valid range: latitude within -90 to 90 and
                // longitude within -180 to 180.
                var originLat = TryReadPresenceCoordinate(_simBriefCache?["origin"]?["pos_lat"], -90, 90);
                var originLon = TryReadPresenceCoordinate(_simBriefCache?["origin"]?["pos_long"], -180, 180);
                var destLat = TryReadPresenceCoordinate(_simBriefCache?["destination"]?["pos_lat"], -90, 90);
                var destLon = TryReadPresenceCoordinate(_simBriefCache?["destination"]?["pos_long"], -180, 180);
                return (
                    callsign,
                    departure,
                    destination,
                    aircraftType,
                    aircraftRegistration,
                    schedOut,
                    enroute,
                    (schedOutUnix, schedIn, estIn, enrouteSeconds, originLat, originLon, destLat, destLon)
                );
            }
        }

        /// <summary>
        /// Resolves the flight-plan user in two steps, root.loggedInUserID and then settings[that
        /// id].index.simbriefID, with both values trimmed. It reports the first missing piece
        /// through error. A missing or unreadable file throws inside the try and comes back as
        /// false with the exception message.
        /// </summary>
        private static bool TryGetConfiguredSimBriefUser(out string simBriefUser, out string error)
        {
            simBriefUser = "";
            error = "";

            try
            {
                JObject settings;
                lock (_settingsFileLock)
                {
                    if (!TryParseSettingsObject(File.ReadAllText(GetSettingsPath(), Encoding.UTF8), out settings))
                    {
                        error = "Settings.json is not valid JSON.";
                        return false;
                    }
                }

                var loggedInUserId = settings["root"]?["loggedInUserID"]?.ToString()?.Trim();
                if (string.IsNullOrWhiteSpace(loggedInUserId))
                {
                    error = "No logged-in user was found in Settings.json.";
                    return false;
                }

                simBriefUser = settings[loggedInUserId]?["index"]?["simbriefID"]?.ToString()?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(simBriefUser))
                {
                    error = "No SimBrief username or user ID is configured for the logged-in user.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Settings.json could not be read: " + ex.Message;
                return false;
            }
        }

        // --- Development hooks -----------------------------------------------
        //
        // Lets the local development flow put FlightTracker into taxi-in
        // without MSFS being connected. The route is local only: callers that
        // are not on loopback are refused.
        private static async Task HandleDevelopmentTaxiInAsync(HttpListenerContext context)
        {
            // no-store is set before the loopback check, so it applies to both the refusal and the
            // success responses.
            context.Response.Headers["Cache-Control"] = "no-store";

            if (!IsLoopbackRequest(context))
            {
                context.Response.StatusCode = 403;
                await WriteJsonResponse(context, new { success = false, error = "development_endpoint_local_only" });
                return;
            }

            try
            {
                var snapshot = FlightTracker.EnterDevelopmentTaxiIn();
                await WriteJsonResponse(context, snapshot);
            }
            catch (InvalidOperationException ex)
            {
                context.Response.StatusCode = 409;
                await WriteJsonResponse(context, new { success = false, error = ex.Message });
            }
        }
    }
}
