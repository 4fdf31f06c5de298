/*
 * Runs two background follow-ups for a tracked ground-service job: closing the doors and
 * retracting passenger equipment after boarding, and driving the service menu to finish refuelling
 * at once. Both methods treat the lock-guarded _gsxFuelJob, matched by jobId, as the shared source
 * of truth. They re-check that the job is still current after every wait, so a job that is
 * replaced or deactivated stops its older follow-up quietly. The refuelling path then polls the
 * service state until fuelling is confirmed, fails or times out.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        private static async Task RunBoardingFollowUpAsync(string jobId, CancellationToken token)
        {
            await Program.SimOperationRecovery.CheckpointAsync();
            string trackedAircraft;
            lock (_gsxFuelJobLock)
            {
                // Setting BoardingDoorsClosed inside the lock before any door work claims the
                // follow-up, so a second call for the same job returns here instead of closing the
                // doors twice.
                if (_gsxFuelJob?.JobId != jobId || !_gsxFuelJob.Active || _gsxFuelJob.BoardingDoorsClosed) return;
                _gsxFuelJob.BoardingDoorsClosed = true;
                trackedAircraft = _gsxFuelJob.FuelTrackerAircraftTitle;
            }

            Console.WriteLine($"[GSX Boarding] Waiting {GsxCompletionDoorClosureDelaySeconds} seconds before closing aircraft doors after GSX completion.");
            // A cancelled token ends the wait by throwing, so nothing after it runs for a
            // cancelled job.
            await Task.Delay(TimeSpan.FromSeconds(15), token);
            await Program.SimOperationRecovery.CheckpointAsync();
            token.ThrowIfCancellationRequested();

            // After the delay, the job must still be the same active one that was claimed above;
            // otherwise it was replaced or stopped while this method waited.
            lock (_gsxFuelJobLock)
                if (_gsxFuelJob?.JobId != jobId || !_gsxFuelJob.Active || !_gsxFuelJob.BoardingDoorsClosed)
                    return;

            // Doors are only touched if the simulator is still connected, the aircraft is on the
            // ground, and it is the same aircraft recorded when the job was claimed.
            if (!Location.Connected || !Location.OnGround || Location.title != trackedAircraft)
                return;

            await CloseAllMappedAircraftDoorsAsync(trackedAircraft, "Boarding", token, independentOfGsxDoorSession: false);

            var state = JObject.FromObject(Program.GetGsxRemoteV2State());
            string boardingState = NormaliseGsxFuelText(GetGsxFuelJobBoardingService(state)?["state"]?.Value<string>());
            // Equipment is retracted only once the boarding service itself reports "completed";
            // any other state leaves it attached and only logs.
            if (boardingState == "completed")
                await RetractGsxPassengerEquipmentAsync(jobId, trackedAircraft, "GSX Boarding", token, requireFinalLoadsheet: false);
            else
                Console.WriteLine($"[GSX Boarding] Access equipment left in place (GSX Boarding={boardingState}); final loadsheet provides fallback.");
        }

        private static async Task CompleteGsxFuelMenuAsync(string jobId, bool acceptReadyAfterCompletion, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!IsCurrentGsxManagedFuelRequest(jobId))
                return;

            // The job is marked before any menu command is sent, so other code can see that
            // completion is under way.
            MarkGsxFuelJobCompletionStarted(jobId);
            UpdateGsxFuelJob(jobId, "completing_gsx", "Completing GSX refueling");
            // Closing the menu first and pausing 700 ms means the following menu.open starts from
            // a fresh top-level menu.
            await Program.SendGsxRemoteV2CommandAsync("menu.close");
            await Task.Delay(700, token);
            if (!IsCurrentGsxManagedFuelRequest(jobId))
                return;
            // Each of these checks lets the method stop early when completion can already be
            // accepted without using the menu, which avoids picking a menu entry that is no longer
            // needed.
            if (TryAcceptGsxFuelCompletionWithoutMenu(jobId, "before opening the GSX menu"))
                return;

            await Program.SendGsxRemoteV2CommandAsync("menu.open");
            // A negative index means the entry did not appear within the timeout.
            int refuelingIndex = await WaitForGsxFuelMenuEntryIndexAsync("refueling", 15000, token);
            if (refuelingIndex < 0)
            {
                if (TryAcceptGsxFuelCompletionWithoutMenu(jobId, "refueling menu item not found"))
                    return;
                throw new InvalidOperationException("Could not find the GSX refueling menu item.");
            }

            if (TryAcceptGsxFuelCompletionWithoutMenu(jobId, "before selecting the Refueling menu item"))
                return;

            await Program.SendGsxRemoteV2CommandAsync("menu.pick", JObject.FromObject(new { index = refuelingIndex }));

            int completeNowIndex = await WaitForGsxFuelMenuEntryIndexAsync("complete now", 15000, token);
            // If "complete now" is not found, the search retries with the looser text "complete".
            if (completeNowIndex < 0)
                completeNowIndex = await WaitForGsxFuelMenuEntryIndexAsync("complete", FenixFuelSettleTimeoutMs, token);
            if (completeNowIndex < 0)
            {
                if (TryAcceptGsxFuelCompletionWithoutMenu(jobId, "Complete Now option not found"))
                    return;
                throw new InvalidOperationException("Could not find the GSX Complete Now option.");
            }

            var completeNowPick = await Program.SendGsxRemoteV2CommandAsync("menu.pick", JObject.FromObject(new { index = completeNowIndex }));
            // Only in accept-ready mode does an unacknowledged pick fail the job; otherwise
            // polling still goes ahead.
            if (acceptReadyAfterCompletion && !completeNowPick.Success)
                throw new IOException("GSX did not acknowledge Complete Now: " + completeNowPick.Error);
            lock (_gsxFuelJobLock)
            {
                if (_gsxFuelJob != null && _gsxFuelJob.JobId == jobId)
                {
                    _gsxFuelJob.CompleteNowPressed = true;
                    _gsxFuelJob.UpdatedUtc = DateTime.UtcNow;
                }
            }

            var sw = DateTime.UtcNow;
            DateTime? refuelingIndicatorSeenUtc = null;
            // The service state is polled every 500 ms, for at most 150 seconds.
            while (DateTime.UtcNow - sw < TimeSpan.FromSeconds(150))
            {
                token.ThrowIfCancellationRequested();
                var gsxState = JObject.FromObject(Program.GetGsxRemoteV2State());
                var refuelingService = GetGsxFuelJobRefuelingService(gsxState);
                string fuelState = NormaliseGsxFuelText(refuelingService?["state"]?.Value<string>());
                bool readyToStopAfterPanelCompletion = false;
                if (acceptReadyAfterCompletion)
                {
                    // A job that has been replaced is reported as cancellation rather than
                    // failure.
                    if (!IsCurrentGsxManagedFuelRequest(jobId))
                        throw new OperationCanceledException(token);
                    if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning)
                        throw new IOException("GSX disconnected while completing A350 refuelling.");
                    string statusText = NormaliseGsxFuelText(refuelingService?["statusText"]?.Value<string>());
                    if (statusText.Contains("aborted") || statusText.Contains("failed"))
                        throw new IOException("GSX reported unsuccessful refuelling completion: " + statusText);
                    bool canDispatchNextTrigger = fuelState == "available"
                        && (refuelingService?["canTrigger"]?.Value<bool?>() == true);
                    // The available-and-triggerable state must hold without a break: its first
                    // sighting is stored, and any poll that misses it resets the time to null.
                    // Example: seen at 10.0 s, again at 10.5 s (0.5 s, not yet), and again at 11.0
                    // s, which reaches 1.0 s and counts as done.
                    refuelingIndicatorSeenUtc = canDispatchNextTrigger
                        ? refuelingIndicatorSeenUtc ?? DateTime.UtcNow
                        : null;
                    readyToStopAfterPanelCompletion = refuelingIndicatorSeenUtc.HasValue && DateTime.UtcNow - refuelingIndicatorSeenUtc.Value >= TimeSpan.FromSeconds(1);
                }
                if (fuelState == "completed" || readyToStopAfterPanelCompletion)
                {
                    UpdateGsxFuelJob(jobId, "refueling_complete", "GSX refuelling completed");
                    return;
                }
                await Task.Delay(500, token);
            }

            // Without accept-ready mode, running out of time returns without an error or a status
            // update.
            if (acceptReadyAfterCompletion)
                throw new IOException("GSX Complete Now was acknowledged, but refuelling did not finish within 2 minutes 30 seconds.");
        }
    }
}
