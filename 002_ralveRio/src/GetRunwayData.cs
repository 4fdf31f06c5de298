/*
 * Downloads the runway table of the current navigation cycle. The source publishes it as CSV with
 * a header row whose columns carry the runway record's field names (id, airport_ref,
 * airport_ident, length_ft, ..., he_displaced_threshold_ft); this turns it into the JSON array of
 * Runway rows that the runway cache, the overrides and the landing index read, with empty cells
 * left out so the nullable numbers stay null.
 */
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;

namespace ralveRio
{
    internal sealed class GetRunwayData
    {
        /// <summary>Where the runway CSV of the current cycle is downloaded from.</summary>
        private const string RunwaysCsvUrl = "https://navdata.lanronor.example/airports/runways.csv";

        /// <summary>Columns read as whole numbers; the rest of the numeric ones are decimals.</summary>
        private static readonly HashSet<string> IntegerColumns = new(StringComparer.Ordinal)
        {
            "id", "airport_ref", "length_ft", "width_ft", "lighted", "closed"
        };

        private static readonly HashSet<string> DecimalColumns = new(StringComparer.Ordinal)
        {
            "le_latitude_deg", "le_longitude_deg", "le_elevation_ft", "le_heading_degT", "le_displaced_threshold_ft",
            "he_latitude_deg", "he_longitude_deg", "he_elevation_ft", "he_heading_degT", "he_displaced_threshold_ft"
        };

        private static readonly HashSet<string> TextColumns = new(StringComparer.Ordinal)
        {
            "airport_ident", "surface", "le_ident", "he_ident"
        };

        /// <summary>
        /// Downloads the CSV, reporting whole download percentages (0 to 100, each once) when the
        /// length is known, and returns the runway rows as a JSON array. A non-success status
        /// throws HttpRequestException.
        /// </summary>
        public async Task<string> getDataWithProgress(Action<int> progress) =>
            ConvertCsvToJson(new StringReader(await WebServer.DownloadTextWithProgress(RunwaysCsvUrl, progress)));

        /// <summary>
        /// Writes one JSON object per CSV row with the known columns only. Numbers that do not
        /// parse are left out like empty cells; the flag columns lighted and closed default to 0.
        /// </summary>
        internal static string ConvertCsvToJson(TextReader csv)
        {
            var config = new CsvConfiguration(CultureInfo.InvariantCulture) { MissingFieldFound = null, BadDataFound = null };
            using var parser = new CsvReader(csv, config);
            using var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var json = new Newtonsoft.Json.JsonTextWriter(text))
            {
                json.WriteStartArray();
                if (parser.Read())
                {
                    parser.ReadHeader();
                    string[] header = parser.HeaderRecord ?? Array.Empty<string>();
                    while (parser.Read())
                    {
                        json.WriteStartObject();
                        foreach (string column in header)
                        {
                            string value = (parser.GetField(column) ?? "").Trim();
                            if (IntegerColumns.Contains(column))
                            {
                                if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
                                {
                                    json.WritePropertyName(column);
                                    json.WriteValue(number);
                                }
                                else if (column is "lighted" or "closed")
                                {
                                    json.WritePropertyName(column);
                                    json.WriteValue(0);
                                }
                            }
                            else if (DecimalColumns.Contains(column))
                            {
                                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && double.IsFinite(number))
                                {
                                    json.WritePropertyName(column);
                                    json.WriteValue(number);
                                }
                            }
                            else if (TextColumns.Contains(column) && value.Length > 0)
                            {
                                json.WritePropertyName(column);
                                json.WriteValue(value);
                            }
                        }
                        json.WriteEndObject();
                    }
                }
                json.WriteEndArray();
            }
            return text.ToString();
        }
    }
}
