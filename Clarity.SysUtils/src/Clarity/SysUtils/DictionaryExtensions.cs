using System;
using System.Collections.Generic;

namespace Clarity.SysUtils
{
    public static class DictionaryExtensions
    {
        /// <summary>
        ///     Writes each entry of the dictionary to the log, one "key: value" line each.
        /// </summary>
        public static void OutputDictionary<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, Action<string> log)
        {
            foreach (var entry in dictionary)
            {
                log($"{entry.Key}: {entry.Value}");
            }
        }
    }
}
