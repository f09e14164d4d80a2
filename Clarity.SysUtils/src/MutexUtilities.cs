using System;
using System.Security.AccessControl;
using System.Threading;

namespace Clarity.SysUtils
{
    public static class MutexUtilities
    {
        /// <summary>
        ///     True while some process holds a handle on the named mutex.
        /// </summary>
        public static bool DoesMutexExist(string name)
        {
            try
            {
                if (Mutex.TryOpenExisting(name, out var mutex))
                {
                    mutex.Dispose();
                    return true;
                }

                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // created by another user whose rights keep us out: it exists.
                return true;
            }
        }

        /// <summary>
        ///     Opens the named mutex, creating it unowned when it does not exist; the caller waits on it.
        /// </summary>
        public static Mutex GetMutexByName(this string name, Action<string> log)
        {
            try
            {
                var mutex = new Mutex(false, name, out var createdNew);
                log?.Invoke((createdNew ? "Created mutex " : "Opened existing mutex ") + name);
                return mutex;
            }
            catch (UnauthorizedAccessException ex)
            {
                log?.Invoke($"Opening mutex {name} created by another user: {ex.Message}");
                return Mutex.OpenExisting(name, MutexRights.Synchronize | MutexRights.Modify);
            }
        }
    }
}
