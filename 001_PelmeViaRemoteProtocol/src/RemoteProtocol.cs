/*
 * Defines the JSON message shapes exchanged with a remote peer and the client side of a broker
 * connection. The broker connection code resolves DNS with a retry, connects over TCP trying IPv4
 * first, and runs TLS pinned to a SHA-256 certificate fingerprint. It then sends a binary hello
 * that proves knowledge of a session secret. RemoteBrokerConnection.Connect opens one broker,
 * while RemoteBrokerRouteConnector.ConnectFirst races one thread per configured route and keeps
 * the first connection whose hello is accepted. Host text is normalised when a route is built and
 * again inside Connect, and messages for the open stream are serialised by RemoteMessageJson.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Org.BouncyCastle.Security;

namespace PelmeVia.Remote.Protocol
{
    /// <summary>
    /// One request or reply in the JSON protocol. Only Type is mandatory, and both Serialize and
    /// Deserialize enforce it; members marked EmitDefaultValue false are left out of the JSON when
    /// null.
    /// </summary>
    [DataContract]
    public sealed class RemoteMessage
    {
        [DataMember(Name = "type", Order = 1)] public string Type { get; set; }
        [DataMember(Name = "requestId", Order = 2, EmitDefaultValue = false)] public string RequestId { get; set; }
        [DataMember(Name = "values", Order = 3, EmitDefaultValue = false)] public Dictionary<string, string> Values { get; set; }
        [DataMember(Name = "items", Order = 4, EmitDefaultValue = false)] public List<RemoteItem> Items { get; set; }
        [DataMember(Name = "data", Order = 5, EmitDefaultValue = false)] public byte[] Data { get; set; }
        [DataMember(Name = "error", Order = 6, EmitDefaultValue = false)] public string Error { get; set; }

        /// <summary>
        /// Builds an outgoing request with a fresh random GUID in 36-character hyphenated D format
        /// as RequestId and an empty Values map ready to fill; Items, Data and Error stay null and
        /// so are omitted when serialised.
        /// </summary>
        public static RemoteMessage Request(string type)
        {
            return new RemoteMessage
            {
                Type = type,
                RequestId = Guid.NewGuid().ToString("D"),
                Values = new Dictionary<string, string>()
            };
        }
    }

    /// <summary>
    /// One entry of a listing carried in RemoteMessage.Items. Size is written even when zero
    /// because it keeps the default EmitDefaultValue, whereas Path, ModifiedUtc and Values are
    /// dropped when null.
    /// </summary>
    [DataContract]
    public sealed class RemoteItem
    {
        [DataMember(Name = "name", Order = 1)] public string Name { get; set; }
        [DataMember(Name = "kind", Order = 2)] public string Kind { get; set; }
        [DataMember(Name = "path", Order = 3, EmitDefaultValue = false)] public string Path { get; set; }
        [DataMember(Name = "size", Order = 4)] public long Size { get; set; }
        [DataMember(Name = "modifiedUtc", Order = 5, EmitDefaultValue = false)] public string ModifiedUtc { get; set; }
        [DataMember(Name = "values", Order = 6, EmitDefaultValue = false)] public Dictionary<string, string> Values { get; set; }
    }

    /// <summary>
    /// Converts RemoteMessage to and from UTF-8 JSON. UseSimpleDictionaryFormat makes Values maps
    /// appear as plain objects such as {"k":"v"} instead of arrays of key/value pairs, so both ends
    /// must agree on that setting.
    /// </summary>
    public static class RemoteMessageJson
    {
        public static byte[] Serialize(RemoteMessage value)
        {
            // Rejects before anything is written, so a message without a Type never produces
            // bytes.
            if (value == null || string.IsNullOrWhiteSpace(value.Type))
            {
                throw new InvalidDataException("Remote message type is required.");
            }

            var serializer = new DataContractJsonSerializer(
                typeof(RemoteMessage),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        public static RemoteMessage Deserialize(byte[] value)
        {
            // Malformed JSON is reported by ReadObject with the serializer's own exception, not
            // InvalidDataException; only null or zero-length input is caught here.
            if (value == null || value.Length == 0)
            {
                throw new InvalidDataException("Remote message is empty.");
            }

            var serializer = new DataContractJsonSerializer(
                typeof(RemoteMessage),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var stream = new MemoryStream(value, false))
            {
                var result = (RemoteMessage)serializer.ReadObject(stream);
                // Input such as {} parses without error but leaves Type null, so it is rejected
                // here instead of being returned as a typeless message.
                if (result == null || string.IsNullOrWhiteSpace(result.Type))
                {
                    throw new InvalidDataException("Remote message type is missing.");
                }
                return result;
            }
        }
    }

    /// <summary>
    /// Owns one TCP socket and the TLS session layered on it. Stream is the decrypted TLS stream
    /// and is handed out only after the broker accepted the hello; Dispose closes TLS first, then
    /// the socket.
    /// </summary>
    public sealed class RemoteBrokerConnection : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly TlsClientProtocol tls;
        public Stream Stream { get; private set; }

        private RemoteBrokerConnection(TcpClient tcp, TlsClientProtocol tls)
        {
            this.tcp = tcp;
            this.tls = tls;
            Stream = tls.Stream;
        }

        /// <summary>
        /// Convenience overload with no gateway ticket, so the hello uses the plain protocol
        /// version.
        /// </summary>
        public static RemoteBrokerConnection Connect(
            string host,
            int port,
            string certificateSha256,
            string sessionId,
            string role,
            byte[] sessionSecret,
            int timeoutMilliseconds)
        {
            return Connect(host, port, certificateSha256, sessionId, role, sessionSecret, timeoutMilliseconds, null);
        }

        public static RemoteBrokerConnection Connect(
            string host,
            int port,
            string certificateSha256,
            string sessionId,
            string role,
            byte[] sessionSecret,
            int timeoutMilliseconds,
            string brokerTicketBase64)
        {
            if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("Broker host is required.", "host");
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port");
            // Values under one second are raised to 1000 ms, so zero or negative still waits; the
            // same value bounds each address's connect, while DNS gets at most 4000 ms of it.
            if (timeoutMilliseconds < 1000) timeoutMilliseconds = 1000;
            host = NormalizeNetworkHost(host);
            // A pin written with colons, dashes or spaces is reduced to upper-case hex; anything
            // that is not then 64 characters long, including null, fails before any network work.
            var pin = NormalizePin(certificateSha256);
            if (pin.Length != 64)
            {
                throw new InvalidOperationException("Remote broker certificate SHA-256 fingerprint is required.");
            }

            TcpClient tcp = null;
            TlsClientProtocol protocol = null;
            try
            {
                var addresses = ResolveAddresses(host, Math.Min(timeoutMilliseconds, 4000));
                Exception lastConnectError = null;
                // Tries each resolved address in turn, IPv4 first; the first to connect within the
                // timeout wins and the rest are skipped. Each failed attempt's error is kept only
                // as the inner cause of the final IOException.
                foreach (var address in PreferIpv4(addresses))
                {
                    TcpClient candidate = null;
                    try
                    {
                        candidate = new TcpClient(address.AddressFamily);
                        var connect = candidate.BeginConnect(address, port, null, null);
                        using (var wait = connect.AsyncWaitHandle)
                        {
                            if (!wait.WaitOne(timeoutMilliseconds))
                            {
                                throw new IOException("Timed out while connecting to " + address + ":" + port + ".");
                            }
                        }
                        candidate.EndConnect(connect);
                        // Ownership moves to tcp, and clearing candidate stops the finally block
                        // from closing the winning socket.
                        tcp = candidate;
                        candidate = null;
                        break;
                    }
                    catch (Exception ex)
                    {
                        lastConnectError = ex;
                    }
                    finally
                    {
                        if (candidate != null) { try { candidate.Close(); } catch { } }
                    }
                }
                if (tcp == null)
                {
                    throw new IOException("Unable to connect to " + host + ":" + port + ".", lastConnectError);
                }
                tcp.NoDelay = true;
                // After connecting, any read or write may block up to two minutes, independent of
                // the connect timeout.
                tcp.ReceiveTimeout = 120000;
                tcp.SendTimeout = 120000;

                protocol = new TlsClientProtocol(tcp.GetStream());
                // Runs the TLS handshake; PinnedTlsClient sends the host as SNI and aborts unless
                // the leaf certificate's SHA-256 matches the pin.
                protocol.Connect(new PinnedTlsClient(host, pin));

                var stream = protocol.Stream;
                WriteHello(stream, sessionId, role, sessionSecret, brokerTicketBase64);
                // The broker answers the hello with one byte: only 1 means accepted, and any other
                // value or -1 at end of stream counts as rejection.
                var accepted = stream.ReadByte();
                if (accepted != 1)
                {
                    throw new UnauthorizedAccessException("Remote broker rejected the session.");
                }

                return new RemoteBrokerConnection(tcp, protocol);
            }
            catch
            {
                try { if (protocol != null) protocol.Close(); } catch { }
                try { if (tcp != null) tcp.Close(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Returns an empty string for null or blank input; otherwise the text is cleaned, trimmed
        /// and stripped of trailing dots, so 'name.' becomes 'name'.
        /// </summary>
        public static string NormalizeNetworkHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return string.Empty;
            return NormalizeTechnicalNetworkText(host).Trim().TrimEnd('.');
        }

        /// <summary>
        /// Removes zero-width space, zero-width non-joiner, zero-width joiner and byte-order-mark
        /// characters, then rewrites fixed broker host spellings. Null or empty input is returned
        /// unchanged. Whole error messages also pass through here, not just host names.
        /// </summary>
        public static string NormalizeTechnicalNetworkText(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            // Remove invisible characters.
            var cleaned = value
                .Replace("\u200b", string.Empty)
                .Replace("\u200c", string.Empty)
                .Replace("\u200d", string.Empty)
                .Replace("\ufeff", string.Empty);
            // Only rewrite the exact known Cyrillic confusable host.
            int search = 0;
            // The match is case-insensitive but the replacement is always the fixed lower-case
            // spelling; search moves past each replacement so replaced text is not scanned again.
            while (search < cleaned.Length)
            {
                var match = cleaned.IndexOf("broker-h\u043Est.example", search, StringComparison.OrdinalIgnoreCase);
                if (match < 0) break;
                cleaned = cleaned.Substring(0, match) + "broker-host.example" + cleaned.Substring(match + "broker-h\u043Est.example".Length);
                search = match + "broker-host.example".Length;
            }
            return RepairKnownRelayHost(cleaned);
        }

        /// <summary>
        /// Finds each run that starts with the fixed relay prefix and continues over letters,
        /// digits, dots and hyphens. If the run ends in '.example' but is not exactly the canonical
        /// relay name, the whole run is replaced by that name. For example, the prefix followed by
        /// '-x.example' is replaced, while the prefix followed by '.other' is left alone.
        /// </summary>
        private static string RepairKnownRelayHost(string value)
        {
            var search = 0;
            while (search < value.Length)
            {
                var match = value.IndexOf("relay.broker", search, StringComparison.OrdinalIgnoreCase);
                if (match < 0) break;
                var end = match + "relay.broker".Length;
                while (end < value.Length)
                {
                    var ch = value[end];
                    if (!char.IsLetterOrDigit(ch) && ch != '.' && ch != '-') break;
                    end++;
                }
                var candidate = value.Substring(match, end - match);
                if (candidate.EndsWith(".example", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(candidate, "relay.broker-host.example", StringComparison.OrdinalIgnoreCase))
                {
                    value = value.Substring(0, match) + "relay.broker-host.example" + value.Substring(end);
                    search = match + "relay.broker-host.example".Length;
                }
                else
                {
                    search = Math.Max(end, match + "relay.broker".Length);
                }
            }
            return value;
        }

        /// <summary>
        /// An IP literal is returned without any lookup. Otherwise DNS is tried twice with a 350 ms
        /// pause after the first failure; a timeout, an empty answer or a resolver exception each
        /// count as one failed attempt, and the second one's error becomes the inner exception.
        /// </summary>
        private static IPAddress[] ResolveAddresses(string host, int timeoutMilliseconds)
        {
            IPAddress literal;
            if (IPAddress.TryParse(host, out literal))
            {
                return new[] { literal };
            }

            Exception lastError = null;
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    var pending = Dns.BeginGetHostAddresses(host, null, null);
                    using (var wait = pending.AsyncWaitHandle)
                    {
                        if (!wait.WaitOne(timeoutMilliseconds))
                        {
                            throw new IOException("DNS resolution timed out for " + host + ".");
                        }
                    }
                    var addresses = Dns.EndGetHostAddresses(pending);
                    if (addresses != null && addresses.Length > 0)
                    {
                        return addresses;
                    }
                    throw new IOException("DNS returned no addresses for " + host + ".");
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    if (attempt == 0) Thread.Sleep(350);
                }
            }
            throw new IOException("DNS resolution failed for " + host + ".", lastError);
        }

        /// <summary>
        /// Lazily yields IPv4 addresses first, then all others, keeping the resolver's order within
        /// each group: [v6, v4a, v4b] comes out as v4a, v4b, v6.
        /// </summary>
        private static IEnumerable<IPAddress> PreferIpv4(IPAddress[] addresses)
        {
            foreach (var address in addresses)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork) yield return address;
            }
            foreach (var address in addresses)
            {
                if (address.AddressFamily != AddressFamily.InterNetwork) yield return address;
            }
        }

        /// <summary>
        /// True when the broker reports capability 1 or 2.
        /// </summary>
        public static bool Probe(string host, int port, string certificateSha256, int timeoutMilliseconds)
        {
            return ProbeCapabilities(host, port, certificateSha256, timeoutMilliseconds) > 0;
        }

        /// <summary>
        /// Asks the broker for a capability level without sending any session credentials. Returns
        /// 0 for bad arguments, a malformed pin, timeout, any exception or an unrecognised reply,
        /// and otherwise the reply byte, 1 or 2. Timeouts under 300 ms are raised to 300, and that
        /// value also bounds reads and writes. Unlike Connect, the host goes to TcpClient as given,
        /// without normalisation or the DNS retry.
        /// </summary>
        public static int ProbeCapabilities(string host, int port, string certificateSha256, int timeoutMilliseconds)
        {
            if (string.IsNullOrWhiteSpace(host) || port < 1 || port > 65535) return 0;
            if (timeoutMilliseconds < 300) timeoutMilliseconds = 300;
            var pin = NormalizePin(certificateSha256);
            if (pin.Length != 64) return 0;

            var tcp = new TcpClient();
            TlsClientProtocol protocol = null;
            try
            {
                var connect = tcp.BeginConnect(host, port, null, null);
                using (var wait = connect.AsyncWaitHandle)
                {
                    if (!wait.WaitOne(timeoutMilliseconds)) return 0;
                }
                tcp.EndConnect(connect);
                tcp.NoDelay = true;
                tcp.ReceiveTimeout = timeoutMilliseconds;
                tcp.SendTimeout = timeoutMilliseconds;
                protocol = new TlsClientProtocol(tcp.GetStream());
                protocol.Connect(new PinnedTlsClient(host, pin));
                var stream = protocol.Stream;
                // The probe is a 4-byte ASCII marker followed by this client's protocol version
                // byte.
                var probe = Encoding.ASCII.GetBytes("LSPB");
                stream.Write(probe, 0, probe.Length);
                stream.WriteByte(RemoteProtocolInfo.Version);
                stream.Flush();
                var response = stream.ReadByte();
                return response == 2 ? 2 : (response == 1 ? 1 : 0);
            }
            catch { return 0; }
            finally
            {
                try { if (protocol != null) protocol.Close(); } catch { }
                try { tcp.Close(); } catch { }
            }
        }

        /// <summary>
        /// Sends the hello that proves the peer knows the session secret without sending it: a
        /// 32-byte key derived from the secret and the session GUID goes over the TLS stream
        /// instead. Throws before writing if the session id is not a GUID or the role is neither
        /// admin nor endpoint, compared case-insensitively.
        /// </summary>
        private static void WriteHello(Stream stream, string sessionId, string role, byte[] secret, string brokerTicketBase64)
        {
            Guid parsed;
            if (!Guid.TryParse(sessionId, out parsed))
            {
                throw new InvalidDataException("Remote session identifier is invalid.");
            }
            var roleCode = string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase) ? (byte)1
                : string.Equals(role, "endpoint", StringComparison.OrdinalIgnoreCase) ? (byte)2 : (byte)0;
            if (roleCode == 0)
            {
                throw new InvalidDataException("Remote peer role is invalid.");
            }
            // The label contains the GUID, so the same secret yields a different key for each
            // session.
            var sessionKey = RemoteKeyDerivation.Derive(secret, "broker-pair:" + parsed.ToString("D"), 32);
            try
            {
                var magic = Encoding.ASCII.GetBytes("LSRB");
                stream.Write(magic, 0, magic.Length);
                // The ticket is validated after the marker was already written; if it fails,
                // Connect's catch closes the connection.
                byte[] ticket = null;
                if (!string.IsNullOrWhiteSpace(brokerTicketBase64))
                {
                    try { ticket = Convert.FromBase64String(brokerTicketBase64); }
                    catch (FormatException) { throw new InvalidDataException("LSCS Gateway ticket is invalid."); }
                    // A ticket must decode from base64 to between 64 and 1024 bytes.
                    if (ticket.Length < 64 || ticket.Length > 1024)
                    {
                        throw new InvalidDataException("LSCS Gateway ticket length is invalid.");
                    }
                }
                // Version 2 is used only when a gateway ticket must be supplied.
                stream.WriteByte((byte)(ticket == null ? RemoteProtocolInfo.Version : RemoteProtocolInfo.GatewayProtocolVersion));
                // Byte layout so far: 4-byte marker, version byte, role byte (1 admin, 2
                // endpoint), 16 GUID bytes in Guid.ToByteArray order with the first three fields
                // little-endian, then the 32-byte key.
                stream.WriteByte(roleCode);
                var idBytes = parsed.ToByteArray();
                stream.Write(idBytes, 0, idBytes.Length);
                stream.Write(sessionKey, 0, sessionKey.Length);
                if (ticket != null)
                {
                    // Ticket length goes out as two bytes, low byte first; 300 is sent as 0x2C
                    // then 0x01, and the 1024 cap keeps it well within 16 bits.
                    stream.WriteByte((byte)(ticket.Length & 0xff));
                    stream.WriteByte((byte)((ticket.Length >> 8) & 0xff));
                    stream.Write(ticket, 0, ticket.Length);
                    // A fresh random 16-byte nonce makes each tag different even when the same
                    // ticket is reused.
                    var nonce = new byte[16];
                    using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
                    stream.Write(nonce, 0, nonce.Length);
                    var magicV2 = Encoding.ASCII.GetBytes("LSCS-V2");
                    // The tag is HMAC-SHA256 under the session key over the v2 label, ticket,
                    // nonce, role byte and GUID bytes in that order, so the broker must rebuild
                    // identical bytes. With a 64-byte ticket the input is 7 + 64 + 16 + 1 + 16 =
                    // 104 bytes.
                    var proof = new byte[magicV2.Length + ticket.Length + nonce.Length + 1 + idBytes.Length];
                    int at = 0;
                    Buffer.BlockCopy(magicV2, 0, proof, at, magicV2.Length); at += magicV2.Length;
                    Buffer.BlockCopy(ticket, 0, proof, at, ticket.Length); at += ticket.Length;
                    Buffer.BlockCopy(nonce, 0, proof, at, nonce.Length); at += nonce.Length;
                    proof[at++] = roleCode;
                    Buffer.BlockCopy(idBytes, 0, proof, at, idBytes.Length);
                    byte[] tag;
                    using (var mac = new HMACSHA256(sessionKey)) tag = mac.ComputeHash(proof);
                    stream.Write(tag, 0, tag.Length);
                    Array.Clear(tag, 0, tag.Length);
                    Array.Clear(proof, 0, proof.Length);
                    Array.Clear(nonce, 0, nonce.Length);
                    Array.Clear(ticket, 0, ticket.Length);
                }
                // Nothing is certain to be on the wire until this flush, and Connect reads the
                // reply byte right after.
                stream.Flush();
            }
            finally
            {
                // The derived key is wiped whether writing succeeded or threw.
                Array.Clear(sessionKey, 0, sessionKey.Length);
            }
        }

        /// <summary>
        /// Errors from closing either layer are swallowed, so disposing never throws.
        /// </summary>
        public void Dispose()
        {
            try { tls.Close(); } catch { }
            try { tcp.Close(); } catch { }
        }

        /// <summary>
        /// Strips colons, hyphens and spaces and upper-cases; null becomes an empty string, which
        /// callers then reject by length.
        /// </summary>
        private static string NormalizePin(string value)
        {
            return (value ?? string.Empty).Replace(":", "").Replace("-", "").Replace(" ", "").ToUpperInvariant();
        }

        /// <summary>
        /// Offers only TLS 1.3 and 1.2, sends the host as the SNI name with name type 0, and
        /// replaces the default server authentication with the pin check. The host is sent as ASCII
        /// exactly as passed in, even when it is an IP literal.
        /// </summary>
        private sealed class PinnedTlsClient : DefaultTlsClient
        {
            private readonly string host;
            private readonly string pin;

            public PinnedTlsClient(string host, string pin)
                : base(new BcTlsCrypto(new SecureRandom()))
            {
                this.host = host;
                this.pin = pin;
            }

            public override TlsAuthentication GetAuthentication()
            {
                return new PinnedAuthentication(pin);
            }

            protected override IList<ServerName> GetSniServerNames()
            {
                return new List<ServerName> { new ServerName(0, Encoding.ASCII.GetBytes(host)) };
            }
            public override ProtocolVersion[] GetProtocolVersions() { return new ProtocolVersion[] { ProtocolVersion.TLSv13, ProtocolVersion.TLSv12 }; }
        }

        private sealed class PinnedAuthentication : ServerOnlyTlsAuthentication
        {
            private readonly string expected;

            public PinnedAuthentication(string expected)
            {
                this.expected = expected;
            }

            /// <summary>
            /// Trust rests on the pin alone: only the first (leaf) certificate's encoded form is
            /// hashed. BitConverter gives 'AB-CD-…', which becomes 64 upper-case hex characters
            /// after removing hyphens, compared case-insensitively; an empty chain is refused
            /// outright.
            /// </summary>
            public override void NotifyServerCertificate(TlsServerCertificate serverCertificate)
            {
                if (serverCertificate == null || serverCertificate.Certificate == null || serverCertificate.Certificate.IsEmpty)
                {
                    throw new TlsFatalAlert(AlertDescription.bad_certificate);
                }
                var encoded = serverCertificate.Certificate.GetCertificateAt(0).GetEncoded();
                using (var sha = SHA256.Create())
                {
                    var actual = BitConverter.ToString(sha.ComputeHash(encoded)).Replace("-", "");
                    if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new TlsFatalAlert(AlertDescription.bad_certificate, "Remote broker certificate SHA-256 fingerprint mismatch.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// One candidate broker for ConnectFirst. The host is normalised on construction and negative
    /// start delays become zero, while the pin and ticket are kept as given and only checked when
    /// Connect runs.
    /// </summary>
    public sealed class RemoteBrokerRoute
    {
        public string Host { get; private set; }
        public int Port { get; private set; }
        public string CertificateSha256 { get; private set; }
        public string Description { get; private set; }
        public int StartDelayMilliseconds { get; private set; }
        public string BrokerTicket { get; private set; }

        public RemoteBrokerRoute(string host, int port, string certificateSha256, string description, int startDelayMilliseconds)
            : this(host, port, certificateSha256, description, startDelayMilliseconds, null)
        {
        }

        public RemoteBrokerRoute(string host, int port, string certificateSha256, string description, int startDelayMilliseconds, string brokerTicket)
        {
            Host = RemoteBrokerConnection.NormalizeNetworkHost(host);
            Port = port;
            CertificateSha256 = certificateSha256;
            Description = description;
            StartDelayMilliseconds = Math.Max(0, startDelayMilliseconds);
            BrokerTicket = brokerTicket;
        }
    }

    /// <summary>
    /// Pairs the winning route with its open connection; the caller owns it, and disposing closes
    /// the connection.
    /// </summary>
    public sealed class RemoteBrokerRouteResult : IDisposable
    {
        public RemoteBrokerRoute Route { get; private set; }
        public RemoteBrokerConnection Connection { get; private set; }

        internal RemoteBrokerRouteResult(RemoteBrokerRoute route, RemoteBrokerConnection connection)
        {
            Route = route;
            Connection = connection;
        }

        public void Dispose()
        {
            if (Connection != null) Connection.Dispose();
        }
    }

    public static class RemoteBrokerRouteConnector
    {
        /// <summary>
        /// Starts one background thread per route, each sleeping its StartDelayMilliseconds first,
        /// so later routes act as staggered fallbacks. The first thread whose hello is accepted
        /// wins under the gate. The method returns once that happens, once every route has ended,
        /// or after overallTimeoutMilliseconds (at least 1000) passes. Without a winner it throws
        /// an IOException listing each route's last state, with the most recent error as inner
        /// exception.
        /// </summary>
        public static RemoteBrokerRouteResult ConnectFirst(
            IList<RemoteBrokerRoute> routes,
            string sessionId,
            string role,
            byte[] sessionSecret,
            int perRouteTimeoutMilliseconds,
            int overallTimeoutMilliseconds,
            Action<string> progress)
        {
            if (routes == null || routes.Count == 0)
            {
                throw new InvalidDataException("No remote broker routes are configured.");
            }
            if (overallTimeoutMilliseconds < 1000) overallTimeoutMilliseconds = 1000;

            // gate guards winner, last, remaining, finished and routeStates, which the worker
            // threads and the caller all share.
            var gate = new object();
            var completed = new ManualResetEvent(false);
            RemoteBrokerRouteResult winner = null;
            Exception last = null;
            var remaining = routes.Count;
            // Once set, threads still sleeping skip their attempt, and a connection finished
            // afterwards is disposed by its own thread instead of being handed out.
            var finished = false;
            var routeStates = new Dictionary<RemoteBrokerRoute, string>();
            foreach (var route in routes) routeStates[route] = "waiting";

            foreach (var route in routes)
            {
                // Copies the route so each delegate works on its own entry.
                var current = route;
                var thread = new Thread(delegate()
                {
                    RemoteBrokerConnection connection = null;
                    try
                    {
                        if (current.StartDelayMilliseconds > 0)
                        {
                            Thread.Sleep(current.StartDelayMilliseconds);
                        }
                        lock (gate)
                        {
                            if (finished) return;
                            routeStates[current] = "connecting";
                        }
                        // progress runs on the worker thread, outside the lock, with the route
                        // description.
                        if (progress != null) progress(current.Description);
                        connection = RemoteBrokerConnection.Connect(
                            current.Host, current.Port, current.CertificateSha256, sessionId, role, sessionSecret, perRouteTimeoutMilliseconds, current.BrokerTicket);
                        lock (gate)
                        {
                            if (!finished && winner == null)
                            {
                                winner = new RemoteBrokerRouteResult(current, connection);
                                // Clearing the local hands the connection to the result, so the
                                // finally block does not dispose it.
                                connection = null;
                                finished = true;
                                completed.Set();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        lock (gate)
                        {
                            last = ex;
                            // A failure is recorded even after another route has won, but it no
                            // longer affects the returned result.
                            routeStates[current] = FailureSummary(ex);
                        }
                    }
                    finally
                    {
                        if (connection != null) connection.Dispose();
                        lock (gate)
                        {
                            remaining--;
                            // When the last thread ends, the event is set even without a winner,
                            // so the caller stops waiting early instead of running to the overall
                            // timeout.
                            if (remaining == 0) completed.Set();
                        }
                    }
                });
                thread.IsBackground = true;
                thread.Name = "PelmeVia remote route " + current.Description;
                thread.Start();
            }

            // WaitOne's result is ignored because the shared state read under the gate decides the
            // outcome.
            completed.WaitOne(overallTimeoutMilliseconds);
            lock (gate)
            {
                finished = true;
                if (winner != null) return winner;
                // Routes still sleeping or mid-connect at timeout show as 'waiting' or
                // 'connecting'.
                throw new IOException(BuildRouteFailure(routes, routeStates), last);
            }
        }

        /// <summary>
        /// Produces entries such as 'Primary[h:443]=IOException: …', separated by ' | ', in route
        /// order. The finished text passes through NormalizeTechnicalNetworkText, so host spellings
        /// inside error messages are rewritten the same way as host names.
        /// </summary>
        private static string BuildRouteFailure(IList<RemoteBrokerRoute> routes, Dictionary<RemoteBrokerRoute, string> routeStates)
        {
            var text = new StringBuilder("No common remote route could be established. Routes: ");
            for (var i = 0; i < routes.Count; i++)
            {
                if (i > 0) text.Append(" | ");
                var route = routes[i];
                string state;
                if (!routeStates.TryGetValue(route, out state)) state = "unknown";
                text.Append(route.Description).Append("[").Append(route.Host).Append(":").Append(route.Port).Append("]=").Append(state);
            }
            return RemoteBrokerConnection.NormalizeTechnicalNetworkText(text.ToString());
        }

        /// <summary>
        /// Uses the innermost exception, because Connect wraps the real cause, for example an
        /// IOException whose inner is a SocketException. The type name is prefixed and line breaks
        /// are flattened so each state stays on one line, and a blank innermost message yields just
        /// 'failed'.
        /// </summary>
        private static string FailureSummary(Exception error)
        {
            var leaf = error;
            while (leaf != null && leaf.InnerException != null) leaf = leaf.InnerException;
            var message = leaf == null ? "failed" : leaf.Message;
            if (string.IsNullOrWhiteSpace(message)) return "failed";
            var type = leaf == null ? string.Empty : leaf.GetType().Name + ": ";
            return type + message.Replace("\r", " ").Replace("\n", " ");
        }
    }
}
