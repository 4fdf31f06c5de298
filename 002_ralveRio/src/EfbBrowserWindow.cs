/*
 * The desktop window of the connector: a WinForms form that hosts the tablet front end in a
 * WebView2 control pointed at the connector's own local server. Program.LaunchGUI creates it on its
 * STA GUI thread (under the name BrowserWindow) and keeps it in Program.browserWindowInstance;
 * startup code on other threads reports progress through UpdateLoadingLabel, which the loading
 * panel over the web view shows until the front end has loaded. The HTTP handlers borrow the
 * window to open native pickers (SelectMsfsPathAsync, SelectUploadFileAsync), and a new screenshot
 * is announced to the page through NotifyScreenshotCapturedAsync. When the WebView2 runtime cannot
 * start, the window stays open, the loading panel says why, and the rest of the program carries on.
 */
global using BrowserWindow = ralveRio.EfbBrowserWindow;

using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace ralveRio
{
    internal sealed class EfbBrowserWindow : Form
    {
        /// <summary>
        /// The loading panel: a status line the startup steps write to, and a detail line that
        /// keeps a WebView2 start-up failure visible while later status lines arrive.
        /// </summary>
        private readonly Panel _loadingPanel;
        private readonly Label _loadingLabel;
        private readonly Label _loadingDetailLabel;

        /// <summary>
        /// Null when the control itself could not be created.
        /// </summary>
        private readonly WebView2 _webView;

        /// <summary>
        /// Set once the front end has loaded; from then on status lines no longer raise the panel.
        /// </summary>
        private bool _frontEndLoaded;

        /// <summary>
        /// The front end is served by the connector's own server, which may start after the window;
        /// a failed navigation is retried at this interval while the window is open.
        /// </summary>
        private static readonly TimeSpan NavigationRetryDelay = TimeSpan.FromSeconds(1);

        /// <summary>
        /// The first window is built once the tray is (see Program.WaitForTrayThreadReady); the
        /// wait is bounded, so a tray that never comes up delays the window by a few seconds only.
        /// </summary>
        static EfbBrowserWindow()
        {
            Program.WaitForTrayThreadReady(TimeSpan.FromSeconds(5));
        }

        public EfbBrowserWindow()
        {
            Text = Program.WindowsStartupRegistryValueName;
            ClientSize = new Size(1280, 800);
            MinimumSize = new Size(800, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(23, 26, 33);

            string iconPath = Path.Combine(AppContext.BaseDirectory, "favicon.ico");
            try
            {
                if (File.Exists(iconPath))
                {
                    Icon = new Icon(iconPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[GUI] Failed to load window icon: " + ex.Message);
            }

            _loadingLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new Font(FontFamily.GenericSansSerif, 14f, FontStyle.Bold),
                Text = "STARTING LANRONOR"
            };
            _loadingDetailLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 80,
                TextAlign = ContentAlignment.TopCenter,
                ForeColor = Color.FromArgb(255, 170, 120),
                Font = new Font(FontFamily.GenericSansSerif, 10f),
                Visible = false
            };
            _loadingPanel = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };
            _loadingPanel.Controls.Add(_loadingLabel);
            _loadingPanel.Controls.Add(_loadingDetailLabel);
            Controls.Add(_loadingPanel);

            try
            {
                _webView = new WebView2 { Dock = DockStyle.Fill, Visible = false };
                Controls.Add(_webView);
            }
            catch (Exception ex)
            {
                _webView = null;
                ReportWebViewFailure(ex);
            }

            Shown += async (s, e) => await InitialiseWebViewAsync();
        }

        /// <summary>
        /// Shows a startup status line on the loading panel. Safe from any thread; a call while the
        /// window is closing or already closed does nothing.
        /// </summary>
        public void UpdateLoadingLabel(string text)
        {
            RunOnWindowThread(() =>
            {
                _loadingLabel.Text = text ?? "";
                if (!_frontEndLoaded)
                {
                    _loadingPanel.BringToFront();
                }
            });
        }

        /// <summary>
        /// Opens a native picker for one of the front end's path settings and returns the chosen
        /// path, or null when cancelled. The setting key decides what is picked, as the path check
        /// does: a key naming an exe picks an .exe, one naming usercfg or opt picks the .opt file,
        /// any other picks a folder. The dialog starts at currentPath when it exists.
        /// </summary>
        public Task<string?> SelectMsfsPathAsync(string currentPath, string simKey, string pathKey)
        {
            string key = (pathKey ?? "").Trim().ToLowerInvariant();
            bool expectsExecutable = key == "launch.exepath" || key.Contains("exe");
            bool expectsOptionsFile = key.Contains("usercfg") || key.Contains("opt");
            string start = "";
            try
            {
                start = Environment.ExpandEnvironmentVariables((currentPath ?? "").Trim().Trim('"'));
            }
            catch
            {
            }
            string simLabel = string.IsNullOrWhiteSpace(simKey) ? "" : simKey.Trim() + " ";

            return ShowDialogOnWindowThreadAsync(() =>
            {
                if (expectsExecutable || expectsOptionsFile)
                {
                    using var dialog = new OpenFileDialog
                    {
                        Title = expectsExecutable ? "Select the " + simLabel + "executable" : "Select the " + simLabel + "UserCfg.opt file",
                        Filter = expectsExecutable ? "Programs|*.exe" : "Options files|*.opt",
                        CheckFileExists = true,
                        RestoreDirectory = true
                    };
                    if (File.Exists(start))
                    {
                        dialog.InitialDirectory = Path.GetDirectoryName(start);
                        dialog.FileName = Path.GetFileName(start);
                    }
                    else if (Directory.Exists(start))
                    {
                        dialog.InitialDirectory = start;
                    }
                    return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
                }

                using var folderDialog = new FolderBrowserDialog
                {
                    Description = "Select the " + simLabel + "folder",
                    ShowNewFolderButton = true
                };
                if (Directory.Exists(start))
                {
                    folderDialog.SelectedPath = start;
                }
                return folderDialog.ShowDialog(this) == DialogResult.OK ? folderDialog.SelectedPath : null;
            });
        }

        /// <summary>
        /// Opens a native file dialog with the given title and filter and returns the chosen file,
        /// or null when cancelled.
        /// </summary>
        public Task<string?> SelectUploadFileAsync(string title, string filter)
        {
            return ShowDialogOnWindowThreadAsync(() =>
            {
                using var dialog = new OpenFileDialog
                {
                    Title = title ?? "",
                    Filter = filter ?? "",
                    CheckFileExists = true,
                    Multiselect = false,
                    RestoreDirectory = true
                };
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            });
        }

        /// <summary>
        /// Tells the loaded front end that a screenshot was saved, with the id the screenshot
        /// routes use (the file name without extension). Nothing is sent while the front end is not
        /// loaded.
        /// </summary>
        public Task NotifyScreenshotCapturedAsync(string filePath)
        {
            var sent = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool queued = RunOnWindowThread(() =>
            {
                try
                {
                    CoreWebView2 core = _frontEndLoaded ? _webView?.CoreWebView2 : null;
                    if (core != null && !string.IsNullOrWhiteSpace(filePath))
                    {
                        core.PostWebMessageAsJson(JsonConvert.SerializeObject(new
                        {
                            type = "screenshotCaptured",
                            id = Path.GetFileNameWithoutExtension(filePath),
                            fileName = Path.GetFileName(filePath)
                        }));
                    }
                    sent.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[GUI] Screenshot notification failed: " + ex.Message);
                    sent.TrySetResult(false);
                }
            });
            if (!queued)
            {
                sent.TrySetResult(false);
            }
            return sent.Task;
        }

        /// <summary>
        /// Starts the WebView2 runtime with its profile under the local application data folder and
        /// loads the front end. A runtime that cannot start is reported on the loading panel and in
        /// the log; the window stays open.
        /// </summary>
        private async Task InitialiseWebViewAsync()
        {
            if (_webView == null)
            {
                return;
            }

            try
            {
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "lanroNor",
                    "WebView2");
                Directory.CreateDirectory(userDataFolder);
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                await _webView.EnsureCoreWebView2Async(environment);
                if (IsDisposed)
                {
                    return;
                }

                _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                _webView.CoreWebView2.Navigate(Program.ConnectorLocalOrigin + "/");
            }
            catch (Exception ex)
            {
                ReportWebViewFailure(ex);
            }
        }

        /// <summary>
        /// A loaded front end replaces the loading panel. A failed load, as while the connector's
        /// server is still starting, is retried after a short pause.
        /// </summary>
        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                _frontEndLoaded = true;
                _webView.Visible = true;
                _webView.BringToFront();
                _loadingPanel.Visible = false;
                return;
            }

            await Task.Delay(NavigationRetryDelay);
            if (!IsDisposed && _webView?.CoreWebView2 != null && !_frontEndLoaded)
            {
                try
                {
                    _webView.CoreWebView2.Navigate(Program.ConnectorLocalOrigin + "/");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[GUI] Front end navigation failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Logs why the web view is unavailable and keeps the reason on the loading panel.
        /// </summary>
        private void ReportWebViewFailure(Exception ex)
        {
            string message = "The WebView2 runtime could not be started, so the lanroNor front end cannot be shown in this window. " +
                "lanroNor keeps running; open " + Program.ConnectorLocalOrigin + " in a browser or on a tablet instead.";
            Console.WriteLine("[GUI] " + message + " (" + ex.GetType().Name + ": " + ex.Message + ")");
            Log.Error("[GUI] WebView2 unavailable: " + ex);
            RunOnWindowThread(() =>
            {
                _loadingDetailLabel.Text = message;
                _loadingDetailLabel.Visible = true;
                _loadingPanel.Visible = true;
                _loadingPanel.BringToFront();
            });
        }

        /// <summary>
        /// Runs the action on the window's thread: directly when already there, otherwise queued
        /// with BeginInvoke. Returns false when the window is gone and nothing was queued.
        /// </summary>
        private bool RunOnWindowThread(Action action)
        {
            try
            {
                if (IsDisposed || Disposing)
                {
                    return false;
                }
                if (InvokeRequired)
                {
                    if (!IsHandleCreated)
                    {
                        return false;
                    }
                    BeginInvoke(action);
                }
                else
                {
                    action();
                }
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                // The handle was destroyed between the checks and the call.
                return false;
            }
        }

        /// <summary>
        /// Shows a modal dialog owned by this window on its thread and completes with the dialog's
        /// result. The window is brought forward first so the dialog is not hidden behind other
        /// programs. Fails when the window is gone.
        /// </summary>
        private Task<string?> ShowDialogOnWindowThreadAsync(Func<string?> showDialog)
        {
            var result = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool queued = RunOnWindowThread(() =>
            {
                try
                {
                    if (WindowState == FormWindowState.Minimized)
                    {
                        WindowState = FormWindowState.Normal;
                    }
                    if (!Visible)
                    {
                        Show();
                    }
                    Activate();
                    result.TrySetResult(showDialog());
                }
                catch (Exception ex)
                {
                    result.TrySetException(ex);
                }
            });
            if (!queued)
            {
                result.TrySetException(new ObjectDisposedException(nameof(EfbBrowserWindow), "The lanroNor window is not available."));
            }
            return result.Task;
        }
    }
}
