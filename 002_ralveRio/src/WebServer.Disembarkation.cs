/*
 * The shared state of arrival disembarkation (WebServer.AircraftProfiles, .DisembarkationCycle,
 * .AircraftReset, .TurnaroundPanel, .GsxDeboardingStart): the single offer for the flight that has
 * just arrived, the lock every reader and writer takes around it, the client the disembarkation's
 * own payload reset is posted with, and the offer's derived members. It also starts a
 * disembarkation from the turnaround panel: the same cycle the disembarkation endpoint runs,
 * through GSX deboarding while GSX is running and through an instant payload reset otherwise, and
 * it saves the offer when the panel closes it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Guards _disembarkOffer and every field of the offer it holds.
        /// </summary>
        private static readonly object _disembarkLock = new object();

        /// <summary>
        /// The disembarkation offer of the flight that has just arrived, or null; replaced by
        /// OfferDisembarkation and read and changed only under _disembarkLock.
        /// </summary>
        private static DisembarkOffer? _disembarkOffer;

        /// <summary>
        /// The reason a flight-plan import is refused while a disembarkation is running.
        /// </summary>
        private const string DisembarkationImportBlockedMessage =
            "A disembarkation is in progress. Import the next flight plan once passengers and cargo have left the aircraft.";

        /// <summary>
        /// Posts the payload part of a disembarkation reset to the connector's own route; the
        /// four-minute timeout covers aircraft whose payload write waits for their EFB.
        /// </summary>
        private static readonly HttpClient _disembarkationResetHttpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(4) };

        private sealed partial class DisembarkOffer
        {
            /// <summary>
            /// Set once the pilot asked GSX to complete the deboarding now from the turnaround
            /// panel.
            /// </summary>
            public bool ManualCompletionRequested;

            /// <summary>
            /// Set when the pilot closed the offer from the turnaround panel.
            /// </summary>
            public bool Dismissed;

            /// <summary>
            /// True while the payload reset that ends the disembarkation runs.
            /// </summary>
            public bool Completing => Phase == "completing";

            /// <summary>
            /// An offer can be closed while no disembarkation or securing step is running on it
            /// and it was not closed already.
            /// </summary>
            public bool Dismissible => !Dismissed
                && Phase is not ("requesting" or "triggered" or "completing")
                && SecurePhase != "securing";
        }

        /// <summary>
        /// Commences disembarkation of the offered arrival flightId from the turnaround panel,
        /// through the disembarkation endpoint's CommenceDisembarkationAsync: with GSX running it
        /// requests GSX deboarding and leaves its completion to the background monitor; otherwise
        /// it clears the payload at once (MSFS instant). A start that fails puts the offer back to
        /// offered with the error and rethrows. An offer already past offered is left as it is.
        /// </summary>
        private static async Task<JObject> StartArrivalDisembarkationAsync(string flightId)
        {
            RequireSupportedAircraft();
            string method = Program.IsGsxRemoteV2Connected && Program.IsGsxRemoteV2GsxRunning ? "gsx" : "msfs_instant";
            if (!await CommenceDisembarkationAsync(flightId, method))
                return new JObject { ["success"] = true, ["message"] = "Disembarkation is already under way." };
            return new JObject
            {
                ["success"] = true,
                ["message"] = method == "gsx" ? "GSX deboarding started." : "Passengers and cargo disembarked instantly."
            };
        }

        /// <summary>
        /// Writes the current arrival offer, with whether the pilot closed it, to the signed-in
        /// user's ArrivalState.json. Called under _disembarkLock; a failed write is only logged.
        /// </summary>
        private static void SaveState()
        {
            if (!UserDataStorage.IsBound)
                return;
            try
            {
                string path = Path.Combine(UserDataStorage.UserRoot, "ArrivalState.json");
                var state = _disembarkOffer == null
                    ? new JObject()
                    : new JObject
                    {
                        ["id"] = _disembarkOffer.Id,
                        ["aircraft"] = _disembarkOffer.Aircraft,
                        ["phase"] = _disembarkOffer.Phase,
                        ["securePhase"] = _disembarkOffer.SecurePhase,
                        ["dismissed"] = _disembarkOffer.Dismissed,
                        ["savedUtc"] = DateTime.UtcNow
                    };
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, state.ToString(Formatting.Indented));
                File.Move(tmp, path, true);
            }
            catch (Exception ex)
            {
                Log.WriteLog("[Disembarkation] Could not save the arrival state: " + ex.Message);
            }
        }
    }
}
