/*
 * What the simulator's frame-capture event may do. A captured frame is stored in the signed-in
 * account's Screenshots folder, so capture is allowed only once an account's storage is bound, and
 * frames are written in the screenshot library's own format: JPEG at the quality that
 * Program.SaveScreenshotJpeg uses for every screenshot.
 */
using System.Drawing.Imaging;

namespace ralveRio
{
    internal static class FeatureAccess
    {
        /// <summary>
        /// True when a captured frame has somewhere to go: a signed-in account's storage is bound.
        /// </summary>
        public static bool HasCallback() => UserDataStorage.IsBound;

        /// <summary>
        /// Image format of captured frames.
        /// </summary>
        public static ImageFormat ScreenshotFormat => ImageFormat.Jpeg;

        /// <summary>
        /// JPEG quality of captured frames (0–100).
        /// </summary>
        public static long ScreenshotJpgQuality => 95L;
    }
}
