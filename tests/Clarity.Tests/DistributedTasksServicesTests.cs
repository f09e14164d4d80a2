using System;
using System.Collections.Generic;
using System.ServiceModel;
using Clarity.DistributedTasks;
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
            string aes = EncryptionHelper.Encrypt("secret", "k1");
            EncryptionHelper.SetForceFIPS(true);
            string sha = EncryptionHelper.Encrypt("secret", "k1");
            EncryptionHelper.SetForceFIPS(false);

            Assert.Equal("secret", CryptoSecurityHelper.DecryptValue("___aescr|||" + aes, "k1"));
            Assert.Equal("secret", CryptoSecurityHelper.DecryptValue("AES|||" + aes, "k1"));
            Assert.Equal("secret", CryptoSecurityHelper.DecryptValue("___" + aes, "k1"));
            Assert.Equal("secret", CryptoSecurityHelper.DecryptValue("sha256|||" + sha, "k1"));
            Assert.Equal("plain", CryptoSecurityHelper.DecryptValue("plain", "k1"));
            Assert.Equal("", CryptoSecurityHelper.DecryptValue("aes|||", "k1"));
        }

        [Fact]
        public void SecurityManagerDecryptsWithOrWithoutTheEncryptedPrefix()
        {
            string secret = EncryptionHelper.Encrypt("pw", "YOUR_TRANSMIT_KEY");
            Assert.Equal("pw", SecurityManager.Decrypt("encrypted::" + secret));
            Assert.Equal("pw", SecurityManager.Decrypt(secret));
        }

        [Fact]
        public void ServerSettingFallsBackToTheDefaultWhenItCannotBeLookedUp()
        {
            var settings = new ServerSettings("localhost", false, null, new FIPSManager(), () => "token");
            Assert.Throws<SystemException>(() => settings.LookupServerSetting("Use Feature"));
            Assert.True(settings.LookupServerSettingBool("Use Feature", true));
            Assert.False(settings.LookupServerSettingBool("Use Feature", false));
        }

        private class Caller : WebServiceManager
        {
            public object Call(int retries, Delegate operation, params object[] arguments)
            {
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
                if (tokens.Count == 1)
                    throw new FaultException("Invalid service token");
                return "ok";
            };

            Assert.Equal("ok", new Caller().Call(3, operation, "stale"));
            Assert.Equal(2, tokens.Count);
            Assert.NotEqual("stale", tokens[1]);
        }

        [Fact]
        public void UnknownOperationFailsAtOnceOtherErrorsAfterTheRetries()
        {
            int calls = 0;
            Func<string, string> unknown = token => { calls++; throw new FaultException("Server did not recognize the value of HTTP Header SOAPAction: x"); };
            Assert.ThrowsAny<Exception>(() => new Caller().Call(3, unknown, "t"));
            Assert.Equal(1, calls);

            calls = 0;
            Func<string, string> failing = token => { calls++; throw new InvalidOperationException("down"); };
            Assert.Throws<InvalidOperationException>(() => new Caller().Call(2, failing, "t"));
            Assert.Equal(3, calls);
        }
    }
}
