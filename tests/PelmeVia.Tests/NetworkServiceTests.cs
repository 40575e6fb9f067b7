/*
 * Runs the WHOIS and external-IP lookups against local servers. Each test listens on a port the OS
 * picks and serves scripted replies from a background task. After the lookup returns, the test
 * waits up to five seconds for that task, so a server still waiting for a connection fails the
 * test. FreePort supplies a port with no listener for targets that must fail, and BrokerTests uses
 * it too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PelmeVia.Tools;
using Xunit;

namespace PelmeVia.Tests
{
    public class NetworkServiceTests
    {
        [Fact]
        public async Task WhoisFollowsTheRootReferral()
        {
            // Collects the first line each connection sends, which is the query.
            var queries = new List<string>();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The first answer carries a refer line naming localhost, so WhoisAsync must make a
            // second query. That query reaches the same listener on the same port.
            Task server = Task.Run(() =>
            {
                // The first connection plays the root, the second the registry it names.
                foreach (string answer in new[] { "domain: TEST\r\nrefer:  localhost\r\n", "Domain Name: EXAMPLE.TEST\r\nRegistrar: Example\r\n" })
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        // WhoisAsync sends the domain as a single line, so one ReadLine captures
                        // it.
                        queries.Add(new StreamReader(stream, Encoding.ASCII).ReadLine());
                        byte[] bytes = Encoding.ASCII.GetBytes(answer);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            });

            // The domain is passed with surrounding spaces, and both recorded queries show it
            // trimmed.
            string report = await DiagnosticOperation.Network.WhoisAsync(" example.test ", "127.0.0.1", port);

            Assert.Same(server, await Task.WhenAny(server, Task.Delay(5000)));
            Assert.Equal(new[] { "example.test", "example.test" }, queries);
            // The report has a header for each server asked: the starting address and the referred
            // host.
            Assert.Contains("WHOIS 127.0.0.1:", report);
            Assert.Contains("WHOIS localhost:", report);
            Assert.Contains("Registrar: Example", report);
            listener.Stop();
        }

        [Fact]
        public async Task WhoisStopsAtAnAnswerWithoutReferral()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task server = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    // The query is read but not checked. The reply has no refer line, so the
                    // lookup must stop here.
                    new StreamReader(stream, Encoding.ASCII).ReadLine();
                    byte[] bytes = Encoding.ASCII.GetBytes("No match for \"nothing.zz\".\r\n");
                    stream.Write(bytes, 0, bytes.Length);
                }
            });

            string report = await DiagnosticOperation.Network.WhoisAsync("nothing.zz", "127.0.0.1", port);

            Assert.Same(server, await Task.WhenAny(server, Task.Delay(5000)));
            Assert.Contains("No match for \"nothing.zz\".", report);
            // Exactly one "WHOIS " header shows that no second lookup was made.
            Assert.Equal(1, report.Split(new[] { "WHOIS " }, StringSplitOptions.None).Length - 1);
            listener.Stop();
        }

        [Fact]
        public async Task ExternalIpTakesTheFirstServiceThatAnswers()
        {
            // Nothing listens on closed, while HttpListener serves on port.
            int closed = FreePort();
            int port = FreePort();
            var asked = new List<string>();
            using (var http = new HttpListener())
            {
                http.Prefixes.Add("http://127.0.0.1:" + port + "/");
                http.Start();
                Task server = Task.Run(() =>
                {
                    HttpListenerContext context = http.GetContext();
                    asked.Add(context.Request.Url.AbsolutePath);
                    // The reply is an IPv4-mapped IPv6 address ending in a newline, and the text
                    // reports it as plain 127.0.0.1.
                    byte[] body = Encoding.ASCII.GetBytes("::ffff:127.0.0.1\n");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                string second = "http://127.0.0.1:" + port + "/second";
                // The first endpoint cannot connect, so the second answers. The recorded paths
                // prove the third endpoint was never asked.
                string[] endpoints = { "http://127.0.0.1:" + closed + "/first", second, "http://127.0.0.1:" + port + "/third" };

                string text = await ExternalIpService.GetExternalIpDiagnosticTextAsync(endpoints);

                Assert.Same(server, await Task.WhenAny(server, Task.Delay(5000)));
                Assert.Equal(new[] { "/second" }, asked);
                Assert.StartsWith("Внешний IP: 127.0.0.1" + Environment.NewLine, text);
                // An answer from any endpoint other than the first is labelled with the
                // parenthesized note after its URL.
                Assert.Contains("Источник: " + second + " (резервный источник)", text);
            }
            // When every endpoint fails, the lookup throws InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => ExternalIpService.GetExternalIpDiagnosticTextAsync(new[] { "http://127.0.0.1:" + closed + "/" }));
        }

        /// <summary>
        /// A loopback port nothing listens on once this returns.
        /// </summary>
        internal static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free port. Stopping the probe releases it
            // again.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
