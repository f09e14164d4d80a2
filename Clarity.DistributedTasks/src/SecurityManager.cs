/*
 * Signs a host in to the server's security SOAP service with an encrypted password, reads the FIPS
 * licence flag and server name from the admin service's central server manifest, and fetches
 * per-project security manifests over REST. Security manifests are cached process-wide for five
 * minutes per source and project, and their passwords are decrypted onto a new object on each
 * call. Each admin SOAP client is created per call and closed in a finally block, falling back to
 * Abort when closing fails. One transmit key serves both SignIn's encryption and the static
 * Decrypt.
 */
using System;
using System.Net;
using Clarity.DistributedTasks.Interfaces;
using Clarity.DistributedTasks.SecurityService;
using Clarity.DistributedTasks.Helpers;
using Clarity.Tasks.Helpers;
using Clarity.DistributedTasks.AdminService;
using Clarity.DistributedTasks.Proxies;
using RestSharp;
using System.Runtime.Caching;
using Clarity.DistributedTasks.TaskConfigHelpers;
using Task = System.Threading.Tasks.Task;
namespace Clarity.DistributedTasks
{
    public class SecurityManager : OnPremRestClientBase, ISecurityManager
    {
        /// <summary>
        /// SOAP client for sign-in, created once per instance for the given server and security
        /// flag.
        /// </summary>
        private SecuritySoapClient _client;
        /// <summary>
        /// Holds the token from the last successful SignIn.
        /// </summary>
        private string _token;

        public string TenantName
        {
            // this is only to support backward compatibility to when we stored a separate tenantname on the taskconfig
            // that is now part of the clarity_projectexternalid.
            get
            {
                return "";
            }
        }

        public SecurityManager(string server, bool secure) :base(server, secure)
        {
            _server = server;
            _client = ClientFactory.CreateSecurity(server, secure);
        }


        /// <summary>
        /// Returns true only when the manifest's LicenseType contains FIPS in any letter case, e.g.
        /// Enterprise-fips. Any failure, including a missing manifest or a null LicenseType, is
        /// logged and yields false instead of throwing. The caller applies the result; this method
        /// sets no FIPS state itself.
        /// </summary>
        public bool SetupFIPSFromServerManifest(string server, string userName, bool secure = false)
        {
            bool fips = false;
            AdminServiceSoapClient admin = null;
            try
            {
                admin = ClientFactory.CreateAdmin(server, secure);

                // The manifest is requested with an empty token, so it can be read before any
                // sign-in.
                ClarityServiceHeader cs_header = new ClarityServiceHeader()
                {
                    UserName = userName,
                    MachineName = System.Environment.MachineName,
                    //0.0.40 - We no longer have a token at runtime for this
                    Token = string.Empty
                };

                CentralServerManifest manifest = admin.GetCentralServerManifest(cs_header);

                if (manifest == null)
                {
                    throw new System.ApplicationException("The Clarity Server did not return a manifest!");
                }

                if (manifest.LicenseType.ToUpper().Contains("FIPS"))
                {
                    fips = true;
                }
                else
                {
                    fips = false;
                }

            }
            catch (Exception e)
            {
                log("Unable to read FIPS setting from manifest for server: " + server + ". Default=False.", e);
                fips = false;
            }
            finally
            {
                closeAdminClient(admin);
            }
            return fips ? true : false;

        }

        /// <summary>
        /// FIPS mode is set on EncryptionHelper first, so the Encrypt call that follows runs under
        /// the requested mode. A null or empty token from the server is treated as rejected
        /// credentials; otherwise the token is kept in _token as well as returned.
        /// </summary>
        public string SignIn(HostConfig hc, bool FIPSEncryption)
        {
            EncryptionHelper.SetForceFIPS(FIPSEncryption);
            // encrypt the password
            
            string secret = EncryptionHelper.Encrypt(hc.Password, KEYTRANSMIT);
            _token = _client.ClaritySignIn(hc.UserName, secret, System.Environment.MachineName);
            if (string.IsNullOrEmpty(_token))
            {
                throw new UnauthorizedAccessException("The username/password provided were not accepted by Clarity!");
            }
            return _token;
        }

        /// <summary>
        /// Accepts values with or without the ENCRYPTED:: prefix, matched in any case, e.g.
        /// encrypted::abc decrypts abc. A null value throws NullReferenceException at ToUpper.
        /// </summary>
        public static string Decrypt(string value)
        {
            const string EncryptionIndicator = "ENCRYPTED::";
            if (value.ToUpper().StartsWith(EncryptionIndicator))
                value = value.Substring(EncryptionIndicator.Length);
            return EncryptionHelper.Decrypt(value, KEYTRANSMIT);
        }

