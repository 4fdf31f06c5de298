/*
 * GsxTimedDoorInventory takes stock of the aircraft doors GSX is reporting: it pairs the door
 * mapping of the loaded aircraft (ResolveGsxTimedDoors, WebServer.GsxTimedDoors) with GSX's door
 * request slots in the LVar snapshot (Program.GetGsxLVarSnapshot, DoorRequests). Each captured door
 * is a copy that carries its request slot (DoorIndex) and GSX's request level (Openness, a request
 * counting as active from 0.5 as in ObserveGsxDoorRequests), so a caller can drive every door to
 * the state GSX wants. The file also holds the derived members of the two door types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        private static class GsxTimedDoorInventory
        {
            /// <summary>
            /// Mapped doors whose section lies in [firstSection, firstSection + sectionCount) and
            /// for which GSX reports a finite request value. With requireFresh set, a snapshot
            /// older than the LVar freshness window yields no doors. purpose only names the
            /// capture in the log.
            /// </summary>
            public static List<GsxTimedDoor> Capture(JObject gsxLVarSnapshot, bool requireFresh, int firstSection, int sectionCount, string purpose)
            {
                var captured = new List<GsxTimedDoor>();
                if (gsxLVarSnapshot == null || (requireFresh && gsxLVarSnapshot["Fresh"]?.Value<bool?>() != true))
                    return captured;
                if (!(gsxLVarSnapshot["DoorRequests"] is JArray requests))
                    return captured;

                foreach (GsxTimedDoor door in ResolveGsxTimedDoors())
                {
                    int slot = door.SectionIndex;
                    if (slot < firstSection || slot >= firstSection + sectionCount || slot >= requests.Count)
                        continue;
                    JToken request = requests[slot];
                    if (request == null || (request.Type != JTokenType.Float && request.Type != JTokenType.Integer))
                        continue;
                    double value = request.Value<double>();
                    if (!double.IsFinite(value))
                        continue;
                    captured.Add(new GsxTimedDoor
                    {
                        SectionIndex = door.SectionIndex,
                        Name = door.Name,
                        Route = door.Route,
                        Control = door.Control,
                        Point = door.Point,
                        DoorIndex = slot,
                        Openness = value
                    });
                }

                Log.WriteLog($"[GSX Doors] {purpose}: {captured.Count} mapped door(s) reported by GSX" +
                    (captured.Count == 0 ? "." : ": " + string.Join(", ", captured.Select(door => $"{door.Name}={door.Openness:0.##}")) + "."));
                return captured;
            }

            /// <summary>
            /// True when a captured door has a valid section and slot and GSX's request for it is
            /// active (0.5 or more).
            /// </summary>
            public static bool IsOpen(int sectionIndex, int doorIndex, double openness)
                => sectionIndex >= 0 && doorIndex >= 0 && double.IsFinite(openness) && openness >= 0.5;
        }

        private sealed partial class GsxDoorControl
        {
            /// <summary>
            /// The profile's action name for the door control, shown on the doors page.
            /// </summary>
            public string Action { get; set; } = "";

            /// <summary>
            /// Position of the control's GSX section in GsxDoorSections; -1 when it has none.
            /// </summary>
            [JsonIgnore]
            public int LegacySectionIndex => string.IsNullOrWhiteSpace(GsxSection)
                ? -1
                : Array.IndexOf(GsxDoorSections, GsxSection);

            /// <summary>
            /// The MSFS 2024 interactive point of the control; -1 when it has none.
            /// </summary>
            [JsonIgnore]
            public int MsfsPoint => PointIndex ?? -1;
        }

        private sealed partial class GsxTimedDoor
        {
            /// <summary>
            /// GSX door request slot the door was captured from; -1 outside a capture.
            /// </summary>
            public int DoorIndex = -1;

            /// <summary>
            /// GSX's request level for the door at capture time; NaN outside a capture.
            /// </summary>
            public double Openness = double.NaN;

            /// <summary>
            /// The GSX section name of the door (its GsxDoorSections entry), else the control's own
            /// section, else the door's name.
            /// </summary>
            public string Door => SectionIndex >= 0 && SectionIndex < GsxDoorSections.Length
                ? GsxDoorSections[SectionIndex]
                : Control?.GsxSection ?? Name;
        }
    }
}
