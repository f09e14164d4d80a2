/*
 * Supplies OAuth tokens for one server and token identifier, optionally scoped to a project,
 * through the manager that DistributedTasksFactory returns. Reads go through getLatestAuthToken,
 * which copies the stored token or returns null and sets HasInvalidToken. Refreshes run under a
 * static lock shared by all instances. Each refresh first rereads the token and returns it if more
 * than five minutes remain; otherwise it asks the manager to refresh and polls until a token with
 * a later expiry appears. A debugger-only override bypasses both paths, and every message goes to
 * the log manager built from the constructor's callback.
 */
using System;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.OAuth;
using Clarity.SysUtils;
using Telsavia.PluginAPI;

namespace Telsavia.RevitTaskPlugins
{
    public class OAuthFATokenAccess : ITokenDataAccess
    {
        private string _projectId;
        private string _server;
        /// <summary>
        /// Filled only by TestAuthToken while a debugger is attached. When it is non-empty, both
        /// read and refresh return a made-up token that expires 60 minutes after local now.
        /// </summary>
        private string _tokenOverride; // used DURING DEBUGING ONLY!
        private string _oAuthTokenIdentifier = "BIM360";

        private TaskManagerConsts.TaskServerProcessingTypes _serverType;

        /// <summary>
        /// Built in the constructor around the caller's callback; the private log method forwards
        /// to it.
        /// </summary>
        internal OncePerHourLogManager _logManager;

        /// <summary>
        /// The UNKNOWN placeholder is only shown in PrintableInfo; requests and their log lines use
        /// the raw field.
        /// </summary>
        private string ProjectId
        {
            get
            {
                if (string.IsNullOrEmpty(_projectId)) return "UNKNOWN";
                return _projectId;
            }
        }

        internal void TestAuthToken(string t)
        {
            if (System.Diagnostics.Debugger.IsAttached) { _tokenOverride = t; }
        }

        public string OAuthTokenIdentifier { get { return _oAuthTokenIdentifier; } }
        public bool HasInvalidToken { get; private set; }

        public int NumberOfRetries { get; set; } = 4;
        /// <summary>
        /// Total polling time for a refresh, converted to milliseconds; Get lowers it to 15, which
        /// gives 15000 ms.
        /// </summary>
        public int WaitTimeInSeconds { get; set; } = 60;

        public bool GenerateTokenThroughWeb { get { return true; } }
        public bool IsPrimary { get { return true; } }
        public int TokenIdentifier { get { return -1; } }

        public string PrintableInfo => $"{OAuthTokenIdentifier} Token for Server:{_server} ProjectId:{ProjectId}";

        /// <summary>
        /// An empty project id is allowed and selects the non-project token calls; it is reported
        /// with the flag that shows the message in the task.
        /// </summary>
        public OAuthFATokenAccess(string server, Action<string, bool> log, string ProjectId, string oAuthIdent)
        {
            _oAuthTokenIdentifier = oAuthIdent;
            _server = server;
            _logManager = new OncePerHourLogManager(log);
            _projectId = ProjectId;
            if (string.IsNullOrEmpty(ProjectId)) log("No project supplied for token " + _oAuthTokenIdentifier + ": Using Default.", true);
        }

        /// <summary>
        /// Fails fast: the token is read at once, and an ApplicationException is thrown when the
        /// read fails or the token reports itself invalid. A returned instance therefore had a
        /// usable token when it was created.
        /// </summary>
        public static ITokenDataAccess Get(string server, Action<string, bool> log, string ProjectId, string oAuthIdent)
        {
            OAuthFATokenAccess toReturn = new OAuthFATokenAccess(server, log, ProjectId, oAuthIdent) { WaitTimeInSeconds = 15 };
            if (toReturn == null) throw new ApplicationException("Error accessing Clarity " + oAuthIdent + " oAuth Api.");
            ITokenResult ret = toReturn.GetAuthToken();
            if (!ret.Success) throw new ApplicationException("No " + oAuthIdent + " token in database.");
            if (!ret.Token.IsValid) throw new ApplicationException($"No valid {oAuthIdent} oAuth token found for project {ProjectId}!");
            return toReturn;
        }

