/*
 * State of the profile GPU endpoint (WebServer.GroundPowerDeparture): the lock that lets one GPU
 * command run at a time, from the request check through the provider's write and the reply, so two
 * clients cannot interleave ground-power commands.
 */
using System.Threading;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Held by HandleProfileGpuSetAsync for the whole request and released after the reply.
        /// </summary>
        private static readonly SemaphoreSlim _profileGpuCommandLock = new SemaphoreSlim(1, 1);
    }
}
