/*
 * Reads application settings from the configuration file's appSettings section, with typed getters
 * layered on one string lookup. The typed getters fall back to the caller's default when a key is
 * missing or its text does not parse, so callers never see a parse exception. GetStringList
 * instead returns null for a missing or empty key.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace ClarityTaskService
{
    internal static class ConfigUtility
    {
        /// <summary>
        /// Any exception while reading the configuration is swallowed and the default returned
        /// instead.
        /// </summary>
        internal static string GetString(string keyword, string defaultValue)
        {
            try
            {
                string value = ConfigurationManager.AppSettings[keyword];
                if (value == null)
                {
                    return defaultValue;
                }

                return value;
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// Passes null as the default so the typed getters can tell a missing key from a present
        /// one.
        /// </summary>
        internal static string GetString(string keyword)
        {
            return GetString(keyword, null);
        }

        internal static double GetDouble(string keyword, double defaultValue)
        {
            string val = GetString(keyword);
            if (val == null)
            {
                return defaultValue;
            }
            // TryParse overwrites the initial value; parsing uses the current culture, e.g. "1.5"
            // gives 1.5 and "abc" gives defaultValue.
            double parsed = -1;
            if (double.TryParse(val, out parsed))
            {
                return parsed;
            }
            else
            {
                return defaultValue;
            }
        }

        internal static long GetLong(string keyword, long defaultValue)
        {
            string val = GetString(keyword);
            if (val == null)
            {
                return defaultValue;
            }
            long parsed = -1;
            if (long.TryParse(val, out parsed))
            {
                return parsed;
            }
            else
            {
                return defaultValue;
            }
        }

        internal static bool GetBool(string keyword, bool defaultValue)
        {
            string val = GetString(keyword);
            if (val == null)
            {
                return defaultValue;
            }
            bool parsed = false;
            // Only "true" or "false" in any letter case parse, so "1" or "yes" returns the
            // default.
            if (bool.TryParse(val, out parsed))
            {
                return parsed;
            }
            else
            {
                return defaultValue;
            }
        }

        internal static DateTime GetDateTime(string keyword, DateTime defaultValue)
        {
            string val = GetString(keyword);
            if (val == null)
            {
                return defaultValue;
            }
            DateTime parsed = DateTime.Now;
            if (DateTime.TryParse(val, out parsed))
            {
                return parsed;
            }
            else
            {
                return defaultValue;
            }
        }

        internal static IList<string> GetStringList(string keyword)
        {
            string val = GetString(keyword);
            if (val == null)
            {
                return null;
            }
            // The value is already known to be non-null here, so only an empty string returns
            // null.
            if (string.IsNullOrEmpty(val))
            {
                return null;
            }
            // Splits on commas without trimming, so "a, b" yields "a" and " b", and "a,,b" keeps
            // an empty middle entry.
            return new List<string>(val.Split(','));
        }
    }
}
