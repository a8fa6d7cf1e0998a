/*
 * Parses an enum name case-insensitively, so "success" gives Success. Null, empty or unknown text
 * yields the default.
 */
using System;

namespace Aggregator.Agent.Core.Extensions
{
    public static class Enum<T>
    {
        public static T ParseIgnoringCase(string value, T defaultValue)
        {
            try
            {
                return (T)System.Enum.Parse(typeof(T), value, true);
            }
            catch (ArgumentException)
            {
                // ArgumentNullException derives from ArgumentException, so a null value also lands
                // here.
                return defaultValue;
            }
        }
    }
}
