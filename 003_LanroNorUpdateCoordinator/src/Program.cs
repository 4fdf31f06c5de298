/*
 * Runs one update cycle from arguments supplied by the launcher: it validates them, confirms the
 * launcher is the same process that started it by matching its start time, then sets a named event
 * so the launcher can exit. Once the launcher is gone and no installer holds the shared mutex, it
 * starts the installer elevated with silent switches and waits for it. A zero exit code and a
 * released installer mutex are both needed before the launcher is started again with the original
 * startup mode. Each step is appended to a log in the temp folder, and any exception ends in an
 * error dialog and exit code 1.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Windows.Forms;

namespace LanroNor.UpdateCoordinator;

internal static class Program
{
    /// <summary>
    /// The Local\ prefix scopes this mutex to the current session, so it only blocks a second
    /// coordinator within that session.
    /// </summary>
    private const string CoordinatorMutex = @"Local\lanroNor_UpdateCoordinator";
    /// <summary>
    /// This mutex is only opened here, never created; if it exists, an installer is treated as
    /// active.
    /// </summary>
    private const string InstallerMutex = @"Global\lanroNor_Installer_SingleInstance";
    private static readonly string LogFolder =
        Path.Combine(Path.GetTempPath(), "lanroNor", "updates");

    [STAThread]
    private static int Main(string[] args)
    {
        Mutex? mutex = null;

        try
        {
            // Expected order: parent process id, parent start time in UTC ticks, installer path,
            // relaunch path, startup mode, ready event name.
            if (args.Length != 6)
            {
                throw new ArgumentException("This helper must be started by the lanroNor launcher.");
            }

            var parentId = int.Parse(args[0], CultureInfo.InvariantCulture);
            var parentStartTicks = long.Parse(args[1], CultureInfo.InvariantCulture);
            var installer = RequireExe(args[2]);
            var relaunchTarget = RequireExe(args[3]);
            var startupMode = args[4];
            var readyEventName = args[5];

            // An empty mode means the app is relaunched without any extra startup switch.
            if (startupMode is not ("" or "--lanronor-windows-startup-host" or "--lanronor-windows-startup-windowed"))
            {
                throw new ArgumentException("Invalid startup mode.");
            }

            if (!readyEventName.StartsWith(@"Local\lanroNor_UpdateReady_", StringComparison.Ordinal))
            {
                throw new ArgumentException("Invalid launcher handshake.");
            }

            // createdNew is false when another process already has a mutex with this name; the
            // mutex is never waited on, so its existence alone acts as the lock.
            mutex = new Mutex(false, CoordinatorMutex, out var createdNew);
            if (!createdNew)
            {
                throw new InvalidOperationException(
                    "Another update is already being coordinated.");
            }

            using var parent = Process.GetProcessById(parentId);
            // Comparing start times rejects a different process that was given the same id after
            // the launcher exited.
            if (parent.StartTime.ToUniversalTime().Ticks != parentStartTicks)
            {
                throw new InvalidOperationException(
                    "The original launcher could not be identified.");
            }

            // Retain a handle before/while signaling the launcher.
            _ = parent.Handle;
            // OpenExisting throws if the launcher did not create this event, so a missing
            // handshake ends in the failure dialog.
            using var ready = EventWaitHandle.OpenExisting(readyEventName);
            using var identity = WindowsIdentity.GetCurrent();
            Log($"Coordinator started; pid={Environment.ProcessId}; user={identity.Name}; " +
                $"elevated={new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)}");
            // Setting the event tells the launcher it may exit, and the 60 second wait below
            // starts only after that.
            ready.Set();

            if (!parent.WaitForExit(60_000))
            {
                throw new InvalidOperationException(
                    "The original launcher did not exit; installation was not started.");
            }

            if (InstallerIsRunning())
            {
                throw new InvalidOperationException("Another installer is running.");
            }

            // The runas verb with shell execute requests elevation; if the user declines the
            // prompt, Process.Start throws and the failure path runs.
            var setup = new ProcessStartInfo(installer)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(installer)!,
            };
            // The log switch places the installer's own log in the same folder as the coordinator
            // log.
            foreach (var setupArgument in new[]
            {
                "/VERYSILENT",
                "/SUPPRESSMSGBOXES",
                "/NORESTART",
                "/CLOSEAPPLICATIONS",
                "/NORESTARTAPPLICATIONS",
                "/LOG=" + Path.Combine(LogFolder, "lanroNor_Update.log"),
            })
            {
                setup.ArgumentList.Add(setupArgument);
            }

            Log("Starting elevated installer.");
            using var process = Process.Start(setup)
                ?? throw new InvalidOperationException("Unable to start the installer.");
            // There is no timeout here, because the installer's exit code decides whether a
            // relaunch happens at all.
            process.WaitForExit();
            Log($"Installer exited; code={process.ExitCode}");
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"The installer did not complete successfully (exit code {process.ExitCode}).");
            }

            // A shared installation lock can remain for a moment after the process ends.
            var lockWait = Stopwatch.StartNew();
            // Polls every 250 ms for up to two minutes until the installer mutex can no longer be
            // opened.
            while (InstallerIsRunning())
            {
                if (lockWait.Elapsed > TimeSpan.FromMinutes(2))
                {
                    throw new TimeoutException(
                        "The installer has not released its installation lock.");
                }

                Thread.Sleep(250);
            }

            // The target is checked again because the installer may have replaced or removed it.
            RequireExe(relaunchTarget);
            // With shell execute off, the child starts directly with this process's own token, so
            // it does not inherit the installer's elevation.
            var child = new ProcessStartInfo(relaunchTarget)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(relaunchTarget)!,
            };
            child.ArgumentList.Add("--lanronor-after-update");
            if (startupMode.Length > 0)
            {
                child.ArgumentList.Add(startupMode);
            }

            // The mutex is released before relaunch so the restarted app can start a new
            // coordinator without being refused.
            mutex.Dispose();
            mutex = null;
            Log("Starting updated launcher from the original context, outside Setup's process tree.");
            using var restarted = Process.Start(child)
                ?? throw new InvalidOperationException("Unable to restart the launcher.");
            // The restarted process is not waited for; disposing it only releases the handle.
            return 0;
        }
        catch (Exception ex)
        {
            Log("Update/relaunch failed: " + ex);
            MessageBox.Show(
                "lanroNor could not complete the update or automatic restart.\r\n\r\n" +
                ex.Message +
                "\r\n\r\nIf the update completed, open lanroNor from its shortcut.",
                "lanroNor Update",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
        finally
        {
            // This covers every failure path; after a successful release the variable is null and
            // nothing happens.
            mutex?.Dispose();
        }
    }

    /// <summary>
    /// Accepts only an absolute path ending in .exe that exists, then returns it normalised, so
    /// C:\App\..\App\x.exe becomes C:\App\x.exe.
    /// </summary>
    private static string RequireExe(string path)
    {
        if (!Path.IsPathFullyQualified(path) ||
            !Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(path))
        {
            throw new FileNotFoundException(
                "A required update executable could not be found.",
                path);
        }

        return Path.GetFullPath(path);
    }

    private static bool InstallerIsRunning()
    {
        try
        {
            // A mutex that exists but cannot be opened also counts as running, as the catch below
            // shows.
            if (!Mutex.TryOpenExisting(InstallerMutex, out var mutex))
            {
                return false;
            }

            mutex.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // The current installer runs elevated and uses a protected DACL.
            return true;
        }
    }

    /// <summary>
    /// Any failure while writing the log is swallowed, so logging can never stop an update or its
    /// error dialog.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(LogFolder);
            File.AppendAllText(
                Path.Combine(LogFolder, "lanroNor_UpdateCoordinator.log"),
                $"[{DateTime.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
