/*
 * Part of the iFly 737 MAX EFB stand-in: the aircraft's built-in airstairs. Whether the option is
 * installed is the aircraft's L:VC_Airstair_Display_VAL (1 installed), kept in the simulator
 * stand-in's state file where the connector also reads it through SimConnect; the stairs' position
 * is kept here. A toggle sends them towards the other end, which they reach after the transit time:
 * DOOR_AIRSTAIR_Staus is 0 retracted, 1 extended or 2 moving, DOOR_AIRSTAIR_Command the end they
 * move to, AIRSTAIR_DoorOpenFraction how far out they are (0 to 1).
 */
using AddOnStandIns;
using Newtonsoft.Json.Linq;

namespace Ifly737MaxEfb
{
    internal static class Airstairs
    {
        private const string InstalledVariable = "L:VC_Airstair_Display_VAL";
        private static readonly TimeSpan Transit = TimeSpan.FromSeconds(2);

        private static readonly object Gate = new object();
        private static int _command;
        private static double _from;
        private static DateTime _movedUtc = DateTime.MinValue;

        private static bool Installed => SimulatorStateFile.Number(SimulatorStateFile.Read(), InstalledVariable) >= 0.5;

        private static double Fraction(DateTime now) =>
            _from + (_command - _from) * Math.Min(1.0, (now - _movedUtc).TotalSeconds / Transit.TotalSeconds);

        /// <summary>The EFB's airstair and door sections.</summary>
        public static JObject Data()
        {
            lock (Gate)
            {
                DateTime now = DateTime.UtcNow;
                return new JObject
                {
                    ["airstair"] = new JObject { ["AIRSTAIR_Installed"] = Installed ? 1 : 0, ["AIRSTAIR_DoorOpenFraction"] = Fraction(now) },
                    ["door"] = new JObject { ["DOOR_AIRSTAIR_Staus"] = now - _movedUtc >= Transit ? _command : 2, ["DOOR_AIRSTAIR_Command"] = _command },
                };
            }
        }

        /// <summary>
        /// Carries out a command of the EFB: JS2WASM_PNL_AirStair switches the airstair option on or
        /// off, JS2WASM_DOOR_AIRSTAIR moves installed stairs towards the other end. Returns why a
        /// command was refused, or null.
        /// </summary>
        public static string Command(string command)
        {
            lock (Gate)
            {
                if (command == "JS2WASM_PNL_AirStair")
                {
                    bool installed = Installed;
                    SimulatorStateFile.Update(state => state[InstalledVariable] = installed ? 0 : 1);
                    return null;
                }
                if (command != "JS2WASM_DOOR_AIRSTAIR") return "Unknown command " + command + ".";
                if (!Installed) return "The airstair option is not installed.";
                DateTime now = DateTime.UtcNow;
                _from = Fraction(now);
                _command = 1 - _command;
                _movedUtc = now;
                return null;
            }
        }
    }
}
