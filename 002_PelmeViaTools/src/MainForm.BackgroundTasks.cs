/*
 * Background work for the main form: each handler shows a busy status, runs the slow read or
 * change on a pool thread through Task.Factory.StartNew, then binds the result to a grid or text
 * box once the await returns on the UI thread, and resets the status in finally. Local event logs,
 * service commands, local users and groups, and domain lookups, issue lists, lockout events and
 * admin actions follow this pattern. Domain work goes through domainSession when one exists,
 * otherwise through the static DomainAccountService with null credentials. currentDomainAccount
 * and currentDomainListFilter keep the last result, so lockout search and admin actions act on it
 * and refresh the same view.
 */
using PelmeVia.Licensing;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelmeVia.Tools
{
    sealed partial class MainForm : Form
    {
        private async Task RefreshEventLogAsync()
        {
            string name = Convert.ToString(eventLogName.SelectedItem);
            // The items are translated with the interface ("System" shows as "Система"), so the log
            // itself is picked by position, in the order CreateEventsTab adds them.
            string log = eventLogName.SelectedIndex == 1 ? "Application" : "System";
            // The translated item text is used only in the status message; the log itself comes
            // from the index above.
            SetBusy("Чтение журнала " + name + "…", true);
            try
            {
                // Reading many entries can be slow, so it runs on a pool thread; the grid is
                // assigned only after the await, back on the UI thread.
                DataTable table = await Task.Factory.StartNew(() => CollectEventLog(log));
                eventGrid.DataSource = table;
                AutoColumns(eventGrid);
                // A weight of 300 against the default 100 gives the message column the largest
                // share of spare width when the grid's columns fill it.
                if (eventGrid.Columns.Contains("Сообщение"))
                    eventGrid.Columns["Сообщение"].FillWeight = 300f;
            }
            catch (Exception ex) { Ui.ShowError(this, ex); }
            finally { SetBusy("Готово", false); }
        }

        /// <summary>
        /// The newest 200 entries of the log, newest first, read backwards from the last entry.
        /// </summary>
        internal static DataTable CollectEventLog(string name)
        {
            // Time and code are typed DateTime and long, so grid sorting orders them by value
            // rather than as text; the other columns hold strings.
            DataTable table = new DataTable();
            table.Columns.Add("Время", typeof(DateTime));
            table.Columns.Add("Уровень");
            table.Columns.Add("Источник");
            table.Columns.Add("Код", typeof(long));
            table.Columns.Add("Сообщение");
            using (System.Diagnostics.EventLog log = new System.Diagnostics.EventLog(name))
            {
                // Stops at 200 rows or after index 0, whichever comes first; for a log of 1000
                // entries it reads indexes 999 down to 800, and an empty log gives an empty table.
                for (int index = log.Entries.Count - 1; index >= 0 && table.Rows.Count < 200; index--)
                {
                    System.Diagnostics.EventLogEntry entry = log.Entries[index];
                    // The low 16 bits of InstanceId are the event ID shown by Event Viewer.
                    table.Rows.Add(entry.TimeGenerated, entry.EntryType.ToString(), entry.Source, entry.InstanceId & 0xFFFFL, entry.Message);
                }
            }
            return table;
        }

        /// <summary>
        /// Runs the command for the selected service off the UI thread, asking first when confirm
        /// is set, then reloads the lists whatever the outcome.
        /// </summary>
        private async Task ServiceCommandAsync(Action<string> command, bool confirm)
        {
            // With no selected service the method returns before any prompt or busy state.
            string name = SelectedServiceName();
            if (string.IsNullOrWhiteSpace(name)) return;
            // No is the default button, so Enter does not stop or disable the service.
            if (confirm && MessageBox.Show(this, LanguageManager.T("Изменить состояние службы?") + "\r\n\r\n" + name, "SolneVel",
                                           MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            SetBusy("Управление службой " + name + "…", true);
            // An exception thrown by the command comes back through the await and is shown by the
            // catch below.
            try { await Task.Factory.StartNew(() => command(name)); }
            catch (Exception ex) { Ui.ShowError(this, ex); }
            finally { SetBusy("Готово", false); }
            // Runs after the finally block on both success and failure, outside the try, so the
            // lists show the service's real state after the attempt.
            RefreshProcessesAndServices();
        }

        private async Task RunDomainUserSearchAsync(string login)
        {
            if (string.IsNullOrWhiteSpace(login)) return;
            // SearchDomainAccount takes its input from the query box, not from a parameter, so the
            // login is written there first.
            domainQuery.Text = login;
            await SearchDomainAccount();
        }

        /// <summary>
        /// Grid headers follow the interface language, so the cell is found under the Russian,
        /// English or current header.
        /// </summary>
        private static string GetLocalizedValue(DataGridViewRow row, string russianHeader, string englishHeader)
        {
            // The Russian header passed through the active language, for grids whose headers were
            // translated when built.
            string currentHeader = LanguageManager.T(russianHeader);
            foreach (DataGridViewCell cell in row.Cells)
            {
                string header = cell.OwningColumn.HeaderText;
                // The first matching column wins; Convert.ToString turns a null cell value into an
                // empty string.
                if (header == russianHeader || header == englishHeader || header == currentHeader) return Convert.ToString(cell.Value);
            }
            // Null means no column carries any of the three headers.
            return null;
        }

        private async Task RefreshLocalAsync()
        {
            SetBusy("Чтение локальных пользователей…", true);
            try
            {
                var result = await Task.Factory.StartNew(
                    () =>
                    {
                        // Groups are read first because reading users takes the group list as
                        // input.
                        IList<LocalGroupInfo> localGroups = LocalAccountService.ReadGroups();
                        IList<LocalUserInfo> localUsers = LocalAccountService.ReadUsers(localGroups);
                        // A tuple brings both lists back through one task, so the two grids are
                        // filled together.
                        return Tuple.Create(localUsers, localGroups);
                    });

                localUserGrid.DataSource = new SortableBindingList<LocalUserInfo>(result.Item1);
                localGroupGrid.DataSource = new SortableBindingList<LocalGroupInfo>(result.Item2);
                AutoColumns(localUserGrid);
                AutoColumns(localGroupGrid);
            }
            catch (Exception ex) { Ui.ShowError(this, ex); }
            finally { SetBusy("Готово", false); }
        }

        private async Task SearchDomainAccount()
        {
            // Control values are read here on the UI thread, since the task's lambda runs on
            // another thread and must not touch controls.
            string query = domainQuery.Text.Trim();
            string domain = domainName.Text.Trim();
            // Copied to a local so the task keeps using the same session even if the field is
            // replaced while it runs.
            DomainCredentialSession session = domainSession;
            // When no controller is typed and no session exists, the search falls through to
            // DomainAccountService with null credentials.
            if (session == null && domainController.Text.Trim().Length > 0)
            {
                MessageBox.Show(this, LanguageManager.Translate("Сначала нажмите «Подключиться» и введите учётные данные домена."), "SolneVel",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SetBusy("Проверка доменной учётной записи…", true);
            // The previous account is cleared and the admin buttons updated before searching, so
            // they cannot act on a stale account during or after a failed search.
            currentDomainAccount = null;
            UpdateDomainAdminButtons();
            domainOverview.Clear();
            domainGroupGrid.DataSource = null;
            try
            {
                DomainSearchResult result = await Task.Factory.StartNew(() => session == null
                    ? DomainAccountService.Search(query, domain, null, null, null)
                    : session.Search(query));

                if (result.Matches.Count == 0)
                {
                    // Shows the search scope returned in DomainPath, which helps tell a wrong
                    // login from a wrong domain.
                    domainOverview.Text = LanguageManager.T("Учётная запись не найдена.") + "\r\n" + LanguageManager.T("Область поиска:") + " " + result.DomainPath;
                    return;
                }

                // Several matches select nothing: currentDomainAccount stays null and the user is
                // asked to narrow the query.
                if (result.Matches.Count > 1)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(LanguageManager.T("Найдено несколько учётных записей. Уточните логин или UPN:"));
                    sb.AppendLine();
                    foreach (DomainAccountInfo match in result.Matches)
                        sb.AppendLine("• " + match.DisplayName + " — " + match.SamAccountName + " — " + match.UserPrincipalName + " — " + match.OrganizationalUnit);
                    domainOverview.Text = sb.ToString();
                    return;
                }

                currentDomainAccount = result.Matches[0];
                RenderDomainAccount(currentDomainAccount, result.DomainPath);
                UpdateDomainAdminButtons();
            }
            catch (Exception ex)
            {
                // Search errors go into the overview box through DescribeError rather than a
                // dialog.
                domainOverview.Text = LanguageManager.T("Ошибка проверки:") + " " + LanguageManager.Translate(DomainAccountService.DescribeError(ex));
            }
            finally { SetBusy("Готово", false); }
        }

        private async Task SearchDomainAccounts(DomainIssueFilter? filter)
        {
            string domain = domainName.Text.Trim();
            int inactiveDays = (int)domainInactiveDays.Value;
            DomainCredentialSession session = domainSession;

            if (session == null && domainController.Text.Trim().Length > 0)
            {
                MessageBox.Show(this, LanguageManager.T("Сначала подключитесь к указанному контроллеру домена."), "SolneVel",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A null filter means listing every user; a value means searching for that kind of
            // problem account.
            SetBusy(filter.HasValue ? "Поиск доменных учётных записей…" : "Получение списка пользователей домена…", true);
            try
            {
                IList<DomainAccountSummary> results = await Task.Factory.StartNew(() => filter.HasValue
                    ? (session == null
                        ? DomainAccountService.SearchIssues(domain, null, null, null, filter.Value, inactiveDays)
                        : session.SearchIssues(filter.Value, inactiveDays))
                    : (session == null
                        ? DomainAccountService.SearchAllUsers(domain, null, null, null)
                        : session.SearchAllUsers()));

                // Stored only after a successful search, so an admin action later repeats exactly
                // this list.
                currentDomainListFilter = filter;
                domainIssueGrid.DataSource = new SortableBindingList<DomainAccountSummary>(results);
                AutoColumns(domainIssueGrid);
                // Tab 1 is the list tab; ExecuteDomainAdminAction checks this index to choose
                // which view to refresh.
                domainResultTabs.SelectedIndex = 1;
                status.Text = (filter.HasValue ? LanguageManager.T("Найдено проблемных учётных записей:") : "Пользователей домена:") + " " + results.Count;
                UpdateDomainAdminButtons();
            }
            catch (Exception ex) { Ui.ShowError(this, new InvalidOperationException(DomainAccountService.DescribeError(ex), ex)); }
            finally { SetBusy(status.Text, false); }
        }

        private async Task SearchDomainLockoutEvents()
        {
            // Controller event logs are read only through a credential session, never through the
            // static path.
            if (domainSession == null)
            {
                MessageBox.Show(this, LanguageManager.T("Для чтения журналов контроллеров подключитесь с доменными учётными данными."), "SolneVel",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (currentDomainAccount == null)
            {
                MessageBox.Show(this, LanguageManager.T("Сначала выберите и проверьте доменную учётную запись."), "SolneVel",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SetBusy("Чтение событий блокировки 4740 на контроллерах домена…", true);
            try
            {
                // Looks up events for the SamAccountName of the account last found by
                // SearchDomainAccount.
                DomainLockoutSearchResult result = await Task.Factory.StartNew(() => domainSession.FindLockoutEvents(currentDomainAccount.SamAccountName));
                domainLockoutGrid.DataSource = new SortableBindingList<DomainLockoutEventInfo>(result.Events);
                AutoColumns(domainLockoutGrid);
                domainResultTabs.SelectedIndex = 2;
                // Warnings from controllers that could not be read are added under the account
                // overview, each passed through Translate.
                if (result.Warnings.Count > 0)
                    domainOverview.AppendText(Environment.NewLine + Environment.NewLine +
                        "ПРЕДУПРЕЖДЕНИЯ ЧТЕНИЯ ЖУРНАЛОВ:" + Environment.NewLine +
                        string.Join(Environment.NewLine, result.Warnings.Select(LanguageManager.Translate).ToArray()));
                status.Text = result.Events.Count == 0
                    ? LanguageManager.T("События блокировки 4740 не найдены или недоступны")
                    : LanguageManager.T("Найдено событий блокировки:") + " " + result.Events.Count;
            }
            catch (Exception ex) { Ui.ShowError(this, ex); }
            finally { SetBusy(status.Text, false); }
        }

        private async Task ExecuteDomainAdminAction(DomainAdminAction action)
        {
            string targetDistinguishedName;
            string targetName;
            bool isDisabled;
            bool isLocked;

            // Requires admin mode, a live session and a resolvable target; the disabled and locked
            // flags are read but not used by this method.
            if (!domainAdminMode.Checked || domainSession == null || !TryGetDomainAdminTarget(out targetDistinguishedName, out targetName, out isDisabled, out isLocked))
            {
                MessageBox.Show(this, LanguageManager.T("Включите административный режим и выберите пользователя."), "SolneVel",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string passwordValue = null;
            bool requirePasswordChange = false;

            // Only a password reset asks for a new password; cancelling that dialog ends the
            // action before the confirmation prompt.
            if (action == DomainAdminAction.ResetPassword)
            {
                using (PasswordResetDialog dialog = new PasswordResetDialog(targetName))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    passwordValue = dialog.PasswordValue;
                    requirePasswordChange = dialog.RequireChangeValue;
                }
            }

            string actionText = DomainActionText(action);
            string question = actionText + ": " + targetName + "?";
            // No is the default button, so Enter alone never performs the action.
            if (MessageBox.Show(this, question, "SolneVel",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                passwordValue = null;
                return;
            }

            // Session and connection are captured once, so the action and both audit entries use
            // the same account and controller.
            DomainCredentialSession session = domainSession;
            DomainConnectionInfo connection = session.Connection;
            bool performed = false;

            try
            {
                // Checked before the busy state and the action, so a log that cannot be written
                // sends control to the catch before the controller is touched.
                DomainAuditLog.EnsureWritable();
                SetBusy(actionText + "…", true);
                // A local copy is what the lambda captures.
                string password = passwordValue;
                await Task.Factory.StartNew(() => session.PerformAdminAction(targetDistinguishedName, action, password, requirePasswordChange));
                // Set as soon as the controller call returns, so a later failure in the audit
                // write or refresh is not logged as a failed action.
                performed = true;
                status.Text = actionText + ": " + LanguageManager.T("выполнено");
                DomainAuditLog.Append(connection.Username, connection.Controller, actionText,
                    targetName + " | " + targetDistinguishedName, true, "Выполнено");
                // Refreshes the view the user is on: tab 1 repeats the last list filter, any other
                // tab searches again for the query in the box.
                if (domainResultTabs.SelectedIndex == 1) await SearchDomainAccounts(currentDomainListFilter);
                else await SearchDomainAccount();
            }
            catch (Exception ex)
            {
                // Writing the failure entry is wrapped separately so that an audit log error
                // cannot replace the original exception shown to the user. An action the
                // controller already performed is not recorded as failed; the status says it was
                // done and the error shows why its entry was not written.
                if (!performed) try
                {
                    DomainAuditLog.Append(connection.Username, connection.Controller, actionText,
                        targetName + " | " + targetDistinguishedName, false, ex.Message);
                }
                catch { }
                Ui.ShowError(this, new InvalidOperationException(DomainAccountService.DescribeError(ex), ex));
            }
            finally { passwordValue = null; SetBusy(status.Text, false); }
        }

    }
}
