// Stand-in for IMAGINiT.GlueAdapter.GlueClient: the Glue service kept as a local folder (the service URL as a
// file:// address); each project is a subfolder, its folders and model files are the project's tree.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IMAGINiT.GlueAdapter
{
    public class GlueClient
    {
        private readonly string _root;
        private bool _signedIn;

        public GlueClient(string glueUrl, string glueAPIVersion, string appId, string appSecretKey, string companyId)
        {
            var uri = new Uri(glueUrl);
            _root = uri.IsFile ? uri.LocalPath : null;
        }

        /// <summary>
        /// Any user name and password are accepted here; the only check is that the root folder
        /// exists. The Glue service signs in with the credentials given.
        /// </summary>
        public void Login(string userName, string password)
        {
            if (_root == null || !Directory.Exists(_root))
                throw new GlueConnectivityException("The Glue service is not reachable.");
            _signedIn = true;
        }

        public GlueProject GetProjectInfo(string projectId)
        {
            var folder = local(projectId);
            if (!Directory.Exists(folder))
                return null;
            return new GlueProject { project_id = projectId, project_name = Path.GetFileName(folder), folder_tree = nodes(folder) };
        }

        public IList<GlueModel> GetModelList(GlueProject project, bool includeDeleted, bool includeMerged)
        {
            return Directory.GetFiles(local(project.project_id), "*", SearchOption.AllDirectories).Select(model).ToList();
        }

        /// <summary>
        /// includeDetails and versionId are ignored: the model as it is now on disk is always
        /// returned.
        /// </summary>
        public GlueModel GetModelInfo(string modelId, bool includeDetails, string versionId)
        {
            var file = local(modelId);
            if (!File.Exists(file))
                throw new FileNotFoundException("No Glue model " + modelId, file);
            return model(file);
        }

        public string DownloadModel(GlueModel model, string folder)
        {
            var target = Path.Combine(folder, model.model_name);
            File.Copy(local(model.model_id), target, true);
            return target;
        }

        // The uploaded model's id.
        public string UploadModel(GlueProject theProject, GlueNode targetFolder, string path)
        {
            var target = Path.Combine(local(targetFolder?.object_id ?? theProject.project_id), Path.GetFileName(path));
            File.Copy(path, target, true);
            return id(target);
        }

        // The projects: the root folder's subfolders.
        public IList<GlueProject> GetProjects()
        {
            local("");
            return Directory.GetDirectories(_root).Select(d => GetProjectInfo(Path.GetFileName(d))).ToList();
        }

        private string local(string id)
        {
            if (!_signedIn)
                throw new GlueConnectivityException("Not signed in to Glue.");
            return Path.Combine(_root, id.Replace('\\', '/'));
        }

        private string id(string fullPath)
        {
            return fullPath.Substring(_root.Length).Replace('\\', '/').Trim('/');
        }

        private List<GlueNode> nodes(string folder)
        {
            var list = Directory.GetDirectories(folder).Select(d => new GlueNode
            {
                name = Path.GetFileName(d), type = "FOLDER", object_id = id(d), folder_contents = nodes(d)
            }).ToList();
            foreach (var f in Directory.GetFiles(folder))
            {
                var m = model(f);
                list.Add(new GlueNode
                {
                    name = m.model_name, type = "MODEL", object_id = m.model_id, action_id = m.model_id,
                    version_id = m.model_version_id, version = 1, created_date = m.created_date
                });
            }
            return list;
        }

        private GlueModel model(string file)
        {
            var info = new FileInfo(file);
            return new GlueModel
            {
                model_id = id(file), model_name = info.Name, model_version_id = info.LastWriteTimeUtc.Ticks.ToString(),
                created_date = info.CreationTimeUtc, modified_date = info.LastWriteTimeUtc, parent_folder_id = id(info.DirectoryName)
            };
        }
    }
}
