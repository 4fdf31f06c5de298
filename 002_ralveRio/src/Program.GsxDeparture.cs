/*
 * Tracks the ground-handling add-on's pushback and departure service and turns each remote-API
 * snapshot into one of a fixed set of stage strings (UNKNOWN, INACTIVE, PREPARING, READY_FOR_PUSH,
 * AWAITING_BRAKE_RELEASE, AWAITING_PARKING_BRAKE, PUSHBACK_IN_PROGRESS,
 * AWAITING_ENGINE_START_CONFIRMATION, FINALISING_PUSHBACK, COMPLETED). All stage fields are shared
 * state guarded by _gsxRemoteV2Lock, so methods ending in Locked must be called while that lock is
 * held. UpdateGsxDepartureProgressLocked reads the service state, the phase text, the on-screen
 * message, the menu and ground speed in a fixed order, and GetGsxDepartureProgressLocked exposes
 * the result. A separate Begin/Restore pair, serialized by a semaphore gate, forces message detail
 * to 1 in both the remote setting and a runtime LVar and remembers the pilot's earlier values.
 * That restore is queued when the departure completes or is reset, but only after
 * MarkGsxDepartureRequested clears the pending flag.
 */
using System.Net.NetworkInformation;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DiscordRPC;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using LinkLabel = System.Windows.Forms.LinkLabel;
using WinFormsLabel = System.Windows.Forms.Label;
using Svg;

namespace ralveRio
{
    partial class Program
    {
        /// <summary>
        /// Read under _gsxRemoteV2Lock so the value agrees with the other fields that writers
        /// change under the same lock.
        /// </summary>
        public static bool IsGsxRemoteV2Connected
        {
            get
            {
                lock (_gsxRemoteV2Lock)
                {
                    return _gsxRemoteV2Connected;
                }
            }
        }

        public static bool IsGsxRemoteV2GsxRunning
        {
            get
            {
                lock (_gsxRemoteV2Lock)
                {
                    return _gsxRemoteV2GsxRunning;
                }
            }
        }

        public static long GsxRemoteV2SessionGeneration
        {
            get
            {
                lock (_gsxRemoteV2Lock)
                {
                    return _gsxRemoteV2SessionGeneration;
                }
            }
        }

