/*
 * Checks the distributed-task service helpers: decryption of stored values in each prefixed form,
 * the security manager's optional prefix, the fallback of boolean server settings, the web service
 * retry logic, and a chunked upload to a local cloud server. The retry tests go through Caller, a
 * subclass that exposes the protected attemptCallWithRetry, and they pass lambdas that count their
 * calls and throw chosen faults. The upload test starts the local server on a free loopback port
 * and points the cloud API URL at it through a config file written for the test. It then compares
 * the stored upload with the source bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Clarity.DistributedTasks;
using Clarity.DistributedTasks.ClarityCloud;
using Clarity.DistributedTasks.Interfaces;
using ClarityCloudServer;
using Clarity.DistributedTasks.TaskConfigHelpers;
using Clarity.Tasks.Helpers;
using Xunit;

namespace Clarity.Tests
{
    public class DistributedTasksServicesTests
    {
        [Fact]
        public void DecryptValueReadsEachEncryptedForm()
        {
            // The value is encrypted once normally and once with FIPS forced, so the sha256 form
            // has matching ciphertext; forcing is switched off again because the setting is set
            // through a static call and would carry into later code.
            string aes = EncryptionHelper.Encrypt("secret", "k1");
            EncryptionHelper.SetForceFIPS(true);
            string sha = EncryptionHelper.Encrypt("secret", "k1");
            EncryptionHelper.SetForceFIPS(false);

            // The aes prefix in either case, and the bare ___ form, all decrypt the normal
            // ciphertext, while the sha256||| form decrypts the one made with FIPS forced.
            Assert.Equal("secret", CryptoSecurityHelper.DecryptValue("___aescr|||" + aes, "k1"));
            Assert.Equal("secret", CryptoSecurityHelper.DecryptValue("AES|||" + aes, "k1"));
            Assert.Equal("secret", CryptoSecurityHelper.DecryptValue("___" + aes, "k1"));
            Assert.Equal("secret", CryptoSecurityHelper.DecryptValue("sha256|||" + sha, "k1"));
            // A value without a known prefix comes back unchanged, and a prefix with nothing after
            // it gives an empty string.
            Assert.Equal("plain", CryptoSecurityHelper.DecryptValue("plain", "k1"));
            Assert.Equal("", CryptoSecurityHelper.DecryptValue("aes|||", "k1"));
        }

        [Fact]
        public void SecurityManagerDecryptsWithOrWithoutTheEncryptedPrefix()
        {
            string secret = EncryptionHelper.Encrypt("pw", "YOUR_TRANSMIT_KEY");
            // Decrypt takes no key argument, so the secret is made with the key the manager uses;
            // the encrypted:: prefix is optional.
            Assert.Equal("pw", SecurityManager.Decrypt("encrypted::" + secret));
            Assert.Equal("pw", SecurityManager.Decrypt(secret));
        }

        [Fact]
        public void ServerSettingFallsBackToTheDefaultWhenItCannotBeLookedUp()
        {
            var settings = new ServerSettings("localhost", false, null, new FIPSManager(), () => "token");
            // The raw lookup throws a SystemException here, and the bool variant instead returns
            // whatever default it is given.
            Assert.Throws<SystemException>(() => settings.LookupServerSetting("Use Feature"));
            Assert.True(settings.LookupServerSettingBool("Use Feature", true));
            Assert.False(settings.LookupServerSettingBool("Use Feature", false));
        }

        private class Caller : WebServiceManager
        {
            public object Call(int retries, Delegate operation, params object[] arguments)
            {
                // Exposes the protected retry helper, so the tests can drive it directly with a
                // delegate and its arguments.
                return attemptCallWithRetry(retries, 0, operation, arguments);
            }
        }

        [Fact]
        public void ExpiredServiceTokenIsRegeneratedAndTheCallRetried()
        {
            var tokens = new List<string>();
            Func<string, string> operation = token =>
            {
                tokens.Add(token);
                // Only the first call fails with the invalid-token fault, so a second call means
                // the helper retried.
                if (tokens.Count == 1)
                    throw new FaultException("Invalid service token");
                return "ok";
            };

            Assert.Equal("ok", new Caller().Call(3, operation, "stale"));
            Assert.Equal(2, tokens.Count);
            // The retry arrives with a different token than the stale one passed in, so the
            // argument was regenerated before the call was repeated.
            Assert.NotEqual("stale", tokens[1]);
        }

        [Fact]
        public void UnknownOperationFailsAtOnceOtherErrorsAfterTheRetries()
        {
            int calls = 0;
            Func<string, string> unknown = token => { calls++; throw new FaultException("Server did not recognize the value of HTTP Header SOAPAction: x"); };
            // A fault saying the SOAPAction was not recognised is not retried: the operation runs
            // once and the exception surfaces.
            Assert.ThrowsAny<Exception>(() => new Caller().Call(3, unknown, "t"));
            Assert.Equal(1, calls);

            calls = 0;
            Func<string, string> failing = token => { calls++; throw new InvalidOperationException("down"); };
            Assert.Throws<InvalidOperationException>(() => new Caller().Call(2, failing, "t"));
            // Two retries mean three calls in all, the first attempt plus one per retry, after
            // which the last exception is rethrown with its own type.
            Assert.Equal(3, calls);
        }

        // A file of several chunks is in the cloud, whole, once the chunked upload returns.
        [Fact]
        public void ChunkedUploadToTheCloudEndsWithTheWholeFile()
        {
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "upload_" + Guid.NewGuid().ToString("N"))).FullName;
            // Binding port 0 gets a free port from the operating system, which is then released so
            // the cloud server can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            try
            {
                using (var cloud = new CloudServer(port, Path.Combine(root, "cloud")))
                {
                    // The cloud client reads its base URL from this setting, so the file is
                    // written and loaded before the manager is built.
                    File.WriteAllText(Path.Combine(root, "app.config"), $"<configuration><appSettings><add key=\"{CloudRestClientBase.CloudApiUrlSetting}\" value=\"http://localhost:{port}/\" /></appSettings></configuration>");
                    Telsavia.DllConfig.SetFile(Path.Combine(root, "app.config"));
                    var externalId = Guid.NewGuid().ToString();
                    // The task record holds the external id that the upload names, so the server
                    // can match it to task 5, whose uploads are stored under tasks/5.uploads.
                    File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(cloud.DataFolder, "tasks")).FullName, "5.json"), $"{{ \"ExternalId\": \"{externalId}\" }}");
                    var zip = Path.Combine(root, "output.zip");
                    var bytes = new byte[9 * 1000 * 1000];
                    // A fixed seed keeps the 9,000,000 bytes the same on every run.
                    new Random(5).NextBytes(bytes);
                    File.WriteAllBytes(zip, bytes);

                    var manager = new CloudTaskManager(new HostConfig { HostName = "ClarityCloud", IsClarityCloud = true, UserName = "office-key", Password = "office-secret", Secure = true }, "ClarityWindowsTaskServer", null);
                    // Assigns a default TaskConfiguration through reflection before the upload
                    // starts.
                    typeof(CloudTaskManager).GetProperty(nameof(CloudTaskManager.TaskConfig)).SetValue(manager, new TaskConfiguration());
                    ((IUploadCloud)manager).UploadFilesInChunksAsync(externalId, zip);

                    // Compares the stored file with the source byte for byte, right after the call
                    // returns.
                    Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(cloud.DataFolder, "tasks", "5.uploads", "output.zip")));
                }
            }
            finally
            {
                // Runs after the server is disposed and removes the cloud data, the config and the
                // zip together.
                Directory.Delete(root, true);
            }
        }
    }
}
