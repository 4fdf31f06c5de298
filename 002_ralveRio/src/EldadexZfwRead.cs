/*
 * What one ELDADEX 737 zero-fuel-weight read is bound to: its cancellation token, the SimConnect
 * session and the aircraft title it was started for. ThrowIfEldadexZfwReadInvalid takes it by
 * reference and cancels the read once any of them no longer holds.
 */
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal struct EldadexZfwRead
    {
        /// <summary>Cancels the read.</summary>
        public CancellationToken token;

        /// <summary>The session the read was started on.</summary>
        public SimConnect connection;

        /// <summary>The exact aircraft title the read was started for.</summary>
        public string title;
    }
}
