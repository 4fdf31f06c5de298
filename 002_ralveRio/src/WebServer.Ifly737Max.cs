/*
 * Shared state and fixed data of the iFly 737 MAX integration (WebServer.AddonFuelChannels,
 * .IflyIniBuilds, .ManualDoors, .GsxTimeoutHealth, .AircraftSessionTypes, .AppInstallJob): the
 * cabin layout the passenger allocator fills (seven passenger stations, per variant), the
 * passenger-and-bag unit of the ZFW split, the EFB fuel density correction, the lock that keeps
 * ground-equipment toggles from interleaving, the airstair door cache, the GSX passenger-service
 * latch, and the HTTP client every iFly EFB Socket.IO session uses. The code names no address for
 * the iFly EFB server, so it is read from Settings.json (root.iflyEfbUrl, for example
 * "http://localhost:PORT/"); without it every EFB session fails with a message saying so. The
 * session also reads the EFB's airstair section, and the airstair snapshot answers the doors page's
 * lookup by control id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Seats per passenger station (stations 1 to 7, front to rear) of the 189-seat MAX 8
        /// cabin.
        /// </summary>
        private static readonly int[] Ifly737Max8PassengerStationCapacities = { 18, 30, 30, 30, 30, 30, 21 };

        /// <summary>
        /// Seats per passenger station of the 197-seat MAX 8-200 cabin; at least seven entries,
        /// because the 8-200 rounding correction walks stations 0 and 6 to 1.
        /// </summary>
        private static readonly int[] Ifly737Max8200PassengerStationCapacities = { 18, 30, 30, 30, 30, 30, 29 };

        /// <summary>
        /// Station order the MAX 8 seat-by-seat allocator breaks ties in: the front station first,
        /// then from the rear forward, as the 8-200 correction does.
        /// </summary>
        private static readonly int[] Ifly737MaxPassengerStationPriority = { 0, 6, 5, 4, 3, 2, 1 };

        /// <summary>
        /// Payload mass one passenger brings on the ZFW split: the fixed passenger mass plus one
        /// 20 kg checked bag, which the split books as cargo.
        /// </summary>
        private const double Ifly737MaxPassengerAndBagUnitKg = Ifly737MaxPassengerWeightKg + 20.0;

        /// <summary>
        /// Factor from the kilograms the iFly EFB shows to the kilograms the tank writer
        /// distributes: the EFB counts jet fuel at 6.7 lb per US gallon, the tank writer at 0.8 kg
        /// per litre, so the same gallons need 0.8 / 0.80283 of the EFB figure.
        /// </summary>
        private const double Ifly737MaxEfbToSimConnectFuelKg = 0.8 / (6.7 * 0.45359237 / 3.78541);

        /// <summary>
        /// Serialises iFly ground-equipment toggles (chocks and GPU), so two requests cannot undo
        /// each other's toggles.
        /// </summary>
        private static readonly SemaphoreSlim Ifly737MaxGroundEquipmentLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The airstair cache of GetCachedIfly737MaxAirStairsDoorSnapshot and AirStairsStateRead,
        /// guarded by _ifly737MaxAirStairsSnapshotLock.
        /// </summary>
        private static readonly object _ifly737MaxAirStairsSnapshotLock = new object();
        private static string _ifly737MaxAirStairsSnapshotAircraft;
        private static Ifly737MaxAirStairsDoorSnapshot _ifly737MaxAirStairsSnapshot;
        private static DateTime _ifly737MaxAirStairsSnapshotReadUtc = DateTime.MinValue;
        private static DateTime _ifly737MaxAirStairsSnapshotAttemptUtc = DateTime.MinValue;
        private static bool _ifly737MaxAirStairsSnapshotReading;
        private static DateTime _ifly737MaxAirStairsLastErrorLogUtc = DateTime.MinValue;

        /// <summary>
        /// The GSX passenger-service latch of the built-in airstairs: the aircraft it was set for
        /// and its generation, guarded by _iflyAirplaneStairsCycleLock; the counter hands out the
        /// generations.
        /// </summary>
        private static readonly object _iflyAirplaneStairsCycleLock = new object();
        private static IflyAirplaneStairsCycleState _iflyAirplaneStairsCycle;
        private static long _iflyAirplaneStairsCycleGeneration;

        /// <summary>
        /// The client of the last configured EFB address, and when the setting is read again.
        /// </summary>
        private static readonly object _ifly737MaxEfbHttpLock = new object();
        private static HttpClient _ifly737MaxEfbHttpClient;
        private static string _ifly737MaxEfbHttpBase = "";
        private static DateTime _ifly737MaxEfbHttpCheckedUtc = DateTime.MinValue;

        /// <summary>
        /// The client every iFly EFB session sends its relative Socket.IO requests through, based
        /// on Settings.json root.iflyEfbUrl. The setting is read again at most every 10 seconds
        /// and a changed address gets a new client. Throws InvalidOperationException while no
        /// valid absolute http address is set.
        /// </summary>
        private static HttpClient Ifly737MaxEfbHttp
        {
            get
            {
                lock (_ifly737MaxEfbHttpLock)
                {
                    if (_ifly737MaxEfbHttpClient == null || DateTime.UtcNow >= _ifly737MaxEfbHttpCheckedUtc)
                    {
                        string configured = (GetRootSettingString("iflyEfbUrl") ?? "").Trim();
                        _ifly737MaxEfbHttpCheckedUtc = DateTime.UtcNow.AddSeconds(10);
                        if (!Uri.TryCreate(configured.TrimEnd('/') + "/", UriKind.Absolute, out var baseAddress) ||
                            (baseAddress.Scheme != Uri.UriSchemeHttp && baseAddress.Scheme != Uri.UriSchemeHttps))
                        {
                            _ifly737MaxEfbHttpClient = null;
                            _ifly737MaxEfbHttpBase = "";
                            throw new InvalidOperationException(
                                "The iFly EFB address is not set. Add root.iflyEfbUrl (for example \"http://localhost:PORT/\", with the port the iFly EFB server listens on) to Settings.json.");
                        }
                        if (_ifly737MaxEfbHttpClient == null || _ifly737MaxEfbHttpBase != baseAddress.AbsoluteUri)
                        {
                            _ifly737MaxEfbHttpClient = new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(10) };
                            _ifly737MaxEfbHttpBase = baseAddress.AbsoluteUri;
                        }
                    }
                    return _ifly737MaxEfbHttpClient;
                }
            }
        }

        /// <summary>
        /// True for a door id the loaded aircraft's door profile gives to the built-in airstairs:
        /// a control with the id "airstairs" or the airstair option L:var, as the airstairs entry
        /// of the doors page uses.
        /// </summary>
        private static bool IsIfly737MaxAirStairsDoorId(int doorId)
        {
            if (doorId <= 0)
                return false;
            var rule = ResolveAircraftProfile(Program.GetAircraftIdentitySnapshot().AircraftFolder)
                ?.Doors?.ToObject<DoorAircraftRouteRule>();
            return (rule?.DoorControls ?? new List<GsxDoorControl>()).Any(control =>
                control.DoorId == doorId &&
                (string.Equals(control.Id, "airstairs", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(control.Lvar, "L:VC_Airstair_Display_VAL", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// True when the airstairs are installed and extended: an open fraction of 0.999 or more,
        /// the threshold the door checks read as open.
        /// </summary>
        private static bool IsIfly737MaxAirStairsDeployed(bool installed, double openFraction)
        {
            return installed && double.IsFinite(openFraction) && openFraction >= 0.999;
        }

        private sealed partial class Ifly737MaxEfbSession
        {
            /// <summary>
            /// The EFB's airstair section: AIRSTAIR_Installed (1 when the built-in airstair option
            /// is installed) and AIRSTAIR_DoorOpenFraction.
            /// </summary>
            internal async Task<JObject> ReadAirstairAsync()
            {
                return await ReadDataSectionAsync("airstair", "airstair").ConfigureAwait(false);
            }
        }

        private sealed partial class Ifly737MaxAirStairsDoorSnapshot
        {
            /// <summary>
            /// The doors-page lookup by control id: "airstairs" (any case) answers the open
            /// fraction, clamped to 0 (retracted) to 1 (extended), while the airstairs are
            /// installed and their position is known; any other id or state answers false.
            /// </summary>
            public bool TryGetValue(string controlId, out double? value)
            {
                value = null;
                if (!string.Equals(controlId, "airstairs", StringComparison.OrdinalIgnoreCase) ||
                    !Installed || !OpenFraction.HasValue || !double.IsFinite(OpenFraction.Value))
                    return false;
                value = Math.Clamp(OpenFraction.Value, 0.0, 1.0);
                return true;
            }
        }
    }
}
