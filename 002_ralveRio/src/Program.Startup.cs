/*
 * The start-up steps Main runs before the tray and the server: the context line at the top of the
 * log, the wait for the previous copy during a restart, the single-instance mutex, the machine
 * identity that the account service ties this install to (and the check of the identity it hands
 * back), the installation of the vPilot bridge plug-in into vPilot, and the process-exit handler.
 * Also the names start-up shares with the launcher and Windows: the start-with-Windows Run key, its
 * value name (which also names the AppData folder) and the launch arguments, the release stream
 * resolved for this install, the start-up pipeline other parts wait on, and the last position the
 * simulator reported.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace ralveRio
{
    internal partial class Program
    {
        /// <summary>
        /// Names the mutex that keeps a second copy from starting; Local\ scopes it to the user's
        /// session, like the update coordinator's.
        /// </summary>
        private const string SingleInstanceMutexName = @"Local\lanroNor_SingleInstance";

        /// <summary>
        /// Held (owned) for the whole run once Main has created it; null in a second copy.
        /// </summary>
        private static Mutex? _singleInstanceMutex;

        /// <summary>
        /// The per-user Run key, and the value under it that starts lanroNor with Windows. The value
        /// name also names the AppData folder of the settings and the tray text.
        /// </summary>
        internal const string WindowsStartupRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        internal const string WindowsStartupRegistryValueName = "lanroNor";

        /// <summary>
        /// The arguments the Run entry passes through the launcher: start in host mode (tray only)
        /// or with the window. The update coordinator relaunches with the same two.
        /// </summary>
        internal const string WindowsStartupHostArgument = "--lanronor-windows-startup-host";
        internal const string WindowsStartupWindowedArgument = "--lanronor-windows-startup-windowed";

        /// <summary>
        /// The argument the launcher (and RestartApplication) starts lanroNor with; a start without
        /// it is refused by EnforceLauncherStartupGuard.
        /// </summary>
        private const string LauncherLaunchArgument = "--lanronor-launched-by-launcher";

        /// <summary>
        /// Given by RestartApplication as "--lanronor-restart-wait=&lt;pid&gt;": the copy being
        /// replaced, which the new copy waits for before taking the single-instance mutex.
        /// </summary>
        private const string RestartWaitArgumentPrefix = "--lanronor-restart-wait=";

        /// <summary>
        /// How long a restarted copy waits for the previous one: its shutdown watchdog ends it after
        /// 30 seconds, so a little more than that.
        /// </summary>
        private static readonly TimeSpan PreviousInstanceExitTimeout = TimeSpan.FromSeconds(40);

        /// <summary>
        /// The account's release stream once GetAppStreamAsync has resolved it ("public", "beta",
        /// "alpha" or "dev"); null before. Read with Volatile.Read.
        /// </summary>
        private static string? _resolvedAppStream;

        /// <summary>
        /// The start-up pipeline: Main moves it on as start-up proceeds, and parts that must not act
        /// before a phase wait on it.
        /// </summary>
        internal static readonly AppStartupPipeline StartupPipeline = new AppStartupPipeline();

        /// <summary>
        /// The last plausible position the simulator reported; null until the first one. Both are
        /// written and read under _lastKnownSimPositionLock.
        /// </summary>
        private static double? _lastKnownSimLatitude;
        private static double? _lastKnownSimLongitude;

        /// <summary>
        /// The vPilot bridge plug-in as the installer places it beside lanroNor.exe, and vPilot's
        /// per-user install folder (where its Launchpad entry finds vPilot.exe), whose Plugins
        /// folder vPilot loads plug-ins from.
        /// </summary>
        private const string VPilotBridgePluginFileName = "lanroNor.VPilotBridge.dll";
        private static string VPilotInstallFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "vPilot");

        /// <summary>
        /// Writes what a support log needs to place this run: version, executable, runtime, system,
        /// user, culture and time zone, one line each through the given writer.
        /// </summary>
        private static void LogStartupContext(Action<string> write)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string fileVersion = "";
                try
                {
                    fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion ?? "";
                }
                catch
                {
                }

                write($"[Startup] lanroNor version={assembly.GetName().Version}, fileVersion='{fileVersion}', pid={Environment.ProcessId}, exe='{Environment.ProcessPath}'.");
                write($"[Startup] baseDirectory='{AppContext.BaseDirectory}', currentDirectory='{Environment.CurrentDirectory}'.");
                write($"[Startup] os='{Environment.OSVersion}', 64bitOs={Environment.Is64BitOperatingSystem}, 64bitProcess={Environment.Is64BitProcess}, clr={Environment.Version}, processors={Environment.ProcessorCount}.");
                write($"[Startup] user='{Environment.UserDomainName}\\{Environment.UserName}', machine='{Environment.MachineName}', interactive={Environment.UserInteractive}.");
                write($"[Startup] culture='{CultureInfo.CurrentCulture.Name}', uiCulture='{CultureInfo.CurrentUICulture.Name}', timeZone='{TimeZoneInfo.Local.Id}', utcNow={DateTime.UtcNow:o}.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Startup] Unable to log the start-up context: " + ex.Message);
            }
        }

        /// <summary>
        /// During a restart the new copy is started before the old one has exited. When the
        /// arguments name the previous copy, this waits for it to exit (it still holds the
        /// single-instance mutex). Returns false when it is still running after the timeout, so
        /// this copy gives way quietly; true in every other case.
        /// </summary>
        private static bool WaitForPreviousInstanceBeforeRestart(string[] args)
        {
            string? argument = args?.Select(arg => arg?.Trim())
                .FirstOrDefault(arg => arg != null && arg.StartsWith(RestartWaitArgumentPrefix, StringComparison.OrdinalIgnoreCase));
            if (argument == null)
            {
                return true;
            }

            if (!int.TryParse(argument.Substring(RestartWaitArgumentPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int previousPid) ||
                previousPid == Environment.ProcessId)
            {
                return true;
            }

            Process? previous = null;
            try
            {
                try
                {
                    previous = Process.GetProcessById(previousPid);
                }
                catch (ArgumentException)
                {
                    // Already gone.
                    return true;
                }

                // A recycled id that now belongs to another program is not waited for. Mono names
                // another Mono process after the runtime but itself after the assembly, so the
                // executables are compared as well.
                string currentName;
                string currentExecutable;
                using (Process current = Process.GetCurrentProcess())
                {
                    currentName = current.ProcessName;
                    currentExecutable = current.MainModule?.FileName ?? "";
                }
                if (!string.Equals(previous.ProcessName, currentName, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(previous.MainModule?.FileName, currentExecutable, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                Console.WriteLine($"Waiting for the previous lanroNor (pid {previousPid}) to exit before restarting...");
                // Polled: Mono's WaitForExit returns at once for a process this one did not start.
                DateTime deadline = DateTime.UtcNow + PreviousInstanceExitTimeout;
                while (!previous.HasExited && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(250);
                }
                if (previous.HasExited)
                {
                    Log.WriteLog($"[Startup] Previous instance {previousPid} exited; restart continues.");
                    return true;
                }

                Log.WriteLog($"[Startup] Previous instance {previousPid} is still running after {PreviousInstanceExitTimeout.TotalSeconds:F0} s; this restart gives way.");
                return false;
            }
            catch (Exception ex)
            {
                // Nothing more can be learnt about the previous copy; the mutex decides.
                Console.WriteLine("[Startup] Unable to wait for the previous instance: " + ex.Message);
                return true;
            }
            finally
            {
                previous?.Dispose();
            }
        }

        /// <summary>
        /// The machine identity sent to the account service as macEnt: the lowercase hex SHA-256 of
        /// the Windows installation's MachineGuid together with the computer name, so the raw
        /// identifiers never leave the machine. Where Windows has no MachineGuid, a random install
        /// id kept for the user (ReadOrCreateInstallIdentity) stands in for it, so the value stays
        /// the same from run to run.
        /// </summary>
        private static string GetMachineEntropy()
        {
            string machineGuid = ReadWindowsMachineGuid();
            if (string.IsNullOrWhiteSpace(machineGuid))
            {
                machineGuid = ReadOrCreateInstallIdentity();
            }

            byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(
                "lanroNor|" + machineGuid.Trim().ToLowerInvariant() + "|" + Environment.MachineName.ToUpperInvariant()));
            return Convert.ToHexString(digest).ToLowerInvariant();
        }

        /// <summary>
        /// HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid from the 64-bit view; empty when absent or
        /// unreadable.
        /// </summary>
        private static string ReadWindowsMachineGuid()
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The random install id under HKCU\Software\lanroNor, created on first use. Where the
        /// registry cannot be written, the id is kept in install-identity.txt in the local
        /// lanroNor folder instead; where neither can be, the user and computer names stand in.
        /// </summary>
        private static string ReadOrCreateInstallIdentity()
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\" + WindowsStartupRegistryValueName, true);
                string existing = key.GetValue("InstallIdentity")?.ToString() ?? "";
                if (Guid.TryParse(existing, out Guid parsed))
                {
                    return parsed.ToString("D");
                }

                string created = Guid.NewGuid().ToString("D");
                key.SetValue("InstallIdentity", created, RegistryValueKind.String);
                return created;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Startup] Install identity unavailable in the registry: " + ex.Message);
            }

            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), WindowsStartupRegistryValueName);
                string path = Path.Combine(folder, "install-identity.txt");
                if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out Guid stored))
                {
                    return stored.ToString("D");
                }

                Directory.CreateDirectory(folder);
                string created = Guid.NewGuid().ToString("D");
                File.WriteAllText(path, created);
                return created;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Startup] Install identity unavailable on disk: " + ex.Message);
                return Environment.UserDomainName + "\\" + Environment.UserName;
            }
        }

        /// <summary>
        /// Checks the device identity the validation service returned with a valid token: it must
        /// be this machine's identity, compared in constant time. A blank value, or no identity of
        /// our own yet, is a mismatch.
        /// </summary>
        private static bool AcceptValidatedDeviceIdentity(string macRet)
        {
            lock (DeviceIdentityGate)
            {
                string own = MachineEntropy ?? "";
                string returned = (macRet ?? "").Trim();
                if (own.Length == 0 || returned.Length == 0)
                {
                    return false;
                }

                byte[] expected = Encoding.UTF8.GetBytes(own.ToLowerInvariant());
                byte[] actual = Encoding.UTF8.GetBytes(returned.ToLowerInvariant());
                return expected.Length == actual.Length && CryptographicOperations.FixedTimeEquals(expected, actual);
            }
        }

        /// <summary>
        /// Puts the vPilot bridge plug-in into vPilot's Plugins folder when vPilot is installed for
        /// this user, so vPilot posts its network events to the connector. An up-to-date copy is
        /// left alone; a different one is replaced. While vPilot runs it holds the old copy open,
        /// and the copy is then retried on the next start. Every failure is logged only.
        /// </summary>
        private static void InstallVPilotBridgePluginIfAvailable()
        {
            try
            {
                string source = Path.Combine(AppContext.BaseDirectory, VPilotBridgePluginFileName);
                if (!File.Exists(source))
                {
                    Console.WriteLine("[vPilot] Bridge plug-in not shipped beside lanroNor; nothing to install.");
                    return;
                }

                string vPilotFolder = VPilotInstallFolder;
                if (!File.Exists(Path.Combine(vPilotFolder, "vPilot.exe")) && !Directory.Exists(Path.Combine(vPilotFolder, "Plugins")))
                {
                    Console.WriteLine("[vPilot] vPilot is not installed for this user; bridge plug-in not installed.");
                    return;
                }

                string pluginsFolder = Path.Combine(vPilotFolder, "Plugins");
                Directory.CreateDirectory(pluginsFolder);
                string target = Path.Combine(pluginsFolder, VPilotBridgePluginFileName);

                byte[] sourceBytes = File.ReadAllBytes(source);
                if (File.Exists(target) &&
                    SHA256.HashData(File.ReadAllBytes(target)).SequenceEqual(SHA256.HashData(sourceBytes)))
                {
                    Console.WriteLine("[vPilot] Bridge plug-in is up to date: " + target);
                    return;
                }

                // Written beside the target first, so vPilot never finds a half-written plug-in.
                string staging = target + ".new";
                File.WriteAllBytes(staging, sourceBytes);
                if (File.Exists(target))
                {
                    File.Replace(staging, target, null);
                }
                else
                {
                    File.Move(staging, target);
                }

                Console.WriteLine("[vPilot] Bridge plug-in installed: " + target);
                Log.WriteLog("[vPilot] Bridge plug-in installed: " + target);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[vPilot] Unable to install the bridge plug-in: " + ex.Message);
                Log.WriteLog("[vPilot] Unable to install the bridge plug-in: " + ex);
            }
        }

        /// <summary>
        /// Runs as the process exits by any route: keeps the current flight, clears the stored
        /// access code when SafeShutdown (or the default) asked for it and no refresh token is kept,
        /// and lets go of the single-instance mutex. Each step has its own try, since the process is
        /// ending whatever happens.
        /// </summary>
        private static void OnProcessExit(object? sender, EventArgs e)
        {
            try
            {
                FlightTracker.FlushCurrentFlightForShutdown();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Flight save on process exit failed: " + ex.Message);
            }

            try
            {
                if (_clearAccessCodeOnProcessExit)
                {
                    ClearAccessCodeOnShutdownIfNoRefreshToken();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Access code cleanup on process exit failed: " + ex.Message);
            }

            try
            {
                Mutex? mutex = Interlocked.Exchange(ref _singleInstanceMutex, null);
                mutex?.Dispose();
            }
            catch
            {
            }
        }
    }
}
