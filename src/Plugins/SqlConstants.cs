/*
 * Shared SQL Server constants: the ':' instance separator and default instance name.
 */
namespace Aggregator.Agent.Plugins
{
    internal static class SqlConstants
    {
        internal const char InstanceSeparator = ':';
        internal const string DEFAULT_MSSQL_SERVER_INSTANCE = "MSSQLSERVER";
    }
}
