/*
 * Supplies OAuth tokens, held under an identifier such as "BIM360", from the OAuth manager
 * returned by DistributedTasksFactory, either for a given project or without one.
 * getLatestAuthToken fetches the current token and sets HasInvalidToken, returning null on any
 * failure. refreshAuthToken reuses a token that is still good, and otherwise asks the manager to
 * refresh it. It then polls through checkLatestAuthToken until a token with a later expiry
 * appears. Refreshes from all instances are serialized by one static lock. A debugger-only
 * override token bypasses the manager entirely.
 */
using Clarity.OAuth;
using System;
using System.Linq;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.Proxies;
using Clarity.SysUtils;
using Clarity.DistributedTasks.Interfaces;

namespace Telsavia.RevitTaskPlugins
{
    /// <summary>
    /// Get is the checked way to build one: it fails early instead of handing back an instance with
    /// no usable token.
    /// </summary>
    public class OAuthFATokenAccess : ITokenDataAccess
    {
        public int NumberOfRetries { get; set; } = 4;

        public int WaitTimeInSeconds { get; set; } = 60;

        /// <summary>
        /// Used only in PrintableInfo. The private fetch and refresh code reads _projectId
        /// directly, so "UNKNOWN" never reaches the OAuth manager.
        /// </summary>
        private string ProjectId
        {
            get
            {
                if (string.IsNullOrEmpty(_projectId))
                    return "UNKNOWN";
                return _projectId;
            }
        }

        /// <summary>
        /// Takes effect only while a debugger is attached. Afterwards both the fetch and the
        /// refresh paths return a synthetic token built from this string, with a 60-minute expiry.
        /// </summary>
        internal void TestAuthToken(string t)
        {
            if (System.Diagnostics.Debugger.IsAttached)
                _tokenOverride = t;
        }
        public string OAuthTokenIdentifier
        {
            get
            {
                return _oAuthTokenIdentifier;
            }
        }

        /// <summary>
        /// Reflects the most recent getLatestAuthToken call. It is true after an empty access token
        /// or an exception, and false after a successful fetch.
        /// </summary>
        public bool HasInvalidToken { get; private set; }

        public bool GenerateTokenThroughWeb
        {
            get { return true; }
        }
        public bool IsPrimary
        {
            get { return true; }
        }

        public int TokenIdentifier
        {
            get { return -1; }
        }

        private string _oAuthTokenIdentifier = "BIM360";

        public string PrintableInfo
        {
            get
            {
                var toRet = OAuthTokenIdentifier + " Token for Server:" + _server + " ProjectId:" + ProjectId;
                return toRet;
            }          
        }

        /// <summary>
        /// A null or empty project id is accepted, and the token is then fetched without a project.
        /// Logging goes through OncePerHourLogManager, which wraps the supplied delegate.
        /// </summary>
        public OAuthFATokenAccess(string server, Action<string, bool> log, string ProjectId, string oAuthIdent)
        {
            _oAuthTokenIdentifier = oAuthIdent;
            _server = server;
            _logManager = new OncePerHourLogManager(log);
            _projectId = ProjectId;

            if (string.IsNullOrEmpty(ProjectId))
            {
                log.Invoke("No project supplied for token " + _oAuthTokenIdentifier + ": Using Default.", true);
            }

        }

        /// <summary>
        /// Uses a 15-second refresh wait instead of the default 60. It throws ApplicationException
        /// when the fetch fails or the fetched token is not valid, so a returned instance had a
        /// usable token at creation.
        /// </summary>
        public static ITokenDataAccess Get(string server, Action<string, bool> log, string ProjectId, string oAuthIdent)
        {
            var tda = new OAuthFATokenAccess(server, log, ProjectId, oAuthIdent);
            tda.WaitTimeInSeconds = 15;
            if (tda == null)
                throw new ApplicationException("Error accessing Clarity " + oAuthIdent + " oAuth Api.");

            var tokenResult = tda.GetAuthToken();
            if (!tokenResult.Success)
                throw new ApplicationException("No " + oAuthIdent + " token in database.");


            if (!tokenResult.Token.IsValid)
                throw new ApplicationException("No valid " + oAuthIdent + " oAuth token found for project " + ProjectId + "!");

            return tda;
        }

