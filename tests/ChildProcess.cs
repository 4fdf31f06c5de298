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

        /// <summary>
        /// Hands each line the process writes to its output and error streams to the handlers, read
        /// on threads of their own: Mono's asynchronous reads (BeginOutputReadLine) each hold a
        /// thread-pool thread while the program runs, and the in-process connector needs the pool.
        /// </summary>
        public static void ReadLines(Process process, Action<string> output, Action<string> error)
        {
            foreach (var (reader, handler) in new[] { (process.StandardOutput, output), (process.StandardError, error) })
            {
                new Thread(() =>
                {
                    for (string line; (line = reader.ReadLine()) != null;) handler(line);
                }) { IsBackground = true }.Start();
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
