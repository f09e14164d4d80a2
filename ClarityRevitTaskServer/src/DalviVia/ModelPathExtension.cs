/*
 * Two extension methods on a task that turn a model path into what Revit should open, using the
 * task's GUID and region parameters when the task is a live model. GetResolvedLocalModelPath may
 * swap the given path for a copy already in the local cache. GetModelPath builds either a cloud
 * path or an ordinary path. Both methods find parameters by comparing upper-cased names.
 */
using Autodesk.Revit.DB;
using System;
using System.Linq;
using Clarity.DistributedTasks;
using Clarity.BIM360Utils;
using System.Text.Json;
using System.IO;

namespace DalviVia
{
    public static class ModelPathExtension
    {
        /// <summary>
        /// Returns a cached file only for a cloud-workshared live model that has both GUIDs set and
        /// whose cache file exists. Every other case, including an exception from the cache lookup,
        /// returns the input path unchanged.
        /// </summary>
        public static string GetResolvedLocalModelPath(this Task t, string path, string revitVersion)
        {
            if (BIM360Utils.SupportsBIM360Open(t, revitVersion)
                && BIM360Utils.IsLiveModel(t, revitVersion))
            {
                string cachePath = BIM360Path.GetCacheDirectory(revitVersion);

                string modelGuid = "";
                string projectGuid = "";
                // A missing parameter leaves the GUID as an empty string, which later skips the
                // cache lookup.
                TaskParameter mg = t.Parameters.FirstOrDefault(p => { return p.Name.ToUpper() == "CLARITY.BIM360MODELGUID"; }); 
                if (mg != null)
                {
                    modelGuid = mg.Value;
                }

                TaskParameter pg = t.Parameters.FirstOrDefault(p => { return p.Name.ToUpper() == "CLARITY.BIM360PROJECTGUID"; });
                if (pg != null)
                {
                    projectGuid = pg.Value;
                }
                // Live models that are not cloud-workshared keep the given path even when both
                // GUIDs are known.
                if (!BIM360Utils.IsCloudWorkshared(t))
                {
                    
                    return path;
                }

                if (!String.IsNullOrEmpty(modelGuid) && !String.IsNullOrEmpty(projectGuid))
                {
                    try
                    {
                        string bim360CachePath = BIM360Path.GetCachePath(modelGuid, cachePath, true);
                        if (File.Exists(bim360CachePath))
                        {
                            
                            return bim360CachePath;
                        }

                    }
                    catch
                    {

                    }
                }

                return path;

            }

            return path;
        }

        /// <summary>
        /// Callers read the ref flag to learn whether the result is a cloud path. It is cleared
        /// first so that every exit except a successful cloud conversion leaves it false.
        /// </summary>
        public static ModelPath GetModelPath(this Task t,
            string path,
            string revitVersion, ref bool openAsBIM360LiveModel)
        {
            openAsBIM360LiveModel = false;


            if (BIM360Utils.SupportsBIM360Open(t, revitVersion )
                && BIM360Utils.IsLiveModel(t, revitVersion))
            {
                string modelGuid = "";
                string projectGuid = "" ;
                TaskParameter mg = t.Parameters.FirstOrDefault(p => { return p.Name.ToUpper() == "CLARITY.BIM360MODELGUID"; });
                if (mg != null)
                {
                    modelGuid = mg.Value;
                }

                TaskParameter pg = t.Parameters.FirstOrDefault(p => { return p.Name.ToUpper() == "CLARITY.BIM360PROJECTGUID"; });
                if (pg != null)
                {
                    projectGuid = pg.Value;
                }

                // Both GUIDs are required here, unlike the cache lookup above, because the cloud
                // path cannot be built without them.
                if (String.IsNullOrEmpty(modelGuid))
                {
                    throw new ApplicationException("Unable to get cloud path because model guid task parameter is invalid!");
                }

                if (String.IsNullOrEmpty(projectGuid))
                {
                    throw new ApplicationException("Unable to get cloud path because project guid task parameter is invalid!");
                }

                string region = "";
                // An absent region parameter is passed on as an empty string.
                TaskParameter tp  = t.Parameters.FirstOrDefault(p => { return p.Name.ToUpper() == "CLARITY.BIM360REGION"; });
                if (tp != null)
                {
                    region = tp.Value;
                }
                
                try
                {
                    // A malformed GUID string makes the Guid constructor throw, and the general
                    // catch below rewraps that error.
                    ModelPath cloudPath = ModelPathUtils.ConvertCloudGUIDsToCloudPath(region, new Guid(projectGuid), new Guid(modelGuid));
                    openAsBIM360LiveModel = true;
                    return cloudPath;
                }
                catch (Autodesk.Revit.Exceptions.RevitServerUnauthorizedException ex)
                {
                    throw new ApplicationException("Exception getting cloud path from BIM360 ("+ region +"). " + ex.Message);
                }
                catch (System.Exception ex)
                {
                    // Both catches rethrow as ApplicationException and name the region; this one
                    // also adds the exception type.
                    throw new ApplicationException($"Exception getting cloud path from BIM360 ({region}). {ex.GetType()} - {ex.Message}");
                }

            }
            // Tasks that are not live cloud models treat the path as a user-visible file or server
            // path.
            return  ModelPathUtils.ConvertUserVisiblePathToModelPath(path);
            
        }
    }
}
