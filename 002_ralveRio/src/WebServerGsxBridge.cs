/*
 * Helpers for the text results of the GSX stand bridge (WebServer.GsxStands.cs). A bridge result
 * keeps GSX's own answer as JSON text (GsxRemoteV2CommandResult.ResultJson); a route that wants
 * to embed it in its reply parses it back with TryParseBridgeResultObject.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal static class WebServerGsxBridge
    {
        /// <summary>
        /// Parses bridge result text that holds a JSON object. Returns null for blank text,
        /// malformed JSON or any JSON value that is not an object.
        /// </summary>
        public static JObject TryParseBridgeResultObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                return JToken.Parse(json) as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
