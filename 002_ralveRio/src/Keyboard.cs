/*
 * Reads the physical keyboard for the hot keys of the SimConnect message loop, which has no window
 * of its own to receive key events: GetAsyncKeyState reports a key's state system-wide.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ralveRio
{
    internal static class Keyboard
    {
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// True while the key is held down (the high bit of GetAsyncKeyState).
        /// </summary>
        public static bool IsKeyDown(Keys key) => (GetAsyncKeyState((int)(key & Keys.KeyCode)) & 0x8000) != 0;
    }
}
