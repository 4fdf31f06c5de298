/*
 * The GSX remote API v2 state as GetGsxRemoteV2State hands it out: the connection facts, deep
 * clones of the hello and snapshot frames, and two views the turnaround panel reads by name. The
 * plan id is the request id of the GSX order the connector is running, and the stairs view
 * carries the snapshot's Deboarding service state and the title of the GSX menu while it is
 * shown, so the panel can tell whether a disembarkation is still active in GSX. The menu-driving
 * aborts of the GSX order read three more members: the shown menu's title, the topic of the last
 * event frame, and whether the add-on reports its menu held open elsewhere.
 */
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// The state view built under _gsxRemoteV2Lock; callers read it directly or serialise it
        /// with JObject.FromObject, which gives the same property names.
        /// </summary>
        public sealed class GsxRemoteV2StateView
        {
            public bool Available { get; init; }
            public bool Connected { get; init; }
            public bool GsxRunning { get; init; }
            public long SessionGeneration { get; init; }
            public int Port { get; init; }
            public string ConnectedAtUtc { get; init; } = "";
            public string LastMessageUtc { get; init; } = "";
            public string LastError { get; init; }
            public JObject Hello { get; init; }
            public JObject Snapshot { get; init; }
            public bool MenuShown { get; init; }
            public JToken Message { get; init; }
            public JToken Receipt { get; init; }
            public JObject Refueling { get; init; }
            public object departureProgress { get; init; }

            /// <summary>
            /// True while the add-on reports its menu open to another observer (the snapshot's
            /// menuOpen flag, which no other line of the connector names: read as the plain
            /// counterpart of menuShown); null when the add-on sends no such flag. It is not
            /// menuShown: the menu this connector opens and reads is shown while this stays false.
            /// </summary>
            public bool? IsGsxMenuOpen { get; init; }

            /// <summary>
            /// The topic of the last event frame of this session, or ""; GSX_MENU_CLOSED tells that
            /// the menu is closed to this connector.
            /// </summary>
            public string LastEvent { get; init; } = "";

            /// <summary>The title of the GSX menu while one is shown, else "".</summary>
            public string MenuTitle { get; init; } = "";

            /// <summary>The request id of the connector's running GSX order, or "".</summary>
            public string ActivePlanId { get; init; } = "";

            /// <summary>The disembarkation side of the snapshot; never null.</summary>
            public GsxStairsView Stairs { get; init; } = new();
        }

        /// <summary>
        /// Deboarding as the snapshot reports it: State.DisembarkProcess.State.ValueString is the
        /// Deboarding service's state text and State.ActiveDisembark.GUI.TopicValue is the title
        /// of the GSX menu while one is shown.
        /// </summary>
        public sealed class GsxStairsView
        {
            public GsxStairsStateView State { get; init; } = new();

            /// <summary>Builds the view from a (cloned) snapshot; a null snapshot gives empty values.</summary>
            internal static GsxStairsView FromSnapshot(JObject snapshot)
            {
                JObject deboarding = FindGsxRemoteV2Service(snapshot, "Deboarding");
                string menuTitle = GsxRemoteV2MenuTitle(snapshot);
                return new GsxStairsView
                {
                    State = new GsxStairsStateView
                    {
                        DisembarkProcess = new GsxProcessView { State = new GsxValueView { ValueString = deboarding?["state"]?.Value<string>() ?? "" } },
                        ActiveDisembark = new GsxDisembarkView { GUI = new GsxGuiView { TopicValue = menuTitle } }
                    }
                };
            }
        }

        /// <summary>
        /// The shown menu's title as the fuel job's GetGsxFuelJobMenuTitle reads it; "" while no
        /// menu is shown or there is no snapshot.
        /// </summary>
        internal static string GsxRemoteV2MenuTitle(JObject snapshot) =>
            snapshot == null ? "" : WebServer.GetGsxFuelJobMenuTitle(snapshot);

        public sealed class GsxStairsStateView
        {
            public GsxProcessView DisembarkProcess { get; init; } = new();
            public GsxDisembarkView ActiveDisembark { get; init; } = new();
        }

        public sealed class GsxProcessView
        {
            public GsxValueView State { get; init; } = new();
        }

        public sealed class GsxValueView
        {
            public string ValueString { get; init; } = "";
        }

        public sealed class GsxDisembarkView
        {
            public GsxGuiView GUI { get; init; } = new();
        }

        public sealed class GsxGuiView
        {
            public string TopicValue { get; init; } = "";
        }
    }
}
