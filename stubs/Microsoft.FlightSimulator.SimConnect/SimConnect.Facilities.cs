/*
 * Stand-in for the simulator's managed client library (there is no simulator here), written from the
 * connector's calls. This file holds the facility database and the jetways of the simulator that
 * SimulatorState plays; both are read from the state file.
 *
 * A facility is a state entry named after its kind and ident ("AIRPORT:EGLL") whose value is a JSON
 * object: the facility's fields by name ("LATITUDE", "LONGITUDE", ...) and, under the name of each
 * list kind ("TAXI_PARKING"), an array of objects with their own fields ("TYPE", "NAME", "SUFFIX",
 * "NUMBER", "HEADING", "RADIUS", "BIAS_X", "BIAS_Z", ...). Names are matched ignoring case; a
 * missing field reads 0. A facility definition is the client's list of lines: "OPEN kind", field
 * names, lists opened and closed inside, "CLOSE kind". RequestFacilityData answers on the next
 * ReceiveMessage with one OnRecvFacilityData per item (the facility, then each entry of each list
 * it opened, in order, each entry before its own lists), marshalled into the struct registered for
 * the item's kind with the definition's fields in order, and then OnRecvFacilityDataEnd. A facility
 * the state lacks gets just the end message; a definition that is missing or does not open and
 * close its kinds in order gets an exception.
 *
 * An airport's jetways are its "JETWAYS" array: objects with PARKING_INDEX, LATITUDE, LONGITUDE,
 * ALTITUDE, PITCH, BANK, HEADING, STATUS, DOOR, EXIT_DOOR_X, EXIT_DOOR_Y, EXIT_DOOR_Z,
 * JETWAY_OBJECT_ID and ATTACHED_OBJECT_ID. RequestJetwayData answers with those at the parking
 * indices asked for (all when none are). The TOGGLE_JETWAY event works on the jetway nearest the
 * user's aircraft (PLANE LATITUDE / PLANE LONGITUDE): an attached or attaching one (STATUS 7 or 1 to
 * 3) is undocked to STATUS 0, any other docked to 7, in the state, where later reads find it.
 */
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.FlightSimulator.SimConnect
{
    public partial class SimConnect
    {
        /// <summary>The simulator event that docks or undocks the jetway at the user's aircraft.</summary>
        private const string ToggleJetwayEvent = "TOGGLE_JETWAY";

        /// <summary>The airport's list of jetways in its state entry.</summary>
        private const string JetwaysField = "JETWAYS";

        private readonly Dictionary<uint, List<string>> _facilityDefinitions = new Dictionary<uint, List<string>>();
        private readonly Dictionary<SIMCONNECT_FACILITY_DATA_TYPE, Type> _facilityStructs = new Dictionary<SIMCONNECT_FACILITY_DATA_TYPE, Type>();

        /// <summary>Appends a line to a facility definition: "OPEN kind", a field name or "CLOSE kind".</summary>
        public void AddToFacilityDefinition(Enum DefineID, string FieldName)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                uint id = IdOf(DefineID);
                if (!_facilityDefinitions.TryGetValue(id, out var lines))
                {
                    _facilityDefinitions[id] = lines = new List<string>();
                }
                lines.Add((FieldName ?? "").Trim());
            }
        }

        /// <summary>Names the struct that facility items of a kind are marshalled into.</summary>
        public void RegisterFacilityDataDefineStruct<T>(SIMCONNECT_FACILITY_DATA_TYPE dwType)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                _facilityStructs[dwType] = typeof(T);
            }
        }

        /// <summary>
        /// Asks for a facility's items as the definition lays them out, through OnRecvFacilityData
        /// and then OnRecvFacilityDataEnd. The region is not needed: the state has one entry per ident.
        /// </summary>
        public void RequestFacilityData(Enum DefineID, Enum RequestID, string ICAO, string Region)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                FacilityNode root = _facilityDefinitions.TryGetValue(IdOf(DefineID), out var lines) ? FacilityNode.Parse(lines) : null;
                if (root == null)
                {
                    QueueException(ExceptionUnknownId, 1);
                    return;
                }

                uint requestId = IdOf(RequestID);
                string ident = (ICAO ?? "").Trim();
                _stateAnswers.Add(() => FacilityAnswers(root, requestId, ident));
            }
        }

        /// <summary>
        /// Asks for the jetways of an airport through OnRecvJetwayData: those at the first
        /// ArrayCount parking indices of Indexes, or all of them when none are given.
        /// </summary>
        public void RequestJetwayData(string AirportIcao, uint ArrayCount, int[] Indexes)
        {
            lock (SimulatorState.Sync)
            {
                Begin();
                string ident = (AirportIcao ?? "").Trim();
                var wanted = new HashSet<int>((Indexes ?? new int[0]).Take((int)Math.Min(ArrayCount, (uint)int.MaxValue)));
                _stateAnswers.Add(() =>
                {
                    var message = new SIMCONNECT_RECV_JETWAY_DATA
                    {
                        rgData = JetwayEntries(_sim.Get(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT + ":" + ident) as JObject)
                            .Select(entry => Jetway(entry, ident))
                            .Where(jetway => wanted.Count == 0 || wanted.Contains(jetway.ParkingIndex))
                            .Cast<object>()
                            .ToArray(),
                    };
                    return new List<Action> { () => OnRecvJetwayData?.Invoke(this, message) };
                });
            }
        }

        /// <summary>The messages answering a facility request, built from the state as it is now.</summary>
        private List<Action> FacilityAnswers(FacilityNode root, uint requestId, string ident)
        {
            var answers = new List<Action>();
            if (_sim.Get(root.Kind + ":" + ident) is JObject facility)
            {
                AddFacilityItems(answers, root, facility, 0, requestId);
            }
            var end = new SIMCONNECT_RECV_FACILITY_DATA_END { RequestId = requestId };
            answers.Add(() => OnRecvFacilityDataEnd?.Invoke(this, end));
            return answers;
        }

        /// <summary>Adds the message of one item, then those of the entries of each list the definition opens in it.</summary>
        private void AddFacilityItems(List<Action> answers, FacilityNode node, JObject item, uint index, uint requestId)
        {
            var message = new SIMCONNECT_RECV_FACILITY_DATA
            {
                UserRequestId = requestId,
                Type = (uint)node.Kind,
                ItemIndex = index,
                Data = FacilityItem(node, item),
            };
            answers.Add(() => OnRecvFacilityData?.Invoke(this, message));

            foreach (FacilityNode child in node.Children)
            {
                uint childIndex = 0;
                foreach (JObject entry in Entries(item, child.Kind.ToString()))
                {
                    AddFacilityItems(answers, child, entry, childIndex++, requestId);
                }
            }
        }

        /// <summary>
        /// The data of one item: the struct registered for its kind, its fields set in declaration
        /// order from the definition's fields in order (a value that does not fit its field leaves
        /// it 0), or the field values themselves when no struct is registered.
        /// </summary>
        private object[] FacilityItem(FacilityNode node, JObject item)
        {
            if (!_facilityStructs.TryGetValue(node.Kind, out Type type))
            {
                return node.Fields.Select(field => Field(item, field) is JValue { Type: JTokenType.String } text
                    ? (object)text.Value<string>()
                    : NumberOf(item, field)).ToArray();
            }

            object value = Activator.CreateInstance(type, true);
            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .OrderBy(field => field.MetadataToken)
                .ToArray();
            for (int i = 0; i < fields.Length && i < node.Fields.Count; i++)
            {
                JToken token = Field(item, node.Fields[i]);
                if (token == null || token.Type == JTokenType.Null)
                {
                    continue;
                }
                try
                {
                    fields[i].SetValue(value, token.ToObject(fields[i].FieldType));
                }
                catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is OverflowException ||
                    ex is InvalidCastException || ex is ArgumentException)
                {
                }
            }
            return new[] { value };
        }

        /// <summary>One jetway entry of the state as the struct the jetway answer carries.</summary>
        private static SIMCONNECT_JETWAY_DATA Jetway(JObject entry, string airport)
        {
            return new SIMCONNECT_JETWAY_DATA
            {
                AirportIcao = airport,
                ParkingIndex = (int)NumberOf(entry, "PARKING_INDEX"),
                Lla = new SIMCONNECT_DATA_LATLONALT
                {
                    Latitude = NumberOf(entry, "LATITUDE"),
                    Longitude = NumberOf(entry, "LONGITUDE"),
                    Altitude = NumberOf(entry, "ALTITUDE"),
                },
                Pbh = new SIMCONNECT_DATA_PBH
                {
                    Pitch = (float)NumberOf(entry, "PITCH"),
                    Bank = (float)NumberOf(entry, "BANK"),
                    Heading = (float)NumberOf(entry, "HEADING"),
                },
                Status = (int)NumberOf(entry, "STATUS"),
                Door = (int)NumberOf(entry, "DOOR"),
                ExitDoorRelativePos = new SIMCONNECT_DATA_XYZ
                {
                    x = NumberOf(entry, "EXIT_DOOR_X"),
                    y = NumberOf(entry, "EXIT_DOOR_Y"),
                    z = NumberOf(entry, "EXIT_DOOR_Z"),
                },
                JetwayObjectId = unchecked((uint)(long)NumberOf(entry, "JETWAY_OBJECT_ID")),
                AttachedObjectId = unchecked((uint)(long)NumberOf(entry, "ATTACHED_OBJECT_ID")),
            };
        }

        /// <summary>
        /// Docks or undocks the jetway nearest the user's aircraft among all airports of the state,
        /// and keeps the change in the state.
        /// </summary>
        private void ToggleNearestJetway()
        {
            double latitude = _sim.ReadNumber("PLANE LATITUDE");
            double longitude = _sim.ReadNumber("PLANE LONGITUDE");
            double lonScale = Math.Cos(latitude * Math.PI / 180d);
            string nearestAirport = null;
            JObject nearest = null;
            double best = double.MaxValue;
            foreach (var airport in _sim.ReadObjects(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT + ":"))
            {
                foreach (JObject jetway in JetwayEntries(airport.Value))
                {
                    double north = NumberOf(jetway, "LATITUDE") - latitude;
                    double east = (NumberOf(jetway, "LONGITUDE") - longitude) * lonScale;
                    double distance = north * north + east * east;
                    if (distance < best)
                    {
                        best = distance;
                        nearest = jetway;
                        nearestAirport = airport.Key;
                    }
                }
            }
            if (nearest == null)
            {
                return;
            }

            int status = (int)NumberOf(nearest, "STATUS");
            int toggled = status == 7 || (status >= 1 && status <= 3) ? 0 : 7;
            if (Field(nearest, "STATUS")?.Parent is JProperty property)
            {
                property.Value = toggled;
            }
            else
            {
                nearest["STATUS"] = toggled;
            }
            _sim.Touch(nearestAirport);
        }

        /// <summary>The jetway entries of an airport's state entry (none for a missing airport).</summary>
        private static IEnumerable<JObject> JetwayEntries(JObject airport)
        {
            return airport == null ? Enumerable.Empty<JObject>() : Entries(airport, JetwaysField);
        }

        /// <summary>The objects of a list field: its array's objects, a lone object, or none.</summary>
        private static IEnumerable<JObject> Entries(JObject item, string name)
        {
            return Field(item, name) switch
            {
                JArray array => array.OfType<JObject>(),
                JObject single => new[] { single },
                _ => Enumerable.Empty<JObject>(),
            };
        }

        /// <summary>A field of an item by name, ignoring case, or null.</summary>
        private static JToken Field(JObject item, string name)
        {
            return item.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A field as a number: numbers, true/false and numeric strings; anything else reads 0.</summary>
        private static double NumberOf(JObject item, string name)
        {
            JToken token = Field(item, name);
            switch (token?.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Boolean:
                    return token.Value<bool>() ? 1 : 0;
                case JTokenType.String:
                    return double.TryParse(token.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 0;
                default:
                    return 0;
            }
        }

        /// <summary>One kind opened in a facility definition: its fields in order and the lists opened inside it.</summary>
        private sealed class FacilityNode
        {
            private FacilityNode(SIMCONNECT_FACILITY_DATA_TYPE kind)
            {
                Kind = kind;
            }

            public SIMCONNECT_FACILITY_DATA_TYPE Kind { get; }
            public List<string> Fields { get; } = new List<string>();
            public List<FacilityNode> Children { get; } = new List<FacilityNode>();

            /// <summary>
            /// Reads a definition's lines into its tree: one top kind that every OPEN inside is
            /// closed in, by name and in order. Null when the lines are not such a tree or name a
            /// kind this simulator does not know.
            /// </summary>
            public static FacilityNode Parse(List<string> lines)
            {
                FacilityNode root = null;
                var open = new Stack<FacilityNode>();
                foreach (string line in lines)
                {
                    string[] parts = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    bool opens = parts.Length == 2 && string.Equals(parts[0], "OPEN", StringComparison.OrdinalIgnoreCase);
                    bool closes = parts.Length == 2 && string.Equals(parts[0], "CLOSE", StringComparison.OrdinalIgnoreCase);
                    if (opens)
                    {
                        if (!Enum.TryParse(parts[1].Trim(), true, out SIMCONNECT_FACILITY_DATA_TYPE kind) || (root != null && open.Count == 0))
                        {
                            return null;
                        }
                        var node = new FacilityNode(kind);
                        if (open.Count == 0)
                        {
                            root = node;
                        }
                        else
                        {
                            open.Peek().Children.Add(node);
                        }
                        open.Push(node);
                    }
                    else if (closes)
                    {
                        if (open.Count == 0 || !string.Equals(open.Pop().Kind.ToString(), parts[1].Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            return null;
                        }
                    }
                    else if (open.Count == 0 || line.Length == 0)
                    {
                        return null;
                    }
                    else
                    {
                        open.Peek().Fields.Add(line);
                    }
                }
                return root != null && open.Count == 0 ? root : null;
            }
        }
    }
}
