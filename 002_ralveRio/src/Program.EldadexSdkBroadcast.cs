/*
 * Tracks whether the ELDADEX 737 and 777 add-ons are broadcasting their SDK client data over
 * SimConnect, and from that data learns the weight unit, plus the 737's model variant and
 * zero-fuel weight. Subscription methods map the add-on's named client-data area, define and
 * register a small struct, and ask for updates whenever the data changes. Snapshot requests ask
 * for one immediate copy, and the answer arrives asynchronously rather than as a return value. The
 * Mark methods write results and warnings into per-aircraft fields under per-aircraft data locks;
 * the status getters read those same fields, and the Reset methods clear them before each fuel
 * order. Where locks nest, the order is lifecycle lock, then subscription lock, then data lock.
 */
using Microsoft.FlightSimulator.SimConnect;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Builds the 777 status shown before any check has run. Every flag is false, Unit is
        /// "unknown", strings are empty rather than null, and the candidate path list is a fresh
        /// empty list, so no two results share one.
        /// </summary>
        public static Eldadex737SdkBroadcastStatus GetInitialEldadex777SdkBroadcastStatus()
        {
            return new Eldadex737SdkBroadcastStatus
            {
                Aircraft = "eldadex_777",
                DisplayName = "ELDADEX 777",
                PackageName = "",
                OptionsFile = "777_Options.ini",
                OptionsPath = "",
                OptionsPathFound = false,
                OptionsPathSource = "",
                OptionsFolder = "",
                OptionsFileRead = false,
                EnableDataBroadcastFound = false,
                EnableDataBroadcastEnabled = false,
                EnableDataBroadcastValue = "",
                OptionsDiagnostics = "",
                CandidateOptionsPaths = new List<string>(),
                Checked = false,
                SubscriptionAttempted = false,
                Subscribed = false,
                BroadcastAvailable = false,
                BroadcastMissing = false,
                WeightInKg = null,
                Unit = "unknown",
                WarningCode = "",
                Warning = "",
                LastCheckedUtc = "",
                LastUpdatedUtc = ""
            };
        }

        /// <summary>
        /// Clears the 737 unit, model, timestamps and warning so a new fuel order cannot reuse a
        /// result learned earlier. The subscription flags, the variant generation and the next
        /// probe time are left alone, so an existing subscription keeps delivering updates.
        /// </summary>
        public static void ResetEldadex737SdkBroadcastStatusForFuelOrder()
        {
            lock (_eldadexNg3DataLock)
            {
                _eldadexNg3WeightInKg = null;
                _eldadexNg3AircraftModel = null;
                _eldadexNg3WeightInKgUpdatedUtc = DateTime.MinValue;
                _eldadexNg3WeightUnitCheckAttempted = false;
                _eldadexNg3WeightUnitLastCheckedUtc = DateTime.MinValue;
                _eldadexNg3DataBroadcastMissing = false;
                _eldadexNg3DataBroadcastWarningCode = "";
                _eldadexNg3DataBroadcastWarning = "";
            }
        }

        /// <summary>
        /// Does the same for the 777, which has no model field.
        /// </summary>
        public static void ResetEldadex777SdkBroadcastStatusForFuelOrder()
        {
            lock (_eldadex777DataLock)
            {
                _eldadex777WeightInKg = null;
                _eldadex777WeightInKgUpdatedUtc = DateTime.MinValue;
                _eldadex777WeightUnitCheckAttempted = false;
                _eldadex777WeightUnitLastCheckedUtc = DateTime.MinValue;
                _eldadex777DataBroadcastMissing = false;
                _eldadex777DataBroadcastWarningCode = "";
                _eldadex777DataBroadcastWarning = "";
            }
        }

        /// <summary>
        /// Each reset takes only its own lock, so a reader between the two calls can see the 737
        /// cleared while the 777 still holds its old values.
        /// </summary>
        public static void ResetEldadexSdkBroadcastStatusesForFuelOrder()
        {
            ResetEldadex737SdkBroadcastStatusForFuelOrder();
            ResetEldadex777SdkBroadcastStatusForFuelOrder();
        }

        /// <summary>
        /// Records only that a check began and when. The stored unit and any warning stay visible
        /// until a result or a failure replaces them.
        /// </summary>
        private static void MarkEldadexNg3WeightUnitCheckStarted()
        {
            lock (_eldadexNg3DataLock)
            {
                _eldadexNg3WeightUnitCheckAttempted = true;
                _eldadexNg3WeightUnitLastCheckedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Success path. It stores the unit and the model and clears any missing-broadcast warning.
        /// A model of 0 is stored as null, so the variant snapshot keeps treating the model as
        /// unknown and goes on probing. Only the updated time changes here, not the last-checked
        /// time.
        /// </summary>
        private static void MarkEldadexNg3WeightUnitBroadcastAvailable(bool weightInKg, ushort aircraftModel)
        {
            lock (_eldadexNg3DataLock)
            {
                _eldadexNg3AircraftModel = aircraftModel > 0 ? (ushort?)aircraftModel : null;
                _eldadexNg3WeightInKg = weightInKg;
                _eldadexNg3WeightInKgUpdatedUtc = DateTime.UtcNow;
                _eldadexNg3WeightUnitCheckAttempted = true;
                _eldadexNg3DataBroadcastMissing = false;
                _eldadexNg3DataBroadcastWarningCode = "";
                _eldadexNg3DataBroadcastWarning = "";
            }
        }

        /// <summary>
        /// Failure path. Any unit stored earlier is kept, but while the missing flag is set the
        /// status getters report Unit "unknown" and BroadcastAvailable false. Only a later success
        /// or a reset clears the flag.
        /// </summary>
        private static void MarkEldadexNg3WeightUnitBroadcastMissing(string reason)
        {
            lock (_eldadexNg3DataLock)
            {
                _eldadexNg3WeightUnitCheckAttempted = true;
                _eldadexNg3WeightUnitLastCheckedUtc = DateTime.UtcNow;
                _eldadexNg3DataBroadcastMissing = true;
                _eldadexNg3DataBroadcastWarningCode = "eldadex_737_sdk_data_broadcast_missing";
                _eldadexNg3DataBroadcastWarning = reason;
            }
        }

        /// <summary>
        /// Works like the 737 version: it records the attempt and leaves values and warnings
        /// untouched.
        /// </summary>
        private static void MarkEldadex777WeightUnitCheckStarted()
        {
            lock (_eldadex777DataLock)
            {
                _eldadex777WeightUnitCheckAttempted = true;
                _eldadex777WeightUnitLastCheckedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Stores the 777 unit and clears the warning. The last-checked time is not touched.
        /// </summary>
        private static void MarkEldadex777WeightUnitBroadcastAvailable(bool weightInKg)
        {
            lock (_eldadex777DataLock)
            {
                _eldadex777WeightInKg = weightInKg;
                _eldadex777WeightInKgUpdatedUtc = DateTime.UtcNow;
                _eldadex777WeightUnitCheckAttempted = true;
                _eldadex777DataBroadcastMissing = false;
                _eldadex777DataBroadcastWarningCode = "";
                _eldadex777DataBroadcastWarning = "";
            }
        }

        /// <summary>
        /// Sets the 777 missing flag with a fixed warning code and the caller's reason text.
        /// </summary>
        private static void MarkEldadex777WeightUnitBroadcastMissing(string reason)
        {
            lock (_eldadex777DataLock)
            {
                _eldadex777WeightUnitCheckAttempted = true;
                _eldadex777WeightUnitLastCheckedUtc = DateTime.UtcNow;
                _eldadex777DataBroadcastMissing = true;
                _eldadex777DataBroadcastWarningCode = "eldadex_777_sdk_data_broadcast_missing";
                _eldadex777DataBroadcastWarning = reason;
            }
        }

        /// <summary>
        /// Compares against a fixed cutoff time rather than an age. For example, with a cutoff of
        /// 12:00:00.000, a value stored at 11:59:59.900 returns null, and one stored at
        /// 12:00:00.000 is returned.
        /// </summary>
        private static bool? GetFreshEldadex737WeightInKg(DateTime notOlderThanUtc)
        {
            lock (_eldadexNg3DataLock)
            {
                if (!_eldadexNg3WeightInKg.HasValue)
                    return null;

                if (_eldadexNg3WeightInKgUpdatedUtc < notOlderThanUtc)
                    return null;

                return _eldadexNg3WeightInKg.Value;
            }
        }

        /// <summary>
        /// Asks once for the model/unit bytes using the definition built by
        /// EnsureEldadexNg3DataSubscription. The reply is handled elsewhere when SimConnect delivers
        /// it.
        /// </summary>
        private static void RequestEldadexNg3WeightUnitSnapshot()
        {
            lock (_simConnectLifecycleLock)
            {
                lock (_eldadexNg3SubscriptionLock)
                {
                    SimConnect simConnect = _simConnect;
                    lock (_eldadexNg3DataLock)
                    {
                        // Returns silently if there is no connection, no subscription, or a
                        // subscription built on a different SimConnect instance. That last case
                        // happens after a reconnect, when the registered definition belongs to the
                        // earlier connection.
                        if (simConnect == null || !_eldadexNg3DataSubscribed || !ReferenceEquals(simConnect, _eldadexNg3DefinitionConnection))
                            return;
                    }

                    try
                    {
                        lock (_simConnectLifecycleLock)
                        {
                            // Uses its own snapshot request ID with period ONCE, so it is kept
                            // apart from the ON_SET stream started at subscription time.
                            simConnect.RequestClientData(
                                ClientDataAreas.EldadexNg3Data,
                                ClientDataRequests.EldadexNg3WeightUnitSnapshot,
                                ClientDataDefinitions.EldadexNg3WeightUnit,
                                SIMCONNECT_CLIENT_DATA_PERIOD.ONCE,
                                SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT,
                                0,
                                0,
                                0);
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        // A failed request is recorded as a missing broadcast, with the exception
                        // text as the reason.
                        MarkEldadexNg3WeightUnitBroadcastMissing("ELDADEX 737 SDK snapshot request failed: " + ex.Message);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the 737 model number to a display name. 0 and any value above 21 fall to the
        /// default text that includes the number. The success path stores 0 as null, so 0 does not
        /// reach here from there.
        /// </summary>
        private static string GetEldadex737VariantName(ushort model)
        {
            switch (model)
            {
                case 1: return "737-600";
                case 2: return "737-700";
                case 3: return "737-700 Blended Winglets";
                case 4: return "737-700 Split Scimitar Winglets";
                case 5: return "737-800";
                case 6: return "737-800 Blended Winglets";
                case 7: return "737-800 Split Scimitar Winglets";
                case 8: return "737-900";
                case 9: return "737-900 Blended Winglets";
                case 10: return "737-900 Split Scimitar Winglets";
                case 11: return "737-900ER Blended Winglets";
                case 12: return "737-900ER Split Scimitar Winglets";
                case 13: return "737-700 BDSF Blended Winglets";
                case 14: return "737-700 BDSF Split Scimitar Winglets";
                case 15: return "737-800 BDSF Blended Winglets";
                case 16: return "737-800 BDSF Split Scimitar Winglets";
                case 17: return "737-800 BCF Blended Winglets";
                case 18: return "737-800 BCF Split Scimitar Winglets";
                case 19: return "737-700 BBJ Blended Winglets";
                case 20: return "737-700 BBJ Split Scimitar Winglets";
                case 21: return "737-800 BBJ Blended Winglets";
                default: return $"Unknown ELDADEX 737 model ({model})";
            }
        }

        /// <summary>
        /// Returns null unless the sim is connected and running, a SimConnect instance exists, and
        /// the current aircraft folder uses the eldadex_737 fuel route. It never waits on the sim: it
        /// reads cached fields and at most starts a background probe.
        /// </summary>
        public static object GetEldadex737AircraftVariantSnapshot()
        {
            var identity = GetAircraftIdentitySnapshot();
            if (!Data.IsConnected || !Data.IsRunning || _simConnect == null ||
                !WebServer.AircraftFolderUsesFuelRoute(identity.AircraftFolder, "eldadex_737"))
                return null;

            // The identity generation is read under its own lock. Cached 737 values are only
            // trusted for the generation they were recorded under.
            long generation;
            lock (_aircraftIdentityLock)
                generation = _aircraftIdentityGeneration;

            bool shouldProbe = false;
            ushort? model;
            bool? weightInKg;
            DateTime updatedUtc;
            lock (_eldadexNg3DataLock)
            {
                // The aircraft changed since the last call. The previous airframe's model and unit
                // are dropped, and the next probe is allowed at once.
                if (_eldadexNg3VariantAircraftGeneration != generation)
                {
                    _eldadexNg3VariantAircraftGeneration = generation;
                    _eldadexNg3AircraftModel = null;
                    _eldadexNg3WeightInKg = null;
                    _eldadexNg3VariantNextProbeUtc = DateTime.MinValue;
                }

                // The probe is throttled while the model is unknown. A call at 12:00:00 probes and
                // sets the next probe to 12:00:10, and calls before then only read the cache.
                if (!_eldadexNg3AircraftModel.HasValue && DateTime.UtcNow >= _eldadexNg3VariantNextProbeUtc)
                {
                    _eldadexNg3VariantNextProbeUtc = DateTime.UtcNow.AddSeconds(10);
                    shouldProbe = true;
                }

                // These are copied inside the lock so the returned object comes from one
                // consistent set of values.
                model = _eldadexNg3AircraftModel;
                weightInKg = _eldadexNg3WeightInKg;
                updatedUtc = _eldadexNg3WeightInKgUpdatedUtc;
            }

            if (shouldProbe)
            {
                // Runs in the background and is never awaited, and its exceptions only go to the
                // console. Any reply fills the cache later, so this call still returns the values
                // it saw before probing.
                Task.Run(() =>
                {
                    try
                    {
                        EnsureEldadexNg3DataSubscription();
                        RequestEldadexNg3WeightUnitSnapshot();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[ELDADEX NG3] Aircraft variant probe failed: {ex.Message}");
                    }
                });
            }

            // Item1 is treated as a weight in kilograms (rounded, and divided by 0.45359237 kg per
            // pound for the pound figure), and Item2 is passed through as its time.
            var zfw = GetEldadex737ZfwTelemetry(generation, Location.title ?? "");

            // LastUpdatedUtc is given only when a model is known. For example, Item1 = 50000 gives
            // ZfwLvarKg 50000 and ZfwLvarLbs 110231.13.
            return new
            {
                AircraftModel = model,
                AircraftVariant = model.HasValue ? GetEldadex737VariantName(model.Value) : null,
                WeightInKg = weightInKg,
                LastUpdatedUtc = model.HasValue && updatedUtc != DateTime.MinValue ? updatedUtc.ToString("o") : null,
                ZfwLvarKg = zfw.Item1.HasValue ? Math.Round(zfw.Item1.Value, 2) : (double?)null,
                ZfwLvarLbs = zfw.Item1.HasValue ? Math.Round(zfw.Item1.Value / 0.45359237, 2) : (double?)null,
                ZfwLvarUpdatedUtc = zfw.Item2
            };
        }

        /// <summary>
        /// Reads the options-file diagnostics before taking the data lock, which keeps that work
        /// outside the lock. All broadcast fields are then copied inside it.
        /// </summary>
        public static Eldadex737SdkBroadcastStatus GetEldadex737SdkBroadcastStatus()
        {
            var optionsStatus = BuildEldadexOptionsFileDiagnostics("eldadex_737", "ELDADEX 737", "737_Options.ini");

            lock (_eldadexNg3DataLock)
            {
                // found means some unit has been stored. BroadcastAvailable also needs the missing
                // flag to be clear.
                var found = _eldadexNg3WeightInKg.HasValue;

                // Unit is "unknown" while the broadcast is marked missing or nothing is stored;
                // otherwise it is "KG" or "LBS". Warning fields are empty unless the broadcast is
                // missing, and MinValue times are shown as "".
                return new Eldadex737SdkBroadcastStatus
                {
                    Aircraft = "eldadex_737",
                    DisplayName = "ELDADEX 737",
                    PackageName = optionsStatus.PackageName,
                    OptionsFile = "737_Options.ini",
                    OptionsPath = optionsStatus.OptionsPath,
                    OptionsPathFound = optionsStatus.OptionsPathFound,
                    OptionsPathSource = optionsStatus.OptionsPathSource,
                    OptionsFolder = optionsStatus.OptionsFolder,
                    OptionsFileRead = optionsStatus.OptionsFileRead,
                    EnableDataBroadcastFound = optionsStatus.EnableDataBroadcastFound,
                    EnableDataBroadcastEnabled = optionsStatus.EnableDataBroadcastEnabled,
                    EnableDataBroadcastValue = optionsStatus.EnableDataBroadcastValue,
                    EnableCduBroadcast0Enabled = optionsStatus.EnableCduBroadcast0Enabled,
                    EnableCduBroadcast1Enabled = optionsStatus.EnableCduBroadcast1Enabled,
                    OptionsDiagnostics = optionsStatus.OptionsDiagnostics,
                    CandidateOptionsPaths = optionsStatus.CandidateOptionsPaths,
                    Checked = _eldadexNg3WeightUnitCheckAttempted,
                    SubscriptionAttempted = _eldadexNg3DataSubscriptionAttempted,
                    Subscribed = _eldadexNg3DataSubscribed,
                    BroadcastAvailable = found && !_eldadexNg3DataBroadcastMissing,
                    BroadcastMissing = _eldadexNg3DataBroadcastMissing,
                    WeightInKg = _eldadexNg3WeightInKg,
                    AircraftModel = _eldadexNg3AircraftModel,
                    AircraftVariant = _eldadexNg3AircraftModel.HasValue ? GetEldadex737VariantName(_eldadexNg3AircraftModel.Value) : "",
                    Unit = _eldadexNg3DataBroadcastMissing ? "unknown" : _eldadexNg3WeightInKg.HasValue ? _eldadexNg3WeightInKg.Value ? "KG" : "LBS" : "unknown",
                    WarningCode = _eldadexNg3DataBroadcastMissing ? _eldadexNg3DataBroadcastWarningCode : "",
                    Warning = _eldadexNg3DataBroadcastMissing ? _eldadexNg3DataBroadcastWarning : "",
                    LastCheckedUtc = _eldadexNg3WeightUnitLastCheckedUtc == DateTime.MinValue ? "" : _eldadexNg3WeightUnitLastCheckedUtc.ToString("o"),
                    LastUpdatedUtc = _eldadexNg3WeightInKgUpdatedUtc == DateTime.MinValue ? "" : _eldadexNg3WeightInKgUpdatedUtc.ToString("o")
                };
            }
        }

        /// <summary>
        /// Builds the same report for the 777 from its own fields and options file. AircraftModel
        /// and AircraftVariant are not set here.
        /// </summary>
        public static Eldadex737SdkBroadcastStatus GetEldadex777SdkBroadcastStatus()
        {
            var optionsStatus = BuildEldadexOptionsFileDiagnostics("eldadex_777", "ELDADEX 777", "777_Options.ini");

            lock (_eldadex777DataLock)
            {
                var found = _eldadex777WeightInKg.HasValue;

                return new Eldadex737SdkBroadcastStatus
                {
                    Aircraft = "eldadex_777",
                    DisplayName = "ELDADEX 777",
                    PackageName = optionsStatus.PackageName,
                    OptionsFile = "777_Options.ini",
                    OptionsPath = optionsStatus.OptionsPath,
                    OptionsPathFound = optionsStatus.OptionsPathFound,
                    OptionsPathSource = optionsStatus.OptionsPathSource,
                    OptionsFolder = optionsStatus.OptionsFolder,
                    OptionsFileRead = optionsStatus.OptionsFileRead,
                    EnableDataBroadcastFound = optionsStatus.EnableDataBroadcastFound,
                    EnableDataBroadcastEnabled = optionsStatus.EnableDataBroadcastEnabled,
                    EnableDataBroadcastValue = optionsStatus.EnableDataBroadcastValue,
                    EnableCduBroadcast0Enabled = optionsStatus.EnableCduBroadcast0Enabled,
                    EnableCduBroadcast1Enabled = optionsStatus.EnableCduBroadcast1Enabled,
                    OptionsDiagnostics = optionsStatus.OptionsDiagnostics,
                    CandidateOptionsPaths = optionsStatus.CandidateOptionsPaths,
                    Checked = _eldadex777WeightUnitCheckAttempted,
                    SubscriptionAttempted = _eldadex777DataSubscriptionAttempted,
                    Subscribed = _eldadex777DataSubscribed,
                    BroadcastAvailable = found && !_eldadex777DataBroadcastMissing,
                    BroadcastMissing = _eldadex777DataBroadcastMissing,
                    WeightInKg = _eldadex777WeightInKg,
                    Unit = _eldadex777DataBroadcastMissing ? "unknown" : _eldadex777WeightInKg.HasValue ? _eldadex777WeightInKg.Value ? "KG" : "LBS" : "unknown",
                    WarningCode = _eldadex777DataBroadcastMissing ? _eldadex777DataBroadcastWarningCode : "",
                    Warning = _eldadex777DataBroadcastMissing ? _eldadex777DataBroadcastWarning : "",
                    LastCheckedUtc = _eldadex777WeightUnitLastCheckedUtc == DateTime.MinValue ? "" : _eldadex777WeightUnitLastCheckedUtc.ToString("o"),
                    LastUpdatedUtc = _eldadex777WeightInKgUpdatedUtc == DateTime.MinValue ? "" : _eldadex777WeightInKgUpdatedUtc.ToString("o")
                };
            }
        }

        /// <summary>
        /// The 737 status comes first, then the 777. Each is taken under its own lock at a slightly
        /// different moment.
        /// </summary>
        public static Eldadex737SdkBroadcastStatus[] GetEldadexSdkBroadcastStatuses()
        {
            return new[]
            {
                GetEldadex737SdkBroadcastStatus(),
                GetEldadex777SdkBroadcastStatus()
            };
        }

        /// <summary>
        /// Blocks the caller. It records the check, subscribes if needed and requests a snapshot,
        /// then polls every 100 ms until the timeout. A 750 ms timeout means about eight polls. It
        /// returns the unit, or null after recording a missing-broadcast warning.
        /// </summary>
        public static bool? RefreshEldadex737SdkBroadcastStatus(TimeSpan timeout)
        {
            MarkEldadexNg3WeightUnitCheckStarted();
            // The start time is taken before subscribing and requesting, so replies to either
            // count as fresh.
            var requestStarted = DateTime.UtcNow;
            EnsureEldadexNg3DataSubscription();
            RequestEldadexNg3WeightUnitSnapshot();

            var deadline = DateTime.UtcNow.Add(timeout);
            while (DateTime.UtcNow < deadline)
            {
                // A value stored up to 250 ms before the request started is still accepted as
                // fresh.
                var resultSnapshot = GetFreshEldadex737WeightInKg(requestStarted.AddMilliseconds(-250));
                if (resultSnapshot.HasValue)
                    return resultSnapshot;

                Thread.Sleep(100);
            }

            // One more check after the loop catches a value that arrived during the final sleep.
            var finalResult = GetFreshEldadex737WeightInKg(requestStarted.AddMilliseconds(-250));
            if (finalResult.HasValue)
                return finalResult;

            // A decode error, when present, is used as the warning instead of the generic one
            // about the options file.
            string decodeError;
            lock (_eldadexNg3DataLock)
                decodeError = _eldadexNg3DecodeError;

            MarkEldadexNg3WeightUnitBroadcastMissing(string.IsNullOrEmpty(decodeError)
                ? BuildEldadexSdkBroadcastMissingWarning("eldadex_737", "ELDADEX 737", "737_Options.ini")
                : decodeError);
            return null;
        }

        /// <summary>
        /// Sets up the model/unit subscription once per SimConnect instance. After a reconnect the
        /// instance differs, so the whole setup runs again on the new connection.
        /// </summary>
        private static void EnsureEldadexNg3DataSubscription()
        {
            lock (_simConnectLifecycleLock)
            {
                lock (_eldadexNg3SubscriptionLock)
                {
                    SimConnect simConnect = _simConnect;
                    if (simConnect == null)
                        return;

                    lock (_eldadexNg3DataLock)
                    {
                        // Already set up on this very connection, so nothing needs redoing.
                        if (_eldadexNg3DataSubscribed && ReferenceEquals(simConnect, _eldadexNg3DefinitionConnection))
                            return;

                        _eldadexNg3DataSubscriptionAttempted = true;
                    }

                    try
                    {
                        // The definition below asks for 3 bytes at the offset, and the struct must
                        // marshal to exactly that size. Otherwise registration is refused, and the
                        // exception goes to the catch as a setup failure.
                        var structureSize = Marshal.SizeOf<EldadexNg3ModelAndWeightData>();
                        if (structureSize != 3)
                            throw new InvalidOperationException($"ELDADEX model/unit layout is {structureSize} bytes; expected 3.");

                        lock (_simConnectLifecycleLock)
                            simConnect.MapClientDataNameToID(ELDADEX_NG3_DATA_NAME, ClientDataAreas.EldadexNg3Data);
                        // Clearing first means a repeated setup on the same connection starts from
                        // an empty definition instead of appending to the old one.
                        lock (_simConnectLifecycleLock)
                            simConnect.ClearClientDataDefinition(ClientDataDefinitions.EldadexNg3WeightUnit);
                        lock (_simConnectLifecycleLock)
                        {
                            simConnect.AddToClientDataDefinition(
                                ClientDataDefinitions.EldadexNg3WeightUnit,
                                ELDADEX_NG3_MODEL_AND_WEIGHT_OFFSET,
                                3u,
                                0f,
                                SimConnect.SIMCONNECT_UNUSED);
                        }
                        // The registration lock is also held during the 777 struct registration.
                        lock (_eldadexClientDataRegistrationLock)
                            lock (_simConnectLifecycleLock)
                                simConnect.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, EldadexNg3ModelAndWeightData>(ClientDataDefinitions.EldadexNg3WeightUnit);
                        // The connection is recorded before requesting, so snapshot requests made
                        // after this pass their identity check. Any earlier decode error is
                        // cleared.
                        lock (_eldadexNg3DataLock)
                        {
                            _eldadexNg3DefinitionConnection = simConnect;
                            _eldadexNg3DecodeError = "";
                        }
                        lock (_simConnectLifecycleLock)
                        {
                            // ON_SET with the CHANGED flag sends data when the add-on writes the
                            // area, and only when the defined bytes differ from the last send.
                            simConnect.RequestClientData(
                                ClientDataAreas.EldadexNg3Data,
                                ClientDataRequests.EldadexNg3WeightUnit,
                                ClientDataDefinitions.EldadexNg3WeightUnit,
                                SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET,
                                SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.CHANGED,
                                0,
                                0,
                                0);
                        }

                        // The subscription counts only if _simConnect is still this instance. If
                        // it was replaced meanwhile, the flag stays false and the next call redoes
                        // the setup.
                        lock (_eldadexNg3DataLock)
                            _eldadexNg3DataSubscribed = ReferenceEquals(simConnect, _simConnect);
                        LogEldadexCdu($"[ELDADEX SDK] Registered model/unit definition={1313289010u}, offset={ELDADEX_NG3_MODEL_AND_WEIGHT_OFFSET}, bytes={structureSize}, currentSession={ReferenceEquals(simConnect, _simConnect)}.");
                    }
                    catch (Exception ex)
                    {
                        // SubscriptionAttempted stays true, so the report shows a failed attempt
                        // rather than no attempt.
                        lock (_eldadexNg3DataLock) _eldadexNg3DataSubscribed = false;
                        MarkEldadexNg3WeightUnitBroadcastMissing("ELDADEX 737 SDK subscription setup failed: " + ex.Message);
                        LogEldadexCdu("[ELDADEX SDK] Model/unit subscription setup failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Age-based check against the current time. With maxAge 5 s, a value stored 6 s ago gives
        /// null.
        /// </summary>
        private static bool? GetCachedEldadex737WeightInKg(TimeSpan maxAge)
        {
            lock (_eldadexNg3DataLock)
            {
                if (!_eldadexNg3WeightInKg.HasValue)
                    return null;

                if (DateTime.UtcNow - _eldadexNg3WeightInKgUpdatedUtc > maxAge)
                    return null;

                return _eldadexNg3WeightInKg.Value;
            }
        }

        /// <summary>
        /// Blocks for up to 750 ms while it waits for a fresh unit.
        /// </summary>
        public static bool? GetEldadex737WeightInKg()
        {
            return RefreshEldadex737SdkBroadcastStatus(TimeSpan.FromMilliseconds(750));
        }

        /// <summary>
        /// Waits like Refresh does, blocking for up to the given timeout.
        /// </summary>
        private static bool? WaitForEldadex737WeightInKg(TimeSpan timeout)
        {
            return RefreshEldadex737SdkBroadcastStatus(timeout);
        }

        /// <summary>
        /// Sets up the 777 unit subscription. Once the flag is true it returns at once, and unlike
        /// the 737 path the flag is not tied to a particular SimConnect instance.
        /// </summary>
        private static void EnsureEldadex777DataSubscription()
        {
            lock (_eldadex777DataLock)
            {
                if (_eldadex777DataSubscribed)
                    return;

                _eldadex777DataSubscriptionAttempted = true;
            }

            try
            {
                lock (_simConnectLifecycleLock) _simConnect.MapClientDataNameToID(ELDADEX_777_DATA_NAME, ClientDataAreas.Eldadex777Data);
                lock (_simConnectLifecycleLock)
                {
                    // Defines one bool-sized field (1 byte) at the 777 weight-unit offset.
                    _simConnect.AddToClientDataDefinition(
                        ClientDataDefinitions.Eldadex777WeightUnit,
                        ELDADEX_777_WEIGHT_IN_KG_OFFSET,
                        sizeof(bool),
                        0f,
                        SimConnect.SIMCONNECT_UNUSED);
                }
                // Registers the struct type under the 777 definition ID so SimConnect can marshal
                // the reply into it.
                lock (_simConnectLifecycleLock)
                    lock (_eldadexClientDataRegistrationLock)
                        lock (_simConnectLifecycleLock)
                            _simConnect.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, EldadexNg3WeightUnitData>(ClientDataDefinitions.Eldadex777WeightUnit);
                lock (_simConnectLifecycleLock)
                {
                    // Starts on-change updates, as the 737 setup does.
                    _simConnect.RequestClientData(
                        ClientDataAreas.Eldadex777Data,
                        ClientDataRequests.Eldadex777WeightUnit,
                        ClientDataDefinitions.Eldadex777WeightUnit,
                        SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET,
                        SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.CHANGED,
                        0,
                        0,
                        0);
                }

                lock (_eldadex777DataLock)
                    _eldadex777DataSubscribed = true;

                Console.WriteLine("[ELDADEX 777] Subscribed to ELDADEX_777X_Data.WeightInKg.");
                Log.WriteLog("[ELDADEX 777] Subscribed to ELDADEX_777X_Data.WeightInKg.");
            }
            catch (Exception ex)
            {
                lock (_eldadex777DataLock)
                    _eldadex777DataSubscribed = false;
                // Stores a missing-broadcast warning that points to the EnableDataBroadcast
                // setting, followed by the exception text.
                MarkEldadex777WeightUnitBroadcastMissing("ELDADEX 777 SDK data broadcast could not be subscribed to. Check that [SDK] EnableDataBroadcast=1 is set in 777_Options.ini. " + ex.Message);
                Console.WriteLine("[ELDADEX 777] Could not subscribe to WeightInKg. Falling back to KG CDU input. " + ex.Message);
                Log.WriteLog("[ELDADEX 777] Could not subscribe to WeightInKg. Falling back to KG CDU input. " + ex.Message);
            }
        }

        /// <summary>
        /// Asks once for the current 777 unit, and returns silently if not subscribed. It reuses
        /// the stream's request ID, so the reply arrives like an ordinary update.
        /// </summary>
        private static void RequestEldadex777WeightUnitSnapshot()
        {
            bool subscribed;
            lock (_eldadex777DataLock)
                subscribed = _eldadex777DataSubscribed;

            if (!subscribed)
                return;

            try
            {
                lock (_simConnectLifecycleLock)
                {
                    _simConnect.RequestClientData(
                        ClientDataAreas.Eldadex777Data,
                        ClientDataRequests.Eldadex777WeightUnit,
                        ClientDataDefinitions.Eldadex777WeightUnit,
                        SIMCONNECT_CLIENT_DATA_PERIOD.ONCE,
                        SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT,
                        0,
                        0,
                        0);
                }
            }
            catch (Exception ex)
            {
                // A failed request is recorded as a missing broadcast with the same options-file
                // hint.
                MarkEldadex777WeightUnitBroadcastMissing("ELDADEX 777 SDK data broadcast could not be requested. Check that [SDK] EnableDataBroadcast=1 is set in 777_Options.ini. " + ex.Message);
                Console.WriteLine("[ELDADEX 777] Could not request WeightInKg snapshot. " + ex.Message);
                Log.WriteLog("[ELDADEX 777] Could not request WeightInKg snapshot. " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the same cutoff rule as the 737 version: null when nothing is stored, or when the
        /// value was stored before notOlderThanUtc.
        /// </summary>
        private static bool? GetFreshEldadex777WeightInKg(DateTime notOlderThanUtc)
        {
            lock (_eldadex777DataLock)
            {
                if (!_eldadex777WeightInKg.HasValue)
                    return null;

                if (_eldadex777WeightInKgUpdatedUtc < notOlderThanUtc)
                    return null;

                return _eldadex777WeightInKg.Value;
            }
        }
    }
}
