/*
 * Tracks a ground-handling add-on's passenger boarding and refuelling requests for one job by
 * polling the add-on's remote state snapshot, and turns each snapshot into job status updates. One
 * loop waits until a request has been accepted and has stayed accepted for a short time. The other
 * loop follows boarding to completion, then settles the final payload, closes the doors and
 * retracts passenger equipment in that order. Both loops share the current fuel job, which is read
 * and changed only under `_gsxFuelJobLock`, and they check the job id so that work for a replaced
 * job is ignored. The file also declares route identifiers, request kinds and small data holders
 * used elsewhere in the program.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Net.WebSockets;
using Newtonsoft.Json;
using Microsoft.Web.WebView2.Core;
using System.Security.Principal;
using System.Windows.Forms;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;
using System.Collections.Generic;
using System.Text.Json;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using PdfSharp;
using UglyToad.PdfPig.Writer;
using Svg;
using DateTime = System.DateTime;
using UglyToad.PdfPig.Geometry;
using System.Text.Encodings.Web;
using System.Drawing.Drawing2D;
using System.Xml.Schema;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using System.Security.AccessControl;
using Microsoft.Web.WebView2.Core.Raw;

namespace ralveRio
{
    internal partial class WebServer
    {
        // Route names are stable diagnostics identifiers; keep them in one place to avoid typo drift.
        private static class FuelAircraftRouteNames
        {
            /// <summary>
            /// Each constant names one fuel-setting route, and the value is the text that is
            /// recorded, so changing a value changes what existing diagnostics show.
            /// </summary>
            public const string GenericMsfsTanks = "generic_msfs_tanks";
            public const string Ifly737Max = "ifly_737max";
            public const string FenixGraphQl = "fenix_graphql";
            public const string Bbs757SetFuel = "bbs_757_setfuel";
            public const string IniBuildsSetFuel = "inibuilds_setfuel";
            public const string IniBuildsA380CommBus = "inibuilds_a380_commbus";
            public const string IniBuildsA220CommBus = "inibuilds_a220_commbus";
            public const string FslabsSetFuel = "fslabs_setfuel";
            public const string Eldadex737 = "eldadex_737";
            public const string Eldadex777 = "eldadex_777";
            public const string TfdiMd11 = "tfdi_md11";
            public const string FlyByWireA32nx = "flybywire_a32nx";
            public const string FlyByWireA380x = "flybywire_a380x";
        }

        /// <summary>
        /// The members have explicit values starting at zero, so an uninitialised or `default`
        /// decision reads as `Unknown` and never as one of the real outcomes.
        /// </summary>
        private enum GsxPassengerStairsTargetDecision
        {
            Unknown = 0,
            Trigger = 1,
            WaitForOppositeMotion = 2,
            AlreadyAtOrMovingToTarget = 3,
            Unavailable = 4
        }

        private static class PayloadAircraftRouteNames
        {
            /// <summary>
            /// Payload routes are named apart from fuel routes because one job can use one route
            /// for fuel and a different one for payload.
            /// </summary>
            public const string Eldadex737CduZfw = "eldadex_737_cdu_zfw";
            public const string IniA350SetZfw = "inibuilds_a350_setzfw";
            public const string IniA380Stations = "inibuilds_a380_stations";
            public const string Ifly737MaxZfw = "ifly_737max_zfw";
            public const string Bbs757Lvars = "bbs_757_lvars";
            public const string TfdiMd11Zfw = "tfdi_md11_zfw";
            public const string GenericMsfsStations = "generic_msfs_stations";
            /// <summary>
            /// This value is the same text as `FuelAircraftRouteNames.FenixGraphQl`, so the route
            /// text alone cannot show whether it came from the fuel set or the payload set.
            /// </summary>
            public const string FenixGraphQl = "fenix_graphql";
        }

        /// <summary>
        /// The members have no explicit values, so each one's number follows its place in the list,
        /// starting at zero. Inserting or reordering members changes the number of every member
        /// after it wherever the enum is stored or sent as a number.
        /// </summary>
        public enum RequestType
        {
            LastState,
            User,
            Apps,
            AppIds,
            Settings,
            Fuel,
            Payload,
            Runway,
            Intersection,
            Airspaces,
            AirspacesStatus,
            CreateUser,
            Logout,
            MacEnt,
            SessionID,
            LocalIPv4,
            Screenshot,
            TakeScreenshot,
            RenderScreenshot,
            SaveEditedScreenshot,
            ShareScreenshot,
            DeleteScreenshot,
            GsxSetPax,
            InstallApp,
            InstallOnboardingApp,
            CommitOnboardingApps,
            UninstallApp,
            RetireRouteManualLite,
            ReorderApp,
            FlappyBirdStoreScore,
            FlappyBirdLeaderboard,
            InstallAppStatus,
            InstallAppDownloadBin,
            Manuals,
            RenderManual,
            ManualUpload,
            ImageUpload,
            ImageGet,
            ProfileImage,
            Username,
            ManualCreateFolder,
            ManualRename,
            ManualDelete,
            ManualMove,
            Logbook,
            DeleteLogbookEntry,
            CurrentFlightState,
            SimStatus,
            UpdateFlightNo,
            OAuthLogin,
            OAuthCallback,
            OAuthVatsimValidate,
            OAuthVatsimRefresh,
            OAuthClose,
            InstalledSceneries,
            InstalledSceneriesRescan,
            InstalledAircraft,
            InstalledAircraftRescan,
            lanroNorVersion,
            lanroNorShutdown,
            BillingPaymentMethodPortal,
            BillingCheckout,
            BillingUpgradePreview,
            BillingSummary,
            BillingRevision,
            BillingRefreshApps,
            WindyEmbed,
            VpilotCaptureStatus,
            VpilotCaptureRestart,
            VpilotLastTransmission,
            VpilotBridgeMessage,
            VpilotBridgeMessages,
            VpilotBridgeStatus,
            VpilotBridgeEvents,
            MsfsLauncher,
            InstallStream,
            Launcher,
            AnalyticsAppActive,
            SocialFriends,
            SocialRequests,
            SocialBlocked,
            SocialSearch,
            SocialPrivacy,
            SocialSummary,
            SocialRealtimeToken,
            SocialPresence,
            SocialPresenceTrack,
            SocialSharedScreenshots,
            SocialOwnScreenshotShares,
            SocialSharedScreenshotUrl,
            SocialSendRequest,
            SocialRespondRequest,
            SocialRemoveFriend,
            SocialBlockUser,
            SocialUnblockUser,
            SocialRevokeScreenshotShare
        }

        /// <summary>
        /// Polls until boarding completes, and stops after 90 minutes, on cancellation, on a lost
        /// connection or when boarding is withdrawn. On completion it settles the payload, then
        /// closes doors and retracts equipment. Cancellation inside the awaited calls propagates as
        /// an exception and does not report a failure.
        /// </summary>
        private async Task WaitForGsxBoardingAndCloseDoorsAsync(string jobId, CancellationToken token)
        {
            DateTime startedAt = DateTime.UtcNow;
            // Stays false until boarding is seen running, so a "completed" state left over from an
            // earlier boarding does not count as completion of this job.
            bool sawBoardingAction = false;

            while (!token.IsCancellationRequested && DateTime.UtcNow - startedAt < TimeSpan.FromMinutes(90.0))
            {
                // Waits for fresh telemetry before each pass, so a slow first setup of the add-on
                // only delays the loop and does not count as a failure.
                await WaitForGsxTelemetryAsync(token);

                // A long GSX setup may unpack/download for several minutes. Only abandon
                // job ownership after that telemetry channel actually becomes stale.
                token.ThrowIfCancellationRequested();
                // When this reports that the job was reset after the connection went stale, the
                // method returns quietly, because the job no longer belongs to this loop.
                if (TryResetGsxFuelJobAfterConnectionLoss())
                {
                    return;
                }

                JObject state = JObject.FromObject(Program.GetGsxRemoteV2State());
                JObject? boarding = GetGsxFuelJobBoardingService(state);
                List<string> menu = GetGsxFuelJobMenuEntries(state);
                string title = GetGsxFuelJobMenuTitle(state);
                // The add-on may send the key as either "state" or "State". A missing service or
                // key gives null, which the normaliser must accept.
                string? stateText = boarding?["state"]?.Value<string>() ?? boarding?["State"]?.Value<string>();
                string boardingState = NormaliseGsxFuelText(stateText);

                StoreGsxFuelJobMenu(jobId, title, menu);

                // An open menu means the add-on is waiting for the pilot, so the card switches to
                // the choice prompt even when boarding is already running.
                if (menu.Any(x => !string.IsNullOrWhiteSpace(x)))
                {
                    UpdateGsxFuelJob(jobId, "awaiting_choice", "GSX Needs a Choice");
                }

                bool boardingStarted = boardingState == "requested" ||
                                       boardingState == "performing" ||
                                       boardingState == "completing";

                if (boardingStarted)
                {
                    sawBoardingAction = true;
                    // "requested" is reported as requested, while "performing" and "completing"
                    // are both reported as loading.
                    UpdateGsxBoarding(jobId,
                        boardingState == "requested" ? "requested" : "loading",
                        boardingState == "requested" ? "GSX boarding requested" : "GSX boarding in progress");

                    // The awaiting-choice card is temporary. Only replace it with the normal
                    // boarding-progress card once GSX actually reports the boarding job running.
                    if (!menu.Any(x => !string.IsNullOrWhiteSpace(x)))
                    {
                        UpdateGsxFuelJob(jobId, "boarding", "Boarding passengers and cargo");
                    }
                }

                if (boardingState == "completed")
                {
                    // Boarding can run and finish between two 500 ms polls, so a completion counts
                    // if this same job had already recorded a boarding request.
                    lock (_gsxFuelJobLock)
                    {
                        sawBoardingAction |= _gsxFuelJob?.JobId == jobId && _gsxFuelJob.BoardingRequested;
                    }
                }

                bool boardingCompleted = sawBoardingAction && boardingState == "completed";

                if (boardingCompleted)
                {
                    UpdateGsxBoarding(jobId, "completed", "GSX boarding completed");
                    UpdateGsxFuelJob(jobId, "boarding_complete", "GSX boarding completed");

                    Task? payloadTask = null;
                    bool hasPayloadRoute = false;

                    // The payload task is copied out under the lock and awaited outside it, so the
                    // lock is never held across an await.
                    lock (_gsxFuelJobLock)
                    {
                        if (_gsxFuelJob != null &&
                            _gsxFuelJob.JobId == jobId &&
                            _gsxFuelJob.PayloadRoute != null)
                        {
                            hasPayloadRoute = true;
                            payloadTask = _gsxPayloadJobTask;
                        }
                    }

                    if (hasPayloadRoute)
                    {
                        try
                        {
                            if (payloadTask != null)
                            {
                                // Waits at most about 2 seconds for a payload update already in
                                // flight. `WhenAny` does not rethrow that task's fault, so the
                                // phase check below decides what happens next.
                                await Task.WhenAny(payloadTask, Task.Delay(TimeSpan.FromSeconds(2), token));
                            }
                            bool finished;
                            lock (_gsxFuelJobLock)
                            {
                                finished = _gsxFuelJob?.JobId == jobId &&
                                           _gsxFuelJob.PayloadPhase == "completed";
                            }
                            if (!finished)
                            {
                                // If the payload did not reach "completed" for this job, the final
                                // payload is forced now, before the doors close.
                                await ForceGsxCompletedPayloadAsync(jobId, token);
                            }
                        }
                        catch (Exception ex) when (!(ex is OperationCanceledException) || !token.IsCancellationRequested)
                        {
                            FailGsxPayload(jobId, "GSX Boarding completed but lanroNor could not apply the final physical payload: " + ex.Message);
                        }
                    }

                    // Doors are closed before equipment is retracted, and the method returns so
                    // that no later state can fail a boarding that has already finished.
                    await CloseGsxCompletedBoardingDoorsAsync(jobId, token);
                    await RetractGsxPassengerEquipmentAsync(jobId, Location.title, "GSX Boarding", token);
                    return;
                }

                // "unavailable" or "bypassed" ends the job only after boarding was seen running.
                // Before that, these states just keep the loop waiting.
                if (sawBoardingAction &&
                    boardingState is "unavailable" or "bypassed")
                {
                    FailGsxBoarding(jobId, $"GSX Boarding became {boardingState} before it completed.");
                    return;
                }

                // The delay uses the token, so cancellation here throws out of the method and does
                // not reach the timeout failure below.
                await Task.Delay(500, token);
            }

            FailGsxBoarding(jobId, "GSX Boarding did not complete within 90 minutes.");
        }

        /// <summary>
        /// Returns once the requested service has shown an accepted state for 750 ms. It throws
        /// when the service stays rejected for 8 seconds or when the whole timeout runs out. Any
        /// service id other than "Refueling" (compared without case) is checked against the
        /// boarding service.
        /// </summary>
        private async Task WaitForGsxServiceRequestAcceptedAsync(
            string serviceId,
            string jobId,
            TimeSpan timeout,
            CancellationToken token)
        {
            DateTime started = DateTime.UtcNow;
            // Set when an accepted state is first seen and cleared whenever that run is broken, so
            // the 750 ms must be continuous.
            DateTime? settleStarted = null;
            // Marks when a rejected state began. It is cleared as soon as any other state is seen,
            // so brief flickers do not add up.
            DateTime? rejectionSince = null;

            while (!token.IsCancellationRequested && DateTime.UtcNow - started < timeout)
            {
                token.ThrowIfCancellationRequested();

                JObject state = JObject.FromObject(Program.GetGsxRemoteV2State());

                JObject? service = string.Equals(serviceId, "Refueling", StringComparison.OrdinalIgnoreCase)
                    ? GetGsxFuelJobRefuelingService(state)
                    : GetGsxFuelJobBoardingService(state);

                List<string> menu = GetGsxFuelJobMenuEntries(state);
                string menuTitle = GetGsxFuelJobMenuTitle(state);
                bool hasMenu = menu.Any(option => !string.IsNullOrWhiteSpace(option));

                StoreGsxFuelJobMenu(jobId, menuTitle, menu);

                string? stateText = service?["state"]?.Value<string>() ?? service?["State"]?.Value<string>();
                string serviceState = NormaliseGsxFuelText(stateText);

                // An open menu pauses both timers. For refuelling, it first tries to pick the
                // full-fuel option, then polls again without looking at the service state.
                if (hasMenu)
                {
                    if (string.Equals(serviceId, "Refueling", StringComparison.OrdinalIgnoreCase))
                    {
                        await TrySelectGsxFullFuelAsync(jobId, menu, token);
                    }

                    settleStarted = null;
                    rejectionSince = null;
                    UpdateGsxFuelJob(jobId, "awaiting_choice", "GSX Needs a Choice");
                    await Task.Delay(FenixFuelSettlePollMs, token);
                    continue;
                }

                if (serviceState is "unavailable" or
                    "bypassed")
                {
                    // Give that state a bounded chance to move back to requested/performing
                    // before surfacing the request failure.
                    rejectionSince ??= DateTime.UtcNow;

                    // Example: if the state is "unavailable" from t=0 and is still "unavailable"
                    // on a poll at or after t=8 s, the request fails. If it changes to "requested"
                    // at t=5 s, `rejectionSince` is cleared and the count starts over.
                    if (DateTime.UtcNow - rejectionSince.Value >= TimeSpan.FromSeconds(8))
                    {
                        throw new InvalidOperationException(
                            $"GSX {serviceId} remained {serviceState} before the request was accepted.");
                    }

                    settleStarted = null;
                    await Task.Delay(FenixFuelSettlePollMs, token);
                    continue;
                }

                rejectionSince = null;

                // "completed" is accepted here too, so a service that finishes between polls is
                // still treated as accepted.
                if (serviceState is "requested" or
                    "performing" or
                    "completing" or
                    "completed")
                {
                    // The accepted state has to hold for a short settle window first.
                    settleStarted ??= DateTime.UtcNow;

                    // Example: "performing" first seen at t=0 and still accepted on the first poll
                    // at or after t=750 ms finishes the wait. Any other state in between restarts
                    // the window.
                    if (DateTime.UtcNow - settleStarted.Value >= TimeSpan.FromMilliseconds(750))
                    {
                        // Clears the stored menu when the request is accepted, so a menu from the
                        // choice step is not shown after acceptance.
                        StoreGsxFuelJobMenu(jobId, "", new List<string>());

                        if (string.Equals(serviceId, "Refueling", StringComparison.OrdinalIgnoreCase))
                        {
                            UpdateGsxFuelJob(jobId, "refueling_accepted", "GSX refuelling request accepted");
                        }
                        else
                        {
                            UpdateGsxBoarding(jobId, "started", "GSX boarding request accepted");
                        }
                        return;
                    }
                }
                else
                {
                    settleStarted = null;
                }

                await Task.Delay(FenixFuelSettlePollMs, token);
            }

            // The minutes are rounded up for the message. Example: a 90-second timeout gives 1.5,
            // which rounds up to "2 minutes".
            throw new TimeoutException(
                $"GSX did not finish accepting the {serviceId} request within " +
                $"{Math.Ceiling(timeout.TotalMinutes):F0} minutes.");
        }
    }

    /// <summary>
    /// Holds the results of one landing analysis. The properties are init-only, so the values
    /// cannot change after the object is created. The strings start empty rather than null, and
    /// `InTouchdownZone` can stay null, which is different from false.
    /// </summary>
    internal sealed class LandingRunwayAnalysis
    {
        public string AirportIdent { get; init; } = "";
        public string RunwayIdent { get; init; } = "";
        public double RunwayHeadingDegTrue { get; init; }
        public double TouchdownDistanceFromThresholdM { get; init; }
        public double TouchdownLateralOffsetM { get; init; }
        public double TouchdownZoneLengthM { get; init; }
        public bool? InTouchdownZone { get; init; }
    }

    /// <summary>
    /// Holds one simulator variable definition as a name, unit and type text plus a numeric
    /// `Format`. The string properties have no initial value, so they stay null until they are
    /// assigned.
    /// </summary>
    public class SimConnectDataDefinition
    {
        public string Name { get; set; }
        public string Unit { get; set; }
        public string DataType { get; set; }
        public float Format { get; set; }
    }

    /// <summary>
    /// Groups definitions into one list, which stays null until it is assigned. The property has
    /// the same name as the element type, so inside this class that name means the property.
    /// </summary>
    public class SimConnectDefinitions
    {
        public List<SimConnectDataDefinition> SimConnectDataDefinition { get; set; }
    }
}