        /// <summary>
        /// Returns true when the override is in place, either newly applied or applied earlier.
        /// Returns false when it was skipped or rolled back, and in that case the pilot's setting
        /// is left as it was. The remote setting is written first and then the runtime LVar, and a
        /// runtime failure undoes both writes.
        /// </summary>
        internal static async Task<bool> BeginGsxDepartureUiVerbosityAsync()
        {
            // The gate serializes Begin and Restore across their awaits, which the lock cannot
            // span, so a restore never sees a half-applied override.
            await _gsxDepartureUiVerbosityGate.WaitAsync();
            try
            {
                int? previous;
                lock (_gsxRemoteV2Lock)
                {
                    // A second Begin must not capture the forced value 1 as the "previous" value,
                    // so it returns early and keeps the first captured values.
                    if (_gsxDepartureUiVerbosityOverrideApplied)
                    {
                        return true;
                    }

                    // The remote snapshot's setting comes first; the saved ini value is used when
                    // the remote has none.
                    previous = TryGetGsxRemoteV2IntegerSettingLocked("ui_verbosity");
                }

                if (!previous.HasValue)
                {
                    previous = GetCouatlAddonsIniSnapshot().UiVerbosity;
                }

                // A runtime reading is required even when the remote value is known: it is the
                // value to roll back to, and its sample time is passed to the verification wait
                // below.
                if (!TryGetGsxRuntimeUiVerbosity(out int previousRuntime, out DateTime runtimeSampleUtc))
                {
                    Log.WriteLog("[GSX Departure] Runtime L:FSDT_GSX_SET_UI_VERBOSITY was unavailable; the verbosity override was skipped and Departure will continue normally.");
                    return false;
                }

                // Takes the runtime reading only when neither the remote nor the ini produced a
                // value.
                previous ??= previousRuntime;
                // Only 0, 1 and 2 are accepted. For example, a saved 3 aborts here before anything
                // has been written.
                if (previous is null || previous.Value < 0 || previous.Value > 2)
                {
                    Log.WriteLog("[GSX Departure] ui_verbosity was unavailable; leaving the user's setting unchanged.");
                    return false;
                }

                bool remoteChanged = false;
                // No remote write is needed when the value is already 1. remoteChanged records
                // whether the rollback and Restore have a remote change to undo.
                if (previous.Value != 1)
                {
                    GsxRemoteV2CommandResult remoteResult = await SendGsxRemoteV2CommandAsync(
                        "settings.set",
                        new JObject
                        {
                            ["key"] = "ui_verbosity",
                            ["value"] = 1
                        });
                    if (!remoteResult.Success)
                    {
                        Log.WriteLog("[GSX Departure] Could not temporarily set ui_verbosity=1: " + remoteResult.Error);
                        return false;
                    }

                    remoteChanged = true;
                }

                // Runtime and remote values are checked separately because they can differ. For
                // example, remote 2 with runtime 1 writes only the remote setting.
                if (previousRuntime != 1)
                {
                    try
                    {
                        SetGsxWritableLVar("L:FSDT_GSX_SET_UI_VERBOSITY", 1);
                        // Throwing on a failed verification sends it through the same rollback
                        // path as a failed write.
                        if (!await WaitForGsxRuntimeUiVerbosityAsync(1, runtimeSampleUtc, TimeSpan.FromSeconds(3)))
                        {
                            throw new InvalidOperationException("runtime LVAR did not verify as 1 within 3 seconds");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The runtime value is rolled back first, then the remote value only if it
                        // was changed. A failed runtime rollback is logged and does not stop the
                        // remote one.
                        try
                        {
                            SetGsxWritableLVar("L:FSDT_GSX_SET_UI_VERBOSITY", previousRuntime);
                        }
                        catch (Exception rollbackException)
                        {
                            Log.WriteLog("[GSX Departure] Runtime ui_verbosity rollback failed: " + rollbackException.Message);
                        }

                        if (remoteChanged)
                        {
                            GsxRemoteV2CommandResult rollback = await SendGsxRemoteV2CommandAsync(
                                "settings.set",
                                new JObject
                                {
                                    ["key"] = "ui_verbosity",
                                    ["value"] = previous.Value
                                });
                            if (!rollback.Success)
                            {
                                Log.WriteLog("[GSX Departure] Remote ui_verbosity rollback failed: " + rollback.Error);
                            }
                        }

                        Log.WriteLog("[GSX Departure] Could not temporarily set runtime ui_verbosity=1: " + ex.Message);
                        return false;
                    }
                }

                // State is recorded only after both writes succeeded, so every false return leaves
                // Restore with nothing to undo. TriggerPending stops
                // QueueGsxDepartureUiVerbosityRestoreLocked from undoing the override, for example
                // on an INACTIVE update seen before the request is marked, until
                // MarkGsxDepartureRequested clears it.
                lock (_gsxRemoteV2Lock)
                {
                    _gsxDeparturePreviousUiVerbosity = previous.Value;
                    _gsxDeparturePreviousRuntimeUiVerbosity = previousRuntime;
                    _gsxDepartureUiVerbosityOverrideApplied = true;
                    _gsxDepartureUiVerbosityTriggerPending = true;
                }

                Log.WriteLog($"[GSX Departure] Temporarily set ui_verbosity=1 " +
                             $"(remote previous={previous.Value}, runtime previous={previousRuntime}).");
                return true;
            }
            finally
            {
                _gsxDepartureUiVerbosityGate.Release();
            }
        }

        /// <summary>
        /// The fields are cleared under the lock before any write, so a second Restore returns at
        /// once and a later Begin captures fresh values. The runtime value is written once, and the
        /// remote value is tried up to three times before the saved ini is written. reason is used
        /// only in log text.
        /// </summary>
        internal static async Task RestoreGsxDepartureUiVerbosityAsync(string reason)
        {
            await _gsxDepartureUiVerbosityGate.WaitAsync();
            try
            {
                int? restoreValue;
                int? restoreRuntimeValue;
                lock (_gsxRemoteV2Lock)
                {
                    if (!_gsxDepartureUiVerbosityOverrideApplied)
                    {
                        return;
                    }

                    restoreValue = _gsxDeparturePreviousUiVerbosity;
                    restoreRuntimeValue = _gsxDeparturePreviousRuntimeUiVerbosity;
                    _gsxDeparturePreviousUiVerbosity = null;
                    _gsxDeparturePreviousRuntimeUiVerbosity = null;
                    _gsxDepartureUiVerbosityOverrideApplied = false;
                    _gsxDepartureUiVerbosityTriggerPending = false;
                }

                string runtimeError = "";
                // A previous runtime value of 1 means Begin never changed the LVar, so there is
                // nothing to write back.
                if (restoreRuntimeValue.HasValue && restoreRuntimeValue.Value != 1)
                {
                    try
                    {
                        SetGsxWritableLVar("L:FSDT_GSX_SET_UI_VERBOSITY", restoreRuntimeValue.Value);
                        Log.WriteLog($"[GSX Departure] Restored runtime ui_verbosity={restoreRuntimeValue.Value} after {reason}.");
                    }
                    catch (Exception ex)
                    {
                        runtimeError = ex.Message;
                        Log.WriteLog("[GSX Departure] Runtime ui_verbosity restore failed after " + reason + ": " + ex.Message);
                    }
                }

                // The runtime restore above runs even when this remote step is skipped. A previous
                // remote value of 1 means Begin sent no remote write.
                if (!restoreValue.HasValue || restoreValue.Value == 1)
                {
                    return;
                }

                string remoteError = "";
                // For example, three failures while still connected make three attempts with two
                // 500 ms delays, then fall through to the ini. A disconnect ends the loop after
                // the current attempt.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    GsxRemoteV2CommandResult remoteResult = await SendGsxRemoteV2CommandAsync(
                        "settings.set",
                        new JObject
                        {
                            ["key"] = "ui_verbosity",
                            ["value"] = restoreValue.Value
                        });
                    if (remoteResult.Success)
                    {
                        Log.WriteLog($"[GSX Departure] Restored ui_verbosity={restoreValue.Value} after {reason}.");
                        return;
                    }

                    remoteError = remoteResult.Error;
                    if (attempt >= 3 || !IsGsxRemoteV2Connected)
                    {
                        break;
                    }

                    await Task.Delay(500);
                }

                // The ini fallback only changes the saved setting. remoteError holds the error
                // from the last remote attempt.
                CouatlAddonsIniSetResult iniResult = SetCouatlAddonsUiVerbosity(restoreValue.Value);
                if (iniResult.Success)
                {
                    Log.WriteLog(
                        $"[GSX Departure] Restored saved ui_verbosity={restoreValue.Value} after {reason}; " +
                        "the GSX Remote API was unavailable: " + remoteError);
                }
                else
                {
                    Log.WriteLog(
                        $"[GSX Departure] RESTORE FAILED for ui_verbosity={restoreValue.Value} after {reason}. " +
                        $"Remote API: {remoteError}; CouatlAddons.ini: {iniResult.Error}; runtime LVAR: " +
                        (string.IsNullOrWhiteSpace(runtimeError) ? "restored or unchanged" : runtimeError));
                }
            }
            finally
            {
                _gsxDepartureUiVerbosityGate.Release();
            }
        }

