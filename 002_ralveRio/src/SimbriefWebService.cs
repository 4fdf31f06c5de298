/*
 * The SimBrief plans known in this session, newest first, as the simulator loop looks for one
 * that starts at the current airport: each entry keeps the plan's origin and destination ICAO
 * codes and its request id. A plan enters the list when it is applied (SimbriefDataClient) or
 * when an OFP file is dropped on the simulator (ProcessFile, for JSON and XML OFP files). The
 * list is replaced whole on every change, so the loop can enumerate it while a file is processed
 * on another thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal static class SimbriefWebService
    {
        /// <summary>An airport of a plan, by its ICAO code.</summary>
        internal sealed class SimbriefAirport
        {
            public string icao_code { get; set; } = "";
        }

        /// <summary>The identifiers SimBrief issued the plan under.</summary>
        internal sealed class SimbriefApiParams
        {
            /// <summary>The OFP's params.request_id.</summary>
            public string request_id { get; set; } = "";
        }

        /// <summary>One known plan.</summary>
        internal sealed class SimbriefPlan
        {
            public SimbriefAirport origin { get; set; } = new SimbriefAirport();
            public SimbriefAirport destination { get; set; } = new SimbriefAirport();
            public SimbriefApiParams api_params { get; set; } = new SimbriefApiParams();
        }

        private static readonly object Gate = new object();
        private static IReadOnlyList<SimbriefPlan> _liveticks = Array.Empty<SimbriefPlan>();

        /// <summary>The known plans, newest first; each request id appears once.</summary>
        public static IReadOnlyList<SimbriefPlan> SimbriefLiveticks => Volatile.Read(ref _liveticks);

        /// <summary>
        /// Puts the plan of an OFP at the front of the list, replacing an older entry with the
        /// same request id. An OFP without a request id is not listed.
        /// </summary>
        internal static void Remember(JObject ofp)
        {
            string requestId = ofp["params"]?["request_id"]?.ToString()?.Trim() ?? "";
            if (requestId.Length == 0)
                return;
            var plan = new SimbriefPlan
            {
                origin = new SimbriefAirport { icao_code = ofp["origin"]?["icao_code"]?.ToString()?.Trim().ToUpperInvariant() ?? "" },
                destination = new SimbriefAirport { icao_code = ofp["destination"]?["icao_code"]?.ToString()?.Trim().ToUpperInvariant() ?? "" },
                api_params = new SimbriefApiParams { request_id = requestId }
            };
            lock (Gate)
            {
                var plans = new List<SimbriefPlan> { plan };
                plans.AddRange(_liveticks.Where(known => !string.Equals(known.api_params.request_id, requestId, StringComparison.Ordinal)));
                Volatile.Write(ref _liveticks, plans);
            }
        }

        /// <summary>
        /// Reads a dropped OFP file (SimBrief JSON, or SimBrief XML with an OFP root) and applies
        /// its plan. Returns false, and logs why, when the file is missing, unreadable or carries
        /// no request id.
        /// </summary>
        public static async Task<bool> ProcessFile(string filename)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filename) || !File.Exists(filename))
                {
                    Console.WriteLine("[SimBrief] Dropped OFP file not found: " + filename);
                    return false;
                }

                JObject? ofp = ParseOfp(await File.ReadAllTextAsync(filename).ConfigureAwait(false));
                if (string.IsNullOrWhiteSpace(ofp?["params"]?["request_id"]?.ToString()))
                {
                    Console.WriteLine("[SimBrief] Dropped file is not a SimBrief OFP: " + Path.GetFileName(filename));
                    return false;
                }

                SimbriefDataClient.Adopt(ofp!, persist: true);
                Console.WriteLine($"[SimBrief] Applied dropped OFP {Path.GetFileName(filename)} (request_id {Program.SimbriefIdentifier}).");
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is XmlException)
            {
                Console.WriteLine("[SimBrief] Dropped OFP file could not be read: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The OFP object of a JSON or XML OFP text; for XML the children of the root element
        /// become the object's properties, as in the JSON form. Null for any other text.
        /// </summary>
        internal static JObject? ParseOfp(string text)
        {
            string trimmed = (text ?? "").TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (trimmed.StartsWith("{", StringComparison.Ordinal))
                return JObject.Parse(trimmed);
            if (!trimmed.StartsWith("<", StringComparison.Ordinal))
                return null;

            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(new StringReader(trimmed), settings);
            var document = new XmlDocument { XmlResolver = null };
            document.Load(reader);
            if (document.DocumentElement == null)
                return null;
            return JObject.Parse(JsonConvert.SerializeXmlNode(document.DocumentElement, Newtonsoft.Json.Formatting.None, omitRootObject: true));
        }
    }
}
