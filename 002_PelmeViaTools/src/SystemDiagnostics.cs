/*
 * Gathers a snapshot of the local machine: one text report and two tables for grids. BuildReport
 * writes header facts, then memory from ReadMemory, fixed drives, reachability from CheckInternet
 * and per-interface network details, and Gigabytes formats every byte count. GetProcesses reads
 * each process's processor time twice around a half-second pause, and GetServices adds a numeric
 * sort key. Apart from the fixed host list, the methods share no state. Every call blocks: the
 * report for up to about three seconds of pinging, the process table for at least half a second.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelmeVia.Licensing;

namespace PelmeVia.Tools
{
    /// <summary>
    /// Builds the system overview report and the process and service tables.
    /// </summary>
    internal static class SystemDiagnostics
    {
        /// <summary>
        /// Internet reachability is checked by name, so DNS is part of the test.
        /// </summary>
        private static readonly string[] InternetHosts = { "yandex.ru", "mail.ru" };

        /// <summary>
        /// The shapes MainForm reads: header lines through LanguageManager.T, the connectivity
        /// block under its literal header ending in a blank line, then the network section to the
        /// end, with interfaces indented by two spaces and their details by four.
        /// </summary>
        public static string BuildReport()
        {
            StringBuilder report = new StringBuilder();
            report.AppendLine(LanguageManager.T("LSTools — сведения о системе"));
            report.AppendLine(LanguageManager.T("Сформировано:") + " " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            report.AppendLine();
            report.AppendLine(LanguageManager.T("Имя ПК:") + " " + Environment.MachineName);
            report.AppendLine(LanguageManager.T("Домен:") + " " + Environment.UserDomainName);
            report.AppendLine(LanguageManager.T("Пользователь:") + " " + Environment.UserName);
            report.AppendLine(LanguageManager.T("ОС:") + " " + Environment.OSVersion.VersionString);
            report.AppendLine(LanguageManager.T("Разрядность ОС:") + " " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"));
            report.AppendLine(LanguageManager.T("Разрядность процесса:") + " " + (Environment.Is64BitProcess ? "64-bit" : "32-bit"));
            report.AppendLine(LanguageManager.T("Память") + ": " + ReadMemory());
            report.AppendLine();
            report.AppendLine(LanguageManager.T("Диски:"));
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Removable, network and optical drives and drives that are not ready are
                    // skipped. The TotalSize check keeps the next division from dividing by zero.
                    // Any exception from a drive becomes an inline error line, so the rest of the
                    // report is still built.
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady || drive.TotalSize <= 0) continue;
                    double freePercent = drive.TotalFreeSpace * 100.0 / drive.TotalSize;
                    // The percentage is rounded only for display. At 9.6% free the line shows
                    // "10%" but still gets the warning, because the test below uses the unrounded
                    // value and a strict less-than.
                    string line = "  " + drive.Name + " (" + drive.DriveFormat + "): " + Gigabytes(drive.TotalFreeSpace) + " / " + Gigabytes(drive.TotalSize) + " (" + freePercent.ToString("0") + "%)";
                    if (freePercent < 10) line += " — " + LanguageManager.T("ВНИМАНИЕ: свободно менее 10%");
                    report.AppendLine(line);
                }
                catch (Exception ex) { report.AppendLine("  " + drive.Name + ": " + LanguageManager.T("ошибка чтения") + " (" + ex.Message + ")"); }
            }
            report.AppendLine();
            report.AppendLine("Доступность интернета:");
            foreach (string line in CheckInternet()) report.AppendLine("  " + line);
            report.AppendLine();
            report.AppendLine(LanguageManager.T("Сетевые интерфейсы:"));
            foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only Up and Down get translated words. Other states, such as Testing or Dormant,
                // print their enum name.
                string status = network.OperationalStatus == OperationalStatus.Up ? LanguageManager.T("Активен")
                    : network.OperationalStatus == OperationalStatus.Down ? LanguageManager.T("Отключён") : network.OperationalStatus.ToString();
                report.AppendLine("  " + network.Name + " (" + network.NetworkInterfaceType + ") — " + status);
                // Each interface has its own try block, so an interface whose properties fail adds
                // one error line after the lines already written for it, and the loop moves on to
                // the next interface.
                try
                {
                    IPInterfaceProperties properties = network.GetIPProperties();
                    foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
                        report.AppendLine("    IP: " + address.Address + (address.Address.AddressFamily == AddressFamily.InterNetwork && address.IPv4Mask != null ? " / " + address.IPv4Mask : ""));
                    foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses)
                        report.AppendLine("    " + LanguageManager.T("Шлюз:") + " " + gateway.Address);
                    foreach (System.Net.IPAddress dns in properties.DnsAddresses)
                        report.AppendLine("    DNS: " + dns);
                    // Each byte becomes two uppercase hex digits joined by dashes. An interface
                    // with no physical address gives an empty string, so no MAC line is written
                    // for it.
                    string mac = string.Join("-", network.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")).ToArray());
                    if (mac.Length > 0) report.AppendLine("    MAC: " + mac);
                }
                catch (Exception ex) { report.AppendLine("    " + LanguageManager.T("ошибка чтения") + ": " + ex.Message); }
            }
            return report.ToString();
        }

        /// <summary>
        /// WMI's Win32_OperatingSystem reports kilobytes.
        /// </summary>
        private static string ReadMemory()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    // The loop returns on the first row. If the query yields no rows, control
                    // falls through to the "no data" text.
                    foreach (ManagementBaseObject os in results)
                    {
                        // The KB value is turned into bytes so that Gigabytes can be shared with
                        // the drive lines. For example, 16,777,216 KB × 1024 = 17,179,869,184
                        // bytes, shown as "16.0 GB".
                        long total = Convert.ToInt64(os["TotalVisibleMemorySize"]) * 1024;
                        long free = Convert.ToInt64(os["FreePhysicalMemory"]) * 1024;
                        return Gigabytes(free) + " / " + Gigabytes(total);
                    }
                }
                return LanguageManager.T("нет данных");
            }
            catch (Exception ex) { return LanguageManager.T("ошибка чтения") + " (" + ex.Message + ")"; }
        }

        /// <summary>
        /// All hosts are pinged at once, so the report waits for the slowest one only, at most
        /// about three seconds.
        /// </summary>
        private static IEnumerable<string> CheckInternet()
        {
            // This is an iterator, so the pings start only when BuildReport enumerates it, after
            // the drive section is written. Each host gets its own thread-pool task, and every
            // task catches its own exceptions, so reading Result on a completed task returns text
            // instead of throwing.
            Task<string>[] checks = InternetHosts.Select(host => Task.Run(() =>
            {
                try
                {
                    using (Ping ping = new Ping())
                    {
                        // The 2000 ms limit covers the echo. The overall 3000 ms wait below also
                        // bounds name resolution, which may take longer than this limit.
                        PingReply reply = ping.Send(host, 2000);
                        return reply.Status == IPStatus.Success
                            ? "[OK] " + host + " — " + reply.RoundtripTime + " ms"
                            : "[НЕТ] " + host + " — " + reply.Status;
                    }
                }
                catch (Exception ex) { return "[НЕТ] " + host + " — " + (ex.InnerException ?? ex).Message; }
            })).ToArray();
            // WaitAll with a timeout returns false rather than throwing. Tasks still running keep
            // going in the background and are reported as TimedOut. They are matched by index,
            // because checks keeps the order of InternetHosts.
            Task.WaitAll(checks, 3000);
            for (int i = 0; i < checks.Length; i++)
                yield return checks[i].IsCompleted ? checks[i].Result : "[НЕТ] " + InternetHosts[i] + " — " + IPStatus.TimedOut;
        }

        private static string Gigabytes(long bytes)
        {
            // Divides by 2^30 and keeps one decimal in the current culture, so the separator may
            // be a comma. For example, 1,610,612,736 bytes gives "1.5" and then " GB".
            return (bytes / 1073741824.0).ToString("0.0") + " GB";
        }

        /// <summary>
        /// CPU use is measured over half a second. Processes that exit or deny access meanwhile
        /// are shown with what could be read.
        /// </summary>
        public static DataTable GetProcesses()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Процесс");
            table.Columns.Add("PID", typeof(int));
            table.Columns.Add("ЦП %", typeof(double));
            table.Columns.Add("Память МБ", typeof(double));
            Process[] processes = Process.GetProcesses();
            Dictionary<int, TimeSpan> before = new Dictionary<int, TimeSpan>();
            foreach (Process process in processes)
            {
                // Processes whose time cannot be read, because access is denied or they have
                // exited, are left out of before. They later show 0 CPU instead of failing.
                try { before[process.Id] = process.TotalProcessorTime; } catch { }
            }
            Stopwatch clock = Stopwatch.StartNew();
            Thread.Sleep(500);
            // This is the total processor time the whole machine could spend in the window. For
            // example, 500 ms × 8 processors = 4000 ms, so a process that used 1000 ms more in
            // that time shows 25.0%. The result is a share of the whole machine, not of one core.
            double available = clock.Elapsed.TotalMilliseconds * Environment.ProcessorCount;
            List<object[]> rows = new List<object[]>();
            foreach (Process process in processes)
            {
                // Each Process is disposed here, including the ones dropped by the continue below.
                using (process)
                {
                    double cpu = 0, memory = 0;
                    TimeSpan start;
                    try { if (before.TryGetValue(process.Id, out start)) { process.Refresh(); cpu = (process.TotalProcessorTime - start).TotalMilliseconds * 100.0 / available; } } catch { }
                    // The working set is in bytes. Dividing by 2^20 gives MB, and a read failure
                    // leaves 0.
                    try { memory = process.WorkingSet64 / 1048576.0; } catch { }
                    string name;
                    // Only a process whose name cannot be read is left out of the table. Other
                    // read failures keep the row with zeros.
                    try { name = process.ProcessName; } catch { continue; }
                    rows.Add(new object[] { name, process.Id, Math.Round(cpu, 1), Math.Round(memory, 1) });
                }
            }
            // The busiest processes come first, then the largest.
            foreach (object[] row in rows.OrderByDescending(row => (double)row[2]).ThenByDescending(row => (double)row[3]))
                table.Rows.Add(row);
            return table;
        }

        /// <summary>
        /// States and start types keep their English enum names, which the grid styling matches.
        /// The hidden "Порядок" puts automatic services that are not running first, then running
        /// ones, then the rest.
        /// </summary>
        public static DataTable GetServices()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Служба");
            table.Columns.Add("Отображаемое имя");
            table.Columns.Add("Состояние");
            table.Columns.Add("Тип запуска");
            // The column is typed int, so the view sorts it numerically.
            table.Columns.Add("Порядок", typeof(int));
            foreach (ServiceController service in ServiceController.GetServices())
            {
                using (service)
                {
                    string state = service.Status.ToString();
                    string startType = service.StartType.ToString();
                    // The states and start types are compared as enum-name strings. For example,
                    // Automatic and Stopped gives 0, Manual and Running gives 1, Automatic and
                    // Running gives 1, and Disabled and Stopped gives 2.
                    int order = startType == "Automatic" && state != "Running" ? 0 : state == "Running" ? 1 : 2;
                    table.Rows.Add(service.ServiceName, service.DisplayName, state, startType, order);
                }
            }
            table.DefaultView.Sort = "Порядок, Отображаемое имя";
            // ToTable copies the rows in the view's order into a new table, with all columns
            // including the sort key. A caller that ignores DefaultView still gets the rows
            // sorted.
            return table.DefaultView.ToTable();
        }
    }
}
