/*
 * Keeps per-host tracker statistics in a SQLite database in the user data folder and answers JSON
 * report queries over it. The constructor opens the connection and makes sure the version,
 * trackers and stats tables exist. It then loads the trackers list file when the file's write time
 * differs from the stored list version, and records the oldest stats date in local storage.
 * UpdateStats takes a JSON host update and writes one command per tracker inside a transaction,
 * and ClearStats empties the stats and resets the cleanup date. GetTrackers and GetHosts read with
 * an optional date cutoff and serialize the report types declared after the class, whose hidden
 * arrays let query rows index straight into named JSON fields.
 */
using ATStorage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;
using GarreDex.interfaces;
using System.IO.Abstractions;
using Microsoft.Extensions.Configuration;
using ATTray.Components.Storage;

namespace ATTray.Components
{
    public partial class StatsStorage : IStatsStorage
    {
        /// <summary>
        /// Static and protected, so one factory and one file system object are shared by every
        /// instance and a derived type can replace them; UpdateTrackersList makes its file
        /// existence, write time and deletion calls through FileSystem.
        /// </summary>
        protected static IConnectionFactory ConnectionFactory = new ATStorage.ConnectionFactory();
        protected static IFileSystem FileSystem = new FileSystem();

        /// <summary>
        /// Assigned in the constructor and again by OpenConnection. UpdateStats and ClearStats lock
        /// on this object while they write.
        /// </summary>
        protected IStorageConnection _connection;
        protected readonly ILogger _logger;
        protected readonly string _source;
        /// <summary>
        /// Receives statsLastCleanupDate, in Unix milliseconds, from ClearStats and
        /// UpdateCleanupTime.
        /// </summary>
        protected readonly ILocalStorage _localStorage;

        public StatsStorage(
            ICommonClient commonClient,
            ILocalStorage localStorage,
            IConfiguration config,
            ISystemSettings settings,
            ILogger<ImplLocal> logger = null)
        {
            _logger = logger;
            _localStorage = localStorage;
            // The same path is reused by OpenConnection when it builds a new connection.
            _source = System.IO.Path.Combine(commonClient.UserAppDataFolder, StatsStorageConst.DbName);
            try
            {
                // The stats database is always opened with the static key (Encryption.Static). The
                // key and encryption arguments of OpenConnection are not used here.
                _connection = ConnectionFactory.Create(_source, StatsStorageConst.LegacyPassword, ATStorage.StorageConnection.Encryption.Static, commonClient, settings, logger);
                _connection.Open(false);
            }
            catch (SqliteException ex)
            {
                // Only SQLite failures are logged here before being rethrown; other exceptions
                // from the factory or Open pass through unlogged.
                _logger?.LogError(ex, "Open DB Connection failed");
                throw;
            }

            // The three tables are created before UpdateTrackersList and UpdateCleanupTime run,
            // because both query them; on a new file the version lookup finds no row, so any
            // trackers list file present is loaded.
            CreateTable(StatsStorageConst.CreateVersionTableCommand);
            CreateTable(StatsStorageConst.CreateTracketsTableCommand);
            CreateTable(StatsStorageConst.CreateStatsTableCommand);

            UpdateTrackersList(commonClient.ApplicationDataFolder);
            UpdateCleanupTime();
        }

