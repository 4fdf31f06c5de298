/*
 * Connects connector requests to two aircraft families. For the iFly 737 MAX, it turns a payload
 * weight into passenger and cargo station weights, and it toggles chocks, GPU and airstairs
 * through an EFB session, confirming each change by reading it back. For iniBuilds aircraft, it
 * sets A380 station ratios, re-sends a ZFW target until a fresh readback holds, logs fuel readback
 * and matches titles and routes. A semaphore serialises ground-equipment toggles. A lock guards
 * the cached airstair snapshot and the flag for its background read. Airstairs must report
 * installed before they are moved; only the GSX-door path enables them first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using WinForms = System.Windows.Forms;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Returns the one control bound to the Lvar that the check code tests, and sets point to
        /// that control's PointIndex. Example: "(L:Animation_FWD_Entry_VAL, number) 90 &gt;" gives
        /// "L:Animation_FWD_Entry_VAL". If exactly one GsxByPoint control with a PointIndex has
        /// that Lvar, it is returned. Every null return leaves point at -1.
        /// </summary>
        private static GsxDoorControl MatchIfly737MaxGsxDoorCheck(string code, List<GsxDoorControl> controls, out int point)
        {
            // point is an out parameter, so it is set before any return; -1 is what callers see on
            // every failed match.
            point = -1;
            if (ResolvePayloadAircraftRoute().Route != "ifly_737max_zfw" || string.IsNullOrWhiteSpace(code))
                return null;
            // Only a lone greater-than-90 test on one of six animation variables matches, with an
            // optional ".0…" and free whitespace, ignoring case. Any extra clause or other
            // threshold fails.
            var match = System.Text.RegularExpressions.Regex.Match(
                code,
                @"^\s*\(\s*L\s*:\s*(?<name>Animation_(?:FWD|AFT)_(?:Entry|Service|Cargo)_VAL)\s*,\s*(?:number|percent|percent over 100)\s*\)\s*90(?:\.0+)?\s*>\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success)
                return null;
            string lvar = "L:" + match.Groups["name"].Value;
            var matches = controls.Where(control => control.GsxByPoint &&
                control.PointIndex.HasValue && string.Equals(control.Lvar, lvar,
                    StringComparison.OrdinalIgnoreCase)).ToList();
            // Only a single unambiguous point match is bridged; otherwise
            // normal local gauge handling remains in force.
            if (matches.Count != 1)
                return null;
            point = matches[0].PointIndex.Value;
            return matches[0];
        }

        /// <summary>
        /// Passengers are floor(payload / Ifly737MaxPassengerAndBagUnitKg), capped at capacity.
        /// Cargo is what remains after subtracting only Ifly737MaxPassengerWeightKg per passenger.
        /// Were the unit 100 kg and the passenger 84 kg, 950 kg would give 9 passengers and 950 −
        /// 756 = 194 kg cargo.
        /// </summary>
        private static void DeriveIfly737MaxZfwSplit(double payloadKg, out int passengerCount,
            out double cargoKg)
        {
            // NaN, infinity and negative weights are rejected here, before the division and
            // integer cast.
            if (!double.IsFinite(payloadKg) || payloadKg < 0)
                throw new InvalidOperationException("iFly MAX payload must be a non-negative weight.");

            // Because cargo is computed from the clamped count, weight beyond passenger capacity
            // ends up in cargo rather than being lost.
            passengerCount = Math.Clamp((int)Math.Floor(payloadKg / Ifly737MaxPassengerAndBagUnitKg),
                0, GetIfly737MaxPassengerCapacity());
            // The Max keeps cargo from ever being reported as a negative weight.
            cargoKg = Math.Max(0, payloadKg - passengerCount * Ifly737MaxPassengerWeightKg);
        }

        /// <summary>
        /// Returns one count per station, in the same order as the capacity array. The 8-200 uses
        /// proportional rounding with correction; other variants fill seat by seat.
        /// </summary>
        private static int[] AllocateIfly737MaxPassengers(int passengerCount)
        {
            int[] capacities = GetIfly737MaxPassengerStationCapacities();
            // Clamping to total capacity means every passenger has a free seat. Without it, the
            // seat loop's First() would throw once all stations were full.
            passengerCount = Math.Clamp(passengerCount, 0, capacities.Sum());
            // Example for seven stations of capacity 10: 10 passengers give round(10×10/70) = 1
            // each, so 7 are placed and the remainder is 3. Stations 0, 6 and 5 then get one more
            // each, giving [2,1,1,1,1,2,2].
            if (IsIfly737Max8200Loaded())
            {
                int totalCapacity = capacities.Sum();
                var allocated = capacities.Select(capacity =>
                        (int)Math.Round((double)passengerCount * capacity / totalCapacity,
                            MidpointRounding.AwayFromZero))
                    .ToArray();
                int remainder = passengerCount - allocated.Sum();
                // Fixed correction order: station 0 first, then 6 down to 1. The capacity array
                // must therefore have at least seven entries.
                int[] priority = { 0, 6, 5, 4, 3, 2, 1 };
                // Each pass moves each station by at most one seat, in priority order, and passes
                // repeat until rounding is reconciled.
                while (remainder != 0)
                {
                    bool changed = false;
                    foreach (int index in priority)
                    {
                        if (remainder > 0 && allocated[index] < capacities[index])
                        {
                            allocated[index]++;
                            remainder--;
                            changed = true;
                        }
                        else if (remainder < 0 && allocated[index] > 0)
                        {
                            allocated[index]--;
                            remainder++;
                            changed = true;
                        }

                        if (remainder == 0) break;
                    }
                    // A pass that changes nothing can never reduce the remainder, so throwing here
                    // prevents an endless loop.
                    if (!changed)
                        throw new InvalidOperationException(
                            "iFly MAX 8-200 passenger allocation could not be reconciled.");
                }
                return allocated;
            }

            // Each seat goes to the non-full station whose fill ratio after adding it would be
            // lowest. Ties go to the earlier station in Ifly737MaxPassengerStationPriority.
            // Example: with empty stations of capacity 10 and 20, the ratios are 0.1 and 0.05, so
            // the 20-seat station gets the seat. Stations absent from the priority list stay at
            // zero.
            var counts = new int[capacities.Length];
            for (int seat = 0; seat < passengerCount; seat++)
            {
                int selected = Ifly737MaxPassengerStationPriority
                    .Where(index => counts[index] < capacities[index])
                    .OrderBy(index => (double)(counts[index] + 1) / capacities[index])
                    .ThenBy(index => Array.IndexOf(Ifly737MaxPassengerStationPriority, index))
                    .First();
                counts[selected]++;
            }
            return counts;
        }

        /// <summary>
        /// Passenger station i is stored under key i+1 at Ifly737MaxPassengerWeightKg per
        /// passenger. Cargo goes to keys 8 and 9: a fixed fraction to 8 and the exact rest to 9, so
        /// the two always sum to the cargo. Example: 1000 kg gives about 417.7 kg to 8 and 582.3 kg
        /// to 9.
        /// </summary>
        private static IReadOnlyDictionary<int, double> BuildIfly737MaxStationWeights(
            int loadedPassengers, double loadedCargoKg)
        {
            int[] passengerCounts = AllocateIfly737MaxPassengers(loadedPassengers);
            var weights = new Dictionary<int, double>();
            for (int index = 0; index < passengerCounts.Length; index++)
                weights[index + 1] = passengerCounts[index] * Ifly737MaxPassengerWeightKg;
            weights[8] = Math.Max(0, loadedCargoKg) * 0.417747358309318;
            weights[9] = Math.Max(0, loadedCargoKg) - weights[8];
            return weights;
        }

        /// <summary>
        /// Converts the loaded counts into the station-weight map and hands it to Program in one
        /// call.
        /// </summary>
        private static void ApplyIfly737MaxPayloadSnapshot(int loadedPassengers, double loadedCargoKg) =>
            Program.SetIfly737MaxPayloadStationWeightsKg(BuildIfly737MaxStationWeights(
                loadedPassengers, loadedCargoKg));

        /// <summary>
        /// Applying sets the chocks before the GPU, and removing takes the GPU off before the
        /// chocks. Since each step is confirmed before the next, the GPU is only ever present with
        /// chocks in place.
        /// </summary>
        private static async Task SetIfly737MaxGroundEquipmentAsync(bool present,
            Action checkCurrent = null, CancellationToken cancellationToken = default)
        {
            await SetIfly737MaxGroundEquipmentItemsAsync(present
                ? new[]
                {
                    ( "GND_Chocks_NLG_Display_Staus", "JS2WASM_GND_Chocks_NLG", "nose chocks"),
                    ( "GND_Chocks_L_MLG_Display_Staus", "JS2WASM_GND_Chocks_L_MLG", "left main chocks"),
                    ( "GND_Chocks_R_MLG_Display_Staus", "JS2WASM_GND_Chocks_R_MLG", "right main chocks"),
                    ( "GND_CART_ELEC_Staus", "JS2WASM_GND_CART_ELEC", "GPU")
                }
                : new[]
                {
                    ( "GND_CART_ELEC_Staus", "JS2WASM_GND_CART_ELEC", "GPU"),
                    ( "GND_Chocks_NLG_Display_Staus", "JS2WASM_GND_Chocks_NLG", "nose chocks"),
                    ( "GND_Chocks_L_MLG_Display_Staus", "JS2WASM_GND_Chocks_L_MLG", "left main chocks"),
                    ( "GND_Chocks_R_MLG_Display_Staus", "JS2WASM_GND_Chocks_R_MLG", "right main chocks")
                }, present, checkCurrent, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Touches the GPU alone, through the same helper and therefore the same lock.
        /// </summary>
        private static Task SetIfly737MaxGpuAsync(bool present, Action checkCurrent = null, CancellationToken cancellationToken = default) =>
            SetIfly737MaxGroundEquipmentItemsAsync(new[] { ("GND_CART_ELEC_Staus", "JS2WASM_GND_CART_ELEC", "GPU") }, present, checkCurrent, cancellationToken);

        /// <summary>
        /// Holds the lock and a single EFB session for all items. For each item it reads the
        /// status, skips it if already at the target, and rejects anything other than 0 or 1.
        /// Otherwise it toggles once and reads back up to five times, 150 ms apart. The first
        /// unconfirmed item throws, and items already changed stay changed.
        /// </summary>
        private static async Task SetIfly737MaxGroundEquipmentItemsAsync((string Status, string Code, string Name)[] items, bool present,
            Action checkCurrent, CancellationToken cancellationToken)
        {
            // Items are toggled rather than set, so two interleaved requests could undo each
            // other; the semaphore prevents that. If cancellation happens while waiting, the try
            // has not begun, so nothing is released.
            await Ifly737MaxGroundEquipmentLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await using var session = await Ifly737MaxEfbSession.OpenAsync(cancellationToken).ConfigureAwait(false);
                foreach (var item in items)
                {
                    // checkCurrent lets the caller abort by throwing, both between items and
                    // between polls.
                    checkCurrent?.Invoke();
                    // A missing or null status becomes int.MinValue, which fails the 0/1 check
                    // below and throws.
                    var status = (await session.ReadGroundSupportAsync().ConfigureAwait(false))[item.Status]?.Value<int?>() ?? int.MinValue;
                    int target = present ? 1 : 0;
                    // When removing, -1 counts as already absent and needs no toggle.
                    if (status == target || (!present && status == -1)) continue;
                    if (status != 0 && status != 1)
                        throw new InvalidOperationException(
                            $"iFly EFB reported {item.Name} as unavailable or invalid ({status}).");
                    // The command flips state, which is why the status was read first. Toggling an
                    // item already at its target would move it away.
                    await session.SendToggleAsync(item.Code).ConfigureAwait(false);
                    bool confirmed = false;
                    for (int attempt = 0; attempt < 5; attempt++)
                    {
                        checkCurrent?.Invoke();
                        var snapshot = await session.ReadGroundSupportAsync().ConfigureAwait(false);
                        if ((snapshot[item.Status]?.Value<int?>() ?? int.MinValue) == target)
                        {
                            confirmed = true;
                            break;
                        }

                        // Cancellation during this delay throws. The finally then releases the
                        // lock, and await using disposes the session.
                        await Task.Delay(150, cancellationToken).ConfigureAwait(false);
                    }

                    if (!confirmed)
                        throw new InvalidOperationException(
                            $"iFly EFB did not confirm {item.Name} {(present ? "applied" : "removed")}.");
                    Console.WriteLine($"[iFly Ground Equipment] {item.Name} {(present ? "applied." : "removed.")}");
                }
            }
            finally
            {
                // Releasing in finally keeps a failure or cancellation from blocking every later
                // ground-equipment request.
                Ifly737MaxGroundEquipmentLock.Release();
            }
        }

        /// <summary>
        /// Throws OperationCanceledException when the token is cancelled, the sim disconnects, the
        /// aircraft leaves the ground, the title changes (exact ordinal match) or the payload route
        /// is no longer iFly. Called before every read and command, so a toggle cannot land on a
        /// different aircraft.
        /// </summary>
        private static void CheckIfly737MaxAirStairsCurrent(string title, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!Location.Connected || !Location.OnGround
                || !string.Equals(Location.title, title, StringComparison.Ordinal)
                || ResolvePayloadAircraftRoute().Route != "ifly_737max_zfw")
            {
                throw new OperationCanceledException(
                    "iFly airstair operation cancelled: aircraft or connection changed.");
            }
        }

        /// <summary>
        /// Returns false when the option already reads installed, and true when this call enabled
        /// it. Polls up to 20 times, FenixFuelSettlePollMs apart, and throws if installed is never
        /// confirmed.
        /// </summary>
        private static async Task<bool> EnsureIfly737MaxAirStairsEnabledAsync(
            Ifly737MaxEfbSession session, string title, CancellationToken token)
        {
            CheckIfly737MaxAirStairsCurrent(title, token);
            // The enable command is only sent after installed reads false.
            if (await Program.ReadIfly737MaxAirstairInstalledAsync(title, token).ConfigureAwait(false))
                return false;
            await session.SendToggleAsync("JS2WASM_PNL_AirStair").ConfigureAwait(false);
            for (int attempt = 0; attempt < 20; attempt++)
            {
                CheckIfly737MaxAirStairsCurrent(title, token);
                if (await Program.ReadIfly737MaxAirstairInstalledAsync(title, token).ConfigureAwait(false))
                {
                    Log.WriteLog("[GSX Airplane Stairs] Enabled iFly built-in airstair option.");
                    return true;
                }

                await Task.Delay(FenixFuelSettlePollMs, token).ConfigureAwait(false);
            }

            throw new InvalidOperationException(
                "iFly did not confirm L:VC_Airstair_Display_VAL = 1 after enabling built-in airstairs.");
        }

        /// <summary>
        /// Moves airstairs that must already be installed; it never enables them. Status 0 or 1 is
        /// treated as final. Status 2 is treated as in transit, with the command value showing the
        /// direction.
        /// </summary>
        private static async Task SetIfly737MaxAirStairsAsync(Ifly737MaxEfbSession session,
            bool deployed, string title, string reason, CancellationToken token)
        {
            CheckIfly737MaxAirStairsCurrent(title, token);
            // The outer helper owns configuration so Doors-page and GSX-door
            // requests share exactly one option-enable path.
            if (!await Program.ReadIfly737MaxAirstairInstalledAsync(title, token)
                    .ConfigureAwait(false))
                throw new InvalidOperationException(
                    "The iFly built-in airstair option became disabled while its GSX monitor was active.");

            int target = deployed ? 1 : 0;
            var door = await session.ReadDoorAsync().ConfigureAwait(false);
            int status = door["DOOR_AIRSTAIR_Staus"]?.Value<int?>() ?? int.MinValue;
            int command = door["DOOR_AIRSTAIR_Command"]?.Value<int?>() ?? int.MinValue;
            // iFly simvars are quantised. A door can become fully extended/retracted
            // between polls while the command simvar still shows the previous, opposite
            // command. That state is already complete and must not be toggled again.
            for (int attempt = 0; status == 2 && command != target && attempt < 50; attempt++)
            {
                await Task.Delay(500, token).ConfigureAwait(false);
                CheckIfly737MaxAirStairsCurrent(title, token);
                door = await session.ReadDoorAsync().ConfigureAwait(false);
                status = door["DOOR_AIRSTAIR_Staus"]?.Value<int?>() ?? int.MinValue;
                command = door["DOOR_AIRSTAIR_Command"]?.Value<int?>() ?? int.MinValue;
            }

            // Already at the target, or moving toward it: log only, because toggling now would
            // reverse it.
            if (status == target || (status == 2 && command == target))
            {
                Log.WriteLog(
                    $"[GSX Airplane Stairs] {reason}; iFly airstairs already {(deployed ? "deploying/extended." : "retracting/retracted.")}");
                return;
            }

            // Reached after the wait times out with status 2 and an opposite command, or when
            // either value is outside 0 and 1.
            if ((status != 0 && status != 1) || (command != 0 && command != 1))
                throw new InvalidOperationException(
                    $"iFly EFB returned invalid airstair state (status={status}, command={command}).");

            // Success is reaching the target or moving toward it, so a slow extension is accepted
            // within the 20 polls.
            await session.SendToggleAsync("JS2WASM_DOOR_AIRSTAIR").ConfigureAwait(false);
            for (int attempt = 0; attempt < 20; attempt++)
            {
                CheckIfly737MaxAirStairsCurrent(title, token);
                door = await session.ReadDoorAsync().ConfigureAwait(false);
                status = door["DOOR_AIRSTAIR_Staus"]?.Value<int?>() ?? int.MinValue;
                command = door["DOOR_AIRSTAIR_Command"]?.Value<int?>() ?? int.MinValue;
                if (status == target || (status == 2 && command == target))
                {
                    Log.WriteLog(
                        $"[GSX Airplane Stairs] {reason}; iFly airstair {(deployed ? "deployment" : "retraction")} commanded.");
                    return;
                }
                await Task.Delay(FenixFuelSettlePollMs, token).ConfigureAwait(false);
            }

            throw new InvalidOperationException(
                $"iFly EFB did not confirm airstair {(deployed ? "deployment" : "retraction")} command.");
        }

        /// <summary>
        /// The configuration session is disposed before the movement session opens, so the two
        /// never overlap. After a fresh enable, it waits one second before
        /// moving. reason records which GSX door event triggered the move.
        /// </summary>
        private static async Task SetIfly737MaxAirStairsForGsxDoorAsync(
            bool deployed, string title, CancellationToken token)
        {
            CheckIfly737MaxAirStairsCurrent(title, token);
            bool enabledNow;
            await using (var configurationSession = await Ifly737MaxEfbSession.OpenAsync(token).ConfigureAwait(false))
            {
                enabledNow = await EnsureIfly737MaxAirStairsEnabledAsync(configurationSession, title, token)
                    .ConfigureAwait(false);
            }
            if (enabledNow)
                await Task.Delay(1000, token).ConfigureAwait(false);
            await using var session = await Ifly737MaxEfbSession.OpenAsync(token).ConfigureAwait(false);
            await SetIfly737MaxAirStairsAsync(session, deployed, title,
                deployed ? "GSX forward-left door open" : "GSX forward-left door closed",
                token).ConfigureAwait(false);
        }

        /// <summary>
        /// The Doors-page path never enables the option; it throws if the option is not installed.
        /// </summary>
        private static async Task SetIfly737MaxAirStairsFromDoorsPageAsync(
            bool deployed, string title, CancellationToken token)
        {
            CheckIfly737MaxAirStairsCurrent(title, token);
            if (!await Program.ReadIfly737MaxAirstairInstalledAsync(title, token)
                    .ConfigureAwait(false))
                throw new InvalidOperationException("The iFly built-in airstair option is not enabled.");
            await using var session = await Ifly737MaxEfbSession.OpenAsync(token).ConfigureAwait(false);
            await SetIfly737MaxAirStairsAsync(session, deployed, title, "Doors page request",
                token).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a copy of the cached snapshot if it is at most 3 s old, otherwise null, and
        /// never blocks on I/O. It starts at most one background read at a time, at most every 750
        /// ms, and only when connected, on the ground, with data ready and on the iFly route.
        /// Returning a copy keeps callers from changing the shared instance.
        /// </summary>
        private static Ifly737MaxAirStairsDoorSnapshot GetCachedIfly737MaxAirStairsDoorSnapshot(
            Program.AircraftIdentitySnapshot aircraft)
        {
            string key = GetGsxDoorIdentityKey(aircraft);
            lock (_ifly737MaxAirStairsSnapshotLock)
            {
                // A new aircraft key wipes the cache and the reading flag. This lets a new
                // aircraft start its own read while an old read is still running; the old read's
                // writes are dropped by the key checks.
                if (_ifly737MaxAirStairsSnapshotAircraft != key)
                {
                    _ifly737MaxAirStairsSnapshotAircraft = key;
                    _ifly737MaxAirStairsSnapshot = null;
                    _ifly737MaxAirStairsSnapshotReadUtc = DateTime.MinValue;
                    _ifly737MaxAirStairsSnapshotAttemptUtc = DateTime.MinValue;
                    _ifly737MaxAirStairsSnapshotReading = false;
                }
                DateTime now = DateTime.UtcNow;
                if (!_ifly737MaxAirStairsSnapshotReading
                    && now - _ifly737MaxAirStairsSnapshotAttemptUtc >= TimeSpan.FromMilliseconds(750)
                    && Location.Connected && Location.OnGround && Program.SimOperationDataReady
                    && ResolvePayloadAircraftRoute().Route == "ifly_737max_zfw")
                {
                    _ifly737MaxAirStairsSnapshotReading = true;
                    _ifly737MaxAirStairsSnapshotAttemptUtc = now;
                    string title = aircraft.Title;
                    // Runs outside the lock with CancellationToken.None. The result is written
                    // only if the same aircraft key is still current.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await using var session = await Ifly737MaxEfbSession.OpenAsync(
                                CancellationToken.None).ConfigureAwait(false);
                            var data = await session.ReadAirstairAsync().ConfigureAwait(false);
                            // A missing installed value reads as not installed. The open fraction
                            // defaults to 0 and is clamped to 0–2.
                            bool installed = (data["AIRSTAIR_Installed"]?.Value<int?>() ?? 0) == 1;
                            double open = Math.Clamp(data["AIRSTAIR_DoorOpenFraction"]
                                ?.Value<double?>() ?? 0, 0, 2);
                            lock (_ifly737MaxAirStairsSnapshotLock)
                            {
                                if (_ifly737MaxAirStairsSnapshotAircraft == key)
                                {
                                    _ifly737MaxAirStairsSnapshot =
                                        new Ifly737MaxAirStairsDoorSnapshot
                                        {
                                            Installed = installed,
                                            OpenFraction = open
                                        };
                                    _ifly737MaxAirStairsSnapshotReadUtc = DateTime.UtcNow;
                                }
                            }
                            // Up to 1.5, the percent is fraction × 100, so 0.8 gives 80. Above
                            // 1.5, it is (fraction − 1.5) × 100 + 50.5, rounded to even, so 2.0
                            // gives 100.5 and then 100.
                            int openPercent = open <= 1.5
                                ? (int)Math.Round(open * 100, MidpointRounding.AwayFromZero)
                                : (int)Math.Round((open - 1.5) * 100 + 50.5,
                                    MidpointRounding.ToEven);
                            // Airstair door ids get the installed flag and openPercent with false.
                            // Every other id gets 0 with true, except door 29, which gets 100 when
                            // IsIfly737MaxAirStairsDeployed holds.
                            UpdateGsxDoorRuntimeCache(title, doorId =>
                            {
                                if (IsIfly737MaxAirStairsDoorId(doorId))
                                    return (installed ? 1 : 0, openPercent, false);
                                return (doorId == 29 && IsIfly737MaxAirStairsDeployed(installed, open)
                                    ? 100 : 0, 0, true);
                            }, affectsAirstairs: true);
                        }
                        catch (Exception ex)
                        {
                            // Failures are only logged, rate-limited. The next attempt can start
                            // 750 ms after this one began.
                            WriteRateLimitedGsxDebugLog("iFlyAirstairSnapshot", ex.Message,
                                aircraftDebug: false, System.Windows.Forms.Keys.None);
                        }
                        finally
                        {
                            // Clears the flag only for the same aircraft, so a read started for a
                            // newer aircraft keeps its own flag.
                            lock (_ifly737MaxAirStairsSnapshotLock)
                            {
                                if (_ifly737MaxAirStairsSnapshotAircraft == key)
                                    _ifly737MaxAirStairsSnapshotReading = false;
                            }
                        }
                    });
                }

                // A snapshot older than 3 s gives null even though it stays cached.
                if (_ifly737MaxAirStairsSnapshot != null && now - _ifly737MaxAirStairsSnapshotReadUtc <=
                    TimeSpan.FromSeconds(3))
                    return new Ifly737MaxAirStairsDoorSnapshot
                    {
                        Installed = _ifly737MaxAirStairsSnapshot.Installed,
                        OpenFraction = _ifly737MaxAirStairsSnapshot.OpenFraction
                    };
                return null;
            }
        }

        /// <summary>
        /// Scale rises linearly from lowMultiplier at lowCount to 1 at 484 passengers, and is
        /// clamped at both ends. Example: at 250 passengers, front = 0.185 × 0.35 = 0.0648. Aft
        /// lower = 0.115 × 0.588 = 0.0676, and upper takes the remaining 0.8676. The front splits
        /// 28:120:37 over stations 6–8, and upper splits 273:257:170 over 10–12, so passenger
        /// ratios sum to 1. Cargo stays 0.58/0.40/0.02.
        /// </summary>
        private static void ConfigureIniA380StationDistribution(Program.PayloadLoadPlan plan,
            int passengerCount)
        {
            // Checks the station sets in any order, so every station below has a key in desired
            // and the lookup cannot throw.
            if (!plan.PassengerStations.Select(x => x.Index).OrderBy(x => x).SequenceEqual(
                    new[] { 6, 7, 8, 9, 10, 11, 12 }) || !plan.CargoStations.Select(x => x.Index).OrderBy(
                    x => x).SequenceEqual(new[] { 3, 4, 5 }))
                throw new InvalidOperationException(
                    "The A380 did not report its expected passenger/cargo stations (3–12).");
            double Scale(int count, int lowCount, double lowMultiplier) =>
                lowMultiplier + (1.0 - lowMultiplier) *
                    Math.Clamp((count - lowCount) / (484.0 - lowCount), 0, 1);
            double front = 0.185 * Scale(passengerCount, 250, 0.35);
            double aftLower = 0.115 * Scale(passengerCount, 200, 0.5);
            double upper = 1 - front - aftLower;
            var desired = new Dictionary<int, double>
            {
                [6] = front * 0.028 / 0.185,
                [7] = front * 0.12 / 0.185,
                [8] = front * 0.037 / 0.185,
                [9] = aftLower,
                [10] = upper * 0.273 / 0.7,
                [11] = upper * 0.257 / 0.7,
                [12] = upper * 0.17 / 0.7,
                [3] = 0.58,
                [4] = 0.40,
                [5] = 0.020
            };
            foreach (var station in plan.PassengerStations.Concat(plan.CargoStations))
                station.Ratio = desired[station.Index];
        }

        /// <summary>
        /// Polls every 200 ms for up to 10 s. It accepts only samples newer than the last one, at
        /// most 2 s old, from the same aircraft title, and finite and positive. Success requires
        /// readings within 1 kg across at least 1 s of sample time. Example: target 60000 with
        /// 60000.4 at 0.2 s and 60000.1 at 1.2 s succeeds, while 60002 resets the run. A timeout
        /// records an advisory instead of throwing.
        /// </summary>
        private static async Task<double> ConfirmIniPayloadZfwAsync(PayloadZfwPlan plan,
            CancellationToken token)
        {
            DateTime started = DateTime.UtcNow;
            DateTime nextRetry = started.AddSeconds(5);
            DateTime lastSample = started;
            DateTime matchedSince = DateTime.MinValue;
            double? observed = null;
            while ((DateTime.UtcNow - started).TotalSeconds < 10)
            {
                CheckPayloadZfwOperation(plan, token);
                var snapshot = Program.GetPayloadWeightSnapshot();
                if (snapshot.UpdatedUtc > lastSample &&
                    (DateTime.UtcNow - snapshot.UpdatedUtc).TotalSeconds <= 2 &&
                    snapshot.AircraftTitle == plan.AircraftTitle && double.IsFinite(
                        snapshot.ZeroFuelWeightKg) && snapshot.ZeroFuelWeightKg > 0)
                {
                    lastSample = snapshot.UpdatedUtc;
                    observed = snapshot.ZeroFuelWeightKg;
                    // Fresh readback held within 1 kg for a second is success.
                    if (Math.Abs(observed.Value - plan.TargetKg) <= 1.0)
                    {
                        matchedSince = matchedSince == DateTime.MinValue
                            ? snapshot.UpdatedUtc : matchedSince;
                        if ((snapshot.UpdatedUtc - matchedSince).TotalSeconds >= 1)
                        {
                            PublishPayloadZfwStatus(plan, plan.MinimumZfwKg.HasValue
                                ? "minimum_limited" : "matched", observed);
                            return observed.Value;
                        }
                    }
                    else matchedSince = DateTime.MinValue;
                }
                // Re-sends the target first at 5 s and then every 5 s, but only while no matching
                // run is in progress, so a settling value is not disturbed.
                if (DateTime.UtcNow >= nextRetry && matchedSince == DateTime.MinValue)
                {
                    CheckPayloadZfwOperation(plan, token);
                    Program.SetIniZeroFuelWeightKg(plan.TargetKg);
                    PublishPayloadZfwStatus(plan, "correcting", observed);
                    nextRetry = DateTime.UtcNow.AddSeconds(5);
                }
                // Cancellation throws here and leaves the loop without publishing a status.
                await Task.Delay(200, token);
            }
            string result = observed.HasValue
                ? $"iniBuilds ZFW did not reach {plan.TargetKg:F1} kg within 10 seconds; actual ZFW is {observed.Value:F1} kg."
                : "The iniBuilds aircraft did not provide fresh ZFW readback within 10 seconds.";
            // On timeout, the capacity ZFW is the last fresh reading, or the target when none
            // arrived, and that value is returned.
            plan.CapacityZfwKg = observed ?? plan.TargetKg;
            PublishPayloadZfwStatus(plan, "capacity_limited", observed,
                result + " Loading completed with an advisory.");
            Console.WriteLine($"[iniBuilds Payload] {result} Loading completed with an advisory.");
            return plan.CapacityZfwKg.Value;
        }

        /// <summary>
        /// A null title or marker throws inside the lambda and is reported as no match.
        /// </summary>
        private static bool IsIniBuildsFuelEventAircraftTitleMatch(string title)
        {
            try
            {
                return IniBuildsFuelEventAircraftMarkers.Any(marker =>
                    title.Contains(marker, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decided by the resolved fuel route, not by the title.
        /// </summary>
        private static bool IsIniBuildsFuelEventAircraftLoaded()
            => ResolveFuelAircraftRoute().Route == "inibuilds_setfuel";

        /// <summary>
        /// True only when the same profile's fuel route is inibuilds_setfuel and its payload route
        /// is inibuilds_a350_setzfw, after name normalisation.
        /// </summary>
        private static bool IsIniBuildsA350Loaded() =>
            NormaliseFuelAircraftRouteName(
                ResolveAircraftProfile(Program.GetAircraftIdentitySnapshot().AircraftFolder)?.Fuel?[
                    "route"]?.Value<string>()) == "inibuilds_setfuel" &&
            NormalisePayloadAircraftRouteName(
                ResolveAircraftProfile(Program.GetAircraftIdentitySnapshot().AircraftFolder)?.Payload?[
                    "route"]?.Value<string>()) == "inibuilds_a350_setzfw";

        /// <summary>
        /// Exact ordinal match; a null route gives false.
        /// </summary>
        private static bool IsIniBuildsA380CommBusRoute(string fuelRoute)
            => string.Equals(fuelRoute, "inibuilds_a380_commbus", StringComparison.Ordinal);

        /// <summary>
        /// Exact ordinal match; a null route gives false.
        /// </summary>
        private static bool IsIniBuildsA220CommBusRoute(string fuelRoute)
            => string.Equals(fuelRoute, "inibuilds_a220_commbus", StringComparison.Ordinal);

        /// <summary>
        /// Logs three readbacks at cumulative 250, 1000 and 3000 ms, without cancellation. Example:
        /// before 5000, target 8000 and observed 7990 log change=+2990.0kg and targetError=-10.0kg.
        /// Any exception is logged and never reaches the caller.
        /// </summary>
        private static async Task LogIniBuildsCommBusFuelReadbackAsync(
            string aircraftLogName, double beforeFuelKg, double targetFuelKg)
        {
            try
            {
                int elapsedMs = 0;
                foreach (int delayMs in new[] { 250, 750, 2000 })
                {
                    await Task.Delay(delayMs);
                    elapsedMs += delayMs;
                    double observedFuelKg = GetCurrentTotalFuelKg();
                    string message =
                        $"[{aircraftLogName} CommBus Debug] Fuel readback after {elapsedMs} ms: " +
                        $"before={beforeFuelKg:F1}kg, target={targetFuelKg:F1}kg, " +
                        $"observed={observedFuelKg:F1}kg, change={observedFuelKg - beforeFuelKg:+0.0;-0.0;0.0}kg, " +
                        $"targetError={observedFuelKg - targetFuelKg:+0.0;-0.0;0.0}kg, " +
                        $"tanks=[{GetFuelTankDebugSnapshot()}].";
                    Console.WriteLine(message);
                    Log.WriteLog(message);
                }
            }
            catch (Exception ex)
            {
                string message =
                    $"[{aircraftLogName} CommBus Debug] Fuel readback diagnostics failed: {ex.Message}";
                Console.WriteLine(message);
                Log.WriteLog(message);
            }
        }

        // Titles containing "A380", excluding FlyByWire.
        private static bool IsIniBuildsA380TitleMatch(string title)
        {
            // A null or blank title returns false before Contains is called on it.
            if (string.IsNullOrWhiteSpace(title)) return false;
            return title.Contains("A380", StringComparison.OrdinalIgnoreCase)
                && !title.Contains("FlyByWire", StringComparison.OrdinalIgnoreCase);
        }
    }
}
