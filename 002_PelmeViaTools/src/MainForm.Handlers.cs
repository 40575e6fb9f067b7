namespace PelmeVia.Tools {
    internal sealed partial class MainForm : System.Windows.Forms.Form {
        private void RefreshProcessesAndServices() {
            SetBusy("Чтение процессов и служб…", true);
            try {
                try {
                    processGrid.DataSource = (object)SystemDiagnostics.GetProcesses();
                    serviceGrid.DataSource = (object)SystemDiagnostics.GetServices();
                    AutoColumns(processGrid);
                    AutoColumns(serviceGrid);
                    // These columns exist only after binding and AutoColumns, and each check
                    // allows for a column the data does not produce. "N1" shows one decimal, so
                    // 3.14159 appears as 3.1.
                    if (processGrid.Columns.Contains("ЦП %")) {
                        processGrid.Columns["ЦП %"].DefaultCellStyle.Format = "N1";
                    }
                    if (processGrid.Columns.Contains("Память МБ")) {
                        processGrid.Columns["Память МБ"].DefaultCellStyle.Format = "N1";
                    }
                    if (serviceGrid.Columns.Contains("Порядок")) {
                        serviceGrid.Columns["Порядок"].Visible = false;
                    }
                    // Styling and button state run after binding, since binding replaces the rows
                    // and the selection.
                    StyleProcessRows();
                    StyleServiceRows();
                    UpdateServiceButtons();
                } catch (System.Exception b) {
                    Ui.ShowError((System.Windows.Forms.IWin32Window)(object)this, b);
                }
            } finally {
                // Runs even if showing the error throws, so the busy cursor is always released.
                SetBusy("Готово", false);
            }
        }

        private void StyleProcessRows() {
            int b = 0;
            foreach (System.Windows.Forms.DataGridViewRow c in (System.Collections.IEnumerable)processGrid.Rows) {
                // Reset first, because styles stay on the row. Without this, restyling would keep
                // an earlier highlight on a row that no longer qualifies.
                c.DefaultCellStyle.BackColor = System.Drawing.Color.White;
                c.DefaultCellStyle.ForeColor = processGrid.ForeColor;
                double d = 0.0;
                // A missing column or a null or non-numeric value leaves d at 0. Such a row is
                // treated as idle instead of stopping the styling.
                try {
                    d = System.Convert.ToDouble(c.Cells["ЦП %"].Value);
                } catch {
                }
                // Rows at or above 15% CPU always get the strong highlight, wherever they sit. The
                // pale highlight is tied to c.Index, the display position, so it follows the
                // current sort order. In effect each of the first five rows gets one of the two
                // highlights. Example: rows 0 and 1 at 20% leave b at 2, rows 2 to 4 turn pale,
                // and b reaches 5.
                if (d >= 15.0) {
                    c.DefaultCellStyle.BackColor = Ui.WarningBackground;
                    c.DefaultCellStyle.ForeColor = Ui.WarningText;
                    c.DefaultCellStyle.Font = new System.Drawing.Font(processGrid.Font, System.Drawing.FontStyle.Bold);
                    b++;
                } else if (b < 5 && c.Index < 5) {
                    c.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(255, 246, 205);
                    if (d > 0.0) {
                        c.DefaultCellStyle.Font = new System.Drawing.Font(processGrid.Font, System.Drawing.FontStyle.Bold);
                    }
                    b++;
                }
            }
        }

        private void StyleServiceRows() {
            foreach (System.Windows.Forms.DataGridViewRow b in (System.Collections.IEnumerable)serviceGrid.Rows) {
                // These indexers throw if a column is missing. The exception reaches the catch in
                // RefreshProcessesAndServices.
                string c = System.Convert.ToString(b.Cells["Состояние"].Value);
                string d = System.Convert.ToString(b.Cells["Тип запуска"].Value);
                bool flag = string.Equals(d, "Auto", System.StringComparison.OrdinalIgnoreCase) || string.Equals(d, "Automatic", System.StringComparison.OrdinalIgnoreCase);
                bool flag2 = string.Equals(c, "Running", System.StringComparison.OrdinalIgnoreCase);
                b.DefaultCellStyle.ForeColor = serviceGrid.ForeColor;
                b.DefaultCellStyle.BackColor = System.Drawing.Color.White;
                b.DefaultCellStyle.Font = serviceGrid.Font;
                // Only automatic services are coloured: running ones as success, stopped ones as a
                // bold warning. Manual and disabled services keep the plain style. The values are
                // matched against English names, ignoring case.
                if (flag && flag2) {
                    b.DefaultCellStyle.ForeColor = Ui.SuccessText;
                    b.DefaultCellStyle.BackColor = Ui.SuccessBackground;
                } else if (flag && !flag2) {
                    b.DefaultCellStyle.ForeColor = Ui.WarningText;
                    b.DefaultCellStyle.BackColor = Ui.WarningBackground;
                    b.DefaultCellStyle.Font = new System.Drawing.Font(serviceGrid.Font, System.Drawing.FontStyle.Bold);
                }
            }
        }

        private string SelectedServiceName() {
            // Returns null when nothing is selected or the column is absent. UpdateServiceButtons
            // then disables every service action.
            if (serviceGrid.SelectedRows.Count == 0 || !serviceGrid.Columns.Contains("Служба")) {
                return null;
            }
            return System.Convert.ToString(serviceGrid.SelectedRows[0].Cells["Служба"].Value);
        }

        private void UpdateServiceButtons() {
            bool flag = !string.IsNullOrWhiteSpace(SelectedServiceName());
            serviceStartButton.Enabled = flag;
            serviceStopButton.Enabled = flag;
            serviceRestartButton.Enabled = flag;
            serviceAutomaticButton.Enabled = flag;
            serviceManualButton.Enabled = flag;
            serviceDisabledButton.Enabled = flag;
        }

        private void RefreshStartup() {
            SetBusy("Чтение автозагрузки Windows…", true);
            try {
                try {
                    startupGrid.DataSource = (object)new SortableBindingList<StartupEntry>(StartupService.GetEntries());
                    AutoColumns(startupGrid);
                    if (startupGrid.Columns.Contains("Команда / путь")) {
                        // In Fill sizing, 260 gives this column 2.6 times the share of a column
                        // with the default weight of 100.
                        startupGrid.Columns["Команда / путь"].FillWeight = 260f;
                    }
                    StyleStartupRows();
                    UpdateStartupButtons();
                } catch (System.Exception b) {
                    Ui.ShowError((System.Windows.Forms.IWin32Window)(object)this, b);
                }
            } finally {
                // Runs even if showing the error throws, so the busy cursor is always released.
                SetBusy("Готово", false);
            }
        }

        private void ChangeStartupState(bool enable) {
            StartupEntry startupEntry = SelectedStartupEntry();
            // Nothing to do without a selection, or when the entry is already in the requested
            // state.
            if (startupEntry == null || startupEntry.IsEnabled == enable) {
                return;
            }
            string text = (enable ? "включить" : "отключить");
            // Capitalises the first letter: "включить" becomes "Включить".
            string text2 = string.Format("{0} элемент автозагрузки?\r\n\r\nИмя: {1}\r\nОбласть: {2}\r\nИсточник: {3}\r\n\r\nКоманда: {4}", new object[] {
                        char.ToUpper(text[0]) + text.Substring(1),
                        startupEntry.Name,
                        startupEntry.Scope,
                        startupEntry.Source,
                        startupEntry.Command
                });
            // Without administrator rights the note is only appended. The user can still confirm,
            // and a failure in SetEnabled is shown by the catch below.
            if (startupEntry.RequiresAdministrator && !StartupService.IsAdministrator()) {
                text2 += "\r\n\r\nДля этой записи необходим запуск SolneVel от имени администратора.";
            }
            // Button2 (No) is the default, so pressing Enter does not change the entry.
            if (System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)this, text2, "SolneVel", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation, System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes) {
                return;
            }
            try {
                StartupService.SetEnabled(startupEntry, enable);
                RefreshStartup();
                // This is set after RefreshStartup because that method's finally block writes
                // "Готово" to the status bar. startupEntry still refers to the object from before
                // the refresh and is used here only for its name.
                status.Text = "Элемент автозагрузки «" + startupEntry.Name + "» " + (enable ? "включён" : "отключён");
            } catch (System.Exception ex) {
                Ui.ShowError((System.Windows.Forms.IWin32Window)(object)this, ex);
            }
        }

        private StartupEntry SelectedStartupEntry() {
            if (startupGrid.SelectedRows.Count == 0) {
                return null;
            }
            return startupGrid.SelectedRows[0].DataBoundItem as StartupEntry;
        }

        private void UpdateStartupButtons() {
            StartupEntry startupEntry = SelectedStartupEntry();
            // With a selection, exactly one of the two buttons is enabled, matching the early
            // return in ChangeStartupState.
            startupEnableButton.Enabled = startupEntry != null && !startupEntry.IsEnabled;
            startupDisableButton.Enabled = startupEntry != null && startupEntry.IsEnabled;
        }

        private void StyleStartupRows() {
            foreach (System.Windows.Forms.DataGridViewRow row in (System.Collections.IEnumerable)startupGrid.Rows) {
                // Skips rows that are not bound to a StartupEntry.
                if (!(row.DataBoundItem is StartupEntry)) {
                    continue;
                }
                StartupEntry entry = (StartupEntry)row.DataBoundItem;
                row.DefaultCellStyle.ForeColor = (entry.IsEnabled ? System.Drawing.Color.DarkGreen : System.Drawing.Color.DimGray);
                if (!entry.IsEnabled) {
                    row.DefaultCellStyle.Font = new System.Drawing.Font(startupGrid.Font, System.Drawing.FontStyle.Italic);
                }
            }
        }

        private void ChangeDomainAdminMode() {
            // Only enabling asks for confirmation; unchecking goes straight to the button update.
            // Without a session, or if the user declines, the box is unchecked again.
            if (domainAdminMode.Checked) {
                if (domainSession == null) {
                    System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)(object)this, PelmeVia.Licensing.LanguageManager.T("Административный режим требует подключения с доменными учётными данными."), "SolneVel", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    domainAdminMode.Checked = false;
                    return;
                }
                // No is the default button, so Enter does not switch the mode on.
                if (System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)(object)this, PelmeVia.Licensing.LanguageManager.T("Административные операции изменяют Active Directory и записываются в локальный журнал. Включить режим?"), "SolneVel", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation, System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes) {
                    domainAdminMode.Checked = false;
                    return;
                }
            }
            UpdateDomainAdminButtons();
        }

        private void UpdateDomainAdminButtons() {
            string text;
            string text2;
            bool flag;
            bool flag2;
            bool flag3 = TryGetDomainAdminTarget(out text, out text2, out flag, out flag2);
            // Every action needs admin mode, a live session and a target. Unlock is offered only
            // for locked accounts, Enable only for disabled ones and Disable only for enabled
            // ones. The password actions ignore account state.
            bool flag4 = domainAdminMode.Checked && domainSession != null && flag3;
            domainUnlockButton.Enabled = flag4 && flag2;
            domainEnableButton.Enabled = flag4 && flag;
            domainDisableButton.Enabled = flag4 && !flag;
            domainRequirePasswordChangeButton.Enabled = flag4;
            domainResetPasswordButton.Enabled = flag4;
        }

        private bool TryGetDomainAdminTarget(out string distinguishedName, out string samAccountName, out bool isDisabled, out bool isLocked) {
            // A row selected in the issue grid on tab 1 takes priority. A row with an empty DN is
            // ignored, and the checked account is used instead.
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
            // All out values are reset, so callers never see stale data when false is returned.
            distinguishedName = null;
            samAccountName = null;
            isDisabled = false;
            isLocked = false;
            return false;
        }

        private static string DomainActionText(DomainAdminAction action) {
            switch (action) {
                case DomainAdminAction.Unlock:
                    return PelmeVia.Licensing.LanguageManager.T("Разблокировать учётную запись");
                case DomainAdminAction.Enable:
                    return PelmeVia.Licensing.LanguageManager.T("Включить учётную запись");
                case DomainAdminAction.Disable:
                    return PelmeVia.Licensing.LanguageManager.T("Отключить учётную запись");
                case DomainAdminAction.RequirePasswordChange:
                    return PelmeVia.Licensing.LanguageManager.T("Потребовать смену пароля при входе");
                case DomainAdminAction.ResetPassword:
                    return PelmeVia.Licensing.LanguageManager.T("Сбросить пароль");
                // Actions without a case are shown by their enum name, untranslated.
                default:
                    return action.ToString();
            }
        }

        private void DisconnectDomain() {
            // Admin mode is switched off before the session is disposed. The buttons are refreshed
            // last so they see the null session and account.
            domainAdminMode.Checked = false;
            DisposeDomainSession();
            currentDomainAccount = null;
            domainController.Enabled = true;
            domainName.Enabled = true;
            domainConnectButton.Enabled = true;
            domainDisconnectButton.Enabled = false;
            domainConnectionStatus.ForeColor = System.Drawing.Color.DimGray;
            domainConnectionStatus.Text = "Подключение: текущая учётная запись Windows";
            status.Text = "Соединение с контроллером домена завершено";
            UpdateDomainAdminButtons();
        }

        private void DisposeDomainSession() {
            if (domainSession != null) {
                domainSession.Dispose();
                // Cleared after Dispose, so repeated calls do nothing and the null checks
                // elsewhere read it as disconnected.
                domainSession = null;
            }
        }

        private void RenderDomainAccount(DomainAccountInfo account, string domainPath) {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("ПРОВЕРКА ДОМЕННОЙ УЧЁТНОЙ ЗАПИСИ"));
            stringBuilder.AppendLine(new string('=', 56));
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Имя:") + " " + account.DisplayName);
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Логин:") + " " + account.SamAccountName);
            stringBuilder.AppendLine("UPN: " + account.UserPrincipalName);
            stringBuilder.AppendLine("SID: " + account.Sid);
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Область поиска:") + " " + domainPath);
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Расположение:") + " " + account.OrganizationalUnit);
            stringBuilder.AppendLine("DN: " + account.DistinguishedName);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Статус:") + " " + PelmeVia.Licensing.LanguageManager.Translate(account.Status));
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Блокировка:") + " " + PelmeVia.Licensing.LanguageManager.Translate(account.LockoutStatus));
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Ошибок пароля:") + " " + account.BadPasswordCount);
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Последняя ошибка пароля:") + " " + PelmeVia.Licensing.LanguageManager.Translate(account.LastBadPasswordAttempt));
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Время блокировки:") + " " + PelmeVia.Licensing.LanguageManager.Translate(account.LockoutTime));
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Пароль:") + " " + PelmeVia.Licensing.LanguageManager.Translate(account.PasswordStatus));
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Пароль изменён:") + " " + PelmeVia.Licensing.LanguageManager.Translate(account.PasswordChanged));
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Пароль истекает:") + " " + PelmeVia.Licensing.LanguageManager.Translate(account.PasswordExpires));
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("До окончания пароля:") + " " + PelmeVia.Licensing.LanguageManager.Translate(account.PasswordDaysRemaining));
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Срок учётной записи:") + " " + PelmeVia.Licensing.LanguageManager.Translate(account.AccountExpires));
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Учётная запись создана:") + " " + PelmeVia.Licensing.LanguageManager.Translate(account.Created));
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Последний вход:") + " " + PelmeVia.Licensing.LanguageManager.Translate(account.LastLogon));
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Неактивность:") + " " + PelmeVia.Licensing.LanguageManager.Translate(account.Inactivity));
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("Источник:") + " " + PelmeVia.Licensing.LanguageManager.Translate(account.LastLogonSource));
            if (account.Warnings.Count > 0) {
                stringBuilder.AppendLine();
                stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("ПРЕДУПРЕЖДЕНИЯ:"));
                foreach (string warning in account.Warnings) {
                    stringBuilder.AppendLine("• " + PelmeVia.Licensing.LanguageManager.Translate(warning));
                }
            }
            domainOverview.Text = stringBuilder.ToString();
            System.Data.DataTable dataTable = new System.Data.DataTable();
            // Column names pass through T, so they change with the interface language.
            dataTable.Columns.Add(PelmeVia.Licensing.LanguageManager.T("Группа"));
            dataTable.Columns.Add(PelmeVia.Licensing.LanguageManager.T("Источник"));
            dataTable.Columns.Add(PelmeVia.Licensing.LanguageManager.T("Риск/роль"));
            System.Collections.Generic.HashSet<string> hashSet = new System.Collections.Generic.HashSet<string>(account.DirectGroups, System.StringComparer.OrdinalIgnoreCase);
            foreach (string effectiveGroup in account.EffectiveGroups) {
                string text = effectiveGroup;
                // Effective groups may carry a "DOMAIN\" prefix that direct groups lack. Both the
                // full and the stripped name are looked up, ignoring case. Example: "DOM\Staff"
                // also matches a direct group "Staff".
                int num = text.LastIndexOf('\\');
                if (num >= 0) {
                    text = text.Substring(num + 1);
                }
                dataTable.Rows.Add(new object[]
                {
                        effectiveGroup,
                        PelmeVia.Licensing.LanguageManager.T((hashSet.Contains(effectiveGroup) || hashSet.Contains(text)) ? "Прямое членство" : "Эффективное/вложенное"),
                        PelmeVia.Licensing.LanguageManager.T(DomainAccountService.IsPrivileged(effectiveGroup) ? "Привилегированная" : "Обычная")
                });
            }
            domainGroupGrid.DataSource = dataTable;
            AutoColumns(domainGroupGrid);
            // Switching to tab 0 also makes TryGetDomainAdminTarget use currentDomainAccount
            // instead of an issue-grid row.
            domainResultTabs.SelectedIndex = 0;
        }

        private void ExportDomainAccount() {
            if (currentDomainAccount == null) {
                System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)(object)this, PelmeVia.Licensing.LanguageManager.Translate((string)"Сначала выполните однозначную проверку доменной учётной записи."), "SolneVel", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            // Starts from the text already shown, so the export matches the overview on screen and
            // then adds the group list.
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(domainOverview.Text);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine(PelmeVia.Licensing.LanguageManager.T("ГРУППЫ И ИСТОЧНИКИ ПРАВ:"));
            foreach (string effectiveGroup in currentDomainAccount.EffectiveGroups) {
                stringBuilder.AppendLine("• " + effectiveGroup + (DomainAccountService.IsPrivileged(effectiveGroup) ? " [" + PelmeVia.Licensing.LanguageManager.T("ПРИВИЛЕГИРОВАННАЯ") + "]" : ""));
            }
            SaveText(stringBuilder.ToString(), "SolneVel-domain-account-" + SafeName(currentDomainAccount.SamAccountName) + ".txt");
        }

        private void OpenStartupFolder() {
            try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = "explorer.exe",
                    Arguments = "shell:startup",
                    UseShellExecute = true
                });
                status.Text = PelmeVia.Licensing.LanguageManager.Translate((string)"Открыта папка автозагрузки текущего пользователя");
            } catch (System.Exception ex) {
                Ui.ShowError((System.Windows.Forms.IWin32Window)(object)this, ex);
            }
        }

        private void ClearDnsCache() {
            try {
                // Use ipconfig.exe from System32 (or Sysnative when running a 32-bit process on 64-bit Windows).
                string windowsDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
                // In a 32-bit process on 64-bit Windows, System32 is redirected to the 32-bit
                // folder. Sysnative is the alias that reaches the real 64-bit System32 from such a
                // process.
                string systemFolder = System.Environment.Is64BitOperatingSystem && !System.Environment.Is64BitProcess
                    ? "Sysnative" : "System32";
                string ipconfigPath = System.IO.Path.Combine(System.IO.Path.Combine(windowsDirectory, systemFolder), "ipconfig.exe");
                if (!System.IO.File.Exists(ipconfigPath)) {
                    ipconfigPath = "ipconfig.exe";
                }
                // Verb "runas" raises the UAC elevation prompt and works only with UseShellExecute
                // set to true. Process.Start does not wait, so success here only means ipconfig
                // was launched.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = ipconfigPath,
                    Arguments = "/flushdns",
                    WorkingDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                });
                status.Text = PelmeVia.Licensing.LanguageManager.Translate((string)"Очистка DNS-кэша запущена с запросом прав администратора");
            } catch (System.ComponentModel.Win32Exception ex) {
                // 1223 is ERROR_CANCELLED, raised when the user declines the UAC prompt. It is
                // reported in the status bar rather than as an error.
                if (ex.NativeErrorCode == 1223) {
                    status.Text = PelmeVia.Licensing.LanguageManager.Translate((string)"Очистка DNS-кэша отменена пользователем");
                } else {
                    Ui.ShowError((System.Windows.Forms.IWin32Window)(object)this, ex);
                }
            } catch (System.Exception ex2) {
                Ui.ShowError((System.Windows.Forms.IWin32Window)(object)this, ex2);
            }
        }

        private void LaunchElevated(string relativePath, string displayName) {
            try {
                string windowsDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
                string systemFolder = System.Environment.Is64BitOperatingSystem && !System.Environment.Is64BitProcess
                    ? "Sysnative" : "System32";
                // Path.Combine returns relativePath unchanged when it is already rooted. Any other
                // path is tried under the native system folder first.
                string executablePath = System.IO.Path.Combine(
                    System.IO.Path.Combine(windowsDirectory, systemFolder),
                    relativePath);
                // If the file is absent there, the bare path is left to the shell's normal search.
                if (!System.IO.File.Exists(executablePath)) {
                    executablePath = relativePath;
                }
                System.Diagnostics.ProcessStartInfo processStartInfo = new System.Diagnostics.ProcessStartInfo {
                    FileName = executablePath,
                    WorkingDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                    UseShellExecute = true,
                    Verb = "runas"
                };
                System.Diagnostics.Process.Start(processStartInfo);
                status.Text = displayName + " запущен с запросом прав администратора";
            } catch (System.ComponentModel.Win32Exception ex) {
                // As in ClearDnsCache, a declined UAC prompt (ERROR_CANCELLED) only updates the
                // status text.
                if (ex.NativeErrorCode == 1223) {
                    status.Text = "Запуск " + displayName + " отменён пользователем";
                } else {
                    Ui.ShowError((System.Windows.Forms.IWin32Window)(object)this, ex);
                }
            } catch (System.Exception ex2) {
                Ui.ShowError((System.Windows.Forms.IWin32Window)(object)this, ex2);
            }
        }

        private void SaveText(string text, string fileName) {
            using (System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog {
                Title = "Сохранить отчёт",
                FileName = fileName,
                Filter = "Текстовый файл (*.txt)|*.txt|Все файлы (*.*)|*.*"
            }) {
                // Cancelling writes nothing and leaves the status text unchanged.
                if (saveFileDialog.ShowDialog((System.Windows.Forms.IWin32Window)(object)this) != System.Windows.Forms.DialogResult.OK) {
                    return;
                }
                // The UTF-8 preamble lets text editors recognise the Cyrillic report as UTF-8. A
                // null text produces an empty file.
                System.IO.File.WriteAllText(saveFileDialog.FileName, text ?? "", (System.Text.Encoding)new System.Text.UTF8Encoding(true));
                status.Text = "Отчёт сохранён: " + saveFileDialog.FileName;
            }
        }

        private void SetBusy(string text, bool busy) {
            System.Windows.Forms.MethodInvoker releaseCursorOnUiThread = null;
            status.Text = text;
            // Busy state is applied at three levels: the application flag, the form flag and the
            // form cursor. Each one is cleared again when busy is false.
            System.Windows.Forms.Application.UseWaitCursor = busy;
            UseWaitCursor = busy;
            Cursor = busy ? System.Windows.Forms.Cursors.WaitCursor : System.Windows.Forms.Cursors.Default;
            if (!busy) {
                ResetWaitCursor(this);
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                // Also queue the reset through BeginInvoke so it runs again after the messages
                // already waiting on the UI thread. The handle check and the catch cover a form
                // that has no handle or loses it before the call.
                if (IsHandleCreated && !IsDisposed) {
                    try {
                        if (releaseCursorOnUiThread == null) {
                            releaseCursorOnUiThread = delegate {
                                System.Windows.Forms.Application.UseWaitCursor = false;
                                ResetWaitCursor(this);
                                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                            };
                        }
                        BeginInvoke(releaseCursorOnUiThread);
                    } catch (System.InvalidOperationException) {
                    }
                }
            }
        }

        private static void ResetWaitCursor(System.Windows.Forms.Control control) {
            if (control == null || control.IsDisposed) {
                return;
            }
            control.UseWaitCursor = false;
            // Only a cursor that is the shared WaitCursor instance is replaced, so controls with
            // their own cursor keep it. The recursion covers every descendant.
            if (object.ReferenceEquals(control.Cursor, System.Windows.Forms.Cursors.WaitCursor)) {
                control.Cursor = System.Windows.Forms.Cursors.Default;
            }
            foreach (System.Windows.Forms.Control child in control.Controls) {
                ResetWaitCursor(child);
            }
        }

        private static string SafeName(string value) {
            // Empty or whitespace names become "user". Otherwise every invalid file-name character
            // becomes '_', so "a:b" becomes "a_b".
            if (string.IsNullOrWhiteSpace(value)) {
                return "user";
            }
            foreach (char oldChar in System.IO.Path.GetInvalidFileNameChars()) {
                value = value.Replace(oldChar, '_');
            }
            return value;
        }

        // Removes the large whitespace canvas from the supplied artwork. The keyed
        // pixels are converted with MakeTransparent only after cropping.
        private static System.Drawing.Image LoadLogo() {
            try {
                using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("SolneVel.Logo.png")) {
                    if (stream == null) {
                        return null;
                    }
                    using (System.Drawing.Image loaded = System.Drawing.Image.FromStream(stream))
                    using (System.Drawing.Bitmap source = new System.Drawing.Bitmap(loaded)) {
                        int left = source.Width;
                        int top = source.Height;
                        int right = -1;
                        int bottom = -1;
                        // Sample every second pixel for a fast bounding box; the margin
                        // below includes anti-aliased edges skipped by the sampling step.
                        for (int y = 0; y < source.Height; y += 2) {
                            for (int x = 0; x < source.Width; x += 2) {
                                System.Drawing.Color color = source.GetPixel(x, y);
                                // A pixel counts as content only if alpha is above 16 and at least
                                // one channel is 245 or below. Near-white and near-transparent
                                // pixels are treated as background.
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
                        // When no content is found, an uncropped copy is returned, because source
                        // is disposed when the using block ends.
                        if (right < left || bottom < top) {
                            return new System.Drawing.Bitmap(source);
                        }
                        // The margin is a twentieth of the content width, at least 2 px. Example:
                        // content from x=100 to x=500 gives 20 px on each side, clamped to the
                        // image edges.
                        int margin = System.Math.Max(2, (right - left) / 20);
                        left = System.Math.Max(0, left - margin);
                        top = System.Math.Max(0, top - margin);
                        right = System.Math.Min(source.Width - 1, right + margin);
                        bottom = System.Math.Min(source.Height - 1, bottom + margin);
                        // The +1 is needed because right and bottom are inclusive pixel indices.
                        System.Drawing.Bitmap cropped = new System.Drawing.Bitmap(
                            right - left + 1, bottom - top + 1);
                        using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(cropped)) {
                            graphics.DrawImage(source,
                                new System.Drawing.Rectangle(0, 0, cropped.Width, cropped.Height),
                                new System.Drawing.Rectangle(left, top, cropped.Width, cropped.Height),
                                System.Drawing.GraphicsUnit.Pixel);
                        }
                        // Only exact white becomes transparent; near-white edge pixels stay
                        // opaque.
                        cropped.MakeTransparent(System.Drawing.Color.White);
                        return cropped;
                    }
                }
            } catch {
                // Any failure returns null, as a missing resource does, so callers must handle the
                // absence of a logo.
                return null;
            }
        }

        private static System.Windows.Forms.FlowLayoutPanel Bar() {
            return new System.Windows.Forms.FlowLayoutPanel {
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 43,
                Padding = new System.Windows.Forms.Padding(8, 7, 8, 3),
                WrapContents = false,
                AutoScroll = true
            };
        }

        private static System.Windows.Forms.Button Button(string text, System.EventHandler action) {
            var b = new System.Windows.Forms.Button {
                AutoSize = true,
                Height = 27,
                Text = PelmeVia.Licensing.LanguageManager.T(text),
                UseVisualStyleBackColor = true
            };
            b.Click += action;
            return b;
        }

        private static System.Windows.Forms.Button CompactButton(string text, int width, System.EventHandler action) {
            System.Windows.Forms.Button b = Button(text, action);
            // AutoSize must be off for the fixed Width to take effect.
            b.AutoSize = false;
            b.Width = width;
            b.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            return b;
        }
    }
}
