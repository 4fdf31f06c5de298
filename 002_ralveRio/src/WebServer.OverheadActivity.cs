/*
 * The web server's side of the telemetry loop in ManageConnection. The loop's ATC packets rebuild
 * the overhead-activity status from the pilot-client activity the vPilot bridge has posted in the
 * last ten minutes, one marker per callsign; the status is pushed to the front end on the settings
 * event stream when it changes, and a marker chosen in the simulator (an aircraft-selected script
 * event) is added to it. Each aircraft packet also refreshes the VATSIM voice status, which says
 * whether the pilot client is being heard. PublishSimulatorStatus is how the loop's services push
 * to the front end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>How far back pilot-client activity counts for the overhead status, and how many markers it shows.</summary>
        private static readonly TimeSpan OverheadActivityWindow = TimeSpan.FromMinutes(10);
        private const int MaxOverheadMarkers = 20;

        /// <summary>How often the voice status is worked out again, and how long after the last message the pilot client counts as heard.</summary>
        private static readonly TimeSpan VatsimVoiceStatusInterval = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan VatsimVoiceActiveWindow = TimeSpan.FromMinutes(5);

        private static readonly object _overheadActivityLock = new object();
        private static string _lastOverheadActivityFingerprint = "";
        private static long _vatsimVoiceStatusCheckedTicks;
        private static string _vatsimVoiceStatus = "";

        /// <summary>Pushes a status object of the simulator link to every client of the settings event stream.</summary>
        internal static void PublishSimulatorStatus(object payload)
        {
            _ = BroadcastSettingsPayloadAsync(payload);
        }

        /// <summary>
        /// The markers of the last ten minutes of vPilot bridge messages: for each callsign (or
        /// sender, when no callsign was given) its latest message, newest first, at most twenty.
        /// </summary>
        internal static OverheadMarkers BuildOverheadMarkersForStatus()
        {
            List<VpilotBridgeMessage> messages;
            lock (_vpilotBridgeMessagesLock)
            {
                messages = _vpilotBridgeMessages.ToList();
            }

            DateTime since = DateTime.UtcNow - OverheadActivityWindow;
            var markers = new OverheadMarkers();
            foreach (var latest in messages
                .Where(m => ReceivedUtc(m) >= since)
                .GroupBy(m => (string.IsNullOrWhiteSpace(m.callsign) ? m.from : m.callsign).Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(m => m.id).First())
                .OrderByDescending(m => m.id)
                .Take(MaxOverheadMarkers))
            {
                markers.Markers.Add(new OverheadMarkers.Marker
                {
                    Callsign = (string.IsNullOrWhiteSpace(latest.callsign) ? latest.from : latest.callsign).Trim(),
                    Kind = latest.kind,
                    From = latest.from,
                    Message = latest.message,
                    ReceivedUtc = latest.receivedUtc
                });
            }

            return markers;
        }

        /// <summary>The first five markers as "CALLSIGN: message", joined by "; "; empty without markers.</summary>
        internal static string BuildOverheadMarkerDetailsForStatus(OverheadMarkers markers)
        {
            return string.Join("; ", (markers?.Markers ?? new List<OverheadMarkers.Marker>())
                .Take(5)
                .Select(m => m.Callsign + ": " + m.Message));
        }

        /// <summary>How many markers of each kind there are, most first: "2 radio, 1 private".</summary>
        internal static string BuildOverheadMarkerCategoryCountsForStatus(OverheadMarkers markers)
        {
            return string.Join(", ", (markers?.Markers ?? new List<OverheadMarkers.Marker>())
                .GroupBy(m => string.IsNullOrWhiteSpace(m.Kind) ? "message" : m.Kind.Trim().ToLowerInvariant())
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Count().ToString(CultureInfo.InvariantCulture) + " " + g.Key));
        }

        /// <summary>
        /// Pushes the overhead status to the front end when its mode, title, message, markers or
        /// chosen marker differ from the last one pushed.
        /// </summary>
        internal static void ProcessSimConnectOverheadActivity(AtcData status)
        {
            if (status == null)
            {
                return;
            }

            string fingerprint = string.Join("\u001f",
                status.type, status.title, status.message, status.aircraftSelectedCmt ?? "",
                string.Join("\u001e", (status.atcDataMarkers?.Markers ?? new List<OverheadMarkers.Marker>()).Select(m => m.Callsign + "\u001d" + m.Message)));
            lock (_overheadActivityLock)
            {
                if (fingerprint == _lastOverheadActivityFingerprint)
                {
                    return;
                }
                _lastOverheadActivityFingerprint = fingerprint;
            }

            PublishSimulatorStatus(new
            {
                type = "overhead_activity",
                mode = status.type,
                status.title,
                status.message,
                markers = status.atcDataMarkers?.Markers ?? new List<OverheadMarkers.Marker>(),
                selected = status.aircraftSelectedCmt
            });
        }

        /// <summary>
        /// The marker number of an aircraft-selected script event ("LanroNor.AircraftSelected.3"
        /// gives 3), or null for any other event.
        /// </summary>
        internal static int? ParseAcRequestedCmt(string eventName)
        {
            string prefix = Program.ScriptEventService.AircraftSelectedEventPrefix;
            if (eventName == null || !eventName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return int.TryParse(eventName.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int number) && number >= 1
                ? number
                : null;
        }

        /// <summary>
        /// Adds the chosen marker (1 is the newest) to the current overhead status and pushes it;
        /// a number beyond the markers, or no status yet, is only logged.
        /// </summary>
        internal static Task HandleAircraftSelectedCmtAsync(int markerNumber, string source)
        {
            AtcData? status = Program.SimConnectLatestAtcData;
            List<OverheadMarkers.Marker> markers = status?.atcDataMarkers?.Markers ?? new List<OverheadMarkers.Marker>();
            if (status == null || markerNumber < 1 || markerNumber > markers.Count)
            {
                Console.WriteLine($"[Overhead] {source}: marker {markerNumber} chosen, but {markers.Count} marker(s) are shown.");
                return Task.CompletedTask;
            }

            OverheadMarkers.Marker marker = markers[markerNumber - 1];
            status.aircraftSelectedCmt = marker.Callsign + ": " + marker.Message;
            Console.WriteLine($"[Overhead] {source}: selected {status.aircraftSelectedCmt}");
            ProcessSimConnectOverheadActivity(status);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Works out, at most every fifteen seconds, whether the pilot client is heard: "active"
        /// with a vPilot bridge message in the last five minutes, "idle" when the bridge has been
        /// heard before, "unavailable" when it never has. A change is pushed to the front end.
        /// </summary>
        internal static Task EnsureLatestVatsimVoiceStatusAsync()
        {
            long now = DateTime.UtcNow.Ticks;
            long last = System.Threading.Interlocked.Read(ref _vatsimVoiceStatusCheckedTicks);
            if (now - last < VatsimVoiceStatusInterval.Ticks ||
                System.Threading.Interlocked.CompareExchange(ref _vatsimVoiceStatusCheckedTicks, now, last) != last)
            {
                return Task.CompletedTask;
            }

            bool seen;
            DateTime? lastMessageUtc;
            string callsign;
            lock (_vpilotBridgeMessagesLock)
            {
                seen = _vpilotBridgeSeen;
                lastMessageUtc = _vpilotBridgeLastMessageUtc;
                callsign = _vpilotBridgeLastCallsign;
            }

            string status = !seen ? "unavailable"
                : lastMessageUtc.HasValue && DateTime.UtcNow - lastMessageUtc.Value <= VatsimVoiceActiveWindow ? "active"
                : "idle";
            if (status == _vatsimVoiceStatus)
            {
                return Task.CompletedTask;
            }

            _vatsimVoiceStatus = status;
            PublishSimulatorStatus(new
            {
                type = "vatsim_voice_status",
                status,
                callsign,
                lastMessageUtc = lastMessageUtc?.ToString("o", CultureInfo.InvariantCulture)
            });
            return Task.CompletedTask;
        }

        private static DateTime ReceivedUtc(VpilotBridgeMessage message) =>
            DateTime.TryParse(message.receivedUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime utc)
                ? utc
                : DateTime.MinValue;
    }
}
