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
    }
}
