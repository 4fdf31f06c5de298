/*
 * The web server's share of the ELDADEX 737 integration: the one FO CDU lock every CDU key
 * sequence takes, the verified zero-fuel weight the payload flow publishes for the loadsheet, the
 * queue of external equipment releases, the settled zero-payload ZFW read after LOAD LEVEL 0, the
 * safe aircraft reset through the CDU (PAYLOAD load level 0 %, FUEL 5 %), the ELDADEX preparation
 * of a GSX fuel job and its minimum refuelling time override.
 */
namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Lets one ELDADEX CDU key sequence run at a time (fuel, payload, ZFW, reset, ground
        /// equipment, GSX preparation). A count of 0 means CDU automation is active.
        /// </summary>
        private static readonly SemaphoreSlim _eldadex737FuelCduLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The ZFW the payload flow last verified, limited by capacity or failed to verify, with
        /// the operation, request and aircraft it belongs to; null when none. Written and read
        /// with Volatile.
        /// </summary>
        private static EldadexVerifiedZfw? _eldadexVerifiedZfw;

        /// <summary>
        /// The external equipment items (stairs_forward, stairs_aft, loader_forward, loader_aft)
        /// whose release is queued or running, so one item cannot be queued twice. Guarded by
        /// _eldadexExternalReleaseLock.
        /// </summary>
        private static readonly object _eldadexExternalReleaseLock = new object();
        private static readonly HashSet<string> _eldadexExternalReleasePending = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Reads L:ZFW_Lvar after the payload LOAD LEVEL 0 reset until it holds within 2 kg for
        /// 2 seconds, and returns that weight as the aircraft's zero-payload ZFW. Failed reads
        /// restart the wait; after 30 seconds without a settled weight it throws TimeoutException.
        /// </summary>
        private static async Task<double> ReadSettledEldadexZeroPayloadZfwAsync(PayloadZfwPlan plan, CancellationToken token)
        {
            DateTime started = DateTime.UtcNow;
            double? candidateKg = null;
            DateTime candidateSince = DateTime.MinValue;
            string lastReadError = "";
            while ((DateTime.UtcNow - started).TotalSeconds < 30d)
            {
                CheckPayloadZfwOperation(plan, token);
                try
                {
                    double kg = await Program.ReadEldadex737ZfwKgAsync(plan.AircraftTitle, token);
                    CheckPayloadZfwOperation(plan, token);
                    if (candidateKg.HasValue && Math.Abs(kg - candidateKg.Value) <= 2d)
                    {
                        if ((DateTime.UtcNow - candidateSince).TotalSeconds >= 2d)
                        {
                            Log.WriteLog($"[ELDADEX Payload Trace] op={plan.OperationId}: zero-payload ZFW settled at {kg:F1}kg.");
                            return kg;
                        }
                    }
                    else
                    {
                        candidateKg = kg;
                        candidateSince = DateTime.UtcNow;
                    }
                }
                catch (Exception ex) when (ex is TimeoutException || ex is InvalidOperationException)
                {
                    candidateKg = null;
                    lastReadError = ex.Message;
                }
                await Task.Delay(FenixFuelSettlePollMs, token);
            }
            throw new TimeoutException("ELDADEX L:ZFW_Lvar did not settle after the payload LOAD LEVEL 0 reset. " + lastReadError);
        }

        /// <summary>
        /// The check that opens a CDU reset, made while the FO CDU lock is held and before any key:
        /// the reset's operation must be current (waiting up to waitMilliseconds for it, 0 checks
        /// once), then the reset scope of operationId and the loaded aircraft is taken and checked
        /// (simulator connected, same aircraft, no reason that blocks a reset).
        /// </summary>
        private static void Eldadex737FuelCductrlButtonAtomic(int waitMilliseconds, Func<bool> operationCurrent, out EldadexResetScope scope, long operationId)
        {
            if (!SpinWait.SpinUntil(operationCurrent, waitMilliseconds))
                throw new OperationCanceledException("ELDADEX reset operation is no longer current.");
            scope = new EldadexResetScope { resetOperation = operationId, resetTitle = Location.title ?? "" };
            scope.EnsureResetStillValid();
        }

        /// <summary>
        /// Runs the safe reset on the FO CDU: PAYLOAD load level 0 % at LSK 3R, then FUEL 5 % at
        /// LSK 2L, each confirmed on the screen. With preserveFuelLevels only the payload load
        /// level is reset. Every step checks the token and the reset scope of operationId.
        /// </summary>
        private static void ResetEldadex737FuelCductrlToDefaultSequence(CancellationToken token, bool preserveFuelLevels, long operationId)
        {
            var scope = new EldadexResetScope { resetOperation = operationId, resetTitle = Location.title ?? "" };
            void Check()
            {
                token.ThrowIfCancellationRequested();
                scope.EnsureResetStillValid();
            }
            Check();
            if (preserveFuelLevels)
                Program.ResetEldadex737PayloadLoadLevelViaCdu(Check, operationId);
            else
                Program.ResetEldadex737PayloadAndFuelViaCdu(Check);
        }

        /// <summary>
        /// Readies the ELDADEX 737 for the GSX fuel job: while holding the FO CDU lock, its own
        /// ground services (stairs, loaders and the like) are released through the CDU so GSX can
        /// bring its equipment. Throws TimeoutException when the CDU stays busy for 120 seconds.
        /// </summary>
        private static async Task PrepareEldadex737FuelLoadFromPayloadAsync(string jobId, string aircraftTitle, CancellationToken token)
        {
            UpdateGsxFuelJob(jobId, "preparing_gsx", "Preparing ELDADEX 737 for GSX");
            if (!await _eldadex737FuelCduLock.WaitAsync(TimeSpan.FromSeconds(120), token))
                throw new TimeoutException("ELDADEX FO CDU is busy; GSX preparation was not sent.");
            try
            {
                await Program.PrepareEldadex737ForGsxViaCduAsync(aircraftTitle, token);
            }
            finally
            {
                _eldadex737FuelCduLock.Release();
            }
        }

        /// <summary>
        /// Holds GSX's minimum refuelling time at 300 seconds for the running fuel job, so the
        /// truck stays while the CDU loads the fuel; the previous value is kept for the restore.
        /// </summary>
        private static void ApplyEldadexMinimumRefuelingTimeForFuel()
        {
            _gsxFuelJobFeedbackOverrides.ForceRefuelingMinimumTime();
        }

        /// <summary>
        /// Puts GSX's minimum refuelling time back if this fuel job changed it; a second call does
        /// nothing.
        /// </summary>
        private static void RestoreEldadexMinimumRefuelingTimeForFuel(string reason)
        {
            _gsxFuelJobFeedbackOverrides.RestoreRefuelingMinimumTime(reason);
        }
    }
}
