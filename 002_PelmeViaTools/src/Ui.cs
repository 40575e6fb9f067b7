using System;
using System.Drawing;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace PelmeVia.Tools
{
    /// <summary>
    /// Colours shared by the windows and the one error box every handler uses.
    /// </summary>
    internal static class Ui
    {
        public static readonly Color Navy = Color.FromArgb(18, 44, 82);
        public static readonly Color Amber = Color.FromArgb(255, 193, 64);
        public static readonly Color ReportHighlight = Color.FromArgb(226, 236, 248);
        public static readonly Color NetworkText = Color.FromArgb(0, 84, 147);
        public static readonly Color IpAddressText = Color.FromArgb(0, 118, 72);
        public static readonly Color SuccessText = Color.FromArgb(0, 97, 0);
        public static readonly Color SuccessBackground = Color.FromArgb(223, 242, 223);
        public static readonly Color WarningText = Color.FromArgb(156, 0, 6);
        public static readonly Color WarningBackground = Color.FromArgb(255, 228, 228);

        /// <summary>
        /// Shows the exception's message in the current language. A null owner (Program's
        /// handlers) gives an unowned box.
        /// </summary>
        public static void ShowError(IWin32Window owner, Exception error)
        {
            string message = error == null || string.IsNullOrWhiteSpace(error.Message) ? "Неизвестная ошибка." : error.Message;
            MessageBox.Show(owner, LanguageManager.Translate(message), AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
