/*
 * One airstair retraction as the guard ThrowIfAirstairOperationInvalid checks it between steps:
 * the caller's token, the SimConnect connection the retraction started on and the aircraft title
 * it is for. A change of any of them cancels the retraction.
 */
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal struct AirstairOperation
    {
        /// <summary>
        /// Cancels the retraction when it fires.
        /// </summary>
        public CancellationToken token;

        /// <summary>
        /// The connection the retraction was started on; a replaced connection cancels it.
        /// </summary>
        public SimConnect connection;

        /// <summary>
        /// The aircraft title captured at the start, compared exactly with the loaded title.
        /// </summary>
        public string title;
    }
}
