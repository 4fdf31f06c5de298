/*
 * One fuel tank's capacity and fill level in kilograms, as Data.FuelTanksStatus keeps them for
 * every tank. The SimConnect capacity and fill-level packets report US gallons; the Set*Convert
 * methods turn them into kilograms with the same jet-fuel density the tank writer uses
 * (0.8 kg per litre, 3.78541 litres per gallon), so a level read back and a level written agree.
 * SendTankLevel writes a new level for one tank to the simulator through that writer.
 */
namespace ralveRio
{
    internal sealed class FuelStatus
    {
        /// <summary>Kilograms per US gallon: 0.8 kg/L times 3.78541 L/gal.</summary>
        private const double KilogramsPerGallon = 0.8 * 3.78541;

        /// <summary>Usable capacity in kilograms; 0 until the capacity packet has arrived.</summary>
        public double Capacity { get; set; }

        /// <summary>Current fill level in kilograms.</summary>
        public double Level { get; set; }

        /// <summary>
        /// Stores a capacity reported in US gallons as kilograms: 100 gal gives 302.8 kg.
        /// </summary>
        public void SetCapacityConvertGallonsToKg(double gallons)
        {
            Capacity = gallons * KilogramsPerGallon;
        }

        /// <summary>
        /// Stores a fill level reported in US gallons as kilograms.
        /// </summary>
        public void SetLevelConvertGallonsToKg(double gallons)
        {
            Level = gallons * KilogramsPerGallon;
        }

        /// <summary>
        /// Writes levelKg into the given tank in the simulator. The writer clamps the value to 0 and
        /// the known capacity and records the written level here once the write succeeded; it runs
        /// under SimOperationRecovery like the other public fuel setters.
        /// </summary>
        public void SendTankLevel(double levelKg, Data.FuelTank tank)
        {
            Program.SimOperationRecovery.Execute(() => Program.SetFuelQuantityCore(tank, levelKg));
        }
    }
}
