/*
 * Translates English Windows performance counter names into the names used in the system's current
 * language. It reads the Counter values under the Perflib registry keys, each a flat string array
 * of index/name pairs. The English table maps name to index, ignoring case, and the localized
 * table maps index to name. The single instance builds both tables once, in its private
 * constructor, and Map only reads them afterwards. Any load failure leaves a table empty, in which
 * case Map returns its input unchanged.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace Aggregator.Agent.Context
{
    /// <summary>
    /// This class implements a singleton with multiple instance variables that are 
    /// tightly bound over its lifespan. For example, the English table must load 
    /// successfully in order for the localized table to load.
    /// </summary>
    public sealed class PerfMapper
    {
        /// <summary>
        /// Built by the static initializer, so every caller of Instance gets this one object.
        /// </summary>
        private static readonly PerfMapper instance = new PerfMapper();

        private readonly ILog Log = LogManager.GetLogger(typeof(PerfMapper));

        private readonly Dictionary<string, int> English;

        private readonly Dictionary<int, string> Localized;

        public static PerfMapper Instance => instance;

        /// <summary>
        /// Uses two lookups: name to index, then index to localized name. Example: with pairs
        /// "10","Processor" in English and "10","Prozessor" locally, Map("processor") returns
        /// "Prozessor". A name missing from either table comes back as given.
        /// </summary>
        public string Map(string text)
        {
            if (!English.ContainsKey(text))
                return text;
            var index = English[text];
            if (!Localized.ContainsKey(index))
                return text;

            return Localized[index];
        }

        /// <summary>
        /// The localized table is skipped when the English table is empty, because Map could never
        /// reach it without an English index.
        /// </summary>
        private PerfMapper()
        {
            // Load the English table
            English = LoadEnglish();

            // Attempt to load the localized table, but only if the English loaded properly
            Localized = English.Count == 0 ? new Dictionary<int, string>() : LoadLocalized();

            // Output statistics about the tables
            Log.DebugFormat("Table counts: english {0}, localized {1}", English.Count, Localized.Count);
        }

        private Dictionary<int, string> LoadLocalized()
        {
            var localized = GetCountersValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib\CurrentLanguage");
            if (localized == null)
            {
                return new Dictionary<int, string>();
            }

            var table = new Dictionary<int, string>(localized.Length / 2);
            try
            {
                // The loop steps over pairs. Stopping before Length - 1 ignores a trailing
                // unpaired item, so 5 items yield 2 pairs.
                for (var i = 0; i < localized.Length - 1; i += 2)
                {
                    if (int.TryParse(localized[i], out int index))
                    {
                        // For a duplicate index, the first name read is kept.
                        if (!table.ContainsKey(index))
                            table.Add(index, localized[i + 1]);
                    }
                    else
                    {
                        Log.WarnFormat("Could not parse localized entry {0}", localized[i]);
                        // One unparsable index discards the whole table rather than keeping a
                        // partial one.
                        table.Clear();
                        break;
                    }
                }
                return table;
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Perfmap caught an exception parsing localized table: {0}", e.Message);
                table.Clear();
                return table;
            }
        }

        private Dictionary<string, int> LoadEnglish()
        {
            var english = GetCountersValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib\009");
            if (english == null)
            {
                return new Dictionary<string, int>();
            }

            // The ignore-case comparer lets Map match names whatever their letter case.
            var table = new Dictionary<string, int>(english.Length / 2, StringComparer.InvariantCultureIgnoreCase);
            try
            {
                for (var i = 0; i < english.Length - 1; i += 2)
                {
                    if (int.TryParse(english[i], out int index))
                    {
                        // For a duplicate name, the first index read is kept.
                        if (!table.ContainsKey(english[i + 1]))
                            table.Add(english[i + 1], index);
                    }
                    else
                    {
                        Log.WarnFormat("Could not parse english entry {0}", english[i + 1]);
                        table.Clear();
                        break;
                    }
                }
                return table;
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Perfmap caught an exception parsing english table: {0}", e.Message);
                table.Clear();
                return table;
            }
        }

        private string[] GetCountersValue(string keyName)
        {
            try
            {
                string[] names = null;
                // Reads the 64-bit view of HKLM whatever the process bitness. The using blocks
                // close both keys.
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey key = hive.OpenSubKey(keyName))
                        if (key != null)
                        {
                            // A missing value yields null. A value that is not a multi-string
                            // fails the cast and is caught below.
                            names = (string[])key.GetValue("Counter");
                        }
                        else
                        {
                            Log.WarnFormat("GetCountersValue: key {0} does not exist.", keyName);
                        }
                return names;
            }
            catch (Exception e)
            {
                Log.ErrorFormat("GetCountersValue caught an exception for key {0}: {1}", keyName, e.Message);
                // Callers treat null as having no table and build an empty one.
                return null;
            }
        }
    }
}