        /// <summary>
        /// Called with _gsxRemoteV2Lock held. The restore runs fire-and-forget on the thread pool
        /// because it awaits the gate and takes the lock itself. It is skipped when nothing was
        /// applied or while the override is still waiting for its departure request.
        /// </summary>
        private static void QueueGsxDepartureUiVerbosityRestoreLocked(string reason)
        {
            if (!_gsxDepartureUiVerbosityOverrideApplied || _gsxDepartureUiVerbosityTriggerPending)
            {
                return;
            }

            _ = Task.Run(() => RestoreGsxDepartureUiVerbosityAsync(reason));
        }

        /// <summary>
        /// Every reset queues the verbosity restore first. With preserveNonGsxDepartureCompletion
        /// set, a recorded non-add-on completion and its evidence survive and the stage goes back
        /// to COMPLETED. If no completion was recorded, it is a full reset to UNKNOWN.
        /// </summary>
        private static void ResetGsxDepartureProgressLocked(bool preserveNonGsxDepartureCompletion = false)
        {
            QueueGsxDepartureUiVerbosityRestoreLocked("departure reset/cancellation");

            bool preserveCompletion = preserveNonGsxDepartureCompletion && _nonGsxDepartureCompleted;
            // Captured before the reset overwrites _nonGsxDepartureEvidence.
            string preservedEvidence = _nonGsxDepartureEvidence;
            _gsxDepartureStage = "UNKNOWN";
            _gsxDepartureDirectionSelected = false;
            _gsxDepartureDirectionKnown = false;
            _gsxDepartureMovementSeen = false;
            _gsxDeparturePushbackObserved = false;
            _nonGsxDepartureCompleted = preserveCompletion;
            _nonGsxDepartureEvidence = preserveCompletion ? preservedEvidence : "none";
            _gsxDepartureLastMenuObservationUtc = null;
            // Stamped directly because the stage is assigned without SetGsxDepartureStageLocked,
            // which stamps only on a change.
            _gsxDepartureStageChangedUtc = DateTime.UtcNow;
            _gsxDepartureRequestAcceptedUtc = null;
            _gsxDepartureEvidence = "none";

            if (preserveCompletion)
            {
                SetGsxDepartureStageLocked("COMPLETED", _nonGsxDepartureEvidence);
            }
        }

