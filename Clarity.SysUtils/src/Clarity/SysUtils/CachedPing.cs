using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;

namespace Clarity.SysUtils
{
    /// <summary>
    ///     The answer of a host to a ping, kept for a few minutes so that polling does not ping it each time.
    /// </summary>
    public class CachedPing
    {
        private static readonly TimeSpan KeepFor = TimeSpan.FromMinutes(5);
        private static readonly ConcurrentDictionary<string, CachedPing> Pings = new ConcurrentDictionary<string, CachedPing>(StringComparer.OrdinalIgnoreCase);

        public PingReply Reply { get; private set; }

        public DateTime ReplyDate { get; private set; }

        public bool IsError { get; private set; }

        public string ErrorMessage { get; private set; }

        /// <summary>
        ///     The last answer of the host if it is recent, else pings it now (a failed ping is an error, not an exception).
        /// </summary>
        public static CachedPing Get(string host)
        {
            if (Pings.TryGetValue(host, out var cached) && DateTime.Now - cached.ReplyDate < KeepFor)
            {
                return cached;
            }

            var ping = new CachedPing { ReplyDate = DateTime.Now };
            try
            {
                using (var sender = new Ping())
                {
                    ping.Reply = sender.Send(host, 3000);
                }
            }
            catch (Exception ex)
            {
                ping.IsError = true;
                ping.ErrorMessage = (ex.InnerException ?? ex).Message;
            }

            Pings[host] = ping;
            return ping;
        }
    }
}
