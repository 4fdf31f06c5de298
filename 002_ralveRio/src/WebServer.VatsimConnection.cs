/*
 * Keeps each signed-in user's VATSIM connection (tokens and linked profile) in a per-account JSON
 * file stamped with its owner's id. It refuses to read or overwrite a file owned by another user,
 * and on first bind it moves any connection left in the shared settings file into that user's
 * file. Radio messages posted by a pilot client on this PC are kept, newest 200, in a shared list
 * with rising ids. Clients fetch them by id-based polling or receive them pushed to open event
 * streams. Weather ATIS and daylight JSON is relayed from web services through a per-key cache,
 * and a per-key semaphore lets only one upstream fetch per key run at a time. Each shared
 * structure has its own lock: credential files, message buffer and status, and stream clients.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Drawing.Text;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;

namespace ralveRio;

internal partial class WebServer
{
    /// <summary>
    /// The GSX stall timeout in seconds while the signed-in user has set none.
    /// </summary>
    private const int DefaultGsxTimeoutHealthSeconds = 200;
    /// <summary>
    /// One shared client for every relay fetch, so connections are reused across requests instead
    /// of opened per call.
    /// </summary>
    private static readonly HttpClient _avwxExternalHttpClient = new HostedHttpClient();
    /// <summary>
    /// Guards the message list and the last-seen status fields, which the post handler updates
    /// together.
    /// </summary>
    private static readonly object _vpilotBridgeMessagesLock = new object();
    private static readonly List<VpilotBridgeMessage> _vpilotBridgeMessages = new List<VpilotBridgeMessage>();
    /// <summary>
    /// Changed only through Interlocked.Increment, so ids are unique and rise from 1; pollers use
    /// them as a cursor.
    /// </summary>
    private static long _vpilotBridgeMessageId;
    /// <summary>
    /// Set on the first accepted message and never reset.
    /// </summary>
    private static bool _vpilotBridgeSeen;
    private static DateTime? _vpilotBridgeLastMessageUtc;
    private static string _vpilotBridgeLastCallsign = "";
    private static string _vpilotBridgeLastKind = "";
    private static readonly object _vpilotBridgeEventClientsLock = new object();
    /// <summary>
    /// Open event-stream responses keyed by a per-connection Guid. An entry is added when a stream
    /// opens and removed when the stream ends or a broadcast write to it fails.
    /// </summary>
    private static readonly Dictionary<Guid, HttpListenerResponse> _vpilotBridgeEventClients = new();
    /// <summary>
    /// Serializes every read, write and delete of the per-account credential file and the legacy
    /// owner file.
    /// </summary>
    private static readonly object _vatsimCredentialLock = new object();
    /// <summary>
    /// Keys stripped from the shared settings once they have been migrated; the per-account file
    /// uses the same field names.
    /// </summary>
    private static readonly string[] VatsimCredentialKeys = { "vatsimAccessToken", "vatsimRefreshToken", "vatsimUser" };
    /// <summary>
    /// Returns true only when storage is bound, the file exists, its trimmed ownerUserId equals the
    /// signed-in id exactly (ordinal, case-sensitive) and at least one token is non-blank. A stored
    /// profile with no tokens returns false. Parse or IO errors are logged and give false. The out
    /// values are set to empty first, so callers never get null even on failure.
    /// </summary>
    private static bool TryReadVatsimConnection(out string accessToken, out string refreshToken,
        out JObject vatsimUser)
    {
        accessToken = ""; refreshToken = ""; vatsimUser = new JObject();
        try
        {
            if (!UserDataStorage.IsBound) return false;
            lock (_vatsimCredentialLock)
            {
                string path = UserDataStorage.VatsimCredentialsPath;
                if (!File.Exists(path)) return false;
                // Read inside the lock so a concurrent save or clear cannot replace the file
                // halfway through.
                JObject root = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                if (!string.Equals(root["ownerUserId"]?.ToString()?.Trim() ?? "",
                    UserDataStorage.AuthenticatedUserId, StringComparison.Ordinal))
                {
                    Console.WriteLine("[VATSIM] Refusing credentials owned by another lanroNor account.");
                    return false;
                }
                accessToken = root["vatsimAccessToken"]?.ToString() ?? "";
                refreshToken = root["vatsimRefreshToken"]?.ToString() ?? "";
                // A vatsimUser that is missing or is not a JSON object yields an empty object.
                vatsimUser = root["vatsimUser"] as JObject
                    is JObject stored ? (JObject)stored.DeepClone() : new JObject();
            }
            // Tokens are returned untrimmed; only their blankness decides the result.
            return !string.IsNullOrWhiteSpace(accessToken) ||
                !string.IsNullOrWhiteSpace(refreshToken);
        }
        catch (Exception exception)
        {
            Console.WriteLine("[VATSIM] Could not read account-owned connection: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Builds the version 1 document with the current user id as owner. The profile is cloned, so
    /// later edits to the caller's object do not change what gets written.
    /// </summary>
    private static JObject CreateOwnedVatsimConnection(string accessToken,
        string refreshToken, JObject vatsimUser)
    {
        return new JObject {
            ["version"] = 1, ["ownerUserId"] = UserDataStorage.AuthenticatedUserId,
            ["vatsimAccessToken"] = accessToken, ["vatsimRefreshToken"] = refreshToken,
            ["vatsimUser"] = (JObject)vatsimUser.DeepClone()
        };
    }

    /// <summary>
    /// Merge-save: a null argument keeps the value already on disk, while an empty string
    /// overwrites it. Example: the file holds tokens A/R and profile P;
    /// SaveVatsimConnection(vatsimUser: Q) writes A, R, Q. Returns false when storage is unbound or
    /// on any error, including a file owned by someone else.
    /// </summary>
    private static bool SaveVatsimConnection(string accessToken = null,
        string refreshToken = null, JObject vatsimUser = null)
    {
        try
        {
            if (!UserDataStorage.IsBound) return false;
            lock (_vatsimCredentialLock)
            {
                string existingAccess = "", existingRefresh = "";
                var existingUser = new JObject();
                string path = UserDataStorage.VatsimCredentialsPath;
                // With no existing file, null arguments fall back to empty tokens and an empty
                // profile.
                if (File.Exists(path))
                {
                    var existing = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                    if (!string.Equals(existing["ownerUserId"]?.ToString()?.Trim() ?? "",
                        UserDataStorage.AuthenticatedUserId, StringComparison.Ordinal))
                    {
                        // The throw lands in the catch below, so a foreign file is left untouched
                        // and the method returns false.
                        throw new InvalidDataException("VATSIM connection belongs to another lanroNor account.");
                    }
                    existingAccess = existing["vatsimAccessToken"]?.ToString() ?? "";
                    existingRefresh = existing["vatsimRefreshToken"]?.ToString() ?? "";
                    if (existing["vatsimUser"] is JObject exist)
                        existingUser = (JObject)exist.DeepClone();
                }
                // Reading, merging and writing all happen under one lock, so two saves of
                // different fields cannot drop each other's change.
                WriteAccountConnectionJsonAtomically(path, CreateOwnedVatsimConnection(
                    accessToken ?? existingAccess, refreshToken ?? existingRefresh,
                    vatsimUser ?? existingUser));
            }
            return true;
        }
        catch (Exception exception)
        {
            Console.WriteLine("[VATSIM] Could not save account-owned connection: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Both arguments must be non-null because they are trimmed before the call. Both tokens are
    /// overwritten and the stored profile is kept.
    /// </summary>
    private static bool SaveVatsimTokens(string accessToken, string refreshToken)
    {
        return SaveVatsimConnection(accessToken.Trim(), refreshToken.Trim());
    }

    /// <summary>
    /// The raw text must parse as a JSON object; invalid JSON or a non-object is logged and returns
    /// false. Only the profile is replaced, and listeners are notified only after a successful
    /// save.
    /// </summary>
    private static bool SaveVatsimUser(string rawJson)
    {
        try
        {
            var vatsimUser = JObject.Parse(rawJson);
            bool saved = SaveVatsimConnection(vatsimUser: vatsimUser);
            if (saved) Program.NotifySocialPresenceIdentityChanged();
            return saved;
        }
        catch (Exception exception)
        {
            Console.WriteLine("[VATSIM] Could not parse linked user profile: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Deleting the file is the whole disconnect, and a missing file still counts as success. The
    /// notification runs after the lock is released.
    /// </summary>
    private static bool ClearAccountOwnedVatsimConnection()
    {
        try
        {
            if (!UserDataStorage.IsBound) return false;
            lock (_vatsimCredentialLock)
            {
                string path = UserDataStorage.VatsimCredentialsPath;
                if (File.Exists(path)) File.Delete(path);
            }
            Program.NotifySocialPresenceIdentityChanged();
            return true;
        }
        catch (Exception exception)
        {
            Console.WriteLine("[VATSIM] Could not clear account-owned connection: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Reports connected = false after ClearVatsimSessionAsync completes; exceptions from that call
    /// are not caught here.
    /// </summary>
    private static async Task HandleVatsimDisconnectAsync(HttpListenerContext context)
    {
        await ClearVatsimSessionAsync();
        await WriteJsonResponse(context, new { success = true, connected = false });
    }

    /// <summary>
    /// Prepares settings sent to a client. It removes the three credential keys, then adds back
    /// only the access token and profile when the signed-in user owns a connection; the refresh
    /// token is never included. A missing "root" object is created so the removal and insert always
    /// have a target.
    /// </summary>
    private static void ApplyVatsimConnectionToClientSettings(JObject clientSettings)
    {
        var root = clientSettings["root"] as JObject;
        if (root == null)
        {
            root = new JObject();
            clientSettings["root"] = root;
        }

        root.Remove("vatsimAccessToken");
        root.Remove("vatsimRefreshToken");
        root.Remove("vatsimUser");

        // With no owned connection the keys stay removed, so credentials left in the shared
        // settings never reach the client.
        if (!TryReadVatsimConnection(out var accessToken, out _, out var vatsimUser)) return;
        root["vatsimAccessToken"] = accessToken;
        root["vatsimUser"] = vatsimUser;
    }

    /// <summary>
    /// Returns the profile's data.cid only when it is 4 to 12 digits after trimming. Example: "
    /// 1234567 " gives "1234567", and "12a4" gives "".
    /// </summary>
    private static string GetAccountOwnedVatsimCid()
    {
        if (!TryReadVatsimConnection(out _, out _, out var vatsimUser)) return "";
        var cid = vatsimUser["data"]?["cid"]?.ToString()?.Trim() ?? "";
        return Regex.IsMatch(cid, "^[0-9]{4,12}$") ? cid : "";
    }

    /// <summary>
    /// One-time migration. It takes the credentials from the shared settings root, decides
    /// ownership through the legacy owner file, copies them into the owner's per-account file, then
    /// strips them from settings. It throws when storage is unbound, because every path depends on
    /// the signed-in user.
    /// </summary>
    internal static void BindAuthenticatedUserVatsimCredentials()
    {
        if (!UserDataStorage.IsBound)
            throw new InvalidOperationException("VATSIM credentials cannot be bound before authenticated user storage.");

        string access, refresh;
        JObject user;
        // The settings lock is released before the credential lock is taken, so this method never
        // holds both at once.
        lock (_settingsFileLock)
        {
            string settingsPath = GetSettingsPath();
            // If the settings file is missing, cannot be parsed or has no root object, there is
            // nothing to migrate.
            if (!File.Exists(settingsPath) || !TryParseSettingsObject(
                File.ReadAllText(settingsPath, Encoding.UTF8), out var settings) ||
                settings["root"] is not JObject root)
            {
                return;
            }
            access = root["vatsimAccessToken"]?.ToString()?.Trim() ?? "";
            refresh = root["vatsimRefreshToken"]?.ToString()?.Trim() ?? "";
            user = root["vatsimUser"] as JObject is JObject stored
                ? (JObject)stored.DeepClone() : new JObject();
        }
        // Nothing to migrate when both tokens are empty and the profile has no values.
        if (access.Length == 0 && refresh.Length == 0 && !user.HasValues) return;

        bool belongsToAuthenticatedUser;
        lock (_vatsimCredentialLock)
        {
            string ownerPath = UserDataStorage.LegacyVatsimOwnerPath;
            string owner = "";
            if (File.Exists(ownerPath))
            {
                owner = JObject.Parse(File.ReadAllText(ownerPath, Encoding.UTF8))["ownerUserId"]
                    ?.ToString()?.Trim() ?? "";
            }
            // With no recorded owner, the first user to bind claims the legacy connection, and the
            // claim is written before the comparison. Example: user A binds first, so the owner
            // file records A; user B binds later, reads A, and gets nothing.
            if (owner.Length == 0)
            {
                owner = UserDataStorage.AuthenticatedUserId;
                WriteAccountConnectionJsonAtomically(ownerPath, new JObject {
                    ["version"] = 1, ["ownerUserId"] = owner,
                    ["claimedUtc"] = DateTime.UtcNow.ToString("o")
                });
            }
            belongsToAuthenticatedUser = string.Equals(owner, UserDataStorage.AuthenticatedUserId,
                StringComparison.Ordinal);
            // An existing per-account file wins: the legacy values never overwrite it.
            if (belongsToAuthenticatedUser && !File.Exists(UserDataStorage.VatsimCredentialsPath))
            {
                WriteAccountConnectionJsonAtomically(UserDataStorage.VatsimCredentialsPath,
                    CreateOwnedVatsimConnection(access, refresh, user));
            }
        }

        // For a non-owner the settings keys are left in place, so the recorded owner's later bind
        // can still import them.
        if (!belongsToAuthenticatedUser)
        {
            Console.WriteLine("[VATSIM] Legacy connection belongs to another lanroNor account and was not imported.");
            return;
        }
        // The delegate returns whether anything was removed; the success line is logged only when
        // TryUpdateSettings returns true.
        if (TryUpdateSettings(settings =>
        {
            if (settings["root"] is not JObject root) return false;
            bool removed = false;
            // The non-short-circuit |= tries all three keys and yields true if any of them was
            // present.
            foreach (string key in VatsimCredentialKeys) removed |= root.Remove(key);
            return removed;
        }, "remove migrated global VATSIM connection"))
        {
            Console.WriteLine("[VATSIM] Existing connection assigned to lanroNor account "
                + UserDataStorage.AuthenticatedUserId + ".");
        }
    }

    /// <summary>
    /// Accepts only loopback callers. The body must be a JSON object with a non-blank message. A
    /// missing kind falls back to type and then to "message", and a missing sender gets a default
    /// label. Replies with the assigned id.
    /// </summary>
    private static async Task HandleVpilotBridgeMessagePostAsync(HttpListenerContext context)
    {
        try
        {
            if (!IsLoopbackRequest(context))
            {
                context.Response.StatusCode = 403;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    ok = false,
                    error = "forbidden",
                    detail = "vPilot bridge messages can only be posted from this PC."
                });
                return;
            }

            string rawBody;
            // Decodes with the request's declared encoding, or UTF-8 when none is given.
            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
            {
                rawBody = await reader.ReadToEndAsync();
            }

            if (string.IsNullOrWhiteSpace(rawBody))
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    ok = false,
                    error = "empty_body"
                });
                return;
            }

            JObject payload;
            try
            {
                // JObject.Load also rejects arrays and scalars, so those also get invalid_json.
                // Date parsing is off, so a time the sender wrote stays the text it sent.
                using var jsonReader = new JsonTextReader(new StringReader(rawBody)) { DateParseHandling = DateParseHandling.None };
                payload = JObject.Load(jsonReader);
            }
            catch
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    ok = false,
                    error = "invalid_json"
                });
                return;
            }

            var message = new VpilotBridgeMessage
            {
                kind = CleanVpilotBridgeString(payload["kind"]?.ToString() ?? payload["type"]?.ToString(), "message"),
                from = CleanVpilotBridgeString(payload["from"]?.ToString(), "vPilot"),
                message = CleanVpilotBridgeString(payload["message"]?.ToString(), ""),
                callsign = CleanVpilotBridgeString(payload["callsign"]?.ToString(), ""),
                receivedUtc = CleanVpilotBridgeString(payload["receivedUtc"]?.ToString(), "")
            };

            if (string.IsNullOrWhiteSpace(message.message))
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new
                {
                    success = false,
                    ok = false,
                    error = "missing_message"
                });
                return;
            }

            // A sender-supplied receivedUtc is kept as given (trimmed); otherwise server UTC time
            // is used in round-trip format.
            if (string.IsNullOrWhiteSpace(message.receivedUtc))
            {
                message.receivedUtc = DateTime.UtcNow.ToString("o");
            }

            lock (_vpilotBridgeMessagesLock)
            {
                // The id is assigned only after validation, so rejected posts use no ids, and
                // under the lock, so the buffer and the last-seen fields follow id order and a
                // poller's cursor never passes a message still being added.
                message.id = Interlocked.Increment(ref _vpilotBridgeMessageId);
                _vpilotBridgeSeen = true;
                _vpilotBridgeLastMessageUtc = DateTime.UtcNow;
                _vpilotBridgeLastCallsign = message.callsign;
                _vpilotBridgeLastKind = message.kind;
                _vpilotBridgeMessages.Add(message);
                // Keeps the newest 200: when message 201 arrives, RemoveRange(0, 1) drops the
                // oldest, so a poller more than 200 messages behind never sees the dropped ones.
                if (_vpilotBridgeMessages.Count > 200)
                {
                    _vpilotBridgeMessages.RemoveRange(0, _vpilotBridgeMessages.Count - 200);
                }
            }

            Console.WriteLine($"[vPilot Bridge] {message.kind} | {message.from}: {message.message}");
            // Not awaited, so the reply below is written without waiting for the stream writes,
            // and broadcast errors never reach this method's catch.
            BroadcastVpilotBridgeMessageAsync(message);

            await WriteJsonResponse(context, new
            {
                success = true,
                ok = true,
                id = message.id
            });
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 500;
            await WriteJsonResponse(context, new
            {
                success = false,
                ok = false,
                error = "vpilot_bridge_message_failed",
                detail = ex.Message
            });
        }
    }

    /// <summary>
    /// Cursor polling. It returns messages with id above since, in ascending order, and keeps the
    /// newest ones when more than limit match. A missing or invalid since means 0, which returns
    /// everything buffered. limit defaults to 200 and is clamped to 1–200. Example: ids 1–10 are
    /// buffered, since=3, limit=4 → ids 7, 8, 9, 10.
    /// </summary>
    private static async Task HandleVpilotBridgeMessagesGetAsync(HttpListenerContext context)
    {
        try
        {
            long since = 0;
            int limit = 200;
            long.TryParse(context.Request.QueryString["since"], out since);
            if (int.TryParse(context.Request.QueryString["limit"], out var requestedLimit))
            {
                limit = Math.Clamp(requestedLimit, 1, 200);
            }

            List<VpilotBridgeMessage> messages;
            lock (_vpilotBridgeMessagesLock)
            {
                // ToList makes a snapshot inside the lock, so serializing the response happens
                // after the lock is released.
                messages = _vpilotBridgeMessages
                    .Where(m => m.id > since)
                    .OrderBy(m => m.id)
                    .TakeLast(limit)
                    .ToList();
            }

            await WriteJsonResponse(context, new
            {
                success = true,
                ok = true,
                bridgeSeen = _vpilotBridgeSeen,
                lastMessageUtc = _vpilotBridgeLastMessageUtc?.ToString("o"),
                lastCallsign = _vpilotBridgeLastCallsign,
                lastKind = _vpilotBridgeLastKind,
                messages
            });
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 500;
            await WriteJsonResponse(context, new
            {
                success = false,
                ok = false,
                error = "vpilot_bridge_messages_failed",
                detail = ex.Message
            });
        }
    }

    /// <summary>
    /// Reports endpoint paths and last-seen details without returning messages; only the count is
    /// read under the lock.
    /// </summary>
    private static async Task HandleVpilotBridgeStatusGetAsync(HttpListenerContext context)
    {
        int messageCount;
        lock (_vpilotBridgeMessagesLock)
        {
            messageCount = _vpilotBridgeMessages.Count;
        }

        await WriteJsonResponse(context, new
        {
            success = true,
            ok = true,
            mode = "vpilot-plugin-bridge",
            postEndpoint = "/lanronor/vpilot/message",
            messagesEndpoint = "/lanronor/vpilot/messages",
            eventsEndpoint = "/lanronor/vpilot/events",
            bridgeSeen = _vpilotBridgeSeen,
            lastMessageUtc = _vpilotBridgeLastMessageUtc?.ToString("o"),
            lastCallsign = _vpilotBridgeLastCallsign,
            lastKind = _vpilotBridgeLastKind,
            messageCount
        });
    }

    /// <summary>
    /// Holds the response open as an event stream. It sends a connected event, then a comment line
    /// every 25 seconds. Readers ignore the comment, but the write fails once the client is gone,
    /// which ends the stream. The loop exits only by exception, so cleanup lives in finally.
    /// </summary>
    private static async Task HandleVpilotBridgeEventsClientAsync(HttpListenerContext context)
    {
        var clientId = Guid.NewGuid();
        var response = context.Response;

        try
        {
            response.StatusCode = 200;
            response.ContentType = "text/event-stream";
            response.Headers["Cache-Control"] = "no-cache";
            response.Headers["Connection"] = "keep-alive";
            // Chunked because the total length is unknown for an open-ended stream.
            response.SendChunked = true;
            response.KeepAlive = true;

            // Registered before the first write, so a broadcast can reach this client straight
            // away.
            lock (_vpilotBridgeEventClientsLock)
            {
                _vpilotBridgeEventClients[clientId] = response;
            }

            Console.WriteLine($"vPilot bridge SSE client connected: {clientId}");
            await WriteSseMessageAsync(response, new
            {
                type = "vpilot_bridge_stream_connected",
                connectedAt = DateTime.UtcNow.ToString("o")
            });

            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(25));
                // A line starting with a colon is an event-stream comment, and the blank line ends
                // it.
                var heartbeat = Encoding.UTF8.GetBytes($": vpilot heartbeat {DateTime.UtcNow:o}\n\n");
                await response.OutputStream.WriteAsync(heartbeat, 0, heartbeat.Length);
                await response.OutputStream.FlushAsync();
            }
        }
        catch
        {
        }
        finally
        {
            // Runs whether the client dropped or a write failed: it unregisters, then closes.
            // Close errors are ignored because the connection may already be gone.
            lock (_vpilotBridgeEventClientsLock)
            {
                _vpilotBridgeEventClients.Remove(clientId);
            }

            try { response.OutputStream.Close(); } catch { }
            try { response.Close(); } catch { }
            Console.WriteLine($"vPilot bridge SSE client disconnected: {clientId}");
        }
    }

    /// <summary>
    /// Sends one message to every open stream. The client list is copied under the lock, so writes
    /// happen without holding it and streams opening or closing meanwhile do not disturb the loop.
    /// Writes run one after another, so a slow stream delays the rest. A failed stream is removed
    /// and closed. Its own loop's finally removes it again, which does nothing because the key is
    /// already gone.
    /// </summary>
    private static async Task BroadcastVpilotBridgeMessageAsync(VpilotBridgeMessage msg)
    {
        var payload = new
        {
            type = "vpilot_bridge_message",
            message = msg
        };

        List<KeyValuePair<Guid, HttpListenerResponse>> clients;
        lock (_vpilotBridgeEventClientsLock)
        {
            clients = _vpilotBridgeEventClients.ToList();
        }

        foreach (var client in clients)
        {
            try
            {
                await WriteSseMessageAsync(client.Value, payload);
            }
            catch
            {
                lock (_vpilotBridgeEventClientsLock)
                {
                    _vpilotBridgeEventClients.Remove(client.Key);
                }

                try { client.Value.OutputStream.Close(); } catch { }
                try { client.Value.Close(); } catch { }
            }
        }
    }

    /// <summary>
    /// Whitespace-only counts as missing. Example: "  " gives the fallback, and " N123 " gives
    /// "N123".
    /// </summary>
    private static string CleanVpilotBridgeString(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        return value.Trim();
    }

    /// <summary>
    /// Immutable cached upstream body with an absolute UTC expiry.
    /// </summary>
    private sealed class AvwxJsonCacheEntry
    {
        public AvwxJsonCacheEntry(string content, DateTime expiresUtc)
        {
            Content = content;
            ExpiresUtc = expiresUtc;
        }

        public string Content { get; }
        public DateTime ExpiresUtc { get; }
    }

    /// <summary>
    /// Holds one entry per key; an entry stays until it is overwritten, and an expired entry is
    /// only skipped, never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AvwxJsonCacheEntry> _avwxJsonCache =
        new ConcurrentDictionary<string, AvwxJsonCacheEntry>(StringComparer.Ordinal);
    /// <summary>
    /// One semaphore per key, created on first use and kept, so at most one upstream fetch per key
    /// runs at a time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _avwxJsonCacheGates =
        new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);

    /// <summary>
    /// Writes the upstream text unchanged with an explicit length. no-store keeps the caller from
    /// caching it, since freshness is handled by the cache here.
    /// </summary>
    private static async Task WriteAvwxJsonAsync(HttpListenerContext context, string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        context.Response.StatusCode = 200;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.Headers["Cache-Control"] = "no-store";
        context.Response.Headers["X-Content-Type-Options"] = "nosniff";
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>
    /// Fast path: serve an unexpired entry without waiting. Otherwise, under the key's semaphore,
    /// the cache is checked again, the upstream is fetched, and only a successful reply of the
    /// expected JSON type is cached. Failures are not cached, so the next request retries. A stale
    /// entry is never served when the fetch fails.
    /// </summary>
    private static async Task RelayCachedAvwxJsonAsync(
        HttpListenerContext context,
        string cacheKey,
        string upstreamUrl,
        TimeSpan cacheDuration,
        JTokenType expectedJsonType)
    {
        // Example: an entry stored at 12:00:00 with a 30-second duration is served until 12:00:30.
        if (_avwxJsonCache.TryGetValue(cacheKey, out var cached) && cached.ExpiresUtc > DateTime.UtcNow)
        {
            await WriteAvwxJsonAsync(context, cached.Content);
            return;
        }

        var gate = _avwxJsonCacheGates.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            // A request that waited at the gate usually finds the entry already filled by the one
            // ahead of it, so it skips the upstream call.
            if (_avwxJsonCache.TryGetValue(cacheKey, out cached) && cached.ExpiresUtc > DateTime.UtcNow)
            {
                await WriteAvwxJsonAsync(context, cached.Content);
                return;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, upstreamUrl);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("User-Agent", "lanroNor connector AvWx relay");

            using var response = await _avwxExternalHttpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            // A non-success status throws into the general catch and answers 502.
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Upstream returned HTTP {(int)response.StatusCode}.");
            }

            // Invalid JSON also throws and answers 502. The type check keeps, for example, an
            // error object from being cached where an array is expected.
            var token = JToken.Parse(content);
            if (token.Type != expectedJsonType)
            {
                throw new InvalidDataException($"Upstream returned {token.Type} JSON instead of {expectedJsonType}.");
            }

            // Expiry is counted from the moment of storing, not from when the request started.
            _avwxJsonCache[cacheKey] = new AvwxJsonCacheEntry(content, DateTime.UtcNow.Add(cacheDuration));
            await WriteAvwxJsonAsync(context, content);
        }
        catch (TaskCanceledException)
        {
            // A timed-out fetch surfaces as TaskCanceledException and is reported as 504, separate
            // from other upstream failures.
            context.Response.StatusCode = 504;
            await WriteJsonResponse(context, new { error = "avwx_upstream_timeout" });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"AvWx relay failed for {cacheKey}: {ex.Message}");
            context.Response.StatusCode = 502;
            await WriteJsonResponse(context, new { error = "avwx_upstream_unavailable" });
        }
        finally
        {
            // Released in finally, so a failed fetch never blocks later requests for the same key.
            gate.Release();
        }
    }

    /// <summary>
    /// All callers share one ATIS cache entry, refreshed at most every 30 seconds, and the reply
    /// must be a JSON array.
    /// </summary>
    private static Task HandleAvwxVatsimAtisRequestAsync(HttpListenerContext context) =>
        RelayCachedAvwxJsonAsync(
            context,
            "vatsim-atis",
            "https://data.vatsim.net/v3/afv-atis-data.json",
            TimeSpan.FromSeconds(30),
            JTokenType.Array);

    /// <summary>
    /// Both coordinates must parse with the invariant culture and fall within ±90 and ±180. The
    /// finiteness test matters because NaN compares false against both bounds, so the range test
    /// alone would let it through.
    /// </summary>
    private static async Task HandleAvwxDaylightRequestAsync(HttpListenerContext context)
    {
        var latText = context.Request.QueryString["lat"];
        var lngText = context.Request.QueryString["lng"];
        if (!double.TryParse(latText, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) ||
            !double.TryParse(lngText, NumberStyles.Float, CultureInfo.InvariantCulture, out var lng) ||
            !IsFinite(lat) || !IsFinite(lng) || lat < -90 || lat > 90 || lng < -180 || lng > 180)
        {
            context.Response.StatusCode = 400;
            await WriteJsonResponse(context, new { error = "invalid_daylight_coordinates" });
            return;
        }

        // The cache key combines the UTC date with coordinates rounded to 4 places. Example:
        // 51.47002, -0.45429 gives "…:51.4700,-0.4543". A new UTC day starts a new key, and each
        // entry lasts 6 hours. Points that round alike share an entry, while the upstream request
        // carries up to six decimals.
        var roundedLat = Math.Round(lat, 4);
        var roundedLng = Math.Round(lng, 4);
        var cacheKey = $"daylight:{DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}:{roundedLat.ToString("0.0000", CultureInfo.InvariantCulture)},{roundedLng.ToString("0.0000", CultureInfo.InvariantCulture)}";
        // Invariant formatting keeps a period as the decimal separator, and "0.######" drops
        // trailing zeros.
        var upstreamUrl =
            "https://api.sunrisesunset.io/json?lat=" +
            Uri.EscapeDataString(lat.ToString("0.######", CultureInfo.InvariantCulture)) +
            "&lng=" +
            Uri.EscapeDataString(lng.ToString("0.######", CultureInfo.InvariantCulture));

        await RelayCachedAvwxJsonAsync(
            context,
            cacheKey,
            upstreamUrl,
            TimeSpan.FromHours(6),
            JTokenType.Object);
    }

    /// <summary>
    /// The station must be exactly four letters or digits after trimming and upper-casing; \A and
    /// \z stop a trailing newline from passing. Example: " kjfk " becomes "KJFK", and "KJFK1" is
    /// rejected. Each station gets its own 30-second cache entry.
    /// </summary>
    private static async Task HandleAvwxFaaAtisRequestAsync(HttpListenerContext context)
    {
        var icao = (context.Request.QueryString["icao"] ?? "").Trim().ToUpperInvariant();
        if (!Regex.IsMatch(icao, @"\A[A-Z0-9]{4}\z", RegexOptions.CultureInvariant))
        {
            context.Response.StatusCode = 400;
            await WriteJsonResponse(context, new { error = "invalid_atis_station" });
            return;
        }

        await RelayCachedAvwxJsonAsync(
            context,
            "faa-atis:" + icao,
            "https://atis.info/api/" + Uri.EscapeDataString(icao),
            TimeSpan.FromSeconds(30),
            JTokenType.Array);
    }
}
