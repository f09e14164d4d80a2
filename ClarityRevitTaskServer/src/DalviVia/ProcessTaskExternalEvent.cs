using Autodesk.Revit.UI;
using System;
using Document = Autodesk.Revit.DB.Document;
using Module = DalviVia.ExternalApp;

namespace DalviVia
{
    class ProcessTaskExternalEvent : IExternalEventHandler {

        /// <summary>
        /// Name assigned to the external event, for GetName method
        /// </summary>
        public string GetName() { return "Process Task External Event"; }

        /// <summary>
        /// This method is called when the Revit looks and sees
        /// that this External Event has been raised and is pending
        /// to run.  This method is where the twain shall meet!
        /// </summary>
        public void Execute(UIApplication app) {
            try {
                // Every Event gets a chance!
                Module.GetSingleton().Pulse();              
            }
            catch (Exception) {}
        }
    }
}
