/*
 * The livery client of the telemetry connection. AttachLiveryClient creates one for each new
 * connection; it defines and requests, once a second, the title and livery name of the user
 * aircraft under its own ids. The receive handler hands it the data of the packets that answer
 * that request, and when the livery changes on the same aircraft it sets AircraftChangedLivery,
 * which opens the loop's weather and request blocks as a flight start does. Livery events
 * (LiveryEventIds) ask it for a fresh reading.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal sealed class LiveryClient
    {
        /// <summary>
        /// The data definition and periodic request id of the client ("LIVR") and the id of a
        /// one-off reading ("LIVO"), which must differ so it does not replace the periodic request;
        /// both are clear of the loop's own ids.
        /// </summary>
        private enum LiveryIds
        {
            Livery = 0x4C495652,
            LiveryOnce = 0x4C49564F
        }

        /// <summary>TITLE and LIVERY NAME, in definition order.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        private struct LiveryReading
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Title;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Livery;
        }

        private readonly SimConnect _connection;
        private bool _hasReading;

        /// <summary>Defines the reading on the connection and asks for it once a second from now on.</summary>
        public LiveryClient(SimConnect connection)
        {
            _connection = connection;
            connection.ClearDataDefinition(LiveryIds.Livery);
            connection.AddToDataDefinition(LiveryIds.Livery, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            connection.AddToDataDefinition(LiveryIds.Livery, "LIVERY NAME", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            connection.RegisterDataDefineStruct<LiveryReading>(LiveryIds.Livery);
            RequestReading(LiveryIds.Livery, SIMCONNECT_PERIOD.SECOND);
        }

        /// <summary>The aircraft title and livery of the latest reading; empty before the first.</summary>
        public string Title { get; private set; } = "";
        public string Livery { get; private set; } = "";

        /// <summary>True for the request id the client's readings arrive under.</summary>
        public bool IsOwnRequest(uint requestId) =>
            requestId == (uint)LiveryIds.Livery || requestId == (uint)LiveryIds.LiveryOnce;

        /// <summary>
        /// Takes a reading. A livery that differs, ignoring case, from the previous reading of the
        /// same aircraft counts as a livery change; a new title is an aircraft change, which the
        /// PreFlightData handler deals with.
        /// </summary>
        public void ProcessSimobjectData(object[] data)
        {
            if (data == null || data.Length == 0 || !(data[0] is LiveryReading reading))
            {
                return;
            }

            string title = (reading.Title ?? "").Trim();
            string livery = (reading.Livery ?? "").Trim();
            bool changed = _hasReading &&
                string.Equals(title, Title, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(livery, Livery, StringComparison.OrdinalIgnoreCase);

            if (changed)
            {
                Console.WriteLine($"[Livery] '{title}' changed livery from '{Livery}' to '{livery}'.");
                Program.AircraftChangedLivery = true;
            }

            Title = title;
            Livery = livery;
            _hasReading = true;
        }

        /// <summary>A livery event: asks once for a fresh reading, which arrives with the next messages.</summary>
        public void HandleEvent(Program.LiveryEventIds eventId, uint eventData)
        {
            Console.WriteLine($"[Livery] Event {eventId} ({eventData}); reading the livery again.");
            RequestReading(LiveryIds.LiveryOnce, SIMCONNECT_PERIOD.ONCE);
        }

        private void RequestReading(LiveryIds requestId, SIMCONNECT_PERIOD period)
        {
            _connection.RequestDataOnSimObject(requestId, LiveryIds.Livery, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                period, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
        }
    }
}
