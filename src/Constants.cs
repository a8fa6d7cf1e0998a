/*
 * Shared string constants: plugin names, and Windows performance counter category and instance
 * names.
 */
namespace Aggregator.Agent
{
    public static class Constants
    {
        // Known plugin names
        public const string PLUGIN_PERFORMANCE_MONITOR = "PerfMon";
        public const string PLUGIN_SQL_SERVER = "SQLServer";

        // Windows perfmon related constants.
        public const string PERFMON_INSTANCE_NAME_TOTAL         = "_Total";
        /// <summary>
        /// LogicalDisk and PhysicalDisk are separate Windows counter categories: the first reports
        /// per volume, the second per physical drive.
        /// </summary>
        public const string PERFMON_CATEGORY_LOGICAL_DISK       = "LogicalDisk";
        public const string PERFMON_CATEGORY_PHYSICAL_DISK      = "PhysicalDisk";
        public const string PERFMON_CATEGORY_APP_POOL           = "APP_POOL_WAS";
        public const string PERFMON_CATEGORY_NET_CLR_MEMORY     = ".NET CLR Memory";
        public const string PERFMON_CATEGORY_NET_CLR_EXCEPTIONS = ".NET CLR Exceptions";
        public const string PERFMON_CATEGORY_PROCESSOR          = "Processor";
        public const string PERFMON_CATEGORY_PROCESS            = "Process";
        public const string PERFMON_CATEGORY_PAGING_FILE        = "Paging File";
    }
}
