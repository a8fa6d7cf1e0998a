/*
 * Keeps agent data in the SQLite file agent.db. Initialize must run first: it sets up the SQLite
 * provider, builds the connection string and creates both tables. After that, each method opens a
 * new connection under one lock, runs a single statement and closes it. File-log metric rows store
 * their times as DateTime ticks, and analyzer results are stored as JSON text keyed by result id,
 * then read back and deleted by that id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Aggregator.Agent.Context;
using Aggregator.Agent.Metrics;
using log4net;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace Aggregator.Agent.Services
{
    /// <summary>
    /// The agent's local SQLite store in the home directory (tables of Context/SqlQueries.cs).
    /// </summary>
    internal sealed class LocalStorageService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LocalStorageService));

        private static readonly LocalStorageService instance = new LocalStorageService();

        internal static LocalStorageService Instance => instance;

        /// <summary>
        /// Serializes all database access across threads; each call holds the lock for the whole
        /// open, execute and close cycle.
        /// </summary>
        private readonly object Lock = new object();

        /// <summary>
        /// Null until Initialize has built it.
        /// </summary>
        private string connectionString;

        private LocalStorageService()
        {
        }

        internal void Initialize()
        {
            try
            {
                // Sets up the native SQLite provider, which must happen before the first
                // connection opens.
                SQLitePCL.Batteries_V2.Init();
                connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(AgentContext.HomeDirectory, "agent.db") }.ToString();
                Execute(SqlQueries.CREATE_WINDOWSFILELOG_METRICS_TABLE, null);
                Execute(SqlQueries.CREATE_ANALYZER_RESULTS_BACKUP_TABLE, null);
                Log.InfoFormat("Local storage ready: {0}", connectionString);
            }
            catch (Exception ex)
            {
                // A failure is logged, not rethrown, so agent start-up continues.
                Log.ErrorFormat("Unable to initialize local storage: {0}", ex.Message);
            }
        }

        internal void InsertWindowsFileLogMetric(int scheduleId, int value, DateTime logTime)
        {
            Execute(SqlQueries.INSERT_WINDOWSFILELOG_METRICS_LOG, command =>
            {
                command.Parameters.AddWithValue("@scheduleId", scheduleId);
                command.Parameters.AddWithValue("@value", value);
                // Time is stored as ticks (100 ns units since 0001-01-01), so time comparisons in
                // SQL are plain integer comparisons.
                command.Parameters.AddWithValue("@logtime", logTime.Ticks);
            });
        }

        internal void DeleteWindowsFileLogMetric(int scheduleId, DateTime olderThan)
        {
            Execute(SqlQueries.DELETE_WINDOWSFILELOG_METRICS_LOG, command =>
            {
                command.Parameters.AddWithValue("@scheduleId", scheduleId);
                command.Parameters.AddWithValue("@logtime", olderThan.Ticks);
            });
        }

        internal int GetWindowsFileLogMetricCount(int scheduleId, DateTime since)
        {
            // ExecuteScalar returns the first column of the first row; Convert.ToInt32 narrows the
            // SQLite integer, a long, to int.
            return Convert.ToInt32(Execute(SqlQueries.GET_WINDOWSFILELOG_METRICS_LOG_COUNT, command =>
            {
                command.Parameters.AddWithValue("@scheduleId", scheduleId);
                command.Parameters.AddWithValue("@logtime", since.Ticks);
            }));
        }

        internal void BackupAnalyzerResult(AnalyzerResult result)
        {
            Execute(SqlQueries.INSERT_ANALYZER_RESULT_BACKUP, command =>
            {
                command.Parameters.AddWithValue("@resultId", result.Id);
                // The whole result is stored as JSON so GetBackedUpAnalyzerResults can rebuild it.
                command.Parameters.AddWithValue("@result", JsonConvert.SerializeObject(result));
            });
        }

        internal void DeleteAnalyzerResultBackup(AnalyzerResult result)
        {
            Execute(SqlQueries.DELETE_ANALYZER_RESULT_BACKUP, command => command.Parameters.AddWithValue("@resultId", result.Id));
        }

        internal List<AnalyzerResult> GetBackedUpAnalyzerResults()
        {
            var results = new List<AnalyzerResult>();
            // Uses a data reader instead of Execute because every row is needed, not one scalar;
            // it takes the same lock.
            lock (Lock)
            {
                using (var connection = new SqliteConnection(connectionString))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = SqlQueries.GET_ANALYZER_RESULT_BACKUPS;
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Column 0 of each row is parsed as JSON into an AnalyzerResult.
                                results.Add(JsonConvert.DeserializeObject<AnalyzerResult>(reader.GetString(0)));
                            }
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Shared path for single statements. Each call gets a new connection, the callback adds
        /// parameters (null for none), and ExecuteScalar returns null for statements that produce
        /// no rows.
        /// </summary>
        private object Execute(string sql, Action<SqliteCommand> addParameters)
        {
            lock (Lock)
            {
                using (var connection = new SqliteConnection(connectionString))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        addParameters?.Invoke(command);
                        return command.ExecuteScalar();
                    }
                }
            }
        }
    }
}
