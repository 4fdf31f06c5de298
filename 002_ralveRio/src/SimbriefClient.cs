/*
 * The SimBrief plan the program currently flies, as the simulator loop hands it to the weather
 * code: the whole OFP object of the plan last applied (from the SimBrief API, the cached plan,
 * a dropped OFP file or the plan persisted at the last run). Null until a plan is applied.
 */
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal static class SimbriefClient
    {
        /// <summary>The applied OFP; replaced whole, never changed in place.</summary>
        internal static JObject? simbriefData;
    }
}
