using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Telsavia.Tasks
{
    /// <summary>
    /// A small FTP client for the tasks that take their files from an FTP server: the server is a host
    /// name (or an ftp:// address), folders are paths on it.
    /// </summary>
    public class FTPClient
    {
        private readonly string _server;
        private readonly NetworkCredential _credentials;

        public FTPClient(string server, string userName, string password)
        {
            _server = (server.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ? server : "ftp://" + server).TrimEnd('/');
            _credentials = new NetworkCredential(string.IsNullOrEmpty(userName) ? "anonymous" : userName, password ?? "");
        }

        public bool DirectoryExists(string folder)
        {
            try
            {
                // Only whether the listing succeeds matters here; the lines it returns are
                // dropped.
                list(folder, WebRequestMethods.Ftp.ListDirectory);
                return true;
            }
            catch (WebException)
            {
                // Any WebException reads as false, including a refused login or a server that
                // cannot be reached.
                return false;
            }
        }

        /// <summary>
        /// The folders and the files of a folder, by name. Unix ("drwxr-xr-x ... name") and Windows
        /// ("01-01-24 10:00AM &lt;DIR&gt; name") listings are understood.
        /// </summary>
        public void GetFolderContents(string folder, out string[] dirs, out string[] files)
        {
            var dirList = new List<string>();
            var fileList = new List<string>();
            foreach (var line in list(folder, WebRequestMethods.Ftp.ListDirectoryDetails))
            {
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                bool windows = char.IsDigit(line[0]);
                // Windows lines hold date, time, size or <DIR>, then the name (token 3). Unix
                // lines hold nine columns with the name last (token 8).
                int nameAt = windows ? 3 : 8;
                // Drops lines with too few tokens, such as a Unix "total 12" header.
                if (parts.Length <= nameAt) continue;
                // Joining the remaining tokens keeps names that contain spaces, although runs of
                // spaces inside a name collapse to one.
                string name = string.Join(" ", parts, nameAt, parts.Length - nameAt);
                if (name == "." || name == "..") continue;
                // Unix symlinks start with "l", so they are counted as files.
                bool isDir = windows ? parts[2] == "<DIR>" : line.StartsWith("d");
                (isDir ? dirList : fileList).Add(name);
            }
            dirs = dirList.ToArray();
            files = fileList.ToArray();
        }

        /// <summary>Downloads folder/fileName into localFolder; returns the local file's path.</summary>
        public string DownloadFile(string folder, string fileName, string localFolder)
        {
            var localFile = Path.Combine(localFolder, fileName);
            var request = create(folder.TrimEnd('/') + "/" + fileName, WebRequestMethods.Ftp.DownloadFile);
            // The local file is only created once the server has answered; a failure during the
            // copy leaves a partial file behind.
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var output = File.Create(localFile))
            {
                stream.CopyTo(output);
            }
            return localFile;
        }

        private List<string> list(string folder, string method)
        {
            var lines = new List<string>();
            using (var response = create(folder.TrimEnd('/') + "/", method).GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }
            return lines;
        }

        private FtpWebRequest create(string path, string method)
        {
            // Leading slashes are trimmed so that the join gives a single slash; an empty path
            // points at the server root.
            var request = (FtpWebRequest)WebRequest.Create(_server + "/" + path.TrimStart('/'));
            request.Method = method;
            request.Credentials = _credentials;
            return request;
        }
    }
}
