/*
 * Implements Dynamo's ISchedulerThread so the owning scheduler's queued tasks run synchronously on
 * whichever thread calls ProcessAll. ProcessAll does nothing until Initialize has supplied the
 * owner, and once Shutdown is called it returns without running tasks.
 */
using Autodesk.Revit.UI;
using Dynamo.Scheduler;

namespace Clarity.ScriptTasks;

public class DynamoClarityScheduler: ISchedulerThread
{
    private IScheduler _owner;
    private readonly UIApplication _uiApp;
    private bool _shutdownRequested;
    
    public DynamoClarityScheduler(UIApplication uiApp)
    {
        _uiApp = uiApp;
    }
    public void Initialize(IScheduler owningScheduler)
    {
        _owner = owningScheduler;
    }

    public void Shutdown()
    {
        _shutdownRequested = true;
    }
    
    public void ProcessAll()
    {
        if (_shutdownRequested)
        {
            return;
        }

        if (_owner != null)
        {
            // Keeps taking tasks until the owner reports none was processed.
            while (_owner.ProcessNextTask(false))
            {
            }
        }
    }
}
