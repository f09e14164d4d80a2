// Stand-in for the BIM modeller's API: how the session calls the add-ins' event handlers. Each handler runs on its
// own; one that throws has its exception written to the journal, and the session goes on with what raised the event.
using System;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        internal void RaiseToEachHandler<T>(EventHandler<T> handlers, T args)
        {
            foreach (EventHandler<T> handler in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception ex)
                {
                    WriteJournalComment($"Exception in the event handler {handler.Method.DeclaringType?.FullName}.{handler.Method.Name}: {ex.GetType().Name}: {ex.Message}", true);
                }
            }
        }
    }
}
