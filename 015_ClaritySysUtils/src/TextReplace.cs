using System;
using System.Text.RegularExpressions;

namespace Clarity.SysUtils
{
    public static class TextReplace
    {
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
    }
}
