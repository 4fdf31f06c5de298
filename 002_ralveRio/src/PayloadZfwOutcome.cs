/*
 * The result of the final payload check after GSX boarding: whether the settled zero-fuel weight
 * matched the order, the text that says why, and the payload route the order used, so the
 * caller can tell a ZFW-controlled route from a station route when it decides what follows.
 */
namespace ralveRio
{
    internal sealed class PayloadZfwOutcome
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        /// <summary>Canonical payload route name of the order, "" when unknown.</summary>
        public string Route { get; set; } = "";
    }
}
