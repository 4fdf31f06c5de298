/*
 * The temperature reading the temperature client held before its latest one, as TempConverter
 * keeps it when a new reading arrives; the telemetry loop prints it next to the current values.
 */
namespace ralveRio
{
    internal sealed class PreviousTempData
    {
        public PreviousTempData(double ambientTemperature, double seaLevelTemperature)
        {
            this.ambientTemperature = ambientTemperature;
            this.seaLevelTemperature = seaLevelTemperature;
        }

        /// <summary>The previous ambient and sea-level temperatures in Celsius.</summary>
        public double ambientTemperature { get; }
        public double seaLevelTemperature { get; }
    }
}
