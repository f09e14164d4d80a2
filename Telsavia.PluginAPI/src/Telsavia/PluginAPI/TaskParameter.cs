/*
 * Wraps a Clarity.DistributedTasks.TaskParameter passed as a plain object, exposing its name and
 * value read-only.
 */
using System;

namespace Telsavia.PluginAPI
{
    public class TaskParameter
    {
        private Clarity.DistributedTasks.TaskParameter _tp;

        /// <summary>
        /// Any other type, null included, fails the type test and throws ArgumentException.
        /// </summary>
        public TaskParameter(Object tpToProxy)
        {
            if (tpToProxy is Clarity.DistributedTasks.TaskParameter)
            {
                _tp = tpToProxy as Clarity.DistributedTasks.TaskParameter;
            }
            else 
                throw new ArgumentException("The object supplied must be a Clarity TaskParameter!");
        }

        public string Name { get { return _tp.Name; } }
        public string Value { get { return _tp.Value; } }

        public override string ToString()
        {
            if (_tp == null)
                return "(null?)";

            // For example, name REGION and value US give "REGION=US".
            return _tp.Name + "=" + _tp.Value;
        }

    }
}
