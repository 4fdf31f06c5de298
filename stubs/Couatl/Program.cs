/*
 * Stand-in for Couatl, the engine that runs GSX (the ground-services add-on), as the connector
 * (002) uses it: GSX's remote API, a WebSocket with GSX's state and commands and a few local HTTP
 * actions on one local port, which it writes to %AppData%\Virtuali\CouatlAddons.ini
 * (remote_server_port), where the connector looks for it. GSX works at the aircraft of the
 * simulator stand-in (SIMCONNECT_STATE_FILE): its airport and stand, and the services asked for,
 * each running in stages of the given length (Gsx.cs). It runs as the process couatl64_MSFS,
 * the name the connector looks for (ProcessName.cs).
 *   couatl64_MSFS.exe [port] [seconds per service stage]      (port 8744 and 10 s when not given)
 */
using System.Globalization;

namespace Couatl
{
    internal static class Program
    {
        public const int DefaultPort = 8744;

        public static int Main(string[] args)
        {
            ProcessName.Adopt(args);
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : DefaultPort;
            double stageSeconds = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 10;

            string ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Virtuali", "CouatlAddons.ini");
            var gsx = new Gsx(new Simulator(), TimeSpan.FromSeconds(stageSeconds), (int)(IniValue(ini, "ui_verbosity") ?? 2));
            var remote = new Remote(gsx, port);
            remote.Start();
            WriteIniValue(ini, "remote_server_port", remote.Port);
            Console.WriteLine("GSX remote API (Couatl stand-in) on ws://127.0.0.1:" + remote.Port + "/, service stages of " + stageSeconds + " s");
            while (true)
            {
                gsx.Tick();
                Thread.Sleep(500);
            }
        }

        /// <summary>The key of an ini line ("key = value"; blank, comment and section lines have none).</summary>
        private static string Key(string line)
        {
            string trimmed = line.Trim();
            int equals = trimmed.IndexOf('=');
            return trimmed.Length == 0 || ";#[".IndexOf(trimmed[0]) >= 0 || equals < 0 ? null : trimmed.Substring(0, equals).Trim();
        }

        /// <summary>A whole-number value of the ini, or null when the file or key is missing.</summary>
        private static int? IniValue(string path, string key)
        {
            string line = File.Exists(path)
                ? File.ReadAllLines(path).FirstOrDefault(l => string.Equals(Key(l), key, StringComparison.OrdinalIgnoreCase))
                : null;
            return line != null && int.TryParse(line.Substring(line.IndexOf('=') + 1).Split(';', '#')[0].Trim(), out int value) ? value : null;
        }

        /// <summary>Sets the key in the ini, in place of its line or as a new last line.</summary>
        private static void WriteIniValue(string path, string key, int value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int at = lines.FindIndex(l => string.Equals(Key(l), key, StringComparison.OrdinalIgnoreCase));
            string entry = key + " = " + value.ToString(CultureInfo.InvariantCulture);
            if (at >= 0) lines[at] = entry;
            else lines.Add(entry);
            File.WriteAllLines(path, lines);
        }
    }
}
