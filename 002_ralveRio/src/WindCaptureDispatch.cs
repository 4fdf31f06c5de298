/*
 * Dispatch of the wind capture the telemetry loop makes on each qualifying pass. The loop builds
 * a CaptureWindDirection from the current weather globals inside a query and hands the query to
 * InvokeDispatchQuery, which runs it in the background, one at a time: a pass that comes while the
 * previous query still runs is skipped, so the 100 ms loop never stacks them. Incr.cumNum counts
 * the completed dispatches and numbers the next capture. The query sends the capture through
 * AtmoService and hands the names of the changed elements back to LogChangedElements,
 * which checks them against the capture and logs what changed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class Program
    {
        internal static class WindCaptureDispatch
        {
            /// <summary>1 while a dispatched query runs.</summary>
            private static int _dispatchRunning;

            internal static class Incr
            {
                /// <summary>Completed dispatches so far; the sequence number of the next capture.</summary>
                internal static int cumNum;
            }

            /// <summary>What the loop hands to one dispatch; the query receives it as its argument.</summary>
            internal sealed class DispatchableItems
            {
            }

            /// <summary>
            /// Runs the query in the background with the dispatch's items, unless a query is still
            /// running; a failure is logged.
            /// </summary>
            internal static void InvokeDispatchQuery<TResult>(DispatchableItems items, Func<DispatchableItems, Task<TResult>> query)
            {
                if (items == null || query == null || Interlocked.CompareExchange(ref _dispatchRunning, 1, 0) != 0)
                {
                    return;
                }

                _ = Task.Run(async () =>
                {
                    try
                    {
                        await query(items);
                        Interlocked.Increment(ref Incr.cumNum);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[Weather] Wind capture dispatch failed: " + ex.Message);
                    }
                    finally
                    {
                        Volatile.Write(ref _dispatchRunning, 0);
                    }
                });
            }

            /// <summary>
            /// The wind and weather at the departure airport as one pass captured it. Values whose
            /// packet has not arrived are null.
            /// </summary>
            internal sealed class CaptureWindDirection
            {
                /// <summary>Departure airport identifier and name from the position packet.</summary>
                public string? depAapt;
                public string? diceGpTitle;
                /// <summary>Sequence number (Incr.cumNum when captured).</summary>
                public int seqNumber;
                /// <summary>The weather algorithm's JSON summary.</summary>
                public string? websitePayload;
                /// <summary>Altimeter setting in inches of mercury (29.92 without a pressure packet).</summary>
                public double baroPres;
                /// <summary>True wind direction and magnetic variation in degrees.</summary>
                public double? trueWind;
                public double? magWind;
                /// <summary>Total air and sea-level temperature in Celsius.</summary>
                public double? ambientTemp;
                public double? seaLvlTemp;
                /// <summary>The wind speed text of the weather packet, trimmed.</summary>
                public string? prevailingWindX;
                /// <summary>The built METAR and the previous one.</summary>
                public string? weatherPayloadY;
                public string? webReserve;
                /// <summary>Visibility beyond 10 km with no ceiling.</summary>
                public bool beyond;
                /// <summary>The overcast visibility value of the simulator's client data.</summary>
                public double spikeNess;
                /// <summary>A switch for the atmosphere send; the loop's captures leave it unset (null).</summary>
                public bool? atmoDiceToggle;

                private static readonly FieldInfo[] Fields = typeof(CaptureWindDirection).GetFields(BindingFlags.Public | BindingFlags.Instance);

                /// <summary>
                /// Checks the element names a send reported as changed against the capture's fields
                /// and logs each known one with its value; names that are not fields are logged as
                /// unknown.
                /// </summary>
                internal static void LogChangedElements(CaptureWindDirection capture, string[] elements)
                {
                    if (capture == null || elements == null || elements.Length == 0)
                    {
                        return;
                    }

                    var known = elements
                        .Select(name => Fields.FirstOrDefault(f => f.Name == name))
                        .Where(f => f != null)
                        .Select(f => $"{f!.Name}={Shorten(f.GetValue(capture))}")
                        .ToList();
                    var unknown = elements.Where(name => Fields.All(f => f.Name != name)).ToList();

                    Console.WriteLine($"[Weather] Capture #{capture.seqNumber} for {capture.depAapt}: " +
                        (known.Count > 0 ? string.Join(", ", known) : "no known elements") +
                        (unknown.Count > 0 ? "; unknown elements: " + string.Join(", ", unknown) : ""));
                }

                private static string Shorten(object? value)
                {
                    string text = value?.ToString() ?? "null";
                    return text.Length > 40 ? text.Substring(0, 40) + "…" : text;
                }
            }
        }
    }
}
