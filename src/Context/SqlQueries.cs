/*
 * SQLite-style statements for two tables: per-schedule metric rows stamped with a log time, and
 * analyzer result backups keyed by id. Values are bound through the named parameters shown.
 */
namespace Aggregator.Agent.Context
{
    public static class SqlQueries
    {
        public static string CREATE_WINDOWSFILELOG_METRICS_TABLE = @"
            CREATE TABLE IF NOT EXISTS metrics_windowsfilelog_tracking (
                metrics_id INTEGER PRIMARY KEY,
                schedule_id INTEGER,
                value INTEGER, 
                logtime INTEGER
            );
        ";

        public static string INSERT_WINDOWSFILELOG_METRICS_LOG = @"
            INSERT INTO metrics_windowsfilelog_tracking
            (schedule_id, value, logtime)
            VALUES
            (@scheduleId, @value, @logtime)
        ";
       
        public static string GET_WINDOWSFILELOG_METRICS_LOG_COUNT = @" 
            SELECT COALESCE(SUM(value), 0) as counts
            FROM metrics_windowsfilelog_tracking
            WHERE schedule_id = @scheduleId 
            AND logtime >= @logtime
        ";

        public static string DELETE_WINDOWSFILELOG_METRICS_LOG = @" 
            DELETE
            FROM metrics_windowsfilelog_tracking
            WHERE schedule_id = @scheduleId 
            AND logtime < @logtime
        ";

        public static string CREATE_ANALYZER_RESULTS_BACKUP_TABLE = @"
            CREATE TABLE IF NOT EXISTS analyzer_results_backup (
                result_id INTEGER PRIMARY KEY,
                result TEXT
            );
        ";

        /// <summary>
        /// Reusing a result_id replaces that row's result instead of failing on the primary key.
        /// </summary>
        public static string INSERT_ANALYZER_RESULT_BACKUP = @"
            INSERT OR REPLACE INTO analyzer_results_backup (result_id, result) VALUES (@resultId, @result)
        ";

        /// <summary>
        /// Backups come back in ascending id order.
        /// </summary>
        public static string GET_ANALYZER_RESULT_BACKUPS = @"
            SELECT result FROM analyzer_results_backup ORDER BY result_id
        ";

        public static string DELETE_ANALYZER_RESULT_BACKUP = @"
            DELETE FROM analyzer_results_backup WHERE result_id = @resultId
        ";
    }
}
