/*
 * Writes a Revit model's populated configuration values to the output location as one of the task
 * server's output collectors. The application, document and task are captured at construction, and
 * Collect later hands them to PopulateModelData.SerializeRevitPopulatedValues, but only when all
 * three are present and the task's scope is Model.
 */
using Autodesk.Revit.DB;
using System;
using Clarity.TaskServerCommon.Interfaces;
using Telsavia.PluginAPI;
using Clarity.RevitTaskUtils.ConfigDataCollection;
using Autodesk.Revit.ApplicationServices;
using Task = Telsavia.PluginAPI.Task;

namespace Clarity.TaskServerCommon
{
    internal class ModelConfigDataCollector : IOutputCollector
    {
        private Autodesk.Revit.ApplicationServices.Application _app;
        private Autodesk.Revit.DB.Document _doc;
        private Telsavia.PluginAPI.Task _apiTask;

        string IOutputCollector.Name { get { return "ModelConfigDataCollector"; } }
        public ModelConfigDataCollector(Autodesk.Revit.ApplicationServices.Application app, Autodesk.Revit.DB.Document doc, Telsavia.PluginAPI.Task apiTask)
        {
            _app = app;
            _doc = doc;
            _apiTask = apiTask;
        }
        public Boolean Collect(String logLocation, String outputLocation)
        {
            // Missing inputs or a non-model scope count as success with nothing written, so
            // Collect returns true on every path.
            if (_doc == null || _app == null || _apiTask == null)
            { //nothing to collect 
                return true;
            }

            if ( _apiTask.Scope != Task.TaskScopeEnum.Model ) //wrong scope
            {
                return true;
            }

            PopulateModelData.SerializeRevitPopulatedValues(_app, _doc, _apiTask, outputLocation);

            return true;
        }
    }
}
