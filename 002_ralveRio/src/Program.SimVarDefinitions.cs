/*
 * Registers with SimConnect every simulator variable the connector reads, then attaches the
 * handlers that receive them. SetupSimconnectData fills five data definitions in turn: a large
 * aircraft-state block, fuel tank capacities, fuel tank quantities, a ground-service block of L:
 * variables and door positions, and a one-value block for a single tank. Each definition ends with
 * RegisterDataDefineStruct, so that SimConnect can marshal replies into the matching struct. Every
 * call goes through the shared _simConnect under _simConnectLifecycleLock, the same object and
 * lock the rest of the partial class uses. After the definitions it wires the receive handlers,
 * subscribes to aircraft-load events, resets the aircraft identity and asks for the current
 * loaded-aircraft state.
 */
using DiscordRPC;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using System.Xml.Serialization;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using System.Xml.XPath;


namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// Needs an open _simConnect and should run once per connection instance, because each run
        /// adds the same fields and attaches the event handlers again. Only the ground-service
        /// block catches exceptions. An exception from any other SimConnect call leaves the method
        /// at that point, so the later definitions, handlers and subscription are never set up.
        /// </summary>
        private static void SetupSimconnectData()
        {
            // The lock is taken and released around each call, not around the whole setup. Other
            // code holding _simConnectLifecycleLock can therefore run between any two
            // registrations.
            lock (_simConnectLifecycleLock)
            {
                _simConnect.RequestDataOnSimObject(DATA_REQUESTS.DEFAULT, SIMCONNECT_SIMOBJECT_TYPE.USER, 0, SIMCONNECT_PERIOD.SECOND,
              SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 50, 0);
            }
            lock (_simConnectLifecycleLock)
            {
                // Fields join the AircraftStatus layout in the order they are added. The
                // AircraftStatus struct must declare matching fields in exactly this order and
                // type, or every value after the first mismatch is read from the wrong bytes. The
                // title comes first as a fixed 256-byte string, which takes no unit, hence null.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "title", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Position is requested in degrees, unlike the touchdown coordinates further down,
                // which arrive in radians.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }

            lock (_simConnectLifecycleLock)
            {
                // Sea-level pressure in millibars, so a standard day reads about 1013.25.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "SEA LEVEL PRESSURE", "Millibars", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Heading is in degrees, while the ground track on the next field is in radians.
                // Anything comparing the two must convert first: a track of 1.5708 rad is 90
                // degrees.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "PLANE HEADING DEGREES MAGNETIC", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Radians here means a full circle is about 6.2832 rather than 360.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "GPS GROUND MAGNETIC TRACK", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Indicated airspeed and the ground speed after it are both in knots, so their
                // difference reflects wind and density effects without any unit change.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "AIRSPEED INDICATED", "Knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "GROUND VELOCITY", "Knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Magnetic variation in degrees. It sits between the magnetic heading above and
                // the true heading registered later, and relates those values.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "MAGVAR", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // All four weights in this group use pounds, so they combine without conversion.
                // For example, a total of 150000 minus 30000 of fuel minus 90000 empty leaves
                // 30000.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "TOTAL WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);  //TOTAL AIRPLANE WEIGHT
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "FUEL TOTAL QUANTITY WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Empty weight is read on every request even though it rarely changes, because it
                // belongs to this single combined layout.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "EMPTY WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Max gross weight in pounds can be compared directly with the total weight above.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "MAX GROSS WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // "percent over 100" returns a fraction, not a percentage: a CG of 25 percent
                // arrives as 0.25.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "CG PERCENT", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "CG PERCENT LATERAL", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // The forward and aft limits use the same fraction scale as the CG value, so a CG
                // of 0.25 lies within limits of 0.15 and 0.35 without any rescaling.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "CG FWD LIMIT", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "CG AFT LIMIT", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }

            lock (_simConnectLifecycleLock)
            {
                // The station count is read in the same reply as a fixed 24 stations, so it can
                // tell how many of the 24 name/weight pairs belong to the loaded aircraft.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "PAYLOAD STATION COUNT", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            // Adds 48 fields, name then weight for each station index from 1 to 24. The struct has
            // to mirror this interleaving rather than grouping all the names first.
            for (int i = 1; i <= 24; i++)
            {
                lock (_simConnectLifecycleLock)
                {
                    // Each station name is another 256-byte string, so the names alone take 24 ×
                    // 256 = 6144 bytes of every reply.
                    _simConnect.AddToDataDefinition(Definitions.AircraftStatus, $"PAYLOAD STATION NAME:{i}", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    // Station weights are in pounds, matching the aircraft weights above.
                    _simConnect.AddToDataDefinition(Definitions.AircraftStatus, $"PAYLOAD STATION WEIGHT:{i}", "pounds", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                }
            }
            lock (_simConnectLifecycleLock)
            {
                // The zulu date and time come as three separate numbers. The year is added after
                // the day of year and the time, so the struct order follows this sequence, not
                // calendar order.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "ZULU DAY OF YEAR", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "ZULU TIME", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "ZULU YEAR", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Height above ground in feet, kept separate from the two altitudes registered
                // further down.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "PLANE ALT ABOVE GROUND", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Vertical speed arrives in feet per second, not feet per minute. Multiply by 60
                // for the usual display, so 10 ft/s is 600 ft/min.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "VERTICAL SPEED", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // True track is in radians like the magnetic track, while the true heading just
                // before it is in degrees.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "GPS GROUND TRUE TRACK", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Gear extension uses "Percent" units, 0 when fully up and 100 when fully down.
                // This differs from the 0 to 1 fractions used for the CG values.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "GEAR TOTAL PCT EXTENDED", "Percent", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // PLANE ALTITUDE is the true altitude, while INDICATED ALTITUDE follows the
                // altimeter, so the two values can differ.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "INDICATED ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // The parking brake, on-ground and in-cloud flags are INT32, four bytes each. The
                // engine combustion flags below are FLOAT64 even though they are also booleans.
                // The struct needs int for the former and double for the latter at these
                // positions.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "BRAKE PARKING POSITION", "Bool", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // A plain flag, so no unit is given.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "SIM ON GROUND", null, SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Simulation rate as a multiplier: 1 at normal speed, 4 at four-times
                // acceleration.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "SIMULATION RATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Combustion flags for engines 1 to 4 are always registered, regardless of how
                // many engines the loaded aircraft has.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "ENG COMBUSTION:1", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "ENG COMBUSTION:2", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "ENG COMBUSTION:3", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "ENG COMBUSTION:4", "Bool", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            // N1 for engines 1 to 4, added after all four combustion flags. The struct therefore
            // holds four flags followed by four N1 values, not alternating pairs.
            for (int i = 1; i <= 4; i++)
            {
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.AircraftStatus, $"TURB ENG N1:{i}", "Percent", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                }
            }
            lock (_simConnectLifecycleLock)
            {
                // Wind direction in degrees and wind speed in knots, the pair needed to work out
                // head or cross wind against the headings above.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "AMBIENT WIND DIRECTION", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "AMBIENT WIND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Visibility is in meters, unlike the feet used for altitudes: 10000 m is roughly
                // 5.4 nautical miles.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "AMBIENT VISIBILITY", "meters", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Another INT32 flag; see the note on the parking brake.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "AMBIENT IN CLOUD", "Bool", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Cloud density uses the fraction scale, 0 to 1.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "ENV CLOUD DENSITY", "Percent Over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Touchdown coordinates are in radians, unlike the plane position at the top in
                // degrees. For example, 0.8727 rad is about 50 degrees.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "PLANE TOUCHDOWN LATITUDE", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "PLANE TOUCHDOWN LONGITUDE", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // The value is in feet per second, so it needs the same ×60 conversion as the
                // vertical speed above to give feet per minute.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "PLANE TOUCHDOWN NORMAL VELOCITY", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);    // get vertical speed after TOUCHDOWN EVENT from simconnect
            }
            lock (_simConnectLifecycleLock)
            {
                // Total fuel capacity is a volume in gallons, while the fuel total above is a
                // weight in pounds. Relating the two needs a fuel density.
                _simConnect.AddToDataDefinition(Definitions.AircraftStatus, "FUEL TOTAL CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Comes after the last field added to this definition, closing the aircraft-state
                // layout that AircraftStatus must match.
                _simConnect.RegisterDataDefineStruct<AircraftStatus>(Definitions.AircraftStatus);
            }


            // Fuel Capacity
            lock (_simConnectLifecycleLock)
            {
                // Eleven tank capacities in gallons. The fill-level definition below lists the
                // same eleven tanks in the same order, so field n of FuelCapacityInfo and field n
                // of FuelFillLevel describe the same tank. The fill fraction is quantity over
                // capacity: 1200 of 4800 gallons is 25 percent.
                _simConnect.AddToDataDefinition(Definitions.FuelCapacityInfo, "FUEL TANK CENTER CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelCapacityInfo, "FUEL TANK CENTER2 CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelCapacityInfo, "FUEL TANK CENTER3 CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelCapacityInfo, "FUEL TANK EXTERNAL1 CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelCapacityInfo, "FUEL TANK EXTERNAL2 CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelCapacityInfo, "FUEL TANK LEFT AUX CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelCapacityInfo, "FUEL TANK LEFT MAIN CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelCapacityInfo, "FUEL TANK LEFT TIP CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelCapacityInfo, "FUEL TANK RIGHT AUX CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelCapacityInfo, "FUEL TANK RIGHT MAIN CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelCapacityInfo, "FUEL TANK RIGHT TIP CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Closes the capacity layout; FuelCapacityInfo must hold eleven doubles in the
                // tank order above.
                _simConnect.RegisterDataDefineStruct<FuelCapacityInfo>(Definitions.FuelCapacityInfo);
            }

            // Fuel Fill Level
            lock (_simConnectLifecycleLock)
            {
                // Quantities are in gallons, the same unit as the capacities, so the two
                // definitions compare without conversion.
                _simConnect.AddToDataDefinition(Definitions.FuelFillLevel, "FUEL TANK CENTER QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelFillLevel, "FUEL TANK CENTER2 QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelFillLevel, "FUEL TANK CENTER3 QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelFillLevel, "FUEL TANK EXTERNAL1 QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelFillLevel, "FUEL TANK EXTERNAL2 QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelFillLevel, "FUEL TANK LEFT AUX QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelFillLevel, "FUEL TANK LEFT MAIN QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelFillLevel, "FUEL TANK LEFT TIP QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelFillLevel, "FUEL TANK RIGHT AUX QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelFillLevel, "FUEL TANK RIGHT MAIN QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                _simConnect.AddToDataDefinition(Definitions.FuelFillLevel, "FUEL TANK RIGHT TIP QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Closes the fill-level layout, again eleven doubles in the shared tank order.
                _simConnect.RegisterDataDefineStruct<FuelFillLevel>(Definitions.FuelFillLevel);
            }

            // GSX L:Var telemetry
            try
            {
                lock (_simConnectLifecycleLock)
                {
                    // Everything up to the flag assignment sits in one try. An exception at any
                    // field abandons the rest of this definition, but setup continues with the
                    // single-tank definition and handler wiring after the catch.
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_COUATL_STARTED", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_SET_MENU_TIMEOUT", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_SET_UI_VERBOSITY", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    // The version comes as three consecutive numbers: major, minor, build.
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_VERSION_MAJOR", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_VERSION_MINOR", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_VERSION_BUILD", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    // Service states are read as plain numbers; the values they take are set by
                    // whatever writes these L: variables, not by this code.
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_BOARDING_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_DEBOARDING_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_CATERING_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_REFUELING_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_DEPARTURE_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_DEICING_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    // Passenger counts are read as FLOAT64, so a count of 180 arrives as 180.0 and
                    // needs casting for integer use.
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_NUMPASSENGERS", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_NUMPASSENGERS_BOARDING", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_NUMPASSENGERS_DEBOARDING", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_NUMPASSENGERS_BOARDING_TOTAL", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_NUMPASSENGERS_DEBOARDING_TOTAL", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_BOARDING_CARGO", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_DEBOARDING_CARGO", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_BOARDING_CARGO_PERCENT", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_DEBOARDING_CARGO_PERCENT", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    // Fuel hose state, the running fuel counter and its maximum follow one
                    // another, so progress can be taken as counter over maximum: 3000 of 12000 is
                    // 25 percent.
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_FUELHOSE_CONNECTED", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_FUEL_COUNTER", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_FUEL_COUNTER_MAX", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_FUEL_PRICE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_VEHICLE_FUELTRUCK_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_VEHICLE_PUSHBACK_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_VEHICLE_CATERING_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_VEHICLE_PASSENGERSTAIRSFRONT_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_VEHICLE_PASSENGERSTAIRSMIDDLE_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_VEHICLE_PASSENGERSTAIRSREAR_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_VEHICLE_BAGGAGELOADERFRONT_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_VEHICLE_BAGGAGELOADERREAR_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_VEHICLE_BAGGAGELOADERMAIN_STATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    // Exit, service, cargo and main-cargo toggles are grouped here. Cargo toggle 3
                    // is added much later, after L:PowerSource, so it sits at that later position
                    // in the struct.
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_AIRCRAFT_EXIT_1_TOGGLE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_AIRCRAFT_EXIT_2_TOGGLE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_AIRCRAFT_EXIT_3_TOGGLE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_AIRCRAFT_EXIT_4_TOGGLE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_AIRCRAFT_SERVICE_1_TOGGLE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_AIRCRAFT_SERVICE_2_TOGGLE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_AIRCRAFT_CARGO_1_TOGGLE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_AIRCRAFT_CARGO_2_TOGGLE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_AIRCRAFT_MAINCARGO_TOGGLE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    // Sixteen INTERACTIVE POINT OPEN values, indexed 0 to 15, are standard sim
                    // variables placed in this same definition. With "percent" units, they read
                    // from 0 when closed to 100 when fully open.
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:0", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:1", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:2", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:3", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:4", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:5", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:6", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:7", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:8", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:9", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:10", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:11", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:12", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:13", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:14", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "INTERACTIVE POINT OPEN:15", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    // From here the definition also carries variables outside the FSDT_GSX set;
                    // they still occupy struct slots in this order.
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:INI_GSX_INTEG_ENABLED", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:7X7X_Ground_Power_Light_Connected", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:PowerSource", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    // Appended after L:PowerSource rather than beside the other cargo toggles, so
                    // the GsxLVarStatus field for it must also come at this late position.
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_AIRCRAFT_CARGO_3_TOGGLE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.AddToDataDefinition(Definitions.GsxLVarStatus, "L:FSDT_GSX_SET_REFUELING_TIME_MIN", "number", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
                }
                lock (_simConnectLifecycleLock)
                {
                    // Closes the GsxLVarStatus layout, which must mirror every field added since
                    // the start of the try.
                    _simConnect.RegisterDataDefineStruct<GsxLVarStatus>(Definitions.GsxLVarStatus);
                }
                // Set only after every call in the block has returned, so true means the whole
                // GsxLVarStatus layout was registered.
                _gsxLVarStatusDefinitionReady = true;
                // The same message goes to the console and to the log.
                Console.WriteLine("GSX LVar SimConnect definitions registered.");
                Log.WriteLog("GSX LVar SimConnect definitions registered.");
            }
            catch (Exception ex)
            {
                // Any failure clears the flag, even though fields added before the failure remain
                // in the definition. The exception is only logged, and setup continues.
                _gsxLVarStatusDefinitionReady = false;
                Console.WriteLine("GSX LVar SimConnect definition setup failed: " + ex.Message);
                Log.WriteLog("GSX LVar SimConnect definition setup failed: " + ex.Message);
            }

            lock (_simConnectLifecycleLock)
            {
                // A separate single-field definition holding just the left main tank quantity in
                // gallons.
                _simConnect.AddToDataDefinition(Definitions.FuelSetSingleTank, "FUEL TANK LEFT MAIN QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            }
            lock (_simConnectLifecycleLock)
            {
                // Registered with double as its struct type, matching the one FLOAT64 field, so
                // data for this definition is a single 8-byte value.
                _simConnect.RegisterDataDefineStruct<double>(Definitions.FuelSetSingleTank);
            }

            // Each handler is attached with +=, so a second setup on the same instance would
            // deliver every message to its handler twice.
            _simConnect.OnRecvSimobjectDataBytype += new SimConnect.RecvSimobjectDataBytypeEventHandler(simConnect_OnRecvSimobjectDataBytype);
            _simConnect.OnRecvClientData += new SimConnect.RecvClientDataEventHandler(SimConnect_OnRecvClientData);
            _simConnect.OnRecvSystemState += new SimConnect.RecvSystemStateEventHandler(SimConnect_OnRecvSystemState);
            // The AircraftLoaded system event arrives as a filename event carrying the loaded
            // aircraft's file path, which is why it is routed through OnRecvEventFilename.
            _simConnect.OnRecvEventFilename += new SimConnect.RecvEventFilenameEventHandler(SimConnect_OnRecvAircraftIdentityLoaded);

            lock (_simConnectLifecycleLock)
            {
                // The subscription reports aircraft loads that happen from this point on.
                _simConnect.SubscribeToSystemEvent(Events.AircraftIdentityLoaded, "AircraftLoaded");
            }
            // Passes this method's name as the reason. The reset runs before the state request,
            // and SimConnect delivers replies asynchronously, so a reply to that request is
            // handled after the reset and is not wiped by it.
            ResetAircraftIdentity(false, "SetupSimconnectData");
            // Called last, after the system-state and filename handlers are attached, so any reply
            // it produces has a handler to reach.
            RequestAircraftLoadedSystemState();

            // Reached only when no SimConnect call outside the ground-service block threw.
            Console.WriteLine("Simconnect Data Setup Complete");
            Log.WriteLog("Simconnect Data Setup Complete");
        }

    }
}
