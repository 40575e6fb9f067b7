/*
 * Runs the broker client against a local broker on an ephemeral port. The tests pair two peers in
 * one session and relay a byte between them, refuse a wrong certificate pin and a mismatched
 * session secret, read the broker's capability byte, accept a version-two hello carrying a ticket,
 * and pick the first working route from a list. Every broker comes from StartBroker inside a using
 * block, so it is disposed even when an assertion fails. The broker's Fingerprint is the pin, and
 * it is passed colon-separated, lower-cased or as given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PelmeVia.Remote.Protocol;
using PelmeVia.Stubs;
using Xunit;

namespace PelmeVia.Tests
{
    public class BrokerTests
    {
        [Fact]
        public void ConnectIsAcceptedOnlyWithThePinnedCertificate()
        {
            using (var broker = StartBroker(2))
            {
                // Both peers must present this session id and the same secret to be paired. The
                // "D" format is the hyphenated 36-character form.
                string session = Guid.NewGuid().ToString("D");
                byte[] secret = RemoteKeyDerivation.NewSessionSecret();
                // The endpoint pins the fingerprint as colon-separated pairs and the admin pins it
                // in lower case, so a successful pairing shows that both spellings match the
                // broker's certificate.
                using (RemoteBrokerConnection endpoint = RemoteBrokerConnection.Connect("127.0.0.1", broker.Port, Colons(broker.Fingerprint), session, "endpoint", secret, 3000))
                using (RemoteBrokerConnection admin = RemoteBrokerConnection.Connect("127.0.0.1", broker.Port, broker.Fingerprint.ToLowerInvariant(), session, "admin", secret, 3000))
                {
                    // The broker now relays between the two peers.
                    admin.Stream.WriteByte(42);
                    admin.Stream.Flush();
                    // ReadByte only returns 42 if the broker paired the two connections and
                    // forwarded the admin's byte to the endpoint.
                    Assert.Equal(42, endpoint.Stream.ReadByte());
                }

                // A 64-character pin of all 'A' does not match the broker's certificate, and the
                // refusal surfaces as some IOException type.
                Assert.ThrowsAny<IOException>(() => RemoteBrokerConnection.Connect("127.0.0.1", broker.Port, new string('A', 64), Guid.NewGuid().ToString("D"), "admin", secret, 3000));

                // In a fresh session the endpoint joins with one secret and keeps its connection
                // open while an admin tries with a new random secret.
                string other = Guid.NewGuid().ToString("D");
                // The endpoint stays connected for the whole call, so the admin's different secret
                // is a mismatch. It is refused with UnauthorizedAccessException.
                using (RemoteBrokerConnection.Connect("127.0.0.1", broker.Port, broker.Fingerprint, other, "endpoint", secret, 3000))
                    Assert.Throws<UnauthorizedAccessException>(() => RemoteBrokerConnection.Connect("127.0.0.1", broker.Port, broker.Fingerprint, other, "admin", RemoteKeyDerivation.NewSessionSecret(), 3000));
            }
        }

        [Fact]
        public void ProbeReturnsTheBrokersCapability()
        {
            using (var broker = StartBroker(1))
            {
                // ProbeCapabilities returns the capability byte the broker was started with, here
                // 1, and Probe reports true for the same target.
                Assert.Equal(1, RemoteBrokerConnection.ProbeCapabilities("127.0.0.1", broker.Port, broker.Fingerprint, 3000));
                Assert.True(RemoteBrokerConnection.Probe("127.0.0.1", broker.Port, broker.Fingerprint, 3000));
                // A pin that does not match yields 0 instead of an exception.
                Assert.Equal(0, RemoteBrokerConnection.ProbeCapabilities("127.0.0.1", broker.Port, new string('B', 64), 3000));
            }
        }

        [Fact]
        public void VersionTwoHelloWithTicketIsAccepted()
        {
            using (var broker = StartBroker(2))
            {
                // A 64-byte value derived from a random secret, base64-encoded, is accepted as a
                // ticket by the version-two broker.
                string ticket = Convert.ToBase64String(RemoteKeyDerivation.Derive(RemoteKeyDerivation.NewSessionSecret(), "ticket", 64));
                using (RemoteBrokerConnection.Connect("127.0.0.1", broker.Port, broker.Fingerprint, Guid.NewGuid().ToString("D"), "admin", RemoteKeyDerivation.NewSessionSecret(), 3000, ticket)) { }
                // A 10-byte ticket is refused with InvalidDataException, while the 64-byte one
                // above was accepted.
                Assert.Throws<InvalidDataException>(() => RemoteBrokerConnection.Connect("127.0.0.1", broker.Port, broker.Fingerprint, Guid.NewGuid().ToString("D"), "admin", RemoteKeyDerivation.NewSessionSecret(), 3000, Convert.ToBase64String(new byte[10])));
            }
        }

        [Fact]
        public void ConnectFirstPicksTheWorkingRouteAndReportsEveryFailure()
        {
            // The port of a listener that was stopped again, used as a route that cannot connect.
            int closed = NetworkServiceTests.FreePort();
            using (var broker = StartBroker(2))
            {
                // The last constructor argument differs between the two routes: 0 for the dead
                // direct route and 100 for the working broker route. ConnectFirst still hands back
                // the working route.
                var working = new RemoteBrokerRoute("127.0.0.1", broker.Port, broker.Fingerprint, "broker", 100);
                var routes = new List<RemoteBrokerRoute> { new RemoteBrokerRoute("127.0.0.1", closed, broker.Fingerprint, "direct", 0), working };
                var tried = new List<string>();
                // The callback locks the list, so reports that arrive concurrently cannot corrupt
                // it. Assert.Same checks that the result holds the very route object that
                // connected.
                using (RemoteBrokerRouteResult result = RemoteBrokerRouteConnector.ConnectFirst(routes, Guid.NewGuid().ToString("D"), "endpoint", RemoteKeyDerivation.NewSessionSecret(), 3000, 10000, description => { lock (tried) tried.Add(description); }))
                    Assert.Same(working, result.Route);
                Assert.Contains("direct", tried);
            }

            // Both routes fail: the first because nothing listens on its port, the second also
            // because its pin "short" is malformed.
            var dead = new List<RemoteBrokerRoute>
            {
                new RemoteBrokerRoute("127.0.0.1", closed, new string('A', 64), "first", 0),
                new RemoteBrokerRoute("127.0.0.1", closed, "short", "second", 0)
            };
            // When no route connects, ConnectFirst throws one IOException whose message lists each
            // route as name[host:port]= followed by its error.
            IOException failure = Assert.Throws<IOException>(() => RemoteBrokerRouteConnector.ConnectFirst(dead, Guid.NewGuid().ToString("D"), "admin", RemoteKeyDerivation.NewSessionSecret(), 1000, 5000, null));
            Assert.Contains("first[127.0.0.1:" + closed + "]=", failure.Message);
            // The malformed pin fails as InvalidOperationException, and that type name follows the
            // route's entry in the message.
            Assert.Contains("second[127.0.0.1:" + closed + "]=InvalidOperationException", failure.Message);
        }

        /// <summary>
        /// Starts a broker with the given capability byte. Callers read its port and fingerprint
        /// from the returned object and own its disposal.
        /// </summary>
        private static RemoteBrokerStandIn StartBroker(byte capability)
        {
            var broker = new RemoteBrokerStandIn(0, capability);
            broker.Start();
            return broker;
        }

        /// <summary>
        /// Joins each pair of characters with colons, so "ABCDEF" becomes "AB:CD:EF". A fingerprint
        /// in hex has an even length, so every Substring call gets two characters.
        /// </summary>
        private static string Colons(string hex)
        {
            var parts = new List<string>();
            for (int i = 0; i < hex.Length; i += 2) parts.Add(hex.Substring(i, 2));
            return string.Join(":", parts);
        }
    }
}
