/*
 * Checks SSL configuration: with a certificate name and an encrypted password the service must
 * accept a secure connection and log that SSL is enabled, while an empty name must log an error
 * yet still accept a plain connection.
 */
using System;
using System.Security.Cryptography;
using System.Text;

using Xunit;

namespace OmniaWCMService.Tests
{
    public class SslTests : ServiceTest
    {
        /// <summary>
        /// The password is DPAPI ciphertext with LocalMachine scope, encoded as base64, so it can
        /// only be unprotected on this machine.
        /// </summary>
        private static readonly string EncryptedPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("test-pwd"), null, DataProtectionScope.LocalMachine));

        [Fact]
        public void CertificateSettingsServeWss()
        {
            Start("USE_SSL=1", "SSL_CERTIFICATE_NAME=test.pfx", "SSL_CERTIFICATE_PWD=" + EncryptedPassword);
            Connect(secure: true);
            Assert.Contains("SSL enabled", Log.ToString());
        }

        [Fact]
        public void NoCertificateNameLogsErrorAndServesWs()
        {
            Start("USE_SSL=1", "SSL_CERTIFICATE_NAME=", "SSL_CERTIFICATE_PWD=" + EncryptedPassword);
            Connect();
            Assert.Contains("ERROR [WebSocket Communications] Invalid SSL Configuration", Log.ToString());
        }
    }
}
