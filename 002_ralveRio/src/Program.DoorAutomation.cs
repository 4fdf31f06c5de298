/*
 * The program's side of aircraft door automation: the connections the profile door events and
 * the BlueBird door definitions were set up on, whether BlueBird doors were handed over to GSX,
 * and the door steps the GSX boarding job asks the program for (open the passenger doors, set
 * every passenger and cargo door, set one door control, open the doors GSX still requests, the
 * settle time after a door command, and the safety warning when doors did not confirm closed).
 * The door mapping lives in the web server, so these steps hand the work to its door operations.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// The connection _profileDoorEvents was mapped on; a different connection restarts the
        /// mapping.
        /// </summary>
        private static SimConnect? _profileDoorEventConnection;

        /// <summary>
        /// The connection the BlueBird door read and write definitions were built on.
        /// </summary>
        private static SimConnect? _bbsDoorDefinitionConnection;

        /// <summary>
        /// True once BlueBird door control was handed to GSX (AUTOMATION_DOORS=1) for the aircraft
        /// of _bbsGsxHandoverGeneration; guarded by _bbsGsxHandoverLock.
        /// </summary>
        private static bool _bbsGsxDoorsReleased;

        /// <summary>
        /// How long the door safety warning waits before it checks the doors again; long enough
        /// for a pilot to close a door by hand.
        /// </summary>
        private static readonly TimeSpan DoorFailureSafetyWarningDelay = TimeSpan.FromSeconds(30);

        /// <summary>
        /// How long to let a door that was just commanded open finish moving before the next door
        /// command: cargo doors (sections 6 to 9) travel longer than passenger and service doors.
        /// </summary>
        internal static TimeSpan GsxDoorCommandSettleMs(int sectionIndex)
            => TimeSpan.FromMilliseconds(sectionIndex >= 6 && sectionIndex < WebServer.GsxDoorSections.Length ? 3000 : 1500);

        /// <summary>
        /// Opens every GSX-mapped passenger door of the loaded aircraft for boarding.
        /// </summary>
        internal static Task OpenAllGsxPassengerAircraftDoorsAsync()
            => WebServer.SetGsxDoorGroupsOpenAsync(passengers: true, cargo: false, open: true, CancellationToken.None);

        /// <summary>
        /// Opens or closes every GSX-mapped passenger and cargo door of the loaded aircraft.
        /// </summary>
        internal static Task SetAllGsxPassengerCargoDoorsOpenAsync(bool open, CancellationToken token)
            => WebServer.SetGsxDoorGroupsOpenAsync(passengers: true, cargo: true, open: open, token);

        /// <summary>
        /// Before a closing cycle, opens the mapped doors GSX still requests open but that read
        /// closed, so the cycle closes every door GSX used.
        /// </summary>
        internal static Task OpenRouteGsxDoorGroupsIfRequiredAsync(CancellationToken token)
            => WebServer.OpenRequestedGsxDoorsAsync(token);

        /// <summary>
        /// Sets the door behind one door control: state 0 closes it, any other value opens it.
        /// </summary>
        internal static Task SetGsxDoorControlGroupAsync(object control, int state, CancellationToken token)
            => WebServer.SetDoorControlStateAsync(control, state != 0, token);

        /// <summary>
        /// After a closure epoch failed to confirm, waits a short while and, if that epoch is
        /// still unconfirmed for the same aircraft on the ground, tells the pilot to close the
        /// doors by hand before pushback.
        /// </summary>
        internal static void ScheduleDoorFailureSafetyWarning(int closureEpoch)
        {
            string title = Location.title ?? "";
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(DoorFailureSafetyWarningDelay);
                    if (!WebServer.IsDoorClosureEpochUnconfirmed(closureEpoch) || !Location.Connected || !Location.OnGround
                        || !string.Equals(Location.title, title, StringComparison.Ordinal))
                        return;
                    Log.Warning($"Aircraft doors of closure {closureEpoch} are still unconfirmed; warning the pilot.", "GsxFuelJob");
                    WebServer.NotifyUser(title, "Aircraft doors not confirmed closed",
                        "lanroNor could not confirm that every aircraft door closed after loading. Check the doors and close any open door manually before pushback.",
                        "eBrief", "doors");
                }
                catch (Exception ex)
                {
                    Log.WriteLog("[GSX Doors] Door safety warning failed: " + ex.Message);
                }
            });
        }

        public sealed partial class MsfsInteractivePointInfo
        {
            /// <summary>
            /// True for the interactive points that are aircraft doors: type 0 (main exits) and
            /// type 1 (cargo doors).
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public bool IsDoor => Type == 0 || Type == 1;
        }
    }
}
