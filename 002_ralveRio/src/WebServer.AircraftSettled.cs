/*
 * The wait a ground-service sequence makes before its next command: the ground-services add-on
 * must have let go of a service (and, when asked, of every service), and, when asked, the
 * aircraft must stand still on the ground, continuously for a settling time. It reads the GSX
 * L-var snapshot the simulator session keeps fresh and the live aircraft state, as the other GSX
 * waits beside it do.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Polls every 250 ms until the settled condition has held for stableFor, and returns
        /// true; returns false when timeout passes first. Settled means: the GSX snapshot is
        /// fresh and the named service (Boarding, Deboarding, Catering, Refueling, Departure or
        /// Deicing) is neither requested nor active; with requireNoOwnerService no service is;
        /// with requireAircraftState the aircraft is connected, on the ground and not moving.
        /// Cancellation ends the wait with an OperationCanceledException.
        /// </summary>
        private static async Task<bool> WaitForAircraftSettledAsync(
            string serviceName,
            TimeSpan timeout,
            TimeSpan stableFor,
            CancellationToken token,
            bool requireNoOwnerService = false,
            bool requireAircraftState = true)
        {
            DateTime startedAt = DateTime.UtcNow;
            DateTime? settledSince = null;
            while (DateTime.UtcNow - startedAt < timeout)
            {
                token.ThrowIfCancellationRequested();
                if (IsAircraftSettled(serviceName, requireNoOwnerService, requireAircraftState))
                {
                    settledSince ??= DateTime.UtcNow;
                    if (DateTime.UtcNow - settledSince.Value >= stableFor)
                    {
                        return true;
                    }
                }
                else
                {
                    settledSince = null;
                }

                await Task.Delay(250, token);
            }

            return false;
        }

        /// <summary>One sample of the condition WaitForAircraftSettledAsync waits for.</summary>
        private static bool IsAircraftSettled(string serviceName, bool requireNoOwnerService, bool requireAircraftState)
        {
            JObject snapshot = JObject.FromObject(Program.GetGsxLVarSnapshot());
            if (snapshot["Fresh"]?.Value<bool?>() != true || snapshot["Services"] is not JObject services)
            {
                return false;
            }

            if (services[serviceName]?["RequestedOrActive"]?.Value<bool?>() != false)
            {
                return false;
            }

            if (requireNoOwnerService &&
                services.Properties().Any(service => service.Value["RequestedOrActive"]?.Value<bool?>() != false))
            {
                return false;
            }

            return !requireAircraftState ||
                (Location.Connected && Location.OnGround && double.IsFinite(Location.groundspeed) && Location.groundspeed <= 0.5);
        }
    }
}