        /// <summary>
        /// Returns null instead of throwing on any failure, and callers treat null as "refresh
        /// needed". The msg flag only adds a log line naming who authenticated the token.
        /// </summary>
        public Token getLatestAuthToken(bool msg = false)
        {
            if (!string.IsNullOrEmpty(_tokenOverride))
                return new Token()
                {
                    AccessToken = _tokenOverride,
                    RefreshToken = "",
                    Additional = "app4zalbevio",
                    ExpireDate = DateTime.Now + TimeSpan.FromMinutes(60)
                };


            try
            {

                var mgr = DistributedTasksFactory.GetOAuthManager(_server, _serverType);

                OAuthToken t = null;
                log("Getting latest " + OAuthTokenIdentifier + " OAuth Token for Project '" + _projectId + "'...", false);



                // Without a project id the token is looked up by identifier alone. With one, the
                // project-specific token is requested.
                if (string.IsNullOrEmpty(_projectId))
                    t = mgr.GetOAuthToken(this.OAuthTokenIdentifier);
                else
                {
                    t = mgr.GetOAuthTokenForProject(_projectId, this.OAuthTokenIdentifier);


                }

                // An empty access token is treated like a failed fetch: it is flagged invalid and
                // returns null.
                if (string.IsNullOrEmpty(t.AccessToken))
                {
                    log(OAuthTokenIdentifier + " auth token is not valid.", true);
                    HasInvalidToken = true;
                    return null; //force token refresh
                }
                else
                {
                    HasInvalidToken = false;
                    if (msg && !string.IsNullOrEmpty(t.AuthenticatedBy))
                        log(OAuthTokenIdentifier + " Oauth token: authenticated by " + t.AuthenticatedBy + ", project '" + _projectId + "'", false);


                }


                // Copies the manager's token fields into a new Token instead of returning the
                // manager's object.
                return new Token { AccessToken = t.AccessToken, RefreshToken = t.RefreshToken, Additional = t.Additional, ExpireDate = t.ExpireDate };
            }
            catch (Exception exc)
            {
                log(OAuthTokenIdentifier + " auth token is not valid. ", true);
                log(OAuthTokenIdentifier + " auth token is not valid. Details: " + exc.ToString(), false);
                HasInvalidToken = true;
                return null; //force token refresh
            }
        }
        /// <summary>
        /// The incoming token is not read. The decision is based on a freshly fetched token. Any
        /// exception inside, including the refresh timeout, is logged and turned into a failed
        /// TokenResult.
        /// </summary>
        internal TokenResult refreshAuthToken(IToken t)
        {
            if (!string.IsNullOrEmpty(_tokenOverride))
                return new TokenResult()
                {
                    Token = new Token()
                    {
                        AccessToken = _tokenOverride,
                        RefreshToken = "",
                        Additional = "app4zalbevio",
                        ExpireDate = DateTime.Now + TimeSpan.FromMinutes(60)
                    },
                    Success = true
                };


            try
            {
                // The lock object is static, so at most one refresh runs at a time across every
                // instance in the process, whatever server or project each instance uses.
                lock (_RefreshLock)
                {
                    var newToken = getLatestAuthToken();

                    if (newToken != null)
                    {
                        // A token with no refresh token is returned with an expiry set ten days
                        // from now. It is not sent to the manager for a refresh.
                        if(newToken.RefreshToken == null)
                        {
                            var nonExpiringToken = new Token()
                            {
                                AccessToken = newToken.AccessToken,
                                RefreshToken = null,//didn't actually need refresh token...set to null.
                                ExpireDate = System.DateTime.UtcNow.Add(new TimeSpan(10, 0, 0, 0))
                            };
                            
                            log($"Long Running OAuth token for {_serverType} Setting new Expiration date to:  {nonExpiringToken.ExpireDate})...", false);

                            return new TokenResult
                            {
                                Success = true,
                                Token = nonExpiringToken
                            };
                            
                        }

                        // A token is reused when more than 5 minutes remain. For example, one
                        // expiring in 3 minutes fails this test and goes on to the refresh below.
                        var diff = newToken.ExpireDate - DateTime.UtcNow;
                        if (DateTime.UtcNow < newToken.ExpireDate && (diff.TotalMinutes > 5))
                        {
                            log($"Not expired anymore (New Expiration date: {newToken.ExpireDate:f})... continuing.", false);
                            return new TokenResult
                            {
                                Success = true,
                                Token = newToken
                            };
                        }
                    }

                    if (newToken != null)
                        log($"Refreshing OAuth Token (Expiration date : {newToken.ExpireDate:f})...", false);
                    else
                        log("Refreshing NEW OAuth Token", false);

                    // Requests the refresh. The new token is not returned here, so the code below
                    // polls for it.
                    var mgr = DistributedTasksFactory.GetOAuthManager(_server, _serverType);


                    if (string.IsNullOrEmpty(_projectId))
                    {
                        log($"Refreshing {OAuthTokenIdentifier} OAuth Token...", false);
                        mgr.RefreshOAuthToken(this.OAuthTokenIdentifier);
                    }
                    else
                    {
                        log("Refreshing " + OAuthTokenIdentifier + " OAuth Token for Project " + _projectId + "...", false);
                        mgr.RefreshOAuthTokenForProject(_projectId, this.OAuthTokenIdentifier);
                    }

                    // Polls checkLatestAuthToken, given WaitTimeInSeconds converted to
                    // milliseconds and a 2000 ms argument, until a token with a later expiry than
                    // the prior one is found.
                    ProgressiveWait.Wait(Convert.ToInt32(WaitTimeInSeconds * 1000), ()=>                  
                    {
                        return checkLatestAuthToken(newToken) != null;
                    },
                        (string m) => { log(m, false); },
                        "refreshed " + OAuthTokenIdentifier + " oAuth token",
                        2000
                        );

                    // Checks again after the wait. If no newer token has appeared, it throws,
                    // which the catch below turns into a failed result.
                    var newestToken = checkLatestAuthToken(newToken);
                    if(newestToken == null)
                    {
                        throw new ApplicationException("Refresh " + OAuthTokenIdentifier + " Token timeout");
                    }

                    log($"Refresh token sucess (New Expiration date: {newestToken.ExpireDate:f})... continuing.", false);

                    return new TokenResult
                    {
                        Success = true,
                        Token = newestToken
                    };
                }
            }
            catch(Exception exc)
            {
                log(OAuthTokenIdentifier + " auth refresh failed. " + exc.ToString(), false);
            }

            return new TokenResult { Success = false, Token = null };
        }

