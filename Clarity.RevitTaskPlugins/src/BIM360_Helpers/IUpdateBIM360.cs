/*
 * Pushes an open Revit document into uploaded cloud models, then updates the links of a list of
 * files and publishes them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;


namespace Telsavia.RevitTaskPlugins.BIM360_Helpers
{
    interface IUpdateBIM360
    {
        bool AddOrUpdateModel(string modelName, Document docToPush, WorkSetManager worksetMgr, UploadedBim360Models uploadedModels);
        int UpdateA360ModelLinksAndPublish(string[] files, string errMsg, UploadedBim360Models uploadedModels);
    }

}
