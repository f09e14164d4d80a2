/*
 * Keeps two in-memory records of projects: valid project objects by ID, and the IDs already
 * visited, each with whether it was valid.
 */
using System;
using System.Collections.Generic;
using Clarity.BIM360Utils.Models;

namespace Clarity.BIM360Utils.Cache
{
    public class BIM360ProjectCache
    {
        readonly Dictionary<string, bool> _projectsVisited = new Dictionary<string, bool>();
        readonly Dictionary<string, BIM360Project> _validProjects = new Dictionary<string, BIM360Project>();

        public void Add( BIM360Project proj)
        {
            // A duplicate ID is ignored, so the first project added for an ID stays.
            if (_validProjects.ContainsKey(proj.GetID()))
                return;
            _validProjects.Add(proj.GetID(), proj);
        }

        public void Remove(BIM360Project proj)
        {
            if (_validProjects.ContainsKey(proj.GetID()))
                _validProjects.Remove(proj.GetID());
        }

        public BIM360Project Get(string id)
        {
            if (!_validProjects.ContainsKey(id))
                return null;
            return _validProjects[id];
        }

        internal void LogIfVisitedBefore(string id, string name, bool valid, Action<string> log)
        {
            // Only the first visit records the validity flag; later visits just log and leave the
            // stored flag unchanged.
            if (_projectsVisited.ContainsKey(id))
            {
                log($"Already visited BIM360 project : {name}");
                return;
            }
            _projectsVisited.Add(id, valid);
        }

        internal bool VistedAndInvalid(string id)
        {
            // An ID never visited counts as not invalid.
            if (!_projectsVisited.ContainsKey(id))
                return false;
            return !_projectsVisited[id];
        }
    }
}
