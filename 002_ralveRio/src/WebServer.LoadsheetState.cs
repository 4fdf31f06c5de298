/*
 * The counters and small helpers around the final loadsheet: the count of aircraft resets in
 * progress (while it is above zero no loading progress may land in the loadsheet state), the
 * flag that starts its monitor only once, the plan id of the active loadsheet, the fuel readback
 * gate the monitor advances before each evaluation, and the trace the Fenix loadsheet requests
 * write.
 */
using System;
using System.Threading;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Number of aircraft resets running; raised and lowered with Interlocked around each reset
        /// and read with Volatile.Read.
        /// </summary>
        private static int _finalLoadsheetAircraftResets;

        /// <summary>Set to 1 by the first StartFinalLoadsheetMonitor call.</summary>
        private static int _finalLoadsheetMonitorStarted;

        /// <summary>
        /// The SimBrief request id the final loadsheet state belongs to, trimmed; "" when no plan
        /// is active.
        /// </summary>
        private static string GetActiveFinalLoadsheetRequestId()
        {
            lock (_finalLoadsheetLock)
                return (_finalLoadsheetState.PlanId ?? "").Trim();
        }

        /// <summary>
        /// Moves the fuel-delivered readback gate on: once the fuel commands of the current order
        /// have finished, a fresh fuel-on-board reading is compared with the order and accepted
        /// into the loadsheet at most once. Nothing is checked while an aircraft reset runs.
        /// </summary>
        private static void TryAdvanceFdReadbackProofGates()
        {
            if (Volatile.Read(ref _finalLoadsheetAircraftResets) > 0)
                return;
            TryVerifyCompletedFuel();
        }

        /// <summary>
        /// Writes one loadsheet trace line to the console and to the log file.
        /// </summary>
        private static void WriteLoadsheetTrace(string line)
        {
            Console.WriteLine(line);
            Log.WriteLog(line);
        }
    }
}
