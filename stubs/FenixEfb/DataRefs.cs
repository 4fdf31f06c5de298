/*
 * Part of the Fenix EFB stand-in: the aircraft's data refs. A write stands until the next write of
 * that name, and a read answers the last value written (null for a name never written). Two of
 * them are aircraft state the simulator sees, so they are kept in the simulator stand-in's state
 * file instead, where the connector also reads them through SimConnect: the fuel aboard
 * (aircraft.fuel.total.amount.kg, the tanks of the state) and ground power
 * (groundservice.groundpower, the L:var the Fenix aircraft profile's GPU monitor reads).
 */
using System.Collections.Concurrent;
using AddOnStandIns;
using Newtonsoft.Json.Linq;

namespace FenixEfb
{
    internal static class DataRefs
    {
        public const string TotalFuelKg = "aircraft.fuel.total.amount.kg";
        public const string GroundPower = "groundservice.groundpower";
        public const string AppliedPlanId = "fenix.efb.ui.appliedSimbriefPlanId";

        /// <summary>The simulator variable ground power shows in: 1 connected, 0 not.</summary>
        public const string GroundPowerVariable = "L:FNX_GROUND_POWER_CONNECTED";

        private static readonly ConcurrentDictionary<string, JToken> Values = new ConcurrentDictionary<string, JToken>();

        public static JToken Read(string name) => name switch
        {
            TotalFuelKg => SimulatorStateFile.FuelKg(SimulatorStateFile.Read()),
            GroundPower => SimulatorStateFile.Number(SimulatorStateFile.Read(), GroundPowerVariable) >= 0.5,
            _ => Values.TryGetValue(name, out JToken value) ? value.DeepClone() : JValue.CreateNull(),
        };

        public static void Write(string name, JToken value)
        {
            switch (name)
            {
                case TotalFuelKg:
                    SimulatorStateFile.Update(state => SimulatorStateFile.SetFuelKg(state, value.Value<double>()));
                    break;
                case GroundPower:
                    SimulatorStateFile.Update(state => state[GroundPowerVariable] = value.Value<bool>() ? 1 : 0);
                    break;
                default:
                    Values[name] = value.DeepClone();
                    break;
            }
        }
    }
}
