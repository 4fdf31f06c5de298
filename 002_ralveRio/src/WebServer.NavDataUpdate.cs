/*
 * Keeps the current navigation-data cycle installed, and closes every aircraft door while parked.
 * UpdateNavDataAsync first looks for a current-cycle file that already validates in the writable
 * and legacy folders, and downloads only when none does. The download streams into a uniquely
 * named temp file, where it is size-checked and hashed, then validated and moved over the
 * destination. After that, the shared cached index is cleared under NavIndexLock and older cycle
 * files are deleted. CloseAllGsxDoorsAsync gathers doors from the resolved sections, the aircraft
 * profile's door controls, fixed toggle ids and the simulator's interactive points, then closes
 * them all at once behind one shared loader-settle task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// Returns quietly when a current-cycle file already validates, on HTTP 404 or 410, and on
        /// any other non-200 status. An out-of-range length, an oversize stream, a validation
        /// failure or a failed move is logged and then propagates to the caller.
        /// </summary>
        private static async Task UpdateNavDataAsync()
        {
            string cycle = GetCurrentAiracCycle();
            string destination = Path.Combine(NavFolder, "nav" + cycle + ".dat");
            WriteNavDataDiagnostic($"Starting AIRAC {cycle} update check. writable='{NavFolder}', legacy='{LegacyNavFolder}', destination='{destination}'.");

            string[] candidates = new string[2]
            {
                destination,
                Path.Combine(LegacyNavFolder, "nav" + cycle + ".dat")
            };

            // Distinct with a case-insensitive comparer checks a path only once when the writable
            // and legacy folders resolve to the same string.
            foreach (string current in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(current))
                {
                    continue;
                }

                try
                {
                    ValidateFullNavPack(current);
                    WriteNavDataDiagnostic("AIRAC " + cycle + " already installed and fully validated at " + current);
                    return;
                }
                catch (Exception ex)
                {
                    // A file that fails validation is logged but not deleted here; the loop tries
                    // the next candidate, and if none passes, the download below replaces the
                    // writable copy.
                    WriteNavDataDiagnostic("Current-cycle file invalid at '" + current + "'; downloading replacement.", ex);
                }
            }

            string url = "https://tiles.navpack.example/nav/" + cycle + "/data.dat";
            WriteNavDataDiagnostic("Requesting " + url);

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            using (HttpResponseMessage response = await NavDownloadClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
            {
                // ContentLength is null when the server sends no length header; the limit check
                // below is then skipped, and the running byte count in the read loop is the only
                // size limit.
                string contentLengthText = response.Content.Headers.ContentLength?.ToString() ?? "unknown";
                WriteNavDataDiagnostic($"Download response HTTP {(int)response.StatusCode} {response.StatusCode}; contentLength={contentLengthText}; etag={response.Headers.ETag?.ToString() ?? "none"}.");

                if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Gone)
                {
                    // Existing files, possibly from an older cycle, stay in place and in use.
                    WriteNavDataDiagnostic("No package for AIRAC " + cycle + "; keeping existing navigation data.");
                    return;
                }

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    WriteNavDataDiagnostic("Server returned HTTP " + ((int)response.StatusCode).ToString() + "; keeping installed data.");
                    return;
                }

                long? contentLength = response.Content.Headers.ContentLength;
                if (contentLength.HasValue)
                {
                    long length = contentLength.GetValueOrDefault();
                    // The declared length must lie between 4096 bytes and 1073741824 bytes
                    // (1024³). A header of 4095 throws before the temp file exists, so the cleanup
                    // finally below is never entered.
                    if (length < 4096 || length > 1073741824)
                    {
                        throw new InvalidDataException("Navigation download length outside permitted limits.");
                    }
                }

                Directory.CreateDirectory(NavFolder);
                // The temp file sits in the destination's own folder, so the final move stays
                // within one directory. Its .tmp extension keeps it out of the *.dat cleanup scan.
                string downloadPath = Path.Combine(NavFolder, ".nav-download-" + Guid.NewGuid().ToString("N") + ".tmp");
                long bytes = 0L;
                string sha256 = "not-computed";
                // stage and sha256 advance as work proceeds, so the failure log names the step
                // reached and the hash once known.
                string stage = "opening download streams";

                try
                {
                    try
                    {
                        using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                        {
                            using (Stream source = await response.Content.ReadAsStreamAsync())
                            {
                                // FileMode.CreateNew throws if the name already exists instead of
                                // truncating another file.
                                using (FileStream target = new FileStream(downloadPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true))
                                {
                                    stage = "downloading package";
                                    byte[] buffer = new byte[65536];
                                    int read;
                                    while ((read = await source.ReadAsync(buffer)) != 0)
                                    {
                                        // The count is checked before hashing or writing, so a
                                        // stream that passes 1 GiB throws with the offending chunk
                                        // neither hashed nor written to disk.
                                        bytes += read;
                                        if (bytes > 1073741824)
                                        {
                                            throw new InvalidDataException("Navigation download exceeded permitted size.");
                                        }

                                        hash.AppendData(buffer, 0, read);
                                        await target.WriteAsync(buffer.AsMemory(0, read));
                                    }

                                    await target.FlushAsync();
                                }
                            }

                            // The hash covers the raw bytes received and is used only in log lines
                            // within this method.
                            sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                            WriteNavDataDiagnostic($"Download completed. temp='{downloadPath}', bytes={bytes}, sha256={sha256}.");
                            stage = "validating every encrypted package chunk";
                            WriteNavDataDiagnostic("Full authenticated package validation starting.");
                            // Validation runs on the temp file, so a bad package throws before the
                            // move and the installed file stays untouched.
                            ValidateFullNavPack(downloadPath);
                            WriteNavDataDiagnostic("Full authenticated package validation completed successfully.");
                            stage = "moving validated package into place";
                            // overwrite: true replaces a current-cycle file that failed validation
                            // at the start.
                            File.Move(downloadPath, destination, overwrite: true);
                            WriteNavDataDiagnostic("Validated package moved into place at '" + destination + "'.");
                            // The index and its stamp are reset together inside the lock, so no
                            // holder of NavIndexLock sees one cleared without the other.
                            lock (NavIndexLock)
                            {
                                NavCachedIndex = null;
                                NavCachedStamp = "";
                            }

                            WriteNavDataDiagnostic("Installed AIRAC " + cycle + " successfully.");

                            foreach (string current in Directory.EnumerateFiles(NavFolder, "*.dat", SearchOption.TopDirectoryOnly))
                            {
                                Match match = NavFilePattern.Match(Path.GetFileName(current));

                                // Deletes only names matching NavFilePattern, other than the new
                                // destination, whose captured cycle sorts ordinally before the
                                // current one. For equal-length digit strings that is numeric
                                // order: a captured "2401" against cycle "2403" is removed, while
                                // a newer cycle is kept.
                                if (!(match.Success && !current.Equals(destination, StringComparison.OrdinalIgnoreCase) && string.CompareOrdinal(match.Groups["cycle"].Value, cycle) < 0))
                                {
                                    continue;
                                }

                                // A locked file raising IOException is left for a later run. Any
                                // other exception reaches the handler below even though the new
                                // package is already installed.
                                try
                                {
                                    File.Delete(current);
                                }
                                catch (IOException)
                                {
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Rethrows after logging, so the caller still receives the original
                        // exception.
                        WriteNavDataDiagnostic($"AIRAC {cycle} update failed during {stage}. temp='{downloadPath}', bytes={bytes}, sha256={sha256}.", ex);
                        throw;
                    }
                }
                finally
                {
                    // Also runs after success, when the move has already removed the temp path. A
                    // delete failure is only logged, so it never masks an exception from the try.
                    try
                    {
                        if (File.Exists(downloadPath))
                        {
                            long length = new FileInfo(downloadPath).Length;

                            File.Delete(downloadPath);
                            WriteNavDataDiagnostic($"Removed temporary package '{downloadPath}' ({length} bytes).");
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteNavDataDiagnostic("Could not remove temporary package '" + downloadPath + "'.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Takes no action if cancelled, disconnected, airborne, or if the loaded aircraft title
        /// differs from the one this request was made for.
        /// </summary>
        private static async Task CloseAllGsxDoorsAsync(string title, string loadName, CancellationToken token, bool independentOfGsxDoorSession)
        {
            token.ThrowIfCancellationRequested();
            if (!Location.Connected || !Location.OnGround || Location.title != title)
            {
                return;
            }

            List<GsxTimedDoor> list = ResolveGsxTimedDoors().ToList();
            DoorAircraftRouteRule rule = ResolveAircraftProfile(Program.GetAircraftIdentitySnapshot().AircraftFolder)?.Doors?.ToObject<DoorAircraftRouteRule>();
            // Extra doors get indexes starting after the last section index, so they never collide
            // with section-based doors.
            int nextSectionIndex = GsxDoorSections.Length;

            foreach (GsxDoorControl control in rule?.DoorControls ?? new List<GsxDoorControl>())
            {
                // Availability depends on the rule's route: a supported lvar, a non-blank data
                // ref, a door id from 1 to 8, or a per-variant check. Any other route, the native
                // one included, marks the control unavailable.
                bool available;
                if (rule.Route == "eldadex_737_lvar" && Program.IsSupportedEldadex737DoorLvar(control.Lvar))
                {
                    available = true;
                }
                else if (rule.Route == "fenix_graphql" && !string.IsNullOrWhiteSpace(control.DataRef))
                {
                    available = true;
                }
                else if (rule.Route == "bbs_757_toggle" && control.DoorId >= 1 && control.DoorId <= 8)
                {
                    available = true;
                }
                else if (rule.Route == "tfdi_md11_lvars")
                {
                    available = IsTfdiDoorAvailableForCurrentVariant(control, Program.GetAircraftIdentitySnapshot());
                }
                else
                {
                    available = false;
                }

                if (available)
                {
                    // A control is skipped when a door on the same route already covers it by
                    // legacy section index, by the lvar resolved for that section's door, by data
                    // ref, or by interactive point.
                    bool alreadyListed = list.Any((GsxTimedDoor sectionDoor) => sectionDoor.Route == rule.Route && ((control.LegacySectionIndex >= 0 && sectionDoor.SectionIndex == control.LegacySectionIndex) || (rule.Route == "eldadex_737_lvar" && Program.TryGetEldadex737DoorLvar(rule.Aircraft, sectionDoor.Door, out var result) && string.Equals(result, control.Lvar, StringComparison.OrdinalIgnoreCase)) || (rule.Route == "fenix_graphql" && string.Equals(sectionDoor.Control.DataRef, control.DataRef, StringComparison.Ordinal)) || (rule.Route == "msfs2024_native" && sectionDoor.Point == control.MsfsPoint)));
                    if (!alreadyListed)
                    {
                        list.Add(new GsxTimedDoor
                        {
                            SectionIndex = nextSectionIndex++,
                            Route = rule.Route,
                            Name = (control.DoorNames.FirstOrDefault() ?? control.GsxSection),
                            Control = control
                        });
                    }
                }
            }

            // The toggle route always ends up with ids 1 through 8. A profile listing only doors 1
            // and 2 adds "Door 3" to "Door 8", each with a fresh index.
            if (rule?.Route == "bbs_757_toggle")
            {
                for (int id = 1; id <= 8; id++)
                {
                    bool alreadyListed = list.Any((GsxTimedDoor sectionDoor) => sectionDoor.Control != null && sectionDoor.Control.DoorId == id);
                    if (!alreadyListed)
                    {
                        list.Add(new GsxTimedDoor
                        {
                            SectionIndex = nextSectionIndex++,
                            Route = rule.Route,
                            Name = "Door " + id.ToString(),
                            Control = new GsxDoorControl
                            {
                                DoorId = id
                            }
                        });
                    }
                }
            }

            if (Program.IsMsfs2024Connected)
            {
                // Interactive-point doors are added only when there is no profile rule or the rule
                // uses the native route. Points already listed are skipped by index.
                if (rule == null || rule.Route == "msfs2024_native")
                {
                    foreach (Program.MsfsInteractivePointInfo point in Program.GetMsfs2024InteractivePointsSnapshot().Where((Program.MsfsInteractivePointInfo current) => current.IsDoor))
                    {
                        if (!list.Any((GsxTimedDoor sectionDoor) => sectionDoor.Point == point.Index))
                        {
                            list.Add(new GsxTimedDoor
                            {
                                SectionIndex = nextSectionIndex++,
                                Route = "msfs2024_native",
                                Name = "Door " + point.Index.ToString(),
                                Point = point.Index
                            });
                        }
                    }
                }
            }

            // The loader wait starts only when some door is a cargo door and loader states are
            // available. It is a single task shared by every door call, not one wait per door.
            bool waitForLoaders = list.Any(IsGsxCargoDoor) && Program.GetGsxBaggageLoaderStates().HasValue;
            Task baggageLoadersSettled = waitForLoaders ? WaitForGsxBaggageLoadersToSettleAsync(loadName + " close-all", token) : Task.CompletedTask;
            // All doors close concurrently, and WhenAll surfaces any failure. door.Control is null
            // for interactive-point doors, but those never use the lvar route, so the
            // short-circuit keeps LegacySectionIndex from being read. A Point of 0 counts as no
            // interactive point.
            await Task.WhenAll(list.Select((GsxTimedDoor door) => SetGsxSectionAndWaitForDoorStateAsync(door.Route, door.Name, door.Route == "eldadex_737_lvar", rule, door.SectionIndex, closed: true, isCargoDoor: IsGsxCargoDoor(door), door.Route != "eldadex_737_lvar" || door.Control.LegacySectionIndex >= 0, door.Control, door.Point > 0, door.Point, loadName, baggageLoadersSettled, independentOfGsxDoorSession, token)));
        }
    }
}
