/*
 * Holds a server, data source, user name and SecureString password; only this assembly can set
 * them.
 */
using System.Security;

namespace ClarityTaskService
{
  internal class ProjectwiseCreds
  {
    public string Server { get; internal set; }
    public string DataSource { get; internal set; }
    public string User { get; internal set; }
    public SecureString Pass { get; internal set; }
  }
}
