// Stand-in for the central server's cloud service: the server's and a project's settings per category, and the viewer URNs of
// a project's models.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ClarityCloudServer
{
    public static class ProjectSettingsRoutes
    {
        // projects/<id>/settings/<category>.json: the project's settings of a category as one JSON object of names and
        // values, e.g. { "UseGlue": "True", "Server": "file:///data/glue", ... }; none when it is missing.
        [CloudRoute("GET", "Settings/project/{project}/{category}")]
        internal static void Settings(CloudRequest r)
        {
            var file = r.Local("projects/" + r.Arg("project") + "/settings/" + r.Arg("category") + ".json");
            r.Json(200, File.Exists(file) ? File.ReadAllText(file) : "{}");
        }

        // settings/<category>.json: the server's settings of a category, as a project's are kept; none when it is missing.
        [CloudRoute("GET", "Settings/server/{category}")]
        internal static void ServerSettings(CloudRequest r)
        {
            var file = r.Local("settings/" + r.Arg("category") + ".json");
            r.Json(200, File.Exists(file) ? File.ReadAllText(file) : "{}");
        }

        // Sets "ViewerURN" of the model of projects/<id>/models.json named by the body's target (its name or file name);
        // a model not listed there is added.
        [CloudRoute("PUT", "Task/Models/project/{project}/models/ViewerURN")]
        internal static void ViewerUrn(CloudRequest r)
        {
            var body = r.JsonBody;
            var target = (string)CloudRequest.Get(body, "target") ?? "";
            var file = r.Local("projects/" + r.Arg("project") + "/models.json");
            var models = File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
            var model = models.OfType<JObject>().FirstOrDefault(m => string.Equals(Path.GetFileName((string)CloudRequest.Get(m, "Name") ?? ""), Path.GetFileName(target), StringComparison.OrdinalIgnoreCase));
            if (model == null)
                models.Add(model = new JObject { ["Name"] = target });
            model["ViewerURN"] = CloudRequest.Get(body, "objectId");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, models.ToString());
            r.Json(200, model);
        }
    }
}
