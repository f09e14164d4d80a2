// Stand-in for the central server's cloud service: a task's output uploads, kept in tasks/<id>.uploads/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace ClarityCloudServer
{
    // The task servers name the task by its ExternalId.
    public static class UploadRoutes
    {
        [CloudRoute("POST", "Upload/{id}")]
        internal static void Upload(CloudRequest r)
        {
            var id = TaskRoutes.IdOf(r, r.Arg("id"));
            var saved = new List<string>();
            foreach (var (name, bytes) in files(r))
            {
                File.WriteAllBytes(Path.Combine(folder(r, id), name), bytes);
                TaskRoutes.Log(r, id, $"Uploaded {name} ({bytes.Length} bytes)");
                saved.Add(name);
            }
            r.Json(200, new { TaskId = id, Files = saved });
        }

        // One chunk of a file: written at the offset that its Content-Range header gives ("bytes first-last/total").
        [CloudRoute("POST", "Upload/{id}/Chunk")]
        internal static void Chunk(CloudRequest r)
        {
            var id = TaskRoutes.IdOf(r, r.Arg("id"));
            var range = r.Header("Content-Range").Replace("bytes", "").Trim().Split('-', '/');
            var (name, bytes) = files(r).Single();
            var file = Path.Combine(folder(r, id), name);
            using (var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write))
            {
                stream.Position = long.Parse(range[0]);
                stream.Write(bytes, 0, bytes.Length);
            }
            var received = new FileInfo(file).Length;
            if (received == long.Parse(range[2]))
                TaskRoutes.Log(r, id, $"Uploaded {name} ({received} bytes, in chunks)");
            r.Json(200, new { TaskId = id, File = name, Received = received, Total = long.Parse(range[2]) });
        }

        private static string folder(CloudRequest r, int id) => Directory.CreateDirectory(r.Local("tasks/" + id + ".uploads")).FullName;

        // The file parts of the multipart body (a Content-Type sent without its boundary: the body's first line names it).
        private static IEnumerable<(string name, byte[] bytes)> files(CloudRequest r)
        {
            var content = new ByteArrayContent(r.Body);
            var type = MediaTypeHeaderValue.Parse(r.ContentType);
            if (!type.Parameters.Any(p => p.Name == "boundary"))
            {
                var firstLine = Encoding.ASCII.GetString(r.Body, 0, Math.Min(r.Body.Length, 200)).Split('\r', '\n')[0];
                type.Parameters.Add(new NameValueHeaderValue("boundary", "\"" + firstLine.Substring(2) + "\""));
            }
            content.Headers.ContentType = type;
            foreach (var part in content.ReadAsMultipartAsync().Result.Contents)
            {
                var name = part.Headers.ContentDisposition?.FileName?.Trim('"');
                if (!string.IsNullOrEmpty(name))
                    yield return (Path.GetFileName(name), part.ReadAsByteArrayAsync().Result);
            }
        }
    }
}
