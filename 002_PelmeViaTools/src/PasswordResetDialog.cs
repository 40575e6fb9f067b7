/*
 * Modal dialog that asks for a new domain password twice and whether to force a change at next
 * logon. The OK handler accepts only a non-empty password that matches its confirmation exactly.
 * It then copies the values into PasswordValue and RequireChangeValue and closes with
 * DialogResult.OK. Cancel or Esc closes without setting them. Callers must read PasswordValue
 * before disposing the dialog, because Dispose clears it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelmeVia.Tools
{
    sealed class PasswordResetDialog : Form
    {
        public string PasswordValue { get; private set; }
        public bool RequireChangeValue { get; private set; }

        private readonly TextBox password = new TextBox();
        private readonly TextBox confirmation = new TextBox();
        private readonly CheckBox requireChange = new CheckBox();

        public PasswordResetDialog(string accountName)
        {
            Text = PelmeVia.Licensing.LanguageManager.T("Сброс пароля доменной учётной записи");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(500, 245);
            Font = new Font("Segoe UI", 9F);

            Label description = new Label();
            description.Left = 14; description.Top = 12; description.Width = 470; description.Height = 42;
            description.Text = PelmeVia.Licensing.LanguageManager.T("Новый пароль будет установлен для:") + " " + accountName;

            Label passwordLabel = new Label(); passwordLabel.AutoSize = true; passwordLabel.Left = 14; passwordLabel.Top = 67;
            passwordLabel.Text = PelmeVia.Licensing.LanguageManager.T("Новый пароль:");
            password.SetBounds(145, 63, 337, 24); password.UseSystemPasswordChar = true;
            Label confirmLabel = new Label(); confirmLabel.AutoSize = true; confirmLabel.Left = 14; confirmLabel.Top = 103;
            confirmLabel.Text = PelmeVia.Licensing.LanguageManager.T("Повторите пароль:");
            confirmation.SetBounds(145, 99, 337, 24); confirmation.UseSystemPasswordChar = true;
            requireChange.SetBounds(14, 139, 468, 28);
            // The checkbox starts ticked, so RequireChangeValue is true unless the user clears it.
            requireChange.Text = PelmeVia.Licensing.LanguageManager.T("Потребовать смену пароля при следующем входе"); requireChange.Checked = true;

            // OK has no DialogResult of its own, so the form stays open when the handler rejects
            // input and closes only through the explicit assignment in the handler.
            Button ok = new Button(); ok.Text = PelmeVia.Licensing.LanguageManager.T("Сбросить пароль"); ok.Left = 282; ok.Top = 194; ok.Width = 110; ok.Height = 30;
            Button cancel = new Button(); cancel.Text = PelmeVia.Licensing.LanguageManager.T("Отмена"); cancel.Left = 400; cancel.Top = 194; cancel.Width = 82; cancel.Height = 30; cancel.DialogResult = DialogResult.Cancel;
            ok.Click += delegate
            {
                // Ordinal comparison is exact and case-sensitive: "Abc1" and "abc1" are rejected
                // as a mismatch.
                if (password.TextLength == 0 || !string.Equals(password.Text, confirmation.Text, StringComparison.Ordinal))
                {
                    MessageBox.Show(this, PelmeVia.Licensing.LanguageManager.T("Пароли не заполнены или не совпадают."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                PasswordValue = password.Text;
                RequireChangeValue = requireChange.Checked;
                // The text boxes are emptied once the value is copied out, leaving the password
                // only in PasswordValue.
                password.Clear(); confirmation.Clear();
                DialogResult = DialogResult.OK; Close();
            };

            Controls.Add(description); Controls.Add(passwordLabel); Controls.Add(password); Controls.Add(confirmLabel); Controls.Add(confirmation); Controls.Add(requireChange); Controls.Add(ok); Controls.Add(cancel);
            // Enter runs the OK handler and Esc triggers Cancel.
            AcceptButton = ok; CancelButton = cancel;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // This runs only on explicit disposal, not on finalization, so both boxes and the
                // stored value are emptied when the form is disposed.
                password.Clear(); confirmation.Clear(); PasswordValue = null;
            }
            base.Dispose(disposing);
        }
    }
}
