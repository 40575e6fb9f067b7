/*
 * Connects the form to a domain controller. It checks the controller field, asks for credentials
 * in a modal dialog, and runs DomainAccountService.Connect on a background task. On success it
 * replaces any earlier session and locks the connection fields. On failure it re-enables the
 * connect button and shows a described error. In every case it clears the local credential
 * references and ends the busy state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelmeVia.Licensing;
using Microsoft.Win32;

namespace PelmeVia.Tools
{
    internal sealed partial class MainForm
    {
        private async System.Threading.Tasks.Task ConnectDomainAsync()
        {
            // Trim makes whitespace-only input count as empty, so the method stops before the
            // credentials dialog opens.
            string controller = domainController.Text.Trim();
            if (controller.Length == 0)
            {
                MessageBox.Show(this, LanguageManager.Translate("Введите адрес или DNS-имя контроллера домена."), "LSTools", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            string username = null;
            string password = null;
            using (DomainCredentialsDialog dialog = new DomainCredentialsDialog())
            {
                // Cancelling returns before any button is disabled or busy state is set, so the
                // form is left unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                username = dialog.UsernameValue;
                password = dialog.PasswordValue;
            }

            // Both buttons are disabled for the duration of the attempt, so a second connect
            // cannot start while this one is pending.
            domainConnectButton.Enabled = false;
            domainDisconnectButton.Enabled = false;
            SetBusy("Подключение к контроллеру домена…", true);

            try
            {
                // The lambda captures these copies rather than username and password, which the
                // finally block sets to null.
                string bindUsername = username;
                string bindPassword = password;
                string requestedDomain = domainName.Text.Trim();
                // StartNew runs the blocking connect off the calling thread; any exception it
                // throws is rethrown at the await and lands in the catch block.
                DomainConnectionInfo info = await System.Threading.Tasks.Task.Factory.StartNew(
                    () => DomainAccountService.Connect(
                        controller,
                        requestedDomain,
                        bindUsername,
                        bindPassword));

                // The old session is disposed only after the new connection succeeds, so a failed
                // attempt leaves any prior session in place.
                DisposeDomainSession();
                domainSession = new DomainCredentialSession(info, password);
                // Both fields are overwritten with the values the service returned, so the domain
                // field shows BaseDn rather than what was typed.
                domainController.Text = info.Controller;
                domainName.Text = info.BaseDn;
                domainController.Enabled = false;
                domainName.Enabled = false;
                domainConnectButton.Enabled = false;
                domainDisconnectButton.Enabled = true;
                domainConnectionStatus.ForeColor = Color.DarkGreen;
                domainConnectionStatus.Text = "Подключено: " + info.Controller + " · " + info.Username + " · " + info.BaseDn;
                status.Text = "Подключение к домену установлено";
                UpdateDomainAdminButtons();
            }
            catch (Exception error)
            {
                domainConnectionStatus.ForeColor = Color.DarkRed;
                domainConnectionStatus.Text = "Подключение не установлено";
                domainConnectButton.Enabled = true;
                Ui.ShowError(this, new InvalidOperationException(
                    DomainAccountService.DescribeError(error), error));
            }
            finally
            {
                password = null;
                username = null;
                // The final status depends on domainSession, so a failed attempt that leaves an
                // earlier session in place still reports the connected text.
                SetBusy(domainSession == null ? "Готово" : "Подключение к домену установлено", false);
            }
        }
    }
}
