using System;
using System.Collections.Generic;
using System.Linq;

namespace ClarityTaskService
{
    /// <summary>
    /// Remembers the exceptions of an activity (e.g. "Testing Connection") for a while, so that a problem that
    /// keeps coming back is logged briefly instead of in full each time.
    /// </summary>
    internal class ExceptionHistoryItem
    {
        private static readonly TimeSpan Remembered = TimeSpan.FromMinutes(30);
        private static readonly List<ExceptionHistoryItem> _items = new List<ExceptionHistoryItem>();

        private string _activity;
        private string _exceptionType;
        private DateTime _when;

        internal static void Add(string activity, Exception ex)
        {
            lock (_items)
            {
                _items.RemoveAll(i => DateTime.Now - i._when > Remembered);
                _items.Add(new ExceptionHistoryItem { _activity = activity, _exceptionType = ex.GetType().FullName, _when = DateTime.Now });
            }
        }

        /// <summary>How many exceptions of the same type the activity had in the last 30 minutes.</summary>
        internal static int RecentExceptionsExist(string activity, Exception ex)
        {
            lock (_items)
            {
                return _items.Count(i => i._activity == activity && i._exceptionType == ex.GetType().FullName && DateTime.Now - i._when <= Remembered);
            }
        }
    }
}
