/*
 * Keyed registry of T instances, filled either by reflecting over an assembly or through Register.
 * Discovery creates one instance of each concrete type assignable to T, reads the string value of
 * its first public property carrying CacheKeyAttribute, and stores the instance under that value.
 * GetCommand then hands out that same shared instance for every request. Keys are unique: the
 * first registration wins, and later ones are logged and rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;

namespace Aggregator.Agent.DEM.Plugins
{
    public class GenericCachingFactory<T>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(GenericCachingFactory<T>).Name);

        /// <summary>
        /// Holds one instance per key; nothing in this class removes or replaces an entry.
        /// </summary>
        private readonly Dictionary<string, T> commandCache = new Dictionary<string, T>();

        public GenericCachingFactory(Assembly assembly)
        {
            DiscoverItems(assembly);
        }

        /// <summary>
        /// Lets subclasses construct without scanning, so they can call DiscoverItems themselves.
        /// </summary>
        protected GenericCachingFactory()
        {
        }

        public T GetCommand(string command)
        {
            // Unknown keys give default(T), which is null for reference types, while a null key
            // makes the dictionary throw.
            return commandCache.ContainsKey(command) ? commandCache[command] : default(T);
        }

        protected void DiscoverItems(Assembly assembly)
        {
            Type cacheType = typeof(T);
            // One try covers the whole scan, so any exception, including a failed GetTypes, stops
            // discovery but keeps the items already added.
            try
            {
                Type[] types = assembly.GetTypes();

                foreach (Type eachType in
                    types.Where(eachType => cacheType.IsAssignableFrom(eachType) && !eachType.IsInterface &&
                                            !eachType.IsAbstract))
                {
                    FindAndAddCommands(eachType);
                }
            }
            catch (Exception e)
            {
                Log.InfoFormat("DiscoverItems caught an exception: {0}", e.Message);
            }

            Log.InfoFormat("Discovered {0} items of type {1}", commandCache.Keys.Count, cacheType.ToString());
        }

        public bool Register(string key, T item)
        {
            // Null or empty keys are refused with false, matching discovery, which also never
            // registers an empty key.
            return string.IsNullOrEmpty(key) ? false : OnRegisterChecked(key, item);
        }

        private void FindAndAddCommands(Type ct)
        {
            string cacheKey = FindCacheKey(ct);
            if (cacheKey == null)
            {
                return;
            }

            T item = default(T);
            try
            {
                // Types without a usable parameterless constructor are skipped without logging.
                item = (T)Activator.CreateInstance(ct);
            }
            catch
            {
                return;
            }
            // The as cast yields null both for a null value and for a non-string property, so both
            // take the error branch below.
            string cachedKey = ct.GetProperty(cacheKey).GetValue(item, null) as string;
            if (cachedKey == null)
            {
                Log.ErrorFormat("Unable to get value on object {0} - appears to not be a string.", item);
                return;
            }

            if (string.IsNullOrEmpty(cachedKey))
            {
                Log.InfoFormat("Invalid key found on item {0}", item.GetType().FullName);
                return;
            }
            // The duplicate result is ignored here because OnRegisterChecked already logs the
            // warning.
            OnRegisterChecked(cachedKey, item);
        }

        private string FindCacheKey(Type type)
        {
            foreach (PropertyInfo prop in type.GetProperties())
            {
                // With inherit false, the attribute must sit on the property as this type declares
                // it; the first marked property in reflection order is used.
                object cacheAttribute = prop.GetCustomAttributes(typeof(CacheKeyAttribute), false).FirstOrDefault();
                if (cacheAttribute != null)
                {
                    return prop.Name;
                }
            }
            return null;
        }

        private bool OnRegisterChecked(string key, T item)
        {
            if (!commandCache.ContainsKey(key))
            {
                commandCache[key] = item;
                return true;
            }
            else
            {
                Log.WarnFormat("Key {0} already exists", key);
                return false;
            }
        }
    }
}
