/*
 * Part of the stand-ins for Couatl (GSX's engine), its boot supervisor and the simulator's process:
 * runs the program under its own process name. The connector looks for those programs by process
 * name (Process.GetProcessesByName, Process.GetProcesses). Windows names a process after its exe,
 * but Mono names another program's process after the executable file it runs, which for
 * "mono X.exe" is the runtime ("mono-sgen"). So under Mono the program starts again in the same
 * process (execv keeps its id) through a copy of the runtime named after the program's assembly,
 * kept beside the exe.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Couatl
{
    internal static class ProcessName
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int execv(string path, string[] argv);

        /// <summary>
        /// Returns when the process already carries the assembly's name (always on Windows);
        /// otherwise replaces the process with the same program run by the renamed runtime copy
        /// and the same arguments, and returns only when that fails.
        /// </summary>
        public static void Adopt(string[] args)
        {
            Assembly program = Assembly.GetEntryAssembly();
            string name = program.GetName().Name;
            string runtime = Process.GetCurrentProcess().MainModule.FileName;
            if (Type.GetType("Mono.Runtime") == null || string.Equals(Path.GetFileName(runtime), name, StringComparison.Ordinal))
            {
                return;
            }

            string copy = Path.Combine(Path.GetDirectoryName(program.Location), name);
            if (!File.Exists(copy) || new FileInfo(copy).Length != new FileInfo(runtime).Length)
            {
                string temp = copy + "." + Process.GetCurrentProcess().Id + ".tmp";
                File.Copy(runtime, temp, true);
                File.Delete(copy);
                File.Move(temp, copy);
            }
            execv(copy, new[] { copy, program.Location }.Concat(args).Concat(new string[] { null }).ToArray());
            Console.Error.WriteLine("Could not run as " + name + " (error " + Marshal.GetLastWin32Error() + "); the process keeps the runtime's name.");
        }
    }
}
