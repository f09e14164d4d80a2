// Stand-in for the central server's cloud service: sign-in (tokens/), the tenant's key values (keyvalues/) and OAuth tokens (oauth/).
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace ClarityCloudServer
{
    public static class TenantRoutes
    {
        // Any API key and secret sign in (a plain stand-in): the token, kept in tokens/<token>.json, names the key and the server type.
        [CloudRoute("POST", "Authenticate", Anonymous = true)]
        internal static void Authenticate(CloudRequest r)
        {
            var keys = r.JsonBody;
            var token = Guid.NewGuid().ToString("N");
            var signIn = new JObject
            {
                ["ApiKey"] = CloudRequest.Get(keys, "ApiKey") ?? "",
                ["TaskServerType"] = r.Header("TaskServerType") ?? "Windows",
                ["ExpireDate"] = DateTime.UtcNow.AddHours(1),
            };
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(r.Local("tokens")).FullName, token + ".json"), signIn.ToString());
            r.Json(200, new { AccessToken = token, ExpireDate = signIn["ExpireDate"], TenantName = signIn["ApiKey"] });
        }

        [CloudRoute("GET", "KeyValueStore/{key}")]
        internal static void GetValue(CloudRequest r)
        {
            var file = r.Local("keyvalues/" + r.Arg("key"));
            if (File.Exists(file))
                r.Json(200, File.ReadAllText(file));
            else
                r.Json(404, new { error = "no value for " + r.Arg("key") });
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
            var file = tokenFile(r);
            if (file != null)
                r.Json(200, File.ReadAllText(file));
            else
                r.Json(404, new { error = "no " + r.Arg("type") + " token" });
        }

        // A refresh gives the token a new access token, valid for an hour.
        [CloudRoute("PUT", "OAuth/{type}/Refresh")]
        internal static void Refresh(CloudRequest r)
        {
            var file = tokenFile(r);
            if (file == null)
            {
                r.Json(404, new { error = "no " + r.Arg("type") + " token" });
                return;
            }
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
            var tenant = r.Local("oauth/" + r.Arg("type") + ".json");
            return own != null && File.Exists(own) ? own : File.Exists(tenant) ? tenant : null;
        }
    }
}
