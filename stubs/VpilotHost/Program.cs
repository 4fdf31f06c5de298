/*
 * Stand-in for vPilot, the pilot client that hosts plug-ins (it can't be had here). It does the
 * host's part and no more: loads the plug-in DLL named on the command line by reflection, creates
 * each IPlugin class in it, calls Initialize with its broker, then raises the broker's events as
 * they are typed on standard input, one per line:
 *   connect CALLSIGN | disconnect | private FROM TEXT | radio FROM TEXT | selcal FROM
 * Debug messages from plug-ins go to standard error. At the end of input it gives the plug-ins a
 * moment to finish their work, then exits.
 */
using System.Reflection;
using RossCarlson.Vatsim.Vpilot.Plugins;
using RossCarlson.Vatsim.Vpilot.Plugins.Events;

namespace VpilotHost
{
    /// <summary>The broker handed to plug-ins: raises the typed events and prints debug messages.</summary>
    internal sealed class Broker : IBroker
    {
        public event EventHandler<NetworkConnectedEventArgs> NetworkConnected;
        public event EventHandler NetworkDisconnected;
        public event EventHandler<PrivateMessageReceivedEventArgs> PrivateMessageReceived;
        public event EventHandler<RadioMessageReceivedEventArgs> RadioMessageReceived;
        public event EventHandler<SelcalAlertReceivedEventArgs> SelcalAlertReceived;

        public void PostDebugMessage(string message) => Console.Error.WriteLine("[plug-in] " + message);

        /// <summary>Raises the event one input line names; false when the line names none.</summary>
        public bool Raise(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return true;
            string Arg(int i) => parts.Length > i ? parts[i] : "";
            switch (parts[0].ToLowerInvariant())
            {
                case "connect": NetworkConnected?.Invoke(this, new NetworkConnectedEventArgs(Arg(1))); return true;
                case "disconnect": NetworkDisconnected?.Invoke(this, EventArgs.Empty); return true;
                case "private": PrivateMessageReceived?.Invoke(this, new PrivateMessageReceivedEventArgs(Arg(1), Arg(2))); return true;
                case "radio": RadioMessageReceived?.Invoke(this, new RadioMessageReceivedEventArgs(Arg(1), Arg(2))); return true;
                case "selcal": SelcalAlertReceived?.Invoke(this, new SelcalAlertReceivedEventArgs(Arg(1))); return true;
                default: return false;
            }
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono VpilotHost.exe PLUGIN.dll   (then type: connect CALLSIGN | disconnect | private FROM TEXT | radio FROM TEXT | selcal FROM)");
                return 2;
            }

            var broker = new Broker();
            var assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            var plugins = assembly.GetExportedTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IPlugin).IsAssignableFrom(t))
                .Select(t => (IPlugin)Activator.CreateInstance(t))
                .ToList();
            if (plugins.Count == 0)
            {
                Console.Error.WriteLine("no plug-in in " + args[0]);
                return 1;
            }

            foreach (var plugin in plugins)
            {
                plugin.Initialize(broker);
                Console.WriteLine("loaded plug-in: " + plugin.Name);
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!broker.Raise(line))
                    Console.Error.WriteLine("unknown event: " + line);
            }

            // Plug-ins may still be working on the last events (the bridge posts in the background).
            Thread.Sleep(3000);
            return 0;
        }
    }
}
