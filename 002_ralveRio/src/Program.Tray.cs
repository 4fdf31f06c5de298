/*
 * The tray's and the desktop window's shared state: the tray menu and its items, the tray thread's
 * synchronisation context through which other threads post tray work, the window instance the GUI
 * thread publishes, and the toast identity. Also the tray-thread halves of the notifications (the
 * flight tracker's toast with its balloon fallback) and the icon's disposal, plus the window-title
 * helpers the screenshot capture uses to find the simulator's window, and the wait with which the
 * first window lets the tray thread finish building the tray.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// The AppUserModelID the process, its Start Menu shortcut and its toast notifier share, so
        /// Windows attributes the toasts to lanroNor.
        /// </summary>
        private const string LanroNorAppUserModelId = "lanroNor.Connector";

        /// <summary>
        /// The tray thread's message-loop context, captured when the tray starts; null until then.
        /// Tray controls belong to that thread, so other threads post their changes here.
        /// </summary>
        private static volatile SynchronizationContext? _traySync;

        /// <summary>
        /// The tray's context menu and the items whose state follows the GUI and the release
        /// stream. Created on the tray thread.
        /// </summary>
        private static ContextMenuStrip? trayContextMenu;
        private static ToolStripMenuItem? showGuiItem;
        private static ToolStripMenuItem? killGuiItem;
        private static ToolStripMenuItem? showConsoleItem;

        /// <summary>
        /// The open desktop window, published by the GUI thread; null before the first window and
        /// after KillGUI. A closed window stays here (disposed) until KillGUI or a new LaunchGUI
        /// replaces it, so readers check IsDisposed.
        /// </summary>
        internal static volatile EfbBrowserWindow? browserWindowInstance;

        /// <summary>
        /// The host-mode toast on screen, kept reachable so its activation handler can reopen the
        /// window; cleared when it is dismissed or fails.
        /// </summary>
        private static Windows.UI.Notifications.ToastNotification? _hostModeToast;

        /// <summary>
        /// Removes the tray icon: hidden first so the notification area drops it at once, then
        /// disposed and forgotten, together with its menu. Called on the tray thread (or directly
        /// before that thread exists).
        /// </summary>
        private static void DisposeTrayIcon()
        {
            NotifyIcon? icon = trayIcon;
            trayIcon = null;
            if (icon != null)
            {
                icon.Visible = false;
                icon.Icon = null;
                icon.Dispose();
            }

            ContextMenuStrip? menu = trayContextMenu;
            trayContextMenu = null;
            menu?.Dispose();
        }

        /// <summary>
        /// Shows a flight tracker notification: a Windows toast when possible, otherwise a balloon
        /// from the tray icon while it is visible. Failures are logged, not thrown.
        /// </summary>
        private static void ShowFlightTrackerNotificationOnTrayThread(string title, string message)
        {
            try
            {
                if (TryShowFlightTrackerWindowsToast(title, message))
                {
                    return;
                }

                NotifyIcon? icon = trayIcon;
                if (icon == null || !icon.Visible)
                {
                    return;
                }

                icon.BalloonTipTitle = title;
                icon.BalloonTipText = message;
                icon.BalloonTipIcon = ToolTipIcon.None;
                icon.ShowBalloonTip(5000);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Tray] Failed to show flight notification: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits, at most the given time, until the tray thread has built the tray and runs its
        /// message loop (a post to _traySync is then handled). Under Mono every new form measures
        /// text through one shared drawing context that two threads must not use at once, and the
        /// tray icon's hidden form is built on the tray thread just as the first window is built on
        /// the GUI thread, so the window waits for the tray first.
        /// </summary>
        internal static void WaitForTrayThreadReady(TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (_traySync == null && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }

            // Not disposed: a post handled after the timeout still sets it.
            var handled = new ManualResetEventSlim(false);
            try
            {
                _traySync?.Post(_ => handled.Set(), null);
                TimeSpan left = deadline - DateTime.UtcNow;
                handled.Wait(left > TimeSpan.Zero ? left : TimeSpan.Zero);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
            {
                // The tray thread has ended; nothing to wait for.
            }
        }

        /// <summary>
        /// The title bar text of a top-level window, or an empty string when it has none or cannot
        /// be read.
        /// </summary>
        private static string GetWindowTitle(IntPtr hWnd)
        {
            try
            {
                int length = GetWindowTextLength(hWnd);
                if (length <= 0)
                {
                    return "";
                }

                var text = new StringBuilder(length + 1);
                return GetWindowText(hWnd, text, text.Capacity) > 0 ? text.ToString() : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// True for the simulator's main window: its title starts with "Microsoft Flight
        /// Simulator" (2020 and 2024 alike, with or without the version suffix).
        /// </summary>
        private static bool IsMsfsWindowTitle(string title)
        {
            return !string.IsNullOrWhiteSpace(title) &&
                title.TrimStart().StartsWith("Microsoft Flight Simulator", StringComparison.OrdinalIgnoreCase);
        }
    }
}
