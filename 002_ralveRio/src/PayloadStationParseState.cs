/*
 * The payload station list while the aircraft-data callback builds it: the station count the
 * simulator reports and the stations kept so far. The callback passes it by reference to
 * AddPayloadStation once per station slot and publishes payloadStations when all slots are done.
 */
using System.Collections.Generic;

namespace ralveRio
{
    internal struct PayloadStationParseState
    {
        /// <summary>Reported station count, rounded and at least 0; slots up to it are always kept.</summary>
        public int payloadStationCount;

        /// <summary>The stations kept, in slot order.</summary>
        public List<PayloadStationInfo> payloadStations;
    }
}
