/*
 * Keeps the endpoint UI alive in the system tray, with a context menu showing whether the Windows
 * service is running and when the agent log last recorded a heartbeat or an error. A 15-second
 * WinForms timer and the Refresh menu item both call RefreshStatus, which queries the service
 * controller and scans the tail of the log file. A user close of the main form only hides it. Only
 * ExitEndpoint sets allowClose, which lets the close go through and the FormClosed handler end the
 * message loop. ExitThreadCore stops the timer and disposes the icon on each exit path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

namespace PelmeVia.Tools
{
    internal sealed class EndpointApplicationContext : ApplicationContext
    {
        /// <summary>
        /// If no service with this name exists, the status query throws and the menu reports the
        /// service as not installed.
        /// </summary>
        private const string ServiceName = "PelmeViaLSToolsService";

        private readonly MainForm form;
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly ToolStripMenuItem serviceStatus = new ToolStripMenuItem();
        private readonly ToolStripMenuItem hubStatus = new ToolStripMenuItem();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Decides whether FormClosing cancels and hides, and whether FormClosed ends the
        /// application.
        /// </summary>
        private bool allowClose;
        /// <summary>
        /// Limits the "still running in tray" balloon to the first hide of each run.
        /// </summary>
        private bool balloonShown;

        public EndpointApplicationContext(MainForm form, bool startInTray)
        {
            this.form = form;
            var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // ExtractAssociatedIcon can return null, in which case the generic application icon is
            // used.
            tray.Icon = icon ?? SystemIcons.Application;
            tray.Visible = true;
            tray.ContextMenuStrip = BuildMenu();
            tray.DoubleClick += delegate { ShowEndpoint(); };
            form.FormClosing += FormClosing;
            form.FormClosed += delegate { if (allowClose) ExitThread(); };
            timer.Interval = 15000;
            timer.Tick += delegate { RefreshStatus(); };
            timer.Start();
            // Fills the menu text immediately instead of waiting 15 seconds for the first tick;
            // with startInTray the form stays hidden until the user opens it.
            RefreshStatus();
            if (!startInTray) form.Show();
        }

        private ContextMenuStrip BuildMenu()
        {
            var menu = new ContextMenuStrip();
            // The two status items are disabled so they act as read-only labels that RefreshStatus
            // rewrites.
            serviceStatus.Enabled = false;
            serviceStatus.Font = new Font(serviceStatus.Font, FontStyle.Bold);
            hubStatus.Enabled = false;
            menu.Items.Add(serviceStatus);
            menu.Items.Add(hubStatus);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(T("Открыть LSTools Endpoint", "Open LSTools Endpoint", "Abrir LSTools Endpoint"), null, delegate { ShowEndpoint(); });
            menu.Items.Add(T("Обновить состояние", "Refresh status", "Actualizar estado"), null, delegate { RefreshStatus(); });
            menu.Items.Add(T("Открыть журнал связи", "Open connection log", "Abrir registro de conexión"), null, delegate { OpenLog(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(T("Закрыть значок", "Exit tray", "Cerrar icono"), null, delegate { ExitEndpoint(); });
            return menu;
        }

        private void RefreshStatus()
        {
            string serviceText;
            bool running = false;
            try
            {
                // Any exception from creating or querying the controller is caught below and
                // reported as not installed.
                using (var service = new ServiceController(ServiceName))
                {
                    service.Refresh();
                    running = service.Status == ServiceControllerStatus.Running;
                    serviceText = running
                        ? T("Служба: запущена", "Service: running", "Servicio: iniciado")
                        : T("Служба: ", "Service: ", "Servicio: ") + LocalizedStatus(service.Status);
                }
            }
            catch { serviceText = T("Служба: не установлена", "Service: not installed", "Servicio: no instalado"); }

            DateTime success, error;
            ReadConnectionTimes(out success, out error);
            string hubText;
            // Equal timestamps favour success; e.g. heartbeat 10:00:05 and error 10:00:01 show
            // "connected 10:00:05", but an error at 10:00:09 shows the error instead. With neither
            // found, the text depends on whether the service runs.
            if (success != DateTime.MinValue && success >= error)
                hubText = T("LSHub: связь подтверждена ", "LSHub: connected ", "LSHub: conectado ") + success.ToLocalTime().ToString("dd.MM HH:mm:ss");
            else if (error != DateTime.MinValue)
                hubText = T("LSHub: ошибка связи ", "LSHub: connection error ", "LSHub: error de conexión ") + error.ToLocalTime().ToString("dd.MM HH:mm:ss");
            else
                hubText = running
                    ? T("LSHub: ожидается первая связь", "LSHub: waiting for first connection", "LSHub: esperando la primera conexión")
                    : T("LSHub: нет данных", "LSHub: no data", "LSHub: sin datos");

            serviceStatus.Text = serviceText;
            hubStatus.Text = hubText;
            // The tooltip is cut to 63 characters to stay within the NotifyIcon text limit.
            tray.Text = Truncate("LSTools Endpoint — " + (running
                ? T("служба работает", "service running", "servicio iniciado")
                : T("требуется проверка", "check required", "requiere revisión")), 63);
        }

        private static string LocalizedStatus(ServiceControllerStatus value)
        {
            if (value == ServiceControllerStatus.Stopped) return T("остановлена", "stopped", "detenido");
            if (value == ServiceControllerStatus.StartPending) return T("запускается", "starting", "iniciando");
            if (value == ServiceControllerStatus.StopPending) return T("останавливается", "stopping", "deteniendo");
            if (value == ServiceControllerStatus.Paused) return T("приостановлена", "paused", "pausado");
            // Running is handled by the caller; other states such as ContinuePending fall back to
            // the untranslated enum name.
            return value.ToString();
        }

        private static void ReadConnectionTimes(out DateTime success, out DateTime error)
        {
            // MinValue means "not seen"; a missing file or a read failure leaves whatever values
            // were reached.
            success = DateTime.MinValue; error = DateTime.MinValue;
            string path = LogPath();
            if (!File.Exists(path)) return;
            try
            {
                string text;
                // These share flags let the log be read while another process keeps it open for
                // writing or deletes it.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Reads at most the last 262144 bytes; e.g. a 1,000,000-byte log is read from
                    // offset 737856.
                    long start = Math.Max(0L, stream.Length - 262144L);
                    stream.Position = start;
                    using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 4096, false))
                    {
                        // After a mid-file seek the first line may be partial, so it is discarded.
                        if (start > 0L) reader.ReadLine();
                        text = reader.ReadToEnd();
                    }
                }
                // Lines are scanned oldest to newest, so each variable ends with the last matching
                // timestamp; one line can set both.
                foreach (string line in text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    DateTime parsed = ParseTimestamp(line);
                    if (parsed == DateTime.MinValue) continue;
                    if (line.IndexOf(" INFO Heartbeat", StringComparison.OrdinalIgnoreCase) >= 0) success = parsed;
                    if (line.IndexOf(" ERROR ", StringComparison.OrdinalIgnoreCase) >= 0) error = parsed;
                }
            }
            catch { }
        }

        private static DateTime ParseTimestamp(String line)
        {
            // The timestamp is the text before the first space; a line with no space or a leading
            // space yields MinValue and is skipped.
            int index = line.IndexOf(' ');
            if (index <= 0) return DateTime.MinValue;
            DateTime parsed;
            // Parsed with the current culture; times without an offset are taken as UTC and
            // returned as UTC, which RefreshStatus converts to local time.
            if (!DateTime.TryParse(line.Substring(0, index), null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed)) return DateTime.MinValue;
            return parsed;
        }

        private void FormClosing(object sender, FormClosingEventArgs e)
        {
            // Windows shutdown and Task Manager closes pass through; every other close is
            // cancelled and turned into a hide.
            if (allowClose || e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing) return;
            e.Cancel = true;
            form.Hide();
            if (!balloonShown)
            {
                balloonShown = true;
                tray.ShowBalloonTip(2500, "LSTools Endpoint", T("Программа продолжает работать в системном трее.", "The application continues running in the system tray.", "La aplicación continúa en la bandeja del sistema."), ToolTipIcon.Info);
            }
        }

        private void ShowEndpoint()
        {
            if (!form.Visible) form.Show();
            // Restores a minimized window before activating so it actually appears.
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            form.Activate();
            form.BringToFront();
        }

        private void OpenLog()
        {
            string path = LogPath();
            // Explorer's /select highlights the log file when it exists; otherwise its folder is
            // opened.
            string arg = File.Exists(path) ? "/select,\"" + path + "\"" : "\"" + Path.GetDirectoryName(path) + "\"";
            try { Process.Start(new ProcessStartInfo("explorer.exe", arg) { UseShellExecute = true }); }
            catch (Exception ex) { Ui.ShowError(form, ex); }
        }

        private void ExitEndpoint()
        {
            // allowClose must be set before form.Close, or FormClosing would cancel the close and
            // hide the form again.
            allowClose = true;
            timer.Stop();
            tray.Visible = false;
            form.Close();
            ExitThread();
        }

        protected override void ExitThreadCore()
        {
            // Runs on every exit of the context, so the timer and tray icon are disposed even when
            // the exit comes from the FormClosed handler.
            timer.Stop(); timer.Dispose();
            tray.Visible = false; tray.Dispose();
            base.ExitThreadCore();
        }

        private static String LogPath()
        {
            // One fixed path under the common application data folder, read by ReadConnectionTimes
            // and opened by OpenLog.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelmeVia", "LSAgent", "logs", "agent.log");
        }

        private static string Truncate(string value, int length)
        {
            return value.Length <= length ? value : value.Substring(0, length);
        }

        private static string T(string russian, string english, string spanish)
        {
            // Any code other than "en" or "es", including null, gets the Russian text.
            switch (PelmeVia.Licensing.LanguageManager.CurrentCode)
            {
                case "en": return english;
                case "es": return spanish;
                default: return russian;
            }
        }
    }
}
