/*
 * Backs the form's tabs for processes and services, Windows startup entries, a domain account
 * check with an optional admin mode, and a few elevated system tools, and supplies small helpers
 * that build toolbars and buttons. Each refresh method wraps its work in SetBusy(…, true) and a
 * finally block that calls SetBusy(…, false). It binds the data, then calls the styling and
 * button-update methods, which read the bound rows back. Selection helpers feed the Update*Buttons
 * methods. Domain state lives in the shared domainSession and currentDomainAccount fields, which
 * DisconnectDomain clears. Failures are reported through Ui.ShowError instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace PelmeVia.Tools {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Binds both grids, then formats and hides columns by name only when they exist, then
        /// styles rows and updates buttons. Styling must come after binding, because the rows exist
        /// only once DataSource is set. Any exception is shown in a dialog, and the finally block
        /// clears the busy cursor and status whether or not loading worked.
        /// </summary>
        private void RefreshProcessesAndServices() {
            SetBusy("Чтение процессов и служб…", true);
            try {
                processGrid.DataSource = SystemDiagnostics.GetProcesses();
                serviceGrid.DataSource = SystemDiagnostics.GetServices();
                AutoColumns(processGrid);
                AutoColumns(serviceGrid);
                // The N1 format shows one decimal place: a value of 12.345 is displayed as 12.3.
                // If the column is absent, the format step is skipped and nothing fails.
                if (processGrid.Columns.Contains("ЦП %")) {
                    processGrid.Columns["ЦП %"].DefaultCellStyle.Format = "N1";
                }
                if (processGrid.Columns.Contains("Память МБ")) {
                    processGrid.Columns["Память МБ"].DefaultCellStyle.Format = "N1";
                }
                // The column stays bound, so its values remain on each row, but the user does not
                // see it.
                if (serviceGrid.Columns.Contains("Порядок")) {
                    serviceGrid.Columns["Порядок"].Visible = false;
                }
                // The styling methods index cells by column name, so they depend on the binding
                // above. If StyleServiceRows throws, the catch below reports it and the button
                // update is skipped.
                StyleProcessRows();
                StyleServiceRows();
                UpdateServiceButtons();
            } catch (Exception ex) {
                Ui.ShowError(this, ex);
            } finally {
                SetBusy("Готово", false);
            }
        }

        /// <summary>
        /// Each row's back and fore colours are reset first, so a rebind or re-sort does not keep
        /// colours from an earlier pass. The counter limits the pale highlight, while the strong
        /// highlight has no limit.
        /// </summary>
        private void StyleProcessRows() {
            int highlighted = 0;
            foreach (DataGridViewRow row in processGrid.Rows) {
                row.DefaultCellStyle.BackColor = Color.White;
                row.DefaultCellStyle.ForeColor = processGrid.ForeColor;
                double cpu = 0.0;
                // A missing column or a null or non-numeric value leaves cpu at 0. Such a row is
                // treated as idle instead of stopping the styling.
                try {
                    cpu = Convert.ToDouble(row.Cells["ЦП %"].Value);
                } catch {
                }
                // Rows at or above 15% CPU always get the strong highlight, wherever they sit. The
                // pale highlight is tied to row.Index, the display position, so it follows the
                // current sort order. In effect each of the first five rows gets one of the two
                // highlights. Example: rows 0 and 1 at 20% leave highlighted at 2, rows 2 to 4 turn
                // pale, and highlighted reaches 5.
                if (cpu >= 15.0) {
                    row.DefaultCellStyle.BackColor = Ui.WarningBackground;
                    row.DefaultCellStyle.ForeColor = Ui.WarningText;
                    // Bold marks heavy CPU use in addition to the warning colours.
                    row.DefaultCellStyle.Font = new Font(processGrid.Font, FontStyle.Bold);
                    highlighted++;
                } else if (highlighted < 5 && row.Index < 5) {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(255, 246, 205);
                    // A pale row is also bolded only when its CPU reading is above zero, so idle
                    // rows near the top stay in the normal weight.
                    if (cpu > 0.0) {
                        row.DefaultCellStyle.Font = new Font(processGrid.Font, FontStyle.Bold);
                    }
                    highlighted++;
                }
            }
        }

        /// <summary>
        /// Every row is reset to the grid's default font and colours, then recoloured by two
        /// checks. An automatic service that is running gets success colours. An automatic service
        /// that is stopped gets bold warning colours. Manual or disabled services keep the defaults
        /// whatever their state.
        /// </summary>
        private void StyleServiceRows() {
            foreach (DataGridViewRow row in serviceGrid.Rows) {
                // The state and start-type columns must exist, or the indexer throws;
                // RefreshProcessesAndServices catches and reports that. A null cell matches
                // neither comparison, so the row keeps the default style.
                string state = Convert.ToString(row.Cells["Состояние"].Value);
                string startType = Convert.ToString(row.Cells["Тип запуска"].Value);
                // Both spellings of the automatic start type are accepted, and case is ignored, so
                // "AUTO" and "automatic" both count.
                bool isAutomatic = string.Equals(startType, "Auto", StringComparison.OrdinalIgnoreCase) || string.Equals(startType, "Automatic", StringComparison.OrdinalIgnoreCase);
                bool isRunning = string.Equals(state, "Running", StringComparison.OrdinalIgnoreCase);
                row.DefaultCellStyle.ForeColor = serviceGrid.ForeColor;
                row.DefaultCellStyle.BackColor = Color.White;
                row.DefaultCellStyle.Font = serviceGrid.Font;
                if (isAutomatic && isRunning) {
                    row.DefaultCellStyle.ForeColor = Ui.SuccessText;
                    row.DefaultCellStyle.BackColor = Ui.SuccessBackground;
                } else if (isAutomatic && !isRunning) {
                    row.DefaultCellStyle.ForeColor = Ui.WarningText;
                    row.DefaultCellStyle.BackColor = Ui.WarningBackground;
                    row.DefaultCellStyle.Font = new Font(serviceGrid.Font, FontStyle.Bold);
                }
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or the service-name column is missing. With
        /// several rows selected, only the first one in SelectedRows is used.
        /// </summary>
        private string SelectedServiceName() {
            if (serviceGrid.SelectedRows.Count == 0 || !serviceGrid.Columns.Contains("Служба")) {
                return null;
            }
            return Convert.ToString(serviceGrid.SelectedRows[0].Cells["Служба"].Value);
        }

        /// <summary>
        /// All six service buttons follow one rule: they are enabled only when the selection yields
        /// a non-blank service name. The service's current state is not checked, so Start stays
        /// enabled even for a running service.
        /// </summary>
        private void UpdateServiceButtons() {
            bool hasService = !string.IsNullOrWhiteSpace(SelectedServiceName());
            serviceStartButton.Enabled = hasService;
            serviceStopButton.Enabled = hasService;
            serviceRestartButton.Enabled = hasService;
            serviceAutomaticButton.Enabled = hasService;
            serviceManualButton.Enabled = hasService;
            serviceDisabledButton.Enabled = hasService;
        }

        /// <summary>
        /// The entries are wrapped in SortableBindingList&lt;StartupEntry&gt;, so each row's
        /// DataBoundItem is a StartupEntry. SelectedStartupEntry and StyleStartupRows depend on
        /// that when they read rows back.
        /// </summary>
        private void RefreshStartup() {
            SetBusy("Чтение автозагрузки Windows…", true);
            try {
                startupGrid.DataSource = new SortableBindingList<StartupEntry>(StartupService.GetEntries());
                AutoColumns(startupGrid);
                if (startupGrid.Columns.Contains("Команда / путь")) {
                    // This weight only matters when columns fill the grid. The command column then
                    // gets 260 parts of the width, against 100 for a column left at the default.
                    startupGrid.Columns["Команда / путь"].FillWeight = 260f;
                }
                StyleStartupRows();
                UpdateStartupButtons();
            } catch (Exception ex) {
                Ui.ShowError(this, ex);
            } finally {
                SetBusy("Готово", false);
            }
        }

        /// <summary>
        /// Does nothing when no entry is selected or the entry is already in the requested state,
        /// so a repeated click cannot toggle it back. Otherwise it asks for confirmation, applies
        /// the change, and rebuilds the grid from fresh data.
        /// </summary>
        private void ChangeStartupState(bool enable) {
            StartupEntry startupEntry = SelectedStartupEntry();
            if (startupEntry == null || startupEntry.IsEnabled == enable) {
                return;
            }
            string verb = enable ? "включить" : "отключить";
            // The verb's first letter is uppercased so it can open the sentence: "отключить"
            // becomes "Отключить". The dialog lists the entry's name, scope, source and command.
            string question = string.Format("{0} элемент автозагрузки?\r\n\r\nИмя: {1}\r\nОбласть: {2}\r\nИсточник: {3}\r\n\r\nКоманда: {4}",
                        char.ToUpper(verb[0]) + verb.Substring(1),
                        startupEntry.Name,
                        startupEntry.Scope,
                        startupEntry.Source,
                        startupEntry.Command);
            // The note about administrator rights is only added to the question. The change is
            // still attempted without elevation, and a failure reaches the catch below.
            if (startupEntry.RequiresAdministrator && !StartupService.IsAdministrator()) {
                question += "\r\n\r\nДля этой записи необходим запуск SolneVel от имени администратора.";
            }
            // Button2, which is No, is the default, so pressing Enter declines the change.
            if (MessageBox.Show(this, question, "SolneVel", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
                return;
            }
            try {
                StartupService.SetEnabled(startupEntry, enable);
                // The status text is set after RefreshStartup because that method's finally block
                // overwrites the status with "Готово". Setting the message afterwards keeps it
                // visible. The message uses the entry read before the refresh.
                RefreshStartup();
                status.Text = "Элемент автозагрузки «" + startupEntry.Name + "» " + (enable ? "включён" : "отключён");
            } catch (Exception ex) {
                Ui.ShowError(this, ex);
            }
        }

        /// <summary>
        /// The as-cast returns null for a selected row that is not bound to a StartupEntry, and
        /// callers treat that the same as no selection.
        /// </summary>
        private StartupEntry SelectedStartupEntry() {
            if (startupGrid.SelectedRows.Count == 0) {
                return null;
            }
            return startupGrid.SelectedRows[0].DataBoundItem as StartupEntry;
        }

        /// <summary>
        /// With an entry selected, exactly one of the two buttons is enabled, matching the opposite
        /// of its current state. With no entry, both are disabled.
        /// </summary>
        private void UpdateStartupButtons() {
            StartupEntry startupEntry = SelectedStartupEntry();
            startupEnableButton.Enabled = startupEntry != null && !startupEntry.IsEnabled;
            startupDisableButton.Enabled = startupEntry != null && startupEntry.IsEnabled;
        }

        /// <summary>
        /// Enabled entries are drawn dark green. Disabled entries are drawn grey and italic. Rows
        /// not bound to a StartupEntry are left unstyled.
        /// </summary>
        private void StyleStartupRows() {
            foreach (DataGridViewRow row in startupGrid.Rows) {
                if (!(row.DataBoundItem is StartupEntry)) {
                    continue;
                }
                StartupEntry entry = (StartupEntry)row.DataBoundItem;
                row.DefaultCellStyle.ForeColor = (entry.IsEnabled ? Color.DarkGreen : Color.DimGray);
                if (!entry.IsEnabled) {
                    row.DefaultCellStyle.Font = new Font(startupGrid.Font, FontStyle.Italic);
                }
            }
        }

        /// <summary>
        /// Turning admin mode on needs an open domain session and an explicit Yes; if either is
        /// missing, the box is unchecked again. Turning it off needs no confirmation. Every path
        /// that keeps the current check state ends by refreshing the admin buttons.
        /// </summary>
        private void ChangeDomainAdminMode() {
            if (domainAdminMode.Checked) {
                if (domainSession == null) {
                    MessageBox.Show(this, LanguageManager.T("Административный режим требует подключения с доменными учётными данными."), "SolneVel", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    domainAdminMode.Checked = false;
                    return;
                }
                // Button2, which is No, is the default here too, so the confirmation must be
                // chosen on purpose.
                if (MessageBox.Show(this, LanguageManager.T("Административные операции изменяют Active Directory и записываются в локальный журнал. Включить режим?"), "SolneVel", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
                    domainAdminMode.Checked = false;
                    return;
                }
            }
            UpdateDomainAdminButtons();
        }

        /// <summary>
        /// canAct needs three things: admin mode on, a live session, and a resolved target. Beyond
        /// that, each button depends on the account's flags. Example: an account that is enabled
        /// but locked gets Unlock and Disable but not Enable. Both password actions are enabled
        /// whenever canAct holds.
        /// </summary>
        private void UpdateDomainAdminButtons() {
            string distinguishedName;
            string samAccountName;
            bool isDisabled;
            bool isLocked;
            bool hasTarget = TryGetDomainAdminTarget(out distinguishedName, out samAccountName, out isDisabled, out isLocked);
            bool canAct = domainAdminMode.Checked && domainSession != null && hasTarget;
            domainUnlockButton.Enabled = canAct && isLocked;
            domainEnableButton.Enabled = canAct && isDisabled;
            domainDisableButton.Enabled = canAct && !isDisabled;
            domainRequirePasswordChangeButton.Enabled = canAct;
            domainResetPasswordButton.Enabled = canAct;
        }

        /// <summary>
        /// Picks the account to act on, in order of priority. The first choice is the selected row
        /// on the second results tab (index 1), if it carries a non-blank distinguished name. The
        /// second is the last checked account in currentDomainAccount. Otherwise it returns false.
        /// </summary>
        private bool TryGetDomainAdminTarget(out string distinguishedName, out string samAccountName, out bool isDisabled, out bool isLocked) {
            if (domainResultTabs.SelectedIndex == 1 && domainIssueGrid.SelectedRows.Count > 0 && domainIssueGrid.SelectedRows[0].DataBoundItem is DomainAccountSummary domainAccountSummary && !string.IsNullOrWhiteSpace(domainAccountSummary.DistinguishedName)) {
                distinguishedName = domainAccountSummary.DistinguishedName;
                samAccountName = domainAccountSummary.SamAccountName;
                isDisabled = domainAccountSummary.IsDisabled;
                isLocked = domainAccountSummary.IsLocked;
                return true;
            }
            if (currentDomainAccount != null) {
                distinguishedName = currentDomainAccount.DistinguishedName;
                samAccountName = currentDomainAccount.SamAccountName;
                isDisabled = currentDomainAccount.IsDisabled;
                isLocked = currentDomainAccount.IsLocked;
                return true;
            }
            // Out parameters must be assigned on every path, so the failure case fills in nulls
            // and false.
            distinguishedName = null;
            samAccountName = null;
            isDisabled = false;
            isLocked = false;
            return false;
        }

        /// <summary>
        /// Gives each admin action a localised label. An enum value without a case falls back to
        /// its identifier, so a new action still gets some text.
        /// </summary>
        private static string DomainActionText(DomainAdminAction action) {
            switch (action) {
                case DomainAdminAction.Unlock:
                    return LanguageManager.T("Разблокировать учётную запись");
                case DomainAdminAction.Enable:
                    return LanguageManager.T("Включить учётную запись");
                case DomainAdminAction.Disable:
                    return LanguageManager.T("Отключить учётную запись");
                case DomainAdminAction.RequirePasswordChange:
                    return LanguageManager.T("Потребовать смену пароля при входе");
                case DomainAdminAction.ResetPassword:
                    return LanguageManager.T("Сбросить пароль");
                default:
                    return action.ToString();
            }
        }

        /// <summary>
        /// Unchecks admin mode before disposing the session, then clears the checked account. The
        /// connection inputs are enabled again for a new attempt. Because the final button update
        /// sees no session, canAct is false and every admin button ends up disabled.
        /// </summary>
        private void DisconnectDomain() {
            domainAdminMode.Checked = false;
            DisposeDomainSession();
            currentDomainAccount = null;
            domainController.Enabled = true;
            domainName.Enabled = true;
            domainConnectButton.Enabled = true;
            domainDisconnectButton.Enabled = false;
            domainConnectionStatus.ForeColor = Color.DimGray;
            domainConnectionStatus.Text = "Подключение: текущая учётная запись Windows";
            status.Text = "Соединение с контроллером домена завершено";
            UpdateDomainAdminButtons();
        }

        /// <summary>
        /// The field is set to null after Dispose, so a second call finds null and does nothing.
        /// </summary>
        private void DisposeDomainSession() {
            if (domainSession != null) {
                domainSession.Dispose();
                domainSession = null;
            }
        }

        /// <summary>
        /// Fills two views. The overview text box gets labelled lines, with labels passed through T
        /// and account values through Translate. The group grid gets one row per effective group.
        /// The warnings block is added only when the account has warnings, and the first results
        /// tab is selected at the end.
        /// </summary>
        private void RenderDomainAccount(DomainAccountInfo account, string domainPath) {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(LanguageManager.T("ПРОВЕРКА ДОМЕННОЙ УЧЁТНОЙ ЗАПИСИ"));
            stringBuilder.AppendLine(new string('=', 56));
            stringBuilder.AppendLine(LanguageManager.T("Имя:") + " " + account.DisplayName);
            stringBuilder.AppendLine(LanguageManager.T("Логин:") + " " + account.SamAccountName);
            stringBuilder.AppendLine("UPN: " + account.UserPrincipalName);
            stringBuilder.AppendLine("SID: " + account.Sid);
            stringBuilder.AppendLine(LanguageManager.T("Область поиска:") + " " + domainPath);
            stringBuilder.AppendLine(LanguageManager.T("Расположение:") + " " + account.OrganizationalUnit);
            stringBuilder.AppendLine("DN: " + account.DistinguishedName);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine(LanguageManager.T("Статус:") + " " + LanguageManager.Translate(account.Status));
            stringBuilder.AppendLine(LanguageManager.T("Блокировка:") + " " + LanguageManager.Translate(account.LockoutStatus));
            stringBuilder.AppendLine(LanguageManager.T("Ошибок пароля:") + " " + account.BadPasswordCount);
            stringBuilder.AppendLine(LanguageManager.T("Последняя ошибка пароля:") + " " + LanguageManager.Translate(account.LastBadPasswordAttempt));
            stringBuilder.AppendLine(LanguageManager.T("Время блокировки:") + " " + LanguageManager.Translate(account.LockoutTime));
            stringBuilder.AppendLine(LanguageManager.T("Пароль:") + " " + LanguageManager.Translate(account.PasswordStatus));
            stringBuilder.AppendLine(LanguageManager.T("Пароль изменён:") + " " + LanguageManager.Translate(account.PasswordChanged));
            stringBuilder.AppendLine(LanguageManager.T("Пароль истекает:") + " " + LanguageManager.Translate(account.PasswordExpires));
            stringBuilder.AppendLine(LanguageManager.T("До окончания пароля:") + " " + LanguageManager.Translate(account.PasswordDaysRemaining));
            stringBuilder.AppendLine(LanguageManager.T("Срок учётной записи:") + " " + LanguageManager.Translate(account.AccountExpires));
            stringBuilder.AppendLine(LanguageManager.T("Учётная запись создана:") + " " + LanguageManager.Translate(account.Created));
            stringBuilder.AppendLine(LanguageManager.T("Последний вход:") + " " + LanguageManager.Translate(account.LastLogon));
            stringBuilder.AppendLine(LanguageManager.T("Неактивность:") + " " + LanguageManager.Translate(account.Inactivity));
            stringBuilder.AppendLine(LanguageManager.T("Источник:") + " " + LanguageManager.Translate(account.LastLogonSource));
            if (account.Warnings.Count > 0) {
                stringBuilder.AppendLine();
                stringBuilder.AppendLine(LanguageManager.T("ПРЕДУПРЕЖДЕНИЯ:"));
                foreach (string warning in account.Warnings) {
                    stringBuilder.AppendLine("• " + LanguageManager.Translate(warning));
                }
            }
            domainOverview.Text = stringBuilder.ToString();
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add(LanguageManager.T("Группа"));
            dataTable.Columns.Add(LanguageManager.T("Источник"));
            dataTable.Columns.Add(LanguageManager.T("Риск/роль"));
            // Matching ignores case. A group counts as direct if its full name or the part after
            // its last backslash appears among the direct groups. Example: the effective group
            // "X\Staff" counts as direct when the direct list holds "Staff".
            HashSet<string> directGroups = new HashSet<string>(account.DirectGroups, StringComparer.OrdinalIgnoreCase);
            foreach (string effectiveGroup in account.EffectiveGroups) {
                string shortName = effectiveGroup;
                int slash = shortName.LastIndexOf('\\');
                if (slash >= 0) {
                    shortName = shortName.Substring(slash + 1);
                }
                dataTable.Rows.Add(new object[]
                {
                        effectiveGroup,
                        LanguageManager.T((directGroups.Contains(effectiveGroup) || directGroups.Contains(shortName)) ? "Прямое членство" : "Эффективное/вложенное"),
                        LanguageManager.T(DomainAccountService.IsPrivileged(effectiveGroup) ? "Привилегированная" : "Обычная")
                });
            }
            domainGroupGrid.DataSource = dataTable;
            AutoColumns(domainGroupGrid);
            domainResultTabs.SelectedIndex = 0;
        }

        /// <summary>
        /// Needs a completed account check; without one it shows a notice and returns. The export
        /// starts from the current overview text, so it mirrors the last render, then lists every
        /// effective group and tags privileged ones.
        /// </summary>
        private void ExportDomainAccount() {
            if (currentDomainAccount == null) {
                MessageBox.Show(this, LanguageManager.Translate("Сначала выполните однозначную проверку доменной учётной записи."), "SolneVel", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            StringBuilder stringBuilder = new StringBuilder(domainOverview.Text);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine(LanguageManager.T("ГРУППЫ И ИСТОЧНИКИ ПРАВ:"));
            foreach (string effectiveGroup in currentDomainAccount.EffectiveGroups) {
                stringBuilder.AppendLine("• " + effectiveGroup + (DomainAccountService.IsPrivileged(effectiveGroup) ? " [" + LanguageManager.T("ПРИВИЛЕГИРОВАННАЯ") + "]" : ""));
            }
            // SafeName builds the suggested file name from the login. SaveText lets exceptions
            // from writing the file pass through, and this method does not catch them.
            SaveText(stringBuilder.ToString(), "SolneVel-domain-account-" + SafeName(currentDomainAccount.SamAccountName) + ".txt");
        }

        /// <summary>
        /// Asks Explorer to resolve the shell:startup folder. UseShellExecute lets the shell handle
        /// the launch, and a launch failure is shown in a dialog.
        /// </summary>
        private void OpenStartupFolder() {
            try {
                Process.Start(new ProcessStartInfo {
                    FileName = "explorer.exe",
                    Arguments = "shell:startup",
                    UseShellExecute = true
                });
                status.Text = LanguageManager.Translate("Открыта папка автозагрузки текущего пользователя");
            } catch (Exception ex) {
                Ui.ShowError(this, ex);
            }
        }

        private void ClearDnsCache() {
            try {
                // Use ipconfig.exe from System32 (or Sysnative when running a 32-bit process on 64-bit Windows).
                string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string systemFolder = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                    ? "Sysnative" : "System32";
                string ipconfigPath = Path.Combine(Path.Combine(windowsDirectory, systemFolder), "ipconfig.exe");
                // If the file is not found, the bare name is passed and the normal executable
                // search applies.
                if (!File.Exists(ipconfigPath)) {
                    ipconfigPath = "ipconfig.exe";
                }
                // The runas verb raises the elevation prompt, and it works only with
                // UseShellExecute. Only the launch is reported; the process is not awaited, so the
                // flush result is never checked.
                Process.Start(new ProcessStartInfo {
                    FileName = ipconfigPath,
                    Arguments = "/flushdns",
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                status.Text = LanguageManager.Translate("Очистка DNS-кэша запущена с запросом прав администратора");
            } catch (Win32Exception ex) {
                // Error 1223 gets a quiet status message about cancellation rather than an error
                // dialog. Every other Win32 error is shown.
                if (ex.NativeErrorCode == 1223) {
                    status.Text = LanguageManager.Translate("Очистка DNS-кэша отменена пользователем");
                } else {
                    Ui.ShowError(this, ex);
                }
            } catch (Exception error) {
                Ui.ShowError(this, error);
            }
        }

        /// <summary>
        /// Starts a program under the Windows system folder with elevation, using the same
        /// Sysnative selection and bare-name fallback as ClearDnsCache. No arguments are passed,
        /// and the window opens normally.
        /// </summary>
        private void LaunchElevated(string relativePath, string displayName) {
            try {
                string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string systemFolder = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                    ? "Sysnative" : "System32";
                string executablePath = Path.Combine(
                    Path.Combine(windowsDirectory, systemFolder),
                    relativePath);
                if (!File.Exists(executablePath)) {
                    executablePath = relativePath;
                }
                Process.Start(new ProcessStartInfo {
                    FileName = executablePath,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    UseShellExecute = true,
                    Verb = "runas"
                });
                status.Text = displayName + " запущен с запросом прав администратора";
            } catch (Win32Exception ex) {
                // As in ClearDnsCache, error 1223 only updates the status line, and any other
                // error is shown in a dialog.
                if (ex.NativeErrorCode == 1223) {
                    status.Text = "Запуск " + displayName + " отменён пользователем";
                } else {
                    Ui.ShowError(this, ex);
                }
            } catch (Exception error) {
                Ui.ShowError(this, error);
            }
        }

        /// <summary>
        /// Cancelling the dialog returns without writing and leaves the status unchanged.
        /// </summary>
        private void SaveText(string text, string fileName) {
            using (SaveFileDialog saveFileDialog = new SaveFileDialog {
                Title = "Сохранить отчёт",
                FileName = fileName,
                Filter = "Текстовый файл (*.txt)|*.txt|Все файлы (*.*)|*.*"
            }) {
                if (saveFileDialog.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                // The text is written as UTF-8 with a byte-order mark. A null text produces an
                // empty file instead of an exception.
                File.WriteAllText(saveFileDialog.FileName, text ?? "", new UTF8Encoding(true));
                status.Text = "Отчёт сохранён: " + saveFileDialog.FileName;
            }
        }

        /// <summary>
        /// Sets the status text and turns the wait cursor on or off for the whole application and
        /// this form. On clearing, it resets every child control at once. It also queues a second
        /// reset through BeginInvoke, which runs after the current message handling has finished.
        /// </summary>
        private void SetBusy(string text, bool busy) {
            status.Text = text;
            Application.UseWaitCursor = busy;
            UseWaitCursor = busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            if (!busy) {
                ResetWaitCursor(this);
                Cursor.Current = Cursors.Default;
                // BeginInvoke needs a live window handle. The check and the empty catch skip the
                // queued reset when the form has no handle or is closing.
                if (IsHandleCreated && !IsDisposed) {
                    try {
                        BeginInvoke((MethodInvoker)delegate {
                            Application.UseWaitCursor = false;
                            ResetWaitCursor(this);
                            Cursor.Current = Cursors.Default;
                        });
                    } catch (InvalidOperationException) {
                    }
                }
            }
        }

        /// <summary>
        /// Walks the whole control tree depth-first and skips null or disposed controls. A
        /// control's cursor is replaced only when it is the shared wait cursor, so other cursors,
        /// such as a hand, are kept.
        /// </summary>
        private static void ResetWaitCursor(Control control) {
            if (control == null || control.IsDisposed) {
                return;
            }
            control.UseWaitCursor = false;
            if (object.ReferenceEquals(control.Cursor, Cursors.WaitCursor)) {
                control.Cursor = Cursors.Default;
            }
            foreach (Control child in control.Controls) {
                ResetWaitCursor(child);
            }
        }

        /// <summary>
        /// A blank value becomes "user". Each character Windows forbids in file names becomes an
        /// underscore. Example: "dom\jsmith" becomes "dom_jsmith".
        /// </summary>
        private static string SafeName(string value) {
            if (string.IsNullOrWhiteSpace(value)) {
                return "user";
            }
            foreach (char oldChar in Path.GetInvalidFileNameChars()) {
                value = value.Replace(oldChar, '_');
            }
            return value;
        }

        // Removes the large whitespace canvas from the supplied artwork. The keyed
        // pixels are converted with MakeTransparent only after cropping.
        private static Image LoadLogo() {
            // Any failure while loading or processing returns null, as does a missing resource, so
            // callers must accept a null logo.
            try {
                using (Stream stream = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("SolneVel.Logo.png")) {
                    if (stream == null) {
                        return null;
                    }
                    using (Image loaded = Image.FromStream(stream))
                    using (Bitmap source = new Bitmap(loaded)) {
                        int left = source.Width;
                        int top = source.Height;
                        int right = -1;
                        int bottom = -1;
                        // Sample every second pixel for a fast bounding box; the margin
                        // below includes anti-aliased edges skipped by the sampling step.
                        for (int y = 0; y < source.Height; y += 2) {
                            for (int x = 0; x < source.Width; x += 2) {
                                Color color = source.GetPixel(x, y);
                                // A pixel counts as content when it is not nearly transparent
                                // (alpha above 16) and at least one colour channel is at or below
                                // 245. Near-white and transparent pixels are treated as
                                // background.
                                bool visibleContent = color.A > 16 && (color.R <= 245
                                    || color.G <= 245 || color.B <= 245);
                                if (!visibleContent) {
                                    continue;
                                }
                                if (x < left) {
                                    left = x;
                                }
                                if (x > right) {
                                    right = x;
                                }
                                if (y < top) {
                                    top = y;
                                }
                                if (y > bottom) {
                                    bottom = y;
                                }
                            }
                        }
                        // right and bottom start at -1, so an image with no content keeps them
                        // below left and top. In that case an uncropped copy is returned.
                        if (right < left || bottom < top) {
                            return new Bitmap(source);
                        }
                        // The margin is a twentieth of the content width, with a minimum of 2
                        // pixels, and it is clamped to the image edges. Example: content from x =
                        // 100 to 500 gives a margin of 20, so the crop runs from 80 to 520.
                        int margin = Math.Max(2, (right - left) / 20);
                        left = Math.Max(0, left - margin);
                        top = Math.Max(0, top - margin);
                        right = Math.Min(source.Width - 1, right + margin);
                        bottom = Math.Min(source.Height - 1, bottom + margin);
                        // Both bounds are inclusive, hence the +1. A span from 80 to 520 gives a
                        // width of 441.
                        Bitmap cropped = new Bitmap(
                            right - left + 1, bottom - top + 1);
                        using (Graphics graphics = Graphics.FromImage(cropped)) {
                            graphics.DrawImage(source,
                                new Rectangle(0, 0, cropped.Width, cropped.Height),
                                new Rectangle(left, top, cropped.Width, cropped.Height),
                                GraphicsUnit.Pixel);
                        }
                        // Only pixels exactly equal to white become transparent. Near-white edge
                        // pixels stay opaque.
                        cropped.MakeTransparent(Color.White);
                        return cropped;
                    }
                }
            } catch {
                return null;
            }
        }

        /// <summary>
        /// A top-docked toolbar of fixed height. With wrapping off and scrolling on, extra buttons
        /// stay on one row and can be scrolled into view.
        /// </summary>
        private static FlowLayoutPanel Bar() {
            return new FlowLayoutPanel {
                Dock = DockStyle.Top,
                Height = 43,
                Padding = new Padding(8, 7, 8, 3),
                WrapContents = false,
                AutoScroll = true
            };
        }

        /// <summary>
        /// The caption is passed through T before it is shown, so callers pass the untranslated
        /// text. The handler given is attached to Click.
        /// </summary>
        private static Button Button(string text, EventHandler action) {
            var button = new Button {
                AutoSize = true,
                Height = 27,
                Text = LanguageManager.T(text),
                UseVisualStyleBackColor = true
            };
            button.Click += action;
            return button;
        }

        /// <summary>
        /// Turns AutoSize off so the given width applies, and uses tighter margins than a standard
        /// button.
        /// </summary>
        private static Button CompactButton(string text, int width, EventHandler action) {
            Button button = Button(text, action);
            button.AutoSize = false;
            button.Width = width;
            button.Margin = new Padding(2, 3, 2, 3);
            return button;
        }
    }
}
