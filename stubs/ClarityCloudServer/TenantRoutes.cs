// Stand-in for the central server's cloud service: sign-in, the tenant's key values (keyvalues/) and OAuth tokens (oauth/).
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace ClarityCloudServer
{
    public static class TenantRoutes
    {
        // Any API key and secret sign in (a plain stand-in): the token names the key and the server type.
        [CloudRoute("POST", "Authenticate")]
        internal static void Authenticate(CloudRequest r)
        {
            var apiKey = (string)CloudRequest.Get(r.JsonBody, "ApiKey");
            r.Json(200, new { AccessToken = apiKey + "/" + r.Header("TaskServerType"), ExpireDate = DateTime.UtcNow.AddHours(1), TenantName = apiKey });
        }

        [CloudRoute("GET", "KeyValueStore/{key}")]
        internal static void GetValue(CloudRequest r)
        {
            r.Json(200, File.ReadAllText(r.Local("keyvalues/" + r.Arg("key"))));
        }

        [CloudRoute("PUT", "KeyValueStore/{key}")]
        internal static void SetValue(CloudRequest r)
        {
            Directory.CreateDirectory(r.Local("keyvalues"));
            File.WriteAllBytes(r.Local("keyvalues/" + r.Arg("key")), r.Body);
            r.Json(200, r.BodyText);
        }

        // oauth/<type>.json ({ "AccessToken": ..., "ExpireDate": ... }), or a project's own, projects/<id>/oauth/<type>.json.
        [CloudRoute("GET", "OAuth/{type}")]
        internal static void GetToken(CloudRequest r)
        {
            r.Json(200, File.ReadAllText(tokenFile(r)));
        }

        // A refresh gives the token a new access token, valid for an hour.
        [CloudRoute("PUT", "OAuth/{type}/Refresh")]
        internal static void Refresh(CloudRequest r)
        {
            var file = tokenFile(r);
            var token = JObject.Parse(File.ReadAllText(file));
            token["AccessToken"] = Guid.NewGuid().ToString("N");
            token["ExpireDate"] = DateTime.UtcNow.AddHours(1);
            File.WriteAllText(file, token.ToString());
            r.Json(200, token);
        }

        private static string tokenFile(CloudRequest r)
        {
            var project = r.Query("projectExternalId");
            var own = string.IsNullOrEmpty(project) ? null : r.Local("projects/" + project + "/oauth/" + r.Arg("type") + ".json");
            return own != null && File.Exists(own) ? own : r.Local("oauth/" + r.Arg("type") + ".json");
        }
    }
}
