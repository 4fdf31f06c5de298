/*
 * Aborts one named ground-handling service by driving the add-on's remote menu through a fixed
 * sequence of steps. It checks a snapshot, closes and reopens the menu, picks the service's
 * main-menu row, picks a single enabled Abort row, then waits for a settled stopped state. Every
 * poll reads a fresh state from Program and converts it to a JObject, so nothing is cached between
 * readings. Each stage has its own deadline and cancellation check. The first failure records one
 * message and skips all later stages.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Svg;
using System.Drawing.Imaging;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Path = System.IO.Path;

namespace ralveRio
{
    partial class WebServer
    {
        /// <summary>
        /// Returns "" when the stop is confirmed and a readable reason otherwise. A cancelled token
        /// surfaces as an OperationCanceledException from the delays and checks, not as a message.
        /// </summary>
        static async Task<string> ConfirmNativeStatefulGsxServiceRollbackAsync(
            string serviceName,
            CancellationToken token)
        {
            // Stays empty unless a stage fails. An empty result also comes back when the first
            // snapshot shows nothing in progress, because every command is sent inside that check.
            string message = "";
            JObject rollbackState = JObject.FromObject(Program.GetGsxRemoteV2State());

            if (IsGsxServiceInProgress(GetActiveGsxServiceItemValue(rollbackState)))
            {
                JArray ebriefItems = GetEbriefGsxServiceArray(rollbackState);
                // Keeps only Deboarding, Boarding and Refueling entries whose normalised state is
                // in progress. Exactly one must remain, and its id must equal serviceName
                // case-insensitively. So a request for "Boarding" while "Refueling" also runs is
                // refused, as is any serviceName outside those three ids.
                JObject[]? ebriefServices = ebriefItems == null
                    ? null
                    : ebriefItems
                        .OfType<JObject>()
                        .Where(x =>
                            (string.Equals(x["id"]?.Value<string>(), "Deboarding", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(x["id"]?.Value<string>(), "Boarding", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(x["id"]?.Value<string>(), "Refueling", StringComparison.OrdinalIgnoreCase)) &&
                            IsGsxServiceInProgress(NormaliseGsxFuelText(
                                x["state"]?.Value<string>())))
                        .ToArray();

                if (ebriefServices == null || ebriefServices.Length != 1 ||
                    !string.Equals(
                        ebriefServices[0]["id"]?.Value<string>(),
                        serviceName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    message =
                        "GSX has overlapping or unverified active services; the service menu cannot be identified safely.";
                }
                else if (!Program.IsGsxRemoteV2Connected || !Program.IsGsxRemoteV2GsxRunning)
                {
                    message = "GSX is disconnected.";
                }
                else
                {
                    // Closing before opening means the open starts from a closed menu rather than
                    // from whatever submenu was showing. A failed close stops here, and the open
                    // is never sent.
                    var closeMenuResult = await Program.SendGsxRemoteV2CommandAsync("menu.close");
                    if (!closeMenuResult.Success)
                        message = closeMenuResult.Error ?? "Could not close GSX menu.";
                    else
                    {
                        // Pause between close and open; a cancelled token throws here.
                        await Task.Delay(350, token);

                        var openMenuResult = await Program.SendGsxRemoteV2CommandAsync("menu.open");
                        if (!openMenuResult.Success)
                            message = openMenuResult.Error ?? "Could not open GSX menu.";
                        else
                        {
                            // Expected main-menu ids in row order. The position of serviceName in
                            // this list becomes the pick index, so "Refueling" picks row 2 and
                            // "Boarding" row 3.
                            string[] mainMenuOrder =
                            {
                                "Deboarding",
                                "Catering",
                                "Refueling",
                                "Boarding",
                                "Departure"
                            };

                            // Stays -1 unless the success branch of the loop sets it.
                            int activeServiceEntryIndex = -1;
                            DateTime menuOpenStarted = DateTime.UtcNow;
                            // Polls for up to 12 seconds, sleeping the shared settle interval
                            // between readings.
                            while (DateTime.UtcNow - menuOpenStarted < TimeSpan.FromSeconds(12))
                            {
                                token.ThrowIfCancellationRequested();

                                JObject menuState = JObject.FromObject(Program.GetGsxRemoteV2State());
                                JObject[]? menuServices = GetEbriefGsxServiceArray(menuState)?.OfType<JObject>().ToArray();
                                // Uses Snapshot.menu when present and falls back to the top-level
                                // Menu.
                                JObject? mainMenu =
                                    menuState["Snapshot"]?["menu"] as JObject ??
                                    menuState["Menu"] as JObject;
                                JArray? mainMenuEntries = mainMenu?["entries"] as JArray;
                                JArray? mainMenuDisabled = mainMenu?["disabled"] as JArray;

                                // The first five entries of the service array must carry the ids
                                // of mainMenuOrder in that exact order; extra entries after them
                                // are allowed. An array starting Deboarding, Catering, Refueling,
                                // Boarding, Departure passes. One starting with Catering fails,
                                // and the loop keeps polling.
                                bool hasStableOrderedMainMenu =
                                    menuServices != null &&
                                    menuServices.Length >= mainMenuOrder.Length &&
                                    mainMenuOrder
                                        .Select((id, i) => string.Equals(
                                            menuServices[i]["id"]?.Value<string>(),
                                            id,
                                            StringComparison.OrdinalIgnoreCase))
                                        .All(x => x);

                                // All conditions must hold in the same reading: the menu-shown
                                // check, a non-blank title, between 5 and 10 entries, and the
                                // ordered service array. Otherwise the loop sleeps and reads
                                // again.
                                if (IsGsxFuelJobMenuShown(menuState) &&
                                    mainMenu != null &&
                                    !string.IsNullOrWhiteSpace(mainMenu["title"]?.Value<string>()) &&
                                    mainMenuEntries != null &&
                                    mainMenuEntries.Count >= mainMenuOrder.Length &&
                                    mainMenuEntries.Count <= 10 &&
                                    hasStableOrderedMainMenu)
                                {
                                    int idx = Array.FindIndex(
                                        mainMenuOrder,
                                        id => string.Equals(
                                            id,
                                            serviceName,
                                            StringComparison.OrdinalIgnoreCase));
                                    // The first three outcomes return straight from inside the
                                    // loop, and no close command is sent for the menu that was
                                    // opened.
                                    if (idx < 0)
                                    {
                                        return
                                            "The active GSX service has no verified main-menu position.";
                                    }
                                    else if (mainMenuDisabled != null &&
                                             idx < mainMenuDisabled.Count &&
                                             mainMenuDisabled[idx]?.Value<bool?>() == true)
                                    {
                                        return
                                            "GSX has disabled the active service control.";
                                    }
                                    else if (!IsGsxServiceInProgress(
                                        GetActiveGsxServiceItemValue(menuState)))
                                    {
                                        return
                                            "GSX service changed before its control could be selected.";
                                    }
                                    else
                                    {
                                        activeServiceEntryIndex = idx;
                                        break;
                                    }
                                }

                                await Task.Delay(FenixFuelSettlePollMs, token);
                            }

                            // Still -1 only when 12 seconds passed without one reading meeting
                            // every check.
                            if (activeServiceEntryIndex < 0)
                                message =
                                    "GSX did not expose a verified main-menu service ordering.";
                            else
                            {
                            // Picks the verified main-menu row, which opens that service's
                            // submenu.
                            var openActiveServiceResult =
                                await Program.SendGsxRemoteV2CommandAsync(
                                    "menu.pick",
                                    JObject.FromObject(new { index = activeServiceEntryIndex }));
                            if (!openActiveServiceResult.Success)
                                message =
                                    openActiveServiceResult.Error ??
                                    "Could not open GSX service controls.";
                            else
                            {
                                // -1 means no Abort row found yet, and -2 means more than one
                                // enabled Abort row. The -2 lets the code after the loop tell
                                // ambiguity apart from a timeout.
                                int abortEntryIndex = -1;
                                DateTime serviceMenuStarted = DateTime.UtcNow;
                                // Waits up to 10 seconds for the submenu to show an Abort row.
                                while (DateTime.UtcNow - serviceMenuStarted < TimeSpan.FromSeconds(10))
                                {
                                    token.ThrowIfCancellationRequested();
                                    JObject serviceMenuState = JObject.FromObject(Program.GetGsxRemoteV2State());
                                    JObject? serviceMenu =
                                        serviceMenuState["Snapshot"]?["menu"] as JObject ??
                                        serviceMenuState["Menu"] as JObject;
                                    JArray? serviceMenuEntries = serviceMenu?["entries"] as JArray;
                                    JArray? serviceMenuDisabled = serviceMenu?["disabled"] as JArray;

                                    if (IsGsxFuelJobMenuShown(serviceMenuState) &&
                                        serviceMenuEntries != null)
                                    {
                                        int foundAbortEntryIndex = -1;
                                        // Scans every entry instead of stopping at the first
                                        // match, so a second enabled Abort row is still detected.
                                        for (int entryIndex = 0; entryIndex < serviceMenuEntries.Count; entryIndex++)
                                        {
                                            // The normalised text must be exactly "abort" or
                                            // "abort service", optionally followed by dots,
                                            // exclamation marks or an ellipsis. "abort service..."
                                            // matches, while "abort refuel" is skipped.
                                            if (!Regex.IsMatch(
                                                NormaliseGsxFuelText(
                                                    serviceMenuEntries[entryIndex]?.Value<string>()),
                                                "^abort(?: service)?[.!…]*$"))
                                                continue;
                                            // Disabled Abort rows are ignored, so one disabled and
                                            // one enabled Abort row still count as a single
                                            // choice.
                                            if (serviceMenuDisabled != null &&
                                                entryIndex < serviceMenuDisabled.Count &&
                                                serviceMenuDisabled[entryIndex]?.Value<bool?>() == true)
                                                continue;
                                            // A second enabled match sets the message and the -2
                                            // marker.
                                            if (foundAbortEntryIndex >= 0)
                                            {
                                                message =
                                                    "GSX exposed multiple Abort actions; the service submenu is ambiguous.";
                                                abortEntryIndex = -2;
                                                break;
                                            }
                                            foundAbortEntryIndex = entryIndex;
                                        }
                                        // The inner break only leaves the entry scan; this one
                                        // also leaves the polling loop so the ambiguity is not
                                        // overwritten.
                                        if (abortEntryIndex == -2)
                                            break;
                                        // A unique enabled row ends the wait. With no row found,
                                        // the loop sleeps and scans a fresh reading.
                                        if (foundAbortEntryIndex >= 0)
                                        {
                                            abortEntryIndex = foundAbortEntryIndex;
                                            break;
                                        }
                                    }

                                    await Task.Delay(FenixFuelSettlePollMs, token);
                                }

                                if (abortEntryIndex == -2)
                                {
                                    // The operator-visible reason was set inside the wait.
                                }
                                else if (abortEntryIndex < 0)
                                    message =
                                        "GSX did not expose an enabled Abort service option in the service submenu.";
                                else
                                {
                                    // Picks the Abort row by its index in the submenu entries.
                                    var abortServiceResult =
                                        await Program.SendGsxRemoteV2CommandAsync(
                                            "menu.pick",
                                            JObject.FromObject(new { index = abortEntryIndex }));
                                    if (!abortServiceResult.Success)
                                        message =
                                            abortServiceResult.Error ?? "GSX rejected Abort service.";
                                    else
                                    {
                                        // Holds the time the service first read as terminal in the
                                        // current unbroken run of terminal readings. Any
                                        // non-terminal reading resets it to null.
                                        DateTime? terminalStableSince = null;
                                        DateTime abortStarted = DateTime.UtcNow;
                                        while (DateTime.UtcNow - abortStarted < TimeSpan.FromSeconds(75))
                                        {
                                            token.ThrowIfCancellationRequested();
                                            JObject postAbortState = JObject.FromObject(Program.GetGsxRemoteV2State());
                                            string? postAbortServiceState = GetActiveGsxServiceItemValue(postAbortState);
                                            // "aborted", "completed" and "available" count as
                                            // stopped; null or any other value does not.
                                            bool postAbortIsTerminal = postAbortServiceState is "aborted" or "completed" or "available";
                                            terminalStableSince = postAbortIsTerminal
                                                ? terminalStableSince ?? DateTime.UtcNow
                                                : null;

                                            // The state must stay terminal for more than one
                                            // second. With 350 ms polls, a run first seen at 0 s
                                            // is read again at about 0.35, 0.7 and 1.05 s, and the
                                            // 1.05 s reading returns "".
                                            if (terminalStableSince.HasValue &&
                                                DateTime.UtcNow - terminalStableSince.Value > TimeSpan.FromSeconds(1))
                                            {
                                                return "";
                                            }

                                            await Task.Delay(350, token);
                                        }
                                        // Reached after 75 seconds without one full second of
                                        // steady terminal readings.
                                        message =
                                            $"GSX did not confirm that {serviceName} stopped after Abort service.";
                                    }
                                }
                            }
                            }
                        }
                    }
                }
            }

            // Every failure path except the three early returns inside the main-menu loop ends
            // here with its recorded message.
            return message;
        }
    }
}
