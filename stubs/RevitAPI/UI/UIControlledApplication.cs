// Stand-in for the BIM modeller's API: the session as add-ins see it while they start up: the ribbon,
// the idling event and the dialog events.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
        private readonly Application _application;

        // Host side: the session's UI; the last one made is the one dialogs are shown in.
        public UIControlledApplication(Application application)
        {
            _application = application;
            ControlledApplication = new ControlledApplication(application);
            Session = this;
        }

        internal static UIControlledApplication Session { get; private set; }

        public event EventHandler<IdlingEventArgs> Idling;

        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;

        public ControlledApplication ControlledApplication { get; }

        // Host side: the ribbon panels the add-ins made.
        public IList<RibbonPanel> RibbonPanels { get; } = new List<RibbonPanel>();

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            RibbonPanels.Add(panel);
            return panel;
        }

        // Host side: the modeller is idle. Raises the idling event, then runs the external events raised since.
        public void RaiseIdling()
        {
            Idling?.Invoke(new UIApplication(_application), new IdlingEventArgs());
            ExternalEvent.RunPending(new UIApplication(_application));
        }

        // Host side: the application the add-ins run in.
        public void AddLoadedApplication(IExternalApplication application) => _application.LoadedApplications.Add(application);

        internal void RaiseDialogBoxShowing(DialogBoxShowingEventArgs args) => DialogBoxShowing?.Invoke(new UIApplication(_application), args);
    }
}
