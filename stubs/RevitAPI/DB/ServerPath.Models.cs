// Stand-in for the BIM modeller's API: the models of a model server (RSN://<host>/<path>), which the session copies
// from the server's stand-in (its administration service's address, RevitServerAdminRESTService<release>, with the
// model's path and /Model) into a local copy that it reads.
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace Autodesk.Revit.DB
{
    public partial class ServerPath
    {
        /// <summary>A local copy of the server's model, fetched from the server for the release.</summary>
        internal string Fetch(string release)
        {
            var path = string.Join("|", PathOnServer.Split('/', '\\').Where(p => p.Length > 0));
            var local = Path.Combine(Path.GetTempPath(), "RevitServerModels", Guid.NewGuid().ToString("N"), Path.GetFileName(PathOnServer));
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            try
            {
                var request = (HttpWebRequest)WebRequest.Create($"http://{CentralServerName}/RevitServerAdminRESTService{release}/AdminRESTService.svc/{Uri.EscapeDataString(path)}/Model");
                // the session's own connection to the server, apart from those that add-ins hold open to it
                request.ConnectionGroupName = "RevitServerModels." + Guid.NewGuid().ToString("N");
                request.KeepAlive = false;
                using (var response = request.GetResponse())
                using (var file = File.Create(local))
                    response.GetResponseStream().CopyTo(file);
            }
            catch (WebException ex)
            {
                throw new Exceptions.RevitServerUnauthorizedException("The model cannot be reached on its server: " + UserVisiblePath + " (" + ex.Message + ")");
            }
            return local;
        }
    }
}
