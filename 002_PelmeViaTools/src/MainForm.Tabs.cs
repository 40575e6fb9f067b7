/*
 * Builds the tab pages for Windows events, startup entries, local accounts and domain account
 * checks, and drives the network output and the system report display. Each Create…Tab method puts
 * shared form fields (grids, buttons, inputs) into a toolbar or layout panel above a filled
 * content control, and wires their handlers to the class's refresh and action methods.
 * RefreshSystem builds a report, SplitSystemReport divides it between a summary box and a
 * connectivity/network box, and ApplySystemReportFormatting then colours each box line by line.
 * Network output carries a handle from CommandOutput, so only the most recent action writes its
 * text. UpdateNetworkHostEditor switches between two host editors by UI language and carries typed
 * text across.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using PelmeVia.Licensing;

namespace PelmeVia.Tools
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds the event log tab: a toolbar with the log choice (System or Application, the
        /// first one preselected as a drop-down list so no other name can be typed), a load button
        /// and a note, above eventGrid.
        /// </summary>
        private TabPage CreateEventsTab()
        {
            TabPage tab = new TabPage("События Windows");
            FlowLayoutPanel bar = Bar();
            bar.Controls.Add(LabelFor("Журнал:"));
            eventLogName.DropDownStyle = ComboBoxStyle.DropDownList;
            eventLogName.Items.AddRange(new object[] { "System", "Application" });
            eventLogName.SelectedIndex = 0;
            eventLogName.Width = 150;
            bar.Controls.Add(eventLogName);
            bar.Controls.Add(Button("Загрузить последние 200", async (s, e) => await RefreshEventLogAsync()));
            Label note = LabelFor("Журнал Security не открывается автоматически: для него обычно нужны повышенные права.");
            note.ForeColor = Color.DimGray;
            bar.Controls.Add(note);
            // The filled grid is added before the top bar on purpose: WinForms docks controls in
            // reverse z-order, so the bar, added last, takes the top strip first and the grid
            // fills what is left. Swapping the two Add calls would let the grid sit under the bar.
            tab.Controls.Add(eventGrid);
            tab.Controls.Add(bar);
            eventGrid.Dock = DockStyle.Fill;
            return tab;
        }

        /// <summary>
        /// Builds the startup tab. Enable and Disable are form fields rather than local buttons so
        /// that UpdateStartupButtons can change their state whenever the grid selection changes.
        /// </summary>
        private TabPage CreateStartupTab()
        {
            TabPage tab = new TabPage("Автозагрузка Windows");
            FlowLayoutPanel bar = Bar();
            bar.Controls.Add(Button("Обновить", (s, e) => RefreshStartup()));
            ConfigureButton(startupEnableButton, "Включить", (s, e) => ChangeStartupState(true));
            ConfigureButton(startupDisableButton, "Отключить", (s, e) => ChangeStartupState(false));
            bar.Controls.Add(startupEnableButton);
            bar.Controls.Add(startupDisableButton);
            bar.Controls.Add(Button("Shell:Startup", (s, e) => OpenStartupFolder()));
            Label note = LabelFor("Управление обратимо: отключённые записи сохраняются в резерве SolneVel.");
            note.ForeColor = Color.DimGray;
            bar.Controls.Add(note);
            // Reacting to each selection change keeps the two buttons in line with the rows
            // currently selected.
            startupGrid.SelectionChanged += delegate { UpdateStartupButtons(); };
            // Row styling runs after every data rebind, because binding new data replaces the rows
            // and drops any earlier styling.
            startupGrid.DataBindingComplete += delegate { StyleStartupRows(); };
            tab.Controls.Add(startupGrid);
            tab.Controls.Add(bar);
            startupGrid.Dock = DockStyle.Fill;
            return tab;
        }

        /// <summary>
        /// Builds a view-only local accounts tab with users and groups side by side in a split
        /// container.
        /// </summary>
        private TabPage CreateLocalAccountsTab()
        {
            TabPage tab = new TabPage("Локальные пользователи");
            FlowLayoutPanel bar = Bar();
            bar.Controls.Add(Button("Обновить", async (s, e) => await RefreshLocalAsync()));
            Label readOnly = LabelFor("Только просмотр текущего компьютера. Изменение пользователей в preview отключено.");
            readOnly.ForeColor = Color.DarkRed;
            bar.Controls.Add(readOnly);
            // 610 is the starting splitter distance. AttachSplitter is called afterwards with the
            // key "LocalAccounts", which sets the splitter's stored-state name.
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 610 };
            UiStateStore.AttachSplitter(split, "LocalAccounts");
            split.Panel1.Controls.Add(WithTitle("Локальные пользователи", localUserGrid));
            split.Panel2.Controls.Add(WithTitle("Локальные группы", localGroupGrid));
            tab.Controls.Add(split);
            tab.Controls.Add(bar);
            return tab;
        }

        /// <summary>
        /// Builds the domain tab. The search table has six columns and four rows: row 0 holds the
        /// user query, domain/base DN, Check and Export; row 1 holds the controller field with
        /// Connect/Disconnect; rows 2 and 3 hold the hint and the connection status, each spanning
        /// all six columns. The percent columns (45 and 35) share the width left over by the
        /// auto-sized label and button columns.
        /// </summary>
        private TabPage CreateDomainTab()
        {
            TabPage tab = new TabPage("Проверка доменной учётной записи");
            TableLayoutPanel search = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 142,
                Padding = new Padding(8),
                ColumnCount = 6,
                RowCount = 4
            };
            search.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            search.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            search.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            search.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            search.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            search.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            search.Controls.Add(LabelFor("Пользователь:"), 0, 0);
            domainQuery.Dock = DockStyle.Fill;
            search.Controls.Add(domainQuery, 1, 0);
            search.Controls.Add(LabelFor("Домен / Base DN:"), 2, 0);
            domainName.Dock = DockStyle.Fill;
            search.Controls.Add(domainName, 3, 0);
            search.Controls.Add(Button("Проверить", async (s, e) => await SearchDomainAccount()), 4, 0);
            search.Controls.Add(Button("Экспорт карточки", (s, e) => ExportDomainAccount()), 5, 0);
            search.Controls.Add(LabelFor("Контроллер домена:"), 0, 1);
            domainController.Dock = DockStyle.Fill;
            // Spanning three columns lets the controller field cover columns 1–3, so Connect and
            // Disconnect line up under Check and Export in columns 4 and 5.
            search.SetColumnSpan(domainController, 3);
            search.Controls.Add(domainController, 1, 1);
            ConfigureButton(domainConnectButton, "Подключиться", async (s, e) => await ConnectDomainAsync());
            search.Controls.Add(domainConnectButton, 4, 1);
            ConfigureButton(domainDisconnectButton, "Отключиться", (s, e) => DisconnectDomain());
            // Disconnect starts disabled, which matches the default status text saying the current
            // Windows account is used.
            domainDisconnectButton.Enabled = false;
            search.Controls.Add(domainDisconnectButton, 5, 1);
            Label connectionNote = new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Text = "Вне домена: укажите контроллер (например dc01.example.local или 192.168.1.10), подключитесь и затем ищите любого пользователя.",
                Margin = new Padding(3, 5, 3, 0)
            };
            search.SetColumnSpan(connectionNote, 6);
            search.Controls.Add(connectionNote, 0, 2);
            domainConnectionStatus.AutoSize = true;
            domainConnectionStatus.ForeColor = Color.DimGray;
            domainConnectionStatus.Text = "Подключение: текущая учётная запись Windows";
            domainConnectionStatus.Margin = new Padding(3, 3, 3, 0);
            search.SetColumnSpan(domainConnectionStatus, 6);
            search.Controls.Add(domainConnectionStatus, 0, 3);
            // Enter in the user field starts the same search as the Check button. SuppressKeyPress
            // stops the key from reaching the text box as well.
            domainQuery.KeyDown += async (sender, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SearchDomainAccount(); } };
            Panel adminPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 3, 8, 3)
            };
            FlowLayoutPanel inventoryBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 38,
                WrapContents = true,
                AutoScroll = true
            };
            FlowLayoutPanel actionsBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 2, 0, 0),
                WrapContents = true,
                AutoScroll = true
            };
            // Minimum and Maximum are set before Value. Assigning a Value outside the current
            // range throws, so with this order 90 always fits the 1–3650 range.
            domainInactiveDays.Minimum = 1;
            domainInactiveDays.Maximum = 3650;
            domainInactiveDays.Value = 90;
            domainInactiveDays.Width = 62;
            domainAdminMode.AutoSize = true;
            domainAdminMode.Text = LanguageManager.T("Административный режим"); 
            domainAdminMode.Margin = new Padding(3, 6, 8, 0);
            // Each toggle of the admin check box goes through ChangeDomainAdminMode, so the mode
            // change and any button state updates happen in one place.
            domainAdminMode.CheckedChanged += (s, e) => ChangeDomainAdminMode();
            inventoryBar.Controls.Add(domainAdminMode);
            // All five admin buttons pass their own DomainAdminAction to one shared executor,
            // which keeps their handling in one method.
            ConfigureButton(domainUnlockButton, "Разблокировать", async (s, e) => await ExecuteDomainAdminAction(DomainAdminAction.Unlock));
            ConfigureButton(domainEnableButton, "Включить", async (s, e) => await ExecuteDomainAdminAction(DomainAdminAction.Enable));
            ConfigureButton(domainDisableButton, "Отключить", async (s, e) => await ExecuteDomainAdminAction(DomainAdminAction.Disable));
            ConfigureButton(domainRequirePasswordChangeButton, "Смена пароля при входе", async (s, e) => await ExecuteDomainAdminAction(DomainAdminAction.RequirePasswordChange));
            ConfigureButton(domainResetPasswordButton, "Сбросить пароль", async (s, e) => await ExecuteDomainAdminAction(DomainAdminAction.ResetPassword));
            inventoryBar.Controls.Add(domainUnlockButton);
            inventoryBar.Controls.Add(domainEnableButton);
            inventoryBar.Controls.Add(domainDisableButton);
            inventoryBar.Controls.Add(domainRequirePasswordChangeButton);
            inventoryBar.Controls.Add(domainResetPasswordButton);
            // Passing null asks for all users, while the other buttons pass a specific
            // DomainIssueFilter.
            actionsBar.Controls.Add(Button("Все пользователи", async (s, e) => await SearchDomainAccounts(null)));
            actionsBar.Controls.Add(Button("Заблокированные", async (s, e) => await SearchDomainAccounts(DomainIssueFilter.Locked)));
            actionsBar.Controls.Add(Button("Отключённые", async (s, e) => await SearchDomainAccounts(DomainIssueFilter.Disabled)));
            actionsBar.Controls.Add(Button("Истёк срок учётной записи", async (s, e) => await SearchDomainAccounts(DomainIssueFilter.AccountExpired)));
            actionsBar.Controls.Add(Button("Истёк пароль", async (s, e) => await SearchDomainAccounts(DomainIssueFilter.PasswordExpired)));
            actionsBar.Controls.Add(Button("Неактивные", async (s, e) => await SearchDomainAccounts(DomainIssueFilter.Inactive)));
            // The day count sits right next to the Inactive button it belongs with.
            actionsBar.Controls.Add(LabelFor("дней:"));
            actionsBar.Controls.Add(domainInactiveDays);
            actionsBar.Controls.Add(Button("Пароль не истекает", async (s, e) => await SearchDomainAccounts(DomainIssueFilter.PasswordNeverExpires)));
            actionsBar.Controls.Add(Button("Причины блокировки", async (s, e) => await SearchDomainLockoutEvents()));
            // actionsBar (Fill) is added before inventoryBar (Top) for the same reverse docking
            // order, so the admin buttons stay on top and the filter buttons take the rest.
            adminPanel.Controls.Add(actionsBar);
            adminPanel.Controls.Add(inventoryBar);
            // Sets the admin buttons' first state before any grid selection or result tab change
            // has raised its own update.
            UpdateDomainAdminButtons();
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 550 };
            // Once the pane is at least 800 px wide, give the overview 55%
            // of it, a single time.
            bool domainSplitInitialized = false;
            split.SizeChanged += delegate
            {
                // The flag is captured by this handler only, so each call to CreateDomainTab gets
                // its own one-time resize. Widths below 800 leave the starting 550 unchanged.
                if (!domainSplitInitialized && split.ClientSize.Width >= 800)
                {
                    // Example: a client width of 1000 gives a splitter distance of (int)(1000 *
                    // 0.55) = 550, and 1200 gives 660.
                    split.SplitterDistance = (int)(split.ClientSize.Width * 0.55);
                    domainSplitInitialized = true;
                }
            };
            // The splitter is attached under the key "DomainAccounts" after the resize handler has
            // been hooked.
            UiStateStore.AttachSplitter(split, "DomainAccounts");
            split.Panel1.Controls.Add(WithTitle("Карточка состояния", domainOverview));
            domainResultTabs.Dock = DockStyle.Fill;
            TabPage groupsTab = new TabPage("Группы и источники прав");
            domainGroupGrid.Dock = DockStyle.Fill;
            groupsTab.Controls.Add(domainGroupGrid);
            TabPage issuesTab = new TabPage("Проблемные учётные записи");
            domainIssueGrid.Dock = DockStyle.Fill;
            issuesTab.Controls.Add(domainIssueGrid);
            TabPage lockoutTab = new TabPage("События блокировки");
            domainLockoutGrid.Dock = DockStyle.Fill;
            lockoutTab.Controls.Add(domainLockoutGrid);
            domainResultTabs.TabPages.Add(groupsTab);
            domainResultTabs.TabPages.Add(issuesTab);
            domainResultTabs.TabPages.Add(lockoutTab);
            split.Panel2.Controls.Add(domainResultTabs);
            // The admin buttons are re-evaluated both when the issue selection changes and when
            // another result tab is chosen, since both events change what the buttons could act
            // on.
            domainIssueGrid.SelectionChanged += delegate { UpdateDomainAdminButtons(); };
            domainResultTabs.SelectedIndexChanged += delegate { UpdateDomainAdminButtons(); };
            // RowIndex is -1 for the column header, so only data rows start a search. The logon
            // name is read by either of two header texts through GetLocalizedValue, so
            // double-click works under both UI languages.
            domainIssueGrid.CellDoubleClick += async (sender, e) => { if (e.RowIndex >= 0) await RunDomainUserSearchAsync(GetLocalizedValue(domainIssueGrid.Rows[e.RowIndex], "Логин", "Logon name")); };
            // The 270-pixel panel stacks the 142-pixel search table on top and lets adminPanel
            // fill the rest. adminPanel is added first so that search docks first.
            Panel actionsPanel = new Panel { Dock = DockStyle.Top, Height = 270 };
            search.Dock = DockStyle.Top;
            actionsPanel.Controls.Add(adminPanel);
            actionsPanel.Controls.Add(search);
            // The split is added before actionsPanel so the top panel is docked first and the
            // split fills the space below it.
            tab.Controls.Add(split);
            tab.Controls.Add(actionsPanel);
            return tab;
        }

        /// <summary>
        /// Takes the output handle for a new network action; an older action still running loses
        /// its right to write the final output.
        /// </summary>
        private long BeginNetworkDiagnosticAction()
        {
            return CommandOutput.Begin();
        }

        private void ShowNetwork(string text, long handle)
        {
            // Text from a handle that is no longer current, or text arriving after the form is
            // disposed, is dropped. A null text is shown as empty.
            if (!CommandOutput.IsCurrent(handle) || IsDisposed) return;
            networkOutput.Text = text ?? "";
        }

        /// <summary>
        /// Works on the box directly, so it must run on the box's UI thread. The timestamp uses
        /// local time as HH:mm:ss, and ScrollToCaret keeps the newest line visible.
        /// </summary>
        private static void AppendTimestampedLine(RichTextBox box, string line)
        {
            if (box.IsDisposed) return;
            box.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line + Environment.NewLine);
            box.ScrollToCaret();
        }

        /// <summary>
        /// Appends on the box's own thread and completes once the line is in, so a caller on any
        /// thread can await it.
        /// </summary>
        private static Task AppendTimestampedLineAsync(RichTextBox box, string line)
        {
            // When already on the UI thread, the line is appended at once and an already completed
            // task is returned.
            if (!box.InvokeRequired)
            {
                AppendTimestampedLine(box, line);
                return Task.FromResult(true);
            }
            // FromAsync turns the BeginInvoke/EndInvoke pair into a task. EndInvoke passes any
            // exception thrown during the append on to the awaiting caller.
            return Task.Factory.FromAsync(box.BeginInvoke(new Action<RichTextBox, string>(AppendTimestampedLine), box, line), result => box.EndInvoke(result));
        }

        private void UpdateNetworkHostEditor()
        {
            // Only the language code "ru", in any letter case, selects the combo box editor.
            bool russian = string.Equals(LanguageManager.CurrentCode, "ru", StringComparison.OrdinalIgnoreCase);
            string value = null;
            // Russian uses the combo box, other languages the text box.
            // Carry the typed text over when the language switches.
            if (networkHostEditorInitialized && russian && !networkHostEditorUsesRussian)
                value = networkHostManual.Text;
            else if (networkHostEditorInitialized && !russian && networkHostEditorUsesRussian)
                value = networkHost.Text;

            networkHost.Visible = russian;
            networkHostManual.Visible = !russian;
            if (value != null)
            {
                if (russian) networkHost.Text = value;
                else networkHostManual.Text = value;
            }

            // Both flags are written only after the swap, so on the very first call nothing is
            // carried over and the later calls compare with the previous language.
            networkHostEditorInitialized = true;
            networkHostEditorUsesRussian = russian;
            // Bringing the visible editor to the front keeps it above the hidden one in z-order.
            if (russian) networkHost.BringToFront();
            else networkHostManual.BringToFront();
        }

        /// <summary>
        /// Runs synchronously on the UI thread. The finally block clears the busy state even when
        /// building or formatting the report throws, and the error is shown to the user.
        /// </summary>
        private void RefreshSystem()
        {
            SetBusy("Сбор сведений о системе…", true);
            try
            {
                // The full report is kept in currentSystemReport, while the two boxes only show
                // its split parts.
                currentSystemReport = SystemDiagnostics.BuildReport();
                string summary;
                string network;
                SplitSystemReport(currentSystemReport, out summary, out network);
                systemOutput.Text = summary;
                systemNetworkOutput.Text = network;
                ApplySystemReportFormatting();
            }
            catch (Exception ex) { Ui.ShowError(this, ex); }
            finally { SetBusy("Готово", false); }
        }

        private void ApplySystemReportFormatting()
        {
            ApplySystemReportFormatting(systemOutput);
            ApplySystemReportFormatting(systemNetworkOutput);
        }

        /// <summary>
        /// Sends each line to one of two outputs. target 0 is the summary, 1 the connectivity block
        /// and 2 the network section. The connectivity block ends at its first blank line, which is
        /// dropped, while the network section runs to the end. Example: "Имя ПК: A", "Доступность
        /// интернета:", "  [OK] x", "", "Диск C" gives a summary of the first and last lines and a
        /// network part of the header and the [OK] line.
        /// </summary>
        private static void SplitSystemReport(string report, out string summary, out string network)
        {
            StringBuilder summaryText = new StringBuilder();
            StringBuilder networkText = new StringBuilder();
            string networkHeader = LanguageManager.T("Сетевые интерфейсы:");
            int target = 0;
            using (StringReader reader = new StringReader(report ?? ""))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The connectivity header is compared as a literal string, whereas the network
                    // header is passed through LanguageManager.T first.
                    if (string.Equals(line, "Доступность интернета:", StringComparison.Ordinal)) target = 1;
                    else if (string.Equals(line, networkHeader, StringComparison.Ordinal)) target = 2;
                    else if (target == 1 && line.Length == 0) { target = 0; continue; }
                    if (target == 0) summaryText.AppendLine(line);
                    else networkText.AppendLine(line);
                }
            }
            // Trailing blank lines are trimmed and exactly one newline is added, so an empty or
            // null report gives each box a single newline.
            summary = summaryText.ToString().TrimEnd() + Environment.NewLine;
            network = networkText.ToString().TrimEnd() + Environment.NewLine;
        }

        /// <summary>
        /// Resets the whole box to its base colours and font, then walks the text one line at a
        /// time and applies styles by line type. The user's selection is saved and restored around
        /// the pass.
        /// </summary>
        private static void ApplySystemReportFormatting(RichTextBox output)
        {
            int selectionStart = output.SelectionStart;
            int selectionLength = output.SelectionLength;
            output.SuspendLayout();
            try
            {
                output.SelectAll();
                output.SelectionColor = output.ForeColor;
                output.SelectionBackColor = output.BackColor;
                output.SelectionFont = output.Font;

                string text = output.Text;
                int index = 0;
                bool currentInterfaceIsDown = false;
                bool inNetworkSection = false;
                string summaryHeader = LanguageManager.T("Имя ПК:");
                string domainHeader = LanguageManager.T("Домен:");
                string userHeader = LanguageManager.T("Пользователь:");
                string networkHeader = LanguageManager.T("Сетевые интерфейсы:");
                string connectivityHeader = "Доступность интернета:";
                string lowDiskWarning = LanguageManager.T("ВНИМАНИЕ: свободно менее 10%");
                string downText = LanguageManager.T("Down");
                // One bold font is shared by all header lines. It is not disposed after the pass: a box
                // that keeps the Font object to draw its text would fail on a disposed one.
                Font headerFont = new Font(output.Font, FontStyle.Bold);
                while (index < text.Length)
                {
                    int nextLine = text.IndexOf('\n', index);
                    int lineEnd = nextLine < 0 ? text.Length : nextLine;
                    int length = lineEnd - index;
                    // Trimming a trailing \r keeps the selected span to the visible characters of
                    // the line when the text holds \r\n.
                    if (length > 0 && text[index + length - 1] == '\r') length--;
                    string line = text.Substring(index, length);
                    bool isSummaryHeader = line.StartsWith(summaryHeader, StringComparison.Ordinal) ||
                        line.StartsWith(domainHeader, StringComparison.Ordinal) ||
                        line.StartsWith(userHeader, StringComparison.Ordinal);
                    bool isSectionHeader = string.Equals(line, networkHeader, StringComparison.Ordinal);
                    bool isResultHeader = string.Equals(line, connectivityHeader, StringComparison.Ordinal) ||
                        line.StartsWith("Интернет:", StringComparison.Ordinal) ||
                        line.TrimStart().StartsWith("[OK]", StringComparison.Ordinal) ||
                        line.TrimStart().StartsWith("[НЕТ]", StringComparison.Ordinal);
                    bool isPingOk = line.IndexOf("[OK]", StringComparison.Ordinal) >= 0;
                    bool isPingNo = line.IndexOf("[НЕТ]", StringComparison.Ordinal) >= 0;
                    bool isLowDiskSpace = line.IndexOf(lowDiskWarning, StringComparison.Ordinal) >= 0;
                    // An interface header is a line inside the network section indented by exactly
                    // two spaces. Lines with four spaces are its detail lines.
                    bool isInterfaceHeader = inNetworkSection && line.StartsWith("  ", StringComparison.Ordinal) && !line.StartsWith("    ", StringComparison.Ordinal);
                    if (isSectionHeader)
                    {
                        inNetworkSection = true;
                        currentInterfaceIsDown = false;
                    }
                    else if (isInterfaceHeader)
                    {
                        // The Down check looks for both the localized and the English word,
                        // ignoring case. The result holds for every following line until the next
                        // interface header or section header.
                        currentInterfaceIsDown = line.IndexOf(downText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            line.IndexOf("Down", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                    bool isIpValue = inNetworkSection && !currentInterfaceIsDown &&
                        line.TrimStart().StartsWith("IP:", StringComparison.Ordinal);

                    // Styles are applied in order and later ones override earlier ones on the same
                    // line: summary header or network colouring first, then IP highlighting, then
                    // either the low-disk warning or the result styling.
                    if (length > 0 && isSummaryHeader)
                    {
                        output.Select(index, length);
                        output.SelectionColor = Ui.Navy;
                        output.SelectionBackColor = Ui.ReportHighlight;
                        output.SelectionFont = headerFont;
                    }
                    else if (length > 0 && inNetworkSection && !currentInterfaceIsDown)
                    {
                        output.Select(index, length);
                        output.SelectionColor = Ui.NetworkText;
                        // Within the network section only the section header and the interface
                        // header lines are bold. Detail lines just take the network colour.
                        if (isSectionHeader || (line.StartsWith("  ", StringComparison.Ordinal) && !line.StartsWith("    ", StringComparison.Ordinal)))
                            output.SelectionFont = headerFont;
                    }
                    else if (length > 0 && inNetworkSection && currentInterfaceIsDown)
                    {
                        // Lines under a down interface are set back to plain text, so they stand
                        // apart from active ones.
                        output.Select(index, length);
                        output.SelectionColor = SystemColors.WindowText;
                        output.SelectionBackColor = output.BackColor;
                        output.SelectionFont = output.Font;
                    }
                    if (length > 0 && isIpValue)
                    {
                        output.Select(index, length);
                        output.SelectionColor = Ui.IpAddressText;
                        output.SelectionFont = headerFont;
                    }
                    if (length > 0 && isLowDiskSpace)
                    {
                        output.Select(index, length);
                        output.SelectionColor = Ui.WarningText;
                        output.SelectionBackColor = Ui.WarningBackground;
                        output.SelectionFont = headerFont;
                    }
                    else if (length > 0 && isResultHeader)
                    {
                        output.Select(index, length);
                        // [OK] lines get success colours and [НЕТ] lines warning colours. Other
                        // result headings, such as the connectivity header or a line starting with
                        // "Интернет:", are shown in navy.
                        if (isPingOk) { output.SelectionColor = Ui.SuccessText; output.SelectionBackColor = Ui.SuccessBackground; }
                        else if (isPingNo) { output.SelectionColor = Ui.WarningText; output.SelectionBackColor = Ui.WarningBackground; }
                        else output.SelectionColor = Ui.Navy;
                        output.SelectionFont = headerFont;
                    }

                    // A last line with no trailing newline ends the loop here, without moving
                    // index past the end of the text.
                    if (nextLine < 0) break;
                    index = nextLine + 1;
                }
            }
            finally
            {
                // The saved selection is clamped to the current text length so Select never
                // receives a range past the end of the text.
                int safeStart = Math.Min(selectionStart, output.TextLength);
                int safeLength = Math.Min(selectionLength, output.TextLength - safeStart);
                output.Select(safeStart, safeLength);
                output.ResumeLayout();
            }
        }
    }
}
