/*
 * Selects a parking stand in the ground-services add-on from a request carrying the stand the user
 * picked and the airport it belongs to. The live add-on state is refreshed and checked against
 * that airport, then the picked row is matched to a row in the current parking list. An ordered
 * list of identifiers is built from that row: native name first, then number, then literal names,
 * then a ramp fallback. A gate.select command is sent with each identifier in turn until one is
 * accepted or gives a final answer. Ambiguous answers can insert an extra candidate name directly
 * after the identifier just tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using System.Collections.Concurrent;

namespace ralveRio
{
    internal partial class WebServer
    {
        #region Native GSX remote handlers

        /// <summary>
        /// Throws when the request is malformed, the airport no longer matches, the stand is gone,
        /// or no identifier can be built. Otherwise it returns the first final command result, or
        /// the best failure once every identifier is used up.
        /// </summary>
        private static async Task<Program.GsxRemoteV2CommandResult> HandleGsxStandSelectRemoteAsync(JObject args)
        {
            var parking = args["parking"] as JObject
                ?? throw new InvalidOperationException("The GSX parking selection is missing.");
            // A missing or null airport becomes an empty string, which the next check rejects.
            string expectedAirportIcao = (parking["airportIcao"]?.Value<string>() ?? "")
                .Trim()
                .ToUpperInvariant();
            if (string.IsNullOrEmpty(expectedAirportIcao))
                throw new InvalidOperationException("The GSX parking selection has no airport identity.");

            // The refresh must come before the state is read, or the airport check below could
            // pass against a stale snapshot.
            await Program.RefreshGsxRemoteV2StateAsync().ConfigureAwait(false);
            var state = JObject.FromObject(Program.GetGsxRemoteV2State());
            // Both spellings of the snapshot key are tried, because the serialised state may use
            // either casing.
            var snapshot = state["Snapshot"] as JObject ?? state["snapshot"] as JObject;
            var handlerData = snapshot?["handlerData"] as JObject;
            var airport = handlerData?["airport"] as JObject;
            // Fails when the parkings array is absent or the live airport differs; for example,
            // expected "EDDF" against live "EDDM" throws.
            if (!(airport?["parkings"] is JArray livePark) ||
                !string.Equals(
                    airport["icao"]?.Value<string>()?.Trim().ToUpperInvariant() ?? "",
                    expectedAirportIcao,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("GSX changed airport context. Refresh RouteManual and select the stand again.");
            }

            // Only rows with isParking explicitly false are dropped; a missing or null flag keeps
            // the row.
            var selectableParkings = livePark
                .OfType<JObject>()
                .Where(parking => parking["isParking"]?.Value<bool?>() != false)
                .ToArray();
            JObject selectedParking = ResolveCurrentGsxParking(parking, selectableParkings)
                ?? throw new InvalidOperationException("That GSX stand is no longer in the current parking list. Refresh RouteManual and select it again.");
            bool revokeServices = args["revokeServices"]?.Value<bool?>() == true;
            bool force = args["force"]?.Value<bool?>() == true;

            var identifiers = new List<(string Key, JToken Value)>();
            // The native name is added first so it is the first identifier sent.
            Program.NativeAirportParkingInfo nativeParking = await ResolveNativeGsxParkingAsync(expectedAirportIcao, selectedParking)
                .ConfigureAwait(false);
            if (nativeParking != null && !string.IsNullOrWhiteSpace(nativeParking.GsxName))
            {
                identifiers.Add(("simconnect_taxi_parking", new JValue(nativeParking.GsxName)));
            }

            int? parkingNumber = selectedParking["number"]?.Value<int?>();
            bool parkingNumberDerived = false;
            if (!parkingNumber.HasValue)
            {
                // The derived flag is set only when derivation yields a number; a failed
                // derivation leaves no number entry.
                parkingNumber = DeriveGsxParkingNumber(selectedParking);
                parkingNumberDerived = parkingNumber.HasValue;
            }
            if (parkingNumber.HasValue)
            {
                var numberValue = new JValue((long)parkingNumber.Value);
                // An identifier equal to one already in the list is skipped, so the same value is
                // never sent twice.
                if (!identifiers.Any(identifier => JToken.DeepEquals(identifier.Value, numberValue)))
                    identifiers.Add((parkingNumberDerived ? "derived_number" : "number", numberValue));
            }

            // The names are tried in this fixed order, after any native name and number.
            foreach (string fieldName in new[] { "bglName", "uiGateName", "uiName" })
            {
                string value = selectedParking[fieldName]?.Value<string>();
                if (!string.IsNullOrWhiteSpace(value)
                    && !identifiers.Any(identifier => JToken.DeepEquals(identifier.Value, new JValue(value))))
                {
                    identifiers.Add((fieldName, new JValue(value)));
                }
            }

            // A Ramp row with a derived number and no literal names falls back to "None <number>".
            string uiGateName = selectedParking["uiGateName"]?.Value<string>() ?? "";
            // Leading spaces are allowed and the word boundary is required, so "Ramp 12" matches
            // but "Ramps" does not.
            bool isRampRow = Regex.IsMatch(uiGateName, "^\\s*Ramp\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (parkingNumberDerived && isRampRow
                && string.IsNullOrWhiteSpace(selectedParking["bglName"]?.Value<string>())
                && string.IsNullOrWhiteSpace(selectedParking["uiName"]?.Value<string>()))
            {
                // For example, a derived number of 7 gives "None 7".
                var fallback = new JValue($"None {parkingNumber.Value}");
                if (!identifiers.Any(identifier => JToken.DeepEquals(identifier.Value, fallback)))
                    identifiers.Add(("native_none_fallback", fallback));
            }

            if (identifiers.Count == 0)
                throw new InvalidOperationException("GSX published this parking without a selectable identity.");

            Program.GsxRemoteV2CommandResult lastFailure = null;
            Program.GsxRemoteV2CommandResult ambiguousFailure = null;

            // Count is re-read on every pass, so identifiers inserted during the loop are still
            // visited.
            for (int i = 0; i < identifiers.Count; i++)
            {
                var (identifierKey, identifierValue) = identifiers[i];
                var result = await Program.SendGsxRemoteV2CommandAsync(
                    "gate.select",
                    new JObject
                    {
                        ["gate"] = identifierValue.DeepClone(),
                        ["revokeServices"] = revokeServices,
                        ["force"] = force
                    }).ConfigureAwait(false);
                // A null code becomes empty, which falls through to the final return below.
                string code = (result.Code ?? "").Trim().ToLowerInvariant();
                Log.WriteLog(
                    $"[GSX Stand Select] airport={expectedAirportIcao}, index={selectedParking["index"]}, " +
                    $"identity={identifierKey}, success={result.Success}, code={code}.");

                // A stand that is already selected or parked counts as done, so its result is
                // returned as a success.
                if (result.Success || code == "already_selected" || code == "already_parked")
                    return result;

                // An ambiguous answer is not final: try the candidate GSX names next, then the remaining identifiers.
                if (code == "ambiguous")
                {
                    ambiguousFailure ??= result;
                    var ambiguousCandidateBglName = ResolveGsxAmbiguousCandidateBglName(result, selectedParking);
                    if (!string.IsNullOrWhiteSpace(ambiguousCandidateBglName)
                        && !identifiers.Any(existing => existing.Value.Type == JTokenType.String
                            && string.Equals(existing.Value.Value<string>(), ambiguousCandidateBglName, StringComparison.Ordinal)))
                    {
                        // The candidate is inserted at i + 1 so it is tried next. The duplicate
                        // check above stops the same name from being inserted again.
                        identifiers.Insert(i + 1, ("ambiguous_candidate_bglName", new JValue(ambiguousCandidateBglName)));
                    }
                }
                // Only these three codes move on to the next identifier; any other unsuccessful
                // code is returned at once.
                if (code == "not_found" || code == "ambiguous" || code == "bad_args")
                {
                    lastFailure = result;
                    continue;
                }

                return result;
            }

            // This is reached only after every identifier failed with a retryable code, so
            // lastFailure is set. An ambiguous answer is preferred because it is more informative
            // than a later not_found.
            return ambiguousFailure ?? lastFailure;
        }

        #endregion
    }
}
