/*
 * Progress of a logbook import for the status route, and the two keys imports use to spot
 * flights the logbook already holds. One import job is reported at a time: beginning a job
 * replaces the previous report, progress calls for any other job id are ignored, and the status
 * route gets a copy so it never sees a half-updated report. The progress has its own lock, so the
 * status can be read while an import holds the logbook lock.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ralveRio
{
    public static partial class FlightTracker
    {
        private static readonly object _importProgressSync = new object();
        private static LogbookImportProgress _importProgress = new LogbookImportProgress();

        /// <summary>
        /// Starts reporting a new import job and returns its id: the caller's requested id when it
        /// is 1 to 64 letters, digits, '_' or '-', otherwise a new GUID.
        /// </summary>
        private static string BeginLogbookImport(string source, string requestedJobId)
        {
            string jobId = (requestedJobId ?? "").Trim();
            if (!Regex.IsMatch(jobId, "^[A-Za-z0-9_-]{1,64}$"))
            {
                jobId = Guid.NewGuid().ToString("N");
            }

            string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            lock (_importProgressSync)
            {
                _importProgress = new LogbookImportProgress
                {
                    jobId = jobId,
                    source = source ?? "",
                    active = true,
                    completed = false,
                    percent = 1,
                    stage = "Starting",
                    startedUtc = now,
                    updatedUtc = now
                };
            }
            return jobId;
        }

        /// <summary>
        /// Updates the running job's stage, percent (kept within 0-100 and never moving back) and
        /// counters, taking imported, skipped and duplicates from the running result.
        /// </summary>
        private static void UpdateLogbookImportProgress(string jobId, string stage, int percent, int processed, int totalFlights, LogbookImportResult result)
        {
            lock (_importProgressSync)
            {
                if (!string.Equals(_importProgress.jobId, jobId, StringComparison.Ordinal) || !_importProgress.active)
                {
                    return;
                }

                _importProgress.stage = stage ?? "";
                _importProgress.percent = Math.Max(_importProgress.percent, Math.Max(0, Math.Min(100, percent)));
                _importProgress.processed = processed;
                _importProgress.totalFlights = totalFlights;
                CopyImportCounters(_importProgress, result);
                _importProgress.updatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Marks the job finished at 100 percent with the result's final counters.
        /// </summary>
        private static void CompleteLogbookImportProgress(string jobId, LogbookImportResult result)
        {
            lock (_importProgressSync)
            {
                if (!string.Equals(_importProgress.jobId, jobId, StringComparison.Ordinal))
                {
                    return;
                }

                _importProgress.active = false;
                _importProgress.completed = true;
                _importProgress.percent = 100;
                _importProgress.stage = "Completed";
                _importProgress.error = "";
                if (result != null)
                {
                    _importProgress.totalFlights = result.totalFlights;
                    _importProgress.processed = result.totalFlights;
                }
                CopyImportCounters(_importProgress, result);
                _importProgress.updatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Marks the job stopped with the error text; it is not completed, and the counters keep
        /// the values last reported.
        /// </summary>
        private static void FailLogbookImportProgress(string jobId, string error)
        {
            lock (_importProgressSync)
            {
                if (!string.Equals(_importProgress.jobId, jobId, StringComparison.Ordinal))
                {
                    return;
                }

                _importProgress.active = false;
                _importProgress.completed = false;
                _importProgress.stage = "Failed";
                _importProgress.error = string.IsNullOrWhiteSpace(error) ? "import_failed" : error;
                _importProgress.updatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A copy of the latest import report; before any import it is the idle report.
        /// </summary>
        internal static LogbookImportProgress GetLogbookImportProgress()
        {
            lock (_importProgressSync)
            {
                var p = _importProgress;
                return new LogbookImportProgress
                {
                    jobId = p.jobId,
                    source = p.source,
                    active = p.active,
                    completed = p.completed,
                    percent = p.percent,
                    stage = p.stage,
                    processed = p.processed,
                    totalFlights = p.totalFlights,
                    imported = p.imported,
                    skipped = p.skipped,
                    duplicates = p.duplicates,
                    error = p.error,
                    startedUtc = p.startedUtc,
                    updatedUtc = p.updatedUtc
                };
            }
        }

        private static void CopyImportCounters(LogbookImportProgress progress, LogbookImportResult result)
        {
            if (result == null)
            {
                return;
            }
            progress.imported = result.imported;
            progress.skipped = result.skipped;
            progress.duplicates = result.duplicates;
        }

        /// <summary>
        /// Reads the value that follows key in a notes text such as "volantaFlightId:abc123". The
        /// key is matched ignoring case, and the value runs to the next ';', '|' or line break and
        /// is trimmed. A missing key or notes gives "".
        /// </summary>
        private static string ExtractImportNoteValue(string notes, string key)
        {
            if (string.IsNullOrEmpty(notes) || string.IsNullOrEmpty(key))
            {
                return "";
            }

            int start = notes.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return "";
            }

            start += key.Length;
            int end = notes.IndexOfAny(new[] { ';', '|', '\r', '\n' }, start);
            return (end < 0 ? notes.Substring(start) : notes.Substring(start, end - start)).Trim();
        }

        /// <summary>
        /// The key that identifies the same flight whatever its source: date, departure, arrival
        /// and block-out time, trimmed and in upper case, e.g. "2025-03-01|EGLL|LFPG|09:15". An
        /// entry missing any of these has no signature ("").
        /// </summary>
        private static string BuildImportSignature(LogbookEntry entry)
        {
            if (entry == null)
            {
                return "";
            }

            string date = (entry.date ?? "").Trim();
            string departure = (entry.departure ?? "").Trim().ToUpperInvariant();
            string arrival = (entry.arrival ?? "").Trim().ToUpperInvariant();
            string outZ = (entry.outZ ?? "").Trim();
            if (date.Length == 0 || departure.Length == 0 || arrival.Length == 0 || outZ.Length == 0)
            {
                return "";
            }

            return string.Join("|", date, departure, arrival, outZ);
        }
    }
}
