using System.Linq;
using dTask = Clarity.DistributedTasks.Task;
using Clarity.BIM360Utils.Validator;
using Microsoft.Win32;
using System;

namespace DalviVia
{
    public static class BIM360Utils
    {
        #region Methods

        public static string GetCollaborationForRevitDirectory()
        {
            string subKeyAddin = String.Format(@"SOFTWARE\Autodesk\Revit\{0}\Add-Ons\", RevitApplication.GetRevitVersion());
            //Sets names to search for in regsitry
            string collaborationAddinName = @"Collaboration for Revit";
            string cloudModelsAddinName = @"Cloud Models for Revit";
            //Variable that returns the value
            string collaborationPath = string.Empty;
            //Read in addin numbers from the registry
            using (RegistryKey registryKeyAddinReg = Registry.LocalMachine.OpenSubKey(subKeyAddin, false))
            if (registryKeyAddinReg != null)
            {
                foreach (string keyName in registryKeyAddinReg.GetSubKeyNames())
                {
                    //Register entries are not guarenteed to have an installedLocation
                    //this allows us to handle that
                    try
                    {
                        //Find the add-on key whose name matches one of the collaboration names
                        if (keyName.ToUpper().Contains(collaborationAddinName.ToUpper()) || keyName.ToUpper().Contains(cloudModelsAddinName.ToUpper()))
                        {
                            string registryPath = subKeyAddin + string.Format(@"\{0}", keyName);
                            using (RegistryKey registryKeyValues = Registry.LocalMachine.OpenSubKey(registryPath, false))
                            if (registryKeyValues != null)
                            {
                                //Get the collaboration install directory
                                collaborationPath = registryKeyValues.GetValue("InstallDir") as string;
                            }
                            //Since we found the verion we were looking for, we can stop looking
                            return collaborationPath;
                        }
                    }
                    //Handles instances where we could not read a Registry value
                    catch
                    {
                    }
                }
            }
            return collaborationPath;
        }

        // Note: 2018 does not support BIM360 open for tasks to export to NWC
        //       or other file types, but does for revisions to BIM360 path
        static internal bool SupportsBIM360Open(dTask t, string revitVersion)
        {
            if (!t.TargetType.StartsWith("BIM360")) return false;
            if (!string.IsNullOrEmpty(revitVersion))
            {
                if (revitVersion == "2018" || revitVersion == "18") return false;
            }
 
            var useWorkingCopy = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "USE WORKING COPY IN BIM360");
            var openLiveModel = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "OPEN LIVE MODEL");

            if (useWorkingCopy != null && useWorkingCopy.Value.ToLower() == "true") return true;
            if (openLiveModel != null && openLiveModel.Value.ToLower() == "true") return true;

            return false;
        }

        static internal bool IsCloudWorkshared(dTask t)
        {
            bool IsCloudWorksharedByDefault = true;

            var modelType = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.MODELTYPE");
            if (modelType != null && !string.IsNullOrEmpty(modelType.Value))
            {
                return ValidatePaths.IsCloudWorkshared(modelType.Value);
            }

            var modelGuid = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.BIM360MODELGUID");
            var projectGuid = t.Parameters.FirstOrDefault(p => p.Name.ToUpper() == "CLARITY.BIM360PROJECTGUID");
            if (modelGuid != null && projectGuid != null)
            {
                return ValidatePaths.IsCloudWorkshared(modelGuid.Value, projectGuid.Value);
            }

            return IsCloudWorksharedByDefault;
        }

        static internal bool IsLiveModel(dTask t, string revitVersion)
        {
            if (!SupportsBIM360Open(t, revitVersion)) return false;
            if (ValidatePaths.IsSharedConsumed(t.AbsoluteTarget)) return false;
            if (!IsCloudWorkshared(t)) return false;

            return true;
        }

        #endregion
    }
}
