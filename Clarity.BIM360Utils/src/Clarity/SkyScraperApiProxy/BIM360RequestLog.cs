/*
 * Keeps a thread-safe tally of requests, keyed by the upper-case method and the address with its
 * id-like parts replaced by '*'. LogConsolidated prints one line per key, sorted by key.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using RestSharp;

namespace Clarity.SkyScraperApiProxy
{
    /// <summary>
    /// Counts the requests sent, by method and address with the ids left out.
    /// </summary>
    public class BIM360RequestLog
    {
        private static readonly Regex Ids = new Regex(@"(?<=/)[^/?]*[:.%][^/?]*|(?<=/)[0-9a-fA-F-]{20,}(?=/|$)|\?.*$");
        private readonly ConcurrentDictionary<string, int> _counts = new ConcurrentDictionary<string, int>();

        internal void Add(Method method, string resource)
        {
            _counts.AddOrUpdate(method.ToString().ToUpper() + " " + Ids.Replace(resource ?? "", "*"), 1, (k, n) => n + 1);
        }

        public string LogConsolidated()
        {
            return string.Join("\n", _counts.OrderBy(c => c.Key).Select(c => $"{c.Key}: {c.Value}"));
        }
    }
}
