using System;

namespace Clarity.SkyScraperApiProxy
{
    public static class BIM360Consts
    {
        /// <summary>
        /// Regions the store keeps data in.
        /// </summary>
        public static readonly string[] ValidRegions = { "US", "EMEA", "APAC", "AUS", "JPN", "DEU", "IND", "GBR", "CAN" };

        /// <summary>
        /// Custom attribute that carries a file's content hash between syncs.
        /// </summary>
        internal const string ClarityHashAttributeName = "ClarityHash";

        internal static bool IsClarityHash(string attributeName)
        {
            return string.Equals(attributeName, ClarityHashAttributeName, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The OAuth token for the store is missing or refused.
    /// </summary>
    public class AccessTokenException : ApplicationException
    {
        public AccessTokenException(string message) : base(message)
        {
        }
    }
}
