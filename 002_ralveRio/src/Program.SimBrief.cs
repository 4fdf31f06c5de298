/*
 * The request id of the SimBrief plan the simulator loop applies: set when a plan is applied or
 * a deferred reverse route is accepted, and passed to SimbriefDataClient.ApplyFlightFromApi,
 * which takes a blank id as "the current plan".
 */
namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>SimBrief request_id of the applied plan; "" while none is known.</summary>
        internal static string SimbriefIdentifier = "";
    }
}
