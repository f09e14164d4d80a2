using System;
using System.Globalization;

namespace Clarity.DistributedTasks.Helpers
{
    internal static class ConversionHelper
    {
        #region Public Methods
        /// <summary>
        /// Attempts to convert a string to a bool - first by using the .Net version, then just by a standard 
        /// comparison
        /// </summary>
        /// <param name="val">Value to evaluate</param>
        /// <param name="outVal">The true or false value of val</param>
        /// <returns>True if a convert occurred, false if not</returns>
        public static bool ConvertStringToBool(string val, out bool outVal)
        {
            outVal = false;
            if (bool.TryParse(val, out outVal))
            {
                return true;
            }

            if (val == null)
            {
                return false;
            }

            if (val.ToUpper() == "TRUE")
            {
                outVal = true;
                return true;
            }

            if (val.ToUpper() == "FALSE")
            {
                outVal = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts a string to a double with error handling
        /// </summary>
        /// <param name="val">Value to evaluate</param>
        /// <param name="outVal">The double value of val</param>
        /// <returns>True if conversion occurred, false if val is not a double value</returns>
        public static bool ConvertStringToDouble(string val, out double outVal)
        {
            outVal = -1;
            try
            {
                return double.TryParse(val, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out outVal);
            }
            catch(Exception)
            {
                outVal = -1;
                return false;
            }
        }

        /// <summary>
        /// Converts a string into an int with error handling
        /// </summary>
        /// <param name="val">String value to convert</param>
        /// <param name="outVal">int value of val or -1 if there is an error</param>
        /// <returns>True if conversion occurred, false if not</returns>
        public static bool ConvertStringToInt(string val, out int outVal)
        {
            outVal = -1;
            if (string.IsNullOrEmpty(val))
            {
                return false;
            }
            try
            {
                outVal = Convert.ToInt32(val);
                return true;
            }
            catch (Exception)
            {
                outVal = -1;
                return false;
            }
        }

        /// <summary>
        /// Converts a string into an array of strings split on comman; returns true if the 
        /// if the key is parsable, false if not
        /// </summary>
        /// <param name="key">The key associated with the list</param>
        /// <param name="outVal">The array of values associated with the key parameter</param>
        /// <returns>True if parseable, false if not</returns>
        public static bool ConvertStringToUserList(string key, out string[] outVal)
        {
            try
            {
                var users = key;
                if (users == null)
                {
                    outVal = null;
                    return false;
                }

                outVal = users.Split(',');
                return true;
            }
            catch
            {
                outVal = null;
            }
            return false;
        }

        #endregion
    }
}
