/*
 * Frame captures asked for by the simulator. When the in-sim side fires the frame-capture event,
 * the telemetry loop captures the simulator window through the connector's screenshot path (which
 * saves the JPEG, its metadata and the sharing in one go) under a callback id; the id is built from
 * the flight the screenshots belong to when no earlier request named one.
 */
using System;
using System.Drawing.Imaging;
using System.Threading.Tasks;

namespace ralveRio
{
    internal partial class Program
    {
        internal static class ScreenshotService
        {
            /// <summary>The flight id screenshots are filed under now; "none" when there is no valid current flight.</summary>
            internal static string ActiveFlightScreenshotSessionId
            {
                get
                {
                    string flightId = GetCurrentScreenshotFlightId();
                    return string.IsNullOrWhiteSpace(flightId) ? "none" : flightId;
                }
            }

            /// <summary>
            /// Captures the simulator window for the event source and callback id. The screenshot
            /// path saves a JPEG at quality 95; a request for another format or quality is logged
            /// as not honoured, since that path has only the one encoding.
            /// </summary>
            internal static async Task CaptureNativeFrameAsync(string source, string callbackId, ImageFormat imageFormat, long jpgQuality)
            {
                if (!ImageFormat.Jpeg.Equals(imageFormat) || jpgQuality != 95L)
                {
                    Console.WriteLine($"[FrameCapture] {source}: format {imageFormat} at quality {jpgQuality} was asked for; the capture is saved as JPEG at quality 95.");
                }

                string path = await CaptureMSFSWindowViaWindowsGraphicsCapture();
                Console.WriteLine(path == null
                    ? $"[FrameCapture] {source}: no frame captured for callbackId={callbackId}."
                    : $"[FrameCapture] {source}: captured {path} for callbackId={callbackId}.");
            }
        }
    }
}
