/*
 * Decides when a final loadsheet may be issued, builds it, and then closes the aircraft doors.
 * Payload and boarding updates write their progress into the shared _finalLoadsheetState while
 * holding _finalLoadsheetLock. A 200 ms monitor loop, and every payload request, calls
 * EvaluateFinalLoadsheetStateAndMaybeIssue. That method copies the state, checks fuel, passenger
 * and cargo completion, and compares several fuel-on-board readings. It then builds a snapshot
 * from the cached flight plan and live sim weights, and stores it only if the state has not
 * changed meanwhile. Storing a snapshot starts a background door-closure task, and every state
 * change is persisted with SaveFinalLoadsheetStateUnsafe while the lock is held.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Sets GsxBoardingRequested once per plan. The call is ignored when requestId is not the
        /// current PlanId or when the flag is already set, so repeated calls neither save nor log
        /// again.
        /// </summary>
        private static void MarkFinalLoadsheetGsxBoardingRequested(string requestId)
        {
            bool marked = false;
            lock (_finalLoadsheetLock)
            {
                if (!string.Equals(_finalLoadsheetState.PlanId, requestId, StringComparison.Ordinal)
                    || _finalLoadsheetState.GsxBoardingRequested)
                {
                    return;
                }

                _finalLoadsheetState.GsxBoardingRequested = true;
                // Persists the state while the lock is still held; every call to
                // SaveFinalLoadsheetStateUnsafe in this file follows the same pattern.
                SaveFinalLoadsheetStateUnsafe();
                marked = true;
            }

            // The log line is written outside the lock, and only when this call actually changed
            // the flag.
            if (marked)
            {
                Log.WriteLog($"[FinalLoadsheet] GSX Boarding accepted for {requestId}; Fenix/GSX owns native Final publication.");
            }
        }

        /// <summary>
        /// Records payload targets and completion for the current fuelling request, and withdraws
        /// any issued loadsheet if the load is no longer complete. That withdrawal lets
        /// EvaluateFinalLoadsheetStateAndMaybeIssue issue a fresh loadsheet later.
        /// </summary>
        private static void MarkFinalLoadsheetPayloadProgress(
            int passengerTarget,
            int passengersLoaded,
            double cargoTargetKg,
            double cargoLoadedKg,
            bool active,
            bool requiresEldadexFinalZfw = false)
        {
            string requestId = GetFuelingRequestId();
            // With no active request there is no state to attach progress to, so nothing is
            // recorded.
            if (string.IsNullOrWhiteSpace(requestId))
            {
                return;
            }

            EnsureFinalLoadsheetPlan(requestId, false);
            lock (_finalLoadsheetLock)
            {
                // While an aircraft reset is in progress (the counter is above zero), payload
                // updates are dropped, so progress from the old aircraft cannot land in the new
                // state.
                if (Volatile.Read(ref _finalLoadsheetAircraftResets) > 0)
                {
                    return;
                }
                // Negative targets are clamped to zero, and a zero target counts as complete, so
                // flights with no passengers or no cargo are never blocked.
                _finalLoadsheetState.PassengerTarget = Math.Max(0, passengerTarget);
                _finalLoadsheetState.CargoTargetKg = Math.Max(0, cargoTargetKg);
                _finalLoadsheetState.PayloadActive = active;
                _finalLoadsheetState.RequiresEldadexFinalZfw = requiresEldadexFinalZfw;
                _finalLoadsheetState.PassengersComplete = _finalLoadsheetState.PassengerTarget <= 0
                    || passengersLoaded >= _finalLoadsheetState.PassengerTarget;
                // Cargo uses a 0.05 kg tolerance. For example, a target of 2000 kg with 1999.96 kg
                // loaded counts as complete.
                _finalLoadsheetState.CargoComplete = _finalLoadsheetState.CargoTargetKg <= 0.05
                    || cargoLoadedKg >= _finalLoadsheetState.CargoTargetKg - 0.05;

                if (!_finalLoadsheetState.PassengersComplete || !_finalLoadsheetState.CargoComplete)
                {
                    // Clearing the snapshot un-issues the loadsheet, so it is rebuilt from the new
                    // weights once loading completes again.
                    _finalLoadsheetState.Snapshot = null;
                }

                SaveFinalLoadsheetStateUnsafe();
            }
        }

        /// <summary>
        /// Returns a deep copy of the cached plan, but only when its trimmed params.request_id
        /// matches requestId exactly (ordinal). The caller can then read the copy outside the lock
        /// without seeing later changes to the cache. If the cache is empty or belongs to another
        /// request, the result is null.
        /// </summary>
        private static JObject GetSimBriefPlanForFinalLoadsheet(string requestId)
        {
            lock (_simBriefCacheLock)
            {
                JObject plan = _simBriefCache;
                if (plan == null)
                {
                    return null;
                }

                string planRequestId = plan["params"]?["request_id"]?.ToString()?.Trim();
                if (!string.Equals(planRequestId, requestId, StringComparison.Ordinal))
                {
                    return null;
                }

                return (JObject)plan.DeepClone();
            }
        }

        /// <summary>
        /// Turns a JSON token into a finite double. It returns null for a missing token, for a
        /// value that will not parse, and for NaN or infinity, so callers can tell absent from
        /// zero.
        /// </summary>
        private static double? ParseFinalLoadsheetNumber(JToken token)
        {
            if (token == null)
            {
                return null;
            }

            if (!Program.TryReadJsonNumberInvariant(token, out double value) || !double.IsFinite(value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Builds the loadsheet figures. Every mass is worked out in kilograms, then converted to
        /// the plan's unit. Returns null when there is no matching plan, no loaded aircraft title,
        /// or implausible sim weights.
        /// </summary>
        private static FinalLoadsheetSnapshot CaptureFinalLoadsheetSnapshot(string requestId)
        {
            JObject plan = GetSimBriefPlanForFinalLoadsheet(requestId);
            if (plan == null || Location.title == null)
            {
                return null;
            }

            // Plan units default to kilograms; only "lbs", "lb" or "pounds" (in any case) switch
            // the output to pounds.
            string planUnits = (plan["params"]?["units"]?.ToString() ?? "kgs").Trim().ToLowerInvariant();
            bool planPounds = planUnits == "lbs" || planUnits == "lb" || planUnits == "pounds";
            string massUnit = planPounds ? "LB" : "KG";
            double outputPerKilogram = planPounds ? 2.2046226218487757 : 1.0;
            double kilogramsPerPlanUnit = planPounds ? 0.45359237 : 1.0;
            const double KilogramsPerPound = 0.45359237;

            // Location.GW, FOB and EmptyWeight are treated as pounds. Despite its name,
            // authoritativeFobKg holds the gross weight, and authoritativeCargoKg holds gross
            // minus fuel, which is the zero-fuel weight. Example: GW 150000 lb gives 68038.9 kg,
            // and FOB 20000 lb gives 9071.8 kg, so the zero-fuel weight is 58967.0 kg.
            double authoritativeFobKg = Math.Max(0, Location.GW * KilogramsPerPound);
            double taxiFobKg = Math.Max(0, Location.FOB * KilogramsPerPound);
            double authoritativeCargoKg = Math.Max(0, authoritativeFobKg - taxiFobKg);
            string weightSource = "MSFS";

            EldadexVerifiedZfw verifiedZfw = Volatile.Read(ref _eldadexVerifiedZfw);
            // The verified ZFW replaces the sim-derived one only if it matches this request, the
            // current payload operation and the loaded aircraft, and the payload route is
            // eldadex_737_cdu_zfw. Gross weight is then rebuilt as that ZFW plus sim fuel.
            if (verifiedZfw != null
                && verifiedZfw.RequestId == requestId
                && verifiedZfw.OperationId == Interlocked.Read(ref _payloadWeightOperationId)
                && verifiedZfw.AircraftTitle == Location.title
                && ResolvePayloadAircraftRoute().Route == "eldadex_737_cdu_zfw")
            {
                authoritativeCargoKg = verifiedZfw.Kg;
                authoritativeFobKg = authoritativeCargoKg + taxiFobKg;
                weightSource = verifiedZfw.VerificationFailed
                    ? "ELDADEX ZFW readback (unmatched final ZFW), MSFS fuel"
                    : "ELDADEX ZFW readback (LVAR/WeightBalance fallback), MSFS fuel";
            }

            double emptyWeightKg = Math.Max(0, Location.EmptyWeight * KilogramsPerPound);
            // Gives up on non-finite or non-positive weights, or when the zero-fuel weight is more
            // than 1 kg below the empty weight. An empty weight of 42000 kg therefore rejects a
            // zero-fuel weight of 41998 kg.
            if (!double.IsFinite(authoritativeFobKg)
                || !double.IsFinite(taxiFobKg)
                || !double.IsFinite(emptyWeightKg)
                || authoritativeFobKg <= 0
                || emptyWeightKg <= 0
                || authoritativeCargoKg <= 0
                || authoritativeCargoKg < emptyWeightKg - 1)
            {
                return null;
            }

            // When the verified ZFW marks the aircraft as capacity-limited, the plan's passenger,
            // bag, cargo and freight counts are left null. The weight source then notes that the
            // split is unconfirmed.
            bool capacityLimited = verifiedZfw != null
                && verifiedZfw.CapacityLimited
                && verifiedZfw.RequestId == requestId
                && verifiedZfw.AircraftTitle == Location.title
                && verifiedZfw.OperationId == Interlocked.Read(ref _payloadWeightOperationId);
            if (capacityLimited)
            {
                weightSource += "; aircraft full (inferred); passenger/cargo split unconfirmed";
            }
            // Taxi and trip burn come from the plan, in plan units, and are converted to kg. Trip
            // burn falls back from fuel.enroute_burn to general.total_burn, and a missing value
            // counts as zero.
            double actualTrafficKg = Math.Max(0, authoritativeCargoKg - emptyWeightKg);
            double taxiBurnKg = Math.Max(
                0,
                ParseFinalLoadsheetNumber(plan["fuel"]?["taxi"])
                    .GetValueOrDefault() * kilogramsPerPlanUnit);
            double tripBurnKg = Math.Max(
                0,
                ParseFinalLoadsheetNumber(plan["fuel"]?["enroute_burn"] ?? plan["general"]?["total_burn"])
                    .GetValueOrDefault()
                    * kilogramsPerPlanUnit);
            // Continuing the example with 200 kg taxi fuel and 5000 kg trip fuel: takeoff fuel is
            // 9071.8 - 200 = 8871.8 kg, takeoff weight is 68038.9 - 200 = 67838.9 kg, and landing
            // weight is 67838.9 - 5000 = 62838.9 kg.
            double takeoffFuelKg = Math.Max(0, taxiFobKg - taxiBurnKg);
            double takeoffWeightKg = Math.Max(
                0,
                authoritativeFobKg - taxiBurnKg);
            double landingWeightKg = Math.Max(
                0,
                takeoffWeightKg - tripBurnKg);

            double? maxZfwKg = ParseFinalLoadsheetNumber(plan["weights"]?["max_zfw"]);
            double? maxTowKg = ParseFinalLoadsheetNumber(plan["weights"]?["max_tow"]);
            double? maxLdwKg = ParseFinalLoadsheetNumber(plan["weights"]?["max_ldw"]);
            // Plan maximum weights are converted to kg here, and back to the output unit when the
            // snapshot is built. A maximum that is missing stays null rather than becoming zero.
            if (maxZfwKg.HasValue)
            {
                maxZfwKg = maxZfwKg.Value * kilogramsPerPlanUnit;
            }
            if (maxTowKg.HasValue)
            {
                maxTowKg = maxTowKg.Value * kilogramsPerPlanUnit;
            }
            if (maxLdwKg.HasValue)
            {
                maxLdwKg = maxLdwKg.Value * kilogramsPerPlanUnit;
            }
            // The flight number joins a string airline code and a string or integer flight number,
            // so "ABC" and 123 give "ABC123". If the result is blank, it falls back to the
            // callsign, which comes from atc.callsign and then general.flight_number.
            string airlinePrefix = plan["api_params"]?["airline"]?.Type == JTokenType.String
                ? plan["api_params"]?["airline"]?.ToString() ?? ""
                : "";
            string flightSuffix = plan["api_params"]?["fltnum"]?.Type is JTokenType.String or JTokenType.Integer
                ? plan["api_params"]?["fltnum"]?.ToString() ?? ""
                : "";
            string flightNumber = (airlinePrefix + flightSuffix).Trim().ToUpperInvariant();
            string callsign = (plan["atc"]?["callsign"]?.ToString() ?? plan["general"]?["flight_number"]?.ToString() ?? "")
                .Trim()
                .ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(flightNumber))
            {
                flightNumber = callsign;
            }
            string flightDate = "";
            // times.sched_out is read as Unix seconds and formatted as day, three-letter month and
            // two-digit year, in uppercase. Anything that is not a positive integer, or cannot be
            // converted, leaves the date empty.
            if (long.TryParse(
                    plan["times"]?["sched_out"]?.ToString(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out long schedOutSeconds)
                && schedOutSeconds > 0)
            {
                try
                {
                    flightDate = DateTimeOffset.FromUnixTimeSeconds(schedOutSeconds)
                        .UtcDateTime
                        .ToString("ddMMMyy", CultureInfo.InvariantCulture)
                        .ToUpperInvariant();
                }
                catch
                {
                }
            }

            // All masses are rounded to one decimal in the output unit. CG values are multiplied
            // by 100 and rounded to two decimals, so 0.2534 becomes 25.34; a non-finite sim value
            // becomes null.
            var snapshot = new FinalLoadsheetSnapshot
            {
                RequestId = requestId,
                IssuedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                MassUnit = massUnit,
                FlightNumber = flightNumber,
                Callsign = callsign,
                FlightDate = flightDate,
                OriginIcao = (plan["origin"]?["icao_code"]?.ToString() ?? "").Trim().ToUpperInvariant(),
                DestinationIcao = (plan["destination"]?["icao_code"]?.ToString() ?? "").Trim().ToUpperInvariant(),
                AircraftType = (plan["aircraft"]?["icao_code"]?.ToString() ?? plan["aircraft"]?["icaocode"]?.ToString() ?? "").Trim().ToUpperInvariant(),
                Registration = (plan["aircraft"]?["reg"]?.ToString() ?? plan["aircraft"]?["registration"]?.ToString() ?? "").Trim().ToUpperInvariant(),
                PassengerCount = capacityLimited ? null : ParsePositiveInt(plan["weights"]?["pax_count_actual"] ?? plan["weights"]?["pax_count"] ?? plan["general"]?["passengers"]),
                BagCount = capacityLimited ? null : ParsePositiveInt(plan["weights"]?["bag_count_actual"] ?? plan["weights"]?["bag_count"]),
                CargoMass = capacityLimited ? null : ParsePositiveDouble(plan["weights"]?["cargo"]),
                FreightMass = capacityLimited ? null : ParsePositiveDouble(plan["weights"]?["freight_added"]),
                EmptyWeight = Math.Round(emptyWeightKg * outputPerKilogram, 1),
                ActualTrafficLoad = Math.Round(actualTrafficKg * outputPerKilogram, 1),
                ZeroFuelWeight = Math.Round(authoritativeCargoKg * outputPerKilogram, 1),
                WeightSource = weightSource,
                MaxZeroFuelWeight = maxZfwKg.HasValue ? Math.Round(maxZfwKg.Value * outputPerKilogram, 1) : null,
                BlockFuel = Math.Round(taxiFobKg * outputPerKilogram, 1),
                TakeoffFuel = Math.Round(takeoffFuelKg * outputPerKilogram, 1),
                RampWeight = Math.Round(authoritativeFobKg * outputPerKilogram, 1),
                TaxiFuel = Math.Round(taxiBurnKg * outputPerKilogram, 1),
                TakeoffWeight = Math.Round(takeoffWeightKg * outputPerKilogram, 1),
                MaxTakeoffWeight = maxTowKg.HasValue ? Math.Round(maxTowKg.Value * outputPerKilogram, 1) : null,
                TripFuel = Math.Round(tripBurnKg * outputPerKilogram, 1),
                LandingWeight = Math.Round(landingWeightKg * outputPerKilogram, 1),
                MaxLandingWeight = maxLdwKg.HasValue ? Math.Round(maxLdwKg.Value * outputPerKilogram, 1) : null,
                CgPercent = double.IsFinite(Location.CgPercent) ? Math.Round(Location.CgPercent * 100.0, 2) : null,
                CgFwdLimit = double.IsFinite(Location.CgFwdLimit) ? Math.Round(Location.CgFwdLimit * 100.0, 2) : null,
                CgAftLimit = double.IsFinite(Location.CgAftLimit) ? Math.Round(Location.CgAftLimit * 100.0, 2) : null
            };

            return snapshot;
        }

        /// <summary>
        /// Checks whether every condition for the final loadsheet holds, and stores a snapshot if
        /// so. It reads state under the lock, checks live values outside it, and then re-checks
        /// everything under the lock before writing. A state change in between therefore cancels
        /// the issue instead of overwriting it.
        /// </summary>
        private static void EvaluateFinalLoadsheetStateAndMaybeIssue()
        {
            if (Volatile.Read(ref _finalLoadsheetAircraftResets) > 0)
            {
                return;
            }

            TryVerifyCompletedFuel();

            string requestId;
            bool fuelOrdered;
            bool fuelComplete;
            bool a350FuelMismatchAccepted;
            bool fuelReadbackAccepted;
            double fuelTargetKg;
            bool passengersComplete;
            bool cargoComplete;
            bool payloadActive;
            bool gsxManaged;
            bool requiresEldadexFinalZfw;
            bool alreadyIssued;
            long fuelOperationSnapshot;
            bool fuelingActiveSnapshot;
            FinalLoadsheetState expectedState;
            // The state reference is kept in expectedState so that later locked sections can
            // detect that the whole state object was replaced (ReferenceEquals).
            lock (_finalLoadsheetLock)
            {
                expectedState = _finalLoadsheetState;
                requestId = _finalLoadsheetState.PlanId;
                fuelOrdered = _finalLoadsheetState.FuelOrdered;
                fuelComplete = _finalLoadsheetState.FuelComplete;
                a350FuelMismatchAccepted = _finalLoadsheetState.A350FuelMismatchAccepted;
                fuelReadbackAccepted = _finalLoadsheetState.FuelReadbackAccepted;
                fuelTargetKg = _finalLoadsheetState.FuelTargetKg;
                passengersComplete = _finalLoadsheetState.PassengersComplete;
                cargoComplete = _finalLoadsheetState.CargoComplete;
                payloadActive = _finalLoadsheetState.PayloadActive;
                gsxManaged = _finalLoadsheetState.GsxManaged;
                requiresEldadexFinalZfw = _finalLoadsheetState.RequiresEldadexFinalZfw;
                alreadyIssued = _finalLoadsheetState.Snapshot != null;
            }

            // Nothing is done without an active plan, and an issued loadsheet is never rebuilt
            // here.
            if (string.IsNullOrWhiteSpace(requestId) || alreadyIssued)
            {
                return;
            }

            // The fuelling operation id and activity are sampled once. That lets the fuel-complete
            // write below refuse if a new fuelling run started in the meantime.
            fuelOperationSnapshot = Interlocked.Read(ref _fuelingOperationId);
            Task fuelTask = _currentFuelingTask;
            fuelingActiveSnapshot = _isFueling || (fuelTask != null && !fuelTask.IsCompleted);
            Program.PayloadWeightSnapshot payloadEvidence = Program.GetPayloadWeightSnapshot();
            double payloadEvidenceFenixAircraftKg = payloadEvidence.FuelOnBoardKg;
            double payloadEvidenceAgeSeconds = (DateTime.UtcNow - payloadEvidence.UpdatedUtc).TotalSeconds;

            // The payload snapshot counts as fresh evidence only when IsIniBuildsA350Loaded is
            // true, no fuelling is running, the snapshot is 0 to 2 seconds old and belongs to the
            // loaded aircraft, and its positive fuel reading is within 1% of the target (or a
            // mismatch was accepted). With a 10000 kg target, 10080 kg passes and 10120 kg fails.
            bool payloadEvidenceIsFreshFenixAircraft =
                IsIniBuildsA350Loaded()
                && !fuelingActiveSnapshot
                && payloadEvidenceAgeSeconds >= 0
                && payloadEvidenceAgeSeconds <= 2.0
                && string.Equals(payloadEvidence.AircraftTitle, Location.title, StringComparison.Ordinal)
                && double.IsFinite(payloadEvidenceFenixAircraftKg)
                && payloadEvidenceFenixAircraftKg > 0
                && (Math.Abs(payloadEvidenceFenixAircraftKg - fuelTargetKg) <= Math.Abs(fuelTargetKg) * 0.01
                    || a350FuelMismatchAccepted);

            // Fuel can be marked complete without a fuelling run finishing, either because tanks
            // already hold the target or because of fresh payload evidence.
            if (fuelOrdered && !fuelComplete && !fuelingActiveSnapshot
                && (FuelAlreadyAtTarget(GetCurrentTotalFuelKg(), fuelTargetKg) || payloadEvidenceIsFreshFenixAircraft))
            {
                lock (_finalLoadsheetLock)
                {
                    // Before writing, every sampled condition is confirmed again under the lock:
                    // no reset, the same fuelling operation, no fuelling running, the same target,
                    // the same state object and the same plan.
                    if (Volatile.Read(ref _finalLoadsheetAircraftResets) == 0
                        && fuelOperationSnapshot == Interlocked.Read(ref _fuelingOperationId)
                        && !_isFueling
                        && (_currentFuelingTask == null || _currentFuelingTask.IsCompleted)
                        && _finalLoadsheetState.FuelOrdered
                        && _finalLoadsheetState.FuelTargetKg == fuelTargetKg
                        && ReferenceEquals(_finalLoadsheetState, expectedState)
                        && string.Equals(_finalLoadsheetState.PlanId, requestId, StringComparison.Ordinal))
                    {
                        _finalLoadsheetState.FuelComplete = true;
                        fuelComplete = true;
                        SaveFinalLoadsheetStateUnsafe();
                    }
                }
            }
            // All four completion flags must be true before any weight check is made.
            if (!fuelOrdered || !fuelComplete || !passengersComplete || !cargoComplete)
            {
                return;
            }

            if (!IsTfdiMd11FinalAircraftWeightSettled(requestId, fuelTargetKg))
            {
                return;
            }

            // When a final verified ZFW is required, payload must be idle, and a verified ZFW must
            // match the current payload operation, this request and the loaded aircraft.
            if (requiresEldadexFinalZfw)
            {
                EldadexVerifiedZfw verifiedZfw = Volatile.Read(ref _eldadexVerifiedZfw);
                bool payloadStillActive = payloadActive;
                if (payloadStillActive
                    || verifiedZfw == null
                    || verifiedZfw.OperationId != Interlocked.Read(ref _payloadWeightOperationId)
                    || !string.Equals(verifiedZfw.RequestId, requestId, StringComparison.Ordinal)
                    || !string.Equals(verifiedZfw.AircraftTitle, Location.title, StringComparison.Ordinal))
                {
                    return;
                }
            }

            double currentTotalFuelKg = GetCurrentTotalFuelKg();
            // Despite its name, this flag compares the sim's total fuel with the payload
            // snapshot's fuel reading, not with the target. It is true within 50 kg, and false if
            // either value is non-finite.
            bool currentTotalAtTarget = double.IsFinite(currentTotalFuelKg)
                && double.IsFinite(payloadEvidenceFenixAircraftKg)
                && Math.Abs(currentTotalFuelKg - payloadEvidenceFenixAircraftKg) <= 50.0;
            double actualFuelKg = 0;
            bool actualFuelReadbackFresh = fuelReadbackAccepted
                && !fuelingActiveSnapshot
                && TryReadFreshActualFuelKg(out actualFuelKg);
            // At least one fuel-on-board source must agree before a loadsheet can be built.
            if (!currentTotalAtTarget && !payloadEvidenceIsFreshFenixAircraft && !actualFuelReadbackFresh)
            {
                return;
            }

            // The reference fuel is chosen in order: a fresh actual readback, then the sim total,
            // then the payload snapshot reading.
            double aircraftFuelOnBoardKg = actualFuelReadbackFresh
                ? actualFuelKg
                : currentTotalAtTarget
                    ? currentTotalFuelKg
                    : payloadEvidenceFenixAircraftKg;

            FinalLoadsheetSnapshot snapshot = CaptureFinalLoadsheetSnapshot(requestId);
            if (snapshot == null)
            {
                return;
            }

            // BlockFuel is converted back to kg, so that a pounds plan compares like for like with
            // the reference fuel using the same 50 kg tolerance.
            double actualBlockFuelKg = snapshot.BlockFuel.GetValueOrDefault()
                * (snapshot.MassUnit == "LB" ? 0.45359237 : 1.0);
            if (!snapshot.BlockFuel.HasValue
                || Math.Abs(actualBlockFuelKg - aircraftFuelOnBoardKg) > 50.0)
            {
                return;
            }

            EldadexVerifiedZfw finalEldadexVerifiedZfw = Volatile.Read(ref _eldadexVerifiedZfw);
            // This is the final gate. Every completion flag and the verified-ZFW rule are
            // re-checked against the live state, so a snapshot is stored at most once per state
            // and never after a reset or plan change.
            lock (_finalLoadsheetLock)
            {
                if (Volatile.Read(ref _finalLoadsheetAircraftResets) > 0
                    || !ReferenceEquals(_finalLoadsheetState, expectedState)
                    || !string.Equals(_finalLoadsheetState.PlanId, requestId, StringComparison.Ordinal)
                    || _finalLoadsheetState.Snapshot != null
                    || !_finalLoadsheetState.FuelOrdered
                    || !_finalLoadsheetState.FuelComplete
                    || !_finalLoadsheetState.PassengersComplete
                    || !_finalLoadsheetState.CargoComplete
                    || (_finalLoadsheetState.RequiresEldadexFinalZfw
                        && (_finalLoadsheetState.PayloadActive
                            || finalEldadexVerifiedZfw == null
                            || finalEldadexVerifiedZfw.OperationId
                                != Interlocked.Read(ref _payloadWeightOperationId)
                            || finalEldadexVerifiedZfw.RequestId != requestId
                            || finalEldadexVerifiedZfw.AircraftTitle != Location.title)))
                {
                    return;
                }
                _finalLoadsheetState.Snapshot = snapshot;
                SaveFinalLoadsheetStateUnsafe();
            }

            Console.WriteLine($"[FinalLoadsheet] FINAL issued for request_id {requestId} at {snapshot.IssuedAtUtc}.");
            // Door closure starts only on the path that stored the snapshot, using the aircraft
            // title at the moment of issue.
            StartFinalLoadsheetDoorClosure(requestId, Location.title, gsxManaged);
        }

        /// <summary>
        /// Closes the doors in the background after the loadsheet is issued. Each early return ends
        /// the whole task, including the later retraction step. The first phase shares one
        /// 95-second timeout that covers both the wait and the first door pass.
        /// </summary>
        private static void StartFinalLoadsheetDoorClosure(string requestId, string aircraftTitle, bool gsxManaged)
        {
            if (string.IsNullOrWhiteSpace(aircraftTitle))
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(95));
                    // Skips the closure if the sim is disconnected, the aircraft is airborne, or a
                    // different aircraft is loaded.
                    if (!Location.Connected || !Location.OnGround || Location.title != aircraftTitle)
                    {
                        return;
                    }

                    lock (_finalLoadsheetLock)
                    {
                        // The loadsheet must still be issued for the same plan; a withdrawn or
                        // replaced loadsheet cancels the closure.
                        if (_finalLoadsheetState.PlanId != requestId || _finalLoadsheetState.Snapshot == null)
                        {
                            return;
                        }
                    }

                    // When GsxManaged is set, the task waits GsxCompletionDoorClosureDelaySeconds
                    // first. It then re-checks the sim, the plan and GsxManaged before closing
                    // anything.
                    if (gsxManaged)
                    {
                        Log.WriteLog(
                            $"[FinalLoadsheet] Waiting {GsxCompletionDoorClosureDelaySeconds} seconds before the GSX-managed door-closure fallback for {requestId}.");
                        await Task.Delay(
                            TimeSpan.FromSeconds(GsxCompletionDoorClosureDelaySeconds),
                            timeout.Token).ConfigureAwait(false);

                        if (!Location.Connected || !Location.OnGround || Location.title != aircraftTitle)
                        {
                            return;
                        }

                        lock (_finalLoadsheetLock)
                        {
                            if (_finalLoadsheetState.PlanId != requestId
                                || _finalLoadsheetState.Snapshot == null
                                || !_finalLoadsheetState.GsxManaged)
                            {
                                return;
                            }
                        }
                    }

                    Log.WriteLog($"[FinalLoadsheet] Closing all mapped aircraft doors for {requestId} ({aircraftTitle}).");
                    await CloseAllMappedAircraftDoorsAsync(
                        aircraftTitle,
                        "Final loadsheet",
                        timeout.Token,
                        independentOfGsxDoorSession: true).ConfigureAwait(false);
                    Log.WriteLog($"[FinalLoadsheet] Finished mapped aircraft door closure for {requestId}.");
                }
                catch (Exception ex)
                {
                    Log.WriteLog($"[FinalLoadsheet] Door closure encountered an error for {requestId}: {ex.Message}");
                }

                // Only GsxManaged flights get the jetway retraction and a second door pass.
                if (!gsxManaged)
                {
                    return;
                }

                try
                {
                    using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(50));
                    // The jetway retraction has its own 50-second timeout. Doors are then closed
                    // again with a separate 60-second limit, so doors reopened during retraction
                    // end up closed.
                    await RetractFinalGsxJetwayIfDockedAsync(requestId, aircraftTitle, timeout.Token).ConfigureAwait(false);
                    using CancellationTokenSource finalDoorTimeout = new(TimeSpan.FromSeconds(60));
                    await CloseAllMappedAircraftDoorsAsync(
                        aircraftTitle,
                        "Final loadsheet after passenger equipment retraction",
                        finalDoorTimeout.Token,
                        independentOfGsxDoorSession: true).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FinalLoadsheet] Passenger equipment retract skipped/failed for {requestId}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Builds the status object for the loadsheet endpoint. It runs an evaluation first, so a
        /// request can itself issue the loadsheet. All fields are then read under one lock so they
        /// agree with each other.
        /// </summary>
        private static object BuildFinalLoadsheetPayload()
        {
            EvaluateFinalLoadsheetStateAndMaybeIssue();

            lock (_finalLoadsheetLock)
            {
                return new
                {
                    success = true,
                    request_id = _finalLoadsheetState.PlanId,
                    FuelOrdered = _finalLoadsheetState.FuelOrdered,
                    FuelComplete = _finalLoadsheetState.FuelComplete,
                    FuelNoUplift = _finalLoadsheetState.FuelNoUplift,
                    FuelWarning = _finalLoadsheetState.FuelWarning,
                    GsxManaged = _finalLoadsheetState.GsxManaged,
                    GsxBoardingRequested = _finalLoadsheetState.GsxBoardingRequested,
                    PassengersComplete = _finalLoadsheetState.PassengersComplete,
                    CargoComplete = _finalLoadsheetState.CargoComplete,
                    Ready = _finalLoadsheetState.Snapshot != null,
                    Issued = _finalLoadsheetState.Snapshot != null,
                    IssuedAtUtc = _finalLoadsheetState.Snapshot?.IssuedAtUtc,
                    OperationPhase = _finalLoadsheetState.Snapshot != null
                        ? "completed"
                        : (_finalLoadsheetState.FuelOrdered ? "active" : "idle"),
                    CanCancel = _finalLoadsheetState.FuelOrdered && _finalLoadsheetState.Snapshot == null,
                    CanOrder = !_finalLoadsheetState.FuelOrdered || _finalLoadsheetState.Snapshot != null,
                    Snapshot = _finalLoadsheetState.Snapshot
                };
            }
        }

        /// <summary>
        /// Accepts a published loadsheet given as an object or as JSON text, nested at most twice.
        /// A string that itself contains a JSON string is unwrapped twice. It returns null for
        /// empty text, invalid JSON, a third string layer, a wrong type (compared
        /// case-insensitively), or a missing zfw.value or macZfw.
        /// </summary>
        private static JObject ParsePublishedFenixLoadsheet(JToken valueToken, string expectedType)
        {
            if (valueToken == null || valueToken.Type == JTokenType.Null)
                return null;

            JToken parsed = valueToken.DeepClone();
            try
            {
                for (int depth = 0; depth < 2 && parsed.Type == JTokenType.String; depth++)
                {
                    string encoded = parsed.Value<string>()?.Trim() ?? "";
                    if (encoded.Length == 0)
                        return null;
                    parsed = JToken.Parse(encoded);
                }
            }
            catch (JsonReaderException)
            {
                return null;
            }

            if (parsed is not JObject loadsheet
                || !string.Equals(loadsheet["type"]?.Value<string>(), expectedType, StringComparison.OrdinalIgnoreCase)
                || loadsheet["zfw"]?["value"] == null
                || loadsheet["macZfw"] == null)
                return null;

            return loadsheet;
        }

        /// <summary>
        /// Throttles poll logging: a repeated status is written at most once every 10 seconds. A
        /// changed status is written at once and starts a new 10-second window.
        /// </summary>
        private static void TracePublishedFenixFinalPoll(string status)
        {
            DateTime now = DateTime.UtcNow;
            if (string.Equals(
                    status,
                    _fenixPublishedFinalPollStatus,
                    StringComparison.Ordinal)
                && now < _fenixPublishedFinalPollLogUtc)
            {
                return;
            }
            _fenixPublishedFinalPollStatus = status;
            _fenixPublishedFinalPollLogUtc = now.AddSeconds(10);
            string line = "[Fenix Loadsheet Poll] " + status;
            Console.WriteLine(line);
            Log.WriteLog(line);
        }

        /// <summary>
        /// Starts the polling loop once per process; Interlocked.Exchange makes concurrent callers
        /// after the first return immediately.
        /// </summary>
        private static void StartFinalLoadsheetMonitor()
        {
            if (Interlocked.Exchange(ref _finalLoadsheetMonitorStarted, 1) != 0)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        // Every 200 ms the readback gates are advanced before the evaluation, so a
                        // gate passed in this cycle can already affect the evaluation. An
                        // exception ends the loop and is only logged.
                        TryAdvanceFdReadbackProofGates();
                        EvaluateFinalLoadsheetStateAndMaybeIssue();
                        await Task.Delay(200).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FinalLoadsheet] Monitor ended: {ex.Message}");
                }
            });
        }

    }
}