        /// <summary>
        /// Returns a new Token copied from the manager's record, or null when the access token is
        /// empty or any exception occurs; HasInvalidToken is set to match. With msg set, it also
        /// logs who authenticated the token.
        /// </summary>
        public Token getLatestAuthToken(bool msg = false)
        {
            if (!string.IsNullOrEmpty(_tokenOverride))
            {
                return new Token() { AccessToken = _tokenOverride, RefreshToken = "", Additional = "app4sample", ExpireDate = DateTime.Now + TimeSpan.FromMinutes(60) };
            }
            try
            {
                IOAuthManager _manager = DistributedTasksFactory.GetOAuthManager(_server, _serverType);
                OAuthToken _oAuthToken = null;
                log($"Getting latest {OAuthTokenIdentifier} OAuth Token for Project '{_projectId}'...");
                // An empty project id reads the identifier's general token; otherwise the
                // project-specific one is read.
                if (string.IsNullOrEmpty(_projectId))
                {
                    _oAuthToken = _manager.GetOAuthToken(OAuthTokenIdentifier);
                }
                else
                {
                    _oAuthToken = _manager.GetOAuthTokenForProject(_projectId, OAuthTokenIdentifier);
                }

                // If the manager returns a null record, this line throws, and the catch below
                // turns that into a null result.
                if (string.IsNullOrEmpty(_oAuthToken.AccessToken))
                {
                    log($"{OAuthTokenIdentifier} auth token is not valid.", true);
                    this.HasInvalidToken = true;
                    return null;
                }
                else
                {
                    this.HasInvalidToken = false;
                    if (msg && !string.IsNullOrEmpty(_oAuthToken.AuthenticatedBy))
                        log($"{OAuthTokenIdentifier} Oauth token: authenticated by {_oAuthToken.AuthenticatedBy}, project '{_projectId}'");
                    return new Token()
                    {
                        AccessToken = _oAuthToken.AccessToken,
                        RefreshToken = _oAuthToken.RefreshToken,
                        Additional = _oAuthToken.Additional,
                        ExpireDate = _oAuthToken.ExpireDate
                    };
                }
            }
            catch (Exception e)
            {
                // The short message is shown in the task; the full exception text goes only to the
                // log.
                log(OAuthTokenIdentifier + " auth token is not valid. ", true);
                log(OAuthTokenIdentifier + " auth token is not valid. Details: " + e.ToString());
                this.HasInvalidToken = true;
                return null;
            }
        }

