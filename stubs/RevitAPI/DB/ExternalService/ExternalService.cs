// Stand-in for the BIM modeller's API: the external services and their servers. The stand-in session has no
// services registered.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExternalService
{
    public static partial class ExternalServiceRegistry
    {
        private static readonly List<ExternalService> _services = new List<ExternalService>();

        public static IList<ExternalService> GetServices() => _services.AsReadOnly();
    }

    public partial class ExternalService
    {
        private readonly Dictionary<Guid, IExternalServer> _servers = new Dictionary<Guid, IExternalServer>();

        public string Name { get; internal set; } = "";

        public IList<Guid> GetRegisteredServerIds() => new List<Guid>(_servers.Keys);

        public IExternalServer GetServer(Guid serverId) => _servers.TryGetValue(serverId, out var server) ? server : null;
    }

    public interface IExternalServer
    {
        string GetName();
    }
}
