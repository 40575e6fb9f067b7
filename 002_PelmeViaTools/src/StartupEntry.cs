/*
 * One row of a startup-item list. Status and Permission are read-only captions computed from
 * IsEnabled and RequiresAdministrator, so changing a flag changes the shown text. The hidden
 * properties carry the registry hive, view, key path and value name, the file path and folder, and
 * the backup id that identify the entry behind the row.
 */
using System.ComponentModel;
using System.Security.Principal;
using Microsoft.Win32;

namespace PelmeVia.Tools
{
    sealed class StartupEntry
    {
        [DisplayName("Статус")]
        public string Status { get { return IsEnabled ? "Включена" : "Отключена"; } }

        [DisplayName("Источник")]
        public string Source { get; set; }

        [DisplayName("Область")]
        public string Scope { get; set; }

        [DisplayName("Имя")]
        public string Name { get; set; }

        [DisplayName("Команда / путь")]
        public string Command { get; set; }

        [DisplayName("Права")]
        public string Permission { get { return RequiresAdministrator ? "Администратор" : "Текущий пользователь"; } }

        /// <summary>
        /// Not shown as a column; the visible Status text is derived from it.
        /// </summary>
        [Browsable(false)] public bool IsEnabled { get; set; }
        [Browsable(false)] public bool RequiresAdministrator { get; set; }
        [Browsable(false)] public string Kind { get; set; }
        [Browsable(false)] public RegistryHive Hive { get; set; }
        [Browsable(false)] public RegistryView View { get; set; }
        [Browsable(false)] public string RegistryPath { get; set; }
        [Browsable(false)] public string ValueName { get; set; }
        [Browsable(false)] public string BackupId { get; set; }
        [Browsable(false)] public string FilePath { get; set; }
        [Browsable(false)] public string OriginalFolder { get; set; }
    }
}
