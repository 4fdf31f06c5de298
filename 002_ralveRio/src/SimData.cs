/*
 * The simulator values a saved screenshot's metadata entry records: the aircraft title, where it
 * was (degrees, feet above sea level) and the simulator's day of the year, year and UTC time, as
 * the main poll loop last stored them in Location.
 */
namespace ralveRio
{
    internal sealed class SimData
    {
        public string Title { get; set; } = "";
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double AltitudeAMSL { get; set; }
        public double Day { get; set; }
        public double Year { get; set; }
        public double ZuluTime { get; set; }
    }
}
