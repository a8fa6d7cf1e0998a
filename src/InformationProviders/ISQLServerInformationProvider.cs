using System.Collections.Generic;

namespace Aggregator.Agent.InformationProviders
{
    /// <summary>
    /// Standard interface to retrieve SQl server metadata, datebase metadata and sub mertrics.
    /// </summary>
    public interface ISQLServerInformationProvider
    {
        /// <summary>
        /// Gets all SQL server instances
        /// </summary>
        IEnumerable<SQLServerMetadata> GetInstances();

        /// <summary>
        /// Gets all SQL databases
        /// </summary>
        IEnumerable<SQLServerDatabaseMetadata> GetDatabases();

        /// <summary>
        /// Gets the sub-metrics for given category.
        /// </summary>
        /// <param name="mappedCategory">The mapped category.</param>
        IEnumerable<SQLServerMetadata> GetSubMetrics(string mappedCategory);
    }
}