        /// <summary>
        /// Reads ServerName from the same manifest as the FIPS lookup, but logs any failure and
        /// returns an empty string. It uses the server given to the constructor, and secure
        /// defaults to true here.
        /// </summary>
        public string GetServerName(string userName, bool secure = true)
        {
            AdminServiceSoapClient admin = null;
            try
            {
                admin = ClientFactory.CreateAdmin(_server, secure);

                ClarityServiceHeader cs_header = new ClarityServiceHeader()
                {
                    UserName = userName,
                    MachineName = System.Environment.MachineName,
                    //0.0.40 - We no longer have a token at runtime for this
                    Token = string.Empty
                };

                CentralServerManifest manifest = admin.GetCentralServerManifest(cs_header);

                if (manifest == null)
                {
                    throw new System.ApplicationException("The Clarity Server did not return a manifest!");
                }
                return manifest.ServerName;


            }
            catch (Exception e)
            {
                log("Unable to read ServerName setting from manifest for server: " + _server + ".", e);
            }
            finally
            {
                closeAdminClient(admin);
            }
            return "";
        }


        /// <summary>
        /// Rejects an empty project id before touching the cache. The REST fetch runs only on a
        /// cache miss, with a newly generated service token, and checkResponse expects 200 OK. The
        /// password is decrypted onto a new manifest built from the cached one, so the cached entry
        /// keeps its stored value; an empty decryption result throws.
        /// </summary>
        public Proxies.SecurityManifest GetSecurityManifest(string source, string projectId)
        {
            if (string.IsNullOrEmpty(projectId))
            {
                throw new System.ApplicationException("No valid Clarity project id found on the task!");
            }

            var manifest = getFromCache(source, projectId, () => {
                var client = getRESTClient();
                var request = new RestRequest("/REST/SecurityManifest", Method.Get);
                request.AddHeader("Token", SecurityHelper.GenerateServiceToken());
                request.AddQueryParameter("source", source);
                request.AddQueryParameter("machineName", System.Environment.MachineName);
                request.AddQueryParameter("projectId", projectId);
                RestResponse<Proxies.SecurityManifest> response = client.Execute<Proxies.SecurityManifest>(request);
                checkResponse(nameof(GetSecurityManifest), request, response, HttpStatusCode.OK);
                return response.Data;
            });

            if (manifest != null) {
                Proxies.SecurityManifest mani = new Proxies.SecurityManifest(manifest);
                if (!string.IsNullOrEmpty(manifest.Password))
                {
                    mani.Password = CryptoSecurityHelper.DecryptValue(mani.Password);
                    if (string.IsNullOrEmpty(mani.Password))
                    {
                        throw new System.ApplicationException("Unable to decrypt password for security context " + manifest.Name);
                    }
                }
                return mani;
            }
            return null;
        }

        /// <summary>
        /// Uses the process-wide MemoryCache.Default under a key such as SecurityManifest-src-P1
        /// for source src and project P1. Null fetch results are not cached, so the next call tries
        /// again. Entries expire five minutes after being stored, however often they are read. If
        /// two callers miss at once, both fetch, and Add keeps whichever entry was stored first.
        /// </summary>
        private Proxies.SecurityManifest getFromCache(string source, string projectId, Func<Proxies.SecurityManifest> func) {
            ObjectCache cache = MemoryCache.Default;
            string key = "SecurityManifest-" + source + "-" + projectId;
            var manifest = cache.Get(key) as Proxies.SecurityManifest;

            if (manifest == null)
            {
                manifest = func();

                if (manifest != null)
                {
                    CacheItemPolicy policy = new CacheItemPolicy();
                    policy.AbsoluteExpiration = DateTimeOffset.UtcNow.AddMinutes(5);
                    cache.Add(new CacheItem(key, manifest), policy);
                }
            }
            return manifest;
        }

        /// <summary>
        /// Close can throw on a faulted WCF channel; Abort then releases the channel without a
        /// graceful shutdown. A null client, as when creation failed, is ignored.
        /// </summary>
        private static void closeAdminClient(AdminServiceSoapClient client)
        {
            if (client == null) return;
            try
            {
                client.Close();
            }
            catch
            {
                client.Abort();
            }
        }

        /// <summary>
        /// Key passed to EncryptionHelper by both SignIn and Decrypt.
        /// </summary>
        private static string KEYTRANSMIT = "YOUR_TRANSMIT_KEY";
    }
    

}
