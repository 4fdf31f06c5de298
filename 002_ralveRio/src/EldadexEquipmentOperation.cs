/*
 * What one equipment operation on the ground is bound to: its cancellation token, the SimConnect
 * session and the aircraft title it was started for. ThrowIfEldadexEquipmentOperationInvalid
 * takes it by reference and cancels the operation once any of them no longer holds or the
 * aircraft leaves the ground.
 */
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal struct EldadexEquipmentOperation
    {
        /// <summary>Cancels the operation.</summary>
        public CancellationToken token;

        /// <summary>The session the operation was started on.</summary>
        public SimConnect connection;

        /// <summary>The exact aircraft title the operation was started for.</summary>
        public string title;
    }
}
