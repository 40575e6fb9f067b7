/*
 * Runs the network tab's checks (ping, TCP connect, DNS, WHOIS and traceroute) and builds each
 * one's text report. Every check first normalises the host with CleanHost and returns a prompt if
 * nothing is left. Each failure is turned into a result line holding the message of the deepest
 * inner exception. ResultClassifier later reduces a finished report to one status word by counting
 * its result lines. CommandOutput hands out increasing handles so that only the newest action
 * counts as current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelmeVia.Tools
{
    /// <summary>
    /// The network tab's checks. Each returns its whole report; progress lines go to onLine as
    /// they happen, on the caller's synchronization context, so the UI thread may touch its
    /// controls there. Result lines start with "[OK]" or "[НЕТ]", which ResultClassifier reads.
    /// </summary>
    internal static class DiagnosticOperation
    {
        internal static class Network
        {
            /// <summary>
            /// Port 43 is the standard WHOIS port. The same port is reused for the referred server.
            /// </summary>
            private const int WhoisPort = 43;
            /// <summary>
            /// The chain of queries starts at this server; its answer's "refer:" line names the
            /// next server to ask.
            /// </summary>
            private const string WhoisRoot = "whois.iana.org";

            public static async Task<string> PingAsync(string host, int count, Action<string> onLine)
            {
                host = CleanHost(host);
                // The prompt has neither result prefix, so ResultClassifier reports it as "нет
                // данных".
                if (host.Length == 0) return HostPrompt;
                StringBuilder report = new StringBuilder("Ping " + host + Environment.NewLine);
                List<long> times = new List<long>();
                using (Ping ping = new Ping())
                {
                    for (int attempt = 1; attempt <= count; attempt++)
                    {
                        string line;
                        try
                        {
                            // Each attempt waits at most 2000 ms. A reply that does not succeed,
                            // such as a timeout, gives a [НЕТ] line with its status. Errors such
                            // as an unresolvable name are caught below instead.
                            PingReply reply = await ping.SendPingAsync(host, 2000);
                            if (reply.Status == IPStatus.Success)
                            {
                                times.Add(reply.RoundtripTime);
                                line = "[OK] " + reply.Address + ": " + reply.RoundtripTime + " мс" + (reply.Options != null ? ", TTL " + reply.Options.Ttl : "");
                            }
                            else line = "[НЕТ] " + reply.Status;
                        }
                        catch (Exception ex) { line = "[НЕТ] " + Innermost(ex).Message; }
                        report.AppendLine(line);
                        if (onLine != null) onLine(line);
                        // The pause comes only between attempts, so 4 attempts add 3 one-second
                        // waits.
                        if (attempt < count) await Task.Delay(1000);
                    }
                }
                report.AppendLine();
                // Loss uses integer division: with count 4 and 3 replies, (4-3)*100/4 = 25%; with
                // 1 lost of 3 it shows 33%.
                report.Append(count + " / " + times.Count + " (потери " + (count - times.Count) * 100 / count + "%)");
                // The statistics appear only if a reply arrived; the average is truncated by the
                // cast to long.
                if (times.Count > 0) report.Append(", мин/сред/макс " + times.Min() + "/" + (long)times.Average() + "/" + times.Max() + " мс");
                return report.AppendLine().ToString();
            }

            public static async Task<string> TcpAsync(string host, int port, Action<string> onLine)
            {
                host = CleanHost(host);
                if (host.Length == 0) return HostPrompt;
                string line;
                // The clock starts before ConnectAsync, which also resolves the name, so the time
                // shown includes resolution.
                Stopwatch clock = Stopwatch.StartNew();
                using (TcpClient client = new TcpClient())
                {
                    try
                    {
                        Task connect = client.ConnectAsync(host, port);
                        // The connect is raced against a 5-second delay. Losing the race throws
                        // into the same catch, so a timeout also gives a [НЕТ] line.
                        if (await Task.WhenAny(connect, Task.Delay(5000)) != connect) throw new TimeoutException("нет ответа за 5 с");
                        // A connect that already failed rethrows its error here, so the OK line is
                        // written only on success.
                        await connect;
                        line = "[OK] TCP " + host + ":" + port + " — " + clock.ElapsedMilliseconds + " мс";
                    }
                    catch (Exception ex) { line = "[НЕТ] TCP " + host + ":" + port + " — " + Innermost(ex).Message; }
                }
                if (onLine != null) onLine(line);
                return line + Environment.NewLine;
            }

            /// <summary>
            /// A name is resolved to its addresses; an address is resolved back to its name.
            /// </summary>
            public static async Task<string> DnsAsync(string host)
            {
                host = CleanHost(host);
                if (host.Length == 0) return HostPrompt;
                StringBuilder report = new StringBuilder("DNS " + host + Environment.NewLine);
                try
                {
                    IPAddress literal;
                    // An address literal gets a reverse (PTR) lookup. CleanHost has already
                    // stripped the brackets, so "[::1]" parses as well.
                    if (IPAddress.TryParse(host, out literal))
                    {
                        IPHostEntry entry = await Dns.GetHostEntryAsync(literal);
                        report.AppendLine("[OK] PTR " + entry.HostName);
                    }
                    else
                    {
                        // Each resolved address becomes its own A or AAAA line. If no address
                        // comes back, only the header is left.
                        foreach (IPAddress address in await Dns.GetHostAddressesAsync(host))
                            report.AppendLine("[OK] " + (address.AddressFamily == AddressFamily.InterNetworkV6 ? "AAAA " : "A ") + address);
                    }
                }
                catch (Exception ex) { report.AppendLine("[НЕТ] " + Innermost(ex).Message); }
                return report.ToString();
            }

            public static Task<string> WhoisAsync(string host)
            {
                // The public overload fixes the root server and port; the internal overload
                // accepts any server and port.
                return WhoisAsync(host, WhoisRoot, WhoisPort);
            }

            /// <summary>
            /// Asks the root registry first, then the server its "refer:" line names, on the same
            /// port. Both answers are shown.
            /// </summary>
            internal static async Task<string> WhoisAsync(string host, string rootServer, int port)
            {
                host = CleanHost(host);
                if (host.Length == 0) return HostPrompt;
                StringBuilder report = new StringBuilder();
                string server = rootServer;
                // At most two servers are asked: the root, then one referral. A referral found in
                // the second answer is not followed.
                for (int step = 0; step < 2 && server != null; step++)
                {
                    report.AppendLine("WHOIS " + server + ":");
                    string answer;
                    try { answer = await QueryWhoisAsync(server, port, host); }
                    catch (Exception ex)
                    {
                        report.AppendLine("[НЕТ] " + Innermost(ex).Message);
                        // A failed query ends the chain, but the answers already gathered stay in
                        // the report.
                        break;
                    }
                    report.AppendLine(answer.TrimEnd()).AppendLine();
                    // A null referral ends the loop before the second step.
                    server = ReferralOf(answer);
                }
                return report.ToString();
            }

            private static async Task<string> QueryWhoisAsync(string server, int port, string query)
            {
                using (TcpClient client = new TcpClient())
                {
                    Task connect = client.ConnectAsync(server, port);
                    // Connecting is limited to 10 seconds, the same pattern TcpAsync uses with 5.
                    if (await Task.WhenAny(connect, Task.Delay(10000)) != connect) throw new TimeoutException(server + ": нет ответа за 10 с");
                    await connect;
                    client.ReceiveTimeout = 10000;
                    using (NetworkStream stream = client.GetStream())
                    {
                        // A WHOIS query is the bare name followed by CRLF.
                        byte[] request = Encoding.ASCII.GetBytes(query + "\r\n");
                        await stream.WriteAsync(request, 0, request.Length);
                        // The server closes the connection after its answer.
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return await reader.ReadToEndAsync();
                    }
                }
            }

            internal static string ReferralOf(string answer)
            {
                // The answer is split on '\n', and the Trim removes any '\r' left at the line end.
                foreach (string line in (answer ?? "").Split('\n'))
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("refer:", StringComparison.OrdinalIgnoreCase))
                    {
                        // "refer:" is six characters, so "Refer:   whois.example" gives
                        // "whois.example". The match ignores case, and an empty value is skipped
                        // so the search goes on.
                        string value = trimmed.Substring(6).Trim();
                        if (value.Length > 0) return value;
                    }
                }
                return null;
            }

            /// <summary>
            /// Up to 30 hops, each probed once with a growing TTL; the trace ends at the target.
            /// </summary>
            public static async Task<TracerouteResult> TracerouteAsync(string host, Action<string> onLine)
            {
                TracerouteResult result = new TracerouteResult();
                host = CleanHost(host);
                if (host.Length == 0) { result.GridText = HostPrompt; return result; }
                StringBuilder grid = new StringBuilder("Трассировка " + host + Environment.NewLine);
                using (Ping ping = new Ping())
                {
                    for (int ttl = 1; ttl <= 30; ttl++)
                    {
                        string row;
                        bool done = false;
                        try
                        {
                            Stopwatch clock = Stopwatch.StartNew();
                            // The packet is a 32-byte zero buffer with don't-fragment set. The TTL
                            // makes the router at that hop count answer with TtlExpired.
                            PingReply reply = await ping.SendPingAsync(host, 2000, new byte[32], new PingOptions(ttl, true));
                            done = reply.Status == IPStatus.Success;
                            // TtlExpired means an intermediate router answered, which counts as OK
                            // and the trace goes on. A timed-out hop shows "*" and the next TTL is
                            // still tried.
                            row = reply.Status == IPStatus.Success || reply.Status == IPStatus.TtlExpired
                                ? "[OK] " + ttl.ToString().PadLeft(2) + "  " + reply.Address + "  " + clock.ElapsedMilliseconds + " мс"
                                : "[НЕТ] " + ttl.ToString().PadLeft(2) + "  *  " + reply.Status;
                        }
                        catch (Exception ex)
                        {
                            row = "[НЕТ] " + ttl.ToString().PadLeft(2) + "  " + Innermost(ex).Message;
                            // An exception, such as a name that cannot be resolved, ends the trace
                            // at once.
                            done = true;
                        }
                        // Each row is stored both on its own in Rows and inside the grid text.
                        result.Rows.Add(row);
                        grid.AppendLine(row);
                        if (onLine != null) onLine(row);
                        if (done) break;
                    }
                }
                result.GridText = grid.ToString();
                return result;
            }

            private const string HostPrompt = "Укажите целевой хост.";

            /// <summary>
            /// Surrounding brackets are stripped, so "[::1]" becomes "::1".
            /// </summary>
            private static string CleanHost(string host)
            {
                // Whitespace is trimmed first, then any brackets at either end, so " [::1] "
                // becomes "::1".
                return (host ?? "").Trim().Trim('[', ']');
            }

            private static Exception Innermost(Exception error)
            {
                while (error.InnerException != null) error = error.InnerException;
                return error;
            }
        }
    }

    internal sealed class TracerouteResult
    {
        /// <summary>
        /// Rows holds one entry per probed hop, in TTL order; GridText adds the header line above
        /// them.
        /// </summary>
        public readonly List<string> Rows = new List<string>();
        public string GridText;
    }

    /// <summary>
    /// One word for the status bar from a report's "[OK]" and "[НЕТ]" lines.
    /// </summary>
    internal static class ResultClassifier
    {
        public static string Classify(string text)
        {
            // Lines are left-trimmed so indented result lines still count. A trailing '\r' does
            // not matter because only the start of a line is checked.
            string[] lines = (text ?? "").Split('\n').Select(line => line.TrimStart()).ToArray();
            int ok = lines.Count(line => line.StartsWith("[OK]", StringComparison.Ordinal));
            int failed = lines.Count(line => line.StartsWith("[НЕТ]", StringComparison.Ordinal));
            // For example, three [OK] lines with one [НЕТ] give "частично", while the host prompt
            // alone gives "нет данных".
            if (ok == 0 && failed == 0) return "нет данных";
            if (failed == 0) return "успешно";
            return ok == 0 ? "ошибка" : "частично";
        }
    }

    /// <summary>
    /// Each network action takes a handle when it starts; only the newest handle may still write
    /// its output, so a slow older action never overwrites a newer one.
    /// </summary>
    internal static class CommandOutput
    {
        /// <summary>
        /// The counter starts at 0, so the first handle returned is 1.
        /// </summary>
        private static long latest;

        public static long Begin()
        {
            // Interlocked makes sure two actions starting at the same time still get distinct
            // handles.
            return Interlocked.Increment(ref latest);
        }

        public static bool IsCurrent(long handle)
        {
            // The read is atomic even for a 64-bit value. As soon as a newer handle has been
            // issued, every older handle returns false.
            return Interlocked.Read(ref latest) == handle;
        }
    }
}
