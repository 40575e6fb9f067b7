/*
 * Tests the services and helpers behind the diagnostic tools: the system report and process table,
 * and loopback network checks with their result classes. Also covered are CIDR parsing, the
 * startup switch in the current user's Run key, and event-log reading. Further tests cover the
 * domain account filters and parsers, value and audit-log helpers, the frame delta encoder, local
 * wire framing, window placement and language switching. Tests that change registry values,
 * environment variables, the current language or files under the local application data folder put
 * them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;
using PelmeVia.Licensing;
using PelmeVia.Remote.Protocol;
using PelmeVia.Tools;
using Xunit;

// Several tests switch the process-wide language or environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelmeVia.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void SystemReportHasTheShapesTheWindowReads()
        {
            // Carriage returns are removed before splitting, so the line checks hold for either
            // line ending.
            string[] lines = SystemDiagnostics.BuildReport().Replace("\r", "").Split('\n');

            Assert.Contains(lines, line => line.StartsWith(LanguageManager.T("Имя ПК:") + " " + Environment.MachineName));
            // The connectivity header is matched as literal text, while the other labels go
            // through LanguageManager.T.
            int connectivity = Array.IndexOf(lines, "Доступность интернета:");
            int network = Array.IndexOf(lines, LanguageManager.T("Сетевые интерфейсы:"));
            Assert.True(connectivity > 0 && network > connectivity);
            int blank = Array.IndexOf(lines, "", connectivity);
            // blank > connectivity + 1 requires at least one check line, and blank < network keeps
            // that block ahead of the interface list.
            Assert.True(blank > connectivity + 1 && blank < network);
            // Every line between the connectivity header and the first blank line is a
            // two-space-indented [OK] or [НЕТ] entry.
            Assert.All(lines.Skip(connectivity + 1).Take(blank - connectivity - 1), line => Assert.Matches(@"^  \[(OK|НЕТ)\] ", line));
            // Interface names are indented two spaces and their addresses four, and the loopback
            // address must be among them.
            Assert.Contains(lines.Skip(network + 1), line => line.StartsWith("  ") && !line.StartsWith("    "));
            Assert.Contains(lines.Skip(network + 1), line => line.StartsWith("    IP: 127.0.0.1"));
        }

        [Fact]
        public void ProcessTableListsThisProcessWithItsColumns()
        {
            DataTable table = SystemDiagnostics.GetProcesses();
            Assert.Contains("ЦП %", table.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
            // Single requires exactly one row for this process's PID, and that row's memory must
            // be positive.
            DataRow self = table.Rows.Cast<DataRow>().Single(row => (int)row["PID"] == Process.GetCurrentProcess().Id);
            Assert.True((double)self["Память МБ"] > 0);
            double[] cpu = table.Rows.Cast<DataRow>().Select(row => (double)row["ЦП %"]).ToArray();
            // Rows come sorted by CPU percentage, from highest to lowest.
            Assert.Equal(cpu.OrderByDescending(value => value), cpu);
        }

        [Fact]
        public async Task NetworkChecksRunOnLoopback()
        {
            var lines = new List<string>();
            // One ping to loopback reports a single [OK] line through the callback. The summary
            // counts 1 of 1 with zero loss and classifies as success.
            string ping = await DiagnosticOperation.Network.PingAsync("127.0.0.1", 1, lines.Add);
            Assert.StartsWith("[OK] 127.0.0.1", Assert.Single(lines));
            Assert.Contains("1 / 1 (потери 0%), мин/сред/макс ", ping);
            Assert.Equal("успешно", ResultClassifier.Classify(ping));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int open = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The TCP check succeeds while the listener is open. After Stop, the same port reports
            // [НЕТ].
            Assert.StartsWith("[OK] TCP", await DiagnosticOperation.Network.TcpAsync("localhost", open, null));
            listener.Stop();
            Assert.StartsWith("[НЕТ] TCP", await DiagnosticOperation.Network.TcpAsync("127.0.0.1", open, null));

            Assert.Contains("[OK] A 127.0.0.1", await DiagnosticOperation.Network.DnsAsync("localhost"));
            // Square brackets around the address are accepted and stripped. The loopback route has
            // a single hop.
            TracerouteResult route = await DiagnosticOperation.Network.TracerouteAsync("[127.0.0.1]", null);
            Assert.StartsWith("[OK]  1  127.0.0.1", Assert.Single(route.Rows));
            Assert.StartsWith("Трассировка 127.0.0.1", route.GridText);
            // A blank host yields a prompt text instead of an exception.
            Assert.Equal("Укажите целевой хост.", await DiagnosticOperation.Network.DnsAsync("  "));
        }

        [Fact]
        public void ResultClassifierReadsMarkers()
        {
            // Both markers together give the partial class, only [НЕТ] gives the error class, and
            // neither gives the no-data class. An indent before a marker still counts.
            Assert.Equal("частично", ResultClassifier.Classify("[OK] a\r\n  [НЕТ] b"));
            Assert.Equal("ошибка", ResultClassifier.Classify("[НЕТ] b"));
            Assert.Equal("нет данных", ResultClassifier.Classify("Укажите целевой хост."));
        }

        [Fact]
        public void CommandOutputKeepsOnlyTheNewestAction()
        {
            // Each Begin returns a new number, and only the most recent one is current.
            long older = CommandOutput.Begin();
            long newer = CommandOutput.Begin();
            Assert.False(CommandOutput.IsCurrent(older));
            Assert.True(CommandOutput.IsCurrent(newer));
        }

        [Fact]
        public void CidrRangesAreParsedWithinTheCap()
        {
            Assert.Equal(new[] { "192.168.1.1", "192.168.1.2" }, LanScannerService.ParseCidr("192.168.1.3/30").Select(a => a.ToString()));
            Assert.Equal(2, LanScannerService.ParseCidr("10.0.0.0/31").Count);
            Assert.Equal(1022, LanScannerService.ParseCidr("10.0.0.0/22").Count);
            Assert.Throws<ArgumentException>(() => LanScannerService.ParseCidr("10.0.0.0/21"));
            Assert.Throws<ArgumentException>(() => LanScannerService.ParseCidr("10.0.0.0/+8"));
            Assert.Throws<ArgumentException>(() => LanScannerService.ParseCidr("::1/128"));
        }

        [Fact]
        public void StartupEntryIsDisabledAndEnabledThroughTheBackup()
        {
            // A unique value name keeps the test away from real startup entries.
            string name = "PelmeViaTest" + Guid.NewGuid().ToString("N");
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // The value is stored as ExpandString with an unexpanded variable, so the round trip
            // can check that both the raw text and the kind survive.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(run)) key.SetValue(name, "%WINDIR%\\app.exe /quiet", RegistryValueKind.ExpandString);
            try
            {
                StartupEntry entry = StartupService.GetEntries().Single(e => e.Name == name);
                Assert.True(entry.IsEnabled);
                // Disabling deletes the value from the Run key, yet the entry is still listed as
                // disabled with its status, and enabling writes it back. So the command is kept
                // outside the Run key in between.
                StartupService.SetEnabled(entry, false);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(key.GetValue(name));

                StartupEntry disabled = StartupService.GetEntries().Single(e => e.Name == name);
                Assert.False(disabled.IsEnabled);
                Assert.Equal("Отключена", disabled.Status);
                StartupService.SetEnabled(disabled, true);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
                {
                    // DoNotExpandEnvironmentNames reads the raw text, which shows that re-enabling
                    // restores %WINDIR% unexpanded and as ExpandString.
                    Assert.Equal("%WINDIR%\\app.exe /quiet", key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                    Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind(name));
                }
                Assert.True(StartupService.GetEntries().Single(e => e.Name == name).IsEnabled);
            }
            finally
            {
                // DeleteValue is called with throwOnMissing false, so the cleanup works whether or
                // not the value is still there.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(run)) key.DeleteValue(name, false);
            }
        }

        [Fact]
        public void EventLogReadsNewestEntriesWithMessages()
        {
            // MONO_EVENTLOG_TYPE set to "local:" plus a directory keeps Mono's event log in a
            // private temporary store. The old value is restored and the store deleted afterwards.
            string store = Path.Combine(Path.GetTempPath(), "pelmevia-events-" + Guid.NewGuid().ToString("N"));
            string previous = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + store);
            try
            {
                // The source is registered only if it is missing. The two entries differ in
                // message, type and id.
                if (!EventLog.SourceExists("PelmeViaTests")) EventLog.CreateEventSource("PelmeViaTests", "Application");
                EventLog.WriteEntry("PelmeViaTests", "first", EventLogEntryType.Information, 1);
                EventLog.WriteEntry("PelmeViaTests", "second", EventLogEntryType.Warning, 2);

                DataTable table = MainForm.CollectEventLog("Application");

                // CollectEventLog lists the newest entry first and stores the event id in the code
                // column as a long.
                Assert.Equal("second", table.Rows[0]["Сообщение"]);
                Assert.Equal("Warning", table.Rows[0]["Уровень"]);
                Assert.Equal(2L, table.Rows[0]["Код"]);
                Assert.Equal("first", table.Rows[1]["Сообщение"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", previous);
                if (Directory.Exists(store)) Directory.Delete(store, true);
            }
        }

        [Fact]
        public void DomainIssueFiltersFollowTheirRules()
        {
            // A fixed instant makes the expected file-time bounds exact.
            DateTime now = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // The locked filter ignores the day count. The expired filter compares with now, and
            // the inactive filter compares with now minus the given days. A day count of 0 is out
            // of range.
            Assert.Equal("(lockoutTime>=1)", DomainAccountService.BuildIssueFilter(DomainIssueFilter.Locked, 90, now));
            Assert.Contains("(accountExpires<=" + now.ToFileTimeUtc() + ")", DomainAccountService.BuildIssueFilter(DomainIssueFilter.AccountExpired, 90, now));
            Assert.Contains("(lastLogonTimestamp<=" + now.AddDays(-30).ToFileTimeUtc() + ")", DomainAccountService.BuildIssueFilter(DomainIssueFilter.Inactive, 30, now));
            Assert.Throws<ArgumentOutOfRangeException>(() => DomainAccountService.BuildIssueFilter(DomainIssueFilter.Inactive, 0, now));
        }

        [Fact]
        public void LockoutEventsMatchTheExactAccountName()
        {
            DateTime time = new DateTime(2026, 3, 4, 5, 6, 7);
            // user12 must not match user1, while USER1 does, so the name must match in full but
            // without regard to case.
            Assert.Null(DomainAccountService.BuildLockoutEvent("dc1", "user1", time, "9", new[] { "user12", "ADMIN", "PC1" }));
            // In a matching event the second field becomes CallerComputer and the fifth
            // SubjectUser. The time is formatted as day.month.year with a 24-hour clock.
            DomainLockoutEventInfo found = DomainAccountService.BuildLockoutEvent("dc1", "user1", time, "9", new[] { "USER1", "PC7", "S-1-5-21-1-2-3-1105", "S-1-5-18", "DC1$", "EXAMPLE", "0x3e7" });
            Assert.Equal("PC7", found.CallerComputer);
            Assert.Equal("DC1$", found.SubjectUser);
            Assert.Equal("04.03.2026 05:06:07", found.Time);
            // When only the account name is present, SubjectUser falls back to the no-data text.
            Assert.Equal("нет данных", DomainAccountService.BuildLockoutEvent("dc1", "user1", time, "9", new[] { "user1" }).SubjectUser);
        }

        [Fact]
        public void ControllerAddressesAreChecked()
        {
            Assert.Equal("dc1.example.local:636", DomainAccountService.NormalizeController("LDAP://dc1.example.local:636"));
            Assert.Equal("[fe80::1]", DomainAccountService.NormalizeController("fe80::1"));
            Assert.Equal("LDAP://dc1/DC=example,DC=local", DomainAccountService.BuildLdapPath("dc1", "DC=example,DC=local"));
            // A controller containing a slash, which would add a DN to the path, is refused, and
            // so is port 0.
            Assert.Throws<ArgumentException>(() => DomainAccountService.NormalizeController("dc1/DC=evil"));
            Assert.Throws<ArgumentException>(() => DomainAccountService.NormalizeController("dc1:0"));
        }

        [Fact]
        public void ValueHelpersConvertDirectoryValues()
        {
            // FromFileTime returns null for 0, for long.MaxValue and for text that is not a
            // number. A numeric string converts back to the same local time.
            Assert.Null(ValueTools.FromFileTime(0L));
            Assert.Null(ValueTools.FromFileTime(long.MaxValue));
            Assert.Null(ValueTools.FromFileTime("not a number"));
            DateTime moment = new DateTime(2025, 6, 7, 8, 9, 10, DateTimeKind.Local);
            Assert.Equal(moment, ValueTools.FromFileTime(moment.ToFileTime().ToString()));
            // Dates are formatted as dd.MM.yyyy HH:mm:ss, and null becomes the no-data text.
            Assert.Equal("07.06.2025 08:09:10", ValueTools.FormatDate(moment));
            Assert.Equal("нет данных", ValueTools.FormatDate(null));
            // LdapEscape replaces *, (, ), backslash and NUL with a backslash and two lowercase
            // hex digits.
            Assert.Equal("a\\2a\\28b\\29\\5c\\00", ValueTools.LdapEscape("a*(b)\\\0"));
        }

        [Fact]
        public void AuditLogKeepsOneLinePerAction()
        {
            // This is the real audit log, so its bytes are saved and written back afterwards, or
            // the file is deleted if there was none.
            string path = DomainAuditLog.LogPath();
            byte[] saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try
            {
                DomainAuditLog.EnsureWritable();
                string target = "user" + Guid.NewGuid().ToString("N");
                // Carriage return, line feed and tab in the details each become a space, so the
                // entry stays on one line with eight tab-separated fields. "denied\r\nby\tpolicy"
                // becomes "denied  by policy".
                DomainAuditLog.Append("EXAMPLE\\admin", "dc1", "Разблокировать учётную запись", target, false, "denied\r\nby\tpolicy");
                string line = File.ReadAllLines(path).Last();
                string[] fields = line.Split('\t');
                Assert.Equal(8, fields.Length);
                Assert.Equal(target, fields[5]);
                // A false outcome puts the error marker in the seventh field.
                Assert.Equal("ОШИБКА", fields[6]);
                Assert.Equal("denied  by policy", fields[7]);
            }
            finally
            {
                if (saved != null) File.WriteAllBytes(path, saved);
                else File.Delete(path);
            }
        }

        [Fact]
        public void FrameDeltaSendsFullThenChangesOnly()
        {
            // The first Encode of a white 400 by 300 frame for monitor 0 is full. Encoding the
            // same image again reports unchanged.
            using (var encoder = new RemoteFrameDelta())
            using (var frame = new Bitmap(400, 300, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(frame)) g.Clear(Color.White);
                RemoteFramePacket full = encoder.Encode(frame, 0, 60, true, false, true);
                Assert.Equal("full", full.Kind);
                using (var image = Image.FromStream(new MemoryStream(full.Data))) Assert.Equal(new Size(400, 300), image.Size);
                Assert.Equal("unchanged", encoder.Encode(frame, 0, 60, true, false, true).Kind);

                using (Graphics g = Graphics.FromImage(frame)) g.FillRectangle(Brushes.Black, 100, 100, 10, 10);
                RemoteFramePacket delta = encoder.Encode(frame, 0, 60, true, false, true);
                Assert.Equal("delta", delta.Kind);
                // A 10 by 10 square at (100,100) yields a region from 88 to 122 on both axes, 12
                // pixels past the change on every side (100 - 12 = 88, 110 + 12 = 122). The
                // encoded image has exactly that size.
                Assert.Equal(Rectangle.FromLTRB(88, 88, 122, 122), delta.Region);
                using (var image = Image.FromStream(new MemoryStream(delta.Data))) Assert.Equal(delta.Region.Size, image.Size);

                // Two small changes far apart produce tiles instead of one region, one segment for
                // each change.
                using (Graphics g = Graphics.FromImage(frame)) { g.FillRectangle(Brushes.Red, 5, 5, 4, 4); g.FillRectangle(Brushes.Red, 350, 250, 4, 4); }
                RemoteFramePacket tiles = encoder.Encode(frame, 0, 60, true, false, true);
                Assert.Equal("tiles", tiles.Kind);
                Assert.Equal(2, tiles.Segments.Count);
                Assert.Equal(tiles.Data.Length, tiles.Segments.Sum(s => s.Length));
                // The segments lie back to back in Data: the second starts where the first ends,
                // and their lengths add up to the whole buffer.
                Assert.Equal(tiles.Segments[1].Offset, tiles.Segments[0].Length);

                // Switching to monitor 1 starts over with a full frame.
                Assert.Equal("full", encoder.Encode(frame, 1, 60, true, false, true).Kind);
            }
        }

        [Fact]
        public void LocalWireFramesMessages()
        {
            // Two messages written to one stream are read back in order, and a third read at the
            // end throws EndOfStreamException.
            var stream = new MemoryStream();
            var message = RemoteMessage.Request("frame");
            message.Values["monitor"] = "1";
            LocalWire.Write(stream, message);
            LocalWire.Write(stream, RemoteMessage.Request("close"));
            stream.Position = 0;
            Assert.Equal("1", LocalWire.Read(stream).Values["monitor"]);
            Assert.Equal("close", LocalWire.Read(stream).Type);
            Assert.Throws<EndOfStreamException>(() => LocalWire.Read(stream));
            // A length prefix of 0 is invalid data. A prefix of 10 followed by only 3 bytes is a
            // truncated message.
            Assert.Throws<InvalidDataException>(() => LocalWire.Read(new MemoryStream(BitConverter.GetBytes(0))));
            Assert.Throws<EndOfStreamException>(() => LocalWire.Read(new MemoryStream(BitConverter.GetBytes(10).Concat(new byte[3]).ToArray())));
        }

        [Fact]
        public void WindowPlacementIsRestoredUnderItsKey()
        {
            // A unique key gives this run its own placement file, which finally deletes.
            string key = "Test" + Guid.NewGuid().ToString("N");
            try
            {
                using (var form = new System.Windows.Forms.Form { StartPosition = System.Windows.Forms.FormStartPosition.Manual, Bounds = new Rectangle(40, 50, 420, 310) })
                {
                    // Attach records the form's bounds when it closes. The bounds are changed
                    // after Show, so the saved value differs from the initial one.
                    WindowPlacementStore.Attach(form, key);
                    form.Show();
                    form.Bounds = new Rectangle(60, 70, 430, 320);
                    form.Close();
                }
                using (var form = new System.Windows.Forms.Form())
                {
                    // Attaching a fresh form under the same key switches it to manual start
                    // position and restores the saved bounds.
                    WindowPlacementStore.Attach(form, key);
                    Assert.Equal(System.Windows.Forms.FormStartPosition.Manual, form.StartPosition);
                    Assert.Equal(new Rectangle(60, 70, 430, 320), form.Bounds);
                }
            }
            finally
            {
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia", "window." + key + ".txt"));
            }
        }

        [Fact]
        public void LanguageSwitchesBetweenRussianEnglishAndSpanish()
        {
            // The current language and the saved language file are both kept, so finally can
            // restore them.
            string saved = LanguageManager.CurrentCode;
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia", "language.txt");
            byte[] savedFile = File.Exists(file) ? File.ReadAllBytes(file) : null;
            int changes = 0;
            EventHandler counter = (sender, e) => changes++;
            LanguageManager.LanguageChanged += counter;
            try
            {
                LanguageManager.SetLanguage("en");
                // T maps known text from any language into the current one, so the Russian and the
                // Spanish source both give English.
                Assert.Equal("Ready", LanguageManager.T("Готово"));
                Assert.Equal("Ready", LanguageManager.T("Listo"));
                // Language codes are trimmed and lower-cased. The unknown code "de" falls back to
                // ru.
                LanguageManager.SetLanguage(" ES ");
                Assert.Equal("es", LanguageManager.CurrentCode);
                Assert.Equal("Listo", LanguageManager.T("Ready"));
                LanguageManager.SetLanguage("de");
                Assert.Equal("ru", LanguageManager.CurrentCode);
                Assert.Equal("Готово", LanguageManager.T("Ready"));
                // Text with no known translation is returned unchanged.
                Assert.Equal("no such text", LanguageManager.T("no such text"));
                // Each of the three SetLanguage calls raised LanguageChanged once, including the
                // one that fell back.
                Assert.Equal(3, changes);
            }
            finally
            {
                LanguageManager.LanguageChanged -= counter;
                LanguageManager.SetLanguage(saved);
                if (savedFile != null) File.WriteAllBytes(file, savedFile);
                else File.Delete(file);
            }
        }
    }
}
