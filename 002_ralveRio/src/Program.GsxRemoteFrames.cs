/*
 * Turns text frames from the add-on's local remote-control socket into shared state and exposes
 * that state to the rest of the program. HandleGsxRemoteV2Frame parses each frame and sends
 * command results to the pending-command completer. Hello, snapshot, patch and engine-event frames
 * update fields guarded by _gsxRemoteV2Lock, and a UI-message log line is built only when the
 * shown message changes. Readers such as GetGsxRemoteV2State take that same lock and work on deep
 * clones. The refuelling setter, state refresh and settings enforcer send commands, then poll the
 * shared state for confirmation.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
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
        /// Must be called while holding _gsxRemoteV2Lock, because it reads the snapshot and writes
        /// the fingerprint. It returns a log line only when the current message differs from the
        /// last one logged; otherwise it returns null.
        /// </summary>
        private static string BuildGsxRemoteV2UiMessageLogLocked()
        {
            static string Clean(string value, int maximumLength)
            {
                // Collapses whitespace runs to single spaces, trims, then truncates. For example,
                // "a\n\n  b" becomes "a b", and a 600-character text with a limit of 500 becomes
                // 500 characters plus "…".
                value = Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
                return value.Length <= maximumLength ? value : value[..maximumLength] + "…";
            }

            var message = _gsxRemoteV2Snapshot?["message"] ?? _gsxRemoteV2Snapshot?["Message"];
            // A missing or JSON-null message clears the fingerprint, so the next visible message
            // is logged even if its text matches the previous one.
            if (message is null || message.Type == JTokenType.Null)
            {
                // GSX currently sends snapshot.message = null for both stop and resume.
                // Arm the next visible message regardless of its exact text or UI mode.
                _gsxRemoteV2LastLoggedUiMessageFingerprint = string.Empty;
                return null;
            }

            // A string message is re-serialised as a JSON string literal, so hi becomes "hi" with
            // quotes, matching the compact JSON used for object messages.
            string rawMessage = message.Type == JTokenType.String
                ? JsonConvert.SerializeObject((message.Value<string>() ?? string.Empty))
                : message.ToString(Formatting.None);
            int? verbosity = TryGetGsxRemoteV2IntegerSettingLocked("ui_verbosity");
            // Verbosity is part of the fingerprint, so an unchanged message is logged again after
            // ui_verbosity changes. For example, "hi" with verbosity 2 gives
            // "\"hi\"|ui_verbosity=2".
            string fingerprint = rawMessage + "|ui_verbosity=" + (verbosity?.ToString(CultureInfo.InvariantCulture) ?? "unknown");
            if (string.Equals(fingerprint, _gsxRemoteV2LastLoggedUiMessageFingerprint, StringComparison.Ordinal))
            {
                return null;
            }

            // The fingerprint is stored before the line is built, so later identical frames return
            // null at the check above.
            _gsxRemoteV2LastLoggedUiMessageFingerprint = fingerprint;

            // A plain string message supplies only the text. An object message supplies text,
            // colour and source from several key spellings, and source falls back to action.
            string text = message.Type == JTokenType.String ? message.Value<string>() ?? string.Empty : string.Empty;
            string colour = "", source = "";
            if (message is JObject messageObject)
            {
                text = messageObject["text"]?.Value<string>() ?? messageObject["Text"]?.Value<string>() ?? string.Empty;
                colour = messageObject["color"]?.Value<string>() ?? messageObject["colour"]?.Value<string>() ??
                         messageObject["Color"]?.Value<string>() ?? messageObject["Colour"]?.Value<string>() ?? string.Empty;
                source = messageObject["source"]?.Value<string>() ?? messageObject["Source"]?.Value<string>() ??
                         messageObject["action"]?.Value<string>() ?? messageObject["Action"]?.Value<string>() ?? string.Empty;
            }

            return $"[GSX UI Message] text='{Clean(text, 500)}', colour='{Clean(colour, 80)}', " +
                   $"source='{Clean(source, 160)}', ui_verbosity={(verbosity?.ToString(CultureInfo.InvariantCulture) ?? "unknown")}, raw={Clean(rawMessage, 1200)}";
        }

        /// <summary>
        /// Any exception while handling a frame, such as invalid JSON or a failed cast, is recorded
        /// as the last error and the frame is dropped.
        /// </summary>
        private static void HandleGsxRemoteV2Frame(string text)
        {
            JObject frame;
            try
            {
                frame = JObject.Parse(text);

                string type = frame["type"]?.Value<string>() ?? "";
                // The traffic timestamp is set before command results are routed away, so replies
                // also count as recent traffic.
                lock (_gsxRemoteV2Lock) _gsxRemoteV2LastMessageUtc = DateTime.UtcNow;

                // Command replies complete their pending command and never touch snapshot state.
                if (IsGsxRemoteV2CommandResultFrame(type, frame))
                {
                    CompleteGsxRemoteV2PendingCommand(frame);
                    return;
                }

                // The log line is collected inside the lock but written after the lock is
                // released, so logging does not hold _gsxRemoteV2Lock.
                string gsxUiMessageToLog = null;
                lock (_gsxRemoteV2Lock)
                {
                    _gsxRemoteV2LastMessageUtc = DateTime.UtcNow;
                    if (type.Equals("hello", StringComparison.OrdinalIgnoreCase))
                    {
                        _gsxRemoteV2Hello = (JObject)frame.DeepClone();
                        // If hello has no gsxRunning field, the previous running flag is kept.
                        _gsxRemoteV2GsxRunning = frame["gsxRunning"]?.Value<bool>() ?? _gsxRemoteV2GsxRunning;
                    }
                    else if (type.Equals("snapshot", StringComparison.OrdinalIgnoreCase))
                    {
                        _gsxRemoteV2Snapshot = (JObject)frame.DeepClone();
                        // Only full snapshots bump the version; patches do not.
                        // RefreshGsxRemoteV2StateAsync waits on this counter.
                        _gsxRemoteV2SnapshotVersion++;
                        _gsxRemoteV2LastStateUtc = DateTime.UtcNow;
                        UpdateGsxDepartureProgressLocked();
                        gsxUiMessageToLog = BuildGsxRemoteV2UiMessageLogLocked();
                    }
                    else if (type.Equals("patch", StringComparison.OrdinalIgnoreCase))
                    {
                        _gsxRemoteV2LastStateUtc = DateTime.UtcNow;
                        string path = frame["path"]?.Value<string>() ?? "";
                        // A patch with a blank path is ignored, although LastStateUtc has already
                        // been updated.
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            // A patch that arrives before any snapshot starts from a minimal
                            // snapshot object.
                            _gsxRemoteV2Snapshot ??= new JObject { ["type"] = "snapshot" };
                            ApplyGsxRemoteV2SnapshotPatch(_gsxRemoteV2Snapshot, path, frame["value"]);
                            UpdateGsxDepartureProgressLocked();
                            gsxUiMessageToLog = BuildGsxRemoteV2UiMessageLogLocked();
                        }
                    }
                    else if (type.Equals("event", StringComparison.OrdinalIgnoreCase))
                    {
                        string topic = frame["topic"]?.Value<string>() ?? "";
                        _gsxRemoteV2LastEvent = topic;
                        if (topic.Equals("engine", StringComparison.OrdinalIgnoreCase))
                            _gsxRemoteV2GsxRunning = frame["gsxRunning"]?.Value<bool>() ?? false;
                    }
                }

                if (!string.IsNullOrWhiteSpace(gsxUiMessageToLog)) Log.WriteLog(gsxUiMessageToLog);
            }
            catch (Exception ex)
            {
                lock (_gsxRemoteV2Lock) _gsxRemoteV2LastError = "Could not parse GSX v2 frame: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns the first object in snapshot.services whose id matches case-insensitively. A
        /// null snapshot, a missing array or no match gives null, and non-object entries are
        /// skipped.
        /// </summary>
        private static JObject FindGsxRemoteV2Service(JObject snapshot, string serviceId)
        {
            JArray services = snapshot?["services"] as JArray;
            if (services is null) return null;
            foreach (JObject service in services.OfType<JObject>())
            {
                string id = service["id"]?.Value<string>() ?? "";
                if (id.Equals(serviceId, StringComparison.OrdinalIgnoreCase)) return service;
            }
            return null;
        }

        /// <summary>
        /// Recomputes baggage progress from the Boarding service's cargo stacks and writes it into
        /// the given snapshot. It mutates its argument, which is why the caller passes a clone.
        /// </summary>
        private static void NormaliseGsxBoardingBagsProgress(JObject snapshot)
        {
            JObject boarding = FindGsxRemoteV2Service(snapshot, "Boarding");
            JObject detail = boarding?["detail"] as JObject ?? boarding?["Detail"] as JObject;
            JArray cargo = detail?["cargo"] as JArray ?? detail?["Cargo"] as JArray;
            if (detail is null || cargo is null || cargo.Count == 0) return;

            double done = 0, total = 0;
            foreach (JObject stack in cargo.OfType<JObject>())
            {
                double? stackDone = stack["done"]?.Value<double?>() ?? stack["Done"]?.Value<double?>();
                double? stackTotal = stack["total"]?.Value<double?>() ?? stack["Total"]?.Value<double?>();
                // Stacks with a missing or non-finite value, or with a total of zero or less, are
                // left out of both sums.
                if (!stackDone.HasValue || !stackTotal.HasValue || !double.IsFinite(stackDone.Value) || !double.IsFinite(stackTotal.Value) || stackTotal.Value <= 0) continue;
                total += stackTotal.Value;
                // Each stack's done count is clamped to 0..total, so over-reporting cannot push
                // the result past 100. For example, stacks 10/20 and 30/20 give done 10+20=30 over
                // total 40, which is 75.0 percent.
                done += Math.Clamp(stackDone.Value, 0, stackTotal.Value);
            }
            if (total <= 0) return;

            double bags = Math.Clamp(done / total * 100.0, 0, 100);
            JToken reported = detail["bagsPercent"] ?? detail["BagsPercent"];
            // The add-on's own percentage is kept as bagsPercentReported before bagsPercent is
            // overwritten with the computed value.
            if (reported is not null && reported.Type != JTokenType.Null) detail["bagsPercentReported"] = reported.DeepClone();
            detail["bagsPercent"] = Math.Round(bags, 1);
            detail["bagsDone"] = Math.Round(done, 3);
            detail["bagsTotal"] = Math.Round(total, 3);
        }

        /// <summary>
        /// Builds the state view under the lock from deep clones, so callers can read or serialise
        /// it without racing the frame handler. Available requires both a live connection and a
        /// snapshot.
        /// </summary>
        public static GsxRemoteV2StateView GetGsxRemoteV2State()
        {
            string activePlanId = WebServer.GetGsxFuelJobRequestId();
            lock (_gsxRemoteV2Lock)
            {
                JObject snapshot = _gsxRemoteV2Snapshot is null ? null : (JObject)_gsxRemoteV2Snapshot.DeepClone();
                JObject hello = _gsxRemoteV2Hello is null ? null : (JObject)_gsxRemoteV2Hello.DeepClone();
                // Normalising the clone leaves the stored snapshot holding the add-on's own
                // values.
                NormaliseGsxBoardingBagsProgress(snapshot);
                JObject refueling = FindGsxRemoteV2Service(snapshot, "Refueling");
                return new GsxRemoteV2StateView
                {
                    Available = _gsxRemoteV2Connected && snapshot is not null,
                    Connected = _gsxRemoteV2Connected,
                    GsxRunning = _gsxRemoteV2GsxRunning,
                    SessionGeneration = _gsxRemoteV2SessionGeneration,
                    Port = _gsxRemoteV2Port,
                    ConnectedAtUtc = _gsxRemoteV2ConnectedUtc?.ToString("o") ?? "",
                    LastMessageUtc = _gsxRemoteV2LastMessageUtc?.ToString("o") ?? "",
                    LastError = _gsxRemoteV2LastError,
                    Hello = hello,
                    Snapshot = snapshot,
                    MenuShown = snapshot?["menuShown"]?.Value<bool?>() ?? false,
                    Message = snapshot?["message"],
                    Receipt = snapshot?["receipt"],
                    Refueling = refueling,
                    departureProgress = GetGsxDepartureProgressLocked(),
                    IsGsxMenuOpen = snapshot?["menuOpen"]?.Value<bool?>(),
                    LastEvent = _gsxRemoteV2LastEvent,
                    MenuTitle = GsxRemoteV2MenuTitle(snapshot),
                    ActivePlanId = activePlanId,
                    Stairs = GsxStairsView.FromSnapshot(snapshot)
                };
            }
        }

        /// <summary>
        /// Returns a snapshot copy of the GSX v2 <c>handlerData.aircraft</c> object.
        /// </summary>
        public static JObject GetGsxRemoteV2AircraftHandlerSnapshot()
        {
            // Returns null when handlerData or its aircraft entry is missing or is not an object.
            lock (_gsxRemoteV2Lock)
                return (_gsxRemoteV2Snapshot?["handlerData"] as JObject)?["aircraft"] is JObject a ? (JObject)a.DeepClone() : null;
        }

        /// <summary>
        /// Checks the capabilities array from the hello frame, ignoring case. It returns false
        /// until a hello with that array has been received.
        /// </summary>
        private static bool GsxRemoteV2HasCapability(string capability)
        {
            lock (_gsxRemoteV2Lock)
            {
                if (_gsxRemoteV2Hello?["capabilities"] is not JArray capabilities) return false;
                return capabilities.Values<string>().Any(x => string.Equals(x, capability, StringComparison.OrdinalIgnoreCase));
            }
        }

        private static bool HasGsxRemoteV2AircraftContext()
        {
            lock (_gsxRemoteV2Lock)
                return (_gsxRemoteV2Snapshot?["handlerData"] as JObject)?["aircraft"] is JObject;
        }

        private static bool? GetGsxRemoteV2AircraftRefuelingFlag()
        {
            lock (_gsxRemoteV2Lock)
            {
                JToken value = ((_gsxRemoteV2Snapshot?["handlerData"] as JObject)?["aircraft"] as JObject)?["refueling"];
                // A missing or JSON-null refueling value gives null, meaning unknown rather than
                // false.
                return value is null || value.Type == JTokenType.Null ? null : value.Value<bool>();
            }
        }

        /// <summary>
        /// Sequence: start the client, wait up to 10 s (polling every 200 ms) for aircraft handler
        /// data, check the handlerSet capability, send handler.set, then wait up to 5 s (polling
        /// every 100 ms) for the snapshot to echo the new value. Cancelling during a delay throws
        /// instead of returning a result.
        /// </summary>
        public static async Task<GsxRemoteV2CommandResult> SetGsxRemoteV2AircraftRefuelingAsync(bool useDefaultFuelSystem, CancellationToken token = default)
        {
            StartGsxRemoteApiV2Client();
            DateTime waitStarted = DateTime.UtcNow;
            while (!token.IsCancellationRequested && DateTime.UtcNow - waitStarted < TimeSpan.FromSeconds(10))
            {
                if (HasGsxRemoteV2AircraftContext()) break;
                await Task.Delay(200, token);
            }
            // This is checked again after the loop because the loop also ends on cancellation or
            // timeout.
            if (!HasGsxRemoteV2AircraftContext())
            {
                return new GsxRemoteV2CommandResult { Success = false, Sent = false, Connected = IsGsxRemoteV2Connected, Port = GsxRemoteV2Port, Verb = "handler.set", Error = "GSX handlerData.aircraft is not available yet." };
            }
            if (!GsxRemoteV2HasCapability("handlerSet"))
            {
                return new GsxRemoteV2CommandResult { Success = false, Sent = false, Connected = IsGsxRemoteV2Connected, Port = GsxRemoteV2Port, Verb = "handler.set", Error = "This GSX Remote API does not advertise handlerSet support." };
            }

            GsxRemoteV2CommandResult result = await SendGsxRemoteV2CommandAsync("handler.set", new JObject { ["target"] = "aircraft", ["name"] = "refueling", ["value"] = useDefaultFuelSystem });
            if (!result.Sent) return result;
            // An acknowledged send is not enough; success is granted only when the aircraft flag
            // echoes the requested value.
            result.Success = false;

            waitStarted = DateTime.UtcNow;
            while (!token.IsCancellationRequested && DateTime.UtcNow - waitStarted < TimeSpan.FromSeconds(5))
            {
                bool? current = GetGsxRemoteV2AircraftRefuelingFlag();
                // A null flag never equals the requested bool, so an unknown state keeps the loop
                // polling.
                if (current == useDefaultFuelSystem)
                {
                    result.Success = true;
                    result.Error = "";
                    return result;
                }
                await Task.Delay(100, token);
            }

            result.Error = $"GSX handler.set was sent, but handlerData.aircraft.refueling did not echo {useDefaultFuelSystem}.";
            return result;
        }

        /// <summary>
        /// Captures the socket and snapshot version, requests state.get, and returns only once a
        /// newer full snapshot arrives on that same socket. Patches alone never satisfy the wait
        /// because they do not bump the version.
        /// </summary>
        public static async Task RefreshGsxRemoteV2StateAsync(CancellationToken token = default)
        {
            ClientWebSocket socket;
            long version;
            lock (_gsxRemoteV2Lock)
            {
                socket = _gsxRemoteV2Socket;
                version = _gsxRemoteV2SnapshotVersion;
            }

            if (socket is null || socket.State != WebSocketState.Open)
                throw new InvalidOperationException("GSX is disconnected; cannot confirm current gate.");

            // WaitAsync stops only this wait when the token fires; it does not cancel the send
            // itself.
            var request = await SendGsxRemoteV2CommandAsync("state.get", new JObject()).WaitAsync(token);
            if (!request.Success) throw new InvalidOperationException("Could not refresh GSX state: " + request.Error);

            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                lock (_gsxRemoteV2Lock)
                {
                    // A replaced socket object or a dropped connection means the new snapshot
                    // could belong to another session, so the refresh fails instead of waiting.
                    if (!ReferenceEquals(socket, _gsxRemoteV2Socket) || !_gsxRemoteV2Connected)
                        throw new InvalidOperationException("GSX reconnected while refreshing state; please retry the order.");
                    if (_gsxRemoteV2Snapshot is not null && _gsxRemoteV2SnapshotVersion > version) return;
                }
                await Task.Delay(100, token);
            }

            // On timeout the captured socket is aborted before the exception is thrown.
            socket.Abort();
            throw new TimeoutException("GSX did not send a fresh snapshot. The order was stopped before requesting equipment.");
        }

        /// <summary>
        /// Applies each required add-on setting in order, with up to three attempts per setting,
        /// 1.5 s apart, and logs every outcome to the console. A success moves straight on to the
        /// next setting.
        /// </summary>
        private static async Task EnforceGsxCustomRefuelDisabledAsync()
        {
            var requiredSettings = new (string Key, int Value)[]
            {
                ("detect_custom_refuel", 0),
                ("disable_rear_stairs", 1)
            };

            foreach (var setting in requiredSettings)
            {
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    // Returning here, rather than skipping, also abandons any settings not yet
                    // applied once the connection drops or the add-on stops running.
                    if (!IsGsxRemoteV2Connected || !IsGsxRemoteV2GsxRunning) return;
                    try
                    {
                        var result = await SendGsxRemoteV2CommandAsync(
                            "settings.set",
                            new JObject { ["key"] = setting.Key, ["value"] = setting.Value });
                        if (result.Success)
                        {
                            Console.WriteLine($"[GSX v2] Enforced {setting.Key}={setting.Value} for this session.");
                            break;
                        }
                        Console.WriteLine($"[GSX v2] Could not enforce {setting.Key}={setting.Value} (attempt {attempt}/3): {result.Error}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[GSX v2] Could not enforce {setting.Key}={setting.Value} (attempt {attempt}/3): {ex.Message}");
                    }
                    // There is no delay after the final attempt, so the next setting starts at
                    // once.
                    if (attempt < 3) await Task.Delay(1500);
                }
            }
        }
    }
}
