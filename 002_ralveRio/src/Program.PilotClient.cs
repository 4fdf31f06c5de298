/*
 * The pilot-client link the turnaround panel reaches when a disembarkation decision ends without
 * GSX: it clears the menu flags the client raised for that decision. The connector opens no such
 * link itself (the vPilot bridge only posts messages), so the field stays null unless a client
 * attaches, and the panel's null-conditional calls then do nothing.
 */
using System.Collections.Concurrent;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>The attached pilot client, or null when none is attached.</summary>
        internal static PilotClientConnection pilotClientConnection;

        /// <summary>An attached pilot client and the menu flags it has raised.</summary>
        internal sealed class PilotClientConnection
        {
            /// <summary>Raised flags by name.</summary>
            public ConcurrentDictionary<string, bool> MenuFlags { get; } = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>Drops every raised menu flag.</summary>
            public void ClearMenuFlags() => MenuFlags.Clear();
        }
    }
}
