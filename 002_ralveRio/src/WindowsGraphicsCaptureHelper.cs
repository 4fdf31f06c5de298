/*
 * Captures one frame of a top-level window for the screenshot feature. The window's on-screen
 * rectangle is read with GetWindowRect and copied from the screen with GDI+ (Graphics.CopyFromScreen),
 * which is what .NET Framework WinForms offers; the mouse cursor is drawn on top when asked. The
 * window must be visible and not minimised, since only what is on screen can be copied. Callers get
 * null when there is nothing to capture and handle it as a failed capture.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ralveRio
{
    internal static class WindowsGraphicsCaptureHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// Copies the window's screen area into a new 24-bit bitmap on a pool thread, with the
        /// cursor drawn in when includeCursor is set and the cursor is over the window. Returns null
        /// for a zero handle, a minimised window or an empty rectangle. The caller owns (and
        /// disposes) the bitmap.
        /// </summary>
        public static Task<Bitmap?> CaptureWindowAsync(IntPtr hwnd, bool includeCursor)
        {
            return Task.Run(() =>
            {
                if (hwnd == IntPtr.Zero || IsIconic(hwnd) || !GetWindowRect(hwnd, out RECT rect))
                {
                    return null;
                }

                var bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
                if (bounds.Width <= 0 || bounds.Height <= 0)
                {
                    return null;
                }

                var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
                try
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);

                        if (includeCursor)
                        {
                            Point position = Cursor.Position;
                            Cursor cursor = Cursor.Current ?? Cursors.Default;
                            if (bounds.Contains(position))
                            {
                                Point hotSpot = cursor.HotSpot;
                                var target = new Rectangle(
                                    position.X - bounds.Left - hotSpot.X,
                                    position.Y - bounds.Top - hotSpot.Y,
                                    cursor.Size.Width,
                                    cursor.Size.Height);
                                cursor.Draw(graphics, target);
                            }
                        }
                    }
                    return bitmap;
                }
                catch
                {
                    bitmap.Dispose();
                    throw;
                }
            });
        }
    }
}
