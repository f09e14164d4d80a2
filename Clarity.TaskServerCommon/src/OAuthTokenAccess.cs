/*
 * Supplies OAuth access tokens for one server, and optionally one project, by asking the OAuth
 * manager from DistributedTasksFactory, and drives refreshes. getLatestAuthToken is the single
 * fetch path: GetAuthToken wraps its result. refreshAuthToken re-fetches under a lock shared by
 * all instances, refreshes only when the token is within five minutes of expiry, then polls until
 * a token with a later expiry appears. SaveAuthToken stores nothing. Failures are logged and
 * surface as null tokens, unsuccessful results and HasInvalidToken.
 */
using System;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.Proxies;
using Clarity.OAuth;
using Clarity.SysUtils;

namespace Clarity.TaskServerCommon
{
    public class OAuthTokenAccess : ITokenDataAccess
    {
        private string _projectId;
        /// <summary>
        /// Used only for display: PrintableInfo shows 'UNKNOWN' for a missing project, while fetch
        /// and refresh test _projectId directly.
        /// </summary>
        private string ProjectId
        {
            get
            {
                if (string.IsNullOrEmpty(_projectId))
                {
                    return "UNKNOWN";
                }
                return _projectId;
            }
        }

        public int NumberOfRetries { get; set; } = 4;

        /// <summary>
        /// Upper bound for polling after a refresh. It is multiplied by 1000 for ProgressiveWait,
        /// so the default of 60 gives 60000.
        /// </summary>
        public int WaitTimeInSeconds { get; set; } = 60;

        string _oAuthTokenIdentifier = "BIM360";
        public string OAuthTokenIdentifier => _oAuthTokenIdentifier;

        /// <summary>
        /// Set on every fetch: true after an empty access token or an exception, false after a good
        /// token.
        /// </summary>
        public bool HasInvalidToken
        {
            get;
            private set;
        }

        public bool GenerateTokenThroughWeb => true;
        public bool IsPrimary => true;
        public int TokenIdentifier => -1;
        public string PrintableInfo
        {
            get
            {
                return OAuthTokenIdentifier + " Token for Server:" + _server + " ProjectId:" + ProjectId;
            }
       }

        private string _server;
        private TaskManagerConsts.TaskServerProcessingTypes _serverType;
        internal OncePerHourLogManager _logManager;

        public OAuthTokenAccess(string server, Action<string> log, string ProjectId)
        {
            _server = server;
            // The log callback takes one argument, so the log manager's second argument is
            // dropped.
            _logManager = new OncePerHourLogManager((m, b) => { log(m); });

            _projectId = ProjectId;
            if (string.IsNullOrEmpty(ProjectId))
            {
                log("No project supplied for token " + _oAuthTokenIdentifier + ": Using Default.");
            }
        }

        /// <summary>
        /// Chains to the first constructor, so its no-project message names the default identifier
        /// before oAuthIdent replaces it.
        /// </summary>
        public OAuthTokenAccess(string server, Action<string> log, string ProjectId, string oAuthIdent) : this(server, log, ProjectId)
        {
            _oAuthTokenIdentifier = oAuthIdent;
        }

        public Token getLatestAuthToken()
        {
            try
            {
                IOAuthManager manager = DistributedTasksFactory.GetOAuthManager(_server, _serverType);
                OAuthToken approval = null;
                // An empty project id asks for the token by identifier alone; otherwise the
                // manager is asked for the token of that project.
                if (string.IsNullOrEmpty(_projectId))
                {
                    approval = manager.GetOAuthToken(OAuthTokenIdentifier);
                }
                else
                {
                    approval = manager.GetOAuthTokenForProject(_projectId, OAuthTokenIdentifier);
                }

                // A null approval throws here and is handled by the catch below, with the same
                // result as an empty token.
                if (string.IsNullOrEmpty(approval.AccessToken))
                {
                    log($"{OAuthTokenIdentifier} auth token is not valid.");
                    HasInvalidToken = true;
                    return null;
                }
                if (!string.IsNullOrEmpty(approval.AuthenticatedBy))
                {
                    log($"{OAuthTokenIdentifier} Oauth token: authenticated by {approval.AuthenticatedBy}, project '{_projectId}'");
                }

                HasInvalidToken = false;
                // Copies the fields into a new Token rather than returning the manager's
                // OAuthToken.
                return new Token()
                {
                    AccessToken = approval.AccessToken,
                    RefreshToken = approval.RefreshToken,
                    Additional = approval.Additional,
                    ExpireDate = approval.ExpireDate
                };
            }
            catch (Exception ex)
            {
                log($"{OAuthTokenIdentifier} auth token is not valid. . Details: {ex.GetType()} - {ex.Message}");
                HasInvalidToken = true;
            }
            return null;
        }

