/*
 * Reads and changes Active Directory user accounts over LDAP, using either the supplied
 * credentials or the caller's own Windows identity. The public entry points normalize the
 * controller address and resolve a base DN, either from the domain text or from the controller's
 * RootDSE. They then bind through CreateDirectoryEntry and BuildLdapPath. Every search row passes
 * through BuildAccount, which turns raw attributes into status flags, display strings, group lists
 * and warnings; summaries are cut down from the same object. Lockout history comes from the
 * Security event logs of the controllers found in the directory, read under a LogonUser token.
 * PerformAdminAction writes lockout, enable/disable and password changes to one user object inside
 * the connected base DN.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace PelmeVia.Tools
{
    /// <summary>
    /// The class holds no state apart from constants and PrivilegedNames, so every call opens and
    /// disposes its own directory binds, and credentials must be passed again on each call.
    /// </summary>
    static class DomainAccountService
    {
        /// <summary>
        /// These are userAccountControl bit masks. BuildAccount tests Lockout and PasswordExpired
        /// against the computed attribute msDS-User-Account-Control-Computed, and the other two
        /// against userAccountControl itself. PerformAdminAction sets or clears AccountDisabled.
        /// </summary>
        const int AccountDisabled = 0x0002;
        const int Lockout = 0x0010;
        const int PasswordNeverExpires = 0x00010000;
        const int PasswordExpired = 0x00800000;

        /// <summary>
        /// These are the LogonUser arguments for RunWithCredentials. Logon type 9 (new credentials)
        /// produces a token that keeps the local identity but presents the given credentials to
        /// remote machines. Provider value 3 is the provider used together with that logon type.
        /// </summary>
        const int Logon32LogonNewCredentials = 9;
        const int Logon32ProviderWinNt50 = 3;

        /// <summary>
        /// SetLastError is set so that Marshal.GetLastWin32Error can put the failure code into the
        /// Win32Exception thrown by RunWithCredentials.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LogonUser(
            string username,
            string domain,
            string password,
            int logonType,
            int logonProvider,
            out IntPtr token);

        /// <summary>
        /// Releases the token handle that LogonUser returns. RunWithCredentials calls it in its
        /// finally block.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Checks the credentials against a named controller before the other calls are used. The
        /// controller is mandatory here, because NormalizeController throws on blank input. Reading
        /// NativeObject forces the bind to the base DN, so a wrong password or an unreachable host
        /// fails now instead of on a later search.
        /// </summary>
        public static DomainConnectionInfo Connect(
            string controller,
            string domain,
            string username,
            string password)
        {
            string normalizedController = NormalizeController(controller);
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentException("Введите DOMAIN\\user или user@example.local.");
            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("Введите пароль.");

            // When domain is blank, ResolveBaseDn already binds to RootDSE with these credentials.
            // Bad credentials can therefore fail here, before the explicit bind below.
            string baseDn = ResolveBaseDn(domain, normalizedController, username, password);
            string ldapPath = BuildLdapPath(normalizedController, baseDn);

            // DirectoryEntry binds lazily. Touching NativeObject performs the bind, and the entry
            // is disposed right away because only the success of that bind matters.
            using (DirectoryEntry entry = CreateDirectoryEntry(ldapPath, username, password))
            {
                object native = entry.NativeObject;
                if (native == null)
                    throw new InvalidOperationException("Контроллер домена не вернул объект каталога.");
            }

            // The password is not kept in the returned object, so callers must supply it again to
            // every later method.
            return new DomainConnectionInfo
            {
                Controller = normalizedController,
                BaseDn = baseDn,
                Username = username.Trim()
            };
        }

        /// <summary>
        /// Finds at most 20 users. A blank controller is allowed here, unlike in Connect. The first
        /// attempt loads the computed attributes plus tokenGroups. A COMException triggers a plain
        /// retry whose matches carry an extra warning. If the retry fails as well, the message
        /// lists the retry error first and then the original error, and the retry exception becomes
        /// the inner exception.
        /// </summary>
        public static DomainSearchResult Search(
            string query,
            string domain,
            string controller,
            string username,
            string password)
        {
            if (string.IsNullOrWhiteSpace(query))
                throw new ArgumentException("Введите логин, UPN, имя или электронную почту.");

            string normalizedController = string.IsNullOrWhiteSpace(controller) ? null : NormalizeController(controller);
            string baseDn = ResolveBaseDn(domain, normalizedController, username, password);
            DomainSearchResult result;
            try
            {
                // Only a COMException leads to the retry. Argument errors and other exception
                // types propagate unchanged.
                return ExecuteSearch(query, baseDn, normalizedController, username, password, true);
            }
            catch (COMException comError)
            {
                // Некоторые Read-only контроллеры и облегчённые сценарии не отдают
                // вычисляемые атрибуты. Повторяем обычный поиск, не скрывая первопричину.
                try
                {
                    result = ExecuteSearch(query, baseDn, normalizedController, username, password, false);
                    foreach (DomainAccountInfo match in result.Matches)
                    {
                        // Inserting at index 0 places this warning ahead of the warnings
                        // BuildAccount has already added.
                        match.Warnings.Insert(0,
                            "Контроллер не предоставил вычисляемые атрибуты AD. " +
                            "Показаны прямые группы; вложенное членство и вычисляемый статус пароля могут быть неполными.");
                    }
                    return result;
                }
                catch (Exception retryError)
                {
                    throw new InvalidOperationException(
                        DescribeError(retryError) + Environment.NewLine +
                        "Расширенный запрос также завершился ошибкой: " + DescribeError(comError),
                        retryError);
                }
            }
        }
        /// <summary>
        /// Lists every user that matches one problem category. UtcNow is read once and passed to
        /// BuildIssueFilter, so the date thresholds in the filter all refer to the same instant.
        /// </summary>
        public static IList<DomainAccountSummary> SearchIssues(
            string domain,
            string controller,
            string username,
            string password,
            DomainIssueFilter filter,
            int inactiveDays)
        {
            string normalizedController = string.IsNullOrWhiteSpace(controller) ? null : NormalizeController(controller);
            string baseDn = ResolveBaseDn(domain, normalizedController, username, password);
            string condition = BuildIssueFilter(filter, inactiveDays, DateTime.UtcNow);
            return SearchAccountSummaries(baseDn, normalizedController, username, password, condition);
        }

        /// <summary>
        /// Passes an empty condition, so the filter keeps only the person/user test and returns
        /// every user account under the base DN.
        /// </summary>
        public static IList<DomainAccountSummary> SearchAllUsers(
            string domain,
            string controller,
            string username,
            string password)
        {
            string normalizedController = string.IsNullOrWhiteSpace(controller) ? null : NormalizeController(controller);
            string baseDn = ResolveBaseDn(domain, normalizedController, username, password);
            return SearchAccountSummaries(baseDn, normalizedController, username, password, string.Empty);
        }

        /// <summary>
        /// The condition is placed inside the outer AND. It must therefore be empty or a complete
        /// parenthesized LDAP clause. The summary keeps a subset of BuildAccount's output, and
        /// Status joins the account status and the lockout status with "; ".
        /// </summary>
        static IList<DomainAccountSummary> SearchAccountSummaries(
            string baseDn,
            string normalizedController,
            string username,
            string password,
            string condition)
        {
            List<DomainAccountSummary> result = new List<DomainAccountSummary>();
            using (DirectoryEntry entry = CreateDirectoryEntry(BuildLdapPath(normalizedController, baseDn), username, password))
            using (DirectorySearcher searcher = new DirectorySearcher(entry))
            {
                // For example, with the condition "(lockoutTime>=1)" the filter becomes
                // "(&(objectCategory=person)(objectClass=user)(lockoutTime>=1))".
                searcher.Filter = "(&(objectCategory=person)(objectClass=user)" + condition + ")";
                // A nonzero PageSize turns on paged retrieval, so results beyond the server's
                // per-request limit are still fetched. SizeLimit 0 puts no cap on the client side.
                // Sort asks the server to order the results by sAMAccountName.
                searcher.PageSize = 500;
                searcher.SizeLimit = 0;
                searcher.Sort = new SortOption("sAMAccountName", SortDirection.Ascending);
                // memberOf and tokenGroups are not requested. In BuildAccount the group lists of
                // these rows therefore hold at most the resolved primary group, and summaries
                // carry no group data anyway.
                string[] properties = new string[]
                {
                    "displayName", "sAMAccountName", "userPrincipalName", "distinguishedName", "objectSid",
                    "userAccountControl", "lockoutTime", "badPwdCount", "badPasswordTime", "lastLogonTimestamp",
                    "pwdLastSet", "accountExpires", "whenCreated", "primaryGroupID",
                    "msDS-User-Account-Control-Computed", "msDS-UserPasswordExpiryTimeComputed"
                };
                foreach (string property in properties)
                    searcher.PropertiesToLoad.Add(property);

                // The SearchResultCollection wraps unmanaged search results, which is why it is
                // disposed explicitly.
                using (SearchResultCollection rows = searcher.FindAll())
                {
                    foreach (SearchResult row in rows)
                    {
                        DomainAccountInfo info = BuildAccount(row);
                        result.Add(new DomainAccountSummary
                        {
                            DisplayName = info.DisplayName,
                            SamAccountName = info.SamAccountName,
                            UserPrincipalName = info.UserPrincipalName,
                            Status = info.Status + "; " + info.LockoutStatus,
                            LastLogon = info.LastLogon,
                            PasswordStatus = info.PasswordStatus,
                            DistinguishedName = info.DistinguishedName,
                            IsDisabled = info.IsDisabled,
                            IsLocked = info.IsLocked
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a single LDAP clause for SearchAccountSummaries. The OID 1.2.840.113556.1.4.803
        /// is the bitwise-AND matching rule: a value matches when every bit of the given number is
        /// set. For example, "=2" tests AccountDisabled. The current time is a parameter, so the
        /// output depends only on the arguments.
        /// </summary>
        internal static string BuildIssueFilter(DomainIssueFilter filter, int inactiveDays, DateTime utcNow)
        {
            switch (filter)
            {
                case DomainIssueFilter.Locked:
                    // This matches any nonzero lockoutTime, without the lockout-duration check
                    // that the computed bit provides in BuildAccount.
                    return "(lockoutTime>=1)";
                case DomainIssueFilter.Disabled:
                    return "(userAccountControl:1.2.840.113556.1.4.803:=2)";
                case DomainIssueFilter.AccountExpired:
                    // accountExpires is a FILETIME (100 ns ticks since 1601 UTC). Both 0 and
                    // long.MaxValue mean the account never expires. The clause therefore keeps
                    // values from 1 up to now and explicitly drops the maximum.
                    return "(&(accountExpires>=1)(accountExpires<=" + utcNow.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture) +
                           ")(!(accountExpires=9223372036854775807)))";
                case DomainIssueFilter.PasswordExpired:
                    // pwdLastSet=0 means a change is required at next logon. 8388608 is 0x800000,
                    // the PasswordExpired bit of the computed UAC.
                    return "(|(pwdLastSet=0)(msDS-User-Account-Control-Computed:1.2.840.113556.1.4.803:=8388608))";
                case DomainIssueFilter.Inactive:
                    // The range of 1 to 3650 days is enforced before any date arithmetic is done.
                    if (inactiveDays < 1 || inactiveDays > 3650) throw new ArgumentOutOfRangeException("inactiveDays");
                    // With inactiveDays = 90, the clause keeps users whose lastLogonTimestamp is
                    // at or before the FILETIME of utcNow minus 90 days. The lower bound of 1
                    // excludes accounts that have never recorded a logon.
                    return "(&(lastLogonTimestamp>=1)(lastLogonTimestamp<=" +
                           utcNow.AddDays(-inactiveDays).ToFileTimeUtc().ToString(CultureInfo.InvariantCulture) + "))";
                case DomainIssueFilter.PasswordNeverExpires:
                    // 65536 is 0x10000, the same bit as PasswordNeverExpires.
                    return "(userAccountControl:1.2.840.113556.1.4.803:=65536)";
                default:
                    throw new ArgumentOutOfRangeException("filter");
            }
        }
        /// <summary>
        /// Runs the interactive lookup. The query is trimmed and escaped through
        /// ValueTools.LdapEscape before it goes into the filter. It matches an exact
        /// sAMAccountName, userPrincipalName or mail, or any displayName that contains it. When
        /// includeComputedProperties is false, neither the computed attributes nor tokenGroups are
        /// read.
        /// </summary>
        static DomainSearchResult ExecuteSearch(
            string query,
            string baseDn,
            string controller,
            string username,
            string password,
            bool includeComputedProperties)
        {
            // DomainPath records which base DN the matches came from.
            DomainSearchResult result = new DomainSearchResult { DomainPath = baseDn };

            using (DirectoryEntry entry = CreateDirectoryEntry(BuildLdapPath(controller, baseDn), username, password))
            using (DirectorySearcher searcher = new DirectorySearcher(entry))
            {
                string escaped = ValueTools.LdapEscape(query.Trim());
                searcher.Filter =
                    "(&(objectCategory=person)(objectClass=user)(|" +
                    "(sAMAccountName=" + escaped + ")" +
                    "(userPrincipalName=" + escaped + ")" +
                    "(mail=" + escaped + ")" +
                    "(displayName=*" + escaped + "*)))";

                // SizeLimit caps the matches at 20. The equal PageSize lets them arrive in a
                // single page.
                searcher.SizeLimit = 20;
                searcher.PageSize = 20;
                string[] properties = new string[]
                {
                    "displayName", "sAMAccountName", "userPrincipalName", "distinguishedName", "objectSid",
                    "userAccountControl", "lockoutTime", "badPwdCount", "lastLogonTimestamp", "pwdLastSet",
                    "badPasswordTime", "accountExpires", "whenCreated", "memberOf", "primaryGroupID"
                };
                foreach (string property in properties)
                    searcher.PropertiesToLoad.Add(property);

                if (includeComputedProperties)
                {
                    searcher.PropertiesToLoad.Add("msDS-User-Account-Control-Computed");
                    searcher.PropertiesToLoad.Add("msDS-UserPasswordExpiryTimeComputed");
                }

                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult row in results)
                    {
                        if (!includeComputedProperties) { result.Matches.Add(BuildAccount(row)); continue; }
                        // tokenGroups is built only for a base-scope search, so each match is read
                        // once more on its own with it.
                        using (DirectoryEntry account = CreateDirectoryEntry(row.Path, username, password))
                        using (DirectorySearcher single = new DirectorySearcher(account) { SearchScope = SearchScope.Base })
                        {
                            // Copies the outer property list, including both computed attributes.
                            // The single-object read therefore returns everything the outer search
                            // asked for, plus tokenGroups.
                            foreach (string property in searcher.PropertiesToLoad) single.PropertiesToLoad.Add(property);
                            single.PropertiesToLoad.Add("tokenGroups");
                            result.Matches.Add(BuildAccount(single.FindOne()));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Collects recent lockout events for one account from every controller. The controller
        /// list is built over LDAP with the given credentials before impersonation begins, and only
        /// the event-log reads run inside RunWithCredentials. The controller is mandatory, because
        /// NormalizeController throws on blank input.
        /// </summary>
        public static DomainLockoutSearchResult FindLockoutEvents(
            string samAccountName,
            string domain,
            string controller,
            string username,
            string password)
        {
            if (string.IsNullOrWhiteSpace(samAccountName))
                throw new ArgumentException("Не указан логин пользователя.");

            string normalizedController = NormalizeController(controller);
            string baseDn = ResolveBaseDn(domain, normalizedController, username, password);
            List<string> controllers = FindDomainControllers(baseDn, normalizedController, username, password);
            return RunWithCredentials(username, password, delegate
            {
                DomainLockoutSearchResult result = new DomainLockoutSearchResult();
                foreach (string item in controllers)
                {
                    try
                    {
                        // ReadLockoutEvents stops adding once this shared list holds 100 items.
                        // Controllers earlier in the list can therefore fill it before later ones
                        // are read.
                        ReadLockoutEvents(item, samAccountName.Trim(), result.Events);
                    }
                    catch (Exception error)
                    {
                        // A failure on one controller becomes a warning of the form "host:
                        // message", and the loop continues with the remaining controllers.
                        result.Warnings.Add(item + ": " + error.Message);
                    }
                }
                // Comparing right to left sorts the events newest first. Trimming afterwards keeps
                // the 100 most recent events across all controllers.
                result.Events.Sort(delegate(DomainLockoutEventInfo left, DomainLockoutEventInfo right)
                {
                    return right.OccurredAt.CompareTo(left.OccurredAt);
                });
                if (result.Events.Count > 100)
                    result.Events.RemoveRange(100, result.Events.Count - 100);
                return result;
            });
        }

        /// <summary>
        /// Applies one administrative change to one user object. Nothing is written unless the
        /// target DN lies within baseDn, the bound object's schema class is "user", and the three
        /// attributes have been refreshed. All attribute edits are cached on the entry and written
        /// by a single CommitChanges at the end.
        /// </summary>
        public static void PerformAdminAction(
            string distinguishedName,
            string baseDn,
            string controller,
            string username,
            string password,
            DomainAdminAction action,
            string newPassword,
            bool requirePasswordChange)
        {
            if (string.IsNullOrWhiteSpace(distinguishedName))
                throw new ArgumentException("Не выбрана доменная учётная запись.");
            // For example, with baseDn "DC=example,DC=local",
            // "CN=Ann,OU=Staff,DC=example,DC=local" passes because it ends with
            // ",DC=example,DC=local". "CN=Ann,DC=other,DC=local" is rejected. The comparison
            // ignores case.
            if (string.IsNullOrWhiteSpace(baseDn) ||
                (!string.Equals(distinguishedName, baseDn, StringComparison.OrdinalIgnoreCase) &&
                 !distinguishedName.EndsWith("," + baseDn, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Выбранный объект находится за пределами подключённого домена.");

            string normalizedController = NormalizeController(controller);
            using (DirectoryEntry entry = CreateDirectoryEntry(
                BuildLdapPath(normalizedController, distinguishedName), username, password))
            {
                // Явная проверка NativeObject выполняет подключение до записи атрибутов.
                _ = entry.NativeObject;
                // The class check comes before any write, so an in-domain group or OU selected by
                // mistake is never modified.
                if (!string.Equals(entry.SchemaClassName, "user", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Выбранный объект не является учётной записью пользователя.");

                // RefreshCache loads only these three attributes. userAccountControl is therefore
                // current when the enable and disable branches change a single bit of it.
                entry.RefreshCache(new string[] { "userAccountControl", "lockoutTime", "pwdLastSet" });
                int userAccountControl = Convert.ToInt32(entry.Properties["userAccountControl"].Value, CultureInfo.InvariantCulture);
                switch (action)
                {
                    case DomainAdminAction.Unlock:
                        // Writing 0 to lockoutTime is how the directory clears a lockout.
                        entry.Properties["lockoutTime"].Value = 0L;
                        break;
                    case DomainAdminAction.Enable:
                        // Only the disable bit changes; every other flag in userAccountControl
                        // keeps its current value.
                        entry.Properties["userAccountControl"].Value = userAccountControl & ~AccountDisabled;
                        break;
                    case DomainAdminAction.Disable:
                        entry.Properties["userAccountControl"].Value = userAccountControl | AccountDisabled;
                        break;
                    case DomainAdminAction.RequirePasswordChange:
                        // pwdLastSet 0 forces a change at next logon. It is the same value
                        // BuildAccount reports as MustChangePassword.
                        entry.Properties["pwdLastSet"].Value = 0L;
                        break;
                    case DomainAdminAction.ResetPassword:
                        if (string.IsNullOrEmpty(newPassword))
                            throw new ArgumentException("Новый пароль не задан.");
                        // SetPassword goes through the ADSI user interface and takes effect
                        // through its own call rather than through CommitChanges. Only the
                        // pwdLastSet change waits for the commit.
                        entry.Invoke("SetPassword", new object[] { newPassword });
                        if (requirePasswordChange)
                            entry.Properties["pwdLastSet"].Value = 0L;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("action");
                }
                // Sends the cached attribute changes to the server in one modify operation.
                entry.CommitChanges();
            }
        }

        /// <summary>
        /// Searches for computer objects with userAccountControl bit 8192 set and collects their
        /// distinct dNSHostName values, ignoring case. It then puts the connected controller's bare
        /// host at the front if the search did not already list it. ControllerHost removes the port
        /// because EventLog needs a machine name, not an LDAP address; for example,
        /// "dc1.example.local:389" is added as "dc1.example.local".
        /// </summary>
        static List<string> FindDomainControllers(string baseDn, string controller, string username, string password)
        {
            List<string> controllers = new List<string>();
            using (DirectoryEntry entry = CreateDirectoryEntry(BuildLdapPath(controller, baseDn), username, password))
            using (DirectorySearcher searcher = new DirectorySearcher(entry))
            {
                searcher.Filter = "(&(objectCategory=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))";
                searcher.PageSize = 100;
                searcher.PropertiesToLoad.Add("dNSHostName");
                using (SearchResultCollection rows = searcher.FindAll())
                {
                    foreach (SearchResult row in rows)
                    {
                        string host = Text(row, "dNSHostName");
                        if (!string.IsNullOrWhiteSpace(host) &&
                            !controllers.Contains(host, StringComparer.OrdinalIgnoreCase))
                        {
                            controllers.Add(host);
                        }
                    }
                }
            }

            string normalized = ControllerHost(controller);
            if (!string.IsNullOrWhiteSpace(normalized) &&
                !controllers.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                controllers.Insert(0, normalized);
            if (controllers.Count == 0)
                controllers.Add(normalized);
            return controllers;
        }

        /// <summary>
        /// Opens the remote Security log and walks from the last entry backwards, so the newest
        /// entries are read first. It stops after examining 10000 entries on this controller, or
        /// once the shared output list reaches 100 items.
        /// </summary>
        static void ReadLockoutEvents(string controller, string samAccountName, List<DomainLockoutEventInfo> output)
        {
            using (EventLog log = new EventLog("Security", controller))
            {
                const long accountLockedOutEventId = 4740L;
                for (int examined = 0, index = log.Entries.Count - 1;
                     index >= 0 && examined < 10000 && output.Count < 100;
                     index--, examined++)
                {
                    EventLogEntry entry = log.Entries[index];
                    // InstanceId can carry qualifier bits above the low 16. Masking with 0xFFFF
                    // compares only the event number with 4740.
                    if ((entry.InstanceId & 0xFFFFL) != accountLockedOutEventId)
                        continue;
                    string[] replacements;
                    // If ReplacementStrings fails or is null, an empty array is used.
                    // BuildLockoutEvent then returns null for that entry, because no string can
                    // match the account.
                    try { replacements = entry.ReplacementStrings ?? new string[0]; }
                    catch { replacements = new string[0]; }
                    DomainLockoutEventInfo item = BuildLockoutEvent(
                        controller,
                        samAccountName,
                        entry.TimeGenerated,
                        entry.Index.ToString(CultureInfo.InvariantCulture),
                        replacements);
                    if (item != null) output.Add(item);
                }
            }
        }

        /// <summary>
        /// Takes plain values rather than an EventLogEntry, so it does not depend on how the event
        /// was read. It returns null unless at least one replacement string equals the
        /// sAMAccountName, ignoring case; ReadLockoutEvents skips null results. OccurredAt keeps
        /// the raw DateTime for sorting, and Time is the display string.
        /// </summary>
        internal static DomainLockoutEventInfo BuildLockoutEvent(
            string controller,
            string samAccountName,
            DateTime time,
            string recordId,
            string[] replacementStrings)
        {
            // A null array is treated as empty, which gives the null return below.
            string[] replacements = replacementStrings ?? new string[0];
            if (!replacements.Any(value => string.Equals(value, samAccountName, StringComparison.OrdinalIgnoreCase)))
                return null;

            // Event 4740 keeps the caller computer in the second string and the subject's account
            // name in the fifth. A missing or blank value becomes "нет данных".
            string caller = replacements.Length > 1 ? replacements[1] : "нет данных";
            string subject = replacements.Length > 4 ? replacements[4] : "нет данных";
            return new DomainLockoutEventInfo
            {
                OccurredAt = time,
                Time = time.ToString("dd.MM.yyyy HH:mm:ss"),
                DomainController = controller,
                TargetUser = samAccountName,
                CallerComputer = string.IsNullOrWhiteSpace(caller) ? "нет данных" : caller,
                SubjectUser = string.IsNullOrWhiteSpace(subject) ? "нет данных" : subject,
                RecordId = recordId
            };
        }

        static T RunWithCredentials<T>(string username, string password, Func<T> action)
        {
            if (string.IsNullOrWhiteSpace(username))
                return action();

            string accountName = username;
            string domain = null;
            int slash = username.IndexOf('\\');
            if (slash > 0)
            {
                domain = username.Substring(0, slash);
                accountName = username.Substring(slash + 1);
            }

            IntPtr token = IntPtr.Zero;
            if (!LogonUser(accountName, domain, password, Logon32LogonNewCredentials, Logon32ProviderWinNt50, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    "Не удалось применить доменные учётные данные для чтения журналов контроллеров.");
            WindowsImpersonationContext context = null;
            WindowsIdentity identity = null;
            try
            {
                // Undo, Dispose and CloseHandle sit in finally, so the identity is restored and
                // both token handles released even when the action throws.
                identity = new WindowsIdentity(token);
                context = identity.Impersonate();
                return action();
            }
            finally
            {
                if (context != null) context.Undo();
                if (identity != null) identity.Dispose();
                CloseHandle(token);
            }
        }

        /// <summary>
        /// Returns just the host part for EventLog. "[::1]:636" becomes "::1", and "dc1:389"
        /// becomes "dc1". An unbracketed IPv6 address such as "::1" has more than one colon and is
        /// returned unchanged. Blank input and a bracket pair with nothing inside ("[]") are also
        /// returned unchanged.
        /// </summary>
        static string ControllerHost(string controller)
        {
            if (string.IsNullOrWhiteSpace(controller)) return controller;
            string value = controller;
            if (value.StartsWith("[", StringComparison.Ordinal))
            {
                int end = value.IndexOf(']');
                return end > 1 ? value.Substring(1, end - 1) : value;
            }
            int colon = value.LastIndexOf(':');
            return colon > 0 && value.IndexOf(':') == colon ? value.Substring(0, colon) : value;
        }

        /// <summary>
        /// Produces the user-facing error text. A flattened AggregateException is reduced to its
        /// first inner exception. A COMException is looked for on the error itself or one level
        /// down; without one, only Message is returned. The code is shown as the unsigned 8-digit
        /// hex value, so ErrorCode -1 prints as 0xFFFFFFFF.
        /// </summary>
        internal static string DescribeError(Exception error)
        {
            if (error == null)
                return "Неизвестная ошибка Active Directory.";

            AggregateException aggregate = error as AggregateException;
            if (aggregate != null)
            {
                aggregate = aggregate.Flatten();
                if (aggregate.InnerExceptions.Count > 0)
                    error = aggregate.InnerExceptions[0];
            }

            COMException comError = error as COMException;
            if (comError == null && error.InnerException != null)
                comError = error.InnerException as COMException;
            if (comError == null)
                return error.Message;

            string hexCode = "0x" + ((uint)comError.ErrorCode).ToString("X8", CultureInfo.InvariantCulture);
            StringBuilder message = new StringBuilder();
            message.Append(comError.Message).Append(" (код ").Append(hexCode).Append(")");

            DirectoryServicesCOMException directoryError = comError as DirectoryServicesCOMException;
            // The extended server message is appended only if it is non-blank and does not already
            // contain the main message, which avoids printing the same text twice.
            if (directoryError != null &&
                !string.IsNullOrWhiteSpace(directoryError.ExtendedErrorMessage) &&
                directoryError.ExtendedErrorMessage.IndexOf(comError.Message, StringComparison.OrdinalIgnoreCase) < 0)
            {
                message.Append(Environment.NewLine).Append(directoryError.ExtendedErrorMessage.Trim());
            }

            // Three specific error codes get an extra hint line after the code; any other code
            // gets none.
            if (comError.ErrorCode == -2147016672)
            {
                message.Append(Environment.NewLine)
                       .Append("Контроллер отклонил LDAP-операцию. Проверьте права чтения пользователя, ")
                       .Append("DNS-имя контроллера, синхронизацию времени и доступность служб AD DS.");
            }
            else if (comError.ErrorCode == -2147023570)
            {
                message.Append(Environment.NewLine)
                       .Append("Неверное имя пользователя или пароль доменной учётной записи.");
            }
            else if (comError.ErrorCode == -2147016646)
            {
                message.Append(Environment.NewLine)
                       .Append("Контроллер домена недоступен. Проверьте DNS, маршрутизацию и LDAP-порт.");
            }
            return message.ToString();
        }

        static string ResolveBaseDn(string domain, string controller, string username, string password)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                using (DirectoryEntry root = CreateDirectoryEntry(BuildLdapPath(controller, "RootDSE"), username, password))
                {
                    string defaultNamingContext = Convert.ToString(root.Properties["defaultNamingContext"].Value);
                    if (string.IsNullOrWhiteSpace(defaultNamingContext))
                        throw new InvalidOperationException("Не удалось определить defaultNamingContext контроллера домена.");
                    return defaultNamingContext;
                }
            }

            string value = domain.Trim();
            if (value.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(7);
            if (value.IndexOf('=') >= 0)
                return value;

            string[] labels = value.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (labels.Length < 2)
                throw new ArgumentException("Укажите DNS-имя домена или Base DN, например example.local.");
            return string.Join(",", labels.Select(p => "DC=" + p).ToArray());
        }

        internal static string NormalizeController(string controller)
        {
            if (string.IsNullOrWhiteSpace(controller))
                throw new ArgumentException("Введите адрес или DNS-имя контроллера домена.");

            string raw = controller.Trim();
            if (raw.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                raw = raw.Substring(7);
            if (raw.Length == 0 || raw.IndexOf('/') >= 0 || raw.IndexOf('\\') >= 0 ||
                raw.Any(char.IsWhiteSpace) || raw.IndexOf('?') >= 0 || raw.IndexOf('#') >= 0)
                throw new ArgumentException("Некорректный адрес контроллера домена. Укажите имя или IP-адрес без LDAP-пути.");

            string host = raw;
            string port = null;
            if (raw.StartsWith("[", StringComparison.Ordinal))
            {
                int close = raw.IndexOf(']');
                // close below 2 rejects a missing ']' (-1) and an empty "[]" (1).
                if (close < 2)
                    throw new ArgumentException("Некорректный IPv6-адрес контроллера домена.");
                host = raw.Substring(1, close - 1);
                if (close + 1 < raw.Length)
                {
                    // Anything after ']' must be ":port". "[::1]x" is rejected, and "[::1]:"
                    // leaves an empty port that fails the numeric check below.
                    if (raw[close + 1] != ':')
                        throw new ArgumentException("Некорректный адрес контроллера домена.");
                    port = raw.Substring(close + 2);
                }
                IPAddress ipv6;
                if (!IPAddress.TryParse(host, out ipv6) || ipv6.AddressFamily != AddressFamily.InterNetworkV6)
                    throw new ArgumentException("Некорректный IPv6-адрес контроллера домена.");
            }
            else
            {
                int firstColon = raw.IndexOf(':');
                int lastColon = raw.LastIndexOf(':');
                // Exactly one colon means host:port. "dc1:" gives an empty port and is rejected
                // below.
                if (firstColon >= 0 && firstColon == lastColon)
                {
                    host = raw.Substring(0, firstColon);
                    port = raw.Substring(firstColon + 1);
                }
                else if (firstColon >= 0)
                {
                    IPAddress ipv6;
                    if (!IPAddress.TryParse(raw, out ipv6) || ipv6.AddressFamily != AddressFamily.InterNetworkV6)
                        throw new ArgumentException("Некорректный IPv6-адрес контроллера домена.");
                    host = raw;
                    raw = "[" + raw + "]";
                }
            }

            if (string.IsNullOrWhiteSpace(host))
                throw new ArgumentException("Не задан адрес контроллера домена.");
            if (port != null)
            {
                int ldapPort;
                // NumberStyles.None accepts digits only, so signs, spaces and "+389" fail. The
                // value must also lie between 1 and 65535.
                if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out ldapPort) || ldapPort < 1 || ldapPort > 65535)
                    throw new ArgumentException("Некорректный LDAP-порт контроллера домена.");
            }
            // The colon is allowed in the host so that IPv6 addresses pass. Hosts written as
            // host:port have already had the port removed at this point.
            if (host.Any(c => !char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '_' && c != ':'))
                throw new ArgumentException("Некорректный адрес контроллера домена.");
            return raw;
        }

        internal static string BuildLdapPath(string controller, string objectPath)
        {
            return string.IsNullOrWhiteSpace(controller)
                ? "LDAP://" + objectPath
                : "LDAP://" + controller + "/" + objectPath;
        }

        /// <summary>
        /// Every bind in this class goes through here. A blank username binds as the caller's
        /// Windows identity; otherwise the given credentials are used with the flags below.
        /// </summary>
        static DirectoryEntry CreateDirectoryEntry(string path, string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username))
                return new DirectoryEntry(path);
            // Signing+Sealing request integrity/confidentiality (LDAP signing/sealing). Windows negotiates
            // the actual strength.
            return new DirectoryEntry(path, username, password,
                AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);
        }

        /// <summary>
        /// Converts one search row into DomainAccountInfo. Missing attributes do not throw: Text
        /// gives an empty string, Number and LongNumber give 0, and Bytes gives null. Status gives
        /// disabled precedence over expired, which in turn takes precedence over active. Password
        /// status checks, in order, must-change, expired, never-expires, and then falls back to the
        /// policy text.
        /// </summary>
        static DomainAccountInfo BuildAccount(SearchResult result)
        {
            DomainAccountInfo info = new DomainAccountInfo();
            info.DisplayName = Text(result, "displayName");
            info.SamAccountName = Text(result, "sAMAccountName");
            info.UserPrincipalName = Text(result, "userPrincipalName");
            info.DistinguishedName = Text(result, "distinguishedName");
            info.OrganizationalUnit = ExtractParent(info.DistinguishedName);

            byte[] sidBytes = Bytes(result, "objectSid");
            // Without objectSid, the Sid text is "нет данных" and AddPrimaryGroup later returns
            // without adding anything.
            SecurityIdentifier sid = sidBytes == null ? null : new SecurityIdentifier(sidBytes, 0);
            info.Sid = sid == null ? "нет данных" : sid.Value;

            int uac = Number(result, "userAccountControl");
            int computedUac = Number(result, "msDS-User-Account-Control-Computed");
            bool disabled = (uac & AccountDisabled) != 0;
            // Locked means computed bit 0x10, which clears once the lockout duration has passed.
            // Without computed attributes, only lockoutTime counts and passwordExpired stays false.
            bool locked = Raw(result, "msDS-User-Account-Control-Computed") != null
                ? (computedUac & Lockout) != 0
                : LongNumber(result, "lockoutTime") > 0;
            bool passwordExpired = (computedUac & PasswordExpired) != 0;
            bool passwordNeverExpires = (uac & PasswordNeverExpires) != 0;
            DateTime? expires = ValueTools.FromFileTime(Raw(result, "accountExpires"));
            bool accountExpired = expires.HasValue && expires.Value < DateTime.Now;
            info.IsDisabled = disabled;
            info.IsLocked = locked;
            info.PasswordNeverExpires = passwordNeverExpires;

            info.Status = disabled
                ? "Отключена"
                : (accountExpired ? "Срок действия истёк" : "Активна");
            info.LockoutStatus = locked ? "Заблокирована" : "Не заблокирована";
            DateTime? passwordSet = ValueTools.FromFileTime(Raw(result, "pwdLastSet"));
            // LongNumber returns 0 both for pwdLastSet = 0 and for a missing pwdLastSet. Either
            // case counts as must-change and takes precedence over every other password status.
            bool mustChange = LongNumber(result, "pwdLastSet") == 0;
            info.MustChangePassword = mustChange;
            if (mustChange) info.PasswordStatus = "Требуется смена при следующем входе";
            else if (passwordExpired) info.PasswordStatus = "Пароль истёк";
            else if (passwordNeverExpires) info.PasswordStatus = "Пароль не истекает";
            else info.PasswordStatus = "Действующий; точный срок зависит от политики домена";

            info.PasswordChanged = ValueTools.FormatDate(passwordSet);
            DateTime? passwordExpires = ValueTools.FromFileTime(Raw(result, "msDS-UserPasswordExpiryTimeComputed"));
            if (passwordNeverExpires) info.PasswordExpires = "не истекает";
            else if (mustChange) info.PasswordExpires = "смена при следующем входе";
            else info.PasswordExpires = ValueTools.FormatDate(passwordExpires);
            // Remaining days are rounded up. 0.2 days left shows as 1. 1.5 days overdue has a
            // ceiling of -1 and reads "expired 1 days ago". Half a day overdue has a ceiling of 0
            // and reads as 0 days remaining. The wording follows LanguageManager.CurrentCode:
            // "en", "es", or Russian for any other code.
            if (passwordExpires.HasValue && !passwordNeverExpires)
            {
                TimeSpan remaining = passwordExpires.Value - DateTime.Now;
                int days = (int)Math.Ceiling(remaining.TotalDays);
                if (PelmeVia.Licensing.LanguageManager.CurrentCode == "en")
                    info.PasswordDaysRemaining = days < 0 ? "expired " + Math.Abs(days) + " days ago" : days + " days remaining";
                else if (PelmeVia.Licensing.LanguageManager.CurrentCode == "es")
                    info.PasswordDaysRemaining = days < 0 ? "caducó hace " + Math.Abs(days) + " días" : "quedan " + days + " días";
                else
                    info.PasswordDaysRemaining = days < 0 ? "истёк " + Math.Abs(days) + " дн. назад" : "осталось " + days + " дн.";
            }
            else
            {
                info.PasswordDaysRemaining = passwordNeverExpires
                    ? "без ограничения"
                    : "нет данных";
            }
            info.AccountExpires = ValueTools.FormatDate(expires);

            info.BadPasswordCount = Text(result, "badPwdCount");
            if (string.IsNullOrEmpty(info.BadPasswordCount)) info.BadPasswordCount = "нет данных";
            info.LastBadPasswordAttempt = ValueTools.FormatDate(ValueTools.FromFileTime(Raw(result, "badPasswordTime")));
            info.LockoutTime = ValueTools.FormatDate(ValueTools.FromFileTime(Raw(result, "lockoutTime")));

            DateTime? lastLogon = ValueTools.FromFileTime(Raw(result, "lastLogonTimestamp"));
            info.LastLogon = ValueTools.FormatDate(lastLogon);
            info.LastLogonSource = "lastLogonTimestamp — реплицируемое приблизительное значение";
            if (lastLogon.HasValue)
            {
                // Counts whole elapsed days, rounded down, and clamps a timestamp in the future to
                // 0.
                int days = Math.Max(0, (int)Math.Floor((DateTime.Now - lastLogon.Value).TotalDays));
                info.Inactivity = days + (PelmeVia.Licensing.LanguageManager.CurrentCode == "en" ? " days" : (PelmeVia.Licensing.LanguageManager.CurrentCode == "es" ? " días" : " дн."));
            }
            else info.Inactivity = PelmeVia.Licensing.LanguageManager.T("нет данных");

            info.Created = ValueTools.FormatDate(ParseAdDate(Raw(result, "whenCreated")));

            // Each memberOf DN is reduced to the value of its first RDN, so
            // "CN=Sales,OU=Groups,DC=example,DC=local" becomes "Sales". Blank results are skipped.
            foreach (object member in Values(result, "memberOf"))
            {
                string name = ExtractRdn(Convert.ToString(member));
                if (!string.IsNullOrWhiteSpace(name))
                    info.DirectGroups.Add(name);
            }
            info.DirectGroups.Sort(StringComparer.CurrentCultureIgnoreCase);

            // tokenGroups exists only on rows from ExecuteSearch's base-scope read. Each SID is
            // translated to a DOMAIN\name account, and names already in the list, compared
            // ignoring case, are not added again.
            foreach (object token in Values(result, "tokenGroups"))
            {
                byte[] sidBytesValue = token as byte[];
                if (sidBytesValue == null) continue;
                try
                {
                    SecurityIdentifier groupSid = new SecurityIdentifier(sidBytesValue, 0);
                    NTAccount account = (NTAccount)groupSid.Translate(typeof(NTAccount));
                    if (!info.EffectiveGroups.Contains(account.Value, StringComparer.OrdinalIgnoreCase))
                        info.EffectiveGroups.Add(account.Value);
                }
                catch { /* SID may be from another forest/SID History and not resolvable. */ }
            }

            // Without tokenGroups the direct groups stand in, before the primary group is added.
            if (info.EffectiveGroups.Count == 0)
                info.EffectiveGroups.AddRange(info.DirectGroups);
            // A missing primaryGroupID gives 0, which AddPrimaryGroup ignores.
            AddPrimaryGroup(info, sid, Number(result, "primaryGroupID"));
            info.EffectiveGroups.Sort(StringComparer.CurrentCultureIgnoreCase);

            // The privileged-group warning is added at most once, however many groups match. The
            // permissions note on the next line is added to every account.
            if (info.EffectiveGroups.Any(IsPrivileged))
                info.Warnings.Add("Обнаружено членство в привилегированной или административной группе.");
            info.Warnings.Add("Полные эффективные права зависят от ACL объектов, делегирования и локальных политик. Здесь показаны источники прав через группы.");
            return info;
        }

        /// <summary>
        /// Builds the primary group SID from the user's SID by replacing the last component with
        /// primaryGroupId. For example, "S-1-5-21-1-2-3-1105" with 1200 becomes
        /// "S-1-5-21-1-2-3-1200". The resolved name gets the suffix " (основная группа)", which
        /// IsPrivileged strips before matching. A translation failure adds a warning instead of
        /// throwing.
        /// </summary>
        static void AddPrimaryGroup(DomainAccountInfo info, SecurityIdentifier userSid, int primaryGroupId)
        {
            if (userSid == null || primaryGroupId <= 0) return;
            try
            {
                string value = userSid.Value;
                int separator = value.LastIndexOf('-');
                SecurityIdentifier groupSid = new SecurityIdentifier(value.Substring(0, separator + 1) + primaryGroupId);
                NTAccount account = (NTAccount)groupSid.Translate(typeof(NTAccount));
                if (!info.EffectiveGroups.Contains(account.Value, StringComparer.OrdinalIgnoreCase))
                    info.EffectiveGroups.Add(account.Value + " (основная группа)");
            }
            catch { info.Warnings.Add("Не удалось определить основную группу пользователя."); }
        }

        /// <summary>
        /// Compares the part after the last backslash, with the primary-group suffix removed,
        /// against PrivilegedNames, ignoring case. For example, "EXAMPLE\Domain Admins (основная
        /// группа)" reduces to "Domain Admins" and returns true. Names are matched exactly, so
        /// "Domain Admins Backup" does not match.
        /// </summary>
        public static bool IsPrivileged(string group)
        {
            if (string.IsNullOrWhiteSpace(group)) return false;
            string shortName = group;
            int slash = shortName.LastIndexOf('\\');
            if (slash >= 0) shortName = shortName.Substring(slash + 1);
            return PrivilegedNames.Any(name => string.Equals(name,
                shortName.Replace(" (основная группа)", ""), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// These are full group names compared for equality, ignoring case. A renamed or
        /// differently localized group is not recognized.
        /// </summary>
        static readonly string[] PrivilegedNames =
        {
            "Domain Admins", "Enterprise Admins", "Schema Admins", "Administrators",
            "Account Operators", "Server Operators", "Backup Operators",
            "Print Operators", "DnsAdmins",
            // Предупреждение остаётся полезным и для русской Windows.
            "Администраторы домена", "Администраторы предприятия", "Администраторы схемы", "Администраторы"
        };

        /// <summary>
        /// Returns only the first value, or null when the attribute is absent or empty.
        /// Multi-valued attributes are read through Values instead.
        /// </summary>
        static object Raw(SearchResult result, string name)
        {
            ResultPropertyValueCollection values = result.Properties[name];
            return values == null || values.Count == 0 ? null : values[0];
        }

        /// <summary>
        /// Lazily yields every value of the attribute, and nothing when the collection is null.
        /// </summary>
        static IEnumerable Values(SearchResult result, string name)
        {
            ResultPropertyValueCollection values = result.Properties[name];
            if (values != null)
                foreach (object value in values)
                    yield return value;
        }

        /// <summary>
        /// Convert turns a null value into an empty string or 0. Number and LongNumber also return
        /// 0 when the value cannot be converted, and Bytes returns null for anything that is not a
        /// byte array.
        /// </summary>
        static string Text(SearchResult result, string name) { return Convert.ToString(Raw(result, name), CultureInfo.CurrentCulture); }
        static int Number(SearchResult result, string name) { try { return Convert.ToInt32(Raw(result, name), CultureInfo.InvariantCulture); } catch { return 0; } }
        static long LongNumber(SearchResult result, string name) { try { return Convert.ToInt64(Raw(result, name), CultureInfo.InvariantCulture); } catch { return 0; } }
        static byte[] Bytes(SearchResult result, string name) { return Raw(result, name) as byte[]; }

        /// <summary>
        /// whenCreated can arrive either as a DateTime, which is converted to local time, or as
        /// generalized-time text. The text is parsed as UTC in one of three exact formats and then
        /// converted to local time. As a fallback, any text the current culture can parse is taken
        /// as local time. Anything else gives null.
        /// </summary>
        static DateTime? ParseAdDate(object value)
        {
            if (value == null) return null;
            if (value is DateTime) { DateTime dt = (DateTime)value; return dt.ToLocalTime(); }
            string raw = Convert.ToString(value, CultureInfo.InvariantCulture);
            DateTime parsed;
            // AD stores generalized time in UTC.
            string[] adFormats = { "yyyyMMddHHmmss.0Z", "yyyyMMddHHmmssZ", "yyyyMMddHHmmss.fffZ" };
            if (DateTime.TryParseExact(raw, adFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                return parsed.ToLocalTime();
            if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out parsed)) return parsed;
            return null;
        }

        /// <summary>
        /// Returns the text between the first '=' and the first ',', or up to the end when there is
        /// no comma. "CN=Sales,OU=Groups,DC=example,DC=local" gives "Sales", and input without '='
        /// is returned as is.
        /// </summary>
        static string ExtractRdn(string dn)
        {
            if (string.IsNullOrWhiteSpace(dn)) return "";
            int equals = dn.IndexOf('=');
            int comma = dn.IndexOf(',');
            if (equals < 0) return dn;
            if (comma < 0) comma = dn.Length;
            return dn.Substring(equals + 1, comma - equals - 1).Replace("\\,", ",");
        }

        /// <summary>
        /// Drops the first RDN: "CN=Ann,OU=Staff,DC=example,DC=local" gives
        /// "OU=Staff,DC=example,DC=local". A DN without a comma gives an empty string.
        /// </summary>
        static string ExtractParent(string dn)
        {
            if (string.IsNullOrWhiteSpace(dn)) return "";
            int comma = dn.IndexOf(',');
            return comma < 0 ? "" : dn.Substring(comma + 1);
        }
    }
}
