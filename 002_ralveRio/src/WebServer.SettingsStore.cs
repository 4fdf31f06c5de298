/*
 * The settings store's backup cadence and a plain read of one root value. Before Settings.json is
 * replaced, the last-known-good copy (Settings.backup.json) is refreshed at most every few minutes
 * and an hourly copy goes into the History folder beside it, which keeps a bounded number of
 * files; the two clocks are seeded from disk at start-up. GetRootSettingString reads a value of
 * the root object (the access code, for example) straight from the file.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ralveRio
{
    internal partial class WebServer
    {
        /// <summary>
        /// The history folder beside Settings.json (mirrored as Settings\History under a backup
        /// root), how many copies it keeps, and how often each kind of backup is written.
        /// </summary>
        private const string SettingsBackupFolderName = "History";
        private const int MaxSettingsHistoryFiles = 24;
        private static readonly TimeSpan SettingsBackupInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan SettingsHistoryInterval = TimeSpan.FromHours(1);

        /// <summary>
        /// When each backup was last written (UTC); MinValue when none exists. Guarded by
        /// _settingsFileLock like the rest of the settings writes.
        /// </summary>
        private static DateTime _lastSettingsBackupUtc = DateTime.MinValue;
        private static DateTime _lastSettingsHistoryUtc = DateTime.MinValue;

        /// <summary>
        /// The value of root.&lt;key&gt; in Settings.json as text, or null when the file, the root
        /// object or the key is missing or the file cannot be read.
        /// </summary>
        private static string? GetRootSettingString(string key)
        {
            try
            {
                string text;
                lock (_settingsFileLock)
                {
                    string path = GetSettingsPath();
                    if (!File.Exists(path))
                    {
                        return null;
                    }
                    text = File.ReadAllText(path, Encoding.UTF8);
                }

                if (!TryParseSettingsObject(text, out JObject settings) || settings["root"] is not JObject root)
                {
                    return null;
                }

                JToken? value = root[key];
                return value == null || value.Type == JTokenType.Null ? null : value.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Settings] Unable to read root.{key}: " + ex.Message);
                return null;
            }
        }
    }
}
