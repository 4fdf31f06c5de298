/*
 * The flight the turnaround view acts on, as the connector has it logged: its id is the id the
 * turnaround status shows (the arrival disembarkation offer while one exists, otherwise the
 * final-loadsheet plan), and saving writes the final-loadsheet record of that flight to disk.
 * The turnaround action handler falls back to it when the GSX remote state is not connected.
 */
namespace ralveRio
{
    internal partial class WebServer
    {
        private static class LogDataManager
        {
            /// <summary>
            /// The disembarkation offer id when an offer exists, otherwise the final-loadsheet plan
            /// id; "" when neither is set. Each value is read under its own lock, as the turnaround
            /// status reads them.
            /// </summary>
            public static string ActiveFlightPlanId
            {
                get
                {
                    lock (_disembarkLock)
                    {
                        if (!string.IsNullOrWhiteSpace(_disembarkOffer?.Id))
                            return _disembarkOffer.Id;
                    }
                    lock (_finalLoadsheetLock)
                        return _finalLoadsheetState.PlanId ?? "";
                }
            }

            /// <summary>
            /// Persists the final-loadsheet record as the turnaround action left it.
            /// </summary>
            public static void SaveFlightData()
            {
                lock (_finalLoadsheetLock)
                    SaveFinalLoadsheetStateUnsafe();
            }
        }
    }
}
