/*
 * Engine state checks for the telemetry loop's flight-completion signals, read from the last
 * EngineData packet.
 */
namespace ralveRio
{
    internal partial class Program
    {
        internal static class EngineBlockCommandBus
        {
            /// <summary>True while the starter of engine 1 or 2 is engaged (a nonzero GENERAL ENG STARTER).</summary>
            internal static bool IsStarterActive(EngineStatus status)
            {
                return IsOn(status.eng1Starter) || IsOn(status.eng2Starter);
            }

            private static bool IsOn(double value) => double.IsFinite(value) && value != 0;
        }
    }
}
