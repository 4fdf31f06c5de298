/*
 * State shared by the arrival ground-equipment monitor and the arrival equipment step. Every
 * observed snapshot stamps the snapshot tick, and anything that should stop a pending arrival
 * (movement, running engines, a departure preparation, a newly scheduled monitor) raises the
 * generation. Once the monitor has seen the parked, engines-off baseline hold, the arrival
 * equipment step captures the generation, aircraft and time and applies the aircraft route's
 * chocks and ground power in the background, cancelling itself when any of them changes.
 */
namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Raised with Interlocked; a step that captured an older value stops.
        /// </summary>
        private static long _arrivalEquipmentGeneration;

        /// <summary>
        /// Environment.TickCount64 of the last observed snapshot; 0 until the first.
        /// </summary>
        private static long _arrivalEquipmentSnapshotTick;

        /// <summary>
        /// Starts the arrival equipment step for the aircraft as it is now. The step waits until
        /// the aircraft has stayed parked for 30 seconds from this call before it writes anything;
        /// its errors are logged by the step itself.
        /// </summary>
        internal static void StartArrivalGroundEquipment()
        {
            var scope = new ArrivalEquipmentScope
            {
                generation = Interlocked.Read(ref _arrivalEquipmentGeneration),
                title = Location.title ?? "",
                identity = Program.GetAircraftIdentitySnapshot(),
                start = Environment.TickCount64
            };
            _ = Task.Run(scope.ApplyAsync);
        }
    }
}
