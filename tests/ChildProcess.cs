/*
 * Starts the built programs (and the X tools the dialog test needs) as separate processes, the way
 * a user or a host starts them, with a bounded wait so no test can hang.
 */
using System.Diagnostics;

namespace BackEnd.Tests
{
    internal static class ChildProcess
    {
        /// <summary>The folder the tests and the programs they start are built into.</summary>
        public static string BinDir => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Starts a program with redirected standard streams and the given environment additions.</summary>
        public static Process Start(string file, string arguments, params (string Name, string Value)[] environment)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var (name, value) in environment)
                info.EnvironmentVariables[name] = value;
            try
            {
                return Process.Start(info);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                throw new InvalidOperationException($"cannot start '{file}' ({ex.Message}); is it installed?", ex);
            }
        }

        /// <summary>Waits for the process to end, killing it and failing after the timeout.</summary>
        public static void WaitOrKill(Process process, TimeSpan timeout, string what)
        {
            if (process.WaitForExit((int)timeout.TotalMilliseconds)) return;
            Kill(process);
            throw new TimeoutException($"{what} did not end within {timeout.TotalSeconds} s");
        }

        /// <summary>Ends the process if it still runs.</summary>
        public static void Kill(Process process)
        {
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
        }
    }
}
