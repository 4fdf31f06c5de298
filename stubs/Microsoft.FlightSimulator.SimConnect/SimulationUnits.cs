/*
 * Stand-in for the simulator's managed client library (there is no simulator here), written from the
 * connector's calls. This file holds the unit table: the simulator converts each variable to the
 * unit a data definition names, on every read and every write. The state keeps each number in one
 * canonical unit per dimension, and the state file's numbers are in those units:
 *   mass        pounds           (also: kilograms)
 *   volume      US gallons       (also: liters)
 *   length      feet             (also: meters)
 *   angle       degrees          (also: radians)
 *   speed       knots            (also: feet per second, feet per minute, meters per second)
 *   ratio       percent, 0..100  (also: percent over 100, 0..1)
 *   pressure    millibars        (also: inHg, psi)
 *   temperature celsius
 * Unit names are matched ignoring case and surrounding blanks. A unit this table does not know,
 * no unit at all, and the dimensionless ones (number, bool, enum, mach, volts, seconds, ...) pass
 * the value through unchanged.
 */
namespace Microsoft.FlightSimulator.SimConnect
{
    /// <summary>Converts numbers between the unit a client names and the state's canonical unit.</summary>
    internal static class SimulationUnits
    {
        private const double KilogramsPerPound = 0.45359237;
        private const double LitersPerGallon = 3.785411784;
        private const double MetersPerFoot = 0.3048;
        private const double MetersPerNauticalMile = 1852.0;
        private const double MillibarsPerInHg = 33.8638866667;
        private const double MillibarsPerPsi = 68.9475729318;

        /// <summary>How many canonical units one of the named unit is.</summary>
        private static readonly Dictionary<string, double> CanonicalPerUnit = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["pounds"] = 1.0,
            ["pound"] = 1.0,
            ["kilograms"] = 1.0 / KilogramsPerPound,
            ["kilogram"] = 1.0 / KilogramsPerPound,
            ["gallons"] = 1.0,
            ["gallon"] = 1.0,
            ["liters"] = 1.0 / LitersPerGallon,
            ["liter"] = 1.0 / LitersPerGallon,
            ["feet"] = 1.0,
            ["foot"] = 1.0,
            ["meters"] = 1.0 / MetersPerFoot,
            ["meter"] = 1.0 / MetersPerFoot,
            ["degrees"] = 1.0,
            ["degree"] = 1.0,
            ["radians"] = 180.0 / Math.PI,
            ["radian"] = 180.0 / Math.PI,
            ["knots"] = 1.0,
            ["knot"] = 1.0,
            ["feet per second"] = MetersPerFoot * 3600.0 / MetersPerNauticalMile,
            ["feet per minute"] = MetersPerFoot * 60.0 / MetersPerNauticalMile,
            ["meters per second"] = 3600.0 / MetersPerNauticalMile,
            ["percent"] = 1.0,
            ["percent over 100"] = 100.0,
            ["millibars"] = 1.0,
            ["millibar"] = 1.0,
            ["inHg"] = MillibarsPerInHg,
            ["psi"] = MillibarsPerPsi,
            ["celsius"] = 1.0,
        };

        /// <summary>A stored (canonical) number as the named unit gives it.</summary>
        internal static double FromCanonical(double value, string units)
        {
            return CanonicalPerUnit.TryGetValue((units ?? "").Trim(), out double factor) ? value / factor : value;
        }

        /// <summary>A number in the named unit as the state stores it (canonical).</summary>
        internal static double ToCanonical(double value, string units)
        {
            return CanonicalPerUnit.TryGetValue((units ?? "").Trim(), out double factor) ? value * factor : value;
        }
    }
}
