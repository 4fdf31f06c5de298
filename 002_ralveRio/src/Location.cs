/*
 * The latest live state of the user's aircraft as the simulator reports it. The aircraft-data
 * callback (Program.SimConnectCallbacks) writes every field on each SimConnect delivery and stamps
 * UpdateTime, and the HTTP handlers, the flight tracker and the ground-service jobs read them;
 * readers judge freshness from UpdateTime. Weights are in pounds, angles in degrees, speeds in
 * knots, altitudes in feet and the CG values are fractions of the reference chord, all as the
 * simulator sends them. Connected is cleared when the SimConnect session drops.
 */
using System;
using System.Collections.Generic;

namespace ralveRio
{
    internal static class Location
    {
        /// <summary>UTC time of the last aircraft-data callback; MinValue before the first one.</summary>
        public static DateTime UpdateTime;
        /// <summary>Mirrors Data.IsConnected at the last callback; cleared on disconnect.</summary>
        public static bool Connected;
        /// <summary>Aircraft title; null until the first callback.</summary>
        public static string title;

        public static double latitude;
        public static double longitude;
        /// <summary>Sea-level pressure, rounded to two decimals.</summary>
        public static double pressure;
        /// <summary>Prevailing visibility in metres, from ambient visibility, cloud flag and density.</summary>
        public static double VisibilityM;
        public static double heading;
        /// <summary>Magnetic track in degrees; 0 when the simulator value is not usable.</summary>
        public static double track;
        /// <summary>Airspeed, rounded to whole knots.</summary>
        public static double speed;
        public static double groundspeed;
        public static double magvar;
        public static double pitch;
        public static double roll;

        /// <summary>Fuel on board in pounds.</summary>
        public static double FOB;
        /// <summary>Total fuel capacity in US gallons; null when the simulator sends no finite value.</summary>
        public static double? FuelTotalCapacityGal;
        /// <summary>Gross weight in pounds.</summary>
        public static double GW;
        /// <summary>Empty weight in pounds.</summary>
        public static double EmptyWeight;
        public static double MaxGrossWeight;
        public static double CgPercent;
        public static double CgPercentLateral;
        public static double CgFwdLimit;
        public static double CgAftLimit;
        /// <summary>Payload station count as the simulator reports it (a number, not yet rounded).</summary>
        public static double PayloadStationCount;
        /// <summary>The named payload stations with their weights; null until the first callback.</summary>
        public static List<PayloadStationInfo> PayloadStations;

        /// <summary>Simulator day of the year.</summary>
        public static double date;
        /// <summary>Simulator zulu time in seconds since midnight.</summary>
        public static double time;
        public static double year;
        /// <summary>Height above ground, rounded to whole feet.</summary>
        public static double AGL;
        /// <summary>Vertical speed as the simulator sends it (feet per second).</summary>
        public static double VS;
        public static double HdgTrue;
        /// <summary>True track in degrees; 0 when the simulator value is not usable.</summary>
        public static double TrackTrue;
        /// <summary>Gear extension.</summary>
        public static double Gear;
        public static double AltitudeAMSL;
        public static bool OnGround;
        public static bool ParkingBrakeSet;
        /// <summary>Simulation rate; 1.0 when the simulator reports no usable rate.</summary>
        public static double SimRate;
        /// <summary>The vertical speed at the last callback, kept as the landing rate.</summary>
        public static double LandingRate;
        /// <summary>One entry per engine slot (four), true while that engine runs; null before the first callback.</summary>
        public static List<bool> EnginesRunning;
    }
}