        public void UpdateStats(string updateData)
        {
            try
            {
                // Expects JSON with version, host and trackers fields, each tracker carrying name
                // and fp; a version other than StatsSchemaVersion drops the whole update after
                // logging.
                HostStats hostStats = JsonConvert.DeserializeObject<HostStats>(updateData);
                if (StatsStorageConst.StatsSchemaVersion != hostStats.Version)
                {
                    _logger?.LogInformation($"Invalid Stats schema. Expected {StatsStorageConst.StatsSchemaVersion}, received {hostStats.Version}");
                    return;
                }
                // A missing trackers array leaves Trackers null, which throws before any row is
                // written and ends in the catch below.
                _logger?.LogInformation($"Reseived an update for host {hostStats.Host} with {hostStats.Trackers.Count} trackers");

                // The lock keeps this batch and a concurrent ClearStats from interleaving on the
                // shared connection.
                lock (_connection)
                {
                    using (IDbTransaction tx = _connection.BeginTransaction())
                    {
                        using (IDbCommand dbCommand = _connection.CreateCommand())
                        {
                            foreach (Tracker tracker in hostStats.Trackers)
                            {
                                // Host and tracker name go into the command text with each single
                                // quote doubled, as SQL string literals need, e.g. a'b becomes
                                // a''b; Fp is an int and goes in unchanged. One command object is
                                // reused for every tracker.
                                dbCommand.CommandText = string.Format(StatsStorageConst.UpdateStatsCommand, hostStats.Host?.Replace("'", "''"), tracker.Name?.Replace("'", "''"), tracker.Fp);
                                dbCommand.ExecuteNonQuery();
                            }
                            // Commit runs only after every tracker row has executed; an exception
                            // skips it, and the uncommitted transaction is rolled back on
                            // disposal, so no partial batch is kept.
                            tx.Commit();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, malformed JSON included, ends here: its message is logged and the
                // exception is swallowed, so callers get no signal.
                _logger?.LogError(ex.Message);
            }

        }

        public void ClearStats()
        {
            try
            {
                _logger?.LogInformation("Clearing all stats");
                lock (_connection)
                {
                    using (IDbTransaction tx = _connection.BeginTransaction())
                    {
                        using (IDbCommand dbCommand = _connection.CreateCommand())
                        {
                            dbCommand.CommandText = StatsStorageConst.ClearAllStatsCommand;
                            dbCommand.ExecuteNonQuery();
                            tx.Commit();
                        }
                    }
                }
                // The cleanup date is reset to now only after the clear has committed; a failed
                // clear jumps past this to the catch.
                _localStorage.setValue("statsLastCleanupDate", DateTimeOffset.Now.ToUnixTimeMilliseconds());
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex.Message);
            }
        }

        public string GetTrackers(long days, string host)
        {
            TrackerReport report = new TrackerReport()
            {
                Version = 1,
                Days = days,
                Host = host,
                Trackers = new TrackersInfo()
            };

            // Days of 0 or 999999 mean no cutoff and give a null date; any other value gives the
            // local date that many days back as yyyy-MM-dd, e.g. days = 7 yields the date a week
            // before today.
            string dateOffset = (days == 0 || days == 999999) ? null : DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd");
            // Empty and null hosts both reach the queries as the same null parameter.
            string queryHost = string.IsNullOrEmpty(host) ? null : host;

            // Both helpers fill the same report object in place before it is serialized.
            FingerprintingReport(dateOffset, queryHost, report);
            TrackerTypeLevelReport(dateOffset, queryHost, report);

            return JsonConvert.SerializeObject(report);
        }

        /// <summary>
        /// The scalar is cast straight to long, which matches the 64-bit integers SQLite returns
        /// for counts.
        /// </summary>
        protected long GetHostsCount(string dateOffset)
        {
            using (IDbCommand dbCommand = _connection.CreateCommand())
            {
                dbCommand.CommandText = StatsStorageConst.HostTrackersCountQueryCommand;
                dbCommand.AddParam("@dateOffset", dateOffset);
                return (long)dbCommand.ExecuteScalar();
            }
        }
        public string GetHosts(long days, long startRecord, long countOfRecords)
        {
            // Same cutoff rule as GetTrackers: 0 or 999999 means no date limit.
            string dateOffset = (days == 0 || days == 999999) ? null : DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd");
            // The total comes from a separate query run before the page is read, so Total covers
            // all matching hosts while Hosts holds only the requested slice.
            long totalNumOfRecords = GetHostsCount(dateOffset);

            using (IDbCommand dbCommand = _connection.CreateCommand())
            {
                dbCommand.CommandText = StatsStorageConst.HostTrackersQueryCommand;
                dbCommand.AddParam("@dateOffset", dateOffset);
                dbCommand.AddParam("@offset", startRecord);
                // A count of 0 is sent as -1, while the report's Count keeps the 0 the caller
                // passed.
                dbCommand.AddParam("@count", (countOfRecords == 0) ? -1 : countOfRecords);

                using (IDataReader reader = dbCommand.ExecuteReader())
                {
                    HostReport report = new HostReport()
                    {
                        Version = 1,
                        Days = days,
                        Offset = startRecord,
                        Count = countOfRecords,
                        Total = totalNumOfRecords,
                        Hosts = new List<HostInfo>()
                    };
                    while (reader.Read())
                    {
                        // Columns are read by the names the query returns, including the unaliased
                        // COUNT(DISTINCT tracker) expression.
                        report.Hosts.Add(new HostInfo()
                        {
                            Host = (string)reader["host"],
                            TrackersCount = (long)reader["COUNT(DISTINCT tracker)"]
                        });
                    }
                    string strReport = JsonConvert.SerializeObject(report);
                    return strReport;
                }
            }
        }

        protected void TrackerTypeLevelReport(string dateOffset, string host, TrackerReport report)
        {
            using (IDbCommand dbCommand = _connection.CreateCommand())
            {
                dbCommand.CommandText = StatsStorageConst.TrackerTypeLevelQueryCommand;
                dbCommand.AddParam("@dateOffset", dateOffset);
                dbCommand.AddParam("@host", host);

                using IDataReader reader = dbCommand.ExecuteReader();
                while (reader.Read())
                {
                    // Each row's type picks one of the four TrackersInfo slots and its level one
                    // of the three TrackerTypeReport slots, e.g. type 1, level 2, level_count 5
                    // sets Soc.High to 5. A type above 3 or a level above 2 throws
                    // IndexOutOfRangeException out of GetTrackers.
                    report.Trackers._trackerType[(long)reader["type"]]._trackerLevel[(long)reader["level"]] = (long)reader["level_count"];
                }
            }
        }

        public void Dispose()
        {
            _connection.Close();
            _connection.Dispose();
        }

        /// <summary>
        /// Builds a new connection to _source, opens it for writing and stores it in _connection.
        /// </summary>
        protected virtual void OpenConnection(string key, StorageConnection.Encryption encryption, ICommonClient commonClient, ISystemSettings settings, ILogger logger)
        {
            _connection = ConnectionFactory.Create(_source, StatsStorageConst.LegacyPassword, ATStorage.StorageConnection.Encryption.Static, commonClient, settings, logger);
            _connection.Open(false);
        }

        /// <summary>
        /// Runs the given DDL statement on its own, outside any transaction.
        /// </summary>
        protected virtual void CreateTable(string commandText)
        {
            using (IDbCommand dbCommand = _connection.CreateCommand())
            {
                dbCommand.CommandText = commandText;
                dbCommand.ExecuteNonQuery();
            }
        }

        protected virtual void UpdateTrackersList(string path)
        {
            string trackersFile = System.IO.Path.Combine(path, StatsStorageConst.TrackersListUpdate);
            if (!FileSystem.File.Exists(trackersFile))
            {
                _logger?.LogInformation("Trackers list update is not available");
                return;
            }
            // The list version is the file's last write time in whole seconds since the Unix epoch
            // (UTC); the list is reloaded only when this differs from the stored value, so a file
            // rewritten with a new time triggers a reload.
            long timestamp = (long)(FileSystem.File.GetLastWriteTimeUtc(trackersFile) - DateTime.UnixEpoch).TotalSeconds;
            if (GetTrackersListVersion() == timestamp)
            {
                return;
            }
            try
            {
                string trackersjson;
                using (var trackersReader = new System.IO.StreamReader(trackersFile))
                {
                    trackersjson = trackersReader.ReadToEnd();
                }
                // The file is a JSON object mapping each tracker name to an array of numbers; only
                // elements 2 and 3 are used, so an array shorter than four throws and lands in the
                // general catch.
                Dictionary<string, long[]> trackerDictionary = JObject.Parse(trackersjson).ToObject<Dictionary<string, long[]>>();
                using (IDbTransaction tx = _connection.BeginTransaction())
                {
                    using (IDbCommand dbCommand = _connection.CreateCommand())
                    {
                        foreach (var item in trackerDictionary)
                        {
                            // The tracker name has its single quotes doubled like the names in
                            // UpdateStats; the two numbers are inserted as they are.
                            dbCommand.CommandText = string.Format(StatsStorageConst.UpdateTrackersListCommand, item.Key.Replace("'", "''"), item.Value[2], item.Value[3]);
                            dbCommand.ExecuteNonQuery();
                        }
                        // The new version is written in the same transaction as the rows, so if
                        // any row fails neither rows nor version are kept and the next start tries
                        // again.
                        dbCommand.CommandText = string.Format(StatsStorageConst.SetTrackersListVersionCommand, timestamp);
                        dbCommand.ExecuteNonQuery();
                        tx.Commit();
                    }
                }
            }
            catch (JsonException ex)
            {
                _logger?.LogError(ex.Message);
                // A file that does not parse is deleted, so later starts log that no update is
                // available instead of retrying; other errors keep the file.
                FileSystem.File.Delete(trackersFile);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 when the version table has no row or the read fails, so a file with a later
        /// write time is loaded.
        /// </summary>
        protected long GetTrackersListVersion()
        {
            try
            {
                using (IDbCommand dbCommand = _connection.CreateCommand())
                {
                    dbCommand.CommandText = StatsStorageConst.GetTrackersListVersionCommand;
                    using (IDataReader reader = dbCommand.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            return 0;
                        }
                        return (long)reader["timestamp"];
                    }
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        protected void UpdateCleanupTime()
        {
            using (IDbCommand dbCommand = _connection.CreateCommand())
            {
                dbCommand.CommandText = StatsStorageConst.GetOldestRecordCommand;
                DateTimeOffset date;
                // No row, SQL NULL or a non-text value gives null from the as cast; TryParse then
                // fails and the current time is used, so an empty stats table records now.
                if (!DateTimeOffset.TryParse(dbCommand.ExecuteScalar() as string, out date))
                {
                    date = DateTimeOffset.Now;
                }
                _localStorage.setValue("statsLastCleanupDate", date.ToUnixTimeMilliseconds());
            }
        }
    }

#pragma warning disable IDE1006 // Naming Styles
    internal struct Tracker
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("fp")]
        public int Fp { get; set; }
    }
    internal struct HostStats
    {
        [JsonProperty("version")]
        public int Version { get; set; }
        [JsonProperty("host")]
        public string Host { get; set; }
        [JsonProperty("trackers")]
        public List<Tracker> Trackers { get; set; }
    }
    public class TrackerTypeReport
    {
        /// <summary>
        /// Indexed by level: 0 low, 1 mid, 2 high. It is hidden from JSON, which sees only the
        /// three named properties backed by it.
        /// </summary>
        [JsonIgnore]
        public long[] _trackerLevel = new long[3];
        [JsonProperty("low")]
        public long Low { get => _trackerLevel[0]; set => _trackerLevel[0] = value; }
        [JsonProperty("mid")]
        public long Mid { get => _trackerLevel[1]; set => _trackerLevel[1] = value; }
        [JsonProperty("high")]
        public long High { get => _trackerLevel[2]; set => _trackerLevel[2] = value; }
    }
    public class TrackersInfo
    {
        [JsonIgnore]
        public TrackerTypeReport[] _trackerType = new TrackerTypeReport[] { new TrackerTypeReport(), new TrackerTypeReport(), new TrackerTypeReport(), new TrackerTypeReport() };
        [JsonProperty("ads")]
        public TrackerTypeReport Ads { get => _trackerType[0]; set => _trackerType[0] = value; }
        [JsonProperty("soc")]
        public TrackerTypeReport Soc { get => _trackerType[1]; set => _trackerType[1] = value; }
        [JsonProperty("ecom")]
        public TrackerTypeReport Ecom { get => _trackerType[2]; set => _trackerType[2] = value; }
        [JsonProperty("misc")]
        public TrackerTypeReport Misc { get => _trackerType[3]; set => _trackerType[3] = value; }
    }
    public struct HostInfo
    {
        [JsonProperty("host")]
        public string Host { get; set; }
        /// <summary>
        /// Serialized under the short key tr.
        /// </summary>
        [JsonProperty("tr")]
        public long TrackersCount { get; set; }
    }
    public class HostReport
    {
        [JsonProperty("version")]
        public int Version { get; set; }
        [JsonProperty("days")]
        public long Days { get; set; }
        [JsonProperty("offset")]
        public long Offset { get; set; }
        /// <summary>
        /// The count the caller asked for, 0 included, not the number of hosts returned.
        /// </summary>
        [JsonProperty("count")]
        public long Count { get; set; }
        [JsonProperty("total")]
        public long Total { get; set; }
        [JsonProperty("hosts")]
        public List<HostInfo> Hosts { get; set; }
    }
    public class TrackerReport
    {
        [JsonProperty("version")]
        public int Version { get; set; }
        [JsonProperty("host")]
        public string Host { get; set; }
        [JsonProperty("days")]
        public long Days { get; set; }
        [JsonProperty("fp")]
        public int Fp { get; set; }

        [JsonProperty("trackers")]
        public TrackersInfo Trackers { get; set; }
    }
#pragma warning restore IDE1006 // Naming Styles
}
