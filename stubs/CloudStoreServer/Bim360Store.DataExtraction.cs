// Stand-in for the BIM 360/ACC data-extraction API (data connector): one-time requests, their job and its files.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CloudStoreServer
{
    /// <summary>
    /// An account is a hub folder (its id the hub id's part after "b."). A request's id (and its one job's) holds the
    /// project asked for ("" for the whole account) and the service groups; the job is complete at once, and its files
    /// are computed from the account's folder when asked for: "admin" gives admin_projects.csv (id, name of each project),
    /// and autodesk_data_extract.zip holds them all.
    /// </summary>
    public partial class Bim360Store
    {
        private const string ExtractZip = "autodesk_data_extract.zip";

        private void handleDataConnector(StoreRequest request, string[] s)
        {
            string account = local(request, s[3]);
            if (depth(request, s[3]) != 1 || !Directory.Exists(account))
                return;

            if (request.Method == "POST" && matches(s, "data-connector/v1/accounts/*/requests"))
            {
                var body = request.JsonBody;
                string projectId = (string)body["projectId"] ?? "";
                projectId = projectId.StartsWith("b.") ? projectId.Substring(2) : projectId;
                var groups = (body["serviceGroups"] as JArray ?? new JArray()).Select(g => (string)g).ToList();
                // The id comes only from the project and service groups, so posting the same
                // request twice gives the same id, where the real service gives every new request
                // its own id.
                request.Json(200, new JObject
                {
                    ["id"] = StoreRequest.IdOf(projectId + "|" + string.Join(",", groups)),
                    ["description"] = body["description"],
                    ["isActive"] = true,
                    ["accountId"] = s[3],
                    ["createdAt"] = DateTime.UtcNow,
                    ["updatedAt"] = DateTime.UtcNow,
                    ["scheduleInterval"] = body["scheduleInterval"],
                    ["effectiveFrom"] = body["effectiveFrom"],
                    ["effectiveTo"] = body["effectiveTo"],
                    ["serviceGroups"] = new JArray(groups),
                    ["sendEmail"] = false
                });
            }
            else if (request.Method != "GET")
                return;
            else if (matches(s, "data-connector/v1/accounts/*/requests/*/jobs"))
            {
                // The limit query is ignored and totalResults is fixed at 1, where the real
                // service honors limit and can list a job for each scheduled run.
                int offset = int.TryParse(request.Query("offset"), out var o) ? o : 0;
                request.Json(200, new JObject
                {
                    ["pagination"] = new JObject { ["limit"] = 20, ["offset"] = offset, ["totalResults"] = 1 },
                    ["results"] = new JArray(new[] { job(s[5]) }.Skip(offset))
                });
            }
            else if (matches(s, "data-connector/v1/accounts/*/jobs/*"))
                request.Json(200, job(s[5]));
            else if (matches(s, "data-connector/v1/accounts/*/jobs/*/data-listing"))
                request.Json(200, new JArray(extract(request, account, s[5]).Select(f => new JObject { ["name"] = f.Key, ["size"] = f.Value.Length })));
            else if (matches(s, "data-connector/v1/accounts/*/jobs/*/data/*") && extract(request, account, s[5]).TryGetValue(s[7], out var bytes))
                request.Json(200, new JObject { ["name"] = s[7], ["size"] = bytes.Length, ["signedUrl"] = baseUrl(request) + request.RawRoute + "/content" });
            else if (matches(s, "data-connector/v1/accounts/*/jobs/*/data/*/content") && extract(request, account, s[5]).TryGetValue(s[7], out bytes))
                request.Bytes(200, bytes);
        }

        private static JObject job(string id)
        {
            return new JObject
            {
                ["id"] = id,
                ["requestId"] = id,
                ["createdAt"] = DateTime.UtcNow,
                ["startedAt"] = DateTime.UtcNow,
                ["completedAt"] = DateTime.UtcNow,
                ["status"] = "complete",
                ["completionStatus"] = "success",
                ["progress"] = 100,
                ["sendEmail"] = false
            };
        }

        /// <summary>The job's files, by name, from the account's folder as it is now.</summary>
        private static Dictionary<string, byte[]> extract(StoreRequest request, string account, string jobId)
        {
            var job = StoreRequest.PathOf(jobId).Split('|');
            var groups = job.Length > 1 ? job[1].Split(',') : new string[0];
            var projects = subfolders(account).Where(d => job[0] == "" || StoreRequest.GuidOf(request.Relative(d)) == job[0]).ToList();

            var files = new Dictionary<string, byte[]>();
            // Only the admin group yields a file here, with two columns, where the real extract's
            // admin_projects.csv has more columns and other groups give files of their own.
            if (groups.Contains("admin"))
                files["admin_projects.csv"] = Encoding.UTF8.GetBytes("id,name\r\n" + string.Concat(projects.Select(d =>
                    StoreRequest.GuidOf(request.Relative(d)) + ",\"" + Path.GetFileName(d).Replace("\"", "\"\"") + "\"\r\n")));

            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (var file in files)
                    {
                        using (var entry = zip.CreateEntry(file.Key).Open())
                            entry.Write(file.Value, 0, file.Value.Length);
                    }
                }
                files[ExtractZip] = ms.ToArray();
            }
            return files;
        }
    }
}
