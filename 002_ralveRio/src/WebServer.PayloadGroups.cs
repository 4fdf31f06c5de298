/*
 * Splits a passenger or cargo total over the stations of its group the same way the payload
 * writer does (each station its ratio share, the last one the remainder), for the totals the
 * payload reply reports; and the property match the premium-install lookup uses to recognise an
 * app object by folder name or repository id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Adds each station's share of groupKg to assignments, keyed by station index: its ratio
        /// share, with the last station taking what is left so the group sums to groupKg. A
        /// station already assigned is overwritten, as in ApplyPassengerCargoLoadSnapshot.
        /// </summary>
        private static void AddGroupAssignments(List<Program.PayloadLoadStation> stations, double groupKg, Dictionary<int, double> assignments)
        {
            double assigned = 0;
            for (int index = 0; index < stations.Count; index++)
            {
                double value = index == stations.Count - 1
                    ? Math.Max(0, groupKg - assigned)
                    : Math.Max(0, groupKg * stations[index].Ratio);
                assignments[stations[index].Index] = value;
                assigned += value;
            }
        }

        /// <summary>
        /// True when one of the named properties (exact names) holds a scalar whose text equals
        /// value, ignoring case and surrounding spaces. A blank value never matches.
        /// </summary>
        private static bool ObjectPropertyEqualsAny(JObject obj, string value, string[] propertyNames)
        {
            if (obj == null || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            foreach (string name in propertyNames)
            {
                if (obj[name] is JValue token && token.Type != JTokenType.Null
                    && string.Equals(token.ToString().Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
