/*
 * Holds one track point whose Utc time is a string that defaults to empty rather than null.
 */
namespace ralveRio;

public sealed class FlightSample
{
    public string Utc { get; set; } = "";
    public double Lat { get; set; }
    public double Lon { get; set; }
    public double AltFt { get; set; }
    public double GroundSpeedKt { get; set; }
    public bool OnGround { get; set; }
    public double VSFPM { get; set; }
}
