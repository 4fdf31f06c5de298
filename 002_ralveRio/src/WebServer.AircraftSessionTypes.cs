/*
 * Shared helpers that turn loose text and JSON values into bounded strings, clock strings and
 * range-checked numbers, plus one that turns an aviation wind into east and north components. A
 * set of nested types runs the stateful work: one session opens and later closes aircraft doors
 * during ground service, and another speaks Socket.IO over HTTP long-polling to an aircraft's
 * tablet service to read status sections and send commands. Most of the remaining nested types are
 * plain records of profile, payload, fuel, cache and disembark state that other members fill and
 * read.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio;

internal partial class WebServer
{
    /// <summary>
    /// Trims, upper-cases with the invariant culture, then drops every character outside A-Z and
    /// 0-9 before truncating, so " ab-12 c " with a limit of 4 becomes "AB12"; null gives an empty
    /// string.
    /// </summary>
    internal static string NormaliseAsciiUpper(string? value, int maximumLength)
    {
        var normalised = Regex.Replace((value ?? "").Trim().ToUpperInvariant(), "[^A-Z0-9]", "");
        return normalised.Length <= maximumLength ? normalised : normalised.Substring(0, maximumLength);
    }
    internal static string NormaliseAsciiUpperDash(string? value, int maximumLength)
    {
        var normalised = Regex.Replace((value ?? "").Trim().ToUpperInvariant(), "[^A-Z0-9-]", "");
        return normalised.Length <= maximumLength ? normalised : normalised.Substring(0, maximumLength);
    }
    /// <summary>
    /// Reads a positive Unix time in seconds and returns the UTC hour and minute, for example 3600
    /// becomes "0100"; zero, negative or unparseable input gives an empty string.
    /// </summary>
    internal static string FormatEpochAsUtcHhmm(string? value)
    {
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epochSeconds)
            || epochSeconds <= 0)
            return "";
        // FromUnixTimeSeconds throws for values past the largest date it supports, and that case
        // also ends up as an empty string.
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(epochSeconds).UtcDateTime
                .ToString("HHmm", CultureInfo.InvariantCulture);
        }
        catch
        {
            return "";
        }
    }
    /// <summary>
    /// Integer division drops leftover seconds, so 5400 gives 90 minutes and then "0130"; hours are
    /// not wrapped at 24, and 100 hours or more gives five or more digits.
    /// </summary>
    internal static string FormatSecondsAsHhmm(string? value)
    {
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var totalSeconds)
            || totalSeconds < 0)
            return "";
        var totalMinutes = totalSeconds / 60;
        var hours = totalMinutes / 60;
        var minutes = totalMinutes % 60;
        return hours.ToString("00", CultureInfo.InvariantCulture) + minutes.ToString("00", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Only a strictly positive integer passes: "42" gives 42, while "-5", "0", "4.2" and null all
    /// give 0.
    /// </summary>
    internal static long ParsePositiveLongOrZero(string? value)
    {
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed
            : 0;
    }
    /// <summary>
    /// The bounds are inclusive; NaN, infinities, unreadable tokens and values outside the range
    /// all give null rather than a clamped number.
    /// </summary>
    internal static double? ReadFiniteJsonNumber(JToken? value, double minimum, double maximum)
    {
        return Program.TryReadJsonNumberInvariant(value, out var number)
               && double.IsFinite(number)
               && number >= minimum
               && number <= maximum
            ? number
            : null;
    }
    /// <summary>
    /// Uses the same upper-case, alphanumeric-only and truncate steps as NormaliseAsciiUpper,
    /// applied to the token's string form; a null token gives an empty string.
    /// </summary>
    internal static string ReadNormalisedJsonString(JToken? token, int maximumLength)
    {
        var normalised = Regex.Replace((token?.ToString()?.Trim().ToUpperInvariant() ?? ""), "[^A-Z0-9]", "");
        return normalised.Length <= maximumLength ? normalised : normalised.Substring(0, maximumLength);
    }
    /// <summary>
    /// Keeps inner spaces and punctuation and only trims the ends before cutting to the maximum
    /// length.
    /// </summary>
    internal static string ReadTrimmedJsonString(JToken? token, int maximumLength)
    {
        var trimmed = (token?.ToString()?.Trim() ?? "");
        return trimmed.Length <= maximumLength ? trimmed : trimmed.Substring(0, maximumLength);
    }
    internal static double? ReadFiniteJsonNumberValue(JToken? token, double minimum, double maximum)
    {
        return Program.TryReadJsonNumberInvariant(token, out var number)
               && double.IsFinite(number)
               && number >= minimum
               && number <= maximum
            ? number
            : null;
    }
    internal static string ReadNormalisedUpperJsonString(JToken? token, int maximumLength)
    {
        var normalised = Regex.Replace((token?.ToString()?.Trim().ToUpperInvariant() ?? ""), "[^A-Z0-9]", "");
        return normalised.Length <= maximumLength ? normalised : normalised.Substring(0, maximumLength);
    }
    internal static string ReadTrimmedJsonStringValue(JToken? token, int maximumLength)
    {
        var trimmed = (token?.ToString()?.Trim() ?? "");
        return trimmed.Length <= maximumLength ? trimmed : trimmed.Substring(0, maximumLength);
    }
    /// <summary>
    /// The direction is where the wind comes from, so both components are negated to give the way
    /// the air moves.
    /// </summary>
    internal static (double XMetersPerSecond, double ZMetersPerSecond) ConvertAviationWindToWorldMetersPerSecond(
        double speed,
        double directionFromDegrees)
    {
        // Example: 10 m/s from 270 degrees gives sin = -1 and cos = 0, so the result is east +10
        // and north 0, an eastward flow; from 0 degrees the result is north -10.
        var radians = directionFromDegrees * Math.PI / 180;
        var east = -speed * Math.Sin(radians);
        var north = -speed * Math.Cos(radians);
        return (east, north);
    }
/// <summary>
/// Tracks one door task per door id, so each close waits for that door's open request to finish
/// before it runs.
/// </summary>
private sealed class BbsGsxDoorSession : IDisposable
    {
        private readonly DoorAircraftRouteRule _route;
        private readonly string _aircraftTitle;
        private readonly CancellationTokenSource _cancellation;
        private readonly Dictionary<int, Task> _tasks = new();
        private readonly HashSet<int> _closeRequested = new();

        public BbsGsxDoorSession(DoorAircraftRouteRule route, CancellationToken token)
        {
            _route = route;
            // The aircraft title is read once here and passed to every door request for this
            // session.
            _aircraftTitle = Location.title ?? "";
            // A linked source lets Dispose cancel this session's door work without cancelling the
            // caller's token.
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        }

        /// <summary>
        /// Never faults. Cancellation caused by this session is swallowed silently, and every other
        /// failure is logged, so FinishAsync and the dispose path can await all tasks without
        /// catching.
        /// </summary>
        private async Task SetAsync(int id, bool open, Task? previous = null)
        {
            try
            {
                // Chaining on the earlier task keeps requests for one door in order, so a close
                // cannot overtake an open that is still running.
                if (previous is not null) await previous;
                await Program.EnsureBbs757DoorStateAsync(id, open, _aircraftTitle, _cancellation.Token, gsxControlled: true);
                Log.WriteLog($"[BlueBird GSX Doors] Door {id} confirmed {(open ? "open" : "closed")}.");
            }
            catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                Log.WriteLog($"[BlueBird GSX Doors] Door {id} could not be confirmed {(open ? "open" : "closed")}: {exception.Message}");
            }
        }

        /// <summary>
        /// Builds the union of passenger and cargo door ids; Distinct stops a door listed in two
        /// groups from getting two parallel open tasks.
        /// </summary>
        public void OpenForLoading(bool passengers, bool cargo)
        {
            var ids = passengers ? _route.PassengerDoorIds : Enumerable.Empty<int>();
            ids = ids
                .Concat(cargo ? _route.ForwardCargoDoorIds : Enumerable.Empty<int>())
                .Concat(cargo ? _route.AftCargoDoorIds : Enumerable.Empty<int>())
                .Distinct();
            foreach (var id in ids)
                _tasks[id] = SetAsync(id, open: true);
        }

        private void Close(IEnumerable<int> ids)
        {
            foreach (var id in ids.Distinct())
            {
                // A door with no open task is skipped, and _closeRequested lets each door be
                // closed only once, so repeated Update calls after completion add no new tasks.
                if (!_tasks.TryGetValue(id, out var previous) || !_closeRequested.Add(id)) continue;
                _tasks[id] = SetAsync(id, open: false, previous);
            }
        }

        /// <summary>
        /// Each flag closes only its own group of doors, so cargo doors stay open while boarding
        /// finishes and the other way round.
        /// </summary>
        public void Update(bool passengersComplete, bool forwardComplete, bool aftComplete)
        {
            if (passengersComplete) Close(_route.PassengerDoorIds);
            if (forwardComplete) Close(_route.ForwardCargoDoorIds);
            if (aftComplete) Close(_route.AftCargoDoorIds);
        }

        /// <summary>
        /// Forces every group to close, then waits for all open and close tasks; because SetAsync
        /// catches its own errors, this wait does not throw for door failures.
        /// </summary>
        public async Task FinishAsync()
        {
            Update(passengersComplete: true, forwardComplete: true, aftComplete: true);
            await Task.WhenAll(_tasks.Values.ToArray());
        }

        /// <summary>
        /// Dispose returns at once; the token source is disposed only after the running tasks have
        /// seen the cancellation and ended.
        /// </summary>
        public void Dispose()
        {
            _cancellation.Cancel();
            _ = DisposeAfterTasksAsync();
        }

        private async Task DisposeAfterTasksAsync()
        {
            try { await Task.WhenAll(_tasks.Values.ToArray()); }
            finally { _cancellation.Dispose(); }
        }
    }private sealed class FenixSeatLoadingOrder : List<int>
    {
        /// <summary>
        /// The length of the seat layout the ordered seat list was built for, kept alongside the
        /// list.
        /// </summary>
        public int LayoutLength { get; }

        public FenixSeatLoadingOrder(int layoutLength, IEnumerable<int> seats)
            : base(seats)
        {
            LayoutLength = layoutLength;
        }
    }
    /// <summary>
    /// Socket.IO client over Engine.IO v4 HTTP long-polling; every request goes through the shared
    /// Ifly737MaxEfbHttp client with the session id in the query string.
    /// </summary>
    private sealed partial class Ifly737MaxEfbSession : IAsyncDisposable
    {
        private readonly string _sessionUrl;
        private readonly CancellationToken _token;
        private bool _closed;

        private Ifly737MaxEfbSession(string sid, CancellationToken token)
        {
            _sessionUrl = "socket.io/?EIO=4&transport=polling&sid=" + Uri.EscapeDataString(sid);
            _token = token;
        }

        /// <summary>
        /// Handshake order: a GET returns an Engine.IO open packet "0" with JSON holding the sid,
        /// then a "40" POST joins the default namespace, and the server must echo "40" within five
        /// seconds or the session is closed and a TimeoutException is thrown.
        /// </summary>
        internal static async Task<Ifly737MaxEfbSession> OpenAsync(CancellationToken token)
        {
            var response = await GetTextAsync(
                "socket.io/?EIO=4&transport=polling&t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                token).ConfigureAwait(false);
            if (response.Length < 2 || response[0] != '0')
                throw new InvalidOperationException("iFly EFB returned an invalid Socket.IO handshake.");
            // Everything after the leading packet-type digit is the JSON handshake body.
            var config = JObject.Parse(response[1..]);
            var sid = config["sid"]?.Value<string>() ?? "";
            if (string.IsNullOrWhiteSpace(sid))
                throw new InvalidOperationException("iFly EFB did not return a Socket.IO session ID.");
            var session = new Ifly737MaxEfbSession(sid, token);
            await session.PostPacketAsync("40").ConfigureAwait(false);
            var connected = await session.ReadEventsUntilAsync(
                (_, _, rawPacket) => rawPacket.StartsWith("40", StringComparison.Ordinal),
                TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            if (!connected)
            {
                await session.DisposeAsync().ConfigureAwait(false);
                throw new TimeoutException("iFly EFB did not acknowledge the Socket.IO connection.");
            }
            return session;
        }

        private static async Task<string> GetTextAsync(string url, CancellationToken token)
        {
            using var response = await Ifly737MaxEfbHttp.GetAsync(url, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        }

        private async Task PostPacketAsync(string packet)
        {
            using var content = new StringContent(packet, Encoding.UTF8, "text/plain");
            using var response = await Ifly737MaxEfbHttp.PostAsync(_sessionUrl, content, _token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Polls with a fresh timestamp query until the predicate accepts a packet or the timeout
        /// passes; the timeout is checked only between polls, so one slow poll can run past it.
        /// </summary>
        private async Task<bool> ReadEventsUntilAsync(
            Func<string, JToken?, string, bool> predicate,
            TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed < timeout)
            {
                _token.ThrowIfCancellationRequested();
                var response = await GetTextAsync(
                    _sessionUrl + "&t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    _token).ConfigureAwait(false);
                // One polling response can hold several Engine.IO packets, split by the record
                // separator character U+001E.
                foreach (var rawPacket in response.Split('\u001E', StringSplitOptions.RemoveEmptyEntries))
                {
                    // A ping "2" must be answered with pong "3", or the server drops the session.
                    if (rawPacket == "2")
                    {
                        await PostPacketAsync("3").ConfigureAwait(false);
                        continue;
                    }
                    // "42" is a Socket.IO event whose payload is a JSON array of event name and
                    // data; malformed arrays are skipped instead of ending the wait.
                    if (rawPacket.StartsWith("42", StringComparison.Ordinal))
                    {
                        JArray eventMessage;
                        try { eventMessage = JArray.Parse(rawPacket[2..]); }
                        catch (JsonException) { continue; }
                        var eventName = eventMessage.Count > 0 ? eventMessage[0].Value<string>() ?? "" : "";
                        var eventData = eventMessage.Count > 1 ? eventMessage[1] : null;
                        if (predicate(eventName, eventData, rawPacket)) return true;
                        continue;
                    }
                    // Packets that are not events, such as the "40" connect acknowledgement, reach
                    // the predicate with an empty name and null data.
                    if (predicate("", null, rawPacket)) return true;
                }
            }
            return false;
        }

        internal async Task<JObject> ReadGroundSupportAsync()
        {
            return await ReadDataSectionAsync("ground_support", "ground-support").ConfigureAwait(false);
        }

        internal async Task<JObject> ReadDoorAsync()
        {
            return await ReadDataSectionAsync("door", "door").ConfigureAwait(false);
        }

        /// <summary>
        /// Requests a full data update, then waits for an ifly_data_update event whose payload
        /// holds the named section as an object; other updates are ignored while waiting.
        /// </summary>
        private async Task<JObject> ReadDataSectionAsync(string sectionName, string label)
        {
            await PostPacketAsync("42[\"request_data\"]").ConfigureAwait(false);
            JObject? section = null;
            var read = await ReadEventsUntilAsync(
                (eventName, eventData, _) =>
                {
                    if (!eventName.Equals("ifly_data_update", StringComparison.Ordinal)
                        || eventData?[sectionName] is not JObject value)
                        return false;
                    section = value;
                    return true;
                },
                TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            if (!read || section is null)
                throw new TimeoutException("iFly EFB did not return " + label + " status.");
            return section;
        }

        internal Task SendToggleAsync(string command)
        {
            return SendCommandAsync(command, 0);
        }

        /// <summary>
        /// Sends a send_message event and waits for a message_response naming the same command; no
        /// reply within five seconds throws TimeoutException, and a reply without success true
        /// throws InvalidOperationException with the server's message or a default text.
        /// </summary>
        internal async Task SendCommandAsync(string command, double value1)
        {
            var message = new JArray(
                "send_message",
                new JObject
                {
                    ["command"] = command,
                    ["value1"] = value1,
                    ["value2"] = 0,
                    ["value3"] = 0,
                    ["value4"] = ""
                });
            await PostPacketAsync("42" + message.ToString(Formatting.None)).ConfigureAwait(false);
            string? failure = null;
            var acknowledged = await ReadEventsUntilAsync(
                (eventName, eventData, _) =>
                {
                    if (!eventName.Equals("message_response", StringComparison.Ordinal)
                        || !string.Equals(eventData?["command"]?.Value<string>(), command, StringComparison.Ordinal))
                        return false;
                    if (eventData?["success"]?.Value<bool?>() != true)
                        failure = eventData?["message"]?.Value<string>() ?? "command was rejected";
                    return true;
                },
                TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            if (!acknowledged)
                throw new TimeoutException("iFly EFB did not acknowledge " + command + ".");
            if (failure is not null)
                throw new InvalidOperationException("iFly EFB rejected " + command + ": " + failure);
        }

        /// <summary>
        /// Sends the "41" namespace disconnect once; a failure while sending is ignored so disposal
        /// never throws.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_closed) return;
            _closed = true;
            try { await PostPacketAsync("41").ConfigureAwait(false); }
            catch { }
        }
    }private sealed partial class Ifly737MaxAirStairsDoorSnapshot
    {
        /// <summary>
        /// Whether the airstairs exist on this aircraft, and how far open they are when that can be
        /// read.
        /// </summary>
        public bool Installed { get; init; }
        public double? OpenFraction { get; init; }
    }private sealed class EldadexVerifiedZfw
    {
        /// <summary>
        /// A zero fuel weight in kilograms tied to a payload operation, request and aircraft title,
        /// with flags for when the capacity limited the load or verification failed.
        /// </summary>
        public long OperationId { get; init; }
        public string RequestId { get; init; } = "";
        public double Kg { get; init; }
        public bool CapacityLimited { get; init; }
        public bool VerificationFailed { get; init; }
        public string AircraftTitle { get; init; } = "";
    }private sealed class TfdiMd11PendingApply
    {
        /// <summary>
        /// The fuel and zero fuel weight before an apply, with the requested targets, where a null
        /// target means that value is not being changed.
        /// </summary>
        public string AircraftTitle { get; init; } = "";
        public DateTime StartedUtc { get; init; }
        public DateTime ReadyUtc { get; init; }
        public double BeforeFuelKg { get; init; }
        public double BeforeZfwKg { get; init; }
        public double? FuelKg { get; init; }
        public double? ZfwKg { get; init; }

        public TfdiMd11PendingApply() { }

        /// <summary>
        /// A retained order: only its two targets, for the aircraft loaded now, so the record is
        /// dropped if another aircraft is loaded before it is replayed.
        /// </summary>
        public TfdiMd11PendingApply(double? fuelKg, double? zfwKg)
        {
            AircraftTitle = Location.title ?? "";
            FuelKg = fuelKg;
            ZfwKg = zfwKg;
        }
    }private sealed class TfdiMd11ExpectedFinalZfw
    {
        public string RequestId { get; init; } = "";
        public string AircraftTitle { get; init; } = "";
        public double TargetKg { get; init; }
    }private sealed class TfdiMd11FinalSettle
    {
        /// <summary>
        /// The mutable fields record samples and when the readings last became stable;
        /// WarningLogged lets a warning be written only once.
        /// </summary>
        public string RequestId { get; init; } = "";
        public string AircraftTitle { get; init; } = "";
        public DateTime StartedUtc { get; set; }
        public DateTime LastReadyUtc { get; set; }
        public DateTime LastSampleUtc { get; set; }
        public DateTime? StableSinceUtc { get; set; }
        public double? LastFuelKg { get; set; }
        public double? LastZfwKg { get; set; }
        public bool WarningLogged { get; set; }
    }private sealed class AircraftImageCacheEntry
    {
        /// <summary>
        /// Cached response bytes stay valid until ExpiresUtc; the default empty array keeps
        /// ResponseBytes non-null.
        /// </summary>
        public DateTime ExpiresUtc { get; init; }
        public byte[] ResponseBytes { get; init; } = Array.Empty<byte>();
    }private sealed class PayloadAircraftRouteMatch
    {
        /// <summary>
        /// The defaults describe the generic MSFS station route with empty index lists, in use
        /// until a more specific match replaces them.
        /// </summary>
        public string Route { get; set; } = "generic_msfs_stations";
        public string Label { get; set; } = "Generic MSFS Payload Stations";
        public string MatchedBy { get; set; } = "default";
        public List<int> PassengerStationIndices { get; set; } = new();
        public List<int> CargoStationIndices { get; set; } = new();
        public List<int> PassengerDoorIndices { get; set; } = new();
        public List<int> CargoDoorIndices { get; set; } = new();
    }private sealed class AircraftPayloadSettings
    {
        public List<int> PassengerStationIndices { get; set; } = new();
        public List<int> CargoStationIndices { get; set; } = new();
        public List<int> PassengerDoorIndices { get; set; } = new();
        public List<int> CargoDoorIndices { get; set; } = new();
    }private sealed partial class FuelAircraftRouteMatch
    {
        /// <summary>
        /// GsxRefuelRateKgPerMinute stays 0 unless a match sets it.
        /// </summary>
        public string Route { get; set; } = "generic_msfs_tanks";
        public string Label { get; set; } = "Generic MSFS Tanks";
        public string MatchedBy { get; set; } = "default";
        public string AircraftTitle { get; set; } = "";
        public string SimObjectFolder { get; set; } = "";
        public string PackageName { get; set; } = "";
        public string BasePackageName { get; set; } = "";
        public string AircraftCfgPath { get; set; } = "";
        public double GsxRefuelRateKgPerMinute { get; set; }
    }private sealed class AircraftProfile
    {
        /// <summary>
        /// Matching fields: an exact folder name, folder text that must all appear, and folder text
        /// where any one is enough; the JObject sections hold raw per-aircraft settings.
        /// </summary>
        public string Name { get; set; } = "";
        public string AircraftFolderEquals { get; set; }
        public List<string> AircraftFolderContains { get; set; } = new();
        public List<string> AircraftFolderContainsAny { get; set; } = new();
        public string UiLayout { get; set; } = "";
        public bool ShowDoorsTab { get; set; }
        public JObject Fuel { get; set; }
        public JObject Payload { get; set; }
        public JObject Doors { get; set; }
        public JObject GroundEquipment { get; set; }
    }private sealed class AircraftProfilesConfig
    {
        /// <summary>
        /// The schema version stored with the list of aircraft profiles when they are deserialised.
        /// </summary>
        public int SchemaVersion { get; set; }
        public List<AircraftProfile> Aircraft { get; set; } = new();
    }internal sealed partial record GroundEquipmentStateMonitor(
        string LVar,
        double ConnectedValue,
        double DisconnectedValue,
        string SecondLVar
    )
    {
        /// <summary>
        /// The explicit init properties re-expose the positional parameters, so a with-expression
        /// can change one of them on its own.
        /// </summary>
        public string LVar { get; init; } = LVar;
        public double ConnectedValue { get; init; } = ConnectedValue;
        public double DisconnectedValue { get; init; } = DisconnectedValue;
        public string SecondLVar { get; init; } = SecondLVar;
    }private sealed partial class DisembarkOffer
    {
        /// <summary>
        /// Public mutable fields; Phase starts at "offered" and SecurePhase at "not_requested"
        /// until the offer moves on.
        /// </summary>
        public string Id = "";
        public string Aircraft = "";
        public string Method = "";
        public string Phase = "offered";
        public string Error = "";
        public string SecurePhase = "not_requested";
        public string SecureError = "";
        public long PayloadOperationId;
        public DateTime RequestedUtc;
    }
    private sealed class GsxStandNotDetectedException : InvalidOperationException
    {
        /// <summary>
        /// The message is fixed so every stand-detection failure shows the same guidance.
        /// </summary>
        public GsxStandNotDetectedException()
            : base("Aircraft not detected at a GSX stand, please move to a recognised GSX stand")
        {
        }
    }
    private sealed class AirlineLogoCacheEntry
    {
        /// <summary>
        /// Same shape as the aircraft image entry: response bytes held until the UTC expiry time.
        /// </summary>
        public DateTime ExpiresUtc { get; init; }
        public byte[] ResponseBytes { get; init; } = Array.Empty<byte>();
    }
}
