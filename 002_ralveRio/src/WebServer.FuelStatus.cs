/*
 * The state behind the fuelling status: the meter pair (fuel on board when the order started and
 * the ordered total), the already-at-target flag, the SimBrief request id the order belongs to,
 * the completion snapshot the fuel-on-board check compares against, and the aircraft title the
 * status was last reset for. Also the order in which a requested total fills the tanks, the GSX
 * Multiple Trips override a GSX fuel job holds while refuelling, and the earth radius the runway
 * projection beside the fuelling bookkeeping uses.
 */
using System;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Mean earth radius in metres, the value the flight tracker's distance code uses, for the
        /// local runway projection.
        /// </summary>
        private const double EarthRadiusM = 6371008.8;

        /// <summary>
        /// Tank groups in fuelling order: a group is filled before the next one gets fuel, and the
        /// two tanks of a pair share their group's fuel. Wing tanks come first (main, then
        /// auxiliary, then tip), then the centre tanks, then the external tanks. The names are the
        /// Data.FuelTank names.
        /// </summary>
        private static readonly string[][] FuelingPriority =
        {
            new[] { "LEFT", "RIGHT" },
            new[] { "LEFTAUX", "RIGHTAUX" },
            new[] { "LEFTTIP", "RIGHTTIP" },
            new[] { "CENTER" },
            new[] { "CENTER2" },
            new[] { "CENTER3" },
            new[] { "EXTERNAL1", "EXTERNAL2" }
        };

        /// <summary>Fuel on board in kg when the current order started; 0 when no meter runs.</summary>
        private static double _fuelMeterStartKg;

        /// <summary>Total fuel in kg the current order asks for; 0 when no meter runs.</summary>
        private static double _fuelMeterOrderedKg;

        /// <summary>
        /// Set when an order found the tanks already within 1% of its target, so it finished with
        /// no uplift.
        /// </summary>
        private static bool _fuelAlreadyAtTarget;

        /// <summary>SimBrief request id of the current fuel order; "" means none.</summary>
        private static string _fuelingRequestId = "";
        private static readonly object _fuelingRequestIdLock = new object();

        /// <summary>
        /// The finished fuel commands of the current order, published whole with Volatile.Write
        /// and compared with a fresh fuel-on-board reading by TryVerifyCompletedFuel.
        /// </summary>
        private static CompletedFuelCommands? _completedFuelCommands;

        /// <summary>
        /// Aircraft title the fuelling status was last reset for, so a changed aircraft can be
        /// noticed and its stale status dropped.
        /// </summary>
        private static string _lastFuelingStatusAircraftTitle = "";
        private static readonly object _fuelingStatusAircraftTitleLock = new object();

        /// <summary>
        /// Forces GSX Multiple Trips off for the running fuel job, so the truck delivers the order
        /// in one trip; the shared fuel-job override record remembers that it must be restored.
        /// </summary>
        private static void ApplyMultipleTripsOverrideForFuel()
        {
            _gsxFuelJobFeedbackOverrides.ForceMultipleTripsOff();
        }

        /// <summary>
        /// Returns Multiple Trips to the user's setting if this fuel job forced it off; a second
        /// call does nothing.
        /// </summary>
        private static void ReleaseMultipleTripsOverrideForFuel(string reason)
        {
            _gsxFuelJobFeedbackOverrides.RestoreMultipleTrips(reason);
        }
    }
}
