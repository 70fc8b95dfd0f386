/*
 * Holds the database file name, table schemas and SQL text for a browser tracker statistics store.
 * It has a Trackers_list table of tracker level and type, a Browser_stats table of per-day hits
 * joined to it, and a one-row version table for the tracker list.
 */
namespace ATTray.Components
{
    public static class StatsStorageConst
    {
        public static readonly string DbName = "stats.db";

        public static readonly string LegacyPassword = "LEGACY_PASSWORD_PLACEHOLDER";

        // TL.dat = Tracker List Update
        public static readonly string TrackersListUpdate = "TL.dat";

        // Table schemas
        public static readonly string CreateTracketsTableCommand =
            @"CREATE TABLE IF NOT EXISTS 'Trackers_list' (
                  'tracker' TEXT,
                  'level'   INTEGER,
                  'type'    INTEGER,
                  PRIMARY KEY('tracker'))";

        /// <summary>
        /// The primary key (date, host, tracker), used with INSERT OR REPLACE in
        /// UpdateStatsCommand, keeps one row per tracker per host per day. A repeat hit on the same
        /// day overwrites fingerprinting.
        /// </summary>
        public static readonly string CreateStatsTableCommand =
            @"CREATE TABLE IF NOT EXISTS 'Browser_stats' (
	            'date'	NUMERIC,
	            'host'	TEXT,
	            'tracker'	TEXT,
	            'fingerprinting'	NUMERIC,
	            PRIMARY KEY('date','host','tracker'),
	            FOREIGN KEY('tracker') REFERENCES 'Trackers_list'('tracker') ON INSERT NO ACTION ON UPDATE NO ACTION)";

        /// <summary>
        /// The commands below write and read only row id 0, so the table holds a single timestamp.
        /// </summary>
        public static readonly string CreateVersionTableCommand =
            "CREATE TABLE IF NOT EXISTS 'TrackersListVersion' ('id' INTEGER, 'timestamp' NUMERIC,	PRIMARY KEY('id'))";

        // Queries
        public static readonly string SetTrackersListVersionCommand =
            @"INSERT OR REPLACE INTO TrackersListVersion(id, timestamp) VALUES(0, {0})";

        public static readonly string GetTrackersListVersionCommand =
            "SELECT timestamp from TrackersListVersion WHERE id = 0";

        /// <summary>
        /// Composite-format placeholders {0} to {2} are filled in by the caller; the quoted ones
        /// are text and the others numbers.
        /// </summary>
        public static readonly string UpdateTrackersListCommand =
            @"INSERT OR REPLACE INTO Trackers_list (tracker, level, type) VALUES ('{0}', {1},  {2})";

        public static readonly string UpdateStatsCommand =
            @"INSERT OR REPLACE INTO Browser_stats (date, host, tracker, fingerprinting) VALUES (DATE('now'), '{0}', '{1}',  {2})";

        public static readonly string ClearAllStatsCommand =
            "DELETE FROM Browser_stats";

        public static readonly string FingerprintingQueryCommand =
            @"SELECT count(fingerprinting) from Browser_stats 
            WHERE (@dateOffset is NULL OR date > @dateOffset) 
            AND (@host is NULL OR host = @host)
            AND fingerprinting = 1";

        public static readonly string TrackerTypeLevelQueryCommand =
           @"SELECT t.type, level, count(level) 'level_count' from Browser_stats b
            INNER JOIN Trackers_list t ON b.tracker = t.tracker
            WHERE (@dateOffset is NULL OR date > @dateOffset) 
            AND (@host is NULL OR host = @host)
            GROUP BY t.type, t.level";

        public static readonly string HostTrackersQueryCommand =
           @"SELECT host, COUNT(DISTINCT tracker) from Browser_stats 
            WHERE (@dateOffset is NULL OR date > @dateOffset) 
            GROUP BY host 
            ORDER BY COUNT(host) DESC
            LIMIT @count OFFSET @offset";

        /// <summary>
        /// Counts host groups with the same date filter, giving the total for paging
        /// HostTrackersQueryCommand.
        /// </summary>
        public static readonly string HostTrackersCountQueryCommand =
           @"SELECT COUNT(*) FROM (SELECT host, COUNT(DISTINCT tracker) from Browser_stats
            WHERE (@dateOffset is NULL OR date > @dateOffset) 
            GROUP BY host)";

        /// <summary>
        /// MIN returns NULL on an empty table.
        /// </summary>
        public static readonly string GetOldestRecordCommand =
           @"SELECT MIN(date) FROM Browser_stats";

        /// <summary>
        /// Date modifier fragment; with {0} = 7 it becomes " -7 day".
        /// </summary>
        public static readonly string DateClose = " -{0} day";

        public static readonly int StatsSchemaVersion = 1;
    }
}
