/*
 * Manages this application's license on the client side: it reads server settings from a JSON file
 * beside the executable, keeps an RSA key pair and license tokens in a DPAPI-encrypted state file,
 * and calls a licensing server over HTTPS. LicenseCrypto.CreateState makes the key pair, and
 * Activate and StartTrial send its public key with the accepted offer. Refresh signs a server
 * challenge with the private key to obtain a token, which LicenseCrypto.ValidateToken checks
 * against a PEM public key, an issuer and a product id. JSON calls share one request path that
 * pins the server certificate when a hash is configured, retries once with TLS 1.2 when no HTTP
 * response arrived, and turns failures into LicenseServerException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace PelmeVia.Licensing {
    /// <summary>
    /// Field initializers are the defaults that Load keeps when the settings file is absent or not
    /// a JSON object.
    /// </summary>
    public sealed class LicenseConfiguration {
        public string ServerUrl = "https://licensing.example:7443";
        /// <summary>
        /// An empty value turns pinning off, and ValidateCertificate then accepts only certificates
        /// with no SSL policy errors.
        /// </summary>
        public string CertificateSha256 = "";
        public string Channel = "stable";

        /// <summary>
        /// A missing file or a top-level JSON value that is not an object yields the defaults.
        /// Unreadable or malformed content is wrapped in InvalidOperationException, with the
        /// original exception as its inner exception. A present key with a null value also falls
        /// back to its default.
        /// </summary>
        public static LicenseConfiguration Load() {
            var result = new LicenseConfiguration();
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelmeVia.License.json");
            if (!File.Exists(path)) return result;
            try {
                var serializer = new JavaScriptSerializer();
                var values = serializer.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                if (values == null) return result;
                // A trailing slash is removed so that appending paths such as "/api/v1/offer" does
                // not produce "//".
                result.ServerUrl = Read(values, "server_url", result.ServerUrl).TrimEnd('/');
                // Normalizing allows fingerprints copied with colons or spaces; "ab:cd ef" becomes
                // "ABCDEF".
                result.CertificateSha256 = NormalizeHash(Read(values, "certificate_sha256", ""));
                result.Channel = Read(values, "channel", "stable");
                return result;
            } catch (Exception error) {
                throw new InvalidOperationException("Файл PelmeVia.License.json повреждён: " + error.Message, error);
            }
        }
        /// <summary>
        /// Non-string JSON values are converted with Convert.ToString, so a number such as 5 is
        /// read as "5".
        /// </summary>
        private static string Read(Dictionary<string, object> value, string key, string fallback) {
            object raw;
            if (!value.TryGetValue(key, out raw) || raw == null) return fallback;
            return Convert.ToString(raw);
        }
        /// <summary>
        /// Null becomes "", and the hex is uppercased because ValidateCertificate produces
        /// uppercase hex.
        /// </summary>
        internal static string NormalizeHash(string value) {
            return (value ?? "").Replace(":", "").Replace(" ", "").Trim().ToUpperInvariant();
        }
    }
    /// <summary>
    /// Persisted as JSON by LicenseStateStore through JavaScriptSerializer, so only these public
    /// fields are stored.
    /// </summary>
    [Serializable]
    internal sealed class LicenseState {
        public string ActivationId;
        public string LicenseId;
        /// <summary>
        /// Base64 of the DER PKCS#8 private key, not PEM; Sign decodes it directly.
        /// </summary>
        public string PrivateKeyPkcs8;
        /// <summary>
        /// PEM text from LicenseCrypto.Pem; DeviceId hashes this exact text, so any change in its
        /// formatting changes the device id.
        /// </summary>
        public string PublicKeyPem;
        public string ServerPublicKeyPem;
        public string ReleasePublicKeyPem;
        public string TrialId;
        public string TrialStartedUtc;
        public string TrialExpiresUtc;
        public string OwnerType;
        public string LicenseeName;
        public string LicenseeEmail;
        public string AcceptedOfferVersion;
        public string AcceptedOfferSha256;
        public Dictionary<string, string> LastUpdateChecks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class OfferInfo { public string Version, Sha256, Text; }
    internal sealed class ActivationInput { public string OwnerType, LicenseeName, Email, LicenseKey; }
    /// <summary>
    /// A null code is stored as "server_error", so ErrorCode is never null.
    /// </summary>
    internal sealed class LicenseServerException : Exception {
        public readonly string ErrorCode;
        public LicenseServerException(string code, string message) : base(message) { ErrorCode = code ?? "server_error"; }
    }

    /// <summary>
    /// Each scope has its own file name and DPAPI entropy, so a file saved under one scope cannot
    /// be unprotected with the other scope's entropy.
    /// </summary>
    internal sealed class LicenseStateStore {
        private readonly byte[] entropy;
        private readonly string stateFileName;
        public LicenseStateStore() : this("admin-suite") { }
        public LicenseStateStore(string scope) {
            // Any scope other than "lsadmin" (case-insensitive), including null, maps to
            // "admin-suite", so only two file names can result.
            string safeScope = string.Equals(scope, "lsadmin", StringComparison.OrdinalIgnoreCase) ? "lsadmin" : "admin-suite";
            stateFileName = safeScope + ".license";
            entropy = Encoding.UTF8.GetBytes(safeScope == "admin-suite" ? "PelmeVia.AdminSuite.Licensing.v1" : "PelmeVia.LSAdmin.Licensing.v1");
        }
        /// <summary>
        /// Each read of this property creates the folder and writes and deletes a probe file under
        /// common application data. If any step fails, it uses the per-user local application data
        /// folder instead. Load and Save each read it again, so they can resolve to different
        /// folders if permissions change.
        /// </summary>
        public string StatePath {
            get {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var directory = Path.Combine(root, "PelmeVia", "Licensing");
                try {
                    Directory.CreateDirectory(directory);
                    var probe = Path.Combine(directory, ".write-test-" + Guid.NewGuid().ToString("N"));
                    File.WriteAllBytes(probe, new byte[0]);
                    File.Delete(probe);
                } catch {
                    root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    directory = Path.Combine(root, "PelmeVia", "Licensing");
                    Directory.CreateDirectory(directory);
                }
                return Path.Combine(directory, stateFileName);
            }
        }
        /// <summary>
        /// Returns null for a missing file, a DPAPI failure or malformed JSON alike, so callers
        /// cannot tell these cases apart.
        /// </summary>
        public LicenseState Load() {
            var path = StatePath;
            if (!File.Exists(path)) return null;
            try {
                var encrypted = File.ReadAllBytes(path);
                // LocalMachine scope ties the file to this computer, so a file copied to another
                // computer fails here and Load returns null.
                var plain = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.LocalMachine);
                var serializer = new JavaScriptSerializer();
                var value = serializer.Deserialize<LicenseState>(Encoding.UTF8.GetString(plain));
                // Clears the decrypted byte buffer once the JSON text has been deserialized.
                Array.Clear(plain, 0, plain.Length);
                // Older or hand-edited files may lack the dictionaries, so they are recreated to
                // keep callers from handling null.
                if (value != null && value.Tokens == null) value.Tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (value != null && value.LastUpdateChecks == null) value.LastUpdateChecks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                return value;
            } catch {
                return null;
            }
        }
        /// <summary>
        /// Encrypts first, then writes to a ".tmp" file and swaps it in, so a failed write leaves
        /// the previous state file in place.
        /// </summary>
        public void Save(LicenseState state) {
            var path = StatePath;
            var temporary = path + ".tmp";
            var serializer = new JavaScriptSerializer();
            var plain = Encoding.UTF8.GetBytes(serializer.Serialize(state));
            var encrypted = ProtectedData.Protect(plain, entropy, DataProtectionScope.LocalMachine);
            try {
                File.WriteAllBytes(temporary, encrypted);
                // File.Replace requires an existing destination, so a first save uses File.Move. A
                // later save keeps the previous file as ".bak".
                if (File.Exists(path))
                    File.Replace(temporary, path, path + ".bak", true);
                else
                    File.Move(temporary, path);
            } finally {
                Array.Clear(plain, 0, plain.Length);
                Array.Clear(encrypted, 0, encrypted.Length);
                // Deletes a leftover temporary file when a write or swap failed partway.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    internal sealed class LicenseApiClient {
        private readonly LicenseConfiguration configuration;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        public LicenseApiClient(LicenseConfiguration value) {
            configuration = value;
            ConfigureSecurityProtocol();
        }
        /// <summary>
        /// ServicePointManager.SecurityProtocol is process-wide, so this choice affects every
        /// HttpWebRequest in the process. Windows 6.0 and 6.1 are pinned to TLS 1.2, and later
        /// versions defer to the operating system default.
        /// </summary>
        private static void ConfigureSecurityProtocol() {
            Version version = Environment.OSVersion.Version;
            bool oldWindows = version.Major == 6 && version.Minor <= 1;
            ServicePointManager.SecurityProtocol = oldWindows
                ? SecurityProtocolType.Tls12
                : SecurityProtocolType.SystemDefault;
        }

        public OfferInfo GetOffer() {
            var value = Get("/api/v1/offer");
            return new OfferInfo { Version = Text(value, "version"), Sha256 = Text(value, "sha256"), Text = Text(value, "text") };
        }
        public string GetServerPublicKey() { var result = Get("/api/v1/public-key"); return Text(result, "public_key_pem"); }

        /// <summary>
        /// Each query value is URI-escaped. The token goes as a bearer header, and failures surface
        /// as LicenseServerException through Request.
        /// </summary>
        public Dictionary<string, object> GetUpdate(string productId, string edition, string version, string channel, string architecture, string token) {
            var path = "/updates/v1/check?product_id=" + Uri.EscapeDataString(productId)
                + "&version=" + Uri.EscapeDataString(version)
                + "&channel=" + Uri.EscapeDataString(channel)
                + "&architecture=" + Uri.EscapeDataString(architecture)
                + "&edition=" + Uri.EscapeDataString(edition);
            return Request("GET", path, null, token);
        }
        public string GetReleasePublicKey() { var result = Get("/updates/v1/public-key"); return Text(result, "public_key_pem"); }
        /// <summary>
        /// Retries once with TLS 1.2 only when ShouldRetryWithTls12 allows it. The switch is global
        /// and stays in effect for later requests.
        /// </summary>
        public void Download(string url, string token, string destination) {
            try { DownloadOnce(url, token, destination); }
            catch (WebException error) {
                if (!ShouldRetryWithTls12(error)) throw;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                DownloadOnce(url, token, destination);
            }
        }
        /// <summary>
        /// The URL is used as given, not joined to ServerUrl, but it goes through the same
        /// certificate callback, so a configured pin must also match the download host.
        /// FileMode.Create overwrites any existing file at the destination.
        /// </summary>
        private void DownloadOnce(string url, string token, string destination) {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = "PelmeVia-Licensing/1.0";
            if (!string.IsNullOrEmpty(token)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => ValidateCertificate(sender, certificate, chain, errors);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None)) {
                var buffer = new byte[1048576];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) output.Write(buffer, 0, read);
                // Flush(true) also asks the OS to write its buffers to disk before the stream
                // closes.
                output.Flush(true);
            }
        }

        /// <summary>
        /// offer_accepted and authority_confirmed are sent as true on every call; the method itself
        /// performs no consent check. Offer version and hash echo the offer the caller passes.
        /// </summary>
        public Dictionary<string, object> Activate(string productId, LicenseState state, OfferInfo offer, ActivationInput input) {
            var body = new Dictionary<string, object>();
            body["license_key"] = input.LicenseKey;
            body["product_id"] = productId;
            // Derived from the public key, so a new key pair gives a new device id:
            // "pelmevia-device-" plus 64 lowercase hex digits.
            body["device_id"] = DeviceId(state.PublicKeyPem);
            body["device_label"] = Environment.MachineName;
            body["device_public_key"] = state.PublicKeyPem;
            body["owner_type"] = input.OwnerType;
            body["licensee_name"] = input.LicenseeName;
            body["licensee_email"] = input.Email;
            body["offer_accepted"] = true;
            body["authority_confirmed"] = true;
            body["offer_version"] = offer.Version;
            body["offer_sha256"] = offer.Sha256;
            return Post("/api/v1/activate", body);
        }
        /// <summary>
        /// Unlike Activate, no license key is sent and the device id comes from the machine rather
        /// than the key pair, so a new key pair does not give the trial a new identity.
        /// </summary>
        public Dictionary<string, object> StartTrial(string productId, LicenseState state, OfferInfo offer, ActivationInput input) {
            var body = new Dictionary<string, object>();
            body["product_id"] = productId;
            body["trial_device_id"] = StableTrialDeviceId();
            body["device_label"] = Environment.MachineName;
            body["device_public_key"] = state.PublicKeyPem;
            body["owner_type"] = input.OwnerType;
            body["licensee_name"] = input.LicenseeName;
            body["licensee_email"] = input.Email;
            body["offer_accepted"] = true;
            body["authority_confirmed"] = true;
            body["offer_version"] = offer.Version;
            body["offer_sha256"] = offer.Sha256;
            return Post("/api/v1/trial", body);
        }
        /// <summary>
        /// Two round trips: get a challenge for the activation, then send its id with a signature
        /// of the challenge text made with the stored private key. Returns "" if the reply has no
        /// license_token. Failures in either step throw LicenseServerException.
        /// </summary>
        public string Refresh(string productId, LicenseState state) {
            var challengeBody = new Dictionary<string, object>();
            challengeBody["activation_id"] = state.ActivationId;
            var challenge = Post("/api/v1/challenge", challengeBody);
            var value = Text(challenge, "challenge");
            var body = new Dictionary<string, object>();
            body["activation_id"] = state.ActivationId;
            body["challenge_id"] = Text(challenge, "challenge_id");
            body["signature"] = Sign(state.PrivateKeyPkcs8, value);
            body["product_id"] = productId;
            var result = Post("/api/v1/refresh", body);
            return Text(result, "license_token");
        }

        private Dictionary<string, object> Get(string path) { return Request("GET", path, null); }
        private Dictionary<string, object> Post(string path, Dictionary<string, object> body) { return Request("POST", path, serializer.Serialize(body)); }
        private Dictionary<string, object> Request(string method, string path, string body) { return Request(method, path, body, null); }
        /// <summary>
        /// Only WebException is handled here. Exceptions from Parse, such as a 200 reply that is
        /// not a JSON object, propagate unchanged. For example, a 403 with {"error":"rate_limited"}
        /// yields code "rate_limited" with its fixed message. A DNS failure has no response body,
        /// so the code is "network_error" and the message is the exception text.
        /// </summary>
        private Dictionary<string, object> Request(string method, string path, string body, string bearer) {
            WebException firstFailure;
            try { return RequestOnce(method, path, body, bearer); }
            catch (WebException failure) { firstFailure = failure; }
            // firstFailure is overwritten by the retry's failure, so the reported error is the
            // last attempt's.
            if (ShouldRetryWithTls12(firstFailure)) {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                try { return RequestOnce(method, path, body, bearer); }
                catch (WebException failure) { firstFailure = failure; }
            }
            var text = "";
            var response = firstFailure.Response as HttpWebResponse;
            if (response != null) {
                // Disposing the error response releases its connection after its body is read.
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd();
            }
            // ParseSafe turns an empty or non-JSON error body into an empty dictionary, so the
            // fallbacks below apply.
            var value = ParseSafe(text);
            var code = Text(value, "error", "network_error");
            var message = Text(value, "message", firstFailure.Message);
            throw new LicenseServerException(code, Friendly(code, message));
        }
        /// <summary>
        /// For HttpWebRequest, GetResponse throws WebException on non-success status codes, which
        /// is how error bodies reach Request.
        /// </summary>
        private Dictionary<string, object> RequestOnce(string method, string path, string body, string bearer) {
            var request = (HttpWebRequest)WebRequest.Create(configuration.ServerUrl.TrimEnd('/') + path);
            request.Method = method;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.Accept = "application/json";
            request.UserAgent = "PelmeVia-Licensing/1.0";
            if (!string.IsNullOrEmpty(bearer)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => ValidateCertificate(sender, certificate, chain, errors);
            if (body != null) {
                var encoded = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json; charset=utf-8";
                // ContentLength uses the UTF-8 byte count, not the string length, so Cyrillic
                // names are not truncated.
                request.ContentLength = encoded.Length;
                using (var stream = request.GetRequestStream()) stream.Write(encoded, 0, encoded.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return Parse(reader.ReadToEnd());
        }
        /// <summary>
        /// Retries only when no HTTP response exists (a connection or handshake failure) and TLS
        /// 1.2 is not already forced. Once the global protocol is set to Tls12, this returns false
        /// for every later failure.
        /// </summary>
        internal static bool ShouldRetryWithTls12(WebException failure) {
            return failure != null
                && failure.Response == null
                && ServicePointManager.SecurityProtocol != SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// With a pin configured, SslPolicyErrors is not consulted at all: the certificate passes
        /// only if the SHA-256 of its DER encoding matches. The hash is uppercase hex without
        /// dashes, compared case-insensitively with the normalized setting.
        /// </summary>
        private bool ValidateCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) {
            if (certificate == null) return false;
            if (string.IsNullOrEmpty(configuration.CertificateSha256)) return errors == SslPolicyErrors.None;
            using (var sha = SHA256.Create()) {
                var hash = BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", "");
                return string.Equals(hash, configuration.CertificateSha256, StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Only a top-level JSON object is accepted; an array or scalar reply throws
        /// InvalidOperationException.
        /// </summary>
        private Dictionary<string, object> Parse(string value) {
            var result = serializer.DeserializeObject(value) as Dictionary<string, object>;
            if (result == null) throw new InvalidOperationException("Сервер вернул некорректный JSON.");
            return result;
        }
        private Dictionary<string, object> ParseSafe(string value) { try { return Parse(value); } catch { return new Dictionary<string, object>(); } }
        internal static string Text(Dictionary<string, object> value, string key) { return Text(value, key, ""); }
        internal static string Text(Dictionary<string, object> value, string key, string fallback) {
            object raw;
            if (value == null || !value.TryGetValue(key, out raw) || raw == null) return fallback;
            return Convert.ToString(raw);
        }
        /// <summary>
        /// Known codes map to fixed messages passed through LanguageManager.T. An unknown code uses
        /// the server's or exception's message, and the generic text is used only when that is
        /// empty.
        /// </summary>
        private static string Friendly(string code, string fallback) {
            if (code == "license_not_valid") return LanguageManager.T("Лицензия заблокирована или срок её действия истёк. Обратитесь к администратору для продления.");
            if (code == "invalid_license") return LanguageManager.T("Лицензионный ключ не найден.");
            if (code == "seat_limit" || code == "key_already_activated") return LanguageManager.T("Лимит активаций этого ключа исчерпан.");
            if (code == "device_already_activated") return LanguageManager.T("Этот компьютер уже активирован. Выполните проверку лицензии.");
            if (code == "rate_limited") return LanguageManager.T("Слишком много попыток. Повторите позже.");
            if (code == "trial_device_key_mismatch") return LanguageManager.T("Пробный период на этом компьютере уже был зарегистрирован.");
            if (code == "trial_expired") return LanguageManager.T("Семидневный пробный период завершён.");
            if (!string.IsNullOrEmpty(fallback)) return fallback;
            return LanguageManager.T("Сервер лицензирования отклонил запрос.");
        }

        /// <summary>
        /// Hashes the PEM string byte for byte, including header lines and line breaks.
        /// </summary>
        private static string DeviceId(string publicKey) {
            using (var sha = SHA256.Create()) { return "pelmevia-device-" + Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(publicKey))).ToLowerInvariant(); }
        }
        /// <summary>
        /// Возвращает стабильный обезличенный отпечаток компьютера для trial-лицензии.
        /// Raw-хеш MachineGuid в реестр не сохраняется и не передаётся серверу: используем
        /// только SHA-256 с постоянной продуктовой областью.
        /// </summary>
        private static string StableTrialDeviceId() {
            // The 64-bit registry view is read first so a 32-bit process sees the native
            // MachineGuid. The default view is tried next, and the machine name is the last
            // resort. Registry errors are swallowed so the id can always be produced.
            var machineGuid = "";
            try {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var cryptographyKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                    if (cryptographyKey != null) machineGuid = Convert.ToString(cryptographyKey.GetValue("MachineGuid"));
                }
            } catch { }
            if (string.IsNullOrWhiteSpace(machineGuid)) {
                try {
                    using (var cryptographyKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (cryptographyKey != null) machineGuid = Convert.ToString(cryptographyKey.GetValue("MachineGuid"));
                } catch { }
            }
            var stableSource = string.IsNullOrWhiteSpace(machineGuid)
                ? Environment.MachineName
                : machineGuid.Trim();
            // The constant suffix keeps this hash distinct from a plain hash of MachineGuid; the
            // result is the prefix plus 64 lowercase hex digits.
            var bytes = Encoding.UTF8.GetBytes(stableSource + "|PelmeVia.AdminSuite.Trial.v1");
            using (var sha = SHA256.Create())
                return "pelmevia-trial-device-" + Hex(sha.ComputeHash(bytes)).ToLowerInvariant();
        }
        /// <summary>
        /// BouncyCastle's "SHA256withRSA" is RSA PKCS#1 v1.5 over SHA-256. The challenge is encoded
        /// as ASCII, so it must contain only ASCII characters to match what the server verifies.
        /// The signature is returned as unpadded base64url.
        /// </summary>
        private static string Sign(string privateKeyPkcs8, string value) {
            var keyInfo = Convert.FromBase64String(privateKeyPkcs8);
            var privateKey = PrivateKeyFactory.CreateKey(keyInfo);
            var signer = SignerUtilities.GetSigner("SHA256withRSA");
            var bytes = Encoding.ASCII.GetBytes(value);
            signer.Init(true, privateKey);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return Base64Url(signer.GenerateSignature());
        }
        internal static string Base64Url(byte[] value) { return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        /// <summary>
        /// Restores padding from the length: a 6-character input gets (4 - 2) % 4 = 2 "="
        /// characters, while an 8-character input gets none.
        /// </summary>
        internal static byte[] Base64UrlDecode(string value) {
            var result = value.Replace('-', '+').Replace('_', '/');
            result += new string('=', (4 - result.Length % 4) % 4);
            return Convert.FromBase64String(result);
        }
        /// <summary>
        /// Produces uppercase hex; DeviceId and StableTrialDeviceId lowercase it.
        /// </summary>
        internal static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", ""); }
    }

    internal static class LicenseCrypto {
        /// <summary>
        /// Generates a fresh 2048-bit RSA pair each call. All other state fields stay empty, and
        /// nothing is persisted until LicenseStateStore.Save.
        /// </summary>
        public static LicenseState CreateState() {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var pair = generator.GenerateKeyPair();
            var privateInfo = PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetEncoded();
            var publicInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetEncoded();
            return new LicenseState { PrivateKeyPkcs8 = Convert.ToBase64String(privateInfo), PublicKeyPem = Pem("PUBLIC KEY", publicInfo), Tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) };
        }
        /// <summary>
        /// Expects a three-part dot-separated token and verifies the signature over
        /// "header.payload" before reading any claim. It then requires a matching iss (trailing
        /// slash ignored, case-insensitive) and aud equal to productId. A missing exp or nbf throws
        /// and is caught, so the result is false. expiresUtc is set before the nbf check, so it can
        /// hold a value even when false is returned.
        /// </summary>
        public static bool ValidateToken(string token, string productId, string issuer, string publicKeyPem, out DateTime expiresUtc, out DateTime? licenseExpiresUtc) {
            expiresUtc = DateTime.MinValue;
            licenseExpiresUtc = null;
            try {
                var parts = token.Split('.');
                if (parts.Length != 3) return false;
                var reader = new PemReader(new StringReader(publicKeyPem));
                var key = reader.ReadObject() as Org.BouncyCastle.Crypto.AsymmetricKeyParameter;
                if (key == null) return false;
                var signer = SignerUtilities.GetSigner("SHA256withRSA");
                var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                signer.Init(false, key);
                signer.BlockUpdate(signed, 0, signed.Length);
                if (!signer.VerifySignature(LicenseApiClient.Base64UrlDecode(parts[2]))) return false;
                var payloadText = Encoding.UTF8.GetString(LicenseApiClient.Base64UrlDecode(parts[1]));
                var serializer = new JavaScriptSerializer();
                var payload = serializer.DeserializeObject(payloadText) as Dictionary<string, object>;
                if (payload == null) return false;
                var issuedIssuer = LicenseApiClient.Text(payload, "iss").TrimEnd('/');
                if (!string.Equals(issuedIssuer, issuer.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) return false;
                var audience = LicenseApiClient.Text(payload, "aud");
                if (!string.Equals(audience, productId, StringComparison.OrdinalIgnoreCase)) return false;
                var expSeconds = Convert.ToInt64(payload["exp"]);
                var nbfSeconds = Convert.ToInt64(payload["nbf"]);
                var unix = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                expiresUtc = unix.AddSeconds(expSeconds);
                // Expiry is reported through expiresUtc rather than compared here. nbf allows five
                // minutes of clock skew: nbf at now plus 4 minutes passes, and now plus 6 minutes
                // fails.
                if (unix.AddSeconds(nbfSeconds) > DateTime.UtcNow.AddMinutes(5)) return false;
                var licenseExpiresText = LicenseApiClient.Text(payload, "license_valid_until");
                DateTime licenseExpiresAt;
                // license_valid_until is optional; an absent or unparsable value leaves
                // licenseExpiresUtc null while the token still validates.
                if (!string.IsNullOrEmpty(licenseExpiresText) && DateTime.TryParse(licenseExpiresText, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out licenseExpiresAt))
                    licenseExpiresUtc = licenseExpiresAt.ToUniversalTime();
                return true;
            } catch { return false; }
        }
        /// <summary>
        /// Reads a payload claim without verifying the signature, returning "" for a null or
        /// malformed token or a missing claim.
        /// </summary>
        public static string TokenClaim(string token, string claim) {
            try {
                var parts = (token ?? "").Split('.');
                if (parts.Length != 3) return "";
                var text = Encoding.UTF8.GetString(LicenseApiClient.Base64UrlDecode(parts[1]));
                var serializer = new JavaScriptSerializer();
                var payload = serializer.DeserializeObject(text) as Dictionary<string, object>;
                return payload == null ? "" : LicenseApiClient.Text(payload, claim);
            } catch { return ""; }
        }
        /// <summary>
        /// Wraps base64 at 64 characters with LF endings. A 2048-bit RSA SubjectPublicKeyInfo is
        /// 294 bytes, which is 392 base64 characters, giving six full lines and one of eight.
        /// </summary>
        private static string Pem(string title, byte[] value) {
            var encoded = Convert.ToBase64String(value);
            var output = new StringBuilder();
            output.Append("-----BEGIN ").Append(title).Append("-----\n");
            for (var offset = 0; offset < encoded.Length; offset += 64)
                output.Append(encoded.Substring(offset, Math.Min(64, encoded.Length - offset))).Append('\n');
            output.Append("-----END ").Append(title).Append("-----\n");
            return output.ToString();
        }
    }
}
