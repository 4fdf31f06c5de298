/*
 * The retry of a prepared flight completion that could not be logged when it was made (after an
 * aircraft change or a preflight disconnect): a background run finalises it again after growing
 * pauses until the logbook takes it or the tries run out. Only one run goes at a time. When the run
 * ends with the simulator gone, its outcome is kept as the last simulator-exit check, which the
 * fuel handler counts as an abnormal completion context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Whether the last finalisation retry that ended after the simulator process had exited
        /// got the completion logged; null until such a retry has run.
        /// </summary>
        private static bool? _lastSimulatorProcessExitStartupCheckSucceeded;

        /// <summary>1 while a finalisation retry runs.</summary>
        private static int _startupCompletionFinalizationRetryRunning;

        /// <summary>
        /// The pauses before each try: 2, 5, 10, 30 and 60 seconds.
        /// </summary>
        private static readonly TimeSpan[] StartupCompletionFinalizationRetryDelays =
        {
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(60)
        };

        /// <summary>
        /// Queues a finalisation retry for the prepared completion (reason is for the log). Does
        /// nothing while a retry already runs; that run also covers this request.
        /// </summary>
        internal static void QueueStartupCompletionFinalizationRetry(string reason)
        {
            if (Interlocked.Exchange(ref _startupCompletionFinalizationRetryRunning, 1) == 1)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    bool finalised = false;
                    foreach (TimeSpan delay in StartupCompletionFinalizationRetryDelays)
                    {
                        await Task.Delay(delay).ConfigureAwait(false);
                        if (FlightTracker.TryFinalisePreparedFlight())
                        {
                            finalised = true;
                            break;
                        }
                    }

                    if (!IsSimulatorProcessRunning())
                    {
                        _lastSimulatorProcessExitStartupCheckSucceeded = finalised;
                    }

                    Console.WriteLine(finalised
                        ? $"[FlightTracker] {reason} completion finalisation retry done."
                        : $"[FlightTracker] {reason} completion is still waiting for the logbook after every retry.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FlightTracker] {reason} completion finalisation retry failed: " + ex.Message);
                    Log.WriteLog($"[FlightTracker] {reason} completion finalisation retry failed: " + ex);
                }
                finally
                {
                    Volatile.Write(ref _startupCompletionFinalizationRetryRunning, 0);
                }
            });
        }
    }
}
