/*
 * Shared state of the web server's TFDi MD-11 handling (WebServer.TfdiMd11Progressive,
 * .TfdiMd11Fueling, .ManualDoors, .LoadingStatus, .TfdiMd11Weights and
 * WebServer.FuelingBookkeeping): the progressive READY gate and the target it retains while READY
 * is missing, the FINAL settle record and the expected final ZFW, the fuel readback window of the
 * fuel meter, the door cache of GetCachedTfdiMd11DoorFractions, the three-counter check that tells
 * a combined fuel and payload order it is still current, and the last step of an instant order,
 * which waits for the simulator's own fuel and ZFW to reach the targets before the FINAL loadsheet
 * is judged. The fuel route tells FINAL whether it has to wait for EFB-pinned weights at all.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Serialises READY waits, retained-target replays and order resets of the progressive
        /// MD-11 path; _tfdiMd11PendingApply is read and replaced only while it is held.
        /// </summary>
        private static readonly SemaphoreSlim _tfdiMd11ProgressiveReadyGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The targets of the last MD-11 write still waiting for the simulator's response or for
        /// READY; null when nothing is pending.
        /// </summary>
        private static TfdiMd11PendingApply _tfdiMd11PendingApply;

        /// <summary>
        /// The FINAL settle record IsTfdiMd11FinalAircraftWeightSettled keeps per request and
        /// aircraft, guarded by _tfdiMd11FinalSettleLock.
        /// </summary>
        private static readonly object _tfdiMd11FinalSettleLock = new object();
        private static TfdiMd11FinalSettle _tfdiMd11FinalSettle;

        /// <summary>
        /// The ZFW FINAL expects for the current request, replaced as a whole through Volatile.
        /// </summary>
        private static TfdiMd11ExpectedFinalZfw _tfdiMd11ExpectedFinalZfw;

        /// <summary>
        /// Opened by BeginFuelingStatusOperation on the MD-11 route; only EFB fuel readbacks
        /// verified after its start count toward the fuel meter. Replaced through Volatile.
        /// </summary>
        private static TfdiMd11FuelReadbackWindow _tfdiMd11FuelReadbackWindow;

        /// <summary>
        /// The door cache of GetCachedTfdiMd11DoorFractions, guarded by _tfdiDoorSnapshotLock.
        /// </summary>
        private static readonly object _tfdiDoorSnapshotLock = new object();
        private static string _tfdiDoorSnapshotAircraft;
        private static Dictionary<string, double?> _tfdiDoorSnapshotFractions;
        private static DateTime _tfdiDoorSnapshotReadUtc = DateTime.MinValue;
        private static DateTime _tfdiDoorSnapshotAttemptUtc = DateTime.MinValue;
        private static bool _tfdiDoorSnapshotReading;
        private static DateTime _tfdiDoorLastErrorLogUtc = DateTime.MinValue;

        /// <summary>
        /// True while the fuel order, the payload loading order and the request's weight operation
        /// are all still the newest; any later order moves one of the three counters.
        /// </summary>
        private static bool SameProgressiveOrder(long fuelOperationId, long payloadOperationId, ProgressivePayloadRequest request)
        {
            return fuelOperationId == Interlocked.Read(ref _fuelingOperationId)
                && payloadOperationId == Interlocked.Read(ref _payloadLoadingOperationId)
                && request.WeightOperationId == Interlocked.Read(ref _payloadWeightOperationId);
        }

        /// <summary>
        /// Last step of an instant MD-11 order: waits up to 10 seconds for a fresh weight sample
        /// whose fuel and ZFW are both near the targets (1 %, at least 1 kg), logs what the
        /// simulator reached, and lets the FINAL loadsheet logic evaluate. fuelOperationId ties the
        /// wait to a fuel order; long.MaxValue means the fuel commands are already complete and
        /// only the payload plan's operation has to stay current.
        /// </summary>
        private static async Task PublishTfdiMd11TanksAndPayloadConfirmationAsync(
            PayloadZfwPlan plan,
            long fuelOperationId,
            double finalFuelKg,
            CancellationToken token)
        {
            var startedUtc = DateTime.UtcNow;
            Program.PayloadWeightSnapshot sample = Program.GetPayloadWeightSnapshot();
            bool reached = false;
            while ((DateTime.UtcNow - startedUtc).TotalSeconds < 10)
            {
                CheckPayloadZfwOperation(plan, token);
                if (fuelOperationId != long.MaxValue && fuelOperationId != Interlocked.Read(ref _fuelingOperationId))
                    return;
                sample = Program.GetPayloadWeightSnapshot();
                if (IsFreshTfdiMd11WeightSample(sample, plan.AircraftTitle, DateTime.UtcNow)
                    && TfdiActualNearTarget(sample.FuelOnBoardKg, finalFuelKg)
                    && TfdiActualNearTarget(sample.ZeroFuelWeightKg, plan.TargetKg))
                {
                    reached = true;
                    break;
                }
                await Task.Delay(250, token).ConfigureAwait(false);
            }

            CheckPayloadZfwOperation(plan, token);
            Console.WriteLine(reached
                ? $"[TFDi MD-11 Instant] Aircraft confirms tanks and payload: FOB={sample.FuelOnBoardKg:F1}/{finalFuelKg:F1}kg, ZFW={sample.ZeroFuelWeightKg:F1}/{plan.TargetKg:F1}kg."
                : $"[TFDi MD-11 Instant] Tanks and payload not confirmed within 10s: FOB={sample.FuelOnBoardKg:F1}/{finalFuelKg:F1}kg, ZFW={sample.ZeroFuelWeightKg:F1}/{plan.TargetKg:F1}kg; FINAL checks the real weights.");
            EvaluateFinalLoadsheetStateAndMaybeIssue();
        }

        private sealed partial class FuelAircraftRouteMatch
        {
            /// <summary>
            /// True on the TFDi MD-11 fuel route, whose fuel and ZFW are pinned by the EFB's target
            /// L:vars, so FINAL waits until the aircraft's real weights have settled on them.
            /// </summary>
            public bool RequiresEfbPinnedLvars => Route == "tfdi_md11";
        }
    }
}
