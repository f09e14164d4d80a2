using System;

namespace Clarity.SkyScraperApiProxy
{
    /// <summary>
    /// Waits that double from one retry to the next, up to a ceiling.
    /// </summary>
    public class ExponentialBackoff
    {
        private readonly TimeSpan _firstDelay;
        private readonly TimeSpan _maxDelay;

        public ExponentialBackoff(int maxRetries, TimeSpan firstDelay, TimeSpan maxDelay)
        {
            MaxRetries = maxRetries;
            _firstDelay = firstDelay;
            _maxDelay = maxDelay;
        }

        public int MaxRetries { get; }

        /// <summary>
        /// The wait before retry number <paramref name="attempt"/> (0 for the first retry).
        /// </summary>
        public TimeSpan GetDelay(int attempt)
        {
            double ms = _firstDelay.TotalMilliseconds * Math.Pow(2, Math.Min(attempt, 30));
            return TimeSpan.FromMilliseconds(Math.Min(ms, _maxDelay.TotalMilliseconds));
        }

        public static ExponentialBackoff GetDefaultExponentalBackoff()
        {
            return new ExponentialBackoff(5, TimeSpan.FromSeconds(2), TimeSpan.FromMinutes(1));
        }
    }
}
