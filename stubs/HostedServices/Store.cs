/*
 * Part of the hosted-services stand-in: its data folder. The user or a test puts what the services
 * serve into it (one folder per kind of input, see the README); what the connector posts is kept
 * in JSON files under its state/ folder, read and written under one lock so concurrent requests
 * see each other's changes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HostedServices
{
    internal static class Store
    {
        private static readonly object Gate = new object();

        /// <summary>The data folder named on the command line.</summary>
        public static string Root { get; private set; }

        public static void Open(string root)
        {
            Root = System.IO.Path.GetFullPath(root);
            Directory.CreateDirectory(System.IO.Path.Combine(Root, "state"));
        }

        /// <summary>A path inside the data folder.</summary>
        public static string Path(params string[] parts) => System.IO.Path.Combine(new[] { Root }.Concat(parts).ToArray());

        /// <summary>
        /// A path inside the given folder of the data folder for a name taken from a request, or
        /// null when the name would lead out of that folder.
        /// </summary>
        public static string SafePath(string folder, string relative)
        {
            string baseFolder = System.IO.Path.GetFullPath(Path(folder)) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFolder, Uri.UnescapeDataString(relative ?? "").TrimStart('/')));
            return full.StartsWith(baseFolder, StringComparison.Ordinal) ? full : null;
        }

        /// <summary>
        /// Reads the state file state/NAME.json (an empty object when missing), lets the change
        /// work on it and writes it back, all under the lock; returns what the change returns.
        /// </summary>
        public static T Update<T>(string name, Func<JObject, T> change)
        {
            lock (Gate)
            {
                string file = Path("state", name + ".json");
                JObject state = System.IO.File.Exists(file) ? JObject.Parse(System.IO.File.ReadAllText(file)) : new JObject();
                T result = change(state);
                System.IO.File.WriteAllText(file + ".tmp", state.ToString(Formatting.Indented));
                if (System.IO.File.Exists(file)) System.IO.File.Replace(file + ".tmp", file, null);
                else System.IO.File.Move(file + ".tmp", file);
                return result;
            }
        }

        /// <summary>Reads the state file state/NAME.json without changing it.</summary>
        public static JObject Read(string name)
        {
            lock (Gate)
            {
                string file = Path("state", name + ".json");
                return System.IO.File.Exists(file) ? JObject.Parse(System.IO.File.ReadAllText(file)) : new JObject();
            }
        }
    }
}
