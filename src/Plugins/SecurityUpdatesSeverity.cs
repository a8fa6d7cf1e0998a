/*
 * Security update severity levels, with None as the zero default.
 */
namespace Aggregator.Agent.Plugins
{
    internal enum SecurityUpdatesSeverity
    {
        None = 0,
        Critical,
        Important,
        Moderate,
        Low
    }
}
