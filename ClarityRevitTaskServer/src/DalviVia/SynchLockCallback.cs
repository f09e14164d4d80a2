using System;
using Autodesk.Revit.DB;

namespace DalviVia
{
    /// <summary>
    /// Asked by the modeller when the central model is locked by someone else: logs it and keeps waiting.
    /// </summary>
    internal class SynchLockCallback : ICentralLockedCallback
    {
        private readonly Action<string> _log;
        private readonly DateTime _start = DateTime.Now;

        public SynchLockCallback(Action<string> log)
        {
            _log = log;
        }

        public bool ShouldWaitForLockAvailability()
        {
            _log?.Invoke("The central model is locked; waiting for it since " + (DateTime.Now - _start).ToString(@"hh\:mm\:ss"));
            return true;
        }
    }
}