        /// <summary>
        /// Clearing the pending flag lets a later completion or reset queue the restore. The accept
        /// time opens the 15 second grace in the update and the 30 second window in
        /// IsGsxDepartureRequestedOrActive.
        /// </summary>
        internal static void MarkGsxDepartureRequested()
        {
            lock (_gsxRemoteV2Lock)
            {
                _gsxDepartureUiVerbosityTriggerPending = false;
                // A new request after an earlier cycle starts from cleared movement flags.
                if (_gsxDepartureStage == "INACTIVE" || _gsxDepartureStage == "COMPLETED")
                {
                    _gsxDepartureDirectionSelected = false;
                    _gsxDepartureDirectionKnown = false;
                    _gsxDepartureMovementSeen = false;
                    _gsxDeparturePushbackObserved = false;
                }
                _gsxDepartureRequestAcceptedUtc = DateTime.UtcNow;
                SetGsxDepartureStageLocked("REQUESTED", "lanronor-departure-command-accepted");
                // Re-evaluated at once so a snapshot that already shows the service active moves
                // past REQUESTED.
                UpdateGsxDepartureProgressLocked();
            }
        }

        /// <summary>
        /// Reads the current snapshot without running the update. stateRaw 4 or 5 counts the same
        /// as the named states. A locally accepted request counts for 30 seconds while the stage is
        /// still REQUESTED.
        /// </summary>
        internal static bool IsGsxDepartureRequestedOrActive()
        {
            lock (_gsxRemoteV2Lock)
            {
                JObject? service = FindGsxRemoteV2Service(_gsxRemoteV2Snapshot, "Departure");
                string state = service?["state"]?.Value<string>() ?? "";
                int? stateRaw = service?["stateRaw"]?.Value<int?>();

                return stateRaw is 4 or 5 ||
                       state.Equals("requested", StringComparison.OrdinalIgnoreCase) ||
                       state.Equals("allocated", StringComparison.OrdinalIgnoreCase) ||
                       state.Equals("performing", StringComparison.OrdinalIgnoreCase) ||
                       (_gsxDepartureStage == "REQUESTED" &&
                        _gsxDepartureRequestAcceptedUtc != null &&
                        DateTime.UtcNow - _gsxDepartureRequestAcceptedUtc.Value < TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// The completion flag is sticky. The update reports COMPLETED while it is set, until a
        /// reset that does not preserve it.
        /// </summary>
        internal static void MarkNonGsxDepartureCompleted(string evidence)
        {
            lock (_gsxRemoteV2Lock)
            {
                _gsxDepartureRequestAcceptedUtc = null;
                _nonGsxDepartureCompleted = true;
                _nonGsxDepartureEvidence = evidence;
                SetGsxDepartureStageLocked("COMPLETED", evidence);
                QueueGsxDepartureUiVerbosityRestoreLocked("non-GSX departure completion");
            }

            Console.WriteLine("[GSX Departure] Non-GSX departure handover completed; GSX departure was not requested (" + evidence + ").");
        }

        internal static void ResetGsxDepartureProgressForFlightCycle(string reason)
        {
            lock (_gsxRemoteV2Lock)
            {
                // A flight-cycle reset never preserves a non-add-on completion.
                ResetGsxDepartureProgressLocked();
            }

            Console.WriteLine("[GSX Departure] Flight-cycle progress reset: " + reason);
        }

        /// <summary>
        /// Evidence is always overwritten, but the time is stamped only on a real change. For
        /// example, PREPARING to PREPARING with new evidence keeps the old timestamp.
        /// </summary>
        private static void SetGsxDepartureStageLocked(string stage, string evidence)
        {
            if (_gsxDepartureStage != stage)
            {
                _gsxDepartureStage = stage;
                _gsxDepartureStageChangedUtc = DateTime.UtcNow;
            }

            _gsxDepartureEvidence = evidence;
        }

        /// <summary>
        /// Accepts lower- or upper-case keys and the spelling "colour". It is true only for a
        /// visible message whose text contains the phrase and whose colour is exactly WHITE,
        /// ignoring case. A missing message gives false.
        /// </summary>
        private static bool IsGsxReleaseParkingBrakesWhiteMessage(JObject snapshot)
        {
            JObject? message = (snapshot["message"] ?? snapshot["Message"]) as JObject;
            if (message == null)
            {
                return false;
            }

            bool visible = (message["visible"]?.Value<bool?>() ?? message["Visible"]?.Value<bool?>()) == true;
            if (!visible)
            {
                return false;
            }

            string text = message["text"]?.Value<string>() ?? message["Text"]?.Value<string>() ?? "";
            string color = message["color"]?.Value<string>() ?? message["colour"]?.Value<string>() ?? message["Color"]?.Value<string>() ?? message["Colour"]?.Value<string>() ?? "";
            return text.Contains("release parking brakes", StringComparison.OrdinalIgnoreCase) && color.Equals("WHITE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rules are checked in a fixed order and the first match wins: a non-add-on completion,
        /// then missing data, completion, not requested, requested but not performing, ground
        /// speed, the white message, and the phase texts from latest to earliest. The menu is
        /// checked last.
        /// </summary>
        private static void UpdateGsxDepartureProgressLocked()
        {
            if (_nonGsxDepartureCompleted)
            {
                SetGsxDepartureStageLocked("COMPLETED", _nonGsxDepartureEvidence);
                return;
            }

            JObject? snapshot = _gsxRemoteV2Snapshot;
            // Without a snapshot or a connection the stage is left as it is.
            if (snapshot == null || !_gsxRemoteV2Connected)
            {
                return;
            }

            JObject? service = FindGsxRemoteV2Service(snapshot, "Departure");
            string state = service?["state"]?.Value<string>() ?? "";
            int? stateRaw = service?["stateRaw"]?.Value<int?>();
            // The numeric and text states are both accepted, and performing also counts as
            // requested.
            bool isPerforming = state.Equals("performing", StringComparison.OrdinalIgnoreCase) || stateRaw == 5;
            bool isRequested = isPerforming ||
                               state.Equals("requested", StringComparison.OrdinalIgnoreCase) ||
                               state.Equals("allocated", StringComparison.OrdinalIgnoreCase) ||
                               stateRaw == 4;
            bool isCompleted = state.Equals("completed", StringComparison.OrdinalIgnoreCase) ||
                               state.Equals("performed", StringComparison.OrdinalIgnoreCase);
            bool isAvailable = state.Equals("available", StringComparison.OrdinalIgnoreCase) || stateRaw == 1;
            // The detail phase is preferred over statusText. Either can be missing, which leaves
            // an empty string.
            string statusText = service?["detail"]?["phase"]?.Value<string>() ??
                                service?["statusText"]?.Value<string>() ??
                                "";
            statusText = statusText.Trim();

            // On its own, "available" before any push only means the service is idle. It counts as
            // finished only after pushback was observed or the stage already reached COMPLETED.
            if (isCompleted || (isAvailable && (_gsxDeparturePushbackObserved || _gsxDepartureStage == "COMPLETED")))
            {
                SetGsxDepartureStageLocked("COMPLETED", "gsx-departure-service-finished");
                QueueGsxDepartureUiVerbosityRestoreLocked("departure completion");
                return;
            }

            if (!isRequested)
            {
                // For 15 seconds after a local accept the REQUESTED stage is kept, since the
                // snapshot may not yet reflect the request.
                if (_gsxDepartureStage == "REQUESTED" &&
                    _gsxDepartureRequestAcceptedUtc != null &&
                    DateTime.UtcNow - _gsxDepartureRequestAcceptedUtc.Value < TimeSpan.FromSeconds(15))
                {
                    return;
                }

                // Resetting only on the change to INACTIVE avoids repeating the reset and the
                // restore queue on every poll.
                if (_gsxDepartureStage != "INACTIVE")
                {
                    ResetGsxDepartureProgressLocked();
                    SetGsxDepartureStageLocked("INACTIVE", "gsx-departure-service");
                }
                return;
            }

            // A new request after an earlier cycle starts from cleared flags.
            if (_gsxDepartureStage == "INACTIVE" || _gsxDepartureStage == "COMPLETED")
            {
                ResetGsxDepartureProgressLocked();
            }
            // The snapshot now confirms the request, so the local grace timer is no longer needed.
            _gsxDepartureRequestAcceptedUtc = null;

            if (!isPerforming)
            {
                SetGsxDepartureStageLocked("PREPARING", "gsx-departure-requested");
                return;
            }

            // Movement in either direction counts. For example, -2.5 kt passes and 1.9 kt does
            // not. Non-finite readings are ignored.
            if (double.IsFinite(Location.groundspeed) && Math.Abs(Location.groundspeed) >= 2)
            {
                _gsxDeparturePushbackObserved = true;
                _gsxDepartureMovementSeen = true;
                _gsxDepartureDirectionKnown = true;
                _gsxDepartureDirectionSelected = true;
                SetGsxDepartureStageLocked("PUSHBACK_IN_PROGRESS", "aircraft-movement-detected");
                return;
            }

            // Checked only before movement so that the message cannot pull the stage back once the
            // aircraft has moved.
            if (!_gsxDepartureMovementSeen && IsGsxReleaseParkingBrakesWhiteMessage(snapshot))
            {
                _gsxDepartureDirectionKnown = true;
                _gsxDepartureDirectionSelected = true;
                SetGsxDepartureStageLocked("AWAITING_BRAKE_RELEASE", "gsx-white-release-parking-brakes-message");
                return;
            }

            // These phases come after the push, so they also set the movement flags. A later
            // "available" then counts as completion even if the push itself was never polled.
            if (statusText.Contains("detaching towbar", StringComparison.OrdinalIgnoreCase) ||
                statusText.Contains("unlocking nose gear", StringComparison.OrdinalIgnoreCase) ||
                statusText.Contains("removing bypass pin", StringComparison.OrdinalIgnoreCase) ||
                statusText.Contains("walking to salute", StringComparison.OrdinalIgnoreCase))
            {
                _gsxDeparturePushbackObserved = true;
                _gsxDepartureMovementSeen = true;
                _gsxDepartureDirectionKnown = true;
                _gsxDepartureDirectionSelected = true;
                SetGsxDepartureStageLocked("FINALISING_PUSHBACK", "gsx-post-engine-start-confirmation");
                return;
            }

            if (statusText.Contains("waiting for engine-start confirmation", StringComparison.OrdinalIgnoreCase) ||
                statusText.Contains("waiting for good engine", StringComparison.OrdinalIgnoreCase))
            {
                _gsxDeparturePushbackObserved = true;
                _gsxDepartureMovementSeen = true;
                _gsxDepartureDirectionKnown = true;
                _gsxDepartureDirectionSelected = true;
                SetGsxDepartureStageLocked("AWAITING_ENGINE_START_CONFIRMATION", "gsx-engine-start-confirmation");
                return;
            }

            if (statusText.Contains("waiting for you to set parking brakes", StringComparison.OrdinalIgnoreCase) ||
                statusText.Contains("waiting for parking brake", StringComparison.OrdinalIgnoreCase))
            {
                _gsxDeparturePushbackObserved = true;
                _gsxDepartureMovementSeen = true;
                _gsxDepartureDirectionKnown = true;
                _gsxDepartureDirectionSelected = true;
                SetGsxDepartureStageLocked("AWAITING_PARKING_BRAKE", "gsx-waiting-for-parking-brake");
                return;
            }

            // Matched exactly rather than by substring, unlike the other phase texts.
            if (statusText.Equals("pushing back", StringComparison.OrdinalIgnoreCase))
            {
                _gsxDeparturePushbackObserved = true;
                _gsxDepartureMovementSeen = true;
                _gsxDepartureDirectionKnown = true;
                _gsxDepartureDirectionSelected = true;
                SetGsxDepartureStageLocked("PUSHBACK_IN_PROGRESS", "gsx-pushing-back");
                return;
            }

            // Brake release means a direction was chosen but nothing has moved yet, so the
            // movement flags are left unset.
            if (statusText.Contains("waiting for you to release parking brakes", StringComparison.OrdinalIgnoreCase) ||
                statusText.Contains("waiting for parking brake release", StringComparison.OrdinalIgnoreCase) ||
                statusText.Contains("waiting for you to release parking brake", StringComparison.OrdinalIgnoreCase))
            {
                _gsxDepartureDirectionKnown = true;
                _gsxDepartureDirectionSelected = true;
                SetGsxDepartureStageLocked("AWAITING_BRAKE_RELEASE", "gsx-awaiting-brake-release");
                return;
            }

            // Once a direction is selected, the current stage is held, for example
            // AWAITING_BRAKE_RELEASE while the phase text is blank.
            if (_gsxDepartureDirectionSelected)
            {
                return;
            }

            bool menuShown = snapshot["menuShown"]?.Value<bool?>() == true;
            JObject? menu = snapshot["menu"] as JObject;
            string menuTitle = menu?["title"]?.Value<string>() ?? "";
            string[] menuEntries = ((snapshot["menu"] as JObject)?["entries"] as JArray)?.Values<string>().ToArray() ?? Array.Empty<string>();
            // Either the direction picker itself, or the interrupt menu that offers "Select
            // pushback direction" among its entries.
            bool isDirectionMenu =
                menuShown &&
                menuTitle.Equals("Select pushback direction", StringComparison.OrdinalIgnoreCase);
            bool isInterruptMenu =
                menuShown &&
                menuTitle.Equals("Interrupt pushback?", StringComparison.OrdinalIgnoreCase) &&
                menuEntries.Any(x => x.Trim().Equals("Select pushback direction", StringComparison.OrdinalIgnoreCase));

            if (isDirectionMenu || isInterruptMenu)
            {
                _gsxDepartureDirectionKnown = true;
                // The picker being open means the choice is still pending: the direction is known
                // to be needed but is not yet selected.
                _gsxDepartureDirectionSelected = false;
                _gsxDepartureLastMenuObservationUtc = DateTime.UtcNow;
                SetGsxDepartureStageLocked("READY_FOR_PUSH", "gsx-direction-picker");
                return;
            }

            // READY_FOR_PUSH is held after the menu closes, until a later rule moves it on.
            if (_gsxDepartureStage == "READY_FOR_PUSH")
            {
                return;
            }

            SetGsxDepartureStageLocked("PREPARING", "gsx-departure-performing-unconfirmed");
        }

        /// <summary>
        /// Refreshes the stage first and then builds an anonymous object for serialization. The
        /// reported state is UNKNOWN while disconnected or without a snapshot, though the internal
        /// stage is kept. gsxPhase reads only the detail phase, without the statusText fallback the
        /// update uses.
        /// </summary>
        private static object GetGsxDepartureProgressLocked()
        {
            UpdateGsxDepartureProgressLocked();
            string stage = _gsxRemoteV2Connected && _gsxRemoteV2Snapshot != null ? _gsxDepartureStage : "UNKNOWN";
            JObject? service = FindGsxRemoteV2Service(_gsxRemoteV2Snapshot, "Departure");
            string statusText = service?["detail"]?["phase"]?.Value<string>() ?? "";

            // True from READY_FOR_PUSH onward and reported as confirmed. PREPARING, REQUESTED,
            // INACTIVE and UNKNOWN give false.
            bool canSelectDirection =
                _gsxDepartureStage is "READY_FOR_PUSH" or
                    "AWAITING_BRAKE_RELEASE" or
                    "AWAITING_PARKING_BRAKE" or
                    "PUSHBACK_IN_PROGRESS" or
                    "AWAITING_ENGINE_START_CONFIRMATION" or
                    "FINALISING_PUSHBACK" or
                    "COMPLETED";

            return new
            {
                state = stage,
                directionSelected = _gsxDepartureDirectionKnown ? _gsxDepartureDirectionSelected : (bool?)null,
                selectedDirection = (string?)null,
                parkingBrakeSet = Location.ParkingBrakeSet,
                groundSpeedKt = double.IsFinite(Location.groundspeed)
                    ? Math.Round(Location.groundspeed, 2)
                    : (double?)null,
                movementDetected = _gsxDepartureMovementSeen,
                gsxPhase = statusText,
                confirmed = canSelectDirection,
                evidence = _gsxDepartureEvidence,
                lastMenuObservationUtc = _gsxDepartureLastMenuObservationUtc?.ToString("o"),
                stateChangedUtc = _gsxDepartureStageChangedUtc?.ToString("o")
            };
        }

        /// <summary>
        /// The stage is refreshed first, and the call is ignored once movement has been seen or a
        /// later stage has been reached. Otherwise it moves to AWAITING_BRAKE_RELEASE from any
        /// earlier stage, including PREPARING. selectedDirection only appears in the log.
        /// </summary>
        internal static void MarkGsxDepartureDirectionSelected(string selectedDirection)
        {
            lock (_gsxRemoteV2Lock)
            {
                UpdateGsxDepartureProgressLocked();
                if (_gsxDepartureMovementSeen || _gsxDepartureStage is "PUSHBACK_IN_PROGRESS" or "AWAITING_PARKING_BRAKE" or "AWAITING_ENGINE_START_CONFIRMATION" or "FINALISING_PUSHBACK" or "COMPLETED")
                {
                    return;
                }

                _gsxDepartureDirectionKnown = true;
                _gsxDepartureDirectionSelected = true;
                _gsxDepartureLastMenuObservationUtc = DateTime.UtcNow;
                SetGsxDepartureStageLocked("AWAITING_BRAKE_RELEASE", "lanronor-direction-pick-accepted");
            }

            Log.WriteLog("[GSX Departure] Direction choice accepted; awaiting parking-brake release" +
                         (string.IsNullOrWhiteSpace(selectedDirection) ? "." : " (" + selectedDirection.Trim() + ")."));
        }
    }
}
