// Stand-in for the BIM modeller's API: external events, which other threads raise and the modeller runs
// on its own thread when it next idles.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    public partial class ExternalEvent
    {
        private static readonly List<ExternalEvent> Events = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _pending;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            var created = new ExternalEvent(handler);
            lock (Events)
            {
                Events.Add(created);
            }
            return created;
        }

        public void Raise()
        {
            lock (Events)
            {
                _pending = true;
            }
        }

        // Runs each raised event once, on the caller's (the modeller's) thread.
        internal static void RunPending(UIApplication app)
        {
            List<ExternalEvent> due;
            lock (Events)
            {
                due = Events.Where(e => e._pending).ToList();
                due.ForEach(e => e._pending = false);
            }
            foreach (var e in due)
            {
                e._handler.Execute(app);
            }
        }
    }
}
