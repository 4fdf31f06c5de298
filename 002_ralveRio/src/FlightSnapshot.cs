/*
 * Mutable holder for one moment of flight state: time, position, speeds, ground flag and landing
 * rate, plus optional track, wind, visibility and touchdown values that stay null until set.
 */
namespace ralveRio;

public sealed class FlightSnapshot
{
    public DateTime Utc { get; set; }
    public string? Title { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double AltitudeFt { get; set; }
    public double GroundSpeedKt { get; set; }
    public bool OnGround { get; set; }
    public double LandingRateFpm { get; set; }
    /// <summary>
    /// Starts as an empty list, so it is never null unless a caller assigns null; it holds one flag
    /// per entry.
    /// </summary>
    public List<bool> EnginesRunning { get; set; } = new();

    public double VSFPM { get; set; }
    public double? TrackTrueDeg { get; set; }
    public double? WindDirectionDegTrue { get; set; }
    public double? WindSpeedKt { get; set; }
    public double? VisibilityM { get; set; }
    public double? TouchdownLatitude { get; set; }
    public double? TouchdownLongitude { get; set; }
    public double? TouchdownNormalVelocityFps { get; set; }
    /// <summary>The simulation rate at this reading (0 where a snapshot was not read live).</summary>
    public double SimRate { get; set; }
}
