using System;
using System.IO;
using System.Text;

namespace PelmeVia.Tools
{
    /// <summary>
    /// Local log of domain admin actions that the admin-mode prompt promises: one tab-separated
    /// line per action under LocalApplicationData\PelmeVia\SolneVel.
    /// </summary>
    internal static class DomainAuditLog
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// Throws when the log cannot be opened for appending, so the caller can refuse the action
        /// before anything is changed.
        /// </summary>
        public static void EnsureWritable()
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath()));
                using (new FileStream(LogPath(), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { }
            }
        }

        public static void Append(string user, string controller, string action, string target, bool success, string message)
        {
            string line = string.Join("\t", new[]
            {
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Environment.UserName, Field(user), Field(controller),
                Field(action), Field(target), success ? "OK" : "ОШИБКА", Field(message)
            });
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath()));
                File.AppendAllText(LogPath(), line + Environment.NewLine, new UTF8Encoding(false));
            }
        }

        internal static string LogPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia", "SolneVel", "domain-audit.log");
        }

        /// <summary>
        /// Tabs and line breaks would split a line, so they become spaces.
        /// </summary>
        private static string Field(string value)
        {
            return (value ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
