/*
 * The form-only reset of the turnaround panel: it clears what the panel shows for the current
 * flight without touching the aircraft. While ground handling is being prepared (GSX menu open,
 * loading, or ready for departure) the prepared loading state is kept and only the arrival offer
 * goes; otherwise the ground-handling task and the loading and loadsheet state are reset too.
 */
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Resets the current flight's form and returns the result with its message.
        /// </summary>
        private static JObject ResetCurrentFlightForm(bool resetPreparedState)
        {
            lock (_disembarkLock)
            {
                _disembarkOffer = null;
            }

            if (resetPreparedState)
            {
                ClearNavBlueTaskState();
                ResetLoadingStateForNewFlight();
            }

            return new JObject
            {
                ["success"] = true,
                ["preparedStateKept"] = !resetPreparedState,
                ["message"] = resetPreparedState
                    ? "Current flight form reset."
                    : "Current flight form reset; prepared ground handling kept."
            };
        }
    }
}
