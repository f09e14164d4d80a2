/*
 * Holds ProjectWisePluginSettings by id string in one dictionary for the lifetime of the instance.
 * Add keeps the first settings stored for an id. Remove and Get accept ids that were never added,
 * and Get then returns null.
 */
using Clarity.ProjectWiseFileAccessor;
using ProjectWiseBridge;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Clarity.ProjectWiseFileAccessor
{
    internal class ProjectWiseLoginSettingsCache
    {
        private IDictionary<string, ProjectWisePluginSettings> _settingsForProjectWiseProject = new Dictionary<string, ProjectWisePluginSettings>();

        internal void Add(string id, ProjectWisePluginSettings projLogin)
        {
            // A repeated id is ignored rather than replacing the stored settings; without this
            // check Dictionary.Add would throw on the duplicate key.
            if (this._settingsForProjectWiseProject.ContainsKey(id))
                return;

            this._settingsForProjectWiseProject.Add(id, projLogin);
        }

        internal void Remove(string id, ProjectWisePluginSettings projLogin)
        {
            if (this._settingsForProjectWiseProject.ContainsKey(id))
                this._settingsForProjectWiseProject.Remove(id);
        }

        internal ProjectWisePluginSettings? Get(string id)
        {
            if (this._settingsForProjectWiseProject.ContainsKey(id))
                return this._settingsForProjectWiseProject[id];
            return null;
        }
    }
}
