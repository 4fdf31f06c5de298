/*
 * Collects statistics for one field path while an export is analysed: in how many records (or
 * arrays) the path appears, which JSON types it holds, the numeric range of its values and a few
 * distinct examples. ToCandidate turns the totals into the VolantaFieldCandidate the mapping
 * suggestions and the client work with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal sealed class VolantaCandidateAccumulator
    {
        public VolantaCandidateAccumulator(string path)
        {
            Path = path ?? "";
        }

        /// <summary>
        /// The slash-joined path (or the item field name inside an array).
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Number of records (or arrays) in which the path was seen; the caller raises it.
        /// </summary>
        public int Present { get; set; }

        /// <summary>
        /// Every JSON type seen at the path.
        /// </summary>
        public HashSet<JTokenType> Types { get; } = new HashSet<JTokenType>();

        /// <summary>
        /// Up to three distinct example values, filled by the caller.
        /// </summary>
        public HashSet<string> Examples { get; } = new HashSet<string>(StringComparer.Ordinal);

        private double? _minValue;
        private double? _maxValue;

        /// <summary>
        /// Widens the numeric range with the value when it is a JSON number or text that parses
        /// as an invariant number; other values leave the range unchanged.
        /// </summary>
        public void ObserveValue(JToken token)
        {
            if (token == null)
            {
                return;
            }

            double value;
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            {
                value = token.Value<double>();
            }
            else if (token.Type != JTokenType.String ||
                     !double.TryParse(token.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return;
            }

            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return;
            }

            _minValue = _minValue.HasValue ? Math.Min(_minValue.Value, value) : value;
            _maxValue = _maxValue.HasValue ? Math.Max(_maxValue.Value, value) : value;
        }

        /// <summary>
        /// Confidence is the share of sampled records (or arrays) that carry the path, as a whole
        /// percentage: present 45 of 60 gives 75. A zero sample count gives 0.
        /// </summary>
        public VolantaFieldCandidate ToCandidate(int sampled)
        {
            return new VolantaFieldCandidate
            {
                path = Path,
                type = DescribeTypes(),
                present = Present,
                sampled = sampled,
                confidence = Confidence(Present, sampled),
                minValue = _minValue,
                maxValue = _maxValue,
                examples = Examples.ToList()
            };
        }

        /// <summary>
        /// The share of sampled that present is, as a whole percentage (present counted at most
        /// sampled times); 0 when nothing was sampled.
        /// </summary>
        internal static int Confidence(int present, int sampled)
        {
            return sampled <= 0
                ? 0
                : (int)Math.Round(Math.Min(present, sampled) * 100.0 / sampled, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// One type gives its lower-case name, integers mixed with floats give "number", and any
        /// other mix gives "mixed".
        /// </summary>
        private string DescribeTypes()
        {
            if (Types.Count <= 1)
            {
                return Types.Count == 0 ? "" : Types.First().ToString().ToLowerInvariant();
            }

            return Types.All(type => type == JTokenType.Integer || type == JTokenType.Float) ? "number" : "mixed";
        }
    }
}
