/*
 * The client events the connector exchanges with the in-sim script on the telemetry connection.
 * The script events are mapped to ids from BaseEventId up, in the order of EventDefs: the
 * aircraft-selected events (LanroNor.AircraftSelected.1 to .9, a choice of one of the overhead
 * activity markers), which the connection receives, and the cockpit visibility event, which the
 * connector sends (1 while the cockpit view is shown, 0 otherwise) and does not listen to itself.
 * The script's fixed events, a SimBrief file dropped and a frame capture, are mapped to their
 * EVENTS ids. The receive handler tells the ranges apart by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal partial class Program
    {
        internal static class ScriptEventService
        {
            /// <summary>Id of the first script event; EventDefs[i] has id BaseEventId + i.</summary>
            internal const int BaseEventId = 1000;

            /// <summary>Prefix of the aircraft-selected events; the marker number (1 to 9) follows it.</summary>
            internal const string AircraftSelectedEventPrefix = "LanroNor.AircraftSelected.";

            /// <summary>The event the connector sends when the cockpit comes into or out of view.</summary>
            internal const string CockpitVisibilityEvent = "LanroNor.CockpitVisibility";

            /// <summary>The script events, in id order; the cockpit visibility event comes last.</summary>
            internal static readonly IReadOnlyList<string> EventDefs =
                Enumerable.Range(1, 9).Select(n => AircraftSelectedEventPrefix + n)
                    .Concat(new[] { CockpitVisibilityEvent })
                    .ToList();

            /// <summary>The notification group the received events are put in.</summary>
            private enum ScriptEventGroups
            {
                ScriptEvents = 0x53435250
            }

            private static SimConnect? _connection;
            private static bool? _lastCockpitVisible;
            private static int _lastFiredSecond = -1;

            /// <summary>
            /// Maps the script events and the fixed events on a new telemetry connection and puts
            /// every received one in the notification group; the cockpit visibility is sent on it
            /// from now on.
            /// </summary>
            internal static void RegisterEvents(SimConnect simConnect)
            {
                for (int index = 0; index < EventDefs.Count; index++)
                {
                    var eventId = (EVENTS)(BaseEventId + index);
                    simConnect.MapClientEventToSimEvent(eventId, EventDefs[index]);
                    if (EventDefs[index] != CockpitVisibilityEvent)
                    {
                        simConnect.AddClientEventToNotificationGroup(ScriptEventGroups.ScriptEvents, eventId, false);
                    }
                }

                simConnect.MapClientEventToSimEvent(EVENTS.SimbriefFileDropped, "LanroNor.SimbriefFileDropped");
                simConnect.AddClientEventToNotificationGroup(ScriptEventGroups.ScriptEvents, EVENTS.SimbriefFileDropped, false);
                simConnect.MapClientEventToSimEvent(EVENTS.FrameCaptureTriggered, "LanroNor.FrameCapture");
                simConnect.AddClientEventToNotificationGroup(ScriptEventGroups.ScriptEvents, EVENTS.FrameCaptureTriggered, false);

                _connection = simConnect;
                _lastCockpitVisible = null;
                _lastFiredSecond = -1;
            }

            /// <summary>
            /// Sends the cockpit visibility when it has changed since the last send (or not been
            /// sent on this connection), at most once per loop second. Nothing is sent before the
            /// first camera packet.
            /// </summary>
            internal static void FireCockpitVisibilityNotifications(int timeInSeconds)
            {
                SimConnect? connection = _connection;
                bool? visible = CockpitCameraStateTracker.IsCockpitView;
                if (connection == null || visible == null || timeInSeconds == _lastFiredSecond || visible == _lastCockpitVisible)
                {
                    return;
                }

                connection.TransmitClientEvent(
                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    (EVENTS)(BaseEventId + EventDefs.Count - 1),
                    visible.Value ? 1u : 0u,
                    SimConnectEventPriority.Highest,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                _lastCockpitVisible = visible;
                _lastFiredSecond = timeInSeconds;
            }
        }
    }
}
