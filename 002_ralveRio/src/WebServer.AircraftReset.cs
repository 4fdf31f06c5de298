/*
 * Handles several local HTTP endpoints of the partial WebServer class: a safe aircraft reset that
 * clears passengers and cargo and either sets fuel to 5% of known capacity or keeps tank levels;
 * background-selection state and preset image checks; and airline logo lookups that add a
 * silver-gradient PNG and cache results per ICAO code. The reset first clears local fueling,
 * payload and loadsheet status. It answers 409 when the aircraft is unsafe or capacity is unknown,
 * then sends fuel and payload changes in an order chosen by the resolved aircraft route. Logo
 * lookups fall back to any cached copy, even an expired one, when the upstream fetch fails.
 * Optional usage totals are capped and guarded by a shared lock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Svg;

namespace ralveRio
{
    internal partial class WebServer
    {
        // Resets fuel to 5% of capacity (or keeps tank levels) and clears passengers and cargo.
        private static async Task HandleSafeAircraftResetAsync(HttpListenerContext context)
        {
            // Snapshot of the payload operation id. The recovery guard below counts this operation
            // as current only while the shared id still equals this local. Because the lambda
            // captures the variable rather than its value, the reassignment in the CDU branch
            // moves the guard onto the new id.
            long payloadRecoveryOperation = Interlocked.Read(ref _payloadWeightOperationId);
            // Declared with using at method scope, so it is disposed only after the outer finally
            // has run.
            using var simRecovery = new Program.SimOperationRecovery(
                CancellationToken.None, () => payloadRecoveryOperation == Interlocked.Read(ref _payloadWeightOperationId),
                nameof(HandleSafeAircraftResetAsync));
            try
            {
                // Counts resets in progress. The outer finally always decrements it, so no
                // exception, 409 or early return can leave it raised.
                Interlocked.Increment(ref _finalLoadsheetAircraftResets);
                try
                {
                    // From here on, any exception is caught below and reported as HTTP 500 with
                    // error aircraft_reset_failed and formResetAllowed true.
                    RequireSupportedAircraft();

                    // A request without a body behaves like an empty object: fuel is not preserved
                    // and there is no disembarkation id.
                    JObject bodyObject = context.Request.HasEntityBody ? await ReadJsonBodyObjectAsync(context) : new JObject();
                    // Only a JSON true keeps tank levels. False or a missing field takes the 5%
                    // fuel path.
                    bool preserveFuelLevels = bodyObject["preserveFuelLevels"]?.Value<bool?>() == true;
                    string? disembarkResetId = bodyObject["disembarkationResetId"]?.Value<string?>();
                    // When a disembarkation id is sent, the reset goes on only if that id matches
                    // the current offer and the offer is in phase "completing". Otherwise the
                    // thrown OperationCanceledException reaches the generic catch before any state
                    // is cleared.
                    if (disembarkResetId is not null)
                        lock (_disembarkLock)
                        {
                            if (_disembarkOffer is not { } current || current.Id != disembarkResetId
                                || current.Phase != "completing")
                                throw new OperationCanceledException("Disembarkation is no longer current.");
                            // A further currentness check, made while still holding the same lock
                            // as the id and phase test.
                            CheckDisembarkationResetCurrent(current);
                        }
                    // These four clears run before the safety check, so even a 409 below leaves
                    // local fuel and payload status reset. That is why the 409 bodies report
                    // formResetAllowed as true.
                    CancelGsxFuelJobForNonGsxOrder("fuel and payload reset button", false);
                    ResetFuelingStatusForNewOrder("fuel and payload reset button");
                    ClearPayloadLoadingProgress();
                    ResetFinalLoadsheetForFlightEnd("fuel and payload reset button");
                    // A plain reset, without a disembarkation id, also clears fuel job history and
                    // cancels any live disembarkation offer. A reset driven by the disembarkation
                    // flow leaves its own offer untouched.
                    if (bodyObject["disembarkationResetId"] is null)
                    {
                        ClearGsxFuelJobHistory("fuel and payload reset button");
                        // Only the phases requesting, triggered, completing and failed become
                        // cancelled, with the error cleared. Any other phase, or no offer at all,
                        // is left as it is.
                        lock (_disembarkLock)
                            if (_disembarkOffer?.Phase is "requesting" or "triggered" or "completing" or "failed")
                            {
                                _disembarkOffer.Phase = "cancelled";
                                _disembarkOffer.Error = "";
                            }
                    }

                    // A block reason stops the request before anything is written to the
                    // simulator. The reason text is returned as detail.
                    if (TryGetAircraftResetBlockReason(out string safeBlockReason))
                    {
                        context.Response.StatusCode = 409;
                        await WriteJsonResponse(context, new
                        {
                            success = false,
                            error = "aircraft_reset_not_safe",
                            detail = safeBlockReason,
                            formResetAllowed = true,
                            aircraftReset = false
                        });
                        return;
                    }

                    // Capacity is read only when fuel will be changed. The 0 placeholder in the
                    // preserve case is never used for fuel.
                    double totalFuelCapacityKg = preserveFuelLevels ? 0 : GetKnownTotalFuelCapacityKg();
                    // NaN, infinite, zero or negative capacity all refuse the reset with 409
                    // fuel_capacity_unavailable.
                    if (!preserveFuelLevels && (!double.IsFinite(totalFuelCapacityKg) || totalFuelCapacityKg <= 0))
                    {
                        context.Response.StatusCode = 409;
                        await WriteJsonResponse(context, new
                        {
                            success = false,
                            error = "fuel_capacity_unavailable",
                            detail = "The aircraft's full fuel capacity is not available yet.",
                            formResetAllowed = true,
                            aircraftReset = false
                        });
                        return;
                    }

                    // Five percent, rounded to one decimal place. For example, a capacity of
                    // 20,642 kg gives a target of 1032.1 kg. It is null when tank levels are
                    // preserved.
                    double? targetFuelKg = preserveFuelLevels ? null : Math.Round(totalFuelCapacityKg * 0.05, 1, MidpointRounding.AwayFromZero);
                    // These cancellations repeat right before the simulator writes, so a fuel job
                    // or progressive load started after the first clear does not run alongside the
                    // reset.
                    CancelGsxFuelJobForNonGsxOrder("safe aircraft reset", false);
                    CancelProgressivePayloadLoading("safe aircraft reset");

                    JObject fuelResult;
                    JObject payloadResult;

                    // In the preserve branch, fuel gets a success result without any simulator
                    // call, and only the payload route is posted. This is the one call that passes
                    // the disembarkation reset HTTP client; the others pass null.
                    if (preserveFuelLevels)
                    {
                        fuelResult = new JObject
                        {
                            ["success"] = true,
                            ["levelsPreserved"] = true,
                            ["detail"] = "Fuel progress/status reset; tank levels preserved."
                        };
                        payloadResult = await PostAircraftResetRouteAsync("/lanronor/setpayload", new JObject
                        {
                            ["passengerCount"] = 0,
                            ["cargoWeightKg"] = 0,
                            ["passengerWeightPerPersonKg"] = DefaultFenixPassengerWeightKg,
                            ["safeAircraftReset"] = true
                        }, _disembarkationResetHttpClient);
                    }
                    else if (ResolveFuelAircraftRoute().Route == "eldadex_737")
                    {
                        // Taking a fresh operation id makes any in-flight payload weight operation
                        // non-current. The recovery guard above now follows this id too.
                        long cduOperation;
                        payloadRecoveryOperation = cduOperation = Interlocked.Increment(ref _payloadWeightOperationId);
                        // Waits up to 120 seconds for the FO CDU semaphore. On timeout it throws
                        // before anything is sent, which ends as the generic 500.
                        if (!await _eldadex737FuelCduLock.WaitAsync(TimeSpan.FromSeconds(120)))
                            throw new TimeoutException("ELDADEX FO CDU is busy; aircraft reset was not sent.");
                        try
                        {
                            // The predicate holds only while no other operation has replaced this
                            // branch's id.
                            Eldadex737FuelCductrlButtonAtomic(0, () => payloadRecoveryOperation
                                == Interlocked.Read(ref _payloadWeightOperationId), out _, cduOperation);
                            // Clears the cached verified ZFW and payload ZFW status, so no value
                            // from before the reset stays cached.
                            Volatile.Write(ref _eldadexVerifiedZfw, null);
                            Volatile.Write(ref _payloadZfwStatus, null);
                            // The default sequence runs on the thread pool while the semaphore is
                            // still held. The finally releases it even if the sequence throws.
                            await Task.Run(() => ResetEldadex737FuelCductrlToDefaultSequence(
                                CancellationToken.None, false, cduOperation));
                        }
                        finally { _eldadex737FuelCduLock.Release(); }

                        // These results are fixed success objects. A failure inside the CDU
                        // sequence reaches the outer catch as an exception instead.
                        payloadResult = new JObject
                        {
                            ["success"] = true,
                            ["loadLevel"] = 0,
                            ["detail"] = "PAYLOAD LSK 3R readback confirmed 0%."
                        };
                        fuelResult = new JObject
                        {
                            ["success"] = true,
                            ["fuelPercent"] = 5,
                            ["detail"] = "FUEL LSK 2L readback confirmed 5%."
                        };
                    }
                    else if (ResolveFuelAircraftRoute().Route == "tfdi_md11" && ResolvePayloadAircraftRoute().Route == "tfdi_md11_zfw")
                    {
                        // The MD-11 ZFW reset runs before the fuel reset.
                        payloadResult = await PostAircraftResetRouteAsync("/lanronor/setpayload", new JObject
                        {
                            ["passengerCount"] = 0,
                            ["cargoWeightKg"] = 0,
                            ["passengerWeightPerPersonKg"] = DefaultFenixPassengerWeightKg,
                            ["safeAircraftReset"] = true
                        }, null);
                        // The ZFW reset runs first. Fuel is posted only when the payload result
                        // reports a JSON true for success; otherwise the fuel result is a failure
                        // object and the response becomes a 500 partial failure.
                        if (payloadResult["success"]?.Value<bool?>() == true)
                        {
                            fuelResult = await PostAircraftResetRouteAsync("/lanronor/fuel/set", new JObject
                            {
                                ["totalKg"] = targetFuelKg,
                                ["method"] = "instant",
                                ["methodNumber"] = 1,
                                ["safeAircraftReset"] = true
                            }, null);
                        }
                        else
                        {
                            fuelResult = new JObject
                            {
                                ["success"] = false,
                                ["detail"] = "MD-11 fuel reset not started because ZFW reset failed."
                            };
                        }
                    }
                    else
                    {
                        // On other routes, the fuel and payload posts start at once and run
                        // concurrently.
                        Task<JObject> fuelTask = PostAircraftResetRouteAsync("/lanronor/fuel/set", new JObject
                        {
                            ["totalKg"] = targetFuelKg,
                            ["method"] = "instant",
                            ["methodNumber"] = 1,
                            ["safeAircraftReset"] = true
                        }, null);
                        Task<JObject> payloadTask = PostAircraftResetRouteAsync("/lanronor/setpayload", new JObject
                        {
                            ["passengerCount"] = 0,
                            ["cargoWeightKg"] = 0,
                            ["passengerWeightPerPersonKg"] = DefaultFenixPassengerWeightKg,
                            ["safeAircraftReset"] = true
                        }, null);

                        // If either post throws, WhenAll rethrows and the generic catch answers
                        // with 500. The two awaits after it only read results that have already
                        // completed.
                        await Task.WhenAll(fuelTask, payloadTask);

                        fuelResult = await fuelTask;
                        payloadResult = await payloadTask;
                    }

                    // A route counts as succeeded only when its result holds a JSON true in
                    // success. A missing or non-boolean field counts as failure.
                    bool fuelOk = fuelResult["success"]?.Value<bool?>() == true;
                    bool payloadOk = payloadResult["success"]?.Value<bool?>() == true;
                    // The local status is cleared again after the simulator writes, so progress
                    // recorded while the reset ran is dropped.
                    ResetFuelingStatusForNewOrder("safe aircraft reset complete");
                    ClearPayloadLoadingProgress();
                    ResetFinalLoadsheetForFlightEnd("safe aircraft reset complete");

                    // The reset succeeds only when both routes succeed. Otherwise the response is
                    // a 500 whose body still carries both route results for diagnosis.
                    bool succeeded = fuelOk && payloadOk;
                    context.Response.StatusCode = succeeded ? 200 : 500;

                    await WriteJsonResponse(context, new
                    {
                        success = succeeded,
                        error = succeeded ? (string?)null : "aircraft_reset_partially_failed",
                        detail = succeeded
                            ? preserveFuelLevels
                                ? "Passenger/cargo payload and service status were reset; fuel tank levels were preserved."
                                : "Fuel was set to 5% and passenger/cargo payload was cleared."
                            : "One or more aircraft reset routes failed.",
                        aircraftReset = succeeded,
                        totalFuelCapacityKg = preserveFuelLevels ? (double?)null : Math.Round(totalFuelCapacityKg, 1),
                        targetFuelKg = targetFuelKg,
                        fuelLevelsPreserved = preserveFuelLevels,
                        passengerCount = 0,
                        cargoWeightKg = 0,
                        fuel = fuelResult,
                        payload = payloadResult
                    });
                }
                catch (Exception ex)
                {
                    // Only the message is logged. The same text goes back to the client as detail.
                    Console.WriteLine("[AircraftReset] Failed: " + ex.Message);
                    context.Response.StatusCode = 500;
                    await WriteJsonResponse(context, new
                    {
                        success = false,
                        error = "aircraft_reset_failed",
                        detail = ex.Message,
                        formResetAllowed = true,
                        aircraftReset = false
                    });
                }
            }
            finally
            {
                // Runs on every outcome, including the early 409 returns, before the in-progress
                // counter is lowered.
                ResetFinalLoadsheetForFlightEnd("aircraft reset finished");
                Interlocked.Decrement(ref _finalLoadsheetAircraftResets);
            }
        }

        /// <summary>
        /// A null state still yields a complete payload: revision 0, ready false, and the other
        /// fields null.
        /// </summary>
        private static object BackgroundStatePayload(BackgroundSyncCoordinator.State? state) => new
        {
            type = "background_state",
            epoch = state?.Epoch,
            revision = state?.Revision ?? 0,
            userId = state?.Selection.UserId,
            preset = state?.Selection.Preset,
            manual = state?.Selection.Manual,
            ready = state?.Ready ?? false
        };

        // Re-reads the stored settings on each call so the preset follows the current profile and SimBrief callsign.
        private static void RefreshBackgroundSelection()
        {
            // Any parse or lookup failure is logged by exception type name only, and no new
            // selection is made.
            try
            {
                JObject settings = JObject.Parse(_storedSettings);
                // With no logged-in user id there is no profile to read, so the current selection
                // stays in place.
                string userId = settings["root"]?["loggedInUserID"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(userId))
                    return;
                JToken? profile = settings[userId]?["index"];
                // A profile without a background image falls back to "/img/bgpatt.jpg" before it
                // is normalised.
                string manual = AirlineBackgroundSelection.NormaliseManual(
                    profile?["backgroundImg"]?.ToString() ?? "/img/bgpatt.jpg");
                string syncSetting = profile?["backgroundSyncAirline"]?.ToString() ?? "";
                // Sync is on only for "1" or "true" in any letter case. Empty or any other value
                // turns it off.
                bool enabled = syncSetting == "1" ||
                    syncSetting.Equals("true", StringComparison.OrdinalIgnoreCase);
                string preset = AirlineBackgroundSelection.Resolve(
                    GetSimBriefCallsignForPresence(), enabled, Program.IsPremiumUser, manual);
                BackgroundSync.SelectAsync(new BackgroundSyncCoordinator.Selection(
                    userId, manual, enabled, Program.IsPremiumUser, preset));
            }
            catch (Exception ex) { Log.WriteLog("[Background sync] Selection unavailable: " + ex.GetType().Name); }
        }

        private static async Task HandleBackgroundStateRequestAsync(HttpListenerContext context)
        {
            // The selection is refreshed first, so the reported state follows the current profile
            // rather than an older one.
            RefreshBackgroundSelection();
            context.Response.Headers["Cache-Control"] = "no-store";
            await WriteJsonResponse(context, BackgroundStatePayload(BackgroundSync.Current));
        }

        // Validates the bundled preset image, taken from the img package or from the web root.
        private static Task PrepareLocalAirlineBackgroundAsync(string name)
        {
            // The name must belong to the preset set before it is joined into a zip key or a file
            // path.
            if (!AirlineBackgroundAssets.IsPreset(name))
                throw new ArgumentException("Unknown background preset.");
            string rel = "bgs/" + name + ".jpg";
            // The bundled img package is tried first. The file under the web root is used only
            // when the package is missing or lacks the entry.
            var bundle = LoadAppBinIntoMemory("img");
            byte[] bytes;
            if (bundle != null && bundle.Entries.TryGetValue(rel, out var entry))
            {
                // Both sources are capped at 1,048,576 bytes, and the size is checked before the
                // bytes are read.
                if (entry.Length > 1024 * 1024) throw new IOException("Background image is too large.");
                bytes = GetCachedZipEntryBytes(bundle, entry, "img/" + rel);
            }
            else
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WebRootFolder, "img", "bgs", name + ".jpg");
                if (!File.Exists(file)) throw new FileNotFoundException("Publish the updated img app package containing the background presets.");
                if (new FileInfo(file).Length > 1024 * 1024) throw new IOException("Background image is too large.");
                bytes = File.ReadAllBytes(file);
            }

            // All the work is synchronous, so failures throw straight to the caller instead of
            // through the returned task, which is already complete.
            AirlineBackgroundAssets.Validate(name, bytes);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends bytes that are already serialised as JSON, with every cache header disabled, and
        /// then closes the response.
        /// </summary>
        private static async Task WriteAirlineLogoResponseAsync(HttpListenerContext context, byte[] responseBytes, int statusCode = 200)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            context.Response.Headers["Pragma"] = "no-cache";
            // The length is set before writing, so the body is sent with a fixed Content-Length.
            context.Response.ContentLength64 = responseBytes.Length;

            await context.Response.OutputStream.WriteAsync(responseBytes, 0, responseBytes.Length);
            context.Response.Close();
        }

        private static void TryAddSilverAirlineLogo(JObject payload)
        {
            try
            {
                // Nothing is added unless found is true and the base64 text is non-empty. The
                // payload changes only at the very end, so any failure leaves it untouched.
                if (payload["found"]?.Value<bool>() != true)
                    return;

                string mimeType = payload["mimeType"]?.ToString()?.Trim().ToLowerInvariant() ?? "";
                string base64 = payload["base64"]?.ToString()?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(base64)) return;

                // A base64 or image decoding error lands in the catch below and skips only the
                // silver variant.
                byte[] rawImageBytes = Convert.FromBase64String(base64);
                using Image rawImage = mimeType == "image/svg+xml"
                    ? RasterizeSvgAirlineLogo(rawImageBytes)
                    : Image.FromStream(new MemoryStream(rawImageBytes), false, true);

                // The fixed 420 by 104 canvas starts fully transparent.
                const int width = 420;
                const int height = 104;
                using var output = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(output))
                {
                    g.Clear(Color.Transparent);
                    // SourceCopy makes drawn pixels, alpha included, replace the canvas instead of
                    // blending with it.
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                    // Fits the logo inside 400 by 84, upscaling if it is small, and centres it.
                    // For example, an 800 by 200 logo gets a scale of min(0.5, 0.42) = 0.42, so it
                    // is drawn at 336 by 84 at offset 42, 10. Max(1, …) keeps zero sizes from
                    // dividing by zero.
                    double scale = Math.Min(400.0 / Math.Max(1, rawImage.Width), 84.0 / Math.Max(1, rawImage.Height));
                    int drawWidth = Math.Max(1, (int)Math.Round(rawImage.Width * scale));
                    int drawHeight = Math.Max(1, (int)Math.Round(rawImage.Height * scale));
                    int dx = (width - drawWidth) / 2;
                    int dy = (height - drawHeight) / 2;
                    g.DrawImage(rawImage, new Rectangle(dx, dy, drawWidth, drawHeight));
                }

                (double Stop, Color Color)[] silverStops =
                {
                    (0.00, Color.FromArgb(0x66, 0x6c, 0x73)),
                    (0.23, Color.FromArgb(0xc9, 0xcd, 0xd1)),
                    (0.42, Color.FromArgb(0xff, 0xff, 0xff)),
                    (0.61, Color.FromArgb(0x93, 0x99, 0x9f)),
                    (0.79, Color.FromArgb(0xe7, 0xea, 0xed)),
                    (1.00, Color.FromArgb(0x74, 0x7a, 0x81))
                };

                var rect = new Rectangle(0, 0, output.Width, output.Height);
                // In 32bpp ARGB, each pixel is four bytes in B, G, R, A order. The pixels are
                // copied into a managed array, edited there, and copied back.
                var bitmapData = output.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                try
                {
                    int stride = bitmapData.Stride;
                    int byteCount = Math.Abs(stride) * output.Height;
                    byte[] pixels = new byte[byteCount];
                    Marshal.Copy(bitmapData.Scan0, pixels, 0, byteCount);

                    // The sweep runs diagonally from 0 at the top-left pixel to 1 at the
                    // bottom-right, since (419 + 103) / 522 = 1.
                    double denominator = Math.Max(1, output.Width + output.Height - 2);
                    for (int y = 0; y < output.Height; y++)
                    {
                        int row = y * stride;
                        for (int x = 0; x < output.Width; x++)
                        {
                            int index = row + (x * 4);
                            byte alpha = pixels[index + 3];
                            // Fully transparent pixels stay untouched. Every other pixel loses its
                            // colour and keeps only its alpha, so the logo's shape is filled with
                            // the silver gradient.
                            if (alpha == 0) continue;

                            double sweep = (x + y) / denominator;
                            int segment = 0;
                            // Moves to the segment whose end stop is at or beyond the sweep, never
                            // past the last pair. For example, a sweep of 0.5 lands between 0.42
                            // and 0.61 with amount 0.421, so red = 255 + (147 − 255) × 0.421 ≈
                            // 210.
                            while (segment < silverStops.Length - 2 && sweep > silverStops[segment + 1].Stop)
                                segment++;
                            var start = silverStops[segment];
                            var end = silverStops[segment + 1];
                            // The minimum span prevents a division by zero if two stops share a
                            // position.
                            double span = Math.Max(0.000001, end.Stop - start.Stop);
                            double amount = Math.Clamp((sweep - start.Stop) / span, 0.0, 1.0);

                            byte r = (byte)Math.Round(start.Color.R + ((end.Color.R - start.Color.R) * amount));
                            byte g = (byte)Math.Round(start.Color.G + ((end.Color.G - start.Color.G) * amount));
                            byte b = (byte)Math.Round(start.Color.B + ((end.Color.B - start.Color.B) * amount));

                            // The BGRA buffer is not premultiplied: store straight RGB with the
                            // original alpha so antialiased edges retain their silver tones.
                            pixels[index] = b;
                            pixels[index + 1] = g;
                            pixels[index + 2] = r;
                            pixels[index + 3] = alpha;
                        }
                    }

                    // The edited pixels must be written back before UnlockBits, or the bitmap
                    // keeps its drawn colours.
                    Marshal.Copy(pixels, 0, bitmapData.Scan0, byteCount);
                }
                finally
                {
                    output.UnlockBits(bitmapData);
                }

                using var stream = new MemoryStream();
                // PNG keeps the alpha channel. The result is added beside the original image, not
                // in its place.
                output.Save(stream, ImageFormat.Png);
                payload["silverBase64"] = Convert.ToBase64String(stream.ToArray());
                payload["silverMimeType"] = "image/png";
            }
            catch (Exception ex)
            {
                Console.WriteLine("[AirlineLogo] Silver logo generation skipped: " + ex.Message);
            }
        }

        private static Bitmap RasterizeSvgAirlineLogo(byte[] svgBytes)
        {
            // The SVG is decoded as UTF-8 text and drawn at its own size. A null or empty bitmap
            // is disposed and turned into an exception, which the caller catches.
            Bitmap bitmap = SvgDocument.FromSvg<SvgDocument>(Encoding.UTF8.GetString(svgBytes)).Draw();
            if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0)
            {
                bitmap?.Dispose();
                throw new InvalidDataException("SVG airline logo could not be rasterised.");
            }
            return bitmap;
        }

        private static async Task HandleAirlineLogoRequestAsync(HttpListenerContext context)
        {
            // The code is trimmed and upper-cased before the check, so " ab1 " becomes AB1.
            string icao = (context.Request.QueryString["icao"] ?? "").Trim().ToUpperInvariant();
            // Exactly three ASCII letters or digits are required. Anything else gets 400 before
            // the cache or the network is touched.
            if (!Regex.IsMatch(icao, "^[A-Z0-9]{3}$"))
            {
                context.Response.StatusCode = 400;
                await WriteJsonResponse(context, new { success = false, found = false, error = "invalid_icao", detail = "icao must contain exactly three letters or numbers" });
                return;
            }

            // A fresh entry is served without any network call. Expired entries stay in the cache
            // as a fallback for failed lookups.
            if (_airlineLogoCache.TryGetValue(icao, out AirlineLogoCacheEntry? cached) && cached.ExpiresUtc > DateTime.UtcNow)
            {
                await WriteAirlineLogoResponseAsync(context, cached.ResponseBytes);
                return;
            }

            try
            {
                string upstreamUrl = "https://api.logos.example/get/airlineLogo.php?icao=" + Uri.EscapeDataString(icao);
                using HttpResponseMessage cloudResponse = await _airlineLogoHttpClient.GetAsync(upstreamUrl);
                // The body is read before the status check, so a non-success status throws even
                // when a body was returned.
                byte[] responseBytes = await cloudResponse.Content.ReadAsByteArrayAsync();
                if (!cloudResponse.IsSuccessStatusCode)
                    throw new HttpRequestException($"Airline logo API returned HTTP {(int)cloudResponse.StatusCode}.");
                JObject parsed;
                try { parsed = JObject.Parse(Encoding.UTF8.GetString(responseBytes)); }
                catch (Exception ex) { throw new InvalidDataException("Airline logo API returned invalid JSON.", ex); }
                // Upstream must report success as true. A success response with found false is
                // passed through unchanged and cached for the shorter missing duration.
                if (parsed["success"]?.Value<bool>() != true)
                    throw new InvalidDataException("Airline logo API reported an unsuccessful response.");
                bool found = parsed["found"]?.Value<bool>() == true;
                if (found)
                {
                    TryAddSilverAirlineLogo(parsed);
                    // Only found responses are re-serialised, compactly, and they include the
                    // silver fields when generation succeeded.
                    responseBytes = Encoding.UTF8.GetBytes(parsed.ToString(Newtonsoft.Json.Formatting.None));
                }

                // The latest result overwrites the code's entry. Nothing in this handler removes
                // entries.
                _airlineLogoCache[icao] = new AirlineLogoCacheEntry
                {
                    ResponseBytes = responseBytes,
                    ExpiresUtc = DateTime.UtcNow + (found ? AirlineLogoFoundCacheDuration : AirlineLogoMissingCacheDuration)
                };

                await WriteAirlineLogoResponseAsync(context, responseBytes);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Airline logo lookup failed for " + icao + ": " + ex.Message);

                // When a lookup fails, any cached entry, even an expired one, is served as is.
                // Only a code with no entry at all gets 502.
                if (_airlineLogoCache.TryGetValue(icao, out AirlineLogoCacheEntry? staleCached))
                {
                    await WriteAirlineLogoResponseAsync(context, staleCached.ResponseBytes);
                    return;
                }

                context.Response.StatusCode = 502;
                await WriteJsonResponse(context, new { success = false, found = false, icao, error = "airline_logo_service_unavailable" });
            }
        }

        // Reads the current privacy consent file on every call.
        private static bool AggregateUsageEnabled()
        {
            // A missing field, a non-true value or any read error all give false, so usage stays
            // off unless consent is stored as true.
            try { return ReadPrivacyConsentFile(Environment.ExpandEnvironmentVariables(PrivacyConsentFilePath))["aggregateUsage"]?.Value<bool>() == true; }
            catch { return false; }
        }

        // Accumulates per-bucket totals, capping each value and the number of buckets kept.
        private static void AddUsageTotal(string metric, string bucket, int amount = 1)
        {
            // Zero and negative amounts are ignored.
            if (amount <= 0)
                return;
            var key = (metric, bucket);
            // Existing keys grow up to 604800; for example, 604000 plus 1000 stores 604800. New
            // metric and bucket pairs are added only while fewer than 126 keys exist; after that,
            // new pairs are dropped while existing ones keep counting.
            if (UsageTotals.TryGetValue(key, out int value))
                UsageTotals[key] = Math.Min(604800, value + amount);
            else if (UsageTotals.Count < 24 * 5 + 6)
                UsageTotals.Add(key, amount);
        }

        // Adds the seconds spent in the current app since the last mark and restarts the mark.
        private static void RecordActiveUsageTime()
        {
            // Elapsed time is truncated to whole seconds, and the mark restarts at now, so 2.9
            // seconds adds 2 and the fraction is lost. With no current app, nothing is counted,
            // but the mark still moves forward.
            long now = Stopwatch.GetTimestamp();
            if (_usageApp is not null)
                AddUsageTotal("app_active_seconds", _usageApp,
                    (int)Stopwatch.GetElapsedTime(_usageAppSince, now).TotalSeconds);
            _usageAppSince = now;
        }

        // Drops locally buffered optional usage measurements.
        private static void ClearOptionalAppUsage()
        {
            // The totals, the current app and its mark are all reset under UsageLock, so no reader
            // sees a partly cleared state.
            lock (UsageLock)
            {
                UsageTotals.Clear();
                _usageApp = null;
                _usageAppSince = 0;
            }
        }

        // Marks usage collection as started unless shutdown has begun.
        private static void StartAggregateUsage()
        {
            // Once _usageClosing is set, starting is refused, so shutdown cannot be undone by a
            // late start.
            lock (UsageLock) if (!_usageClosing) _usageStarted = true;
        }
    }
}
