/*
 * A landing that has just been recorded and may still be refined. ObserveTouchdown creates one at
 * first ground contact and keeps it while later snapshots arrive within a few seconds of contact;
 * ApplyTouchdownTelemetry then fixes the landing's position from the simulator's touchdown
 * coordinates and may replace its rate with the simulator's touchdown normal velocity. The
 * snapshots before and at contact are kept so that a touchdown value can be recognised as new.
 */
namespace ralveRio
{
    internal sealed class PendingTouchdownCorrection
    {
        /// <summary>
        /// The landing event already added to the flight; refinements change it in place.
        /// </summary>
        public LandingEvent Landing { get; set; } = new LandingEvent();

        /// <summary>
        /// The last airborne snapshot before contact, whose touchdown values are the baseline a
        /// new touchdown reading must differ from.
        /// </summary>
        public FlightSnapshot BeforeContact { get; set; } = new FlightSnapshot();

        /// <summary>
        /// The snapshot in which contact was detected; the refinement window runs from its time.
        /// </summary>
        public FlightSnapshot Contact { get; set; } = new FlightSnapshot();

        /// <summary>
        /// The first snapshot that reported a new touchdown position, or null until one has.
        /// </summary>
        public FlightSnapshot? PositionSample { get; set; }
    }
}
