using ProjectWiseBridge;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Clarity.ProjectWiseFileAccessor
{
    public class ProjectWiseLoggedInSessionsCache
    {
        private IDictionary<string, ProjectWise> _loggedInSessions = new Dictionary<string, ProjectWise>();

        public ProjectWiseLoggedInSessionsCache()
        {

        }

        internal void AddOrSet(string hash, ProjectWise projLogin)
        {
            //dont add or replace if already it is in
            if (this._loggedInSessions.ContainsKey(hash))
            { return; }

            _loggedInSessions.Add(hash, projLogin);
        }


        //occurs on clean close: destroy Logged in instances
        internal void DisposePWInstances()
        {
            //first tell PW to log out...
            foreach (KeyValuePair<string, ProjectWise> keyValuePair in _loggedInSessions)
            {
                keyValuePair.Value.Logout();
            }

            //...then dispose COM instances and child objects
            if (_loggedInSessions.Count > 0)
                _loggedInSessions.Last().Value.Dispose();

            //we also wipe out the cache
            _loggedInSessions.Clear();
        }

        internal ProjectWise? Get(string hash)
        {
            if (this._loggedInSessions.ContainsKey(hash))
                return this._loggedInSessions[hash];
            return null;
        }

        internal void Remove(string hash, ProjectWisePluginSettings projLogin)
        {
            if (this._loggedInSessions.ContainsKey(hash))
                this._loggedInSessions.Remove(hash);
        }

        /// <summary>
        /// Gets ProjectWise instance from settings
        /// </summary>
        internal ProjectWise? GetBySettings(string server, string dataSource, string user)
        {
            foreach (KeyValuePair<string, ProjectWise> keyValuePair in _loggedInSessions)
            {
                //BRIDGE32 datasources are not case sensitive
                if (keyValuePair.Value.DataSourceName.ToLower() == dataSource.ToLower() &&
                    keyValuePair.Value.GetCurrentUserName().ToLower() == user.ToLower())
                    return keyValuePair.Value;
            }

            return null;
        }

        internal bool ShouldLog(ProjectWise projectWiseLoggedIn)
        {
            var reLoginIntervalMax = 10;

            if (projectWiseLoggedIn.MinutesUntilNextForcedLogin > 10)
            { return false; }

            //forces relogin, in case auto logout has occured, every Minutes
            if (projectWiseLoggedIn.LastTimeLoggedIn > DateTime.MinValue && reLoginIntervalMax > 0)
            {
                if ((DateTime.Now - projectWiseLoggedIn.LastTimeLoggedIn).TotalMinutes < reLoginIntervalMax)
                    if ((DateTime.Now - projectWiseLoggedIn.LastTimeLoggedIn).TotalMinutes > 2) //user action must be made
                        return false;
            }

            return true;
        }
    }
}
