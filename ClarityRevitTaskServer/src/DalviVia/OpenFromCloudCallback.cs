using System;
using Autodesk.Revit.DB;

namespace DalviVia
{
    /// <summary>
    /// Answers the modeller when a cloud model opens with a conflict; keeps the log of the task that opened it.
    /// </summary>
    internal class OpenFromCloudCallback : IOpenFromCloudCallback
    {
        private readonly Action<string> _log;

        public OpenFromCloudCallback(Action<string> log)
        {
            _log = log;
        }
    }
}
