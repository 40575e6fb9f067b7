/*
 * Checks the license settings file, token validation and the TLS 1.2 retry rule. The settings test
 * writes PelmeVia.License.json beside the test binaries and always deletes it. The token tests
 * sign JWT-style tokens with the private key of a new LicenseState and validate them against its
 * public PEM. The TLS test changes the process-wide ServicePointManager protocol and restores it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Security;
using PelmeVia.Licensing;
using Xunit;

namespace PelmeVia.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// Load reads the file from the application base directory, so the test writes and deletes
        /// it there.
        /// </summary>
        private static readonly string ConfigurationPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelmeVia.License.json");

        [Fact]
        public void ConfigurationLoadsNormalizesAndReportsDamage()
        {
            try
            {
                // With no file present, Load falls back to a built-in default server URL.
                File.Delete(ConfigurationPath);
                Assert.Equal("https://licensing.example:7443", LicenseConfiguration.Load().ServerUrl);

                // Trailing slashes are trimmed from the URL. The pin loses its spaces and colons
                // and is upper-cased, so " ab:cd EF " becomes "ABCDEF".
                File.WriteAllText(ConfigurationPath, "{\"server_url\":\"https://lic.example:7443//\",\"certificate_sha256\":\" ab:cd EF \",\"channel\":\"beta\"}");
                LicenseConfiguration loaded = LicenseConfiguration.Load();
                Assert.Equal("https://lic.example:7443", loaded.ServerUrl);
                Assert.Equal("ABCDEF", loaded.CertificateSha256);
                Assert.Equal("beta", loaded.Channel);

                // A JSON array is not an object, so none of its content is used and the channel
                // stays at the default "stable".
                File.WriteAllText(ConfigurationPath, "[1, 2]");
                Assert.Equal("stable", LicenseConfiguration.Load().Channel);

                // Unparseable JSON throws InvalidOperationException, and its message names the
                // file.
                File.WriteAllText(ConfigurationPath, "{\"server_url\":}");
                Assert.Contains("PelmeVia.License.json", Assert.Throws<InvalidOperationException>(() => LicenseConfiguration.Load()).Message);
            }
            finally { File.Delete(ConfigurationPath); }
        }

        [Fact]
        public void TokensAreAcceptedOnlyWhenSignedForThisProductAndIssuer()
        {
            LicenseState state = LicenseCrypto.CreateState();
            // Whole seconds since the Unix epoch, the unit of the exp and nbf claims.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string good = Token(state, "https://lic.example/", "lstools", now + 3600, now);
            DateTime expires;
            DateTime? licenseExpires;

            Assert.True(LicenseCrypto.ValidateToken(good, "LSTools", "https://LIC.example", state.PublicKeyPem, out expires, out licenseExpires));
            // expires is exp turned back into a UTC time. licenseExpires comes from the
            // license_valid_until claim.
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(now + 3600), expires);
            Assert.Equal(new DateTime(2027, 1, 31, 0, 0, 0, DateTimeKind.Utc), licenseExpires);
            // A wrong audience, a wrong issuer, and a token whose nbf is 600 seconds in the future
            // are each rejected.
            Assert.False(LicenseCrypto.ValidateToken(good, "other", "https://lic.example", state.PublicKeyPem, out expires, out licenseExpires));
            Assert.False(LicenseCrypto.ValidateToken(good, "lstools", "https://evil.example", state.PublicKeyPem, out expires, out licenseExpires));
            Assert.False(LicenseCrypto.ValidateToken(Token(state, "https://lic.example", "lstools", now + 3600, now + 600), "lstools", "https://lic.example", state.PublicKeyPem, out expires, out licenseExpires));
            string[] parts = good.Split('.');
            // The original header and signature are kept but the payload is swapped, so the
            // signature no longer matches and validation fails.
            string forged = parts[0] + "." + LicenseApiClient.Base64Url(Encoding.UTF8.GetBytes("{\"iss\":\"https://lic.example\",\"aud\":\"lstools\",\"exp\":1,\"nbf\":1}")) + "." + parts[2];
            Assert.False(LicenseCrypto.ValidateToken(forged, "lstools", "https://lic.example", state.PublicKeyPem, out expires, out licenseExpires));
            // TokenClaim reads a claim from the payload and returns "" for text that is not a
            // token.
            Assert.Equal("lstools", LicenseCrypto.TokenClaim(good, "aud"));
            Assert.Equal("", LicenseCrypto.TokenClaim("not-a-token", "aud"));
        }

        [Fact]
        public void Tls12RetryHappensOnlyWithoutAResponseAndOnlyOnce()
        {
            // SecurityProtocol is shared by the whole process, so it is saved here and restored in
            // finally.
            SecurityProtocolType saved = ServicePointManager.SecurityProtocol;
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                // Under SystemDefault, a WebException that has no response warrants a retry with
                // TLS 1.2. A null exception does not. Once Tls12 is already set, no retry is
                // offered.
                Assert.True(LicenseApiClient.ShouldRetryWithTls12(new WebException("handshake failed")));
                Assert.False(LicenseApiClient.ShouldRetryWithTls12(null));
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Assert.False(LicenseApiClient.ShouldRetryWithTls12(new WebException("handshake failed")));
            }
            finally { ServicePointManager.SecurityProtocol = saved; }
        }

        /// <summary>
        /// Builds a compact token: a base64url header and a JSON payload joined by a dot, then an
        /// RSA SHA-256 signature over the ASCII text of both, appended as a third base64url part.
        /// </summary>
        private static string Token(LicenseState state, string issuer, string audience, long exp, long nbf)
        {
            var claims = new Dictionary<string, object> { { "iss", issuer }, { "aud", audience }, { "exp", exp }, { "nbf", nbf }, { "license_valid_until", "2027-01-31T00:00:00Z" } };
            string header = LicenseApiClient.Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\"}"));
            string payload = LicenseApiClient.Base64Url(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(claims)));
            var signer = SignerUtilities.GetSigner("SHA256withRSA");
            // PrivateKeyPkcs8 holds a base64 PKCS#8 key, which is decoded and loaded as the
            // signing key.
            signer.Init(true, PrivateKeyFactory.CreateKey(Convert.FromBase64String(state.PrivateKeyPkcs8)));
            byte[] signed = Encoding.ASCII.GetBytes(header + "." + payload);
            signer.BlockUpdate(signed, 0, signed.Length);
            return header + "." + payload + "." + LicenseApiClient.Base64Url(signer.GenerateSignature());
        }
    }
}
