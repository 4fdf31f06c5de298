/*
 * Stand-in for the simulator's own process. The simulator itself is the SimConnect stand-in,
 * playing the state file that SIMCONNECT_STATE_FILE names; programs that look for the simulator by
 * its process name (the connector links to GSX only while a FlightSimulator process runs) find
 * this one. It runs while that state file exists and ends when the file is gone, as the simulator
 * quits.
 *   FlightSimulator.exe      (under Mono: mono FlightSimulator.exe)
 */
namespace FlightSimulator
{
    internal static class Program
    {
        public static int Main(string[] args)
        {
            Couatl.ProcessName.Adopt(args);
            string path = Environment.GetEnvironmentVariable("SIMCONNECT_STATE_FILE");
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                Console.Error.WriteLine("No simulator state file: SIMCONNECT_STATE_FILE must name an existing file.");
                return 1;
            }
            Console.WriteLine("Simulator running while " + path + " exists.");
            // Missing twice in a row, so a file being replaced does not count as gone.
            for (int missing = 0; missing < 2; missing = File.Exists(path) ? 0 : missing + 1)
            {
                Thread.Sleep(1000);
            }
            Console.WriteLine("The state file is gone; the simulator has quit.");
            return 0;
        }
    }
}
