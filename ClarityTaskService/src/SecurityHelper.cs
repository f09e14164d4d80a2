using Clarity.DistributedTasks;
using Clarity.Tasks.Helpers;
using System;
using System.Linq;

namespace ClarityTaskService
{
    static class SecurityHelper
    {
        /// <summary>
        /// Copied from RevitTaskClient
        /// Gets or sets the token.  This token is a string consisting of the following 
        /// two components: Salt and Hash (encrypted)
        /// </summary>
        /// <value>The token.</value>
        internal static string GenerateServiceToken()
        {
            string saltSeed = "SALT_SEED_PLACEHOLDER";
            DateTime utcTime = DateTime.Now;
            utcTime = utcTime.ToUniversalTime();
            return EncryptionHelper.HashToReadable(saltSeed + utcTime.ToString("ddMMyyyyhh"), "HASHING_SECRET_PLACEHOLDER");
        }

        internal static string GenerateServiceToken(int tweakHour)
        {
            string saltSeed = "SALT_SEED_PLACEHOLDER";
            DateTime utcTime = DateTime.Now;
            utcTime = utcTime.ToUniversalTime();
            // This tweak prevents against possible hours change (ex. daylight saving)
            utcTime = utcTime.AddHours(tweakHour);
            return EncryptionHelper.HashToReadable(saltSeed + utcTime.ToString("ddMMyyyyhh"), "HASHING_SECRET_PLACEHOLDER");
        }
    }
}
