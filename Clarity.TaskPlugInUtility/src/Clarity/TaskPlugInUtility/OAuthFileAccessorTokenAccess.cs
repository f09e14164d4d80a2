/*
 * Fetches one kind of plug-in OAuth token from the central server's OAuth manager, for the given
 * project or, when the project id is empty, server-wide. Every read goes through latest(), which
 * copies the server token into a Token and updates HasInvalidToken as it goes. Get builds an
 * instance with a short refresh wait and rejects it unless a valid token can be read right away.
 * RefreshAuthToken asks the server to refresh the token, then waits until a read returns a token
 * that expires later than the caller's token.
 */
using System;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.OAuth;
using Clarity.SysUtils;

namespace Clarity.TaskPlugInUtility
{
    /// <summary>
    /// A plug-in's OAuth token of one kind (BIM360, BIMTrack...) for a Clarity project, as the central server keeps it:
    /// read from the server, and refreshed by asking the server to refresh it.
    /// </summary>
    public class OAuthFileAccessorTokenAccess : ITokenDataAccess
    {
        private readonly string _server;
        private readonly string _projectId;
        private readonly Action<string, bool> _log;

        public OAuthFileAccessorTokenAccess(string server, Action<string, bool> log, string projectId, string oAuthIdent)
        {
            _server = server;
            _log = log;
            _projectId = projectId;
            OAuthTokenIdentifier = oAuthIdent;
        }

        /// <summary>
        /// The token access of the project, once the server holds a valid token for it.
        /// </summary>
        public static ITokenDataAccess Get(string server, Action<string, bool> log, string projectId, string oAuthIdent)
        {
            // The 15 second wait replaces the default of 60 and is used only when RefreshAuthToken
            // waits for a newer token.
            var access = new OAuthFileAccessorTokenAccess(server, log, projectId, oAuthIdent) { WaitTimeInSeconds = 15 };
            var result = access.GetAuthToken();
            // Success is false only when latest() returned null: no token, an empty access token,
            // or an exception while reading.
            if (!result.Success)
                throw new ApplicationException("No " + oAuthIdent + " token in database.");
            if (!result.Token.IsValid)
                throw new ApplicationException($"No valid {oAuthIdent} oAuth token found for project {projectId}!");
            return access;
        }

        public int WaitTimeInSeconds { get; set; } = 60;
        public string OAuthTokenIdentifier { get; }
        /// <summary>
        /// Every call to latest() overwrites this flag, so it describes only the most recent read.
        /// </summary>
        public bool HasInvalidToken { get; private set; }
        public string PrintableInfo => $"{OAuthTokenIdentifier} Token for Server:{_server} ProjectId:{_projectId}";

        public ITokenResult GetAuthToken()
        {
            var token = latest();
            return new TokenResult { Success = token != null, Token = token };
        }

        public ITokenResult RefreshAuthToken(IToken currentToken)
        {
            try
            {
                var manager = DistributedTasksFactory.GetOAuthManager(_server, TaskManagerConsts.TaskServerProcessingTypes.ClarityWindowsTaskServer);
                // An empty project id refreshes the server-wide token; otherwise only the token of
                // this project is refreshed.
                if (string.IsNullOrEmpty(_projectId))
                    manager.RefreshOAuthToken(OAuthTokenIdentifier);
                else
                    manager.RefreshOAuthTokenForProject(_projectId, OAuthTokenIdentifier);

                Token refreshed = null;
                // Each call to the check reads again and stores the result in refreshed as a side
                // effect. A token counts as newer only when its ExpireDate is later than the
                // current one's; with no current token, any readable token is accepted.
                Func<bool> isNewer = () => (refreshed = latest()) != null && (currentToken == null || refreshed.ExpireDate > currentToken.ExpireDate);
                // The wait limit is given in milliseconds, so WaitTimeInSeconds = 15 becomes
                // 15000.
                ProgressiveWait.Wait(WaitTimeInSeconds * 1000, isNewer, m => _log?.Invoke(m, false), "refreshed " + OAuthTokenIdentifier + " oAuth token");
                // One more check after the wait decides the result and also fills refreshed, so
                // the return value of the wait itself is not needed.
                if (isNewer())
                    return new TokenResult { Success = true, Token = refreshed };
                _log?.Invoke("Refresh " + OAuthTokenIdentifier + " Token timeout", true);
            }
            catch (Exception e)
            {
                _log?.Invoke(OAuthTokenIdentifier + " auth refresh failed. " + e.Message, true);
            }
            // A timeout or any exception ends here and returns a result with no token.
            return new TokenResult { Success = false };
        }

        private Token latest()
        {
            try
            {
                IOAuthManager manager = DistributedTasksFactory.GetOAuthManager(_server, TaskManagerConsts.TaskServerProcessingTypes.ClarityWindowsTaskServer);
                var token = string.IsNullOrEmpty(_projectId) ? manager.GetOAuthToken(OAuthTokenIdentifier) : manager.GetOAuthTokenForProject(_projectId, OAuthTokenIdentifier);
                if (token == null || string.IsNullOrEmpty(token.AccessToken))
                {
                    _log?.Invoke(OAuthTokenIdentifier + " auth token is not valid.", true);
                    HasInvalidToken = true;
                    return null;
                }
                HasInvalidToken = false;
                // Only these four fields are copied into the Token the callers receive.
                return new Token { AccessToken = token.AccessToken, RefreshToken = token.RefreshToken, Additional = token.Additional, ExpireDate = token.ExpireDate };
            }
            catch (Exception e)
            {
                _log?.Invoke(OAuthTokenIdentifier + " auth token is not valid. Details: " + e.Message, true);
                HasInvalidToken = true;
                return null;
            }
        }
    }
}
