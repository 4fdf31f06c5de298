/*
 * Applies a SimBrief plan to the program: the plan becomes the flown plan (SimbriefClient), its
 * request id the loop's SimbriefIdentifier and its ramp fuel the planned fuel the completion
 * checks compare with, it joins the known plans, and it is saved as the account's latest plan
 * (LatestSimBriefPlan.json in the signed-in user's Flights folder, written through a .tmp file).
 * At start-up the loop clears what an interrupted save left behind and takes the saved plan back
 * as the flown plan, so a restart keeps the plan it had.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal static class SimbriefDataClient
    {
        private const string LatestPlanFileName = "LatestSimBriefPlan.json";

        /// <summary>Serialises saving, cleaning and reading the saved plan.</summary>
        private static readonly object FileGate = new object();

        /// <summary>
        /// Applies the plan with this request id: the cached plan when it has the id, otherwise
        /// the configured user's latest plan from SimBrief when it has the id. A blank id applies
        /// the cached or latest plan. Returns false when no such plan could be had.
        /// </summary>
        public static bool ApplyFlightFromApi(string identifier)
        {
            JObject? plan = WebServer.FindSimBriefPlanForApply(identifier);
            if (plan == null)
                return false;
            Adopt(plan, persist: true);
            return true;
        }

        /// <summary>
        /// Makes the OFP the flown plan and, when persist is set, saves it as the latest plan.
        /// </summary>
        internal static void Adopt(JObject ofp, bool persist)
        {
            SimbriefClient.simbriefData = ofp;
            Program.SimbriefIdentifier = ofp["params"]?["request_id"]?.ToString()?.Trim() ?? "";
            Program.plannedRampFuelKg = ReadPlannedRampFuelKg(ofp);
            SimbriefWebService.Remember(ofp);
            if (persist)
                SaveLatestPlan(ofp);
        }

        /// <summary>
        /// Removes what an interrupted save left in the Flights folder (the .tmp file) and a saved
        /// plan that no longer reads as an OFP. Returns false when no account is bound or the
        /// folder could not be cleaned.
        /// </summary>
        public static bool TryCleanupLatestPersistedFlightPlanAssets()
        {
            string? path = GetLatestPlanPath();
            if (path == null)
                return false;
            try
            {
                lock (FileGate)
                {
                    if (File.Exists(path + ".tmp"))
                        File.Delete(path + ".tmp");
                    if (File.Exists(path) && ReadSavedPlan(path) == null)
                    {
                        File.Delete(path);
                        Console.WriteLine("[AutoSimbrief] Removed an unreadable saved SimBrief plan.");
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Console.WriteLine("[AutoSimbrief] Saved plan cleanup failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes the saved latest plan back as the flown plan when none has been applied in this
        /// run yet. Returns true when a saved plan was taken back.
        /// </summary>
        public static bool TryReconcileLatestFlightDataFromDb()
        {
            if (SimbriefClient.simbriefData != null)
                return false;
            string? path = GetLatestPlanPath();
            if (path == null)
                return false;
            JObject? plan;
            lock (FileGate)
                plan = ReadSavedPlan(path);
            if (plan == null)
                return false;
            Adopt(plan, persist: false);
            Console.WriteLine($"[AutoSimbrief] Restored saved SimBrief plan {Program.SimbriefIdentifier}.");
            return true;
        }

        /// <summary>
        /// The plan's ramp fuel (fuel.plan_ramp) in kg, converted from pounds when params.units
        /// says so; 0 when the plan has none.
        /// </summary>
        private static double ReadPlannedRampFuelKg(JObject ofp)
        {
            if (!Program.TryReadJsonNumberInvariant(ofp["fuel"]?["plan_ramp"], out double rampFuel) || rampFuel < 0)
                return 0.0;
            string units = (ofp["params"]?["units"]?.ToString() ?? "kgs").Trim().ToLowerInvariant();
            return units == "lbs" || units == "lb" || units == "pounds" ? rampFuel * 0.45359237 : rampFuel;
        }

        /// <summary>Path of the saved plan of the signed-in account; null while none is bound.</summary>
        private static string? GetLatestPlanPath() =>
            UserDataStorage.IsBound ? Path.Combine(UserDataStorage.FlightsFolder, LatestPlanFileName) : null;

        /// <summary>
        /// The saved OFP, or null when the file is missing or is not an OFP with a request id.
        /// </summary>
        private static JObject? ReadSavedPlan(string path)
        {
            if (!File.Exists(path))
                return null;
            try
            {
                JObject plan = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                return string.IsNullOrWhiteSpace(plan["params"]?["request_id"]?.ToString()) ? null : plan;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Saves the OFP as the account's latest plan through a .tmp file moved over the old one;
        /// without a bound account nothing is saved, and a failed write is only logged.
        /// </summary>
        private static void SaveLatestPlan(JObject ofp)
        {
            string? path = GetLatestPlanPath();
            if (path == null)
                return;
            try
            {
                lock (FileGate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path + ".tmp", ofp.ToString(Formatting.None), Encoding.UTF8);
                    File.Move(path + ".tmp", path, true);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Console.WriteLine("[AutoSimbrief] Could not save the applied SimBrief plan: " + ex.Message);
            }
        }
    }
}
