/*
 * One payload station of the user aircraft as the aircraft-data packet reports it: its 1-based
 * station index, its name (blank names become "Station N") and its weight in pounds. Location
 * keeps the reported list, the payload writers choose their passenger and cargo stations from it,
 * and the simulator-data route returns it as it is.
 */
namespace ralveRio
{
    internal sealed class PayloadStationInfo
    {
        public int Index { get; set; }
        public string Name { get; set; } = "";
        /// <summary>Station weight in pounds, rounded to one decimal.</summary>
        public double WeightLb { get; set; }
    }
}
