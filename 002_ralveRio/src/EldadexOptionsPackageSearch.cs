/*
 * The search for the package names of the active ELDADEX options file: the fuel route whose
 * package pattern a value must match ("eldadex_737" or "eldadex_777") and the distinct matching
 * values found so far, in the order found. AddEldadexOptionsPackageCandidate takes it by reference.
 */
namespace ralveRio
{
    internal struct EldadexOptionsPackageSearch
    {
        /// <summary>The fuel route whose package pattern candidates must match.</summary>
        public string fuelRoute;

        /// <summary>The matching values, each once.</summary>
        public List<string> candidates;
    }
}
