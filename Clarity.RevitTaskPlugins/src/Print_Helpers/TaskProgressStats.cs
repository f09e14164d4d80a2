/*
 * Turns a count of work items into progress percentages for an ITaskProgressCallback. InitCount
 * spreads 80 percent over the items, each OnProgress call advances by one share, and
 * SetProgressConstant jumps to a fixed value. All methods share one running total. OnProgress and
 * SetProgressConstant do nothing until InitCount receives a positive count.
 */
using Telsavia.PluginAPI;
using static Telsavia.PluginAPI.PluginExtraData;

namespace Telsavia.RevitTaskPlugins.Print_Helpers
{
    internal class TaskProgressStats
    {
        ITaskProgressCallback _progressCallback;
        double _oneItemPercentage;
        double _totalPercentComplete;

        internal static TaskProgressStats Get(ITaskProgressCallback pCallback)
        {
            return new TaskProgressStats(pCallback);
        }
        private TaskProgressStats(ITaskProgressCallback pCallback)
        {
            _progressCallback = pCallback;
        }
        internal void InitCount(int maxCount)
        {
            if (maxCount <= 0)
            {
                _oneItemPercentage = -1;
            }
            else
            {
                // Items share 80 percent; for example, 4 items advance 20 each and reach 80 after
                // the last. A count of zero or less sets -1, which disables stepping and constant
                // updates.
                _oneItemPercentage = (80.0/maxCount);
            }
            _totalPercentComplete = 0;
        }

        private bool isValid()
        {
            // Once the total exceeds 100, further OnProgress calls are ignored.
            return _oneItemPercentage > 0 && _totalPercentComplete <= 100;
        }

        private int getNext()
        {
            _totalPercentComplete += _oneItemPercentage;
            return (int)_totalPercentComplete;
        }

        public void SetProgressMessage(string progressMsg)
        {
            if (_progressCallback == null)
            {
                return;
            }
            // Reports the current total without advancing it.
            _progressCallback.OnProgress((int)_totalPercentComplete, progressMsg);
        }

        public void SetProgressConstant(int percentage, string progressMsg)
        {
            if (_oneItemPercentage <= 0)
            {
                return;
            }
            if (_progressCallback == null)
            {
                return;
            }
            // Overwrites the running total, so later OnProgress steps continue from this
            // percentage.
            _totalPercentComplete = percentage;
            _progressCallback.OnProgress(percentage, progressMsg);
        }

        public void OnProgress(string progressMsg)
        {
            if (!isValid())
            {
                return;
            }
            if (_progressCallback == null)
            {
                return;
            }
            int next = getNext();
            // Clamps when calls outnumber the initial count: a sixth call with 4 items reaches 120
            // and reports 100.
            if (next > 100)
            {
                _progressCallback.OnProgress(100, progressMsg);
                return;
            }
            _progressCallback.OnProgress(next, progressMsg);
        }
        public int TotalPercentComplete { get { return (int)_totalPercentComplete; } }
    }
}
