// Stand-in for the central server's cloud service: what it keeps per project, under projects/<project external id>/.
using System.IO;

namespace ClarityCloudServer
{
    public static class ProjectRoutes
    {
        // projects/<id>/models.json: the project's models (a JSON list of model targets); none when it is missing.
        [CloudRoute("GET", "Task/Models/project/{project}/models")]
        internal static void Models(CloudRequest r)
        {
            r.Json(200, read(r, r.Arg("project"), "models.json") ?? "[]");
        }

        // projects/<id>/securitymanifest.json: the security rules of the project's tasks; null when it has none.
        [CloudRoute("GET", "SecurityManifest")]
        internal static void SecurityManifest(CloudRequest r)
        {
            r.Json(200, read(r, r.Query("projectExternalId"), "securitymanifest.json") ?? "null");
        }

        // projects/<id>/worksets/<model name>.json: a model's worksets ([{ "Id": "1", "Name": ... }]); none when it is missing.
        [CloudRoute("GET", "ModelData/Workset")]
        internal static void Worksets(CloudRequest r)
        {
            r.Json(200, read(r, r.Query("projectExternalId"), "worksets/" + r.Query("modelname") + ".json") ?? "[]");
        }

        private static string read(CloudRequest r, string project, string name)
        {
            var file = r.Local("projects/" + project + "/" + name);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }
    }
}
