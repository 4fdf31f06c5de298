/*
 * The outcome of the ground-services dependency check that ManageConnection makes once per
 * SimConnect connection (Program.CheckGsxRequirements). It records what was found at that moment;
 * ConnectionGraceElapsed alone moves with the clock, so the telemetry loop can tell a simulator
 * that has really exited from one that was only starting or closing when the check ran.
 */
using System;

namespace ralveRio
{
    internal sealed class GsxDependencyResult
    {
        public DateTime CheckedUtc { get; set; } = DateTime.UtcNow;
        public int GraceSeconds { get; set; }
        public bool IsSimulatorRunning { get; set; }
        public bool IsGsxInstalled { get; set; }
        public bool IsCouatlRunning { get; set; }
        public string StatusDetail { get; set; } = "";

        /// <summary>
        /// Everything GSX needs is present: the add-on is installed and its engine is running.
        /// </summary>
        public bool IsComplete => IsGsxInstalled && IsCouatlRunning;

        /// <summary>
        /// True once GraceSeconds have passed since the check.
        /// </summary>
        public bool ConnectionGraceElapsed => DateTime.UtcNow - CheckedUtc >= TimeSpan.FromSeconds(GraceSeconds);
    }
}
