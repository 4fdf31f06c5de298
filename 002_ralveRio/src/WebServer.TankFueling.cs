/*
 * Turns refuelling requests into tank-level or total-fuel commands and runs them either at once or
 * as a timed background fill. BuildDistributedTanksData spreads a requested total over the tanks
 * that report a capacity, following the FuelingPriority groups. Its TanksData goes to
 * ApplyUnifiedGenericFuelAsync, which calls FuelInstantly or starts ProgressiveFueling. Routes
 * that take only one total-fuel value go through ApplyUnifiedTotalTargetFuelAsync and
 * ProgressiveTotalTargetFueling, which send totals through SetAircraftTotalFuelTarget. All paths
 * share static state: each new request increments _fuelingOperationId so older background loops
 * see they are stale and stop, and they also share the cancellation token source and the uplift
 * and fueling flags, which a loop clears only while its id is still current.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Threading;
using System.Net.NetworkInformation;

namespace ralveRio
{
    partial class WebServer
    {
        /// <summary>
        /// Returns per-tank levels in kg whose sum aims at totalFuelKg, and turns a negative
        /// duration into 0. Example: the first FuelingPriority group is LEFT and RIGHT, each 5000
        /// kg and holding 2000, and CENTER is empty. Asking for 7000 is an uplift of 3000, split
        /// 3000:3000 by free space, so each wing ends at 3500 and CENTER stays 0. Asking for 3000,
        /// which is below the 4000 held, starts again from empty and gives each wing 1500.
        /// </summary>
        private static TanksData BuildDistributedTanksData(double totalFuelKg, int durationSeconds)
        {
            var data = new TanksData { duration = Math.Max(0, durationSeconds) };

            // Only tanks that report a positive capacity take part. Keys are enum names compared
            // without regard to case, so they match FuelingPriority entries and the
            // AssignFuelTankLevel switch.
            var capacities = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (Data.FuelTank tank in Enum.GetValues(typeof(Data.FuelTank)))
            {
                if (Data.FuelTanksStatus.TryGetValue(tank, out FuelStatus status))
                {
                    double capacity = Math.Max(0, status.Capacity);
                    if (capacity > 0)
                        capacities[tank.ToString()] = capacity;
                }
            }

            // Current fuel counts only those tanks, each level clamped to 0..capacity. The parse
            // always succeeds because the keys came from the enum.
            double currentTotalKg = capacities.Keys.Sum(tank =>
                Enum.TryParse(tank, out Data.FuelTank parsedTank)
                && Data.FuelTanksStatus.TryGetValue(parsedTank, out FuelStatus status)
                    ? Math.Clamp(status.Level, 0, capacities[tank])
                    : 0);

            // When the requested final is at or above the current fuel, keep existing
            // fuel where the aircraft has it and add the difference.
            // When requested final is lower than current fuel, distribute the
            // desired total across tanks.
            bool isUpliftOnly = totalFuelKg >= currentTotalKg;
            // Each tank's start point is its clamped current level for an uplift and zero
            // otherwise. Tanks that belong to no priority group keep this start value in the
            // result.
            var rawResult = capacities.Keys.ToDictionary(
                tank => tank,
                tank => isUpliftOnly
                    && Enum.TryParse(tank, out Data.FuelTank parsedTank)
                    && Data.FuelTanksStatus.TryGetValue(parsedTank, out FuelStatus status)
                        ? Math.Clamp(status.Level, 0, capacities[tank])
                        : 0,
                StringComparer.OrdinalIgnoreCase);

            // For an uplift only the difference still has to be placed; otherwise the whole
            // requested total is placed from empty tanks.
            double remaining = isUpliftOnly
                ? Math.Max(0, totalFuelKg - currentTotalKg)
                : Math.Max(0, totalFuelKg);

            // Groups are taken in order. A group is filled to capacity only if what remains covers
            // all its free space. The first group that cannot be filled takes the rest and ends
            // the loop, so later groups get nothing.
            foreach (string[] group in FuelingPriority)
            {
                string[] activeTanks = group.Where(tank => capacities.TryGetValue(tank, out double capacity) && capacity > 0).ToArray();
                if (activeTanks.Length == 0)
                    continue;

                // Free space is counted from the start levels, so for a request below current fuel
                // it equals the full capacity.
                double groupCapacity = activeTanks.Sum(tank => Math.Max(0, capacities[tank] - rawResult[tank]));
                if (remaining >= groupCapacity)
                {
                    foreach (string tank in activeTanks)
                        rawResult[tank] = capacities[tank];

                    remaining -= groupCapacity;
                    continue;
                }

                // An uplift splits the rest in proportion to each tank's free space. For example,
                // 900 kg over free spaces of 2000 and 1000 gives 600 and 300.
                if (isUpliftOnly)
                {
                    foreach (string tank in activeTanks)
                    {
                        double tankRemaining = Math.Max(0, capacities[tank] - rawResult[tank]);
                        double allocation = groupCapacity > 0
                            ? remaining * (tankRemaining / groupCapacity)
                            : 0;
                        rawResult[tank] = Math.Min(capacities[tank], rawResult[tank] + allocation);
                    }
                }
                else if (activeTanks.Length == 2)
                {
                    // A lower total is split evenly across a pair, each half capped at that tank's
                    // capacity. Any other group size puts it all in the first active tank, again
                    // capped.
                    double perTank = remaining / 2;
                    rawResult[activeTanks[0]] = Math.Min(perTank, capacities[activeTanks[0]]);
                    rawResult[activeTanks[1]] = Math.Min(perTank, capacities[activeTanks[1]]);
                }
                else
                {
                    string tank = activeTanks[0];
                    rawResult[tank] = Math.Min(remaining, capacities[tank]);
                }

                remaining = 0;
                break;
            }

            // Every tank with a capacity gets an entry in the result, including tanks left at
            // zero.
            foreach (var tank in rawResult)
                AssignFuelTankLevel(data, tank.Key, tank.Value);

            return data;
        }

        /// <summary>
        /// Writes a non-negative level into the TanksData slot named by tankName, matched without
        /// regard to case. Names outside the listed cases are ignored without error.
        /// </summary>
        private static void AssignFuelTankLevel(TanksData data, string tankName, double levelKg)
        {
            Tank tank = new Tank { Level = Math.Max(0, levelKg) };

            switch (tankName.ToUpperInvariant())
            {
                case "LEFT": data.LEFT = tank; break;
                case "RIGHT": data.RIGHT = tank; break;
                case "LEFTAUX": data.LEFTAUX = tank; break;
                case "RIGHTAUX": data.RIGHTAUX = tank; break;
                case "CENTER": data.CENTER = tank; break;
                case "CENTER2": data.CENTER2 = tank; break;
                case "CENTER3": data.CENTER3 = tank; break;
                case "EXTERNAL1": data.EXTERNAL1 = tank; break;
                case "EXTERNAL2": data.EXTERNAL2 = tank; break;
                case "LEFTTIP": data.LEFTTIP = tank; break;
                case "RIGHTTIP": data.RIGHTTIP = tank; break;
            }
        }

        /// <summary>
        /// Routes one total-fuel value to the Program setter for the route. The exact
        /// bbs_757_setfuel string is checked first, then the two CommBus route checks, and any
        /// other route falls through to SetIniFuelQuantity.
        /// </summary>
        private static void SetAircraftTotalFuelTarget(string fuelRoute, double totalFuelKg)
        {
            if (fuelRoute == "bbs_757_setfuel")
            {
                Program.SetBbs757FuelQuantity(totalFuelKg);
                return;
            }

            if (IsIniBuildsA380CommBusRoute(fuelRoute))
            {
                Program.SetIniA380FuelQuantity(totalFuelKg);
                return;
            }

            if (IsIniBuildsA220CommBusRoute(fuelRoute))
            {
                Program.SetIniA220FuelQuantity(totalFuelKg);
                return;
            }

            Program.SetIniFuelQuantity(totalFuelKg);
        }

        /// <summary>
        /// Builds a one-line level/capacity string per tank, one decimal each, for the CommBus
        /// readback logs. Any exception while reading becomes an "unavailable:" text, so logging
        /// never throws from here.
        /// </summary>
        private static string GetFuelTankDebugSnapshot()
        {
            try
            {
                return string.Join(", ", Data.FuelTanksStatus.Select(tank =>
                    $"{tank.Key}=level:{tank.Value.Level:F1}kg/capacity:{tank.Value.Capacity:F1}kg"));
            }
            catch (Exception ex)
            {
                return "unavailable: " + ex.Message;
            }
        }

        // These aircraft only take a single total-fuel target in this flow. Both
        // instant and progressive requests target that final value; progressive
        // mode writes intermediate totals each tick and finishes with the final value.
        private static async Task ApplyUnifiedTotalTargetFuelAsync(HttpListenerContext context, double finalFuelKg, double currentFuelKg,
            FuelDeliverySelection delivery, string aircraftTitle, string fuelRoute)
        {
            // The recovery guard checks this variable. The lambda captures the variable itself, so
            // reassigning it below to the new operation id makes the guard follow this request
            // rather than the one it replaced.
            long fuelRecoveryOperation = Interlocked.Read(ref _fuelingOperationId);
            using var fuelRecovery = new Program.SimOperationRecovery(CancellationToken.None,
                () => fuelRecoveryOperation == Interlocked.Read(ref _fuelingOperationId), nameof(ApplyUnifiedTotalTargetFuelAsync));

            bool isBbs757 = fuelRoute == "bbs_757_setfuel";
            bool isIniBuildsA380CommBus = IsIniBuildsA380CommBusRoute(fuelRoute);
            bool isIniBuildsA220CommBus = IsIniBuildsA220CommBusRoute(fuelRoute);
            // These labels are used only in the JSON reply and the logs; they do not change what
            // is sent.
            string eventName = isBbs757
                ? "bbs757TotalFuelLvar"
                : isIniBuildsA380CommBus
                    ? "iniBuildsA380CommBusRefuelEvent"
                    : isIniBuildsA220CommBus
                        ? "iniBuildsA220CommBusFuelEvent"
                        : "iniBuildsSetFuelEvent";
            string eventValue = isBbs757
                ? "BBS_LANRONOR_SET_TOTAL_FUEL_LBS"
                : isIniBuildsA380CommBus ? "RefuelEvent" : isIniBuildsA220CommBus ? "FuelEvent" : "INIB.SET_FUEL";
            string eventTransport = isBbs757 ? "SimConnect LVAR" : isIniBuildsA380CommBus || isIniBuildsA220CommBus ? "CommBus" : "SimConnect client event";
            string aircraftLogName = isBbs757 ? "BlueBird 757" : isIniBuildsA380CommBus ? "iniBuilds A380" : isIniBuildsA220CommBus ? "iniBuilds/Synaptic A220" : "iniBuilds";

            // A zero or negative duration means instant. Any running progressive fill is cancelled
            // and a new operation id is taken so its loop sees it is stale. The final total is
            // then set once and the reply is written.
            if (delivery.DurationSeconds <= 0)
            {
                _fuelingCancellationTokenSource?.Cancel();
                fuelRecoveryOperation = Interlocked.Increment(ref _fuelingOperationId);

                BeginFuelingStatusOperation(currentFuelKg, finalFuelKg,
                    isBbs757 ? "BlueBird 757 instant fuel" : isIniBuildsA380CommBus ? "iniBuilds A380 instant fuel" : isIniBuildsA220CommBus ? "iniBuilds/Synaptic A220 instant fuel" : "iniBuilds instant fuel");

                SetAircraftTotalFuelTarget(fuelRoute, finalFuelKg);
                if (isIniBuildsA380CommBus || isIniBuildsA220CommBus)
                    LogIniBuildsCommBusFuelReadbackAsync(aircraftLogName, currentFuelKg, finalFuelKg);
                NoteFuelCommandsCompleted();
                // Uplift is never negative: a request below current fuel records 0.
                _lastFuelUpliftKg = Math.Max(0, finalFuelKg - currentFuelKg);
                _currentFuelUpliftKg = 0.0;
                _isFueling = false;

                // The CommBus payload rounds the total to a whole kg away from zero, so 12345.5
                // becomes 12346.
                await WriteJsonResponse(context, new
                {
                    success = true,
                    aircraftTitle = aircraftTitle,
                    strategy = eventName,
                    transport = eventTransport,
                    eventName = eventValue,
                    commBusPayload = isIniBuildsA380CommBus ? new { EventName = 0, FuelAmount = (int)Math.Round(finalFuelKg, 0, MidpointRounding.AwayFromZero) } : isIniBuildsA220CommBus ? (object)new { fuelAmountInKg = (int)Math.Round(finalFuelKg, 0, MidpointRounding.AwayFromZero) } : null,
                    method = delivery.Method,
                    methodNumber = delivery.MethodNumber,
                    mode = "instant",
                    durationSeconds = 0,
                    currentFuelKg = Math.Round(currentFuelKg, 1),
                    requestedTotalKg = Math.Round(finalFuelKg, 1),
                    appliedTotalKg = Math.Round(finalFuelKg, 1),
                    targetFuelKg = Math.Round(finalFuelKg, 1),
                    estimatedUpliftKg = Math.Round(Math.Max(0, finalFuelKg - currentFuelKg), 1)
                });

                return;
            }

            // On the progressive path the old token is cancelled before a fresh source replaces
            // it. The id is also incremented, so both cancellation and the id check stop any
            // earlier loop.
            _fuelingCancellationTokenSource?.Cancel();
            _fuelingCancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = _fuelingCancellationTokenSource.Token;

            fuelRecoveryOperation = Interlocked.Increment(ref _fuelingOperationId);
            long operationId = fuelRecoveryOperation;

            BeginFuelingStatusOperation(currentFuelKg, finalFuelKg,
                isBbs757 ? "BlueBird 757 progressive fuel" : isIniBuildsA380CommBus ? "iniBuilds A380 progressive fuel" : isIniBuildsA220CommBus ? "iniBuilds/Synaptic A220 progressive fuel" : "iniBuilds progressive fuel");

            // The fill runs in the background and is not awaited. The reply goes out at once, and
            // its appliedTotalKg is the target, not a value already reached.
            _currentFuelingTask = ProgressiveTotalTargetFueling(currentFuelKg, finalFuelKg, delivery.DurationSeconds, token, operationId, fuelRoute);

            await WriteJsonResponse(context, new
            {
                success = true,
                aircraftTitle = aircraftTitle,
                strategy = eventName,
                transport = eventTransport,
                eventName = eventValue,
                commBusPayloadShape = isIniBuildsA380CommBus ? new { EventName = 0, FuelAmount = "<total kg at this step>" } : isIniBuildsA220CommBus ? (object)new { fuelAmountInKg = "<total kg at this step>" } : null,
                method = delivery.Method,
                methodNumber = delivery.MethodNumber,
                mode = "progressive",
                durationSeconds = delivery.DurationSeconds,
                currentFuelKg = Math.Round(currentFuelKg, 1),
                requestedTotalKg = Math.Round(finalFuelKg, 1),
                appliedTotalKg = Math.Round(finalFuelKg, 1),
                targetFuelKg = Math.Round(finalFuelKg, 1),
                estimatedUpliftKg = Math.Round(Math.Max(0, finalFuelKg - currentFuelKg), 1)
            });
        }

        /// <summary>
        /// Moves the total linearly from startFuelKg to finalFuelKg in max(1, durationSeconds)
        /// steps, each rounded to a whole kg. Example: going from 1000 to 3000 kg over 4 s sends
        /// 1500, 2000, 2500 and 3000. Each step's pace comes from its delays, so wall time follows
        /// those waits rather than durationSeconds exactly. A lower final value also works, and
        /// then the recorded uplift stays 0.
        /// </summary>
        private static async Task ProgressiveTotalTargetFueling(
            double startFuelKg,
            double finalFuelKg,
            int durationSeconds,
            CancellationToken token,
            long operationId,
            string fuelRoute)
        {
            using var simRecovery = new Program.SimOperationRecovery(token, () => operationId == Interlocked.Read(ref _fuelingOperationId), nameof(ProgressiveTotalTargetFueling));
            bool isBbs757 = fuelRoute == "bbs_757_setfuel";
            bool isIniBuildsA380CommBus = IsIniBuildsA380CommBusRoute(fuelRoute);
            bool isIniBuildsA220CommBus = IsIniBuildsA220CommBusRoute(fuelRoute);
            string aircraftLogName = isBbs757 ? "BlueBird 757" : isIniBuildsA380CommBus ? "iniBuilds A380" : isIniBuildsA220CommBus ? "iniBuilds/Synaptic A220" : "iniBuilds";
            string eventName = isBbs757 ? "BBS_LANRONOR_SET_TOTAL_FUEL_LBS" : isIniBuildsA380CommBus ? "RefuelEvent CommBus" : isIniBuildsA220CommBus ? "FuelEvent CommBus" : "INIB.SET_FUEL";

            try
            {
                int ticks = Math.Max(1, durationSeconds);
                double deltaKg = finalFuelKg - startFuelKg;

                Console.WriteLine($"[{aircraftLogName} Fueling] Started progressive {eventName} total-fuel set. " +
                                  $"Start={startFuelKg:F1} kg, Final={finalFuelKg:F1} kg, Duration={ticks}s");

                for (int tick = 1; tick <= ticks; tick++)
                {
                    // Each step first passes the recovery checkpoint and then stops on
                    // cancellation, which is caught below. It returns quietly if a newer request
                    // now owns the operation id.
                    await Program.SimOperationRecovery.CheckpointAsync();
                    token.ThrowIfCancellationRequested();

                    if (operationId != Interlocked.Read(ref _fuelingOperationId))
                    {
                        Console.WriteLine("[" + aircraftLogName + " Fueling] Progressive stopped because a newer fuel operation started.");
                        return;
                    }

                    double percent = (double)tick / ticks;
                    double thisTickFinalKg = startFuelKg + (deltaKg * percent);
                    thisTickFinalKg = Math.Round(thisTickFinalKg, 0, MidpointRounding.AwayFromZero);

                    SetAircraftTotalFuelTarget(fuelRoute, thisTickFinalKg);

                    // CommBus routes wait FenixFuelSettlePollMs, then read the fuel back and log
                    // the gap between the observed value and that step's target.
                    if (isIniBuildsA380CommBus || isIniBuildsA220CommBus)
                    {
                        await Task.Delay(FenixFuelSettlePollMs, token);
                        double observedKg = GetCurrentTotalFuelKg();
                        string settleLog =
                            $"[{aircraftLogName} CommBus Debug] Progressive tick {tick}/{ticks} readback: " +
                            $"start={startFuelKg:F1}kg, target={thisTickFinalKg:F1}kg, observed={observedKg:F1}kg, " +
                            $"targetError={observedKg - thisTickFinalKg:+0.0;-0.0;0.0}kg, " +
                            $"tanks=[{GetFuelTankDebugSnapshot()}].";
                        Console.WriteLine(settleLog);
                        Log.WriteLog(settleLog);
                    }

                    // Progress is published only while this loop still owns the operation, so a
                    // stale loop cannot overwrite a newer loop's meter.
                    if (operationId == Interlocked.Read(ref _fuelingOperationId))
                        _currentFuelUpliftKg = Math.Max(0, thisTickFinalKg - startFuelKg);

                    Console.WriteLine($"[{aircraftLogName} Fueling] Tick {tick}/{ticks}: " +
                                      $"total fuel target {thisTickFinalKg:F0}/{finalFuelKg:F1} kg via {eventName}");

                    // The token also interrupts this wait, so a new request stops the loop
                    // promptly.
                    await Task.Delay(isIniBuildsA380CommBus || isIniBuildsA220CommBus ? 750 : 1000, token);
                }

                token.ThrowIfCancellationRequested();

                if (operationId != Interlocked.Read(ref _fuelingOperationId))
                    return;

                // The exact final value is sent once more after the loop, unrounded, so rounding
                // in the last step cannot leave the total a fraction off.
                SetAircraftTotalFuelTarget(fuelRoute, finalFuelKg);
                if (isIniBuildsA380CommBus || isIniBuildsA220CommBus)
                    LogIniBuildsCommBusFuelReadbackAsync(aircraftLogName, startFuelKg, finalFuelKg);

                if (operationId == Interlocked.Read(ref _fuelingOperationId))
                {
                    NoteFuelCommandsCompleted();
                    _lastFuelUpliftKg = Math.Max(0, finalFuelKg - startFuelKg);
                    _currentFuelUpliftKg = 0.0;
                }

                Console.WriteLine($"[{aircraftLogName} Fueling] Complete. Final fuel set to {finalFuelKg:F1} kg via {eventName}.");
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[" + aircraftLogName + " Fueling] Cancelled.");
            }
            catch (Exception ex)
            {
                // Any other failure is only logged, and the finally block still runs.
                Console.WriteLine("[" + aircraftLogName + " Fueling] Failed: " + ex.Message);
            }
            finally
            {
                // Only the owner of the current id clears these flags, so a superseded loop leaves
                // the newer operation's state alone.
                if (operationId == Interlocked.Read(ref _fuelingOperationId))
                {
                    _isFueling = false;
                    _currentFuelingTask = null;
                }
            }
        }

        // Dispatches a tank-level fuel request to the instant or the progressive path.
        private static async Task ApplyUnifiedGenericFuelAsync(TanksData tanksData, FuelDeliverySelection delivery,
            double currentFuelKg, double orderedFuelKg)
        {
            // As on the total-target path, the guard follows this variable, which is reassigned to
            // the new id below.
            long fuelRecoveryOperation = Interlocked.Read(ref _fuelingOperationId);
            using var fuelRecovery = new Program.SimOperationRecovery(CancellationToken.None,
                () => fuelRecoveryOperation == Interlocked.Read(ref _fuelingOperationId), nameof(ApplyUnifiedGenericFuelAsync));

            // The instant path runs FuelInstantly synchronously. It cancels the old source and
            // takes a new id, which stops an earlier progressive loop at its next check, but it
            // creates no new token source.
            if (delivery.DurationSeconds <= 0)
            {
                _fuelingCancellationTokenSource?.Cancel();
                fuelRecoveryOperation = Interlocked.Increment(ref _fuelingOperationId);

                // Keep the requested/delivered/remaining meter scoped to this
                // exact instant pump command.
                BeginFuelingStatusOperation(currentFuelKg, orderedFuelKg, "generic instant fuel");

                FuelInstantly(tanksData);
                _isFueling = false;
                return;
            }

            _fuelingCancellationTokenSource?.Cancel();
            _fuelingCancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = _fuelingCancellationTokenSource.Token;

            fuelRecoveryOperation = Interlocked.Increment(ref _fuelingOperationId);
            long operationId = fuelRecoveryOperation;

            BeginFuelingStatusOperation(currentFuelKg, orderedFuelKg, "generic progressive fuel");

            // ProgressiveFueling runs unawaited and paces itself from tanksData.duration, not from
            // delivery.DurationSeconds. The completed task is awaited only so the method can stay
            // async.
            _currentFuelingTask = ProgressiveFueling(tanksData, token, operationId);

            await Task.CompletedTask;
        }

        /// <summary>
        /// Sums all reported tank levels, counting negatives as 0. Any exception while reading
        /// gives 0.
        /// </summary>
        private static double GetCurrentTotalFuelKg()
        {
            try
            {
                return Data.FuelTanksStatus.Values.Sum(t => Math.Max(0, t.Level));
            }
            catch
            {
                return 0.0;
            }
        }


        /// <summary>
        /// Capacities are summed the same way. A result of 0 means no known capacity, and
        /// ProgressiveFueling then skips its full-capacity stop.
        /// </summary>
        private static double GetKnownTotalFuelCapacityKg()
        {
            try
            {
                return Data.FuelTanksStatus.Values.Sum(t => Math.Max(0, t.Capacity));
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Copies the tanks from GetTankMap with each level made non-negative and capped at the sim
        /// capacity, so a 6000 kg request on a 5000 kg tank gives 5000. A tank whose name does not
        /// parse, that has no status, or that reports zero capacity keeps its level uncapped.
        /// </summary>
        private static Dictionary<string, Tank> GetCapacityClampedTankMap(TanksData data)
        {
            return GetTankMap(data).ToDictionary(
                kv => kv.Key,
                kv =>
                {
                    double level = Math.Max(0, kv.Value.Level);
                    if (Enum.TryParse<Data.FuelTank>(kv.Key, out var tank)
                        && Data.FuelTanksStatus.TryGetValue(tank, out var status)
                        && status.Capacity > 0)
                    {
                        level = Math.Min(level, status.Capacity);
                    }

                    return new Tank { Level = level };
                });
        }

        /// <summary>
        /// When IsFbwA380xLoaded is false, the capacity-capped levels are summed. When it is true,
        /// the raw levels are summed and null tank entries count as 0. Any exception gives 0.
        /// </summary>
        private static double GetRequestedFinalFuelKg(TanksData data)
        {
            try
            {
                if (!IsFbwA380xLoaded())
                {
                    var capacityClamped = GetCapacityClampedTankMap(data);
                    return capacityClamped.Sum(kv => Math.Max(0, kv.Value.Level));
                }

                var allTanks = GetTankMap(data);
                return allTanks.Sum(kv => kv.Value != null ? Math.Max(0, kv.Value.Level) : 0);
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Divides by 0.8 and then by 3.78541, so 800 kg gives 1000 and then about 264.17. Zero or
        /// negative input returns 0.
        /// </summary>
        private static double KgToUsGallonsForResponse(double kg)
        {
            if (kg <= 0)
                return 0.0;

            return kg / 0.8 / 3.78541;
        }

        /// <summary>
        /// Sends every requested tank level in one pass. Enum.Parse throws for a key that is not a
        /// Data.FuelTank name.
        /// </summary>
        private static void FuelInstantly(TanksData data)
        {
            long recoveryOperation = Interlocked.Read(ref _fuelingOperationId);
            using var recovery = new Program.SimOperationRecovery(CancellationToken.None,
                () => recoveryOperation == Interlocked.Read(ref _fuelingOperationId), "Instant tank fuel");

            Dictionary<string, Tank> tankMap = GetCapacityClampedTankMap(data);

            // A meter is begun here only when both _fuelMeterStartKg and _fuelMeterOrderedKg are
            // zero or below.
            if (_fuelMeterStartKg <= 0 && _fuelMeterOrderedKg <= 0)
                BeginFuelingStatusOperation(GetCurrentTotalFuelKg(), GetRequestedFinalFuelKg(data), "instant tank fuel");

            double totalUpliftKg = 0.0;

            foreach (var kv in tankMap)
            {
                Data.FuelTank tank = Enum.Parse<Data.FuelTank>(kv.Key);

                double requestedFinalLevel = kv.Value.Level;
                double previousLevel = Data.FuelTanksStatus[tank].Level;
                double capacity = Data.FuelTanksStatus[tank].Capacity;
                double levelToSet = Math.Min(requestedFinalLevel, capacity);
                // Only increases count toward uplift. With 2000 kg held on a 5000 kg tank, asking
                // for 3500 adds 1500. Asking for 1000 still sends 1000 but adds 0.
                double delta = Math.Max(0, levelToSet - previousLevel);

                totalUpliftKg += delta;

                Data.FuelTanksStatus[tank].SendTankLevel(levelToSet, tank);
            }

            NoteFuelCommandsCompleted();

            _lastFuelUpliftKg = totalUpliftKg;
            _currentFuelUpliftKg = 0.0;

            Console.WriteLine($"[FuelInstantly] Uplifted {totalUpliftKg:F1} kg");
        }

        /// <summary>
        /// Fills the requested tanks one FuelingPriority group at a time over data.duration
        /// seconds. Each second it sends a rising level to each tank and checks the total readback,
        /// then ends with one exact set of every requested level. Only increases are paced; tanks
        /// being lowered are set only in that final pass.
        /// </summary>
        private static async Task ProgressiveFueling(TanksData data, CancellationToken token, long operationId)
        {
            var simRecovery = new Program.SimOperationRecovery(token, () => operationId == Interlocked.Read(ref _fuelingOperationId), nameof(ProgressiveFueling));
            try
            {
                _currentFuelUpliftKg = 0.0;

                var progress = new Dictionary<string, double>();
                int totalDurationSec = data.duration;
                Console.WriteLine($"[Fueling] Started progressive fueling for {totalDurationSec}s.");

                var tankMap = GetCapacityClampedTankMap(data);
                var groups = FuelingPriority;

                double startFuelKg = GetCurrentTotalFuelKg();
                double currentActiveTankKg = tankMap.Sum(kv =>
                    Enum.TryParse<Data.FuelTank>(kv.Key, out var parsedTank)
                    && Data.FuelTanksStatus.TryGetValue(parsedTank, out var currentStatus)
                        ? Math.Max(0, currentStatus.Level)
                        : 0.0);
                // Fuel in tanks outside the request stays part of the target. Example: 6000 kg is
                // aboard, 4000 of it in requested tanks, and the requested levels sum to 7000.
                // Then 2000 stays outside and the target is 9000.
                double nonSimulatedCurrentFuelKg = Math.Max(0, startFuelKg - currentActiveTankKg);
                double targetTotalFuelKg = nonSimulatedCurrentFuelKg + tankMap.Sum(kv => Math.Max(0, kv.Value.Level));
                double knownCapacityKg = GetKnownTotalFuelCapacityKg();
                double lastReadbackFuelKg = startFuelKg;
                int stalledTicks = 0;
                bool stoppedEarly = false;

                // The total to add counts only increases, and only in tanks named in a priority
                // group. Each group's share of the duration is taken from it.
                double totalToAdd = groups
                    .SelectMany(group => group)
                    .Where(tankName => tankMap.ContainsKey(tankName))
                    .Sum(tankName =>
                    {
                        Data.FuelTank tank = Enum.Parse<Data.FuelTank>(tankName);
                        return Math.Max(0, tankMap[tankName].Level - Data.FuelTanksStatus[tank].Level);
                    });

                // With nothing to add, every requested level is sent once and the method ends here,
                // so a request that only lowers tanks still takes effect.
                if (totalToAdd == 0)
                {
                    Console.WriteLine("[Fueling] Nothing to add.");
                    if (operationId == Interlocked.Read(ref _fuelingOperationId))
                    {
                        foreach (var kvp in tankMap)
                        {
                            Data.FuelTank tank = Enum.Parse<Data.FuelTank>(kvp.Key);
                            Data.FuelTanksStatus[tank].SendTankLevel(kvp.Value.Level, tank);
                        }
                        _currentFuelUpliftKg = 0.0;
                        _lastFuelUpliftKg = 0.0;
                        _isFueling = false;
                        _currentFuelingTask = null;
                        ClearFuelingMeterStart();
                    }
                    return;
                }

                foreach (string[] group in groups)
                {
                    await Program.SimOperationRecovery.CheckpointAsync();
                    if (token.IsCancellationRequested)
                    {
                        Console.WriteLine("[Fueling] Cancelled before group processing.");
                        return;
                    }

                    string[] activeTanks = group.Where(t => tankMap.ContainsKey(t)).ToArray();
                    Console.WriteLine($"Active Tanks: {string.Join(", ", activeTanks)}");
                    if (activeTanks.Length == 0)
                        continue;

                    double groupToAdd = activeTanks.Sum(tankName =>
                    {
                        Data.FuelTank tank = Enum.Parse<Data.FuelTank>(tankName);
                        return Math.Max(0, tankMap[tankName].Level - Data.FuelTanksStatus[tank].Level);
                    });

                    if (groupToAdd <= 0)
                        continue;

                    // Each group gets time in proportion to its share, rounded to whole seconds
                    // with at least one step. Example: with 60 s and 3000 kg in all, a two-tank
                    // group adding 1000 kg gets 20 steps at 50 kg/s, or 25 kg per tank per step.
                    double groupDurationSeconds = totalDurationSec * (groupToAdd / totalToAdd);
                    double seconds = Math.Max(1, Math.Round(groupDurationSeconds));
                    double intervalMs = 1000.0;
                    double kgPerSecond = groupToAdd / seconds;
                    double perTankPerSecond = kgPerSecond / activeTanks.Length;

                    for (int s = 0; s < seconds; s++)
                    {
                        await Program.SimOperationRecovery.CheckpointAsync();
                        if (token.IsCancellationRequested)
                            return;

                        bool sentFuelCommandThisTick = false;

                        foreach (string tankId in activeTanks)
                        {
                            await Program.SimOperationRecovery.CheckpointAsync();
                            Data.FuelTank tank = Enum.Parse<Data.FuelTank>(tankId);
                            double target = tankMap[tankId].Level;

                            // progress holds the last level sent, seeded from the sim on first
                            // use, so each step builds on the command rather than on a readback
                            // that may lag.
                            if (!progress.ContainsKey(tankId))
                                progress[tankId] = Data.FuelTanksStatus[tank].Level;

                            double current = progress[tankId];
                            double remaining = target - current;

                            if (remaining <= 0)
                                continue;

                            // A tank stops at its own target, while the other tanks in the group
                            // keep their per-tank rate.
                            double newValue = current + perTankPerSecond;
                            if (newValue > target)
                                newValue = target;

                            if (newValue - current <= 0)
                                continue;

                            // Send only actual tank increments instead of resending the same
                            // fixed target every tick.
                            progress[tankId] = newValue;
                            Data.FuelTanksStatus[tank].SendTankLevel(newValue, tank);
                            sentFuelCommandThisTick = true;

                            Console.WriteLine($"[Fueling] Tick {s + 1}/{seconds} - {tankId}: {newValue:F1} kg");
                        }

                        await Task.Delay((int)intervalMs, token);

                        // After each one-second wait a newer operation ends this loop. Otherwise
                        // the rise since the start is read back and passed to
                        // ReportCurrentFuelUpliftMonotonic.
                        if (operationId != Interlocked.Read(ref _fuelingOperationId))
                            return;

                        double currentTotalKg = GetCurrentTotalFuelKg();
                        ReportCurrentFuelUpliftMonotonic(currentTotalKg - startFuelKg, operationId);

                        // Stop early on either the requested target or physical tank capacity.
                        bool reachedRequestedTarget = currentTotalKg >= targetTotalFuelKg - 5.0;
                        // Coming within 5 kg counts as reached, both for the target total and for
                        // the known total capacity. A capacity of 0 disables the capacity check.
                        bool reachedFullCapacity = knownCapacityKg > 0 && currentTotalKg >= knownCapacityKg - 5.0;

                        if (reachedRequestedTarget || reachedFullCapacity)
                        {
                            Console.WriteLine($"[Fueling] Progressive target/full capacity reached. " +
                                              $"readback={currentTotalKg:F1}kg target={targetTotalFuelKg:F1}kg capacity={knownCapacityKg:F1}kg");
                            stoppedEarly = true;
                            break;
                        }

                        // When the sim reports an intermediate value, only track it;
                        // the next tick continues toward the target.
                        if (sentFuelCommandThisTick)
                        {
                            // A readback counts as progress only if it rose more than 1 kg above
                            // the last confirmed value. Otherwise stalled steps are counted and
                            // logged at the 3rd and every 10th, but commands keep going.
                            if (currentTotalKg > lastReadbackFuelKg + 1.0)
                            {
                                stalledTicks = 0;
                                lastReadbackFuelKg = currentTotalKg;
                            }
                            else
                            {
                                stalledTicks++;
                                if (stalledTicks == 3 || stalledTicks % 10 == 0)
                                {
                                    Console.WriteLine($"[Fueling] Fuel readback has not increased for {stalledTicks}s; " +
                                                      $"continuing progressive commands. readback={currentTotalKg:F1}kg " +
                                                      $"lastConfirmed={lastReadbackFuelKg:F1}kg target={targetTotalFuelKg:F1}kg");
                                }
                            }
                        }
                    }

                    if (stoppedEarly)
                        break;
                }

                // After a 2-second pause, a newer operation or a cancellation skips the final set.
                await Task.Delay(2000, token);

                if (operationId != Interlocked.Read(ref _fuelingOperationId) || token.IsCancellationRequested)
                    return;

                // Do one final safety set at the actual target.
                foreach (var kvp in tankMap)
                {
                    await Program.SimOperationRecovery.CheckpointAsync();
                    Data.FuelTank tank = Enum.Parse<Data.FuelTank>(kvp.Key);
                    // Every requested tank gets its capped level here, including tanks outside the
                    // priority groups and tanks being lowered.
                    Data.FuelTanksStatus[tank].SendTankLevel(kvp.Value.Level, tank);
                    Console.WriteLine($"[Fueling] Final safety set for {kvp.Key}: {kvp.Value.Level:F1} kg");
                }

                if (operationId == Interlocked.Read(ref _fuelingOperationId))
                {
                    double finalTotalKg = GetCurrentTotalFuelKg();
                    NoteFuelCommandsCompleted();
                    // Never report less than the uplift measured from the readback.
                    _lastFuelUpliftKg = Math.Max(_currentFuelUpliftKg, Math.Max(0, finalTotalKg - startFuelKg));
                    _currentFuelUpliftKg = 0.0;

                    _isFueling = false;
                    _currentFuelingTask = null;
                }

                Console.WriteLine("[Fueling] Complete.");
            }
            finally
            {
                // The guard is disposed on every exit path, including the early returns inside the
                // loops.
                simRecovery?.Dispose();
            }
        }
    }
}
