/*
 * Stand-in for the simulator's managed client library (there is no simulator here), written from the
 * connector's calls. This file holds the simulator itself: a set of simulation variables (name to
 * number or string) read from the JSON file that the SIMCONNECT_STATE_FILE environment variable
 * names, shared by every open connection. An entry whose value is a JSON object or array is kept as
 * it is: the facility database is such entries, one per airport, e.g.
 *   "AIRPORT:EGLL": { "LATITUDE": 51.47, "LONGITUDE": -0.45,
 *     "TAXI_PARKING": [ { "TYPE": 8, "NAME": 12, "SUFFIX": 0, "NUMBER": 501, "HEADING": 90,
 *                         "RADIUS": 30, "BIAS_X": 10, "BIAS_Z": -20 } ],
 *     "JETWAYS": [ { "PARKING_INDEX": 0, "STATUS": 0, "DOOR": 0, "LATITUDE": 51.4701,
 *                    "LONGITUDE": -0.4501 } ] }
 * (SimConnect.Facilities.cs says how they are read). Numbers are kept in the canonical units of
 * SimulationUnits.cs (pounds, US gallons, feet, degrees, knots, percent, millibars, celsius), which
 * clients read and write in the units they name. FUEL TOTAL QUANTITY WEIGHT and TOTAL WEIGHT are
 * derived from the tanks, the empty weight and the payload stations whenever the state holds any
 * of those (see Derive). The file is read again whenever its time stamp or length
 * changes, so a run can move the aircraft by rewriting it; values that clients write stand until the
 * file names that variable with another value. Client writes also go into the file (see Persist), so
 * programs that play the same simulator from their own processes, as add-ons do, read each other's
 * writes. A missing file is a simulator that is not running.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.FlightSimulator.SimConnect
{
    /// <summary>
    /// The simulation variables of one state file and the connections open on them. Every member is
    /// used under <see cref="Sync"/>.
    /// </summary>
    internal sealed class SimulatorState
    {
        /// <summary>The environment variable that names the state file.</summary>
        internal const string StateFileVariable = "SIMCONNECT_STATE_FILE";

        /// <summary>The generic failure HRESULT that opening a connection gives when no simulator runs.</summary>
        internal const int NotRunningHResult = unchecked((int)0x80004005);

        /// <summary>One lock for the simulator and all its connections.</summary>
        internal static readonly object Sync = new object();

        /// <summary>The derived variables and their inputs (see Derive).</summary>
        private const string FuelWeightVariable = "FUEL TOTAL QUANTITY WEIGHT";
        private const string TotalWeightVariable = "TOTAL WEIGHT";
        private const string EmptyWeightVariable = "EMPTY WEIGHT";
        private const string FuelWeightPerGallonVariable = "FUEL WEIGHT PER GALLON";
        private const string StationWeightPrefix = "PAYLOAD STATION WEIGHT:";
        private const string TankPrefix = "FUEL TANK ";
        private const string TankQuantitySuffix = " QUANTITY";
        /// <summary>Pounds per US gallon of fuel when the state names no FUEL WEIGHT PER GALLON.</summary>
        private const double DefaultFuelWeightPerGallon = 6.7;

        private static SimulatorState _current;

        private readonly string _path;
        private DateTime _stamp;
        private long _length = -1;
        private bool _loaded;
        private Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> _written = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The open connections, so a transmitted event reaches every client that listens for it.</summary>
        internal readonly List<SimConnect> Connections = new List<SimConnect>();

        private SimulatorState(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Returns the running simulator of the state file the environment names, reading the file
        /// when it is new or changed. Throws the COMException that opening gives when the simulator
        /// is not running: no file named, no such file, or a file that cannot be read as a JSON object.
        /// </summary>
        internal static SimulatorState Open()
        {
            string path = Environment.GetEnvironmentVariable(StateFileVariable);
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new COMException("The simulator is not running: no state file is named by " + StateFileVariable + ".", NotRunningHResult);
            }

            path = Path.GetFullPath(path.Trim());
            if (_current == null || !string.Equals(_current._path, path, StringComparison.Ordinal))
            {
                _current = new SimulatorState(path);
            }

            if (!_current.Refresh() || !_current._loaded)
            {
                _current = null;
                throw new COMException("The simulator is not running: the state file '" + path + "' is missing or unreadable.", NotRunningHResult);
            }

            return _current;
        }

        /// <summary>
        /// Reads the file again when its time stamp or length changed. A file that cannot be read
        /// just now (being rewritten) keeps the current values for this call. Returns false when
        /// the file is gone, which is the simulator quitting.
        /// </summary>
        internal bool Refresh()
        {
            var info = new FileInfo(_path);
            if (!info.Exists)
            {
                if (ReferenceEquals(_current, this))
                {
                    _current = null;
                }
                return false;
            }

            if (_loaded && info.LastWriteTimeUtc == _stamp && info.Length == _length)
            {
                return true;
            }

            Dictionary<string, object> fresh;
            try
            {
                fresh = Parse(File.ReadAllText(_path));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is InvalidCastException)
            {
                return true;
            }

            _stamp = info.LastWriteTimeUtc;
            _length = info.Length;
            foreach (string name in fresh.Keys)
            {
                // A write the file now holds as it was written (this program's own, put there by
                // Persist) still stands.
                if (!_written.TryGetValue(name, out object written) || !(written is JToken token && fresh[name] is JToken held
                    ? JToken.DeepEquals(token, held) : Equals(written, fresh[name])))
                {
                    _written.Remove(name);
                }
            }
            foreach (var written in _written)
            {
                fresh[written.Key] = written.Value;
            }
            _values = fresh;
            _loaded = true;
            return true;
        }

        /// <summary>
        /// Reads the file's JSON object: numbers become doubles, true/false become 1/0, strings stay
        /// strings, objects and arrays stay JSON (JObject, JArray); nulls are left out.
        /// </summary>
        private static Dictionary<string, object> Parse(string json)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in JObject.Parse(json).Properties())
            {
                string name = property.Name.Trim();
                switch (property.Value.Type)
                {
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        values[name] = property.Value.Value<double>();
                        break;
                    case JTokenType.Boolean:
                        values[name] = property.Value.Value<bool>() ? 1.0 : 0.0;
                        break;
                    case JTokenType.String:
                        values[name] = property.Value.Value<string>();
                        break;
                    case JTokenType.Object:
                    case JTokenType.Array:
                        values[name] = property.Value;
                        break;
                }
            }
            return values;
        }

        /// <summary>
        /// The value of a variable (double or string), or null when the state has none. A derived
        /// variable whose inputs the state holds is worked out from them (see Derive).
        /// </summary>
        internal object Get(string name)
        {
            if (name == null)
            {
                return null;
            }
            name = name.Trim();
            double? derived = Derive(name);
            if (derived.HasValue)
            {
                return derived.Value;
            }
            return _values.TryGetValue(name, out object value) ? value : null;
        }

        /// <summary>
        /// A variable as a number, in the named unit when one is given (SimulationUnits converts from
        /// the stored unit): strings are parsed, anything missing or unparsable reads 0.
        /// </summary>
        internal double ReadNumber(string name, string units = null)
        {
            return SimulationUnits.FromCanonical(Get(name) switch
            {
                double number => number,
                string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) => parsed,
                _ => 0.0,
            }, units);
        }

        /// <summary>
        /// A variable as text: a number is first converted to the named unit when one is given and
        /// written invariantly; anything missing reads empty.
        /// </summary>
        internal string ReadString(string name, string units = null)
        {
            return Get(name) switch
            {
                double number => SimulationUnits.FromCanonical(number, units).ToString("R", CultureInfo.InvariantCulture),
                string text => text,
                _ => "",
            };
        }

        /// <summary>
        /// The derived variables the simulator keeps from others, in the stored units: FUEL TOTAL
        /// QUANTITY WEIGHT is the sum of the tank quantities (FUEL TANK ... QUANTITY, gallons)
        /// times FUEL WEIGHT PER GALLON (pounds per gallon, 6.7 when the state has none); TOTAL
        /// WEIGHT is EMPTY WEIGHT plus the payload station weights plus that fuel weight. Each is
        /// worked out only when the state holds at least one of its inputs (a missing input counts
        /// 0); otherwise null, and a value the state names for it stands.
        /// </summary>
        private double? Derive(string name)
        {
            if (string.Equals(name, FuelWeightVariable, StringComparison.OrdinalIgnoreCase))
            {
                return FuelWeight();
            }
            if (!string.Equals(name, TotalWeightVariable, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var stations = _values.Keys.Where(key => key.StartsWith(StationWeightPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
            double? fuel = FuelWeight();
            if (!_values.ContainsKey(EmptyWeightVariable) && stations.Count == 0 && !fuel.HasValue)
            {
                return null;
            }
            return ReadNumber(EmptyWeightVariable) + stations.Sum(station => ReadNumber(station)) + (fuel ?? ReadNumber(FuelWeightVariable));
        }

        /// <summary>The weight of the fuel in the tanks the state holds, in pounds; null when it holds none.</summary>
        private double? FuelWeight()
        {
            var tanks = _values.Keys
                .Where(key => key.StartsWith(TankPrefix, StringComparison.OrdinalIgnoreCase) &&
                    key.EndsWith(TankQuantitySuffix, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (tanks.Count == 0)
            {
                return null;
            }
            double perGallon = _values.ContainsKey(FuelWeightPerGallonVariable)
                ? ReadNumber(FuelWeightPerGallonVariable)
                : DefaultFuelWeightPerGallon;
            return tanks.Sum(tank => ReadNumber(tank)) * perGallon;
        }

        /// <summary>
        /// The bytes of a client data area, given in the state as a base64 string under the area's
        /// name; anything else reads as no bytes (zeros, once the caller pads them).
        /// </summary>
        internal byte[] ReadBytes(string name)
        {
            if (Get(name) is string text)
            {
                try
                {
                    return Convert.FromBase64String(text.Trim());
                }
                catch (FormatException)
                {
                }
            }
            return new byte[0];
        }

        /// <summary>The entries whose names start with prefix and whose values are JSON objects.</summary>
        internal List<KeyValuePair<string, JObject>> ReadObjects(string prefix)
        {
            return _values
                .Where(entry => entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && entry.Value is JObject)
                .Select(entry => new KeyValuePair<string, JObject>(entry.Key, (JObject)entry.Value))
                .ToList();
        }

        /// <summary>
        /// Keeps a JSON entry that a client changed in place, so that it stands like a written value
        /// until the file names that entry again.
        /// </summary>
        internal void Touch(string name)
        {
            if (_values.TryGetValue(name, out object value))
            {
                _written[name] = value;
                Persist(name, value);
            }
        }

        /// <summary>Stores a value a client wrote (a double or a string).</summary>
        internal void Write(string name, object value)
        {
            name = name.Trim();
            _values[name] = value;
            _written[name] = value;
            Persist(name, value);
        }

        /// <summary>
        /// Writes a client's change into the state file too, so another program playing the same
        /// simulator sees it, and a program that rewrites the file for its own variables keeps it.
        /// One program at a time changes the file: it holds a lock file beside it (created
        /// exclusively; one left by a program that ended is taken over after two seconds), reads
        /// the file, sets the entry and replaces the file, unless the file changed meanwhile, when
        /// it starts again. A file that cannot be changed just now keeps the write in this program.
        /// </summary>
        private void Persist(string name, object value)
        {
            using (AddOnStandIns.SimulatorStateFile.HoldFileLock(_path + ".lock"))
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        var before = new FileInfo(_path);
                        JObject state = JObject.Parse(File.ReadAllText(_path));
                        state[name] = value as JToken ?? JToken.FromObject(value);
                        string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        File.WriteAllText(temp, state.ToString());
                        var now = new FileInfo(_path);
                        if (now.Exists && now.LastWriteTimeUtc == before.LastWriteTimeUtc && now.Length == before.Length)
                        {
                            File.Replace(temp, _path, null);
                            return;
                        }
                        File.Delete(temp);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
                    {
                        return;
                    }
                }
            }
        }
    }
}
