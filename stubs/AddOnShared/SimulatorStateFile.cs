/*
 * Shared by the add-on program stand-ins (FenixEfb, FslabsSimServer, Ifly737MaxEfb, Couatl), and its
 * lock by the SimConnect stand-in: the aircraft
 * state an add-on program changes lives in the simulator stand-in's state file, the JSON object the
 * SIMCONNECT_STATE_FILE environment variable names (simulation variable names to numbers, in the
 * simulator's units: US gallons, pounds), where the connector reads it back through SimConnect.
 * Each change reads the file, changes it and writes it back in one step (a temporary file, then a
 * replace), so the simulator never reads half a file and takes the change as the file's new state;
 * it holds the lock file the simulator's clients hold while they write into the file (FILE.lock,
 * created exclusively), so no one's change is lost.
 */
using Newtonsoft.Json.Linq;

namespace AddOnStandIns
{
    internal static class SimulatorStateFile
    {
        private const string FuelWeightPerGallonVariable = "FUEL WEIGHT PER GALLON";
        private const string TankPrefix = "FUEL TANK ";
        private const string QuantitySuffix = " QUANTITY";
        private const string CapacitySuffix = " CAPACITY";

        /// <summary>Pounds per US gallon when the state names none, as the simulator counts.</summary>
        private const double DefaultFuelWeightPerGallon = 6.7;

        public const double KgPerPound = 0.45359237;

        private static readonly object Gate = new object();

        /// <summary>
        /// The simulator's state. Throws InvalidOperationException while no simulator runs (no file
        /// named, or none there), which the caller answers as its own error.
        /// </summary>
        public static JObject Read()
        {
            string path = Environment.GetEnvironmentVariable("SIMCONNECT_STATE_FILE");
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path.Trim()))
                throw new InvalidOperationException("The simulator is not running (no state file named by SIMCONNECT_STATE_FILE).");
            return JObject.Parse(File.ReadAllText(path.Trim()));
        }

        /// <summary>Applies the change to the simulator's state and writes the state back in one step.</summary>
        public static void Update(Action<JObject> change)
        {
            string path = Environment.GetEnvironmentVariable("SIMCONNECT_STATE_FILE")?.Trim();
            lock (Gate)
            using (HoldFileLock(path + ".lock"))
            {
                JObject state = Read();
                change(state);
                File.WriteAllText(path + ".tmp", state.ToString());
                File.Replace(path + ".tmp", path, null);
            }
        }

        /// <summary>
        /// Creates the lock file exclusively, waiting while another program holds it; one left by a
        /// program that ended is taken over after two seconds. It goes when the stream is closed.
        /// </summary>
        internal static FileStream HoldFileLock(string lockPath)
        {
            var stale = DateTime.UtcNow.AddSeconds(2);
            while (true)
            {
                try
                {
                    return new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (IOException) when (DateTime.UtcNow < stale)
                {
                    Thread.Sleep(5);
                }
                catch (IOException)
                {
                    File.Delete(lockPath);
                    stale = DateTime.UtcNow.AddSeconds(2);
                }
            }
        }

        /// <summary>A number of the state; 0 when the state has none, as the simulator reads it.</summary>
        public static double Number(JObject state, string name) =>
            state?[name]?.Type is JTokenType.Integer or JTokenType.Float ? state[name].Value<double>() :
            state?[name]?.Type == JTokenType.Boolean && state[name].Value<bool>() ? 1 : 0;

        /// <summary>The fuel in the aircraft's tanks (FUEL TANK ... QUANTITY, gallons), in kilograms.</summary>
        public static double FuelKg(JObject state) =>
            Tanks(state).Sum(tank => Number(state, tank + QuantitySuffix)) * PoundsPerGallon(state) * KgPerPound;

        /// <summary>
        /// Puts a total of fuel into the tanks as an airliner is fuelled: the wing tanks first,
        /// evenly and each up to its capacity (FUEL TANK ... CAPACITY; no limit when the state has
        /// none), then the centre tanks the same way. Fuel beyond the capacity of all tanks stays out.
        /// </summary>
        public static void SetFuelKg(JObject state, double kg)
        {
            double gallons = Math.Max(0, kg) / KgPerPound / PoundsPerGallon(state);
            double Capacity(string tank) => state[tank + CapacitySuffix] != null ? Number(state, tank + CapacitySuffix) : double.MaxValue;
            foreach (var group in Tanks(state).GroupBy(tank => tank.IndexOf("CENTER", StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(group => group.Key))
            {
                var tanks = group.OrderBy(Capacity).ToList();
                for (int i = 0; i < tanks.Count; i++)
                {
                    double share = Math.Min(Capacity(tanks[i]), gallons / (tanks.Count - i));
                    state[tanks[i] + QuantitySuffix] = share;
                    gallons -= share;
                }
            }
        }

        /// <summary>The tanks the state holds, by name ("FUEL TANK LEFT MAIN" for FUEL TANK LEFT MAIN QUANTITY).</summary>
        private static List<string> Tanks(JObject state) => state.Properties()
            .Select(property => property.Name.Trim())
            .Where(name => name.StartsWith(TankPrefix, StringComparison.OrdinalIgnoreCase) && name.EndsWith(QuantitySuffix, StringComparison.OrdinalIgnoreCase))
            .Select(name => name.Substring(0, name.Length - QuantitySuffix.Length))
            .ToList();

        private static double PoundsPerGallon(JObject state) =>
            state[FuelWeightPerGallonVariable] != null ? Number(state, FuelWeightPerGallonVariable) : DefaultFuelWeightPerGallon;
    }
}
