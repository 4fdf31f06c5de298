/*
 * Drives the first officer's CDU through verified key sequences and defines plain data holders
 * used elsewhere by Program. EldadexFoCduSession reads the screen, derives the Ground Services page
 * count from the title row "N/T", and walks pages with NEXT PAGE. It either presses every RELEASE
 * key once or presses the one RELEASE tied to a requested equipment label. It also types values
 * into the scratchpad and confirms each entry by reading the screen back. Every key press is
 * preceded by a title or label check, and a mismatch throws rather than pressing blindly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;
using System.Text.Json;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Threading;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using NativeFileDialog = System.Windows.Forms.OpenFileDialog;
using Microsoft.Data.Sqlite;
using System.IO.Compression;


namespace ralveRio
{
    internal partial class Program
    {
        private sealed partial class EldadexFoCduSession
        {
            /// <summary>
            /// Turns any whitespace run into one space and trims, so "  STAIRS \t 1L " becomes
            /// "STAIRS 1L"; null becomes an empty string.
            /// </summary>
            internal static string CollapseWhitespace(string value) => Regex.Replace(value ?? "", @"\s+", " ").Trim();
            /// <summary>
            /// Takes the first 12 characters, the left-hand half of a CDU row; shorter rows are
            /// returned whole.
            /// </summary>
            internal static string LeftColumn(string value) => value.Substring(0, Math.Min(12, value.Length));
            // Ground Services may have two or more screens. The title row itself carries
            // "N/T" plus a displayable BACK/NEXT PAGE key. Trust that native pagination,
            // never a count hardcoded in this release.
            private static int GroundServicesPageCount(EldadexFoCduScreen screen, int page)
            {
                // The title must end in digits, a slash and digits, so "AIRPLANE SERVICE 1/3"
                // gives title "AIRPLANE SERVICE", page 1 and total 3.
                Match title = Regex.Match(screen.Lines[0], @"^\s*(?<title>\S.*?)\s+(?<page>[0-9]+)\s*/\s*(?<total>[0-9]+)\s*$");
                // Returns 0 for an unparsable title, a page number other than the one expected, a
                // page below 1, or a total smaller than the page. For example, "X 2/3" read while
                // expecting page 1 gives 0.
                if (!title.Success ||
                    !int.TryParse(title.Groups["page"].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int parsedPage) ||
                    !int.TryParse(title.Groups["total"].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var total) ||
                    parsedPage != page || page < 1 || total < page) return 0;
                // Requiring the canonical first-page title makes a later transient -- or
                // coincidentally complete-looking -- frame unable to establish a loop bound.
                if (page == 1 && !string.Equals(title.Groups["title"].Value.Trim(), "AIRPLANE SERVICE", StringComparison.OrdinalIgnoreCase)) return 0;
                // Page 1 titled "AIRPLANE SERVICE 1/3" yields 3. The same frame read as "CREW
                // SERVICE 1/3" yields 0 because of the title check above.
                return total;
            }
            /// <summary>
            /// True when the screen is the expected page and, if a total is given, shows that same
            /// total. This keeps a frame whose total changed from passing as a later page.
            /// </summary>
            private static bool IsGroundServicesPage(EldadexFoCduScreen screen, int page, int? total = null) =>
                GroundServicesPageCount(screen, page) is var n && n != 0 && (!total.HasValue || n == total.Value);
            /// <summary>
            /// Steps through pages 2 to the total and presses every RELEASE key it finds once per
            /// page. Page 1 is only used to learn the total and is never scanned.
            /// </summary>
            public void ReleaseGroundServicesPages()
            {
                var first = Wait(s => IsGroundServicesPage(s, 1), "AIRPLANE SERVICE page 1");
                // The total is read from the same frame that passed the page-1 check, so it is
                // always at least 1.
                var total = GroundServicesPageCount(first, 1);
                LogEldadexCdu($"[GSX Access] Detected {total} service pages; RELEASE scan covers pages 2-{total} once.");
                for (var pageNumber = 2; pageNumber <= total; pageNumber++)
                {
                    Press(Events.ELDADEX_NG3_CDU_R_NEXT_PAGE, 600);
                    // The expected total is pinned to the page-1 value, so a page reporting a
                    // different total makes the wait fail its predicate.
                    var current = Wait(s => IsGroundServicesPage(s, pageNumber, total), $"service page {pageNumber}/{total}");
                    LogEldadexCdu($"[GSX Access] Scanning Ground Services page {pageNumber}:\n{current.Text}");
                    // Keys already sent on this page. A label that still reads RELEASE after its
                    // press is skipped, which caps the inner loop at twelve presses per page.
                    var pressed = new HashSet<Events>();
                    // Starts with the frame that passed the wait; later iterations replace it with
                    // a fresh read after each press.
                    var view = current;
                    while (true)
                    {
                        // A fresh read after every key prevents stale coordinates after GSX
                        // changes service menu contents.
                        if (!IsGroundServicesPage(view, pageNumber, total) || view.Lines[0] != current.Lines[0])
                            throw new InvalidOperationException("ELDADEX Ground Services page changed during RELEASE scan.");
                        Events? target = null; string label = "";
                        // Scans slots 1 to 6, left before right, on key rows 2, 4 … 12. The break
                        // only leaves the inner foreach, and the outer condition then stops at the
                        // first hit, so 3L is chosen before 3R and 4L.
                        for (var slot = 1; slot <= 6 && target == null; slot++)
                            foreach (var right in new[] { false, true })
                            {
                                var key = ReleaseKey(slot, right);
                                if (pressed.Contains(key) || !IsReleaseAction(view.Lines[slot * 2], right)) continue;
                                target = key; label = slot + (right ? "R" : "L"); break;
                            }
                        // No unpressed RELEASE remains on this page, so the scan moves to the next
                        // page.
                        if (target == null) break;
                        pressed.Add(target.Value);
                        LogEldadexCdu($"[GSX Access] Page {pageNumber}, LSK {label}: RELEASE; sending once.");
                        Press(target.Value, 600);
                        view = Read();
                    }
                }
                // After the last page the CDU is sent to MENU, with "FS ACTIONS" passed to Press
                // alongside the key.
                Press(Events.ELDADEX_NG3_CDU_R_MENU, 450, "FS ACTIONS");
                LogEldadexCdu($"[GSX Access] Pages 2-{total} RELEASE pass finished; CDU parked at MENU.");
            }
            /// <summary>
            /// Finds one labelled piece of equipment on a Ground Services page whose title is in an
            /// allowed list and presses only its RELEASE key. Any doubt throws with no key sent.
            /// </summary>
            public void ReleaseSpecificGroundService(string equipment, Func<bool> stillConnected)
            {
                string[] preferredPages; string targetLabel;
                // An unrecognised equipment name throws before the screen is read or any key is
                // pressed.
                switch (equipment)
                {
                    case "stairs_forward": preferredPages = new[] { "PASSENGER SERVICE", "CREW SERVICE" }; targetLabel = "STAIRS 1L"; break;
                    case "stairs_aft": preferredPages = new[] { "PASSENGER SERVICE", "CREW SERVICE" }; targetLabel = "STAIRS 2L"; break;
                    case "loader_forward": preferredPages = new[] { "BAGGAGE HANDLING", "CARGO LOADING" }; targetLabel = "FWD LOADER"; break;
                    case "loader_aft": preferredPages = new[] { "BAGGAGE HANDLING", "CARGO LOADING" }; targetLabel = "AFT LOADER"; break;
                    default: throw new ArgumentOutOfRangeException(nameof(equipment));
                }
                static string Normalise(string value) => System.Text.RegularExpressions.Regex.Replace(value ?? "", @"\s+", " ").Trim();
                // Escapes the label and lets its spaces match any whitespace run, so "STAIRS 1L"
                // becomes the pattern STAIRS\s+1L. The match is case-insensitive and bounded by
                // word edges or string ends.
                static bool IsTargetLabel(string value, string target) =>
                    System.Text.RegularExpressions.Regex.IsMatch(Normalise(value), @"(?:^|\b)" + System.Text.RegularExpressions.Regex.Escape(target).Replace(@"\ ", @"\s+") + @"(?:\b|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Looks only at the left 12 characters: an optional arrow glyph or "<", then
                // RELEASE. Text in the right half can never satisfy it.
                static bool IsLeftRelease(string value) =>
                    System.Text.RegularExpressions.Regex.IsMatch(Normalise(LeftColumn(value)), @"^(?:<|←|◀|◄)?\s*RELEASE(?:\b|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Returns the first slot whose left key row shows RELEASE and whose label sits in
                // the left half of one of the two rows above, or 0 if none. For slot 1 the rows
                // checked are 1 and 0, the title row.
                int FindReleaseSlot(EldadexFoCduScreen current, string targetLabel)
                {
                    for (var slot = 1; slot <= 6; slot++)
                    {
                        var titleRow = slot * 2;
                        if (!IsLeftRelease(current.Lines[titleRow])) continue;
                        // Some ELDADEX FO CDU rows display content near the RSK/right-hand
                        // margin. Accept only the RELEASE action already proven on the left
                        // key row and an adjacent target-label row.
                        if (IsTargetLabel(LeftColumn(current.Lines[titleRow - 1]), targetLabel) ||
                            IsTargetLabel(LeftColumn(current.Lines[titleRow - 2]), targetLabel)) return slot;
                    }
                    return 0;
                }

                // Like the bulk release, the page count comes from a verified page 1, so the loop
                // below runs at least once.
                var first = Wait(s => IsGroundServicesPage(s, 1), "AIRPLANE SERVICE page 1");
                var total = GroundServicesPageCount(first, 1);
                EldadexFoCduScreen view = first;
                // Native pagination status is not an LSK action. Each page is read afresh
                // and gated on its specific title and label before any key is sent.
                for (var page = 1; page <= total; page++)
                {
                    // Check runs at the top of every page before any navigation key.
                    Check();
                    if (page > 1)
                    {
                        Press(Events.ELDADEX_NG3_CDU_R_NEXT_PAGE, 600);
                        // Copied into a local so the predicate refers to a fixed page number
                        // rather than the loop variable.
                        var expected = page;
                        view = Wait(s => IsGroundServicesPage(s, expected, total), $"Ground Services page {page}/{total}");
                    }
                    // The page number was already verified by the wait; here only the title text
                    // is needed.
                    var pageMatch = System.Text.RegularExpressions.Regex.Match(view.Lines[0], @"^\s*(?<title>\S.*?)\s+[0-9]+\s*/\s*[0-9]+\s*$");
                    if (!pageMatch.Success) continue;
                    var title = Normalise(pageMatch.Groups["title"].Value);
                    // Pages whose title is not in the allowed list are passed over without
                    // pressing anything but NEXT PAGE.
                    if (!preferredPages.Any(candidate => string.Equals(candidate, title, StringComparison.OrdinalIgnoreCase))) continue;
                    LogEldadexCdu($"[ELDADEX Equipment] Searching {title} page {page}/{total} for {targetLabel}. Left-side CDU rows:\n{string.Join("\n", view.Lines.Select((line, index) => $"row {index:D2}: [{LeftColumn(line)}]"))}");
                    // The first allowed page is final: if the label cannot be tied to a left
                    // RELEASE there, the method throws instead of trying later pages.
                    var slot = FindReleaseSlot(view, targetLabel);
                    if (slot == 0)
                        throw new InvalidOperationException($"{title} {page}/{total} is displayed, but could not " +
                            $"associate {targetLabel} with its own left-side RELEASE action. " +
                            "No key sent; see numbered CDU rows in connector log.");
                    var releaseKey = ReleaseKey(slot, false);
                    // The last gate before the key: if stillConnected reports false, the method
                    // logs and returns with the CDU left on the current page and nothing pressed.
                    Check(); if (!stillConnected()) { LogEldadexCdu($"[ELDADEX Equipment] {equipment}: detached during navigation; no CDU key sent."); return; }
                    LogEldadexCdu($"[ELDADEX Equipment] {equipment}: verified {targetLabel} with RELEASE at " +
                        $"LSK {slot}L on {title} {page}/{total}; sending {releaseKey} once.");
                    Press(releaseKey, 600);
                    return;
                }
                // Reached only when no page in 1..total carried an allowed title. NEXT PAGE may
                // already have been pressed by then, but no RELEASE was sent.
                throw new InvalidOperationException($"Could not find {targetLabel} RELEASE under {string.Join(" or ", preferredPages)} ({total} Ground Services pages). No key sent. See CDU screen dumps in connector log.");
            }

            /// <summary>
            /// Clears the scratchpad, types value key by key, and waits until the scratchpad reads
            /// exactly value on the same page. It returns the page title so callers can confirm the
            /// page stayed put.
            /// </summary>
            private string PrepareEntry(string value)
            {
                var screen = Read();
                var pageTitle = screen.Lines[0];
                // Presses CLR while text remains, bounded by SimConnectReconnectCooldownSeconds
                // attempts. A title change during clearing throws at once.
                for (var attempt = 0; attempt < SimConnectReconnectCooldownSeconds && screen.Scratchpad.Length > 0; attempt++)
                {
                    Press(Events.ELDADEX_NG3_CDU_R_CLR, 55);
                    screen = Read();
                    if (screen.Lines[0] != pageTitle) throw new InvalidOperationException("ELDADEX FO CDU page changed while clearing the scratchpad.");
                }
                if (screen.Scratchpad.Length != 0) throw new InvalidOperationException("ELDADEX FO CDU scratchpad could not be cleared.");
                // A "." becomes the DOT key; every other character goes through
                // GetEldadexNg3CduDigitEvent. For "12.5" that is four presses: 1, 2, DOT, 5.
                for (var i = 0; i < value.Length; i++)
                {
                    var c = value[i];
                    Press(c == '.' ? Events.ELDADEX_NG3_CDU_R_DOT : Program.GetEldadexNg3CduDigitEvent(c), 75);
                }
                // Exact readback is required, so a dropped or doubled key leaves the wait
                // unsatisfied.
                Wait(s => s.Lines[0] == pageTitle && s.Scratchpad == value, "scratchpad '" + value + "' on the selected page");
                return pageTitle;
            }

            /// <summary>
            /// Types the value, presses the insert key, then requires the page unchanged and the
            /// scratchpad emptied. When allowRouteStatus is set, a scratchpad containing "ROUTE"
            /// also counts as accepted.
            /// </summary>
            public void Enter(string value, Events insertKey, bool allowRouteStatus = false)
            {
                var pageTitle = PrepareEntry(value);
                Press(insertKey, 600);
                Wait(s => s.Lines[0] == pageTitle && (s.Scratchpad.Length == 0 ||
                        (allowRouteStatus && s.Scratchpad.IndexOf("ROUTE", StringComparison.OrdinalIgnoreCase) >= 0)),
                    allowRouteStatus ? "accepted entry (empty scratchpad or ROUTE status)" : "accepted entry (empty scratchpad)");
            }

            public void ReturnToFsActions()
            {
                // Do not jump back via the PAYLOAD title; use the page's visible RETURN key.
                var screen = Read();
                // Searches key rows 2 to 12, left half then right half, and presses the first key
                // whose 12-character half contains RETURN. This relies on rows being at least 24
                // characters wide.
                for (var row = 1; row <= 6; row++)
                    foreach (var right in new[] { false, true })
                        if (screen.Lines[row * 2].Substring(right ? 12 : 0, 12).IndexOf("RETURN", StringComparison.OrdinalIgnoreCase) >= 0)
                        { Press(ReleaseKey(row, right), 450, "FS ACTIONS"); return; }
                throw new InvalidOperationException("ELDADEX FO CDU RETURN key was not found. Fuel reset was not sent.");
            }

            /// <summary>
            /// Enters a whole percentage through the given LSK and confirms it by reading the value
            /// back from that key's half-row. It tries at most twice.
            /// </summary>
            public void EnterLevel(int percent, string page, int number, bool right)
            {
                // Percentage entry goes through its real LSK and requires the typed value
                // to be read back after each LOAD attempt.
                var text = percent.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // For number 3 and right true the label is "3R". The key comes from ReleaseKey
                // with the same slot and side.
                var label = number + (right ? "R" : "L");
                var key = ReleaseKey(number, right);
                var pageTitle = Read().Lines[0];
                // The page argument only has to appear somewhere in the title; the full title read
                // here becomes the reference for every later check.
                if (pageTitle.IndexOf(page, StringComparison.OrdinalIgnoreCase) < 0)
                    throw new InvalidOperationException("ELDADEX reset is not on the " + page + " page.");
                for (var attempt = 1; attempt <= 2; attempt++)
                {
                    Check();
                    // Before each attempt the LSK's label must show LEVEL or LOAD through
                    // RequireKeyLabel.
                    RequireKeyLabel(number, right, new[] { "LEVEL", "LOAD" });
                    var current = Read();
                    if (current.Lines[0] != pageTitle) throw new InvalidOperationException("ELDADEX reset page changed before entry.");
                    // Skips retyping when the scratchpad already holds the text, for instance
                    // after an unconfirmed first attempt. Otherwise it types via PrepareEntry and
                    // requires the same title back.
                    if (current.Scratchpad != text && PrepareEntry(text) != pageTitle) throw new InvalidOperationException("ELDADEX reset page changed while typing.");
                    LogEldadexCdu($"[ELDADEX Reset] {page}: entering {percent}% via LSK {label}, attempt {attempt}/2.");
                    Press(key, 600);
                    // The simulated value is a consequence, not the first response to LOAD.
                    // Wait long enough for ELDADEX's transition, yet require the typed readback.
                    var deadline = DateTime.UtcNow.AddSeconds(5);
                    // Polls every 100 ms for up to 5 s, so one attempt takes at most about 5 s
                    // plus read time before the retry.
                    do
                    {
                        current = Read();
                        if (current.Lines[0] != pageTitle) throw new InvalidOperationException("ELDADEX reset page changed after entry.");
                        // Takes the key's 12-character half and strips spaces, angle brackets and
                        // a trailing percent, so "<  50%" becomes "50".
                        var raw = current.Lines[number * 2].Substring(right ? 12 : 0, 12).Trim().Trim('<', '>').Trim();
                        raw = raw.TrimEnd('%').Trim();
                        // AllowDecimalPoint alone rejects signs and inner spaces. The value passes
                        // when it is within 0.01 of percent and the scratchpad is empty: 50
                        // against 50 passes, "49.9" does not.
                        if (current.Scratchpad.Length == 0 && double.TryParse(raw, System.Globalization.NumberStyles.AllowDecimalPoint,
                            System.Globalization.CultureInfo.InvariantCulture, out var verified) && Math.Abs(verified - percent) < 0.01)
                        {
                            LogEldadexCdu($"[ELDADEX Reset] {page}: confirmed {verified}% at LSK {label}; scratchpad empty.");
                            return;
                        }
                        Thread.Sleep(100);
                    }
                    while (DateTime.UtcNow < deadline);
                    LogEldadexCdu($"[ELDADEX Reset] {page}: attempt {attempt} not confirmed; screen:\n{current.Text}");
                }
                // Both attempts timed out; the exception ends the reset with the key possibly
                // pressed twice.
                throw new InvalidOperationException("ELDADEX " + page + " reset was not confirmed after two LSK " + label + " attempts. Reset stopped.");
            }
        }

        /// <summary>
        /// Readback values with separate timestamps for fuel, zero-fuel weight and readiness. The
        /// two weights are nullable, so "no reading" stays distinct from 0.
        /// </summary>
        public sealed class TfdiMd11EfbReadbackSnapshot
        {
            public double? FuelKg { get; init; }
            public double? ZfwKg { get; init; }
            public DateTime FuelVerifiedUtc { get; init; }
            public DateTime ZfwVerifiedUtc { get; init; }
            public DateTime LastReadyUtc { get; init; }
            public string AircraftTitle { get; init; } = "";
        }

        /// <summary>
        /// Per-tank capacities in gallons. Total is always the live sum of the five tanks, so
        /// changing any tank changes it.
        /// </summary>
        private sealed class FbwA32nxFuelCapacityGallons
        {
            public double LeftOuter { get; set; }
            public double RightOuter { get; set; }
            public double LeftInner { get; set; }
            public double RightInner { get; set; }
            public double Center { get; set; }
            public double Total => LeftOuter + RightOuter + LeftInner + RightInner + Center;
            public bool UsingLiveSimData { get; set; }
            public bool UsingA380xTankMap { get; set; }
        }

        /// <summary>
        /// Per-tank fuel amounts in gallons. Total and TotalCapacity are stored values, not
        /// computed from the tank fields, so whoever fills this class sets them.
        /// </summary>
        private sealed class FbwA32nxFuelPlanGallons
        {
            public double Total { get; set; }
            public double DesiredPercent { get; set; }
            public double LeftOuter { get; set; }
            public double RightOuter { get; set; }
            public double LeftInner { get; set; }
            public double RightInner { get; set; }
            public double Center { get; set; }
            public double TotalCapacity { get; set; }
            public bool UsingLiveSimDataCapacities { get; set; }
            public bool UsingA380xTankMap { get; set; }
            public string FuelLayoutName { get; set; } = "A32NX";
            public string OuterTankMapDescription { get; set; } = "LEFTAUX/RIGHTAUX";
        }

        /// <summary>
        /// Immutable after construction thanks to init-only setters. AirportIcao defaults to an
        /// empty string rather than null.
        /// </summary>
        internal sealed class NativeJetwayInfo
        {
            public int ParkingIndex { get; init; }
            public double Latitude { get; init; }
            public double Longitude { get; init; }
            public double Altitude { get; init; }
            public float Pitch { get; init; }
            public float Bank { get; init; }
            public float Heading { get; init; }
            public int Status { get; init; }
            public int Door { get; init; }
            public double ExitDoorRelativeX { get; init; }
            public double ExitDoorRelativeY { get; init; }
            public double ExitDoorRelativeZ { get; init; }
            public uint JetwayObjectId { get; init; }
            public uint AttachedObjectId { get; init; }
            public string AirportIcao { get; init; } = "";
        }

        /// <summary>
        /// Pairs a SimConnect connection and the wanted parking indices with a list that collects
        /// results and a completion source for the caller to await.
        /// </summary>
        private sealed class NativeJetwayRequest
        {
            public required SimConnect Connection { get; init; }
            public required HashSet<int> ParkingIndices { get; init; }
            public List<NativeJetwayInfo> Results { get; } = new List<NativeJetwayInfo>();
            /// <summary>
            /// RunContinuationsAsynchronously keeps awaiting code from running inline on whichever
            /// thread sets the result.
            /// </summary>
            public TaskCompletionSource<IReadOnlyList<NativeJetwayInfo>> Completion { get; } =
                new TaskCompletionSource<IReadOnlyList<NativeJetwayInfo>>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
