// Stand-in for the remote broker, the relay server (not part of this repository) that pairs the
// admin and the endpoint of one remote session. It listens on 127.0.0.1 over TLS with a
// self-signed certificate made at start, answers the "LSPB" probe with its capability byte, checks
// the "LSRB" hello as RemoteBrokerConnection writes it (version 1, or 2 with a ticket and its HMAC
// tag), answers 1 to accept or 0 to refuse, and relays bytes between the two peers of a session.
// Usage: RemoteBroker [port] [capability]; prints the port and the certificate's SHA-256.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Org.BouncyCastle.X509;

namespace PelmeVia.Stubs
{
    public sealed class RemoteBrokerStandIn : IDisposable
    {
        private readonly TcpListener listener;
        private readonly byte capability;
        private readonly byte[] certificate;
        private readonly AsymmetricKeyParameter privateKey;
        private readonly Dictionary<Guid, Peer> waiting = new Dictionary<Guid, Peer>();

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        /// <summary>SHA-256 of the certificate's DER bytes, as uppercase hex: the pin clients use.</summary>
        public string Fingerprint { get; private set; }

        public RemoteBrokerStandIn(int port, byte capability)
        {
            this.capability = capability;
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetOid("P-256"), new SecureRandom()));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            privateKey = pair.Private;
            var builder = new X509V3CertificateGenerator();
            var name = new X509Name("CN=remote broker stand-in");
            builder.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            builder.SetIssuerDN(name);
            builder.SetSubjectDN(name);
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddDays(30));
            builder.SetPublicKey(pair.Public);
            certificate = builder.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", pair.Private)).GetEncoded();
            using (var sha = SHA256.Create()) Fingerprint = BitConverter.ToString(sha.ComputeHash(certificate)).Replace("-", "");
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try { while (true) { TcpClient client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Stop(); }

        private sealed class Peer
        {
            public TcpClient Tcp;
            public Stream Stream;
            public byte Role;
            public byte[] Key;
        }

        private void Serve(TcpClient client)
        {
            try
            {
                var protocol = new TlsServerProtocol(client.GetStream());
                protocol.Accept(new Server(this));
                Stream stream = protocol.Stream;
                string magic = Encoding.ASCII.GetString(Exact(stream, 4));
                if (magic == "LSPB")
                {
                    Exact(stream, 1);
                    Answer(stream, capability);
                    client.Close();
                }
                else if (magic == "LSRB") Hello(client, stream);
                else Refuse(client, stream, "bad magic");
            }
            catch (Exception ex)
            {
                Console.WriteLine("connection failed: " + ex.Message);
                client.Close();
            }
        }

        private void Hello(TcpClient client, Stream stream)
        {
            int version = stream.ReadByte();
            byte role = (byte)stream.ReadByte();
            byte[] id = Exact(stream, 16);
            byte[] key = Exact(stream, 32);
            if (version != 1 && version != 2) { Refuse(client, stream, "bad version"); return; }
            if (role != 1 && role != 2) { Refuse(client, stream, "bad role"); return; }
            if (version == 2)
            {
                byte[] size = Exact(stream, 2);
                int length = size[0] | (size[1] << 8);
                if (length < 64 || length > 1024) { Refuse(client, stream, "bad ticket length"); return; }
                byte[] ticket = Exact(stream, length);
                byte[] nonce = Exact(stream, 16);
                byte[] tag = Exact(stream, 32);
                // The tag is HMAC-SHA256 under the peer's key over "LSCS-V2", ticket, nonce, role, id.
                byte[] proof = Encoding.ASCII.GetBytes("LSCS-V2").Concat(ticket).Concat(nonce).Concat(new[] { role }).Concat(id).ToArray();
                using (var mac = new HMACSHA256(key))
                    if (!mac.ComputeHash(proof).SequenceEqual(tag)) { Refuse(client, stream, "ticket tag does not verify"); return; }
            }
            var session = new Guid(id);
            var peer = new Peer { Tcp = client, Stream = stream, Role = role, Key = key };
            Peer first;
            lock (waiting)
            {
                if (waiting.TryGetValue(session, out first))
                {
                    if (first.Role == role || !first.Key.SequenceEqual(key)) { Refuse(client, stream, "second peer does not match the first"); return; }
                    waiting.Remove(session);
                }
                else waiting[session] = peer;
                Answer(stream, 1);
            }
            Console.WriteLine("accepted " + (role == 1 ? "admin" : "endpoint") + " of session " + session + " (hello v" + version + ")");
            if (first != null)
            {
                Console.WriteLine("relaying session " + session);
                new Thread(() => Relay(first, peer)) { IsBackground = true }.Start();
                Relay(peer, first);
            }
        }

        private static void Relay(Peer from, Peer to)
        {
            byte[] buffer = new byte[65536];
            try
            {
                int read;
                while ((read = from.Stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    to.Stream.Write(buffer, 0, read);
                    to.Stream.Flush();
                }
            }
            catch (Exception) { }
            from.Tcp.Close();
            to.Tcp.Close();
        }

        private static void Refuse(TcpClient client, Stream stream, string reason)
        {
            Console.WriteLine("refused: " + reason);
            try { Answer(stream, 0); } catch (Exception) { }
            client.Close();
        }

        private static void Answer(Stream stream, byte value)
        {
            stream.WriteByte(value);
            stream.Flush();
        }

        private static byte[] Exact(Stream stream, int length)
        {
            byte[] data = new byte[length];
            for (int offset = 0, read; offset < length; offset += read)
                if ((read = stream.Read(data, offset, length - offset)) <= 0) throw new EndOfStreamException("peer closed");
            return data;
        }

        private sealed class Server : DefaultTlsServer
        {
            private readonly RemoteBrokerStandIn broker;

            public Server(RemoteBrokerStandIn broker) : base(new BcTlsCrypto(new SecureRandom())) { this.broker = broker; }

            protected override ProtocolVersion[] GetSupportedVersions() { return new[] { ProtocolVersion.TLSv13, ProtocolVersion.TLSv12 }; }

            // TLS 1.3 has no key exchange algorithm to choose credentials by, so the one ECDSA key
            // serves both versions.
            public override TlsCredentials GetCredentials()
            {
                return TlsUtilities.IsTlsV13(m_context) ? GetECDsaSignerCredentials() : base.GetCredentials();
            }

            protected override TlsCredentialedSigner GetECDsaSignerCredentials()
            {
                var crypto = (BcTlsCrypto)Crypto;
                TlsCertificate tlsCertificate = crypto.CreateCertificate(broker.certificate);
                Certificate chain = TlsUtilities.IsTlsV13(m_context)
                    ? new Certificate(TlsUtilities.EmptyBytes, new[] { new CertificateEntry(tlsCertificate, null) })
                    : new Certificate(new[] { tlsCertificate });
                return new BcDefaultTlsCredentialedSigner(new TlsCryptoParameters(m_context), crypto, broker.privateKey, chain,
                    SignatureAndHashAlgorithm.GetInstance(Org.BouncyCastle.Tls.HashAlgorithm.sha256, SignatureAlgorithm.ecdsa));
            }
        }

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            byte capability = args.Length > 1 ? byte.Parse(args[1]) : (byte)2;
            var broker = new RemoteBrokerStandIn(port, capability);
            broker.Start();
            Console.WriteLine("remote broker stand-in listening on 127.0.0.1:" + broker.Port);
            Console.WriteLine("certificate SHA-256: " + broker.Fingerprint);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