        /// <summary>
        /// Returns Success true with a token that is still good, made non-expiring, or newer than
        /// the one read on entry. Every failure, including a timeout, ends in Success false with a
        /// null token. The argument t is not used.
        /// </summary>
        internal TokenResult refreshAuthToken(IToken t)
        {
            if (!string.IsNullOrEmpty(_tokenOverride))
            {
                return new TokenResult() { Token = new Token() { AccessToken = _tokenOverride, RefreshToken = "", Additional = "app4sample", ExpireDate = DateTime.Now + TimeSpan.FromMinutes(60) }, Success = true };
            }
            try
            {
                // The lock object is static, so refreshes run one at a time across all instances.
                // A caller that waited here rereads the token first and may find that the previous
                // holder already refreshed it.
                lock (_RefreshLock)
                {
                    // CLAIM A NEW TOKEN: Only if this one is expired, otherwise, skip the claim
                    // Get the latest, see if valid and have enough time left: 
                    Token latestToken = getLatestAuthToken();
                    if (latestToken != null)
                    {
                        // A non-expiring token is one with a NULL refresh token!
                        if (latestToken.RefreshToken == null)
                        {
                            Token nonExpiringToken = new Token() { 
                                    AccessToken = latestToken.AccessToken, RefreshToken = null, Additional = latestToken.Additional,
                                    ExpireDate = DateTime.UtcNow.AddDays(10) // Push this expiration date out
                            };
                            log($"Long Running OAuth token for {_serverType} Setting new Expiration date to:  {nonExpiringToken.ExpireDate})...");
                            return new TokenResult { Success = true, Token = nonExpiringToken }; 
                        }
                        else // "NORMAL" Process for Refreshing a token expiration
                        {
                            // Example: with 12 minutes left, the token is returned unchanged; with
                            // 3 minutes left, or past expiry, the code falls through to a refresh.
                            // Expiry is compared with UTC now.
                            var expirationMinutesRemaining = (latestToken.ExpireDate - DateTime.UtcNow);
                            if (DateTime.UtcNow < latestToken.ExpireDate && expirationMinutesRemaining.TotalMinutes > 5)
                            {
                                log($"Not expired anymore (New Expiration date: {latestToken.ExpireDate:f})... continuing.");
                                return new TokenResult { Success = true, Token = latestToken };
                            }
                        }
                    }
                    if (latestToken != null)
                        log($"Refreshing OAuth Token (Expiration date : {latestToken.ExpireDate})...");
                    else
                        log($"Refreshing NEW OAuth Token");

                    IOAuthManager _manager = DistributedTasksFactory.GetOAuthManager(_server, _serverType);

                    if (string.IsNullOrEmpty(_projectId))
                    {
                        log($"Refreshing {OAuthTokenIdentifier} OAuth Token...");
                        _manager.RefreshOAuthToken(OAuthTokenIdentifier);
                    }
                    else
                    {
                        log($"Refreshing {OAuthTokenIdentifier} OAuth Token for Project {_projectId}...");
                        _manager.RefreshOAuthTokenForProject(_projectId, OAuthTokenIdentifier);
                    }

                    // Polls for up to WaitTimeInSeconds. A token counts only when
                    // checkLatestAuthToken finds one that expires later than the token read before
                    // the refresh request.
                    ProgressiveWait.Wait(Convert.ToInt32(WaitTimeInSeconds * 1000), () =>
                    {
                        return checkLatestAuthToken(latestToken) != null;
                    }, m => log(m), "refreshed " + OAuthTokenIdentifier + " oAuth token", 2000);

                    // Checked again after the wait, because the wait's own result is not used. If
                    // nothing newer exists, this becomes a timeout exception, which the catch
                    // below turns into a failed result.
                    Token newToken = checkLatestAuthToken(latestToken);
                    if (newToken == null)
                        throw new ApplicationException("Refresh " + OAuthTokenIdentifier + " Token timeout");

                    log($"Refresh token sucess (New Expiration date: {newToken.ExpireDate:f})... continuing.");
                    return new TokenResult() { Success = true, Token = newToken };
                }
            }
            catch (Exception e)
            {
                log(OAuthTokenIdentifier + " auth refresh failed. " + e.ToString());
            }
            return new TokenResult() { Success = false, Token = null };
        }

        /// <summary>
        /// With no prior token, any token is accepted. Otherwise only a token with a strictly later
        /// expiry counts, so a record with the same access token but a new date still counts, and
        /// an unchanged date gives null.
        /// </summary>
        private Token checkLatestAuthToken(Token priorToken)
        {
            Token t = getLatestAuthToken();
            if (t == null) return null;
            if (priorToken == null) return t;

            if (t.AccessToken != priorToken.AccessToken)
            {
                log("Comparing the prior token to a DIFFERENT token aquired from api.");
            }
            else
            {
                log("Comparing the prior token to the SAME token aquired from api.");
            }

            var msg = "Comparing Expiration Dates:";
            msg += $" => Old Expiration date: {priorToken.ExpireDate:f}";
            msg += $" => New Expiration date: {t.ExpireDate:f}";

            log(msg);

            if (t.ExpireDate > priorToken.ExpireDate)
                return t;
            else
                return null;
        }

        /// <summary>
        /// Shared by every instance in the process.
        /// </summary>
        private static readonly object _RefreshLock = new object();

        private void log(string v, bool showInTask = false)
        {
            _logManager?.Log(v, showInTask);
        }

        /// <summary>
        /// Stores nothing; it always reports failure and returns the same token.
        /// </summary>
        public ITokenResult SaveAuthToken(IToken t) { return new TokenResult() { Success = false, Token = t }; }

        /// <summary>
        /// Same read as the refresh path, but it also logs who authenticated the token and wraps
        /// the copy in a result; a null read becomes Success false.
        /// </summary>
        public ITokenResult GetAuthToken()
        {
            Token t = getLatestAuthToken(true);
            if (t != null)
            {
                return new TokenResult()
                {
                    Success = true,
                    Token = new Token()
                    {
                        AccessToken = t.AccessToken,
                        RefreshToken = t.RefreshToken,
                        Additional = t.Additional,
                        ExpireDate = t.ExpireDate
                    }
                };
            }
            else
            {
                return new TokenResult() { Success = false, Token = null };
            }
        }

        public ITokenResult RefreshAuthToken(IToken currentToken)
        {
            return refreshAuthToken(currentToken);
        }
    }
}
