using System.Linq;

namespace Aggregator.Agent.Utilities
{
    public static class StringExtensions
    {
        /// <summary>
        /// The name as a class or key name: letters and digits only ("Aggregator Agent" -> "AggregatorAgent").
        /// </summary>
        public static string Classify(this string name)
        {
            return new string(name.Where(char.IsLetterOrDigit).ToArray());
        }
    }
}
