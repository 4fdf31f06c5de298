/*
 * Data has two roles. Its static members are the simulator link state: IsConnected (a SimConnect
 * session is open), IsRunning (the simulator is delivering data) and FuelTanksStatus, the capacity
 * and level of every fuel tank in kilograms, keyed by the FuelTank names the fuel routes use. An
 * instance of Data is the position packet of the legacy message loop (DataRequests.POSITION in
 * Program.SimConnectLoop): a sequential record that SimConnect fills field by field, so the
 * POSITION data definition must add its variables in the order of the instance fields below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ralveRio
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal sealed class Data
    {
        /// <summary>
        /// The fuel tanks of the simulator's fuel system, in the order of the fuel capacity and
        /// fill-level packets; the names are also the tank keys of the fuel routes.
        /// </summary>
        public enum FuelTank
        {
            CENTER,
            CENTER2,
            CENTER3,
            EXTERNAL1,
            EXTERNAL2,
            LEFTAUX,
            LEFT,
            LEFTTIP,
            RIGHTAUX,
            RIGHT,
            RIGHTTIP
        }

        /// <summary>True while a SimConnect session is open; cleared when it drops or quits.</summary>
        public static bool IsConnected;

        /// <summary>True while the simulator is running and delivering data; cleared with IsConnected.</summary>
        public static bool IsRunning;

        /// <summary>
        /// One entry per tank from the start, so the capacity and fill-level callbacks can update
        /// any tank by key. Levels and capacities are kilograms.
        /// </summary>
        public static readonly Dictionary<FuelTank, FuelStatus> FuelTanksStatus =
            Enum.GetValues(typeof(FuelTank)).Cast<FuelTank>().ToDictionary(tank => tank, tank => new FuelStatus());

        // POSITION packet, in data-definition order.
        public double Latitude;
        public double Longitude;
        /// <summary>Altitude in feet (INT32).</summary>
        public int Altitude;
        /// <summary>Height above ground in feet.</summary>
        public double AltitudeAGL;
        /// <summary>Ground speed in knots.</summary>
        public double GroundSpeed;
        /// <summary>Vertical speed in feet per minute (INT32).</summary>
        public int VerticalSpeedFPM;
        /// <summary>Airport identifier the weather code takes as the departure airport (STRING8).</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string ICAO_ID;
        /// <summary>Group name the weather and sun-cycle code look up (STRING256).</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string group;
    }
}
