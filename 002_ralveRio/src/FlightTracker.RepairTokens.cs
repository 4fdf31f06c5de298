/*
 * How the logbook repair compares the identity fields of the flights it is asked to join (flight
 * number, aircraft type, registration): by their letters and digits alone, so spelling variants
 * of the same value such as "BA 123" and "ba123" or "G-ABCD" and "GABCD" count as one.
 */
using System.Linq;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// The value's letters and digits, upper-cased; empty for null or a value without any.
        /// </summary>
        private static string NormalizeLogbookToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            return new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        }
    }
}
