using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Collections.Generic;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using DiscordRPC;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Drawing.Imaging;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using Svg;
using System.Security.Principal;
using System.Security.Claims;
using System.Net.NetworkInformation;
using System.Windows.Forms.VisualStyles;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// The port is written before each connection attempt, so between attempts it shows the
        /// last port tried, not one that is known to be reachable.
        /// </summary>
        public static int GsxRemoteV2Port
        {
            get
            {
                // The port is written by the loop's background thread, so it is read under the
                // same lock.
                lock (_gsxRemoteV2Lock)
                {
                    return _gsxRemoteV2Port;
                }
            }
        }

        /// <summary>
        /// Starts at most one loop task, and does nothing when the diagnostic component is
        /// disabled.
        /// </summary>
        public static void StartGsxRemoteApiV2Client()
        {
            if (IsDiagnosticComponentDisabled("gsx"))
            {
                return;
            }

            lock (_gsxRemoteV2Lock)
            {
                // A running task blocks a restart. Stop only cancels and never clears the task, so
                // calling Start right after Stop returns early until the old loop has actually
                // finished.
                if (_gsxRemoteV2Task != null && !_gsxRemoteV2Task.IsCompleted)
                {
                    return;
                }

                // Any earlier source is cancelled before it is replaced, so an old loop still
                // holding its token sees cancellation.
                _gsxRemoteV2Cts?.Cancel();
                _gsxRemoteV2Cts = new CancellationTokenSource();
                var token = _gsxRemoteV2Cts.Token;
                _gsxRemoteV2Task = Task.Run(() => RunGsxRemoteApiV2LoopAsync(token));
            }
        }

        /// <summary>
        /// Only requests cancellation. The loop notices it at its next await or loop check, then
        /// clears its state in its finally block.
        /// </summary>
        public static void StopGsxRemoteApiV2Client()
        {
            try
            {
                _gsxRemoteV2Cts?.Cancel();
            }
            catch { }
        }

        /// <summary>
        /// Each pass waits for the prerequisites, connects, and runs a receive loop until the
        /// socket closes, a timeout or error occurs, or the token is cancelled. Every attempt,
        /// however it ends, waits 2 seconds before the next one.
        /// </summary>
        private static async Task RunGsxRemoteApiV2LoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                if (!AreGsxConnectionPrerequisitesRunning())
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    continue;
                }

                var port = GetCouatlRemoteServerPort();
                // Counts attempts before connecting, so attempts minus successes gives the number
                // of failed connects.
                IncrementNetworkDiagnosticCounter(ref _diagnosticGsxSocketAttempts);
                lock (_gsxRemoteV2Lock)
                {
                    _gsxRemoteV2Port = port;
                }

                using (var socket = new ClientWebSocket())
                using (var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // The 12-second limit covers only the connect and the subscribe send. The
                    // first pass of the inner loop replaces it with the 45-second not-ready budget
                    // or clears it.
                    attemptCts.CancelAfter(TimeSpan.FromSeconds(12));

                    try
                    {
                        Console.WriteLine($"[GSX v2] Connecting to Couatl Remote API on ws://127.0.0.1:{port}");
                        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), attemptCts.Token);
                        IncrementNetworkDiagnosticCounter(ref _diagnosticGsxSocketSuccesses);

                        lock (_gsxRemoteV2Lock)
                        {
                            // Cached data from any earlier session is cleared before the socket is
                            // published, so nothing reads stale hello or snapshot data for the new
                            // session.
                            _gsxRemoteV2Hello = null;
                            _gsxRemoteV2Snapshot = null;
                            _gsxRemoteV2LastEvent = "";
                            _gsxRemoteV2LastLoggedUiMessageFingerprint = "";
                            ResetGsxDepartureProgressLocked(true);
                            _gsxRemoteV2GsxRunning = false;
                            _gsxRemoteV2LastMessageUtc = null;
                            _gsxRemoteV2Socket = socket;
                            // Goes up once per successful connection, so each session gets a
                            // distinct number.
                            _gsxRemoteV2SessionGeneration++;
                            _gsxRemoteV2Connected = true;
                            _gsxRemoteV2ConnectedUtc = DateTime.UtcNow;
                            _gsxRemoteV2LastError = "";
                        }

                        await SendGsxRemoteV2FrameAsync(socket, JObject.FromObject(new
                        {
                            type = "subscribe",
                            channels = new[] { "state", "prompts", "toasts" }
                        }), attemptCts.Token);

                        // The not-ready clock starts at connect. Until a snapshot arrives and the
                        // running flag is set, the 45-second budget counts from here.
                        DateTime? unavailableSinceUtc = DateTime.UtcNow;
                        DateTime nextGsxPreferenceEnforcementUtc = DateTime.MinValue;
                        // The receive task outlives loop passes, so a frame that is only partly
                        // read is never abandoned.
                        Task<string> pendingReceive = null;
                        DateTime? refreshDeadline = null;
                        long refreshVersion = 0;
                        while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
                        {
                            var gsxReady = false;
                            lock (_gsxRemoteV2Lock)
                            {
                                // The loop itself never sets the running flag or the snapshot, so
                                // readiness comes only from frames handled by
                                // HandleGsxRemoteV2Frame.
                                gsxReady = _gsxRemoteV2GsxRunning && _gsxRemoteV2Snapshot != null;
                            }

                            if (gsxReady)
                            {
                                unavailableSinceUtc = null;
                                // While ready, the attempt timeout is switched off, and only the
                                // outer token or a socket failure can end the session.
                                attemptCts.CancelAfter(Timeout.InfiniteTimeSpan);
                            }
                            else
                            {
                                // Restarts the clock when the service drops from ready back to not
                                // ready. For example, if it has been not ready for 30 seconds, the
                                // remaining budget is 15 seconds and the CancelAfter below moves
                                // the deadline to that point.
                                var unavailableSince = unavailableSinceUtc ?? (unavailableSinceUtc = DateTime.UtcNow).Value;
                                var remainingUnavailable = TimeSpan.FromSeconds(45) - (DateTime.UtcNow - unavailableSince);
                                if (remainingUnavailable <= TimeSpan.Zero)
                                {
                                    // Thrown as TimeoutException, so it lands in the general catch
                                    // and its message becomes the recorded last error.
                                    throw new TimeoutException("GSX Remote stayed not ready for 45 seconds; reconnecting.");
                                }

                                attemptCts.CancelAfter(remainingUnavailable);
                            }

                            if (gsxReady && DateTime.UtcNow >= nextGsxPreferenceEnforcementUtc)
                            {
                                // Enforcement runs at most once every 60 seconds while ready and
                                // is not awaited, so a slow call never stalls receiving.
                                nextGsxPreferenceEnforcementUtc = DateTime.UtcNow.AddSeconds(60);
                                _ = EnforceGsxCustomRefuelDisabledAsync();
                            }

                            if (gsxReady)
                            {
                                long snapshotVersion;
                                DateTime lastStateUtc;
                                lock (_gsxRemoteV2Lock)
                                {
                                    snapshotVersion = _gsxRemoteV2SnapshotVersion;
                                    lastStateUtc = _gsxRemoteV2LastStateUtc;
                                }

                                // Any newer snapshot version than the one noted when state.get was
                                // sent counts as the answer, whether it came from the reply or
                                // from a pushed update.
                                if (refreshDeadline.HasValue && snapshotVersion > refreshVersion)
                                {
                                    refreshDeadline = null;
                                }

                                if (refreshDeadline.HasValue && DateTime.UtcNow >= refreshDeadline.Value)
                                {
                                    throw new TimeoutException("GSX state.get did not return a snapshot; reconnecting.");
                                }

                                // Example: the last state came at t=0 with version 7, so at t=16 a
                                // state.get goes out and the deadline becomes t=26. If the version
                                // is still 7 at t=26, the check above throws and forces a
                                // reconnect.
                                if (!refreshDeadline.HasValue && DateTime.UtcNow - lastStateUtc > TimeSpan.FromSeconds(15))
                                {
                                    refreshVersion = snapshotVersion;
                                    refreshDeadline = DateTime.UtcNow.AddSeconds(10);
                                    // A ClientWebSocket allows only one send at a time, so this
                                    // send is serialized with any other holder of the semaphore.
                                    await _gsxRemoteV2SendLock.WaitAsync(attemptCts.Token);
                                    try
                                    {
                                        await SendGsxRemoteV2FrameAsync(socket, new JObject
                                        {
                                            ["type"] = "command",
                                            ["id"] = "lanronor-state-" + Guid.NewGuid().ToString("N"),
                                            ["verb"] = "state.get",
                                            ["args"] = new JObject()
                                        }, attemptCts.Token);
                                    }
                                    finally
                                    {
                                        _gsxRemoteV2SendLock.Release();
                                    }
                                }
                            }

                            if (pendingReceive == null)
                            {
                                pendingReceive = ReceiveGsxRemoteV2FrameAsync(socket, attemptCts.Token);
                            }

                            string frame;
                            try
                            {
                                // Waits at most 1 second without cancelling the receive, so
                                // readiness and deadlines are checked at least once a second.
                                // Cancelling the receive itself would abort the socket. Cancelling
                                // attemptCts still ends the wait with OperationCanceledException.
                                frame = await pendingReceive.WaitAsync(TimeSpan.FromSeconds(1), attemptCts.Token);
                            }
                            catch (TimeoutException)
                            {
                                // The receive may have finished just as the wait timed out. In
                                // that case its frame is taken instead of being dropped.
                                if (!pendingReceive.IsCompleted)
                                {
                                    continue;
                                }

                                frame = await pendingReceive;
                            }

                            pendingReceive = null;
                            // A close frame yields an empty string, which is skipped here. The
                            // socket is then no longer Open, so the while condition ends the
                            // session.
                            if (!string.IsNullOrWhiteSpace(frame))
                            {
                                HandleGsxRemoteV2Frame(frame);
                                frame = null;
                            }
                        }

                        pendingReceive = null;
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        lock (_gsxRemoteV2Lock)
                        {
                            _gsxRemoteV2LastError = "GSX Remote connection/startup timed out; reconnecting.";
                        }
                        Console.WriteLine("[GSX v2] GSX Remote connection/startup timed out; reconnecting.");
                    }
                    catch (Exception ex)
                    {
                        lock (_gsxRemoteV2Lock)
                        {
                            _gsxRemoteV2LastError = ex.Message;
                        }
                        Console.WriteLine("[GSX v2] Connection loop error: " + ex.Message);
                    }
                    finally
                    {
                        lock (_gsxRemoteV2Lock)
                        {
                            // The shared reference is cleared only if it still points to this
                            // socket, so a socket published by another session is left alone.
                            if (ReferenceEquals(_gsxRemoteV2Socket, socket))
                            {
                                _gsxRemoteV2Socket = null;
                            }
                            _gsxRemoteV2Connected = false;
                            _gsxRemoteV2GsxRunning = false;
                            _gsxRemoteV2ConnectedUtc = null;
                            _gsxRemoteV2LastMessageUtc = null;
                            _gsxRemoteV2Hello = null;
                            _gsxRemoteV2Snapshot = null;
                            _gsxRemoteV2LastLoggedUiMessageFingerprint = "";
                            ResetGsxDepartureProgressLocked(true);
                        }
                        // Runs outside _gsxRemoteV2Lock, so any continuation of the failed
                        // commands cannot run while that lock is held.
                        FailPendingGsxRemoteV2Commands("GSX Remote API v2 disconnected.");
                    }

                    try
                    {
                        // A pause of 2 seconds between attempts stops a refused or failing server
                        // from being retried in a tight loop.
                        await Task.Delay(TimeSpan.FromSeconds(2), token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Serializes compact JSON and sends it as one complete UTF-8 text message.
        /// </summary>
        private static async Task SendGsxRemoteV2FrameAsync(ClientWebSocket socket, JObject frame, CancellationToken token)
        {
            var json = frame.ToString(Newtonsoft.Json.Formatting.None);
            var bytes = Encoding.UTF8.GetBytes(json);
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
        }

        /// <summary>
        /// Gathers fragments in 8 KB chunks until EndOfMessage, so messages of any length are
        /// joined. Binary messages are decoded as UTF-8 too, and a close frame returns an empty
        /// string.
        /// </summary>
        private static async Task<string> ReceiveGsxRemoteV2FrameAsync(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new byte[8192];
            using (var ms = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return "";
                    }

                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// A frame without an id can never be a command result. With an id, it matches either a
        /// known result type name, compared case-insensitively, or the presence of any result-like
        /// field. The type argument must not be null, because Equals is called on it.
        /// </summary>
        private static bool IsGsxRemoteV2CommandResultFrame(string type, JObject msg)
        {
            var id = msg["id"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            if (type.Equals("result", StringComparison.OrdinalIgnoreCase) ||
                type.Equals("response", StringComparison.OrdinalIgnoreCase) ||
                type.Equals("reply", StringComparison.OrdinalIgnoreCase) ||
                type.Equals("command.result", StringComparison.OrdinalIgnoreCase) ||
                type.Equals("commandResult", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return msg["ok"] != null ||
                   msg["success"] != null ||
                   msg["error"] != null ||
                   msg["payload"] != null ||
                   msg["result"] != null;
        }

        /// <summary>
        /// The entry is removed under the lock but completed outside it, so awaiting code continues
        /// without holding the lock. Unknown ids and frames without an id are ignored.
        /// </summary>
        private static void CompleteGsxRemoteV2PendingCommand(JObject msg)
        {
            var id = msg["id"]?.Value<string>() ?? "";
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            TaskCompletionSource<JObject> pending = null;
            lock (_gsxRemoteV2PendingCommandLock)
            {
                if (_gsxRemoteV2PendingCommands.TryGetValue(id, out pending))
                {
                    _gsxRemoteV2PendingCommands.Remove(id);
                }
            }

            // The waiter gets its own deep copy, so later changes to the frame object cannot reach
            // it. TrySetResult tolerates a source that has already been completed or failed.
            pending?.TrySetResult((JObject)msg.DeepClone());
        }

        /// <summary>
        /// Takes a copy and clears the map under the lock, then fails each waiter with one shared
        /// exception instance. Commands added after the clear are not affected.
        /// </summary>
        private static void FailPendingGsxRemoteV2Commands(string error)
        {
            List<TaskCompletionSource<JObject>> pending;
            lock (_gsxRemoteV2PendingCommandLock)
            {
                pending = _gsxRemoteV2PendingCommands.Values.ToList();
                _gsxRemoteV2PendingCommands.Clear();
            }

            var ex = new InvalidOperationException(error);
            foreach (var item in pending)
            {
                item.TrySetException(ex);
            }
        }

        /// <summary>
        /// An error object supplies code, then name. Otherwise the frame-level code, then status,
        /// is used, and an empty string if neither exists.
        /// </summary>
        private static string ReadGsxRemoteV2ErrorCode(JToken error, JObject frame)
        {
            if (error is JObject errorObj)
            {
                return errorObj["code"]?.Value<string>() ?? errorObj["name"]?.Value<string>() ?? "";
            }

            return frame["code"]?.Value<string>() ?? frame["status"]?.Value<string>() ?? "";
        }

        /// <summary>
        /// Tries the error object's message, detail and code first. If none is set, any non-null
        /// error is used, as a plain string or as compact JSON. Failing that, the frame's message,
        /// detail or reason is used.
        /// </summary>
        private static string ReadGsxRemoteV2ErrorText(JToken error, JObject frame)
        {
            if (error is JObject errorObj)
            {
                var message = errorObj["message"]?.Value<string>() ?? errorObj["detail"]?.Value<string>() ?? errorObj["code"]?.Value<string>();
                if (!string.IsNullOrWhiteSpace(message))
                {
                    return message;
                }
            }

            if (error != null && error.Type != JTokenType.Null)
            {
                return error.Type == JTokenType.String
                    ? error.Value<string>() ?? ""
                    : error.ToString(Newtonsoft.Json.Formatting.None);
            }

            return frame["message"]?.Value<string>() ?? frame["detail"]?.Value<string>() ?? frame["reason"]?.Value<string>() ?? "";
        }

        private static GsxRemoteV2CommandResult BuildGsxRemoteV2CommandResultFromFrame(GsxRemoteV2CommandResult seed, JObject frame)
        {
            var error = frame["error"];
            // An explicit ok or success field always decides. Without one, the frame counts as
            // successful when error is missing, null or false. For example,
            // {"id":"a","error":{"code":"E1"}} is a failure with code E1, and its text is also E1
            // because the error object has no message.
            var successToken = frame["ok"] ?? frame["success"];
            var success = successToken != null && successToken.Type != JTokenType.Null
                ? successToken.Value<bool>()
                : error == null || error.Type == JTokenType.Null || (error.Type == JTokenType.Boolean && !error.Value<bool>());

            seed.Raw = (JObject)frame.DeepClone();
            // The payload is taken from the first of payload, result, settings or state that is
            // present, and may be null.
            seed.Payload = frame["payload"] ?? frame["result"] ?? frame["settings"] ?? frame["state"];
            seed.Success = success;
            seed.Code = success ? "" : ReadGsxRemoteV2ErrorCode(error, frame);
            seed.Error = success ? "" : ReadGsxRemoteV2ErrorText(error, frame);
            // A failed result always carries some text: the code if there is one, otherwise a
            // generic message.
            if (!success && string.IsNullOrWhiteSpace(seed.Error))
            {
                seed.Error = string.IsNullOrWhiteSpace(seed.Code)
                    ? "GSX Remote API v2 command failed."
                    : seed.Code;
            }

            return seed;
        }

        /// <summary>
        /// "~1" is replaced before "~0" so that "~01" decodes to "~1". In the opposite order it
        /// would wrongly become "/".
        /// </summary>
        private static string DecodeGsxRemoteV2JsonPointerSegment(string segment)
        {
            return (segment ?? "").Replace("~1", "/").Replace("~0", "~");
        }

        /// <summary>
        /// Walks the decoded pointer segments, creating missing containers along the way, then sets
        /// the last one or removes it when the value is null. Example: "/stands/2/name" with "A"
        /// creates "stands" as an array because the next segment is numeric, pads it with nulls to
        /// length 3, puts an object at index 2, and sets its name to "A".
        /// </summary>
        private static void ApplyGsxRemoteV2SnapshotPatch(JObject snapshot, string path, JToken value)
        {
            // Empty segments are dropped, so "a//b" acts like "a/b", and an empty path or "/"
            // changes nothing.
            var segments = (path ?? "")
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(DecodeGsxRemoteV2JsonPointerSegment)
                .ToArray();
            if (segments.Length == 0)
            {
                return;
            }

            JToken cursor = snapshot;
            for (var i = 0; i < segments.Length - 1; i++)
            {
                var segment = segments[i];
                var nextNumeric = int.TryParse(segments[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
                if (cursor is JObject obj)
                {
                    var next = obj[segment];
                    if (next == null || next.Type == JTokenType.Null)
                    {
                        // The type of the next segment decides the container: a numeric segment
                        // gets an array and any other segment gets an object.
                        next = nextNumeric ? (JToken)new JArray() : new JObject();
                        obj[segment] = next;
                    }
                    cursor = next;
                }
                else if (cursor is JArray arr && int.TryParse(segment, NumberStyles.Integer, CultureInfo.InvariantCulture, out var existingIndex) && existingIndex >= 0)
                {
                    while (arr.Count <= existingIndex)
                    {
                        arr.Add(JValue.CreateNull());
                    }
                    var existing = arr[existingIndex];
                    if (existing == null || existing.Type == JTokenType.Null)
                    {
                        existing = nextNumeric ? (JToken)new JArray() : new JObject();
                        arr[existingIndex] = existing;
                    }
                    cursor = existing;
                }
                else
                {
                    // A path through a scalar, or a non-numeric or negative index into an array,
                    // leaves the snapshot unchanged.
                    return;
                }
            }

            var finalSegment = segments[segments.Length - 1];
            if (cursor is JObject finalObj)
            {
                if (value == null || value.Type == JTokenType.Null)
                {
                    // A null value deletes the key rather than storing a JSON null.
                    finalObj.Remove(finalSegment);
                }
                else
                {
                    finalObj[finalSegment] = value.DeepClone();
                }
                return;
            }

            if (cursor is JArray finalArr &&
                int.TryParse(finalSegment, NumberStyles.Integer, CultureInfo.InvariantCulture, out var finalIndex) &&
                finalIndex >= 0)
            {
                if (value == null || value.Type == JTokenType.Null)
                {
                    if (finalIndex < finalArr.Count)
                    {
                        // Removing from an array moves later elements down one index. An index
                        // beyond the end is ignored.
                        finalArr.RemoveAt(finalIndex);
                    }
                    return;
                }

                // Writing past the end fills the gap with nulls so the value lands at the exact
                // index.
                while (finalArr.Count <= finalIndex)
                {
                    finalArr.Add(JValue.CreateNull());
                }
                finalArr[finalIndex] = value.DeepClone();
            }
        }
    }
}
