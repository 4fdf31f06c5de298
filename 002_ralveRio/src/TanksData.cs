/*
 * A per-tank fuel order: the requested level of each tank (a null tank is not part of the order)
 * and the duration of the fill in seconds, 0 meaning instant. The distribution code builds it
 * from a requested total, and the aircraft fuel routes read it as JSON; the member names are the
 * Data.FuelTank names and "duration", as the order JSON spells them.
 */
namespace ralveRio
{
    internal sealed class TanksData
    {
        /// <summary>Fill duration in seconds; 0 or less fills at once.</summary>
        public int duration { get; set; }

        public Tank LEFT { get; set; }
        public Tank RIGHT { get; set; }
        public Tank LEFTAUX { get; set; }
        public Tank RIGHTAUX { get; set; }
        public Tank CENTER { get; set; }
        public Tank CENTER2 { get; set; }
        public Tank CENTER3 { get; set; }
        public Tank EXTERNAL1 { get; set; }
        public Tank EXTERNAL2 { get; set; }
        public Tank LEFTTIP { get; set; }
        public Tank RIGHTTIP { get; set; }
    }
}
