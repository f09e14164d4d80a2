/*
 * Holds one HostController per host name, finds controllers by the exact name or its upper-case
 * form, and sends a status string to each controller. GetHostProperties hands out new copies of
 * each controller's connection flags.
 */
using Clarity.DistributedTasks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClarityTaskService
{
    class Hosts
    {
        /// <summary>
        /// Uses the default case-sensitive string comparer, which is why lookups and removal retry
        /// with the upper-case name.
        /// </summary>
        private Dictionary<string, HostController> _hostControllers = new Dictionary<string, HostController>();

        public Hosts()
        {

        }

        /// <summary>
        /// Dictionary.Add throws when the same host name is added twice.
        /// </summary>
        internal void Add(string hostName, HostController hostControl)
        {
            this._hostControllers.Add(hostName, hostControl);
        }

        /// <summary>
        /// Yields lazily, so adding or removing hosts while a caller is still enumerating makes the
        /// enumeration throw.
        /// </summary>
        public IEnumerable<KeyValuePair<string, HostController>> HostControllers
        {
            get
            {
                foreach (var hostController in this._hostControllers)
                {
                    yield return hostController;
                }
            }
        }

        /// <summary>
        /// With key "HOSTA", "hostA" misses the exact lookup and hits on "HOSTA"; a key stored in
        /// mixed case is found only by its exact name. Returns null when neither matches.
        /// </summary>
        public HostController GetHostController(string name)
        {
            if (this._hostControllers.ContainsKey(name))
            {
                return this._hostControllers[name];
            }
            if (this._hostControllers.ContainsKey(name.ToUpper()))
            {
                return this._hostControllers[name.ToUpper()];
            }
            return null;
        }

        /// <summary>
        /// Tries the exact name first and falls back to the upper-case form only when the first
        /// removal fails.
        /// </summary>
        internal void RemoveHost(HostConfig hc)
        {
            if (GetHostController(hc.HostName) != null)
            {
                if (!this._hostControllers.Remove(hc.HostName))
                {
                    this._hostControllers.Remove(hc.HostName.ToUpper());
                }
            }
        }

        internal void SendStatus(string v)
        {
            foreach (var hostController in this._hostControllers)
            {
                hostController.Value.SendStatus(v);
            }
        }

        /// <summary>
        /// New HostProperties objects are built, so changing the returned values doesn't affect the
        /// controllers.
        /// </summary>
        internal IDictionary<string, HostProperties> GetHostProperties()
        {
            return this._hostControllers.ToDictionary(hc => hc.Key, hc => new HostProperties
            {
                AlreadyRegistered = hc.Value.AlreadyRegistered,
                ValidConnection = hc.Value.ValidConnection
            });

        }
    }

}
