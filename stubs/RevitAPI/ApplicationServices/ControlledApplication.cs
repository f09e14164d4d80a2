// Stand-in for the BIM modeller's API: the application as add-ins see it while they start up.
using System;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class ControlledApplication
    {
        private readonly Application _application;

        internal ControlledApplication(Application application) { _application = application; }

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing
        {
            add { _application.FailuresProcessing += value; }
            remove { _application.FailuresProcessing -= value; }
        }

        public string RecordingJournalFilename => _application.RecordingJournalFilename;

        public void WriteJournalComment(string comment, bool timeStamp) => _application.WriteJournalComment(comment, timeStamp);

        // Host side: the modeller has started; the sender is the application, as add-ins expect.
        public void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(_application, new ApplicationInitializedEventArgs());
    }
}
