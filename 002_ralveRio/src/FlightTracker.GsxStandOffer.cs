/*
 * The arrival stand offer that the tablet's stand-offer route (WebServer.GsxStandOfferRoutes) asks
 * about. A flight has one offer: it is pending from touchdown (OnUtc) until block-in (InUtc) when
 * the flight has a planned destination, and it can be claimed once, for that destination only. The
 * claim is remembered per flight id and written to the community flight log, where the stand chosen
 * in RouteManual is added later.
 */
using System;
using System.Threading.Tasks;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        private static readonly object _gsxStandOfferLock = new object();
        /// <summary>
        /// Id of the flight whose offer has been claimed; empty while none has.
        /// </summary>
        private static string _gsxStandOfferClaimedFlightId = "";

        /// <summary>
        /// True while the current flight has landed, is not yet at the gate, has a planned
        /// destination and its offer has not been claimed.
        /// </summary>
        internal static bool HasPendingGsxStandRouteManualOffer()
            => TryGetPendingGsxStandOffer(out _, out _, out _);

        /// <summary>
        /// As HasPendingGsxStandRouteManualOffer, for a pending offer at the given airport.
        /// </summary>
        internal static bool HasPendingGsxStandRouteManualOfferForDestination(string airportIcao)
            => TryGetPendingGsxStandOffer(out _, out string destination, out _)
               && string.Equals(destination, (airportIcao ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Claims the pending offer for the given airport once; the flight number (or the
        /// callsign, or the flight id) comes back for the tablet.
        /// </summary>
        internal static bool TryClaimGsxStandRouteManualOffer(string airportIcao, out string flightNumber)
        {
            flightNumber = "";
            string airport = (airportIcao ?? "").Trim().ToUpperInvariant();
            string claimedFlightId;
            lock (_gsxStandOfferLock)
            {
                if (!TryGetPendingGsxStandOffer(out claimedFlightId, out string destination, out string number)
                    || !string.Equals(destination, airport, StringComparison.OrdinalIgnoreCase))
                    return false;
                _gsxStandOfferClaimedFlightId = claimedFlightId;
                flightNumber = number;
            }

            string claimedNumber = flightNumber;
            _ = Task.Run(async () =>
            {
                try
                {
                    using var database = await CommunityFlightLogDatabase.OpenCurrentAsync(true);
                    await database.RecordClaimedOfferAsync(claimedFlightId, claimedNumber, airport);
                }
                catch (Exception ex)
                {
                    Log.WriteLog("[GSX Stand Offer] Could not record the claimed offer: " + ex.Message);
                }
            });
            return true;
        }

        private static bool TryGetPendingGsxStandOffer(out string flightId, out string destination, out string flightNumber)
        {
            flightId = "";
            destination = "";
            flightNumber = "";
            lock (_sync)
            {
                TrackedFlight? flight = _currentFlight;
                if (flight == null
                    || !string.IsNullOrWhiteSpace(flight.CompletedUtc)
                    || string.IsNullOrWhiteSpace(flight.OnUtc)
                    || !string.IsNullOrWhiteSpace(flight.InUtc))
                    return false;
                destination = (flight.ExpectedArr ?? "").Trim().ToUpperInvariant();
                if (destination.Length == 0)
                    return false;
                flightId = flight.Id;
                flightNumber = !string.IsNullOrWhiteSpace(flight.UserFlightNo) ? flight.UserFlightNo.Trim()
                    : !string.IsNullOrWhiteSpace(flight.ExpectedCS) ? flight.ExpectedCS.Trim()
                    : flight.Id;
            }
            lock (_gsxStandOfferLock)
            {
                return !string.Equals(_gsxStandOfferClaimedFlightId, flightId, StringComparison.Ordinal);
            }
        }
    }
}