        /// <summary>
        /// Static, so refreshes from every instance run one at a time. A caller that waited may
        /// find the token already renewed by the first fetch below.
        /// </summary>
        static object _RefreshLock = new object();
        /// <summary>
        /// The passed token is not consulted. The freshly fetched token is the baseline both for
        /// deciding and for comparing after a refresh. Any exception, including the timeout thrown
        /// below, yields Success false.
        /// </summary>
        internal TokenResult refreshAuthToken(IToken t)
        {
            Token newToken;

            try
            {
                lock (_RefreshLock)
                {
                    newToken = getLatestAuthToken();
                    if (newToken != null)
                    {
                        // A token without a refresh token is returned with an expiry set ten days
                        // ahead instead of being refreshed.
                        if (newToken.RefreshToken == null)
                        {
                            var nonExpiringToken = new Token()
                            {
                                AccessToken = newToken.AccessToken,
                                RefreshToken = null,
                                ExpireDate = DateTime.UtcNow.AddDays(10)
                            };
                            log($"Long Running OAuth token for {_serverType} Setting new Expiration date to:  {nonExpiringToken.ExpireDate:f})...");
                            return new TokenResult()
                            {
                                Success = true,
                                Token = nonExpiringToken
                            };
                        }

                        // Holds the time left until expiry. A token expiring 10 minutes from now
                        // gives 10, above 5, so it is used as is. One expiring 3 minutes from now
                        // falls through to a refresh.
                        var minutesSinceExpired = newToken.ExpireDate - DateTime.UtcNow;
                        if (DateTime.UtcNow < newToken.ExpireDate && minutesSinceExpired.TotalMinutes > 5)
                        {
                            log($"Not expired anymore (New Expiration date: {newToken.ExpireDate:f})... continuing.");
                            return new TokenResult()
                            {
                                Success = true,
                                Token = newToken
                            };
                        }
                    }

                    // Also reached with newToken null when the fetch failed, and the refresh is
                    // still requested in that case.
                    log($"Refreshing OAuth Token (Expiration date : {newToken?.ExpireDate:f})...");
                    IOAuthManager manager = DistributedTasksFactory.GetOAuthManager(_server, _serverType);
                    if (string.IsNullOrEmpty(_projectId))
                    {
                        manager.RefreshOAuthToken(OAuthTokenIdentifier);
                    }
                    else
                    {
                        manager.RefreshOAuthTokenForProject(_projectId, OAuthTokenIdentifier);
                    }
                    // Polls checkLatestAuthToken until it returns a token or the wait ends. The
                    // check after it decides the outcome: a null result throws, so the catch
                    // returns Success false.
                    ProgressiveWait.Wait(WaitTimeInSeconds * 1000,
                        () => { return checkLatestAuthToken(newToken) != null; }, log, "refreshed oAuth token", 2000);
                    var refreshedToken = checkLatestAuthToken(newToken);
                    if (refreshedToken == null)
                    {
                        throw new ApplicationException("Refresh Token timeout");
                    }
                    log($"Refresh token sucess (New Expiration date: {refreshedToken.ExpireDate:f})... continuing.");

                    return new TokenResult()
                    {
                        Success = true,
                        Token = refreshedToken
                    };
                }
            }
            catch (Exception ex)
            {
                log(OAuthTokenIdentifier + " auth refresh failed. " + ex.ToString());
            }
            return new TokenResult()
            {
                Success = false,
                Token = null
            };
        }

        /// <summary>
        /// Accepts the fetched token only when its expiry is later than the prior token's. With no
        /// prior token, any token that has not yet expired is accepted. Each call performs a full
        /// fetch, so polling also updates HasInvalidToken.
        /// </summary>
        private Token checkLatestAuthToken(Token priorToken)
        {
            var newToken = getLatestAuthToken();
            if (newToken == null)
                return null;
            if (priorToken == null)
                return newToken.ExpireDate > DateTime.UtcNow ? newToken : null;
            if (newToken.AccessToken != priorToken.AccessToken)
                log($"Comparing the prior token to a DIFFERENT token aquired from api.");
            else
                log($"Comparing the prior token to the SAME token aquired from api.");

            string msg = "Comparing Expiration Dates:";
            msg += $" => Old Expiration date: {priorToken.ExpireDate:f}";
            msg += $" => New Expiration date: {newToken.ExpireDate:f}";
            log(msg);

            if (newToken.ExpireDate > priorToken.ExpireDate)
            {
                return newToken;
            }

            return null;
        }

        void log(string v)
        {
            _logManager?.Log(v, false);
        }

        /// <summary>
        /// Nothing is stored. The token comes back unchanged with Success false.
        /// </summary>
        public ITokenResult SaveAuthToken(IToken t)
        {
            return new TokenResult()
            {
                Success = false,
                Token = t
            };
        }

        /// <summary>
        /// Wraps a further copy of the fetched token in a successful result, or returns Success
        /// false with no token when the fetch failed.
        /// </summary>
        public ITokenResult GetAuthToken()
        {
            var token = getLatestAuthToken();
            if (token != null)
            {
                return new TokenResult()
                {
                    Success = true,
                    Token = new Token()
                    {
                        AccessToken = token.AccessToken,
                        RefreshToken = token.RefreshToken,
                        Additional = token.Additional,
                        ExpireDate = token.ExpireDate
                    }
                };
            }
            else
            {
                return new TokenResult()
                {
                    Success = false,
                    Token = null
                };
            }
        }

        public ITokenResult RefreshAuthToken(IToken currentToken)
        {
            return refreshAuthToken(currentToken);
        }
    }

}
