/*
 * Collects statistics for one array path while an export is analysed: in how many records the
 * array appears with object items, and a VolantaCandidateAccumulator for every scalar field found
 * in those items. ToCandidate ranks the item fields by how many of the arrays carry them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ralveRio
{
    internal sealed class VolantaArrayAccumulator
    {
        public VolantaArrayAccumulator(string path)
        {
            Path = path ?? "";
        }

        public string Path { get; }

        /// <summary>
        /// Number of records in which the array held at least one object item; the caller raises
        /// it.
        /// </summary>
        public int Present { get; set; }

        /// <summary>
        /// Item fields keyed by name, ignoring case. Each field's Present counts arrays, not items.
        /// </summary>
        public Dictionary<string, VolantaCandidateAccumulator> Fields { get; } =
            new Dictionary<string, VolantaCandidateAccumulator>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The array's confidence is its share of the sampled records; each field's confidence is
        /// its share of the arrays, so a field in every array scores 100 even when the array itself
        /// is rare. Fields come most-present first, then by name.
        /// </summary>
        public VolantaArrayCandidate ToCandidate(int sampled)
        {
            return new VolantaArrayCandidate
            {
                path = Path,
                present = Present,
                sampled = sampled,
                confidence = VolantaCandidateAccumulator.Confidence(Present, sampled),
                fields = Fields.Values
                    .Select(field => field.ToCandidate(Present))
                    .OrderByDescending(field => field.present)
                    .ThenBy(field => field.path, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };
        }
    }
}
