/*
 * Drives add-on airliner flight computers through SimConnect by sending client events that act as
 * mouse clicks on CDU keys: the ELDADEX 737 right CDU and the ELDADEX 777 centre CDU, to enter fuel,
 * zero-fuel weight and payload load level. It also reads TFDi MD-11 EFB target values back from
 * the simulator. Every key press goes through a send helper that maps the custom events once,
 * transmits under _simConnectLifecycleLock, then sleeps so the aircraft registers the key before
 * the next one. Fuel and payload flows go MENU > FS ACTIONS > page, type digits and commit with a
 * line select key, clearing shared page-state caches whenever a flow fails. MD-11 reads match a
 * request id to a TaskCompletionSource and check the SimConnect session and aircraft title before
 * and after waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DiscordRPC;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Sends one right-CDU event to the user aircraft with the given mouse-flag parameter.
        /// </summary>
        private static void SendEldadexNg3CduEvent(Events evt, uint parameter)
        {
            // The stationary check and the event mapping both run before anything is transmitted,
            // so if either throws, no event reaches the simulator.
            RequireEldadexCduStationary();
            EnsureEldadexNg3CduEventsMapped();
            Console.WriteLine($"[ELDADEX NG3] Sending right CDU event {evt}, parameter={parameter}");
            lock (_simConnectLifecycleLock)
            {
                _simConnect.TransmitClientEvent(
                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    evt,
                    parameter,
                    Groups.ELDADEX_NG3_EVENTS,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
        }

        /// <summary>
        /// Simulates one click: a left press, a 50 ms hold, the release, then delayMs of settling
        /// time before the caller's next key. Callers pass shorter delays for repeated keys (55 ms
        /// for CLR, 75 ms for digits) and longer ones for page changes.
        /// </summary>
        private static void PressEldadexNg3CduButton(Events evt, int delayMs = 120)
        {
            try
            {
                SendEldadexNg3CduEvent(evt, ELDADEX_MOUSE_FLAG_LEFTSINGLE);
                Thread.Sleep(50);
                SendEldadexNg3CduEvent(evt, ELDADEX_MOUSE_FLAG_LEFTRELEASE);
                Thread.Sleep(delayMs);
            }
            catch (Exception ex)
            {
                // The failure is logged with the key that failed and rethrown unchanged, so the
                // calling flow still aborts at this key.
                Log.WriteLog($"[ELDADEX NG3] Failed CDU button {evt}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Only the characters '0' to '9' map to keys. Any other character throws instead of
        /// sending a wrong key.
        /// </summary>
        private static Events GetEldadexNg3CduDigitEvent(char digit)
        {
            switch (digit)
            {
                case '0': return Events.ELDADEX_NG3_CDU_R_0;
                case '1': return Events.ELDADEX_NG3_CDU_R_1;
                case '2': return Events.ELDADEX_NG3_CDU_R_2;
                case '3': return Events.ELDADEX_NG3_CDU_R_3;
                case '4': return Events.ELDADEX_NG3_CDU_R_4;
                case '5': return Events.ELDADEX_NG3_CDU_R_5;
                case '6': return Events.ELDADEX_NG3_CDU_R_6;
                case '7': return Events.ELDADEX_NG3_CDU_R_7;
                case '8': return Events.ELDADEX_NG3_CDU_R_8;
                case '9': return Events.ELDADEX_NG3_CDU_R_9;
                default: throw new ArgumentOutOfRangeException(nameof(digit), $"Unsupported CDU digit: {digit}");
            }
        }

        /// <summary>
        /// Presses CLR a fixed number of times so that any leftover scratchpad text is removed
        /// before a number is typed. It then waits 80 ms more before typing starts.
        /// </summary>
        private static void ClearEldadexNg3RightCduScratchpad()
        {
            for (int i = 0; i < 10; i++)
            {
                PressEldadexNg3CduButton(Events.ELDADEX_NG3_CDU_R_CLR, 55);
            }
            Thread.Sleep(80);
        }

        /// <summary>
        /// Negative values are clamped to 0, and invariant-culture formatting gives only the
        /// characters 0 to 9, with no sign or group separator, so the digit lookup never throws
        /// here. Example: 5200 presses 5, 2, 0, 0 with 75 ms after each press, and -3 presses a
        /// single 0.
        /// </summary>
        private static void TypeEldadexNg3CduNumber(int value)
        {
            if (value < 0)
                value = 0;

            string text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            foreach (char digit in text)
            {
                PressEldadexNg3CduButton(GetEldadexNg3CduDigitEvent(digit), 75);
            }
        }

        /// <summary>
        /// Reports a 777 when any package, path, folder or title field of the aircraft identity
        /// snapshot matches. Location.title is tested with both the package and the title
        /// predicate, so a live title can identify the aircraft even when the snapshot fields are
        /// empty.
        /// </summary>
        private static bool IsEldadex777PackageLoaded()
        {
            var identity = GetAircraftIdentitySnapshot();
            return IsEldadex77xPackageValue(identity.PackageName) ||
                   IsEldadex77xPackageValue(identity.BasePackageName) ||
                   IsEldadex77xPackageValue(identity.PackagePath) ||
                   IsEldadex77xPackageValue(identity.BasePackagePath) ||
                   IsEldadex77xPackageValue(identity.AircraftLoadedPath) ||
                   IsEldadex77xPackageValue(identity.AircraftCfgPath) ||
                   IsEldadex77xPackageValue(identity.AircraftCfgDirectory) ||
                   IsEldadex77xPackageValue(identity.SimObjectFolder) ||
                   IsEldadex77xPackageValue(Location.title) ||
                   IsEldadex777Value(identity.Title) ||
                   IsEldadex777Value(identity.AircraftCfgTitle) ||
                   IsEldadex777Value(Location.title);
        }

        /// <summary>
        /// Maps the centre-CDU client events to their custom simulator event numbers, using
        /// SimConnect's "#" plus a number form, and adds each event to the 777 notification group.
        /// </summary>
        private static void EnsureEldadex777CenterCduEventsMapped()
        {
            void Map(Events evt, uint eldadexEvent)
            {
                // Monitor locks are reentrant, so these inner locks succeed on the thread that
                // already holds _simConnectLifecycleLock in the outer block.
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.MapClientEventToSimEvent(evt, "#" + eldadexEvent.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddClientEventToNotificationGroup(Groups.ELDADEX_777_EVENTS, evt, false);
                }
            }

            // The lock order is the lifecycle lock first and then the 777 event lock, and the flag
            // is checked inside both, so concurrent callers map the events only once.
            lock (_simConnectLifecycleLock)
            {
                lock (_eldadex777CenterCduEventLock)
                {
                    if (_eldadex777CenterCduEventsMapped)
                        return;

                    Map(Events.ELDADEX_777_CDU_C_MENU, EVT_777_CDU_C_MENU);
                    Map(Events.ELDADEX_777_CDU_C_L1, EVT_777_CDU_C_L1);
                    Map(Events.ELDADEX_777_CDU_C_R6, EVT_777_CDU_C_R6);
                    Map(Events.ELDADEX_777_CDU_C_0, EVT_777_CDU_C_0);
                    Map(Events.ELDADEX_777_CDU_C_1, EVT_777_CDU_C_1);
                    Map(Events.ELDADEX_777_CDU_C_2, EVT_777_CDU_C_2);
                    Map(Events.ELDADEX_777_CDU_C_3, EVT_777_CDU_C_3);
                    Map(Events.ELDADEX_777_CDU_C_4, EVT_777_CDU_C_4);
                    Map(Events.ELDADEX_777_CDU_C_5, EVT_777_CDU_C_5);
                    Map(Events.ELDADEX_777_CDU_C_6, EVT_777_CDU_C_6);
                    Map(Events.ELDADEX_777_CDU_C_7, EVT_777_CDU_C_7);
                    Map(Events.ELDADEX_777_CDU_C_8, EVT_777_CDU_C_8);
                    Map(Events.ELDADEX_777_CDU_C_9, EVT_777_CDU_C_9);
                    Map(Events.ELDADEX_777_CDU_C_CLR, EVT_777_CDU_C_CLR);

                    // The flag is set only after every mapping call has returned. If one throws,
                    // the flag stays false and the next call maps the whole set again.
                    _eldadex777CenterCduEventsMapped = true;
                    Console.WriteLine("[ELDADEX 777] Centre CDU events mapped.");
                    Log.WriteLog("[ELDADEX 777] Centre CDU events mapped.");
                }
            }
        }

        /// <summary>
        /// Makes sure the centre-CDU mapping exists, then transmits the event to the user aircraft
        /// under the lifecycle lock.
        /// </summary>
        private static void SendEldadex777CenterCduEvent(Events evt, uint parameter)
        {
            EnsureEldadex777CenterCduEventsMapped();
            Console.WriteLine($"[ELDADEX 777] Sending centre CDU event {evt}, parameter={parameter}");
            lock (_simConnectLifecycleLock)
            {
                _simConnect.TransmitClientEvent(
                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    evt,
                    parameter,
                    Groups.ELDADEX_NG3_EVENTS,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
        }

        /// <summary>
        /// Sends a centre-CDU press, waits 50 ms, sends the release, then waits delayMs. A failure
        /// is logged and rethrown so the flow stops at the failing key.
        /// </summary>
        private static void PressEldadex777CenterCduButton(Events evt, int delayMs = 120)
        {
            try
            {
                SendEldadex777CenterCduEvent(evt, ELDADEX_MOUSE_FLAG_LEFTSINGLE);
                Thread.Sleep(50);
                SendEldadex777CenterCduEvent(evt, ELDADEX_MOUSE_FLAG_LEFTRELEASE);
                Thread.Sleep(delayMs);
            }
            catch (Exception ex)
            {
                Log.WriteLog($"[ELDADEX 777] Failed centre CDU button {evt}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Only the digits '0' to '9' are accepted, and anything else throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static Events GetEldadex777CenterCduDigitEvent(char digit)
        {
            switch (digit)
            {
                case '0': return Events.ELDADEX_777_CDU_C_0;
                case '1': return Events.ELDADEX_777_CDU_C_1;
                case '2': return Events.ELDADEX_777_CDU_C_2;
                case '3': return Events.ELDADEX_777_CDU_C_3;
                case '4': return Events.ELDADEX_777_CDU_C_4;
                case '5': return Events.ELDADEX_777_CDU_C_5;
                case '6': return Events.ELDADEX_777_CDU_C_6;
                case '7': return Events.ELDADEX_777_CDU_C_7;
                case '8': return Events.ELDADEX_777_CDU_C_8;
                case '9': return Events.ELDADEX_777_CDU_C_9;
                default: throw new ArgumentOutOfRangeException(nameof(digit), $"Unsupported CDU digit: {digit}");
            }
        }

        /// <summary>
        /// Clears the centre scratchpad with a run of CLR presses 55 ms apart, followed by an 80 ms
        /// pause.
        /// </summary>
        private static void ClearEldadex777CenterCduScratchpad()
        {
            for (int i = 0; i < 10; i++)
            {
                PressEldadex777CenterCduButton(Events.ELDADEX_777_CDU_C_CLR, 55);
            }
            Thread.Sleep(80);
        }

        /// <summary>
        /// Types a non-negative integer digit by digit on the centre CDU. Negative input is entered
        /// as 0.
        /// </summary>
        private static void TypeEldadex777CenterCduNumber(int value)
        {
            if (value < 0)
                value = 0;

            string text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            foreach (char digit in text)
            {
                PressEldadex777CenterCduButton(GetEldadex777CenterCduDigitEvent(digit), 75);
            }
        }

        /// <summary>
        /// Enters a fuel total on the 777 centre CDU in whatever unit the aircraft uses. A manual
        /// unit choice wins over detection, and detection waits up to 1.5 s.
        /// </summary>
        public static void SetEldadex777FuelViaCenterCduKg(
            double fuelKg,
            bool skipFuelPageNavigation = false,
            bool? manualCduFuelUnitIsKg = null)
        {
            /*
             * Verified ELDADEX 777 centre CDU flow:
             *
             * MENU -> R6 FS ACTIONS -> L1 FUEL
             *
             * The fuel value is entered at L1 / TOTAL.
             */
            skipFuelPageNavigation = false;

            // Negative requests are entered as 0 fuel rather than rejected.
            double fuelKgSafe = Math.Max(0.0, fuelKg);

            bool? detectedIsKg = manualCduFuelUnitIsKg ?? WaitForEldadex777WeightInKg(TimeSpan.FromMilliseconds(1500));
            // Unlike the 737 path, an undetected unit does not abort here; the entry is sent in
            // kilograms.
            bool isKgForCdu = detectedIsKg ?? true;
            // The value is rounded to a whole number, with midpoints rounded away from zero.
            // Example: 12345.6 kg in KG mode types 12346, while LB mode first multiplies by KgToLb
            // and then rounds.
            int cduFuelValue = isKgForCdu
                ? (int)Math.Round(fuelKgSafe, MidpointRounding.AwayFromZero)
                : (int)Math.Round(fuelKgSafe * KgToLb, MidpointRounding.AwayFromZero);
            string unitText = isKgForCdu ? "kg" : "lb";
            // This label goes only into the console and log lines below, to show where the unit
            // choice came from.
            string unitSource = manualCduFuelUnitIsKg.HasValue
                ? "manual user selection - 777 SDK data broadcast not trusted"
                : detectedIsKg.HasValue
                    ? "ELDADEX 777 WeightInKg"
                    : "fallback default KG - 777 SDK data broadcast not available yet";

            Console.WriteLine($"[ELDADEX 777] Setting fuel via CENTRE CDU R6 FS ACTIONS > L1 FUEL: lanroNor target={fuelKgSafe:F0}kg, CDU input={cduFuelValue} {unitText} ({unitSource})");
            Log.WriteLog($"[ELDADEX 777] Setting fuel via CENTRE CDU R6 FS ACTIONS > L1 FUEL: lanroNor target={fuelKgSafe:F0}kg, CDU input={cduFuelValue} {unitText} ({unitSource})");

            try
            {
                if (skipFuelPageNavigation)
                {
                    Console.WriteLine("[ELDADEX 777] Centre CDU is believed to already be on the FUEL page. Skipping MENU > R6 FS ACTIONS > L1 FUEL.");
                    Log.WriteLog("[ELDADEX 777] Centre CDU fuel page shortcut used.");
                }
                else
                {
                    /*
                     * The verified menu path is:
                     *
                     * MENU
                     * R6 FS ACTIONS
                     * L1 FUEL
                     */

                    PressEldadex777CenterCduButton(Events.ELDADEX_777_CDU_C_MENU, 450);
                    // Each navigation key gets 450 ms to settle so the next page is drawn before
                    // the following key is pressed.
                    PressEldadex777CenterCduButton(Events.ELDADEX_777_CDU_C_R6, 450);
                    PressEldadex777CenterCduButton(Events.ELDADEX_777_CDU_C_L1, 450);
                    MarkEldadex737RightCduFuelPageLikelyActive();
                }

                /*
                 * Prepare the CDU input line.
                 */
                ClearEldadex777CenterCduScratchpad();
                // The scratchpad is cleared before typing so the new digits are not appended to
                // old text.
                TypeEldadex777CenterCduNumber(cduFuelValue);

                /*
                 * Apply fuel by pressing L1 / TOTAL again.
                 *
                 * This commits the typed scratchpad value.
                 */
                PressEldadex777CenterCduButton(Events.ELDADEX_777_CDU_C_L1, 600);
                // L1 gets 600 ms, the longest wait in this flow, for the committed value to take
                // effect.
                MarkEldadex737RightCduFuelPageLikelyActive();

                Console.WriteLine($"[ELDADEX 777] Centre CDU fuel command completed: lanroNor target={fuelKgSafe:F0}kg, CDU input={cduFuelValue} {unitText}");
                Log.WriteLog($"[ELDADEX 777] Centre CDU fuel command completed: lanroNor target={fuelKgSafe:F0}kg, CDU input={cduFuelValue} {unitText}");
            }
            catch
            {
                // On any failure the cached fuel-page state is dropped, because the CDU page is
                // then unknown. A bare throw keeps the original stack trace.
                ClearEldadex737RightCduFuelPageState();
                throw;
            }
        }


        /// <summary>
        /// Sends the fuel entry to the 777 flow for the route names "eldadex_777", "eldadex777" and
        /// "eldadex-aircraft-77", matched without regard to case. Every other route, including null,
        /// goes to the 737 flow.
        /// </summary>
        public static void SetEldadexFuelViaCduKg(
            string eldadexRoute,
            double fuelKg,
            bool skipFuelPageNavigation = false,
            bool? manualCduFuelUnitIsKg = null)
        {
            if (string.Equals(eldadexRoute, "eldadex_777", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(eldadexRoute, "eldadex777", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(eldadexRoute, "eldadex-aircraft-77", StringComparison.OrdinalIgnoreCase))
            {
                SetEldadex777FuelViaCenterCduKg(
                    fuelKg,
                    skipFuelPageNavigation,
                    manualCduFuelUnitIsKg);

                return;
            }

            SetEldadex737FuelViaCduKg(
                fuelKg,
                skipFuelPageNavigation,
                manualCduFuelUnitIsKg);
        }

        /// <summary>
        /// Enters zero-fuel weight on the 737 PAYLOAD page through LSK 2R and returns the weight
        /// actually commanded, in kg.
        /// </summary>
        internal static double SetEldadex737ZfwViaCduKg(double zfwKg, bool? manualUnitIsKg, Action checkCurrent, long operationId)
        {
            // NaN, infinite, zero and negative weights are rejected before any session check or
            // key press.
            if (!double.IsFinite(zfwKg) || zfwKg <= 0) throw new ArgumentOutOfRangeException(nameof(zfwKg));
            checkCurrent();
            // If no manual unit is given and detection times out after 1.5 s, this throws before
            // any key is pressed.
            bool isKg = manualUnitIsKg ?? WaitForEldadex737WeightInKg(TimeSpan.FromMilliseconds(1500)) ?? throw new InvalidOperationException("ELDADEX 737 CDU units could not be detected. Select the aircraft's actual KG/LBS units before ordering; no ZFW entry was sent.");
            // The CDU takes thousands with one decimal place. Example: 62,340 kg in KG mode gives
            // 62.34, which rounds to 62.3 and is typed as "62.3".
            double unit = Math.Round((isKg ? zfwKg : zfwKg * KgToLb)/1000d,1,MidpointRounding.AwayFromZero);
            string text = unit.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
            // Converts the rounded entry back to kg so the caller learns the real commanded
            // weight: 62.3 gives 62,300 kg, not the requested 62,340 kg.
            double sent = unit * 1000d / (isKg ? 1d : KgToLb);
            SetEldadex737PayloadEntryViaCdu(text, Events.ELDADEX_NG3_CDU_R_R2, checkCurrent, operationId);
            Log.WriteLog($"[ELDADEX ZFW] FO CDU payload entry={text} {(isKg ? "thousand KG" : "thousand LBS")}; requested={zfwKg:F1}kg, commanded={sent:F1}kg.");
            return sent;
        }

        /// <summary>
        /// Resets payload and fuel through the 737 right CDU in one pass: it opens FS ACTIONS, then
        /// PAYLOAD, then goes back to FS ACTIONS and opens FUEL. Both page caches are cleared
        /// before, between attempts and afterwards.
        /// </summary>
        internal static void ResetEldadex737PayloadAndFuelViaCdu(Action checkCurrent)
        {
            ClearEldadex737RightCduPayloadPageState();
            ClearEldadex737RightCduFuelPageState();

            try
            {
                // Allows two attempts. A successful pass breaks out of the loop. A failure on
                // attempt 1, other than a cancellation, is logged and retried from MENU, and a
                // failure on attempt 2 propagates.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    checkCurrent();
                    try
                    {
                        LogEldadexCdu($"[ELDADEX Reset] Reset flow attempt {attempt}/2.");
                        var cdu = new EldadexFoCduSession(checkCurrent);
                        cdu.Press(Events.ELDADEX_NG3_CDU_R_MENU, 450, "FS ACTIONS");
                        // The label beside right key 5 is checked before R5 is pressed, so a key
                        // is never pressed while the CDU shows an unexpected page.
                        cdu.RequireKeyLabel(5, true, "FS ACTIONS");
                        cdu.Press(Events.ELDADEX_NG3_CDU_R_R5, 450, "FS ACTIONS");
                        cdu.RequireKeyLabel(2, false, "PAYLOAD");
                        cdu.Press(Events.ELDADEX_NG3_CDU_R_L2, 450, "PAYLOAD");
                        cdu.EnterLevel(0, "PAYLOAD", 3, true);
                        cdu.ReturnToFsActions();
                        cdu.RequireKeyLabel(1, false, "FUEL");
                        cdu.Press(Events.ELDADEX_NG3_CDU_R_L1, 450, "FUEL");
                        cdu.EnterLevel(5, "FUEL", 2, false);
                        // This final check makes a completed pass still fail if the session became
                        // stale during the last entry.
                        checkCurrent();
                        break;
                    }
                    catch (Exception ex) when (attempt == 1 && ex is not OperationCanceledException)
                    {
                        // The session is checked again before retrying, so a changed session
                        // throws here instead of starting a second reset.
                        checkCurrent();
                        ClearEldadex737RightCduPayloadPageState();
                        ClearEldadex737RightCduFuelPageState();
                        LogEldadexCdu("[ELDADEX Reset] Attempt 1/2 failed: " + ex.Message + ". Retrying reset from MENU > FS ACTIONS.");
                    }
                }
            }
            finally
            {
                // Whatever the outcome, neither page cache survives, because the reset leaves the
                // CDU on a page the caches do not describe.
                ClearEldadex737RightCduPayloadPageState();
                ClearEldadex737RightCduFuelPageState();
            }
        }

        /// <summary>
        /// Sets the PAYLOAD load level to 0 by entering "0" at LSK 3R, using the same guarded
        /// payload-entry flow as the zero-fuel weight entry.
        /// </summary>
        internal static void ResetEldadex737PayloadLoadLevelViaCdu(Action checkCurrent, long operationId)
        {
            SetEldadex737PayloadEntryViaCdu("0", Events.ELDADEX_NG3_CDU_R_R3, checkCurrent, operationId);
            Log.WriteLog("[ELDADEX ZFW] Boarding start: PAYLOAD load level set to 0 via LSK 3R.");
        }

        /// <summary>
        /// Types an entry on the 737 PAYLOAD page and commits it with insertKey. On success it
        /// records that the PAYLOAD page is showing, for this operation.
        /// </summary>
        private static void SetEldadex737PayloadEntryViaCdu(string entry, Events insertKey, Action checkCurrent, long operationId)
        {
            var cdu = new EldadexFoCduSession(checkCurrent);
            // Fuel-page state is cleared both before and after this flow, because it moves the CDU
            // to the PAYLOAD page.
            ClearEldadex737RightCduFuelPageState();
            long retainedRevision;
            // The connection, title and page revision are captured before any key is sent, so the
            // cache written afterwards describes the session in which the entry started.
            SimConnect retainedConnection = _simConnect;
            string retainedTitle = Location.title ?? "";
            lock (_eldadexNg3RightCduFuelPageStateLock)
            {
                retainedRevision = _eldadexPayloadPageRevision;
            }

            try
            {
                cdu.RunWithRecovery("PAYLOAD entry", recovering =>
                {
                    // Navigation is skipped only on the first pass and only if the live PAYLOAD
                    // title is confirmed.
                    if (!recovering && cdu.IsOnPage("PAYLOAD"))
                    {
                        LogEldadexCdu("[ELDADEX NG3] Live PAYLOAD title confirmed; navigation skipped.");
                    }
                    else
                    {
                        // On a recovery pass MENU is not pressed again; the flow starts with the
                        // FS ACTIONS label check and relies on the screen that the recovery left.
                        if (!recovering) cdu.Press(Events.ELDADEX_NG3_CDU_R_MENU, 450, "FS ACTIONS");
                        cdu.RequireKeyLabel(5, true, "FS ACTIONS");
                        cdu.Press(Events.ELDADEX_NG3_CDU_R_R5, 450, "FS ACTIONS");
                        cdu.RequireKeyLabel(2, false, "PAYLOAD");
                        cdu.Press(Events.ELDADEX_NG3_CDU_R_L2, 450, "PAYLOAD");
                    }
                    cdu.Enter(entry, insertKey);
                });
                // The session must still be current before the PAYLOAD page is recorded as active.
                checkCurrent();
                lock (_eldadexNg3RightCduFuelPageStateLock)
                {
                    // If _eldadexPayloadPageRevision changed while the entry ran, the cache is left
                    // alone rather than overwriting newer state.
                    if (retainedRevision == _eldadexPayloadPageRevision)
                    {
                        // The page is assumed to stay active for
                        // EldadexNg3RightCduFuelPageCacheDuration, and the record is tagged with the
                        // operation, connection and aircraft title.
                        _eldadexPayloadPageUntilUtc = DateTime.UtcNow.Add(EldadexNg3RightCduFuelPageCacheDuration);
                        _eldadexPayloadPageOperation = operationId;
                        _eldadexPayloadPageConnection = retainedConnection;
                        _eldadexPayloadPageTitle = retainedTitle;
                    }
                }
            }
            catch
            {
                // A failed entry drops the payload-page record, because the page the CDU shows is
                // then unknown.
                ClearEldadex737RightCduPayloadPageState();
                throw;
            }
            finally
            {
                ClearEldadex737RightCduFuelPageState();
            }
        }

        /// <summary>
        /// Enters a fuel total on the 737 right CDU through FS ACTIONS &gt; FUEL. Unlike the 777
        /// flow, it refuses to guess the unit.
        /// </summary>
        public static void SetEldadex737FuelViaCduKg(
            double fuelKg,
            bool skipFuelPageNavigation = false,
            bool? manualCduFuelUnitIsKg = null)
        {
            /*
             * Verified ELDADEX NG3 right CDU flow:
             *
             * MENU > R5 FS ACTIONS > L1 FUEL, then the value is entered at L1 / TOTAL.
             */
            ClearEldadex737RightCduPayloadPageState();

            // Negative fuel requests are clamped to 0 before conversion.
            double fuelKgSafe = Math.Max(0.0, fuelKg);
            bool? detectedIsKg = manualCduFuelUnitIsKg ?? WaitForEldadex737WeightInKg(TimeSpan.FromMilliseconds(1500));
            // With no manual choice and no detected unit within 1.5 s, it throws before the
            // session is created, so no key is pressed.
            if (!detectedIsKg.HasValue)
            {
                throw new InvalidOperationException("ELDADEX 737 CDU units could not be detected. Select the aircraft's actual KG/LBS units before ordering; no fuel entry was sent.");
            }
            bool isKgForCdu = detectedIsKg.Value;

            // Rounds to a whole number with midpoints away from zero. Example: 8500.5 kg in KG
            // mode types 8501, while LB mode converts with KgToLb before rounding.
            int cduFuelValue = isKgForCdu
                ? (int)Math.Round(fuelKgSafe, MidpointRounding.AwayFromZero)
                : (int)Math.Round(fuelKgSafe * KgToLb, MidpointRounding.AwayFromZero);

            string unitText = isKgForCdu ? "kg" : "lb";
            string unitSource = manualCduFuelUnitIsKg.HasValue
                ? "manual user selection - EnableDataBroadcast=1 not trusted"
                : detectedIsKg.HasValue
                    ? "ELDADEX WeightInKg"
                    : "fallback default KG - EnableDataBroadcast=1 not available yet";

            Console.WriteLine($"[ELDADEX NG3] Setting fuel via RIGHT CDU FS ACTIONS > FUEL: lanroNor target={fuelKgSafe:F0}kg, CDU input={cduFuelValue} {unitText} ({unitSource})");
            Log.WriteLog($"[ELDADEX NG3] Setting fuel via RIGHT CDU FS ACTIONS > FUEL: lanroNor target={fuelKgSafe:F0}kg, CDU input={cduFuelValue} {unitText} ({unitSource})");

            try
            {
                // This session is created with a null check callback, unlike the payload flows,
                // which pass checkCurrent.
                var cdu = new EldadexFoCduSession(null);
                cdu.RunWithRecovery("FUEL entry", recovering =>
                {
                    // If the CDU is already on a live FUEL page, skip navigation;
                    // otherwise open FS ACTIONS and select FUEL.
                    if (!recovering && cdu.IsOnPage("FUEL"))
                    {
                        LogEldadexCdu("[ELDADEX NG3] Live FUEL title confirmed; navigation skipped.");
                    }
                    else
                    {
                        // A recovery pass skips MENU and resumes from the FS ACTIONS label check.
                        if (!recovering) cdu.Press(Events.ELDADEX_NG3_CDU_R_MENU, 450, "FS ACTIONS");
                        cdu.RequireKeyLabel(5, true, "FS ACTIONS");
                        cdu.Press(Events.ELDADEX_NG3_CDU_R_R5, 450, "FS ACTIONS");
                        cdu.RequireKeyLabel(1, false, "FUEL");
                        cdu.Press(Events.ELDADEX_NG3_CDU_R_L1, 450, "FUEL");
                        // The fuel page is marked active as soon as L1 FUEL is pressed, before the
                        // value is entered.
                        MarkEldadex737RightCduFuelPageLikelyActive();
                    }
                    // The label beside left key 1 must read TOTAL before anything is typed, so the
                    // value cannot land on another page's L1.
                    cdu.RequireKeyLabel(1, false, "TOTAL");
                    cdu.Enter(cduFuelValue.ToString(System.Globalization.CultureInfo.InvariantCulture), Events.ELDADEX_NG3_CDU_R_L1, false);
                });

                /*
                 * Success for this path means the exact L1 entry command was sent.
                 */
                MarkEldadex737RightCduFuelPageLikelyActive();
                // The console and the log both record the kg target and the exact CDU input that
                // was committed.
                Console.WriteLine($"[ELDADEX NG3] Right CDU fuel command completed: lanroNor target={fuelKgSafe:F0}kg, CDU input={cduFuelValue} {unitText}");
                Log.WriteLog($"[ELDADEX NG3] Right CDU fuel command completed: lanroNor target={fuelKgSafe:F0}kg, CDU input={cduFuelValue} {unitText}");
            }
            catch
            {
                // On failure the cached fuel-page state is dropped and the exception is rethrown.
                ClearEldadex737RightCduFuelPageState();
                throw;
            }
        }

        /// <summary>
        /// Returns the latest published readback snapshot without taking a lock. Volatile.Read
        /// makes sure the reference written by another thread is seen.
        /// </summary>
        public static TfdiMd11EfbReadbackSnapshot GetTfdiMd11EfbVerifiedReadbacks() =>
            Volatile.Read(ref _tfdiMd11EfbVerified);

        /// <summary>
        /// Throws OperationCanceledException if the token is cancelled, if _simConnect is no longer
        /// the same connection object, if Location reports disconnected, or if the current title
        /// differs from aircraftTitle. The title is compared ordinally and a null title counts as
        /// empty.
        /// </summary>
        private static void CheckTfdiMd11EfbSession(SimConnect? connection, string aircraftTitle, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(_simConnect, connection) || !Location.Connected ||
                !string.Equals(Location.title ?? string.Empty, aircraftTitle, StringComparison.Ordinal))
                throw new OperationCanceledException("TFDi MD-11 EFB command cancelled: aircraft or SimConnect session changed.");
        }

        /// <summary>
        /// Reads one MD-11 L:var once, as a double, for the user aircraft. It waits up to 2 s for
        /// the reply, which is matched by request id.
        /// </summary>
        private static async Task<double> ReadTfdiMd11EfbTargetAsync(SimConnect connection, string aircraftTitle, string lvarName, CancellationToken token)
        {
            // Each read gets a fresh id. The unchecked cast lets the counter wrap instead of
            // throwing, and the id doubles as the DataRequests value.
            uint requestId = unchecked((uint)Interlocked.Increment(ref _tfdiMd11EfbReadRequestId));
            // The completion source is registered before the request is sent, so even an immediate
            // reply finds it. Continuations run asynchronously, so whoever completes the source
            // does not run this method's remainder inline.
            var tcs = new TaskCompletionSource<TfdiMd11EfbTargetReadState>(TaskCreationOptions.RunContinuationsAsynchronously);
            _tfdiMd11EfbTargetReads[requestId] = tcs;
            try
            {
                SimOperationRecovery.Current?.ValidateCurrentOperation();
                lock (_simConnectLifecycleLock) lock (_tfdiMd11LVarLock)
                {
                    CheckTfdiMd11EfbSession(connection, aircraftTitle, token);
                    // The shared data definition is rebuilt only when the connection or the L:var
                    // name differs from the last read, which saves re-registration on repeated
                    // reads of the same variable.
                    if (!ReferenceEquals(_tfdiMd11EfbReadConnection, connection) || !string.Equals(_tfdiMd11EfbReadLVar, lvarName, StringComparison.Ordinal))
                    {
                        connection.ClearDataDefinition(Definitions.TfdiMd11EfbTargetRead);
                        connection.AddToDataDefinition(Definitions.TfdiMd11EfbTargetRead, lvarName, "number",
                            SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                        connection.RegisterDataDefineStruct<TfdiMd11EfbTargetReadState>(Definitions.TfdiMd11EfbTargetRead);
                        _tfdiMd11EfbReadConnection = connection;
                        _tfdiMd11EfbReadLVar = lvarName;
                    }
                    // The request is sent while both locks are held, so another read cannot
                    // redefine the structure between the definition and the request.
                    connection.RequestDataOnSimObjectType((DataRequests)requestId,
                        Definitions.TfdiMd11EfbTargetRead, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
                }

                // WaitAsync throws TimeoutException after 2 s, or OperationCanceledException if
                // the token fires, and either one still runs the finally.
                var state = await tcs.Task.WaitAsync(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
                // The session is checked again after the reply, so a value that arrives after the
                // aircraft or connection has changed is discarded.
                CheckTfdiMd11EfbSession(connection, aircraftTitle, token);
                return state.Value;
            }
            finally
            {
                // The pending entry is always removed, so a late reply for a timed-out request
                // finds nothing to complete.
                _tfdiMd11EfbTargetReads.TryRemove(requestId, out _);
            }
        }

        /// <summary>
        /// Applies a single L:var target by wrapping it in a one-element array for the multi-target
        /// method, with its flag argument set to false.
        /// </summary>
        private static Task SetTfdiMd11EfbTargetAndApplyAsync(string lvarName, double targetLb, CancellationToken token) =>
            SetTfdiMd11EfbTargetsAndApplyAsync(new[] { (lvarName, targetLb) }, token, false);
    }
}
