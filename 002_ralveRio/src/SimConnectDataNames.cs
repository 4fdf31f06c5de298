/*
 * The client data areas the in-sim side publishes for the telemetry loop, and the requests that
 * read them. Each value has an area of its own, named below; the in-sim side writes a FLOAT64 at
 * the start of the number areas and up to 256 ANSI characters into the test string area. The loop
 * clears its three client data definitions on every pass, so RegisterLiveryClientData maps the
 * areas and defines them again each time, and the Request*FromSim helpers, which the loop calls on
 * the ClientDataRequests type, then ask once for each value. The numbers arrive as double in the
 * first data slot, where the loop's client data handler reads them by request id.
 */
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace ralveRio
{
    internal static class SimConnectDataNames
    {
        /// <summary>Names of the client data areas.</summary>
        internal const string IsOnGroundArea = "LanroNor.Livery.IsOnGround";
        internal const string VisOvcArea = "LanroNor.Livery.VisOVC";
        internal const string EfbBackendArea = "LanroNor.Livery.EfbBackend";
        internal const string TestStringArea = "LanroNor.Livery.TestString";

        /// <summary>Client data area ids, as four-character tags ("LVG1" to "LVG4").</summary>
        private enum LiveryClientDataAreas
        {
            IsOnGround = 0x4C564731,
            VisOvc = 0x4C564732,
            EfbBackend = 0x4C564733,
            TestString = 0x4C564734
        }

        /// <summary>Definition and request id of the test string ("LVTS"), which the loop's handler does not switch on.</summary>
        private enum TestStringIds
        {
            TestString = 0x4C565453
        }

        /// <summary>The test string area's content.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        internal struct TestStringData
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Text;
        }

        /// <summary>
        /// Maps the four areas to their ids and defines what is read from them: one double for
        /// each number, the string for the test area.
        /// </summary>
        internal static void RegisterLiveryClientData(SimConnect simConnect)
        {
            simConnect.MapClientDataNameToID(IsOnGroundArea, LiveryClientDataAreas.IsOnGround);
            simConnect.MapClientDataNameToID(VisOvcArea, LiveryClientDataAreas.VisOvc);
            simConnect.MapClientDataNameToID(EfbBackendArea, LiveryClientDataAreas.EfbBackend);
            simConnect.MapClientDataNameToID(TestStringArea, LiveryClientDataAreas.TestString);

            DefineDouble(simConnect, Program.DATA_DEFINITIONS.DEF_IS_ON_GROUND_SIM);
            DefineDouble(simConnect, Program.DATA_DEFINITIONS.DEF_VIS_OVC_SIM);
            DefineDouble(simConnect, Program.DATA_DEFINITIONS.DEF_MSFS2024_EFB_BACKEND_SIM);

            simConnect.ClearClientDataDefinition(TestStringIds.TestString);
            simConnect.AddToClientDataDefinition(TestStringIds.TestString, 0, 256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            simConnect.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, TestStringData>(TestStringIds.TestString);
        }

        private static void DefineDouble(SimConnect simConnect, Program.DATA_DEFINITIONS definition)
        {
            simConnect.AddToClientDataDefinition(definition, 0, sizeof(double), 0.0f, SimConnect.SIMCONNECT_UNUSED);
            simConnect.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, double>(definition);
        }

        private static void RequestOnce(SimConnect simConnect, LiveryClientDataAreas area, System.Enum request, System.Enum definition)
        {
            simConnect.RequestClientData(area, request, definition, SIMCONNECT_CLIENT_DATA_PERIOD.ONCE,
                SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
        }

        extension(Program.ClientDataRequests)
        {
            /// <summary>Asks once for the on-ground value (1.0 on the ground).</summary>
            public static void RequestIsOnGroundFromSim(SimConnect simConnect) =>
                RequestOnce(simConnect, LiveryClientDataAreas.IsOnGround, Program.DATA_REQUESTS.REQUEST_IS_ON_GROUND_SIM, Program.DATA_DEFINITIONS.DEF_IS_ON_GROUND_SIM);

            /// <summary>Asks once for the overcast visibility value.</summary>
            public static void RequestVisOVCFromSim(SimConnect simConnect) =>
                RequestOnce(simConnect, LiveryClientDataAreas.VisOvc, Program.DATA_REQUESTS.REQUEST_VIS_OVC_SIM, Program.DATA_DEFINITIONS.DEF_VIS_OVC_SIM);

            /// <summary>Asks once for the value of the EFB backend area.</summary>
            public static void RequestNextWeatherInSim(SimConnect simConnect) =>
                RequestOnce(simConnect, LiveryClientDataAreas.EfbBackend, Program.DATA_REQUESTS.REQUEST_MSFS2024_EFB_BACKEND_SIM, Program.DATA_DEFINITIONS.DEF_MSFS2024_EFB_BACKEND_SIM);

            /// <summary>Asks once for the test string, which shows the client data link works end to end.</summary>
            public static void RequestTestStringFromSim(SimConnect simConnect) =>
                RequestOnce(simConnect, LiveryClientDataAreas.TestString, TestStringIds.TestString, TestStringIds.TestString);
        }
    }
}
