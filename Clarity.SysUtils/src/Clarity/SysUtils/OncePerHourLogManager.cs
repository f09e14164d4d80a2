using System;
using System.Collections.Generic;

namespace Clarity.SysUtils
{
    /// <summary>
    ///     Passes a message on to the log at most once an hour: a message that repeats within the hour is dropped.
    /// </summary>
    public class OncePerHourLogManager
    {
        private readonly Action<string, bool> _log;
        private readonly Dictionary<string, DateTime> _lastLogged = new Dictionary<string, DateTime>();

        public OncePerHourLogManager(Action<string, bool> log)
        {
            _log = log;
        }

        public void Log(string message, bool visible)
        {
            lock (_lastLogged)
            {
                if (_lastLogged.TryGetValue(message, out var last) && DateTime.UtcNow - last < TimeSpan.FromHours(1))
                {
                    return;
                }

                _lastLogged[message] = DateTime.UtcNow;
            }

            _log?.Invoke(message, visible);
        }
    }
}
