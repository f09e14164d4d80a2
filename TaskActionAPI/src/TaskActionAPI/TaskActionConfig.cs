using System;
using System.Collections.Generic;
using System.Linq;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;

namespace TaskActionAPI
{
    /// <summary>
    /// How a post-task action is to run: its parameters, the task's project, the security manifest's
    /// rules, and the central server's settings (by category), through which it reaches the server's OAuth tokens.
    /// </summary>
    public class TaskActionConfig
    {
        private readonly Dictionary<string, Dictionary<string, string>> _settings;

        public TaskActionConfig(Dictionary<string, Dictionary<string, string>> settings)
        {
            _settings = settings;
        }

        public string Name { get; set; }
        public string TypeName { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        public string CurrentProjectId { get; set; }

        public string SecurityManifestName { get; set; }
        public bool SecurityRequiresTrustedPaths { get; set; }
        public IList<string> SecurityTrustedPaths { get; set; }
        public bool SecurityRequiresSandbox { get; set; }
        public bool FIPSEnabled { get; set; }

        /// <summary>
        /// The server's token of that OAuth service for the project (the server's own one when no project
        /// is given); null when the server holds none.
        /// </summary>
        public Token GetToken(string oAuthType, string projectId)
        {
            var server = _settings?.Values.Where(s => s.ContainsKey("Server Public Name")).Select(s => s["Server Public Name"]).FirstOrDefault();
            var manager = DistributedTasksFactory.GetOAuthManager(server, TaskManagerConsts.TaskServerProcessingTypes.ClarityWindowsTaskServer);
            var token = string.IsNullOrEmpty(projectId) ? manager.GetOAuthToken(oAuthType) : manager.GetOAuthTokenForProject(projectId, oAuthType);
            if (token == null)
            {
                return null;
            }

            return new Token { AuthToken = token.AccessToken, AuthenticatedBy = token.AuthenticatedBy, Expires = token.ExpireDate };
        }
    }
}