        /// <summary>
        /// A token counts as newer only if its expiry is later than the prior one's. The same
        /// access token with a later expiry qualifies, while a different token with an equal or
        /// earlier expiry does not. When there was no prior token, any fetched token is accepted.
        /// </summary>
        private Token checkLatestAuthToken(Token priorToken)
        {
            var newToken = getLatestAuthToken();
            if (newToken == null)
                return null;
            if (priorToken == null)
                return newToken;

            if (newToken.AccessToken!= priorToken.AccessToken)
            {
                log("Comparing the prior token to a DIFFERENT token aquired from api.", false);              
            }
            else
            {
                log("Comparing the prior token to the SAME token aquired from api.", false);
            }

            var r = "Comparing Expiration Dates:";
            r += $" => Old Expiration date: {priorToken.ExpireDate:f}";
            r += $" => New Expiration date: {newToken.ExpireDate:f}";
            log(r, false);

            if (newToken.ExpireDate > priorToken.ExpireDate)
            {
                return newToken;
            }
            return null;
        }

        /// <summary>
        /// The null-conditional call means logging is skipped if _logManager is unset.
        /// </summary>
        private void log(string v, bool showInTask)
        {
            _logManager?.Log(v,showInTask);
        }

        /// <summary>
        /// Saving is not supported: the result always reports failure and echoes the given token
        /// back.
        /// </summary>
        public ITokenResult SaveAuthToken(IToken t)
        {
            return new TokenResult
            {
                Success = false,
                Token = t
            };


        }

        /// <summary>
        /// Fetches with msg set to true, so the authenticating party is logged. The result carries
        /// a copy of the fetched token.
        /// </summary>
        public ITokenResult GetAuthToken()
        {
            var t = getLatestAuthToken(true);
            if (t != null)
                return new TokenResult
                {
                    Success = true,
                    Token = new Token { AccessToken = t.AccessToken, RefreshToken = t.RefreshToken, Additional = t.Additional, ExpireDate = t.ExpireDate }
                };

            return new TokenResult
            {
                Success = false,
                Token = null
            };
        }

        /// <summary>
        /// Public entry point for refreshing a token, sharing the locked logic of refreshAuthToken.
        /// </summary>
        public ITokenResult RefreshAuthToken(IToken currentToken)
        {
            return refreshAuthToken(currentToken);
        }

        internal OncePerHourLogManager _logManager;
        /// <summary>
        /// Shared by every instance. See the lock in refreshAuthToken.
        /// </summary>
        static object _RefreshLock = new object();

        private string _projectId;

        private string _server;

        // test override
        private string _tokenOverride;

        private TaskManagerConsts.TaskServerProcessingTypes _serverType;

    }
}
