/*
 * The command side of the ground-handling add-on's remote API v2 link, and the Program state that
 * the socket loop (Program.GsxRemoteClient) and the frame handler (Program.GsxRemoteFrames) share.
 * The loop owns the socket and reads every frame; a command is written here as one "command" frame
 * with its own id, and its waiter is parked in _gsxRemoteV2PendingCommands until the frame handler
 * routes the matching result frame back by that id, the link drops (FailPendingGsxRemoteV2Commands)
 * or GsxRemoteV2CommandTimeout passes. Sends share _gsxRemoteV2SendLock with the loop's own
 * state.get, because a ClientWebSocket allows one send at a time. The file also holds the
 * departure-tracking fields that Program.GsxDeparture reads under _gsxRemoteV2Lock, the
 * CouatlAddons.ini helpers that the fuel job's fallbacks use, and the GSX dependency check made at
 * each SimConnect connection.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Cancels the running socket loop; replaced (after cancelling the old one) each time
        /// StartGsxRemoteApiV2Client starts a new loop.
        /// </summary>
        private static CancellationTokenSource _gsxRemoteV2Cts;
        /// <summary>
        /// The loop task; a task that has not completed blocks a second start.
        /// </summary>
        private static Task _gsxRemoteV2Task;
        /// <summary>
        /// The open socket of the current session, published by the loop under _gsxRemoteV2Lock
        /// and cleared by it when the session ends. Null while disconnected.
        /// </summary>
        private static ClientWebSocket _gsxRemoteV2Socket;
        /// <summary>
        /// The last hello frame of the current session (capabilities, version); null until one
        /// arrives.
        /// </summary>
        private static JObject _gsxRemoteV2Hello;
        /// <summary>
        /// The last full snapshot with every later patch applied; null until the first snapshot or
        /// patch of the current session.
        /// </summary>
        private static JObject _gsxRemoteV2Snapshot;
        /// <summary>
        /// The topic of the last event frame of the current session ("" until one arrives); the
        /// state view reports it as LastEvent.
        /// </summary>
        private static string _gsxRemoteV2LastEvent = "";
        /// <summary>
        /// Counts full snapshots only, so a waiter can tell a fresh snapshot from patches.
        /// </summary>
        private static long _gsxRemoteV2SnapshotVersion;
        /// <summary>
        /// Goes up once per successful connection, so work can tell sessions apart.
        /// </summary>
        private static long _gsxRemoteV2SessionGeneration;
        private static long _diagnosticGsxSocketAttempts;
        private static long _diagnosticGsxSocketSuccesses;

        // Departure tracking (Program.GsxDeparture); all read and written under _gsxRemoteV2Lock.
        private static bool _gsxDepartureDirectionSelected;
        private static bool _gsxDepartureDirectionKnown;
        private static bool _gsxDepartureMovementSeen;
        private static bool _gsxDeparturePushbackObserved;
        private static bool _nonGsxDepartureCompleted;
        private static DateTime? _gsxDepartureLastMenuObservationUtc;
        private static DateTime? _gsxDepartureStageChangedUtc;
        private static DateTime? _gsxDepartureRequestAcceptedUtc;
        /// <summary>
        /// The pilot's ui_verbosity values saved by BeginGsxDepartureUiVerbosityAsync; null while
        /// no departure override is in place.
        /// </summary>
        private static int? _gsxDeparturePreviousUiVerbosity;
        private static int? _gsxDeparturePreviousRuntimeUiVerbosity;
        private static bool _gsxDepartureUiVerbosityOverrideApplied;
        private static bool _gsxDepartureUiVerbosityTriggerPending;

        /// <summary>
        /// Seconds after a dependency check before a missing simulator process counts as the
        /// simulator having exited, so a check made while the simulator is still starting or
        /// closing does not trigger at once.
        /// </summary>
        private const int GsxDependencyConnectionGraceSeconds = 30;

        /// <summary>
        /// True once the current session has a snapshot to read.
        /// </summary>
        public static bool HasGsxRemoteV2State
        {
            get
            {
                lock (_gsxRemoteV2Lock)
                {
                    return _gsxRemoteV2Snapshot != null;
                }
            }
        }

        /// <summary>
        /// Sends one command frame and waits for the result frame with the same id. Never throws:
        /// every outcome comes back as a result. Sent tells whether the frame left this process,
        /// so a caller can tell "not connected" (Sent false) from "sent but no answer" (Sent true
        /// and Code "timeout"); the whole call is bounded by GsxRemoteV2CommandTimeout. Callers
        /// that need their own cancellation wrap the task with WaitAsync.
        /// </summary>
        public static async Task<GsxRemoteV2CommandResult> SendGsxRemoteV2CommandAsync(string verb, JObject args = null)
        {
            string id = "lanronor-" + Interlocked.Increment(ref _gsxRemoteV2CommandSequence).ToString(CultureInfo.InvariantCulture);
            var result = new GsxRemoteV2CommandResult { Id = id, Verb = verb ?? "" };
            ClientWebSocket socket;
            lock (_gsxRemoteV2Lock)
            {
                socket = _gsxRemoteV2Socket;
                result.Connected = _gsxRemoteV2Connected;
                result.Port = _gsxRemoteV2Port;
            }

            if (string.IsNullOrWhiteSpace(verb))
            {
                result.Code = "bad_args";
                result.Error = "A GSX Remote API v2 command needs a verb.";
                return result;
            }

            if (socket == null || !result.Connected || socket.State != WebSocketState.Open)
            {
                result.Connected = false;
                result.Code = "not_connected";
                result.Error = "GSX Remote API v2 is not connected.";
                return result;
            }

            // Continuations run off the receive loop, so a waiter never runs inside the frame
            // handler that completes it.
            var pending = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_gsxRemoteV2PendingCommandLock)
            {
                _gsxRemoteV2PendingCommands[id] = pending;
            }

            var frame = new JObject
            {
                ["type"] = "command",
                ["id"] = id,
                ["verb"] = verb,
                ["args"] = args != null ? args.DeepClone() : new JObject()
            };
            DateTime deadline = DateTime.UtcNow + GsxRemoteV2CommandTimeout;
            try
            {
                using (var sendCts = new CancellationTokenSource(GsxRemoteV2CommandTimeout))
                {
                    await _gsxRemoteV2SendLock.WaitAsync(sendCts.Token);
                    try
                    {
                        // The session may have ended while this send waited for the lock.
                        lock (_gsxRemoteV2Lock)
                        {
                            if (!ReferenceEquals(socket, _gsxRemoteV2Socket) || socket.State != WebSocketState.Open)
                                throw new InvalidOperationException("GSX Remote API v2 disconnected.");
                        }

                        await SendGsxRemoteV2FrameAsync(socket, frame, sendCts.Token);
                        result.Sent = true;
                    }
                    finally
                    {
                        _gsxRemoteV2SendLock.Release();
                    }
                }

                TimeSpan remaining = deadline - DateTime.UtcNow;
                JObject reply = await pending.Task.WaitAsync(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
                return BuildGsxRemoteV2CommandResultFromFrame(result, reply);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException)
            {
                result.Success = false;
                result.Code = "timeout";
                result.Error = result.Sent
                    ? $"GSX Remote API v2 did not answer {verb} within {GsxRemoteV2CommandTimeout.TotalSeconds:0} seconds."
                    : $"GSX Remote API v2 command {verb} could not be sent within {GsxRemoteV2CommandTimeout.TotalSeconds:0} seconds.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Connected = IsGsxRemoteV2Connected;
                result.Code = result.Connected ? "send_failed" : "not_connected";
                result.Error = ex.Message;
            }
            finally
            {
                // A result that never came leaves its entry behind; only this call's own entry is
                // removed.
                lock (_gsxRemoteV2PendingCommandLock)
                {
                    if (_gsxRemoteV2PendingCommands.TryGetValue(id, out var current) && ReferenceEquals(current, pending))
                        _gsxRemoteV2PendingCommands.Remove(id);
                }
            }

            Console.WriteLine($"[GSX v2] Command {verb} ({id}) failed: code={result.Code}, sent={result.Sent}, error={result.Error}");
            return result;
        }

        /// <summary>
        /// Maps a service's published state to the add-on's numeric service state (the same codes
        /// as GsxServiceStateLabels: 1 available, 2 not available, 3 bypassed, 4 requested, 5 in
        /// progress, 6 completed). A numeric state is taken as it is. Returns null while there is
        /// no snapshot, no such service or an unrecognised state.
        /// </summary>
        public static int? GetGsxRemoteV2ServiceStateCode(string serviceId)
        {
            JToken state;
            lock (_gsxRemoteV2Lock)
            {
                JObject service = FindGsxRemoteV2Service(_gsxRemoteV2Snapshot, serviceId ?? "");
                state = (service?["stateCode"] ?? service?["state"] ?? service?["State"])?.DeepClone();
            }

            if (state == null || state.Type == JTokenType.Null)
                return null;
            if (state.Type == JTokenType.Integer || state.Type == JTokenType.Float)
            {
                double numeric = state.Value<double>();
                return double.IsFinite(numeric) ? (int)Math.Round(numeric, MidpointRounding.AwayFromZero) : null;
            }

            string text = Regex.Replace(state.Value<string>() ?? "", @"[\s_-]+", "").ToLowerInvariant();
            return text switch
            {
                "available" or "idle" or "callable" => 1,
                "notavailable" or "unavailable" or "disabled" => 2,
                "bypassed" => 3,
                "requested" or "allocated" => 4,
                "performing" or "inprogress" or "completing" => 5,
                "completed" or "complete" => 6,
                "unset" or "reset" or "none" => 0,
                _ => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code) ? code : null
            };
        }

        /// <summary>
        /// Picks the first entry of the shown menu whose item mapping name is one of the given
        /// trigger names (case-insensitive). Menu item ids are twice the entry index for the row
        /// and one more for its selection, so an item id of 14 or 15 picks entry 7. Returns false
        /// when no shown entry carries one of the names or the pick is refused.
        /// </summary>
        public static async Task<bool> TriggerGsxRemoteV2(string[] triggerNames, string source)
        {
            var names = new HashSet<string>(
                (triggerNames ?? Array.Empty<string>()).Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()),
                StringComparer.OrdinalIgnoreCase);
            if (names.Count == 0)
                return false;

            int index = -1;
            string matched = "";
            lock (_gsxRemoteV2Lock)
            {
                JObject menu = _gsxRemoteV2Snapshot?["menu"] as JObject ?? _gsxRemoteV2Snapshot?["Menu"] as JObject;
                bool shown = _gsxRemoteV2Snapshot?["menuShown"]?.Value<bool?>() ?? _gsxRemoteV2Snapshot?["MenuShown"]?.Value<bool?>() ?? false;
                JToken items = shown ? (menu?["items"] ?? menu?["Items"]) : null;
                IEnumerable<JObject> itemObjects = items is JArray array
                    ? array.OfType<JObject>()
                    : (items as JObject)?.Properties().Select(property => property.Value as JObject).Where(item => item != null) ?? Enumerable.Empty<JObject>();
                foreach (JObject item in itemObjects)
                {
                    string mapping = item["mappingName"]?.Value<string>() ?? item["MappingName"]?.Value<string>() ?? "";
                    int? itemId = item["id"]?.Value<int?>() ?? item["Id"]?.Value<int?>();
                    if (itemId.HasValue && itemId.Value >= 0 && names.Contains(mapping))
                    {
                        index = itemId.Value / 2;
                        matched = mapping;
                        break;
                    }
                }
            }

            if (index < 0)
            {
                Log.WriteLog($"[GSX v2] {source}: none of [{string.Join(",", names)}] is offered by the shown GSX menu.");
                return false;
            }

            GsxRemoteV2CommandResult result = await SendGsxRemoteV2CommandAsync("menu.pick", new JObject { ["index"] = index });
            Log.WriteLog($"[GSX v2] {source}: picked {matched} at index {index}: success={result.Success}, code={result.Code}, error={result.Error}.");
            return result.Success;
        }

        /// <summary>
        /// True when the file starts with the three UTF-8 byte-order-mark bytes. A missing or
        /// unreadable file counts as having none.
        /// </summary>
        private static bool CouatlAddonsIniHasUtf8Bom(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    var head = new byte[3];
                    int read = 0;
                    while (read < head.Length)
                    {
                        int count = stream.Read(head, read, head.Length - read);
                        if (count == 0) break;
                        read += count;
                    }
                    return read == 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes gsx_aural_cues (0 or 1) into CouatlAddons.ini through the same read, key rewrite
        /// and write steps as SetCouatlAddonsUiVerbosity: the first key line is rewritten or a new
        /// one appended, a byte-order mark is dropped, and success needs the reread value to equal
        /// the request.
        /// </summary>
        public static bool TrySetCouatlAddonsGsxAuralCues(int gsxAuralCues, out string error)
        {
            error = "";
            if (gsxAuralCues < 0 || gsxAuralCues > 1)
            {
                error = "Invalid gsx_aural_cues value. Allowed values are 0 or 1.";
                return false;
            }

            string path = GetCouatlAddonsIniPath();
            if (!File.Exists(path))
            {
                error = "CouatlAddons.ini not found";
                return false;
            }

            try
            {
                bool hadUtf8Bom = CouatlAddonsIniHasUtf8Bom(path);
                string content = ReadCouatlAddonsIniText(path);
                string valueText = gsxAuralCues.ToString(CultureInfo.InvariantCulture);
                string updated = SetCouatlAddonsIniKeyText(content, "gsx_aural_cues", valueText, null, out _);
                if (hadUtf8Bom || !string.Equals(content, updated, StringComparison.Ordinal))
                {
                    WriteCouatlAddonsIniText(path, updated);
                }

                CouatlAddonsIniSnapshot snapshot = GetCouatlAddonsIniSnapshot();
                if (snapshot.GsxAuralCues == gsxAuralCues)
                    return true;
                error = "gsx_aural_cues write did not verify as " + valueText;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the logged-in user's launchGsxOnStartup preference from Settings.json. It only
        /// decides whether the remote link is announced as auto-connecting; a missing file, user
        /// or key counts as off.
        /// </summary>
        private static bool ShouldLaunchGsxOnStartup()
        {
            try
            {
                string settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    WindowsStartupRegistryValueName,
                    "Settings.json");
                if (!File.Exists(settingsPath)) return false;
                JObject settings = JObject.Parse(File.ReadAllText(settingsPath));
                string userId = settings["root"]?["loggedInUserID"]?.ToString()?.Trim() ?? "";
                if (userId.Length == 0) return false;
                JToken value = settings[userId]?["index"]?["launchGsxOnStartup"];
                if (value == null) return false;
                return value.Type == JTokenType.Boolean
                    ? value.Value<bool>()
                    : bool.TryParse(value.ToString(), out bool parsed) && parsed;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[GSX] Unable to read the GSX startup preference: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks what the ground-services link needs on this PC: the simulator process, a GSX
        /// install (its AppData profile folder or CouatlAddons.ini) and the Couatl engine process.
        /// </summary>
        private static GsxDependencyResult CheckGsxRequirements()
        {
            var result = new GsxDependencyResult
            {
                CheckedUtc = DateTime.UtcNow,
                GraceSeconds = GsxDependencyConnectionGraceSeconds,
                IsSimulatorRunning = IsSimulatorProcessRunning(),
                IsCouatlRunning = IsProcessRunningWithPrefix("couatl64_MSFS")
            };
            try
            {
                string virtuali = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Virtuali");
                result.IsGsxInstalled = Directory.Exists(Path.Combine(virtuali, "GSX", "MSFS")) || File.Exists(GetCouatlAddonsIniPath());
            }
            catch
            {
                result.IsGsxInstalled = false;
            }

            var missing = new List<string>();
            if (!result.IsGsxInstalled) missing.Add("GSX Pro is not installed");
            if (!result.IsCouatlRunning) missing.Add("Couatl is not running");
            if (!result.IsSimulatorRunning) missing.Add("the simulator process was not found");
            result.StatusDetail = missing.Count == 0
                ? "GSX Pro is installed and Couatl is running."
                : string.Join("; ", missing) + ".";
            return result;
        }

        /// <summary>
        /// Logs the dependency state and pushes it to the tablet's settings event stream as a
        /// gsx_requirements event.
        /// </summary>
        private static void BroadcastGsxRequirementsStatus(bool missing, GsxDependencyResult result)
        {
            Log.WriteLog("[GSX] Requirements " + (missing ? "missing: " : "met: ") + (result?.StatusDetail ?? ""));
            WebServer.PublishSimulatorStatus(new
            {
                type = "gsx_requirements",
                missing,
                complete = result?.IsComplete ?? false,
                gsxInstalled = result?.IsGsxInstalled ?? false,
                couatlRunning = result?.IsCouatlRunning ?? false,
                simulatorRunning = result?.IsSimulatorRunning ?? false,
                detail = result?.StatusDetail ?? "",
                checkedUtc = result?.CheckedUtc.ToString("o") ?? ""
            });
        }

        public sealed partial class GsxRemoteV2CommandResult
        {
            private int? _statusCode;
            private string _resultJson;

            /// <summary>
            /// The same flag as Success, under the name the stand bridge uses.
            /// </summary>
            [JsonIgnore]
            public bool Ok
            {
                get => Success;
                set => Success = value;
            }

            /// <summary>
            /// The same token as Payload, under the name the stand bridge uses.
            /// </summary>
            [JsonIgnore]
            public JToken MessagePayload
            {
                get => Payload;
                set => Payload = value;
            }

            /// <summary>
            /// HTTP status for this outcome. Unless set, 200 on success, 409 on a refusal while
            /// connected and 503 while disconnected, the mapping the GSX handlers use.
            /// </summary>
            public int StatusCode
            {
                get => _statusCode ?? (Success ? 200 : Connected ? 409 : 503);
                set => _statusCode = value;
            }

            /// <summary>
            /// The add-on's answer as compact JSON text: the raw result frame unless set.
            /// </summary>
            [JsonIgnore]
            public string ResultJson
            {
                get => _resultJson ?? Raw?.ToString(Formatting.None) ?? "";
                set => _resultJson = value;
            }

            /// <summary>
            /// Version of the remote-control API that produced this result; 0 when not stated.
            /// </summary>
            public int ApiVersion { get; set; }
            public string Message { get; set; } = "";
        }
    }
}
