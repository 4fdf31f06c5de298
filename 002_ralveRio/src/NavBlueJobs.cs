/*
 * Reads the GSX remote state for ground-service requests that have been made but not started:
 * a service the add-on reports as "requested" or "allocated" is waiting for its vehicles or crew,
 * which the turnaround panel treats as an active request (for example when it decides whether a
 * disembarkation can be cancelled through GSX).
 */
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        private static class NavBlueJobs
        {
            /// <summary>
            /// The id of the first service in the state's service list (found as
            /// GetEbriefGsxServiceArray finds it) that is requested or allocated, in the add-on's
            /// service order, or null when none is (or the state has no service list). The state
            /// is the object Program.GetGsxRemoteV2State returns, or its snapshot as a JObject.
            /// </summary>
            internal static string? NextRequest(object? gsxState)
            {
                if (gsxState == null)
                    return null;
                JArray? services = GetEbriefGsxServiceArray(gsxState as JObject ?? JObject.FromObject(gsxState));
                if (services == null)
                    return null;
                foreach (JObject service in services.OfType<JObject>())
                {
                    string serviceState = ((service["state"] ?? service["State"])?.Type == JTokenType.String
                        ? (service["state"] ?? service["State"])!.Value<string>() ?? ""
                        : "").Trim();
                    if (serviceState.Equals("requested", StringComparison.OrdinalIgnoreCase) ||
                        serviceState.Equals("allocated", StringComparison.OrdinalIgnoreCase))
                    {
                        return (service["id"] ?? service["Id"])?.ToString() ?? "";
                    }
                }
                return null;
            }
        }
    }
}
