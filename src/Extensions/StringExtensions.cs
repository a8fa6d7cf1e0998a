/*
 * Returns the string unchanged, empty included, or the text "(null)" when it is null, for log
 * output.
 */
namespace Aggregator.Agent
{
    public static class StringExtensions
    {
        public static string PrettyNull(this string value)
        {
            return value ?? "(null)";
        }
    }
}
