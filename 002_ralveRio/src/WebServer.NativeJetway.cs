/*
 * The web server's side of MSFS native jetways (WebServer.NativeJetwayControl) and of the jetways
 * GSX reports at its stands: the lock that runs one jetway command at a time, the read of the
 * jetways at an airport's parking spots, and the jetway count of a GSX parking entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Held by the jetway POST handler while it reads the state and sends a toggle.
        /// </summary>
        private static readonly SemaphoreSlim _nativeJetwayOperationLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The jetways the simulator reports at the given parking spots of an airport.
        /// </summary>
        private static Task<IReadOnlyList<Program.NativeJetwayInfo>> GetNativeJetwaysAsync(
            string airportIcao, int[] parkingIndices, CancellationToken cancellationToken)
            => Program.ReadNativeJetwaysAsync(airportIcao, parkingIndices, cancellationToken);

        /// <summary>
        /// How many jetways a GSX parking entry lists: the length of its jetways list, or its
        /// jetway count as a number; null when it gives neither.
        /// </summary>
        private static int? ReadGsxStandJetwayCount(JObject parking)
        {
            JToken? jetways = parking?["jetways"] ?? parking?["Jetways"];
            if (jetways is JArray list)
                return list.Count;
            JToken? count = parking?["jetwayCount"] ?? parking?["JetwayCount"] ?? jetways;
            if (count != null && (count.Type == JTokenType.Integer || count.Type == JTokenType.Float))
            {
                double value = count.Value<double>();
                if (double.IsFinite(value) && value >= 0)
                    return (int)Math.Round(value);
            }
            return null;
        }
    }
}
