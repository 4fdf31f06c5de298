/*
 * Waits for the GSX ground-service add-on to start deboarding after a disembark request, and reads
 * the Fenix booked-seat layout. The wait method polls two sources: the GSX remote state's service
 * list and a GSX L-variable snapshot. Each pass it re-checks that the offer is still current, and
 * it exits early once either source shows deboarding under way. While polling it also watches the
 * open GSX menu: it answers an unanswered passenger-access choice shortly before the menu would
 * time out, and it aborts when GSX asks for a stand. The seat-layout reader prefers a cached
 * snapshot keyed by aircraft title and SimBrief request id, and otherwise queries Fenix over
 * GraphQL.
 */
using DiscordRPC;
using DiscordRPC.Message;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Returns normally only once deboarding is seen to start. It throws
        /// OperationCanceledException if the offer is superseded or leaves the "requesting" phase,
        /// GsxStandNotDetectedException on a stand-selection menu, and InvalidOperationException
        /// when the deadline passes.
        /// </summary>
        private static async Task WaitForGsxDeboardingStartAsync(DisembarkOffer offer, CancellationToken token)
        {
            // Initial 12-second window; the deadline can be extended while the access menu is open
            // and reset once a settle period starts.
            DateTime deadline = DateTime.UtcNow.AddSeconds(12.0);
            DateTime? accessChoiceSeenUtc = null;
            DateTime? accessChoiceGoneUtc = null;
            DateTime? settleStartedUtc = null;
            bool autoChoiceSent = false;

            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                lock (_disembarkLock)
                {
                    // Checked under _disembarkLock on every pass, so a newer offer or a phase
                    // change ends this wait on the next poll.
                    if (!ReferenceEquals(_disembarkOffer, offer) || offer.Phase != "requesting")
                    {
                        throw new OperationCanceledException("This arrival is no longer current.");
                    }
                }

                JObject state = JObject.FromObject(Program.GetGsxRemoteV2State());
                JArray ebriefGsxServiceArray = GetEbriefGsxServiceArray(state);
                JObject deboardingService = ebriefGsxServiceArray?.OfType<JObject>().FirstOrDefault((JObject service) => string.Equals(service["id"]?.Value<string>(), "Deboarding", StringComparison.OrdinalIgnoreCase));
                // First exit: the eBrief service list reports the "Deboarding" service as in
                // progress.
                if (IsGsxServiceInProgress(NormaliseGsxFuelText(deboardingService?["state"]?.Value<string>())))
                {
                    return;
                }

                JObject lvarSnapshot = JObject.FromObject(Program.GetGsxLVarSnapshot());
                int deboardingValue = lvarSnapshot["Services"]?["Deboarding"]?["Value"]?.Value<int>() ?? 0;
                string readAtText = lvarSnapshot["ReadAtUtc"]?.Value<string>();
                // The snapshot only counts if its ReadAtUtc parses and is later than the request,
                // so L-var values read before the request cannot end the wait; a parse failure
                // counts as stale.
                bool isFresh = DateTime.TryParse(readAtText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime readAt) && readAt > offer.RequestedUtc;
                bool lvarFresh = lvarSnapshot["Fresh"]?.Value<bool>() ?? false;
                // Second exit: a fresh snapshot whose Deboarding value is 4 or 5.
                if (lvarFresh && isFresh && (deboardingValue == 4 || deboardingValue == 5))
                {
                    return;
                }

                // Accepts either casing of the snapshot key, then falls back to a top-level
                // "Menu".
                JObject snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject;
                JObject menu = snapshot?["menu"] as JObject ?? state["Menu"] as JObject;
                bool accessChoiceShown = false;
                if (IsGsxFuelJobMenuShown(state) && menu != null)
                {
                    string menuText = NormaliseGsxFuelText(string.Join(" ", new string[4]
                    {
                        menu["title"]?.Value<string>(),
                        menu["header"]?.Value<string>(),
                        menu["subtitle"]?.Value<string>(),
                        menu["document"]?.Value<string>()
                    }.Where((string value) => !string.IsNullOrWhiteSpace(value))));
                    JArray entriesArray = menu["entries"] as JArray;
                    string[] entries = entriesArray?.Values<string>().Select(NormaliseGsxFuelText).Where((string value) => value.Length != 0)
                        .ToArray() ?? Array.Empty<string>();

                    // Stays false unless an airplane-stairs entry is listed in the current menu;
                    // the stopwatch for that menu starts the first time it is seen.
                    if (entries.Any(IsGsxAirplaneStairsChoice))
                    {
                        accessChoiceShown = true;
                        if (!accessChoiceSeenUtc.HasValue)
                        {
                            accessChoiceSeenUtc = DateTime.UtcNow;
                        }
                        // Reset while the menu is visible, so the 750 ms closed check below
                        // measures one unbroken absence.
                        accessChoiceGoneUtc = null;
                        double menuTimeout = Program.GetGsxMenuTimeoutSeconds() ?? 30.0;
                        // With the default 30-second menu timeout, the deadline moves to
                        // first-seen + 47 s, enough for GSX's own timeout plus a full 12-second
                        // confirmation window.
                        DateTime extendedDeadline = accessChoiceSeenUtc.Value.AddSeconds(menuTimeout + 5.0 + 12.0);
                        if (extendedDeadline > deadline)
                        {
                            deadline = extendedDeadline;
                        }
                        // Fires once, 3 seconds before GSX's timeout: at first-seen + 27 s for a
                        // 30-second timeout, or immediately for timeouts of 3 s or less, because
                        // of the Math.Max.
                        if (!autoChoiceSent && DateTime.UtcNow >= accessChoiceSeenUtc.Value.AddSeconds(Math.Max(0.0, menuTimeout - 3.0)))
                        {
                            autoChoiceSent = true;
                            // Prefers the jetway answer when the menu offers one, otherwise picks
                            // the combined stairs option; the payload flag names the required
                            // choice.
                            bool useJetway = entries.Any(IsGsxJetwayChoice);
                            string choiceText = (useJetway ? "No - Use jetway" : "Both - Airplane stairs + airport stairs");
                            Log.WriteLog("[Disembarkation] Passenger-access choice remained " + $"unanswered three seconds before GSX's {menuTimeout:0.###}-second " + "menu timeout; selecting '" + choiceText + "'.");
                            JObject choicePayload = new JObject();
                            string requirementKey = (useJetway ? "_lanronorRequireJetwayChoice" : "_lanronorRequireCombinedStairsChoice");
                            choicePayload[requirementKey] = true;
                            Program.GsxRemoteV2CommandResult choiceResult = await SendGsxUserChoiceAsync("menu.pick", choicePayload);
                            Log.WriteLog("[Disembarkation] Automatic passenger-access choice: " + $"success={choiceResult.Success}, sent={choiceResult.Sent}, " + $"code={choiceResult.Code}, error={choiceResult.Error}.");
                            // On failure autoChoiceSent stays true, so no retry is made and
                            // polling carries on normally.
                            if (choiceResult.Success)
                            {
                                settleStartedUtc = DateTime.UtcNow;
                                // 17 seconds = the 5-second settle plus a fresh 12-second
                                // confirmation window.
                                deadline = settleStartedUtc.Value.AddSeconds(17.0);
                                await Task.Delay(200, token);
                                continue;
                            }
                        }
                    }

                    // A position or parking menu with no deboard entry means GSX has no stand; the
                    // menu is closed before throwing.
                    bool isPositionMenu = menuText.Contains("select position", StringComparison.OrdinalIgnoreCase)
                        || entries.Any((string value) => value.Contains("select from map", StringComparison.OrdinalIgnoreCase))
                        || entries.Any((string value) => value.Contains("search parking", StringComparison.OrdinalIgnoreCase));
                    bool offersDeboarding = entries.Any((string value) => value.Contains("deboard", StringComparison.OrdinalIgnoreCase));
                    if (isPositionMenu && !offersDeboarding)
                    {
                        await Program.SendGsxRemoteV2CommandAsync("menu.close", null);
                        throw new GsxStandNotDetectedException();
                    }
                }

                // Handles the access menu being closed by the user or by GSX, without a successful
                // automatic pick.
                if (!accessChoiceShown && accessChoiceSeenUtc.HasValue && !settleStartedUtc.HasValue)
                {
                    if (!accessChoiceGoneUtc.HasValue)
                    {
                        accessChoiceGoneUtc = DateTime.UtcNow;
                    }
                    // The menu must stay absent for 750 ms before the settle period starts.
                    if (DateTime.UtcNow - accessChoiceGoneUtc.Value >= TimeSpan.FromMilliseconds(750.0))
                    {
                        settleStartedUtc = DateTime.UtcNow;
                        deadline = settleStartedUtc.Value.AddSeconds(17.0);
                        Log.WriteLog("[Disembarkation] Passenger-access choice menu closed; waiting five seconds for equipment state to settle before resuming the Deboarding confirmation window.");
                    }
                }

                // Both this branch and the fall-through pause before the next poll; the deadline
                // set above still bounds the loop.
                if (settleStartedUtc.HasValue && DateTime.UtcNow < settleStartedUtc.Value.AddSeconds(5.0))
                {
                    await Task.Delay(200, token);
                    continue;
                }

                await Task.Delay(200, token);
            }

            throw new InvalidOperationException("GSX did not begin deboarding.");
        }

        /// <summary>
        /// Returns one "true"/"false" string per seat. Any result length must pass
        /// IsFenixSeatLayoutLengthValid for the given capacity.
        /// </summary>
        private static async Task<string[]> ReadFenixBookedSeatLayoutAsync(int capacity, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Volatile.Read gives a consistent reference to the cached tuple (title, request id,
            // layout), which may be replaced from another thread.
            Tuple<string, string, string[]> tuple = Volatile.Read(ref _fenixBookedLoadSnapshot);
            string requestId;
            lock (_simBriefCacheLock)
            {
                // An empty string is used when no SimBrief request id is cached, so the cache only
                // matches a snapshot stored with an empty id.
                requestId = _simBriefCache?["params"]?["request_id"]?.ToString().Trim() ?? "";
            }
            if (tuple != null && tuple.Item1 == (Location.title ?? "") && tuple.Item2 == requestId && IsFenixSeatLayoutLengthValid(tuple.Item3.Length, capacity))
            {
                // Cloned so callers cannot alter the cached array.
                return (string[])tuple.Item3.Clone();
            }

            JObject response = await SendFenixGraphQlAsync("query { dataRef { booked: dataRef(name: \"fenix.efb.passengers.booked.string\") { value } } }", null, token);
            // An empty or missing value splits into a single empty element, which the check below
            // rejects.
            string[] array = (response["data"]?["dataRef"]?["booked"]?["value"]?.ToString() ?? "").Split(',', StringSplitOptions.TrimEntries);
            // Every entry must be exactly "true" or "false" (case-sensitive). There is no fallback
            // layout: invalid data always throws.
            if (!IsFenixSeatLayoutLengthValid(array.Length, capacity) || array.Any((string x) => x != "true" && x != "false"))
            {
                throw new InvalidOperationException("Fenix's booked-seat layout is unavailable or invalid. " + "No replacement seating plan was generated.");
            }
            return array;
        }
    }
}
