/*
 * Modal dialog that collects an Active Directory username and password for a session. On Continue
 * it requires a non-blank username and a non-empty password. It then copies the trimmed username
 * and the password as typed into properties, clears the password box and closes with OK. Cancel
 * closes through the button's own DialogResult. Callers must read PasswordValue after ShowDialog
 * returns OK and before disposing the dialog, because Dispose nulls it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace PelmeVia.Tools
{
    internal sealed class DomainCredentialsDialog : Form
    {
        public string UsernameValue { get; private set; }
        /// <summary>
        /// Plaintext password, set only by the Continue handler and reset to null on disposal.
        /// </summary>
        public string PasswordValue { get; private set; }

        private readonly TextBox username = new TextBox();
        private readonly TextBox password = new TextBox();

        public DomainCredentialsDialog()
        {
            Text = LanguageManager.T("Учётные данные Active Directory");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(455, 205);
            Font = new Font("Segoe UI", 9F);

            var info = new Label
            {
                AutoSize = false,
                Left = 14, Top = 12, Width = 425, Height = 45,
                Text = LanguageManager.T("Введите DOMAIN\\user или user@example.local. Данные используются для текущего сеанса подключения и не сохраняются на диске.")
            };

            var usernameLabel = new Label { AutoSize = true, Left = 14, Top = 69, Text = LanguageManager.T("Пользователь:") };
            username.SetBounds(115, 65, 322, 24);
            var passwordLabel = new Label { AutoSize = true, Left = 14, Top = 104, Text = LanguageManager.T("Пароль:") };
            password.SetBounds(115, 100, 322, 24);
            password.UseSystemPasswordChar = true;

            // DialogResult.None keeps a click or Enter (AcceptButton) from closing the form before
            // validation; the handler sets OK itself once input passes.
            var ok = new Button { Text = LanguageManager.T("Продолжить"), DialogResult = DialogResult.None, Left = 237, Top = 153, Width = 105 };
            var cancel = new Button { Text = LanguageManager.T("Отмена"), DialogResult = DialogResult.Cancel, Left = 350, Top = 153, Width = 87 };
            ok.Click += delegate
            {
                // A whitespace-only username is rejected, but the password is checked by length
                // only, so a password of spaces is accepted and never trimmed.
                if (String.IsNullOrWhiteSpace(username.Text) || password.TextLength == 0)
                {
                    MessageBox.Show(this, LanguageManager.Translate("Введите имя пользователя и пароль."), "LSTools", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                UsernameValue = username.Text.Trim();
                PasswordValue = password.Text;
                // Clears the text box after copying, leaving PasswordValue as the dialog's only
                // plaintext copy.
                password.Clear();
                DialogResult = DialogResult.OK;
                Close();
            };

            Controls.Add(info); Controls.Add(usernameLabel); Controls.Add(username);
            Controls.Add(passwordLabel); Controls.Add(password); Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
        }

        protected override void Dispose(bool disposing)
        {
            // Clears the secret only on the managed-dispose path, where the text box is still
            // usable.
            if (disposing)
            {
                password.Clear();
                PasswordValue = null;
            }
            base.Dispose(disposing);
        }
    }
}
