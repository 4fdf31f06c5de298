/*
 * A ground-equipment Lvar write that is confirmed on the aircraft: the value is written only while
 * the aircraft it was meant for is still loaded, and then read back through the GPU monitor read
 * until the aircraft reports it or the time runs out. The iniBuilds A220 GPU attach uses it, since
 * the aircraft can refuse the attach (for example with its beacon on).
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>How long the read-back may take before the write counts as not confirmed.</summary>
        private static readonly TimeSpan GroundEquipmentConfirmTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Writes lvarName = value on the loaded aircraft and returns true once a read-back of the
        /// Lvar gives the value (within 0.001), false when it does not within three seconds. Throws
        /// OperationCanceledException when the loaded aircraft is not the one given by title and
        /// folder (before the write or while confirming), and passes on write failures.
        /// </summary>
        internal static bool SetGroundEquipmentLVarAndConfirmOnAircraft(string lvarName, double value, string aircraftFolder, string title)
        {
            void EnsureSameAircraft()
            {
                if (!string.Equals(Location.title, title, StringComparison.Ordinal) ||
                    !string.Equals(GetAircraftIdentitySnapshot().AircraftFolder ?? "", aircraftFolder ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    throw new OperationCanceledException("Ground equipment write cancelled: the aircraft changed.");
                }
            }

            EnsureSameAircraft();
            SetGroundEquipmentLVar(lvarName, value);

            var readBack = new WebServer.GroundEquipmentStateMonitor(lvarName, value, value, null!);
            DateTime deadline = DateTime.UtcNow + GroundEquipmentConfirmTimeout;
            while (true)
            {
                EnsureSameAircraft();
                try
                {
                    DualProfileGroundEquipmentState state = Task.Run(() =>
                        ReadProfileGroundEquipmentAsync(readBack, title, CancellationToken.None)).GetAwaiter().GetResult();
                    if (double.IsFinite(state.GpuAvailable) && Math.Abs(state.GpuAvailable - value) < 0.001)
                        return true;
                }
                catch (TimeoutException)
                {
                    // No reply in time; the loop asks again until the deadline.
                }
                if (DateTime.UtcNow >= deadline)
                    return false;
                Thread.Sleep(200);
            }
        }
    }
}
