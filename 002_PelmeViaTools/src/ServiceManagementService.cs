/*
 * Starts, stops or restarts a Windows service and changes its start type. State changes go through
 * ServiceController and wait up to 20 seconds for the target status. The start type is changed by
 * running sc.exe config with its output captured. Every failure is raised as an exception with a
 * Russian message, and each call opens its own controller or process, so no state is shared
 * between calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Windows.Forms;

namespace PelmeVia.Tools
{
    internal static class ServiceManagementService
    {
        /// <summary>
        /// The action is matched case-insensitively against start, stop and restart; any other
        /// value throws ArgumentException. WaitForStatus throws a timeout exception if the status
        /// is not reached within 20 seconds.
        /// </summary>
        public static void ChangeState(string serviceName, string action)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentException("Не выбрана служба.");
            }

            using (ServiceController service = new ServiceController(serviceName))
            {
                // Status is cached by the controller, so it is refreshed here before any decision
                // is based on it.
                service.Refresh();
                if (string.Equals(action, "start", StringComparison.OrdinalIgnoreCase))
                {
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    }
                    return;
                }

                if (string.Equals(action, "stop", StringComparison.OrdinalIgnoreCase))
                {
                    // Stopping an already stopped service does nothing, and CanStop is checked
                    // only when a stop would actually be sent.
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        if (!service.CanStop)
                        {
                            throw new InvalidOperationException("Выбранная служба не разрешает остановку.");
                        }
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    }
                    return;
                }

                if (string.Equals(action, "restart", StringComparison.OrdinalIgnoreCase))
                {
                    // A stopped service is simply started; otherwise the stop must finish before
                    // Start, because Start on a service that is not yet stopped fails.
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        if (!service.CanStop)
                        {
                            throw new InvalidOperationException("Выбранная служба не разрешает перезапуск.");
                        }
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    }
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                    return;
                }

                throw new ArgumentException("Неизвестная операция управления службой.");
            }
        }

        public static void ChangeStartMode(string serviceName, string mode)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentException("Не выбрана служба.");
            }
            // Only these three names are accepted, in any letter case.
            if (!new[] { "Automatic", "Manual", "Disabled" }.Contains(mode, StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Некорректный тип запуска службы.");
            }

            // Maps the name to the value sc expects, for example "manual" becomes "demand" and
            // "Disabled" becomes "disabled".
            string scMode = string.Equals(mode, "Automatic", StringComparison.OrdinalIgnoreCase) ? "auto" : string.Equals(mode, "Manual", StringComparison.OrdinalIgnoreCase) ? "demand" : "disabled";
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // A 32-bit process on 64-bit Windows has System32 redirected, and Sysnative reaches
            // the real one; if that file is missing, sc.exe is looked up on the search path.
            string scPath = Path.Combine(windows, Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative\\sc.exe" : "System32\\sc.exe");
            if (!File.Exists(scPath))
            {
                scPath = "sc.exe";
            }
            using (Process process = new Process())
            {
                // Quotes are removed from the name so it stays within its quoted argument, and the
                // space after "start=" is kept because sc requires it.
                process.StartInfo = new ProcessStartInfo { FileName = scPath, Arguments = "config \"" + serviceName.Replace("\"", "") + "\" start= " + scMode, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WindowStyle = ProcessWindowStyle.Hidden };
                process.Start();
                // The process gets 12 seconds; any failure while killing it is ignored so the
                // timeout is still reported.
                if (!process.WaitForExit(12000))
                {
                    try { process.Kill(); } catch { }
                    throw new System.TimeoutException("Windows не ответила при изменении типа запуска службы.");
                }
                string output = process.StandardOutput.ReadToEnd() + " " + process.StandardError.ReadToEnd();
                // A nonzero exit code is reported with the combined, trimmed standard output and
                // error text.
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("Не удалось изменить тип запуска службы. Запустите SolneVel от имени администратора. " + output.Trim());
                }
            }
        }
    }
}
