/*
 * One airstair deployment as the guard ThrowIfAirstairDeploymentInvalid checks it between steps:
 * the caller's token, the SimConnect connection the deployment started on and the aircraft title
 * it is for. A change of any of them cancels the deployment.
 */
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal struct AirstairDeploymentOperation
    {
        /// <summary>
        /// Cancels the deployment when it fires.
        /// </summary>
        public CancellationToken token;

        /// <summary>
        /// The connection the deployment was started on; a replaced connection cancels it.
        /// </summary>
        public SimConnect connection;

        /// <summary>
        /// The aircraft title captured at the start, compared exactly with the loaded title.
        /// </summary>
        public string title;
    }
}
