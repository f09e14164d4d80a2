// Stand-in for the viewer's REST API (authentication, object storage buckets, model derivative jobs).
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// Each bucket is a folder of the store (its creation request kept in its .bucket.json), each object a file of it.
    /// An upload is signed to URLs of this store (upload/&lt;bucket&gt;/&lt;object&gt;/&lt;upload key&gt;/&lt;part&gt;), whose parts wait
    /// under .uploads/ until the upload is completed. A translation job is recorded, done, in the bucket's
    /// .jobs/&lt;object&gt;.json. Any client key and secret sign in.
    /// </summary>
    public class ViewerStore : IStore
    {
        private const string ObjectIdPrefix = "urn:adsk.objects:os.object:";

        public string Name => "viewer";

        public void Handle(StoreRequest request)
        {
            var s = request.Route.Split('/');
            if (request.Method == "POST" && request.Route == "authentication/v2/token")
            {
                // The form body that the real token endpoint needs (grant type and scope) is
                // ignored, and any Basic credentials get a token, which here is just the base64
                // credentials without their padding, where the service issues a token of its own.
                var basic = request.Header("Authorization") ?? "";
                if (!basic.StartsWith("Basic "))
                    request.Json(401, new { developerMessage = "The client credentials are missing." });
                else
                    request.Json(200, new JObject { ["access_token"] = basic.Substring(6).TrimEnd('='), ["token_type"] = "Bearer", ["expires_in"] = 3599 });
            }
            else if (request.Method == "POST" && request.Route == "oss/v2/buckets")
            {
                var body = request.JsonBody;
                var bucket = request.Local((string)body["bucketKey"]);
                if (Directory.Exists(bucket))
                {
                    request.Json(409, new { reason = "Bucket already exists" });
                    return;
                }
                Directory.CreateDirectory(bucket);
                File.WriteAllText(Path.Combine(bucket, ".bucket.json"), body.ToString());
                request.Json(200, details(bucket));
            }
            else if (request.Method == "GET" && matches(s, "oss/v2/buckets/*/details") && Directory.Exists(request.Local(s[3])))
                request.Json(200, details(request.Local(s[3])));
            else if (request.Method == "GET" && matches(s, "oss/v2/buckets/*/objects/*/details") && File.Exists(request.Local(s[3] + "/" + s[5])))
                request.Json(200, objectDetails(request, s[3], s[5]));
            else if (request.Method == "GET" && matches(s, "oss/v2/buckets/*/objects/*/signeds3upload") && Directory.Exists(request.Local(s[3])))
            {
                var uploadKey = request.Query("uploadKey") ?? Guid.NewGuid().ToString("N");
                var first = int.Parse(request.Query("firstPart") ?? "1");
                var parts = int.Parse(request.Query("parts") ?? "1");
                var host = "http://" + request.Header("Host") + "/" + Name + "/upload/" + s[3] + "/" + Uri.EscapeDataString(s[5]) + "/" + uploadKey + "/";
                request.Json(200, new JObject { ["uploadKey"] = uploadKey, ["urls"] = new JArray(Enumerable.Range(first, parts).Select(p => host + p)) });
            }
            else if (request.Method == "PUT" && matches(s, "upload/*/*/*/*") && Directory.Exists(request.Local(s[1])))
            {
                var part = request.Local(s[1] + "/.uploads/" + s[3] + "/" + int.Parse(s[4]).ToString("D5"));
                Directory.CreateDirectory(Path.GetDirectoryName(part));
                File.WriteAllBytes(part, request.Body);
                // The ETag here is the part's SHA-1, where S3 gives the MD5 of an uploaded part.
                request.ReplyHeader("ETag", "\"" + StoreRequest.Sha1(part) + "\"");
                request.Json(200, new JObject());
            }
            else if (request.Method == "POST" && matches(s, "oss/v2/buckets/*/objects/*/signeds3upload"))
            {
                var parts = request.Local(s[3] + "/.uploads/" + (string)request.JsonBody["uploadKey"]);
                if (!Directory.Exists(parts))
                {
                    request.Json(400, new { reason = "No such upload" });
                    return;
                }
                using (var file = File.Create(request.Local(s[3] + "/" + s[5])))
                    foreach (var part in Directory.GetFiles(parts).OrderBy(p => p, StringComparer.Ordinal))
                        using (var bytes = File.OpenRead(part))
                            bytes.CopyTo(file);
                Directory.Delete(parts, true);
                request.Json(200, objectDetails(request, s[3], s[5]));
            }
            else if (request.Method == "POST" && request.Route == "modelderivative/v2/designdata/job")
            {
                var body = request.JsonBody;
                var urn = (string)body["input"]?["urn"] ?? "";
                var objectId = Encoding.UTF8.GetString(Convert.FromBase64String(urn.Replace('-', '+').Replace('_', '/').PadRight((urn.Length + 3) / 4 * 4, '=')));
                var path = objectId.StartsWith(ObjectIdPrefix) ? objectId.Substring(ObjectIdPrefix.Length) : "";
                if (!File.Exists(request.Local(path)))
                {
                    request.Json(400, new { diagnostic = "The object to translate does not exist: " + objectId });
                    return;
                }
                var job = request.Local(Path.GetDirectoryName(path) + "/.jobs/" + Path.GetFileName(path) + ".json");
                Directory.CreateDirectory(Path.GetDirectoryName(job));
                // The job is stored as already successful when it is posted, where the service
                // translates in the background and the manifest first reports the job as pending
                // or in progress.
                body["status"] = "success";
                File.WriteAllText(job, body.ToString());
                request.Json(200, new JObject { ["result"] = "created", ["urn"] = urn });
            }
        }

        private static JObject details(string bucket)
        {
            var created = Path.Combine(bucket, ".bucket.json");
            var policy = File.Exists(created) ? (string)JObject.Parse(File.ReadAllText(created))["policyKey"] : "transient";
            // The owner is always "viewer" here, where the service gives the client id of the app
            // that created the bucket.
            return new JObject { ["bucketKey"] = Path.GetFileName(bucket), ["bucketOwner"] = "viewer", ["policyKey"] = policy };
        }

        private JObject objectDetails(StoreRequest request, string bucket, string objectKey)
        {
            var file = request.Local(bucket + "/" + objectKey);
            return new JObject
            {
                ["bucketKey"] = bucket,
                ["objectId"] = ObjectIdPrefix + bucket + "/" + objectKey,
                ["objectKey"] = objectKey,
                ["size"] = new FileInfo(file).Length,
                ["location"] = "http://" + request.Header("Host") + "/" + Name + "/oss/v2/buckets/" + bucket + "/objects/" + Uri.EscapeDataString(objectKey)
            };
        }

        private static bool matches(string[] segments, string pattern)
        {
            var p = pattern.Split('/');
            return p.Length == segments.Length && p.Select((x, i) => x == "*" || x == segments[i]).All(m => m);
        }
    }
}
