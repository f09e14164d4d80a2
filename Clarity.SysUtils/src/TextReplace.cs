using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Clarity.SysUtils
{
    public static class TextReplace
    {
        static readonly Regex ClarityProjectSetting = new Regex(@"\[ClarityProject[.:]([^\]]+)\]", RegexOptions.IgnoreCase);

        // A bracketed custom date format of two or more format letters and separators, e.g. [MM-dd-yyyy].
        static readonly Regex CustomDate = new Regex(@"\[(?=[^\]]*[yMdHhmsft])([-_. yMdHhmsft]{2,})\]");

        /// <summary>
        ///     Replaces every occurrence of keyword in text, ignoring case.
        /// </summary>
        public static string ReplaceKeyword(this string text, string keyword, string value)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(keyword))
            {
                return text;
            }

            return Regex.Replace(text, Regex.Escape(keyword), m => value ?? "", RegexOptions.IgnoreCase);
        }

        /// <summary>
        ///     Replaces custom date formats such as [MM-dd-yyyy] with the current date in that format.
        /// </summary>
        public static string ReplaceCustomDate(this string text, Action<string> log)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return CustomDate.Replace(text, m =>
            {
                var date = DateTime.Now.ToString(m.Groups[1].Value);
                log?.Invoke($"Replacing custom date {m.Value} with {date}");
                return date;
            });
        }

        /// <summary>
        ///     Replaces each [ClarityProject.Name] (or [ClarityProject:Name]) with the project setting so named; a
        ///     setting the project does not have is logged and its keyword left as it is.
        /// </summary>
        public static string ReplaceClarityProjectSetting(string text, IDictionary<string, string> settings, Action<string> log)
        {
            return ClarityProjectSetting.Replace(text, m =>
            {
                var value = settings.FirstOrDefault(s => string.Equals(s.Key, m.Groups[1].Value.Trim(), StringComparison.OrdinalIgnoreCase));
                if (value.Key != null)
                {
                    return value.Value ?? "";
                }

                log?.Invoke($"No Clarity project setting {m.Groups[1].Value} for {m.Value}");
                return m.Value;
            });
        }
    }
}
