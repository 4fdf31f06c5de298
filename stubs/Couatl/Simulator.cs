/*
 * Part of the Couatl (GSX) stand-in: GSX's side of the simulator, which is the SimConnect stand-in
 * (stubs/Microsoft.FlightSimulator.SimConnect) playing the state file that SIMCONNECT_STATE_FILE
 * names. GSX reads the aircraft (title, position, parking brake, the passenger count set for it)
 * and the airports, with their parking spots and jetways, from that file; it writes its L:vars and
 * operates jetways as a SimConnect client, and the stand-in keeps those writes in the same file,
 * where the connector reads them.
 */
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AddOnStandIns;
using static AddOnStandIns.SimulatorStateFile;

namespace Couatl
{
    /// <summary>An airport of the simulator as GSX publishes it, and the parking spot the aircraft is at.</summary>
    internal sealed class Airport
    {
        public string Icao = "";
        public string Name = "";
        /// <summary>The parking spots in GSX's form (index, number, suffix, type, lat, lon, names, hasJetway).</summary>
        public JArray Parkings = new JArray();
        /// <summary>The index of the spot the aircraft stands on, or -1.</summary>
        public int Stand = -1;
        /// <summary>Whether the aircraft's spot lets it leave without a tug (its PUSHBACK field is 0).</summary>
        public bool StandWithoutPushback;
    }

    internal sealed class Simulator
    {
        private enum Definition { }
        private enum ClientEvent { ToggleJetway }

        /// <summary>How far from an airport's reference point the aircraft counts as being at it.</summary>
        private const double AirportRadiusMeters = 10000;
        /// <summary>How far from a spot the aircraft counts as standing on it, when the spot gives no radius.</summary>
        private const double DefaultStandRadiusMeters = 30;
        private const double MetresPerDegree = 6371000 * Math.PI / 180;

        private SimConnect _connection;
        private readonly Dictionary<string, int> _definitions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The simulator's state, or null while it is not running (no file, or one being written).</summary>
        public JObject Read()
        {
            try
            {
                return SimulatorStateFile.Read();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// The airport whose reference point is nearest the aircraft, within 10 km, with its parking
        /// spots placed from that point by their east (BIAS_X) and north (BIAS_Z) offsets; null
        /// when the aircraft is at no airport of the state.
        /// </summary>
        public static Airport AirportAt(JObject state)
        {
            double latitude = Number(state, "PLANE LATITUDE");
            double longitude = Number(state, "PLANE LONGITUDE");
            var nearest = state.Properties()
                .Where(entry => entry.Name.StartsWith("AIRPORT:", StringComparison.OrdinalIgnoreCase) && entry.Value is JObject)
                .Select(entry => (Icao: entry.Name.Substring(8).Trim().ToUpperInvariant(), Data: (JObject)entry.Value))
                .Select(entry => (entry.Icao, entry.Data, Distance: Distance(latitude, longitude, Number(entry.Data, "LATITUDE"), Number(entry.Data, "LONGITUDE"))))
                .Where(entry => entry.Distance <= AirportRadiusMeters)
                .OrderBy(entry => entry.Distance)
                .FirstOrDefault();
            if (nearest.Data == null)
            {
                return null;
            }

            var airport = new Airport { Icao = nearest.Icao, Name = (string)nearest.Data["NAME"] ?? nearest.Icao };
            double airportLatitude = Number(nearest.Data, "LATITUDE");
            double airportLongitude = Number(nearest.Data, "LONGITUDE");
            var jetwayStands = new HashSet<int>(List(nearest.Data, "JETWAYS").Select(jetway => (int)Number(jetway, "PARKING_INDEX")));
            double standDistance = double.MaxValue;
            JObject[] spots = List(nearest.Data, "TAXI_PARKING").ToArray();
            for (int index = 0; index < spots.Length; index++)
            {
                JObject spot = spots[index];
                double spotLatitude = airportLatitude + Number(spot, "BIAS_Z") / MetresPerDegree;
                double spotLongitude = airportLongitude + Number(spot, "BIAS_X") / (MetresPerDegree * Math.Cos(airportLatitude * Math.PI / 180));
                string name = "Stand " + (int)Number(spot, "NUMBER");
                airport.Parkings.Add(new JObject
                {
                    ["index"] = index,
                    ["number"] = (int)Number(spot, "NUMBER"),
                    ["suffix"] = (int)Number(spot, "SUFFIX"),
                    ["type"] = (int)Number(spot, "TYPE"),
                    ["lat"] = spotLatitude,
                    ["lon"] = spotLongitude,
                    ["uiGateName"] = name,
                    ["uiName"] = name,
                    ["hasJetway"] = jetwayStands.Contains(index),
                    ["isParking"] = true
                });
                double distance = Distance(latitude, longitude, spotLatitude, spotLongitude);
                double radius = Number(spot, "RADIUS") > 0 ? Number(spot, "RADIUS") : DefaultStandRadiusMeters;
                if (distance <= radius && distance < standDistance)
                {
                    standDistance = distance;
                    airport.Stand = index;
                    airport.StandWithoutPushback = spot["PUSHBACK"] != null && Number(spot, "PUSHBACK") == 0;
                }
            }
            return airport;
        }

        private static IEnumerable<JObject> List(JObject item, string name) =>
            item.Properties().FirstOrDefault(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))?.Value switch
            {
                JArray array => array.OfType<JObject>(),
                JObject single => new[] { single },
                _ => Enumerable.Empty<JObject>()
            };

        private static double Distance(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            double north = (latitude2 - latitude1) * MetresPerDegree;
            double east = (longitude2 - longitude1) * MetresPerDegree * Math.Cos(latitude1 * Math.PI / 180);
            return Math.Sqrt(north * north + east * east);
        }

        /// <summary>
        /// Writes GSX L:vars (numbers) into the simulator; while it is not running they are not
        /// written, and GSX writes its current values again on its next change.
        /// </summary>
        public void SetLVars(params (string Name, double Value)[] values)
        {
            Use(connection =>
            {
                foreach (var (name, value) in values)
                {
                    if (!_definitions.TryGetValue(name, out int definition))
                    {
                        _definitions[name] = definition = _definitions.Count + 1;
                        connection.AddToDataDefinition((Definition)definition, name, "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                    }
                    connection.SetDataOnSimObject((Definition)definition, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, value);
                }
            });
        }

        /// <summary>Docks or undocks the jetway at the aircraft, with the simulator's own event.</summary>
        public void ToggleJetway()
        {
            Use(connection =>
            {
                connection.MapClientEventToSimEvent(ClientEvent.ToggleJetway, "TOGGLE_JETWAY");
                connection.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, ClientEvent.ToggleJetway, 0, ClientEvent.ToggleJetway, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            });
        }

        /// <summary>Runs the action on the open connection, opening one first; a simulator that has quit drops it.</summary>
        private void Use(Action<SimConnect> action)
        {
            try
            {
                if (_connection == null)
                {
                    _connection = new SimConnect("Couatl", IntPtr.Zero, 0, null, 0);
                    _definitions.Clear();
                }
                // Brings the connection up to the state file (and finds a simulator that quit).
                _connection.ReceiveMessage();
                action(_connection);
            }
            catch (COMException)
            {
                _connection?.Dispose();
                _connection = null;
            }
        }
    }
}
