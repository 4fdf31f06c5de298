/*
 * Which payload routes the automated GSX boarding must bring to a payload target. A route the
 * connector can load (one the aircraft profiles name under a canonical payload route) has a
 * target to reach; an aircraft without a payload route has none, and boarding then only runs the
 * cargo routine.
 */
namespace ralveRio
{
    internal partial class WebServer
    {
        private static class PayloadAutomationRules
        {
            /// <summary>
            /// True when route names a payload route the connector writes, in any of the spellings
            /// the aircraft profiles accept ("fenix", "generic_msfs", "ifly_set_zfw", ...).
            /// </summary>
            public static bool RequiresPayloadTarget(string? route) =>
                NormalisePayloadAircraftRouteName(route).Length > 0;
        }
    }
}
