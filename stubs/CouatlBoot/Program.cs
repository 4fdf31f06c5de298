/*
 * Stand-in for GSX's boot supervisor, couatl64_boot: it starts Couatl, GSX's engine (the stand-in
 * couatl64_MSFS.exe built beside it), with its own arguments, and starts it again whenever it ends,
 * so ending the engine restarts GSX (what the connector's POST /lanronor/gsx/restart-couatl does).
 * It runs as the process couatl64_boot, the name the connector looks for (ProcessName.cs); the
 * engine it starts is a separate process and keeps running when the supervisor is ended.
 *   couatl64_boot.exe [port] [seconds per service stage]      (passed on to the engine)
 */
using System.Diagnostics;

namespace CouatlBoot
{
    internal static class Program
    {
        public static int Main(string[] args)
        {
            Couatl.ProcessName.Adopt(args);
            string engine = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "couatl64_MSFS.exe");
            string arguments = string.Join(" ", args.Select(argument => "\"" + argument + "\""));
            while (true)
            {
                using (Process process = Process.Start(new ProcessStartInfo(engine, arguments) { UseShellExecute = false }))
                {
                    Console.WriteLine("GSX boot supervisor: started the engine as process " + process.Id + ".");
                    process.WaitForExit();
                    Console.WriteLine("GSX boot supervisor: the engine ended (exit code " + process.ExitCode + "); starting it again.");
                }
                Thread.Sleep(1000);
            }
        }
    }
}
