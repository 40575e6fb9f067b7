/*
 * Builds the form's shared controls (a drawn trash icon, translated buttons and labels, read-only
 * output boxes and grids, titled panels) and runs the LAN scan. StartLanScan checks the CIDR text,
 * takes a new CancellationTokenSource into the shared lanScanCancellation field, binds a live list
 * to the device grid, and hands LanScannerService.ScanAsync three callbacks that post grid updates
 * through BeginInvoke. On success the grid is rebound to a sortable list of the final results;
 * after a cancel or an error the live list stays shown. MainFormClosed cancels a running scan
 * through the shared field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelmeVia.Tools
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Draws a 16x16 trash-can glyph with the navy pen: lid, handle, body, then two inner ribs
        /// at x=7 and x=9. The caller owns the returned Bitmap and must dispose it.
        /// </summary>
        private static Bitmap CreateTrashIcon()
        {
            Bitmap bitmap = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(Ui.Navy, 1.5f))
            {
                graphics.Clear(Color.Transparent);
                graphics.DrawLine(pen, 3, 4, 13, 4);
                graphics.DrawLine(pen, 6, 2, 10, 2);
                graphics.DrawRectangle(pen, 4, 5, 8, 9);
                graphics.DrawLine(pen, 7, 7, 7, 12);
                graphics.DrawLine(pen, 9, 7, 9, 12);
            }
            return bitmap;
        }
        /// <summary>
        /// The text is translated once, when this runs. The handler is added with +=, so
        /// configuring the same button twice attaches the action twice.
        /// </summary>
        private static void ConfigureButton(Button button, string text, EventHandler action)
        {
            button.AutoSize = true;
            button.Height = 27;
            button.Text = PelmeVia.Licensing.LanguageManager.T(text);
            button.UseVisualStyleBackColor = true;
            button.Click += action;
        }
        private static Label LabelFor(string text)
        {
            return new Label { AutoSize = true, Text = PelmeVia.Licensing.LanguageManager.T(text), Margin = new Padding(5, 6, 3, 0) };
        }
        /// <summary>
        /// Monospaced font with no word wrap keeps each output line on one row, so column-aligned
        /// text stays lined up; the Tag holds a marker string.
        /// </summary>
        private static RichTextBox OutputBox()
        {
            return new RichTextBox
            {
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Font = new Font("Consolas", 9.5f),
                DetectUrls = false,
                WordWrap = false,
                Tag = "PelmeViaSkipTranslation"
            };
        }
        /// <summary>
        /// Columns are generated from whatever DataSource is bound. Users can reorder columns but
        /// cannot edit, add or delete rows, and only one full row can be selected.
        /// </summary>
        private static DataGridView Grid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = true,
                AutoGenerateColumns = true,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
        }
        private static Control WithTitle(string title, Control body)
        {
            Panel panel = new Panel { Dock = DockStyle.Fill };
            Label label = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Padding = new Padding(6, 5, 0, 0),
                BackColor = Color.FromArgb(241, 244, 247),
                ForeColor = Ui.Navy,
                Font = new Font("Segoe UI Semibold", 9f),
                Text = title
            };
            // The body is added before the label because WinForms docks the last-added control
            // first. The Top label therefore takes its 26 pixels before the body fills the rest;
            // in the other order the label would overlap the body.
            panel.Controls.Add(body);
            panel.Controls.Add(label);
            body.Dock = DockStyle.Fill;
            return panel;
        }
        /// <summary>
        /// Fill mode shares the grid width by FillWeight, and no column drops below 70 pixels. Only
        /// visible columns get click-to-sort. RestoreGrid runs last, so whatever it applies is not
        /// overwritten by these defaults.
        /// </summary>
        private static void AutoColumns(DataGridView grid)
        {
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.MinimumWidth = 70;
                if (column.Visible)
                {
                    column.SortMode = DataGridViewColumnSortMode.Automatic;
                }
            }
            UiStateStore.RestoreGrid(grid);
        }
        private void Form_Load(object sender, EventArgs e)
        {
            RefreshSystem();
            RefreshLanRanges();
        }
        /// <summary>
        /// The source is only cancelled here; StartLanScan's finally block disposes it once the
        /// scan unwinds. LanguageChanged is reached through the class, so the handler is removed to
        /// stop it referring to the closed form.
        /// </summary>
        private void MainFormClosed(object sender, FormClosedEventArgs e)
        {
            if (this.lanScanCancellation != null)
            {
                this.lanScanCancellation.Cancel();
            }
            this.DisposeDomainSession();
            PelmeVia.Licensing.LanguageManager.LanguageChanged -= this.HandleLanguageChanged;
            this.toolTip.Dispose();
        }
        private async void LanScan()
        {
            // ConfigureAwait(true) resumes on the UI thread. StartLanScan catches its own
            // exceptions, so none escape this async void method.
            await this.StartLanScan().ConfigureAwait(true);
        }
        private async Task StartLanScan()
        {
            string range = this.lanRange.Text.Trim();
            CancellationTokenSource cancellation = new CancellationTokenSource();
            try
            {
                // The parse result is discarded; the call only rejects bad input. On failure the
                // new source is disposed because it was never shared, and the grid and buttons
                // stay as they were.
                LanScannerService.ParseCidr(range);
            }
            catch (Exception ex)
            {
                cancellation.Dispose();
                Ui.ShowError(this, ex);
                return;
            }

            // Release the previous scan's cancellation source before starting a new one.
            if (this.lanScanCancellation != null)
            {
                this.lanScanCancellation.Dispose();
            }
            this.lanScanCancellation = cancellation;
            this.lanScanButton.Enabled = false;
            this.lanStopButton.Enabled = true;

            // The live list is bound before scanning starts. Every change to it is posted to the
            // UI thread, so the grid only sees list changes on its own thread.
            BindingList<LanDeviceInfo> liveDevices = new BindingList<LanDeviceInfo>();
            this.lanDeviceGrid.DataSource = liveDevices;
            AutoColumns(this.lanDeviceGrid);
            if (this.lanDeviceGrid.Columns.Contains("HostName"))
            {
                // FillWeight defaults to 100. With three other columns at 100, HostName gets
                // 180/570 of the width and NameSource gets 90/570.
                this.lanDeviceGrid.Columns["HostName"].FillWeight = 180;
            }
            if (this.lanDeviceGrid.Columns.Contains("NameSource"))
            {
                this.lanDeviceGrid.Columns["NameSource"].FillWeight = 90;
            }
            this.lanScanStatus.Text = "Подготовка…";
            this.SetBusy("Сканирование локальной сети…", true);

            // Update the grid while the scanner is running; the scanner's
            // callbacks are marshalled to the UI thread with BeginInvoke.
            Action<int, int> progress = (int current, int total) =>
            {
                MethodInvoker invoke = delegate
                {
                    this.lanScanStatus.Text = "Проверено: " + current + " из " + total + "; найдено: " + liveDevices.Count;
                };
                // These checks stop BeginInvoke on a closed form. The catch covers a handle
                // destroyed between the check and the call, and the update is then lost.
                if (this.IsDisposed || !this.IsHandleCreated)
                {
                    return;
                }
                try
                {
                    this.BeginInvoke(invoke);
                }
                catch (InvalidOperationException)
                {
                }
            };
            Action<LanDeviceInfo> deviceFound = (LanDeviceInfo device) =>
            {
                MethodInvoker invoke = delegate
                {
                    // Adding on the UI thread raises ListChanged where the grid can handle it, so
                    // the new row shows at once.
                    liveDevices.Add(device);
                    this.lanScanStatus.Text = "Найдено устройств: " + liveDevices.Count + " — сканирование продолжается…";
                };
                if (this.IsDisposed || !this.IsHandleCreated)
                {
                    return;
                }
                try
                {
                    this.BeginInvoke(invoke);
                }
                catch (InvalidOperationException)
                {
                }
            };
            Action<LanDeviceInfo> deviceUpdated = (LanDeviceInfo device) =>
            {
                MethodInvoker invoke = delegate
                {
                    // BeginInvoke runs in queue order, so the Add posted for this device runs
                    // before this update. A device not in the list is ignored, and ResetItem
                    // repaints its row with the changed values.
                    int index = liveDevices.IndexOf(device);
                    if (index >= 0)
                    {
                        liveDevices.ResetItem(index);
                    }
                };
                if (this.IsDisposed || !this.IsHandleCreated)
                {
                    return;
                }
                try
                {
                    this.BeginInvoke(invoke);
                }
                catch (InvalidOperationException)
                {
                }
            };

            try
            {
                IList<LanDeviceInfo> results = await LanScannerService.ScanAsync(range, cancellation.Token, deviceFound, deviceUpdated, progress).ConfigureAwait(true);
                this.lanDeviceGrid.DataSource = new SortableBindingList<LanDeviceInfo>(results);
                AutoColumns(this.lanDeviceGrid);
                if (this.lanDeviceGrid.Columns.Contains("HostName"))
                {
                    this.lanDeviceGrid.Columns["HostName"].FillWeight = 180;
                }
                if (this.lanDeviceGrid.Columns.Contains("NameSource"))
                {
                    this.lanDeviceGrid.Columns["NameSource"].FillWeight = 90;
                }
                this.lanScanStatus.Text = "Найдено устройств: " + results.Count;
                this.status.Text = "Сканирование завершено: найдено " + results.Count;
            }
            catch (OperationCanceledException)
            {
                this.lanScanStatus.Text = "Сканирование остановлено; найдено: " + liveDevices.Count;
                this.status.Text = "Сканирование остановлено; найдено: " + liveDevices.Count;
            }
            catch (Exception ex)
            {
                this.lanScanStatus.Text = "Ошибка сканирования";
                Ui.ShowError(this, ex);
            }
            finally
            {
                // The field is cleared only while it still holds this scan's source, so a source
                // stored by a later call is left in place.
                if (object.ReferenceEquals(this.lanScanCancellation, cancellation))
                {
                    this.lanScanCancellation = null;
                }
                cancellation.Dispose();
                this.lanScanButton.Enabled = true;
                this.lanStopButton.Enabled = false;
                // The current status text is passed back in, so the final success or stop message
                // stays shown after the busy state ends; on error the earlier text is kept.
                this.SetBusy(this.status.Text, false);
            }
        }
        private async void RestartService()
        {
            // The restart goes through ServiceCommandAsync, which supplies the service name to the
            // lambda.
            await this.ServiceCommandAsync(name => ServiceManagementService.ChangeState(name, "restart"), false).ConfigureAwait(true);
        }
    }
}
