/*
 * Watches for the vPilot pilot client, whose audio the connector captures. StartMonitor starts one
 * background loop for the life of the process; every few seconds it looks for a running vPilot
 * process and records when one appears or goes away (its id and start), so the capture follows the
 * process vPilot currently runs in. Changes are written to the console and the log.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal static class VpilotProcessCaptureManager
    {
        /// <summary>vPilot's process name (vPilot.exe).</summary>
        private const string VpilotProcessName = "vPilot";

        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

        /// <summary>1 once the monitor loop has been started.</summary>
        private static int _monitorStarted;

        /// <summary>
        /// The vPilot process being followed (0 when none runs) and when it was first seen.
        /// </summary>
        private static int _vpilotProcessId;
        private static DateTime? _vpilotSeenUtc;

        /// <summary>
        /// Starts the monitor loop; later calls do nothing. The loop runs on the thread pool and
        /// never throws out of it.
        /// </summary>
        public static void StartMonitor()
        {
            if (Interlocked.Exchange(ref _monitorStarted, 1) == 1)
            {
                return;
            }

            _ = Task.Run(MonitorLoopAsync);
        }

        private static async Task MonitorLoopAsync()
        {
            while (true)
            {
                try
                {
                    int processId = FindVpilotProcessId();
                    int previous = Volatile.Read(ref _vpilotProcessId);
                    if (processId != previous)
                    {
                        Volatile.Write(ref _vpilotProcessId, processId);
                        if (processId != 0)
                        {
                            _vpilotSeenUtc = DateTime.UtcNow;
                            WriteMonitorLog($"[vPilot Capture] vPilot process found (pid {processId}); following it for audio capture.");
                        }
                        else
                        {
                            string runFor = _vpilotSeenUtc.HasValue
                                ? $" after {(DateTime.UtcNow - _vpilotSeenUtc.Value).TotalMinutes:F1} min"
                                : "";
                            _vpilotSeenUtc = null;
                            WriteMonitorLog($"[vPilot Capture] vPilot process (pid {previous}) ended{runFor}.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[vPilot Capture] Monitor pass failed: " + ex.Message);
                }

                await Task.Delay(PollInterval).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The id of a running vPilot process (the lowest, so the choice stays stable while several
        /// run), or 0 when none runs.
        /// </summary>
        internal static int FindVpilotProcessId()
        {
            Process[] processes = Process.GetProcessesByName(VpilotProcessName);
            try
            {
                return processes
                    .Where(process => !HasExited(process))
                    .OrderBy(process => process.Id)
                    .Select(process => process.Id)
                    .FirstOrDefault();
            }
            finally
            {
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
            }
        }

        private static bool HasExited(Process process)
        {
            try
            {
                return process.HasExited;
            }
            catch
            {
                // Not inspectable (another user's process); it is running.
                return false;
            }
        }

        private static void WriteMonitorLog(string message)
        {
            Console.WriteLine(message);
            Log.WriteLog(message);
        }
    }
}
