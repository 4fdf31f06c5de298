/*
 * The signed-in user's community flight log store (a SQLite file in the user's Flights folder)
 * with the record of GSX stand offers. An offer is written when the tablet claims the arrival
 * stand offer of a flight (FlightTracker.TryClaimGsxStandRouteManualOffer) and gets its stand
 * once the stand chosen in RouteManual has been applied in GSX; the stand-offer GET route reads
 * the current flight's offer back. SQL values are always passed as parameters.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace ralveRio
{
    internal sealed class CommunityFlightLogDatabase : IDisposable
    {
        private const string FileName = "CommunityFlightLog.db";
        private readonly SqliteConnection _connection;

        private CommunityFlightLogDatabase(SqliteConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// One recorded stand offer. Id is the flight's id (one offer per flight); Stand stays
        /// empty until a stand has been applied.
        /// </summary>
        internal sealed class GsxStandOffer
        {
            public string Id { get; set; } = "";
            public string FlightNumber { get; set; } = "";
            public string Airport { get; set; } = "";
            public string Stand { get; set; } = "";
            public string CreatedUtc { get; set; } = "";
        }

        /// <summary>
        /// Opens the store of the user whose data folder is bound. Without createIfMissing a
        /// missing file throws FileNotFoundException; with it the file and its table are created.
        /// </summary>
        public static async Task<CommunityFlightLogDatabase> OpenCurrentAsync(bool createIfMissing)
        {
            if (!UserDataStorage.IsBound)
                throw new InvalidOperationException("No user is signed in, so there is no community flight log.");
            string folder = UserDataStorage.FlightsFolder;
            string path = Path.Combine(folder, FileName);
            if (!createIfMissing && !File.Exists(path))
                throw new FileNotFoundException("The community flight log does not exist yet.", path);
            Directory.CreateDirectory(folder);

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWriteCreate
            };
            var connection = new SqliteConnection(builder.ToString());
            try
            {
                await connection.OpenAsync();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "CREATE TABLE IF NOT EXISTS gsx_stand_offers (" +
                        "id TEXT PRIMARY KEY, flight_number TEXT NOT NULL, airport TEXT NOT NULL, " +
                        "stand TEXT NOT NULL DEFAULT '', created_utc TEXT NOT NULL, applied_utc TEXT)";
                    await command.ExecuteNonQueryAsync();
                }
                return new CommunityFlightLogDatabase(connection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The offer recorded for the flight now being tracked, or null when there is no current
        /// flight or it has no offer.
        /// </summary>
        public async Task<GsxStandOffer> GetPendingOfferAsync()
        {
            string flightId = Program.SimOperationRecovery.FlightId();
            if (string.IsNullOrWhiteSpace(flightId))
                return null;
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT id, flight_number, airport, stand, created_utc FROM gsx_stand_offers WHERE id = $id";
            command.Parameters.AddWithValue("$id", flightId);
            using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
                return null;
            return new GsxStandOffer
            {
                Id = reader.GetString(0),
                FlightNumber = reader.GetString(1),
                Airport = reader.GetString(2),
                Stand = reader.GetString(3),
                CreatedUtc = reader.GetString(4)
            };
        }

        /// <summary>
        /// Records that the flight's arrival stand offer was claimed for an airport; a repeated
        /// claim keeps the first record.
        /// </summary>
        public async Task RecordClaimedOfferAsync(string flightId, string flightNumber, string airport)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                "INSERT OR IGNORE INTO gsx_stand_offers (id, flight_number, airport, stand, created_utc) " +
                "VALUES ($id, $flightNumber, $airport, '', $created)";
            command.Parameters.AddWithValue("$id", flightId ?? "");
            command.Parameters.AddWithValue("$flightNumber", flightNumber ?? "");
            command.Parameters.AddWithValue("$airport", airport ?? "");
            command.Parameters.AddWithValue("$created", DateTime.UtcNow.ToString("o"));
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Stores the stand applied in GSX on the flight's offer for that airport; nothing changes
        /// when the flight has no offer there.
        /// </summary>
        public async Task RecordAppliedStandAsync(string flightId, string airport, string stand)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                "UPDATE gsx_stand_offers SET stand = $stand, applied_utc = $applied " +
                "WHERE id = $id AND airport = $airport";
            command.Parameters.AddWithValue("$stand", stand ?? "");
            command.Parameters.AddWithValue("$applied", DateTime.UtcNow.ToString("o"));
            command.Parameters.AddWithValue("$id", flightId ?? "");
            command.Parameters.AddWithValue("$airport", (airport ?? "").Trim().ToUpperInvariant());
            await command.ExecuteNonQueryAsync();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
