/*
 * Covers the building blocks of the remote protocol. These are the JSON encoding of RemoteMessage,
 * key derivation from a session secret, and RemoteSecureChannel framing and integrity over a real
 * TCP pair and over memory streams. They also include disposal while a send is blocked, host-text
 * normalization, and probe input checks. A channel's two ends are built from the same secret, one
 * with role admin and one with role endpoint. What one role sends, the other receives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelmeVia.Remote.Protocol;
using Xunit;

namespace PelmeVia.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void MessageJsonRoundTripsAndRefusesBlankInput()
        {
            // The message fills every field, and its data includes the byte values 0 and 255, so
            // the round trip of each field is checked.
            var message = RemoteMessage.Request("files.list");
            message.Values["path"] = "C:\\Temp";
            message.Items = new List<RemoteItem> { new RemoteItem { Name = "a.txt", Kind = "file", Size = 0 } };
            message.Data = new byte[] { 0, 1, 2, 255 };

            var copy = RemoteMessageJson.Deserialize(RemoteMessageJson.Serialize(message));

            Assert.Equal("files.list", copy.Type);
            Assert.Equal(message.RequestId, copy.RequestId);
            Assert.Equal("C:\\Temp", copy.Values["path"]);
            Assert.Equal("a.txt", Assert.Single(copy.Items).Name);
            Assert.Equal(message.Data, copy.Data);
            // Values are written under a "values" key as a JSON object.
            Assert.Contains("\"values\":{\"path\"", Encoding.UTF8.GetString(RemoteMessageJson.Serialize(message)));
            // A type of only whitespace is refused when serializing. Empty input and an empty type
            // are refused when deserializing.
            Assert.Throws<InvalidDataException>(() => RemoteMessageJson.Serialize(new RemoteMessage { Type = " " }));
            Assert.Throws<InvalidDataException>(() => RemoteMessageJson.Deserialize(new byte[0]));
            Assert.Throws<InvalidDataException>(() => RemoteMessageJson.Deserialize(Encoding.UTF8.GetBytes("{\"type\":\"\"}")));
        }

        [Fact]
        public void KeyDerivationSeparatesPurposesAndChecksInput()
        {
            var secret = RemoteKeyDerivation.NewSessionSecret();
            // Two purposes derived from one secret give different keys, while repeating a purpose
            // gives the same bytes again.
            var first = RemoteKeyDerivation.Derive(secret, "admin-to-endpoint", 32);
            var second = RemoteKeyDerivation.Derive(secret, "endpoint-to-admin", 32);

            Assert.Equal(32, first.Length);
            Assert.NotEqual(first, second);
            Assert.Equal(first, RemoteKeyDerivation.Derive(secret, "admin-to-endpoint", 32));
            // Lengths up to 64 bytes are allowed and 65 is out of range. A 31-byte secret is
            // refused with ArgumentException.
            Assert.Equal(64, RemoteKeyDerivation.Derive(secret, "x", 64).Length);
            Assert.Throws<ArgumentException>(() => RemoteKeyDerivation.Derive(new byte[31], "x", 32));
            Assert.Throws<ArgumentOutOfRangeException>(() => RemoteKeyDerivation.Derive(secret, "x", 65));
        }

        [Fact]
        public void SecureChannelExchangesMessagesBothWays()
        {
            var secret = RemoteKeyDerivation.NewSessionSecret();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The client's stream becomes the admin side and the accepted server stream the
            // endpoint side.
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (var server = listener.AcceptTcpClient())
                using (var admin = new RemoteSecureChannel(client.GetStream(), secret, "admin"))
                using (var endpoint = new RemoteSecureChannel(server.GetStream(), secret, "endpoint"))
                {
                    admin.Send(RemoteMessage.Request("ping"));
                    Assert.Equal("ping", endpoint.Receive().Type);

                    // After EnableBinaryPayloads on the endpoint, a frame's raw Data and its
                    // values still reach the admin intact.
                    endpoint.EnableBinaryPayloads();
                    endpoint.Send(new RemoteMessage { Type = "frame", Data = new byte[] { 9, 8, 7 }, Values = new Dictionary<string, string> { { "kind", "full" } } });
                    var frame = admin.Receive();
                    Assert.Equal(new byte[] { 9, 8, 7 }, frame.Data);
                    Assert.Equal("full", frame.Values["kind"]);

                    admin.Send(RemoteMessage.Request("close"));
                    Assert.Equal("close", endpoint.Receive().Type);
                }
            }
            listener.Stop();
        }

        [Fact]
        public void SecureChannelRefusesAlteredFrame()
        {
            var secret = RemoteKeyDerivation.NewSessionSecret();
            var wire = new MemoryStream();
            // One frame is written to memory, and flipping the low bit of its last byte damages
            // it.
            new RemoteSecureChannel(wire, secret, "admin").Send(RemoteMessage.Request("ping"));
            var bytes = wire.ToArray();
            bytes[bytes.Length - 1] ^= 1;

            var endpoint = new RemoteSecureChannel(new MemoryStream(bytes), secret, "endpoint");
            // The receiver detects the altered frame and throws UnauthorizedAccessException
            // instead of returning a message.
            Assert.Throws<UnauthorizedAccessException>(() => endpoint.Receive());
            // A role other than admin or endpoint is refused.
            Assert.Throws<ArgumentException>(() => new RemoteSecureChannel(new MemoryStream(), secret, "viewer"));
        }

        [Fact]
        public async Task DisposeWaitsForTheSendUnderWay()
        {
            // HeldWriteStream stalls the first write, which pauses Send inside the channel while
            // Dispose is called.
            using (var wire = new HeldWriteStream())
            {
                var admin = new RemoteSecureChannel(wire, RemoteKeyDerivation.NewSessionSecret(), "admin");
                var sending = Task.Run(() => admin.Send(RemoteMessage.Request("ping")));
                // Writing is set once Send has reached the stream.
                Assert.True(wire.Writing.Wait(5000));
                var disposing = Task.Run(() => admin.Dispose());
                // The send key is cleared only once the frame in progress has left the lock.
                Assert.NotSame(disposing, await Task.WhenAny(disposing, Task.Delay(300)));
                wire.Release.Set();
                // Releasing the write lets Dispose finish, and the interrupted Send ends with some
                // exception.
                Assert.Same(disposing, await Task.WhenAny(disposing, Task.Delay(5000)));
                await Assert.ThrowsAnyAsync<Exception>(() => sending);
            }
        }

        /// <summary>Holds the first write until the test releases it.</summary>
        private sealed class HeldWriteStream : MemoryStream
        {
            /// <summary>
            /// Writing signals that the first write has begun, and Release lets it continue.
            /// </summary>
            public readonly ManualResetEventSlim Writing = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();

            public override void Write(byte[] buffer, int offset, int count)
            {
                // Only the first write waits, and for at most 5 seconds, so a missing Release
                // delays the test but cannot block it forever.
                if (!Writing.IsSet) { Writing.Set(); Release.Wait(5000); }
                base.Write(buffer, offset, count);
            }
        }

        [Fact]
        public void HostTextIsNormalized()
        {
            // Surrounding spaces and a trailing dot are removed, and text of only spaces becomes
            // empty.
            Assert.Equal("host.example", RemoteBrokerConnection.NormalizeNetworkHost(" host.example. "));
            Assert.Equal(string.Empty, RemoteBrokerConnection.NormalizeNetworkHost("  "));
            // A zero-width space is dropped and the Cyrillic small o is replaced by the Latin o.
            Assert.Equal("broker-host.example", RemoteBrokerConnection.NormalizeNetworkHost("broker\u200b-h\u043Est.example"));
            // NormalizeTechnicalNetworkText turns relay.brokerhost.example:443 into
            // relay.broker-host.example:443. It leaves relay.broker.other unchanged and returns
            // null for null.
            Assert.Equal("relay.broker-host.example:443", RemoteBrokerConnection.NormalizeTechnicalNetworkText("relay.brokerhost.example:443"));
            Assert.Equal("relay.broker.other", RemoteBrokerConnection.NormalizeTechnicalNetworkText("relay.broker.other"));
            Assert.Null(RemoteBrokerConnection.NormalizeTechnicalNetworkText(null));
        }

        [Fact]
        public void ProbeAnswersZeroForBadInput()
        {
            // The pin is well formed, so each zero result comes from the other bad input: a blank
            // host, port 0, or the short "AB:CD" pin.
            var pin = new string('A', 64);
            Assert.Equal(0, RemoteBrokerConnection.ProbeCapabilities(" ", 443, pin, 1000));
            Assert.Equal(0, RemoteBrokerConnection.ProbeCapabilities("localhost", 0, pin, 1000));
            Assert.Equal(0, RemoteBrokerConnection.ProbeCapabilities("localhost", 443, "AB:CD", 1000));
        }
    }
}
