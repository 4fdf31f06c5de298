/*
 * Writes a heartbeat line to the log: the process uptime, memory and thread count, so a log shows
 * the state of the process at the moment a long-running part (the request loop) stops.
 */
using System;
using System.Diagnostics;

namespace ralveRio
{
    internal static class HeartBeat
    {
        /// <summary>
        /// Logs one heartbeat line with uptime, working set, managed heap and thread count.
        /// </summary>
        public static void heartBeatLog()
        {
            using Process process = Process.GetCurrentProcess();
            TimeSpan uptime = DateTime.Now - process.StartTime;
            Log.WriteLog(
                $"[HeartBeat] uptime={uptime:d\\.hh\\:mm\\:ss}; " +
                $"workingSetMB={process.WorkingSet64 / (1024 * 1024)}; " +
                $"managedHeapMB={GC.GetTotalMemory(false) / (1024 * 1024)}; " +
                $"threads={process.Threads.Count}");
        }
    }
}
