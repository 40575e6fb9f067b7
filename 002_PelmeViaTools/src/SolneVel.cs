/*
 * Lists and toggles Windows autostart items and reads local groups and users. Items come from the
 * Run and RunOnce registry keys and from the per-user and all-users Startup folders. Disabling a
 * registry item copies its value into a backup subkey under a private root and deletes the
 * original. Disabling a folder item moves the file into a sibling folder under a GUID prefix.
 * GetEntries fills in Kind, Hive, View, BackupId, FilePath and OriginalFolder, which are exactly
 * what SetEnabled needs to undo the change later. ReadGroups must run before ReadUsers, because
 * user membership is worked out from the member strings the group pass produces.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X500;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;

namespace PelmeVia.Tools
{
    /// <summary>
    /// Startup items are read fresh on every GetEntries call, and no state is held between calls.
    /// Enable and disable act only on the StartupEntry they are handed, so an entry from an old
    /// listing can fail if the item has since changed.
    /// </summary>
    internal static class StartupService
    {
        /// <summary>
        /// Relative path opened inside each hive and view, so HKCU and HKLM each keep their own
        /// backups.
        /// </summary>
        private const string DisabledRegistryRoot = @"Software\PelmeVia\SolneVel\DisabledStartup\Registry";
        /// <summary>
        /// Only these two keys are scanned in each hive and view.
        /// </summary>
        private static readonly string[] RegistryPaths = new string[] {
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce"
        };

        public static IList<StartupEntry> GetEntries()
        {
            var entries = new List<StartupEntry>();
            // Shared by every reader in one listing, and each reader builds its keys in its own
            // shape. As a result, one reader's keys never match another's.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // On a 64-bit system both views are read, 64-bit first, so redirected 32-bit keys are
            // also seen. A value visible through both views gets the same seen key and keeps the
            // 64-bit source.
            var views = Environment.Is64BitOperatingSystem
                ? new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new RegistryView[] { RegistryView.Registry32 };

            foreach (var view in views)
            {
                ReadRegistry(entries, seen, RegistryHive.CurrentUser, "Текущий пользователь", view);
                ReadRegistry(entries, seen, RegistryHive.LocalMachine, "Все пользователи", view);
                ReadDisabledRegistry(entries, seen, RegistryHive.CurrentUser, "Текущий пользователь", view);
                ReadDisabledRegistry(entries, seen, RegistryHive.LocalMachine, "Все пользователи", view);
            }
            ReadStartupFolder(entries, seen, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Текущий пользователь", false);
            ReadStartupFolder(entries, seen, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Все пользователи", true);

            // Descending on a bool puts enabled items first, then items are grouped by scope text
            // and sorted by name.
            return entries
                .OrderByDescending(delegate(StartupEntry e) { return e.IsEnabled; })
                .ThenBy(delegate(StartupEntry e) { return e.Scope; })
                .ThenBy(delegate(StartupEntry e) { return e.Name; })
                .ToList();
        }

        public static void SetEnabled(StartupEntry entry, bool enabled)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            // Asking for the state an entry already has is a no-op, even for the unknown-Kind case
            // below.
            if (entry.IsEnabled == enabled) return;
            // HKLM values and the common Startup folder are checked up front. This gives a
            // readable message instead of a registry or IO access failure partway through the
            // change.
            if (entry.RequiresAdministrator && !IsAdministrator())
                throw new UnauthorizedAccessException("Для изменения автозагрузки всех пользователей запустите SolneVel от имени администратора.");

            if (string.Equals(entry.Kind, "Registry", StringComparison.Ordinal))
            {
                if (enabled) EnableRegistry(entry); else DisableRegistry(entry);
            }
            else if (string.Equals(entry.Kind, "File", StringComparison.Ordinal))
            {
                if (enabled) EnableFile(entry); else DisableFile(entry);
            }
            else throw new InvalidOperationException("Неизвестный тип элемента автозагрузки.");
        }

        /// <summary>
        /// Checks the role on the current process token and returns false if the identity cannot be
        /// read.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        private static void ReadRegistry(List<StartupEntry> entries, HashSet<string> seen, RegistryHive hive, string scope, RegistryView view)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                {
                    foreach (var path in RegistryPaths)
                    {
                        using (var key = baseKey.OpenSubKey(path, false))
                        {
                            if (key == null) continue;
                            foreach (var name in key.GetValueNames())
                            {
                                // Environment variables are left unexpanded, so the command shows
                                // as stored and the seen key stays stable.
                                var value = Convert.ToString(key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                                // Example: a RunOnce value read through the 32-bit view gets the
                                // source text "Registry RunOnce (32-bit)".
                                var source = (path.EndsWith("RunOnce", StringComparison.OrdinalIgnoreCase) ? "Registry RunOnce" : "Registry Run") + " (" + (view == RegistryView.Registry64 ? "64-bit" : "32-bit") + ")";
                                // View and key path are left out of the key. The same name and
                                // command found in Run and RunOnce, or in both views, collapse
                                // into one entry. Only the first one read keeps its path and view.
                                var seenKey = scope + "|" + name + "|" + value;
                                if (seen.Add(seenKey))
                                    entries.Add(new StartupEntry {
                                        IsEnabled = true, Source = source, Scope = scope, Name = name, Command = value,
                                        RequiresAdministrator = hive == RegistryHive.LocalMachine, Kind = "Registry", Hive = hive, View = view,
                                        RegistryPath = path, ValueName = name });
                            }
                        }
                    }
                }
            }
            catch { }
        }

        private static void ReadDisabledRegistry(List<StartupEntry> entries, HashSet<string> seen, RegistryHive hive, string scope, RegistryView view)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var root = baseKey.OpenSubKey(DisabledRegistryRoot, false))
                {
                    if (root == null) return;
                    foreach (var id in root.GetSubKeyNames())
                    {
                        using (var item = root.OpenSubKey(id, false))
                        {
                            if (item == null) continue;
                            // These values are written by DisableRegistry, and the backup subkey
                            // name itself is the BackupId used to restore.
                            var originalPath = Convert.ToString(item.GetValue("OriginalPath"));
                            var originalName = Convert.ToString(item.GetValue("OriginalName"));
                            var data = Convert.ToString(item.GetValue("Data", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                            var source = Convert.ToString(item.GetValue("Source"));
                            // Older or hand-made backups without a Source value still get a
                            // readable label.
                            if (string.IsNullOrWhiteSpace(source)) source = "Registry (резерв SolneVel)";
                            // Backups are keyed by hive and backup id. A backup seen through both
                            // views appears twice in the raw reads but is added only once.
                            var key = "disabled|" + hive + "|" + id;
                            if (seen.Add(key))
                                entries.Add(new StartupEntry {
                                    IsEnabled = false, Source = source, Scope = scope, Name = originalName, Command = data,
                                    RequiresAdministrator = hive == RegistryHive.LocalMachine, Kind = "Registry", Hive = hive, View = view,
                                    RegistryPath = originalPath, ValueName = originalName, BackupId = id });
                        }
                    }
                }
            }
            catch { }
        }

        private static void ReadStartupFolder(List<StartupEntry> entries, HashSet<string> seen, string folder, string scope, bool requiresAdministrator)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
            try
            {
                foreach (var file in Directory.GetFiles(folder))
                {
                    var info = new FileInfo(file);
                    // desktop.ini and hidden or system files are not treated as startup items.
                    if (string.Equals(info.Name, "desktop.ini", StringComparison.OrdinalIgnoreCase) ||
                        (info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    var key = scope + "|folder|" + file;
                    if (seen.Add(key))
                        entries.Add(new StartupEntry {
                            IsEnabled = true, Source = "Папка Автозагрузка", Scope = scope, Name = Path.GetFileName(file), Command = file,
                            RequiresAdministrator = requiresAdministrator, Kind = "File", FilePath = file, OriginalFolder = folder });
                }
                // Disabled files live next to the Startup folder, not inside it, so the scan above
                // does not list them as enabled.
                var disabled = GetDisabledFolder(folder);
                if (!Directory.Exists(disabled)) return;
                foreach (var disabledFile in Directory.GetFiles(disabled))
                {
                    var fileName = Path.GetFileName(disabledFile);
                    // Strips the GUID prefix added by DisableFile. A GUID in "N" format has no
                    // underscores, so the first "__" is the separator. Example: "3f9c…e1__app.lnk"
                    // gives "app.lnk". A file with no "__" keeps its full name.
                    var split = fileName.IndexOf("__", StringComparison.Ordinal);
                    var name = split >= 0 ? fileName.Substring(split + 2) : fileName;
                    var disabledKey = scope + "|disabled-folder|" + disabledFile;
                    if (seen.Add(disabledKey))
                        entries.Add(new StartupEntry {
                            IsEnabled = false, Source = "Папка Автозагрузка", Scope = scope, Name = name, Command = Path.Combine(folder, name),
                            RequiresAdministrator = requiresAdministrator, Kind = "File", FilePath = disabledFile, OriginalFolder = folder });
                }
            }
            catch { }
        }

        private static void DisableRegistry(StartupEntry entry)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(entry.Hive, entry.View))
            using (var key = baseKey.OpenSubKey(entry.RegistryPath, true))
            {
                if (key == null) throw new InvalidOperationException("Исходный раздел реестра больше не существует.");
                // Read raw so that an expandable string is backed up with its variables intact. A
                // null here means the value was removed after the list was read.
                var value = key.GetValue(entry.ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (value == null) throw new InvalidOperationException("Запись автозагрузки больше не существует. Обновите список.");
                // The kind is kept so that, for example, an expandable string is restored with the
                // same kind rather than as plain text.
                var kind = key.GetValueKind(entry.ValueName);
                // A new id for each disable, so the same value disabled twice never overwrites an
                // older backup.
                var id = Guid.NewGuid().ToString("N");
                using (var root = baseKey.CreateSubKey(DisabledRegistryRoot))
                using (var item = root.CreateSubKey(id))
                {
                    item.SetValue("OriginalPath", entry.RegistryPath, RegistryValueKind.String);
                    item.SetValue("OriginalName", entry.ValueName, RegistryValueKind.String);
                    item.SetValue("Source", entry.Source, RegistryValueKind.String);
                    item.SetValue("Data", value, kind);
                    // Stored separately as a number because EnableRegistry reads the kind from
                    // here, not from Data.
                    item.SetValue("ValueKind", (int)kind, RegistryValueKind.DWord);
                    // Written for reference only, since nothing in this class reads it back.
                    item.SetValue("DisabledAt", DateTime.UtcNow.ToString("o"), RegistryValueKind.String);
                    // The original is deleted only after the backup is complete. If the delete
                    // fails, the backup is removed again so the item is not listed both enabled
                    // and disabled.
                    try { key.DeleteValue(entry.ValueName, true); }
                    catch { root.DeleteSubKeyTree(id, false); throw; }
                }
            }
        }

        private static void EnableRegistry(StartupEntry entry)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(entry.Hive, entry.View))
            using (var root = baseKey.OpenSubKey(DisabledRegistryRoot, true))
            {
                if (root == null || string.IsNullOrWhiteSpace(entry.BackupId))
                    throw new InvalidOperationException("Резервная запись SolneVel не найдена.");
                using (var item = root.OpenSubKey(entry.BackupId, false))
                {
                    if (item == null) throw new InvalidOperationException("Резервная запись SolneVel не найдена.");
                    var originalPath = Convert.ToString(item.GetValue("OriginalPath"));
                    var name = Convert.ToString(item.GetValue("OriginalName"));
                    var value = item.GetValue("Data", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    // Backups without ValueKind are restored as plain strings.
                    var kind = (RegistryValueKind)Convert.ToInt32(item.GetValue("ValueKind", (int)RegistryValueKind.String));
                    // CreateSubKey also recreates the Run or RunOnce key if it was deleted
                    // meanwhile.
                    using (var original = baseKey.CreateSubKey(originalPath))
                    {
                        // Registry value names are case-insensitive, so a live value with the same
                        // name in any case blocks the restore rather than being overwritten.
                        if (original.GetValueNames().Any(delegate(string n) { return string.Equals(n, name, StringComparison.OrdinalIgnoreCase); }))
                            throw new InvalidOperationException("В исходном разделе уже существует запись с таким именем. Восстановление отменено.");
                        original.SetValue(name, value, kind);
                    }
                }
                // The backup is deleted only after SetValue succeeds, so a failed restore leaves
                // the item still listed as disabled.
                root.DeleteSubKeyTree(entry.BackupId, false);
            }
        }

        private static void DisableFile(StartupEntry entry)
        {
            if (!File.Exists(entry.FilePath)) throw new FileNotFoundException("Файл автозагрузки больше не существует.", entry.FilePath);
            var disabled = GetDisabledFolder(entry.OriginalFolder);
            Directory.CreateDirectory(disabled);
            // The GUID prefix lets two files with the same name be disabled at once without
            // clashing.
            var target = Path.Combine(disabled, Guid.NewGuid().ToString("N") + "__" + Path.GetFileName(entry.FilePath));
            File.Move(entry.FilePath, target);
        }

        private static void EnableFile(StartupEntry entry)
        {
            if (!File.Exists(entry.FilePath)) throw new FileNotFoundException("Отключённый файл больше не существует.", entry.FilePath);
            Directory.CreateDirectory(entry.OriginalFolder);
            // entry.Name is the name with its GUID prefix stripped, so the file returns under its
            // original name.
            var target = Path.Combine(entry.OriginalFolder, entry.Name);
            // An existing file is never overwritten, and the disabled copy stays where it is.
            if (File.Exists(target)) throw new IOException("В папке автозагрузки уже существует файл с таким именем.");
            File.Move(entry.FilePath, target);
        }

        private static string GetDisabledFolder(string startupFolder)
        {
            var parent = Directory.GetParent(startupFolder);
            // Uses the Startup folder's parent. Only a folder with no parent falls back to nesting
            // the disabled folder inside it.
            return Path.Combine(parent == null ? startupFolder : parent.FullName, "SolneVel Disabled Startup");
        }
    }

    /// <summary>
    /// Reads the local SAM through the ADSI WinNT provider and flattens members and groups into
    /// comma-joined strings for display.
    /// </summary>
    internal static class LocalAccountService
    {
        public static IList<LocalGroupInfo> ReadGroups()
        {
            var result = new List<LocalGroupInfo>();
            // The computer object's children include users, groups and other object types, which
            // are filtered by SchemaClassName below.
            using (var root = new System.DirectoryServices.DirectoryEntry("WinNT://" + Environment.MachineName + ",computer"))
            {
                foreach (System.DirectoryServices.DirectoryEntry child in root.Children)
                {
                    // Each enumerated child is disposed after use, including the ones skipped by
                    // the filter.
                    using (child)
                    {
                        if (!string.Equals(child.SchemaClassName, "group", StringComparison.OrdinalIgnoreCase)) continue;
                        var members = new List<string>();
                        try
                        {
                            // Members is a late-bound ADSI call, and each member's Name is read
                            // through reflection. If any step fails, the group is still listed
                            // with the members gathered so far.
                            foreach (var member in (System.Collections.IEnumerable)child.Invoke("Members", null))
                            {
                                var name = Convert.ToString(member.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, member, null));
                                if (!string.IsNullOrWhiteSpace(name)) members.Add(name);
                            }
                        }
                        catch { }
                        members.Sort(StringComparer.CurrentCultureIgnoreCase);
                        // The ", " separator here must match the one ReadUsers splits on.
                        result.Add(new LocalGroupInfo { Name = child.Name, Description = ReadProperty(child, "Description"), Members = string.Join(", ", members.ToArray()) });
                    }
                }
            }
            return result.OrderBy(delegate(LocalGroupInfo g) { return g.Name; }).ToList();
        }

        /// <summary>
        /// groups must come from ReadGroups. Membership is found by matching this user's name
        /// against each group's member string. Example: Members "Admin, Guest" gives a user named
        /// guest that group.
        /// </summary>
        public static IList<LocalUserInfo> ReadUsers(IList<LocalGroupInfo> groups)
        {
            var result = new List<LocalUserInfo>();
            using (var root = new System.DirectoryServices.DirectoryEntry("WinNT://" + Environment.MachineName + ",computer"))
            {
                foreach (System.DirectoryServices.DirectoryEntry child in root.Children)
                {
                    using (child)
                    {
                        if (!string.Equals(child.SchemaClassName, "user", StringComparison.OrdinalIgnoreCase)) continue;
                        bool disabled = false;
                        // If the flag cannot be read, the account is reported as active.
                        try { disabled = Convert.ToBoolean(child.InvokeGet("AccountDisabled")); } catch { }
                        var memberOf = new List<string>();
                        foreach (var group in groups)
                        {
                            var names = (group.Members ?? "").Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
                            if (names.Any(delegate(string m) { return string.Equals(m, child.Name, StringComparison.OrdinalIgnoreCase); })) memberOf.Add(group.Name);
                        }
                        result.Add(new LocalUserInfo {
                            Name = child.Name,
                            FullName = ReadProperty(child, "FullName"),
                            Description = ReadProperty(child, "Description"),
                            Status = disabled ? "Отключена" : "Активна",
                            Groups = string.Join(", ", memberOf.ToArray())
                        });
                    }
                }
            }
            return result.OrderBy(delegate(LocalUserInfo u) { return u.Name; }).ToList();
        }

        private static string ReadProperty(System.DirectoryServices.DirectoryEntry entry, string name)
        {
            // Missing or unreadable properties come back as an empty string, so callers never get
            // null.
            try { return Convert.ToString(entry.Properties[name].Value); } catch { return ""; }
        }
    }
}
