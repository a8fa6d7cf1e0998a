using System;
using System.Collections.Generic;
using Aggregator.Agent.Core.Extensions;
using log4net;

namespace Aggregator.Agent.Extensions
{
    internal static class DictionaryExtensions
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DictionaryExtensions));

        /// <summary>
        /// Missing, empty or unconvertible values yield default(T), e.g. 0 for int.
        /// </summary>
        internal static T Get<T>(this IDictionary<string, string> settings, string key)
        {
            return Get(settings, key, default(T));
        }

        internal static T Get<T>(this IDictionary<string, string> settings, string key, T defaultValue)
        {
            if (!settings.ContainsKey(key))
            {
                return defaultValue;
            }

            var valueString = settings[key];

            // Null or empty values count as absent instead of failing conversion.
            if (String.IsNullOrEmpty(valueString))
            {
                return defaultValue;
            }

            try
            {
                Type enumType = typeof(T);

                // Convert.ChangeType cannot turn a string into an enum, so enums get a
                // case-insensitive parse.
                if (enumType.IsEnum)
                {
                    return Enum<T>.ParseIgnoringCase(valueString, defaultValue);
                }

                return (T)Convert.ChangeType(valueString, enumType);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers always receive a value.
                Log.ErrorFormat("Could not convert {0} from dictionary: {1}", key, ex.Message);
                return defaultValue;
            }
        }
    }
}
