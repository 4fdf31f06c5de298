/*
 * The program's side of arrival ground equipment: the check the aircraft-specific equipment
 * sequences run between their steps, and the hand-over from the arrival monitor once the parked,
 * engines-off baseline has held, which lets the web server's arrival equipment step request
 * chocks and ground power for the aircraft's route.
 */
namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// Throws OperationCanceledException when the ambient simulator operation was cancelled or
        /// replaced, or its aircraft changed or left the ground; does nothing outside such an
        /// operation.
        /// </summary>
        internal static void CheckArrival()
        {
            SimOperationRecovery.Current?.ValidateCurrentOperation();
        }

        /// <summary>
        /// Called by the arrival monitor when the aircraft has stayed parked with its engines off;
        /// from this baseline the web server applies the arrival equipment for the aircraft.
        /// </summary>
        internal static void SetArrivalGroundEquipmentToDisconnected()
        {
            Log.WriteLog("[GROUND Equipment] Arrival baseline observed: aircraft parked with engines off.");
            WebServer.StartArrivalGroundEquipment();
        }
    }
}
