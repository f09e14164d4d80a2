using System;

namespace Clarity.Tasks.Helpers
{
    internal static class SecurityHelper
    {
        /// <summary>
        /// The service token: a keyed hash of the salt and the current UTC hour, which the server
        /// computes the same way.
        /// </summary>
        internal static string GenerateServiceToken()
        {
            return GenerateServiceToken(0);
        }

        /// <param name="tweakHour">hours added to the clock, for a server whose clock is an hour off</param>
        internal static string GenerateServiceToken(int tweakHour)
        {
            string saltSeed = "SALT_SEED_PLACEHOLDER";
            DateTime utcTime = DateTime.Now.ToUniversalTime().AddHours(tweakHour);
            return EncryptionHelper.HashToReadable(saltSeed + utcTime.ToString("ddMMyyyyhh"), "HASHING_SECRET_PLACEHOLDER");
        }
    }
}
