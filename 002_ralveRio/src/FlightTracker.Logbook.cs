/*
 * The logbook file itself: the tracker's lock, reading and atomically rewriting logbook.json, the
 * software-local rolling copy it is recovered from, the mirror of backups into the configured
 * backup root, and the cached views the HTTP handlers serve (the whole logbook with its revision,
 * the revision alone, and the departure and arrival locations for the visited-countries map).
 * Every write goes to a temporary file that is then moved over the logbook, so a reader sees either
 * the old or the new file, and every write issues a new revision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        /// <summary>
        /// The one lock that guards the tracked flight, the snapshots, the debounce times and the
        /// logbook cache. Monitor locks are re-entrant, so a locked method may call another.
        /// </summary>
        private static readonly object _sync = new object();

        /// <summary>
        /// Changes whenever the logbook changes; InvalidateLogbookCache replaces it with a new
        /// GUID.
        /// </summary>
        private static string _logbookRevision = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Departure and arrival location of every logbook entry, built on demand for the current
        /// revision and dropped with the rest of the cache.
        /// </summary>
        private static (string Icao, double? Lat, double? Lon)[] _logbookCachedLocations =
            Array.Empty<(string Icao, double? Lat, double? Lon)>();

        /// <summary>
        /// Cached flight dates and the date the streak was computed for; both are cleared with the
        /// rest of the cache.
        /// </summary>
        private static readonly HashSet<DateTime> _logbookCachedDates = new HashSet<DateTime>();
        private static DateTime _logbookStreakDate = DateTime.MinValue;

        /// <summary>
        /// Returns the whole logbook as a JSON array together with the revision it belongs to. The
        /// JSON is cached until the file or the revision changes, so repeated reads do not
        /// re-parse the file.
        /// </summary>
        internal static (string json, string revision) GetLogbookSnapshot()
        {
            lock (_sync)
            {
                RefreshLogbookRevision();
                if (_logbookCachedJson == null)
                {
                    List<LogbookEntry> entries = ReadLogbookEntries();
                    _logbookCachedJson = JsonConvert.SerializeObject(entries, Formatting.None);
                    // Reading may have recovered the file, which rewrites it and issues a new
                    // revision; the stamp is taken again so the cache matches the file on disk.
                    _logbookFileStamp = ReadLogbookFileStamp();
                }
                return (_logbookCachedJson, _logbookRevision);
            }
        }

        /// <summary>
        /// The current logbook revision, refreshed from the file stamp first so that an edit made
        /// outside the program also yields a new revision.
        /// </summary>
        internal static string GetLogbookRevision()
        {
            lock (_sync)
            {
                RefreshLogbookRevision();
                return _logbookRevision;
            }
        }

        /// <summary>
        /// Returns one location per logbook departure and arrival: the airport ident in upper case
        /// (empty when the entry has none) and the recorded coordinates (null when missing or not
        /// valid). Ends with neither an ident nor coordinates are left out. The revision is the one
        /// the locations were read under.
        /// </summary>
        internal static (string Revision, IReadOnlyList<(string IcaoId, double? Latitude, double? Longitude)> Locations) GetLogbookLocationSnapshot()
        {
            lock (_sync)
            {
                RefreshLogbookRevision();
                if (_logbookCachedLocations.Length == 0)
                {
                    var locations = new List<(string Icao, double? Lat, double? Lon)>();
                    foreach (LogbookEntry entry in ReadLogbookEntries())
                    {
                        AddLogbookLocation(locations, entry.departure, entry.outLatLon);
                        AddLogbookLocation(locations, entry.arrival, entry.inLatLon);
                    }
                    _logbookCachedLocations = locations.ToArray();
                    _logbookFileStamp = ReadLogbookFileStamp();
                }
                return (_logbookRevision, _logbookCachedLocations);
            }
        }

        private static void AddLogbookLocation(
            List<(string Icao, double? Lat, double? Lon)> locations,
            string? ident,
            double[]? latLon)
        {
            string icao = (ident ?? "").Trim().ToUpperInvariant();
            bool hasCoordinates = latLon != null && latLon.Length >= 2 && IsValidLatLong(latLon[0], latLon[1]);
            if (icao.Length == 0 && !hasCoordinates)
            {
                return;
            }
            if (hasCoordinates)
            {
                locations.Add((icao, latLon![0], latLon[1]));
            }
            else
            {
                locations.Add((icao, null, null));
            }
        }

        /// <summary>
        /// Reads and parses a logbook file. Returns false, with entries null, when the file is
        /// missing, cannot be read or does not hold a JSON array of entries.
        /// </summary>
        private static bool TryReadLogbook(string path, out List<LogbookEntry>? entries)
        {
            entries = null;
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                entries = JsonConvert.DeserializeObject<List<LogbookEntry>>(File.ReadAllText(path, Encoding.UTF8));
                if (entries == null)
                {
                    return false;
                }
                // A JSON null inside the array is dropped rather than failing every later reader.
                entries.RemoveAll(entry => entry == null);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLog($"[FlightTracker] Could not read logbook {Path.GetFileName(path)}: {ex.Message}");
                entries = null;
                return false;
            }
        }

        /// <summary>
        /// Puts the rolling copy back when the logbook is missing or unreadable and the copy reads
        /// cleanly. An unreadable logbook is first moved aside under Backups, so nothing is lost.
        /// When the logbook reads cleanly and no usable rolling copy exists yet, one is made, so a
        /// recovery point exists from the first run on.
        /// </summary>
        private static void TryRecoverLogbook()
        {
            lock (_sync)
            {
                Directory.CreateDirectory(BaseFolder);
                Directory.CreateDirectory(LogbookBackupsFolder);

                bool logbookExists = File.Exists(LogbookPath);
                bool logbookReadable = logbookExists && TryReadLogbook(LogbookPath, out _);
                bool backupReadable = TryReadLogbook(LogbookRollingBackupPath, out _);

                if (logbookReadable)
                {
                    if (!backupReadable)
                    {
                        BackupStorage.CopyFileAtomically(LogbookPath, LogbookRollingBackupPath);
                    }
                    return;
                }

                if (!backupReadable)
                {
                    if (logbookExists)
                    {
                        Log.WriteLog("[FlightTracker] logbook.json is unreadable and no valid rolling backup exists.");
                    }
                    return;
                }

                if (logbookExists)
                {
                    string stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", System.Globalization.CultureInfo.InvariantCulture);
                    string quarantine = Path.Combine(LogbookBackupsFolder, $"logbook-unreadable-{stamp}-{Guid.NewGuid().ToString("N").Substring(0, 6)}.json");
                    File.Copy(LogbookPath, quarantine, false);
                    Log.WriteLog("[FlightTracker] Unreadable logbook kept as " + Path.GetFileName(quarantine) + ".");
                }

                BackupStorage.CopyFileAtomically(LogbookRollingBackupPath, LogbookPath);
                InvalidateLogbookCache();
                Log.WriteLog("[FlightTracker] logbook.json was restored from its rolling backup.");
            }
        }

        /// <summary>
        /// Replaces logbook.json with the given JSON, which must hold a logbook array. The new text
        /// is written to a temporary file first and moved over the logbook; the same text then
        /// becomes the rolling copy, which is mirrored into the configured backup root. The cache
        /// is dropped and a new revision issued.
        /// </summary>
        private static void WriteLogbookJsonAtomically(string json)
        {
            lock (_sync)
            {
                if (JsonConvert.DeserializeObject<List<LogbookEntry>>(json) == null)
                {
                    throw new InvalidDataException("Refusing to write a logbook that is not a JSON array of entries.");
                }

                Directory.CreateDirectory(BaseFolder);
                Directory.CreateDirectory(LogbookBackupsFolder);
                WriteTextAtomically(LogbookPath, json);
                WriteTextAtomically(LogbookRollingBackupPath, json);
                InvalidateLogbookCache();
                MirrorLogbookBackup(LogbookRollingBackupPath);
            }
        }

        /// <summary>
        /// Copies a logbook backup into Users/&lt;BackupFolderName&gt;/Logbook under the configured
        /// backup root, keeping its file name. Nothing happens when no root is configured or the
        /// storage is not bound; a failed copy is logged, not thrown.
        /// </summary>
        private static void MirrorLogbookBackup(string backupPath)
        {
            if (string.IsNullOrWhiteSpace(backupPath) || !UserDataStorage.IsBound)
            {
                return;
            }

            string configuredRoot = BackupStorage.ConfiguredRoot;
            if (string.IsNullOrWhiteSpace(configuredRoot))
            {
                return;
            }

            string destination = Path.Combine(
                configuredRoot,
                "Users",
                UserDataStorage.BackupFolderName,
                "Logbook",
                Path.GetFileName(backupPath));
            BackupStorage.TryMirrorFile(backupPath, destination, "Logbook backup " + Path.GetFileName(backupPath));
        }

        /// <summary>
        /// Writes UTF-8 text without a byte-order mark to a uniquely named temporary file beside
        /// the target and moves it over the target, deleting the temporary file if anything fails.
        /// </summary>
        private static void WriteTextAtomically(string path, string text)
        {
            string temporaryPath = path + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temporaryPath, text, new UTF8Encoding(false));
                File.Move(temporaryPath, path, true);
            }
            finally
            {
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                catch { }
            }
        }
    }
}
