/*
 * Plain data holders for the domain account tools: full account details, a shorter summary row,
 * lockout events, search results and connection settings, plus two enums for issue filters and
 * admin actions. None of the classes has logic of its own. The classes that hold lists create them
 * in their constructors and expose them with private setters, so callers fill them with Add rather
 * than replacing them. Properties marked Browsable(false) are skipped when WinForms binds these
 * objects to grids or property views. DisplayName attributes supply the visible column captions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;

namespace PelmeVia.Tools
{
    /// <summary>
    /// Full detail for one account. Dates, counts and statuses are kept as ready-to-show strings,
    /// while the hidden bool flags carry the same kinds of state in a form code can test without
    /// parsing text.
    /// </summary>
    sealed class DomainAccountInfo
    {
        public DomainAccountInfo()
        {
            // The three lists start empty, so DirectGroups, EffectiveGroups and Warnings are never
            // null for readers, even when nothing was added.
            DirectGroups = new List<string>();
            EffectiveGroups = new List<string>();
            Warnings = new List<string>();
        }

        public string DisplayName { get; set; }
        public string SamAccountName { get; set; }
        public string UserPrincipalName { get; set; }
        public string DistinguishedName { get; set; }
        public string Sid { get; set; }
        public string OrganizationalUnit { get; set; }
        public string Status { get; set; }
        public string LockoutStatus { get; set; }
        public string PasswordStatus { get; set; }
        public string LastLogon { get; set; }
        public string LastLogonSource { get; set; }
        public string PasswordChanged { get; set; }
        public string PasswordExpires { get; set; }
        public string PasswordDaysRemaining { get; set; }
        public string AccountExpires { get; set; }
        public string BadPasswordCount { get; set; }
        public string LastBadPasswordAttempt { get; set; }
        public string LockoutTime { get; set; }
        public string Created { get; set; }
        public string Inactivity { get; set; }
        [Browsable(false)] public bool IsDisabled { get; set; }
        [Browsable(false)] public bool IsLocked { get; set; }
        [Browsable(false)] public bool MustChangePassword { get; set; }
        [Browsable(false)] public bool PasswordNeverExpires { get; set; }
        public List<string> DirectGroups { get; private set; }
        public List<string> EffectiveGroups { get; private set; }
        public List<string> Warnings { get; private set; }
    }

    /// <summary>
    /// Reduced row for result lists with six captioned columns; the distinguished name and the
    /// disabled and locked flags are hidden from the grid but still available on each bound row.
    /// </summary>
    sealed class DomainAccountSummary
    {
        [DisplayName("Имя")]
        public string DisplayName { get; set; }

        [DisplayName("Логин")]
        public string SamAccountName { get; set; }

        [DisplayName("UPN")]
        public string UserPrincipalName { get; set; }

        [DisplayName("Состояние")]
        public string Status { get; set; }

        [DisplayName("Последний вход")]
        public string LastLogon { get; set; }

        [DisplayName("Пароль")]
        public string PasswordStatus { get; set; }

        [Browsable(false)] public string DistinguishedName { get; set; }
        [Browsable(false)] public bool IsDisabled { get; set; }
        [Browsable(false)] public bool IsLocked { get; set; }
    }

    sealed class DomainLockoutEventInfo
    {
        /// <summary>
        /// Sorting by the Time column compares its text, not dates; OccurredAt keeps the actual
        /// DateTime value.
        /// </summary>
        [Browsable(false)] public DateTime OccurredAt { get; set; }
        [DisplayName("Время")] public string Time { get; set; }
        [DisplayName("Контроллер домена")] public string DomainController { get; set; }
        [DisplayName("Пользователь")] public string TargetUser { get; set; }
        [DisplayName("Компьютер-источник")] public string CallerComputer { get; set; }
        [DisplayName("Инициатор")] public string SubjectUser { get; set; }
        [DisplayName("Запись события")] public string RecordId { get; set; }
    }

    sealed class DomainLockoutSearchResult
    {
        /// <summary>
        /// Both lists start empty and can only be filled, not replaced.
        /// </summary>
        public DomainLockoutSearchResult()
        {
            Events = new List<DomainLockoutEventInfo>();
            Warnings = new List<string>();
        }
        public List<DomainLockoutEventInfo> Events { get; private set; }
        public List<string> Warnings { get; private set; }
    }

    sealed class DomainSearchResult
    {
        public DomainSearchResult()
        {
            Matches = new List<DomainAccountInfo>();
        }

        public string DomainPath { get; set; }
        public List<DomainAccountInfo> Matches { get; private set; }
    }

    /// <summary>
    /// The account lists the domain tab offers; DomainAccountService.BuildIssueFilter turns each into
    /// an LDAP clause.
    /// </summary>
    enum DomainIssueFilter { Locked, Disabled, AccountExpired, PasswordExpired, Inactive, PasswordNeverExpires }

    /// <summary>
    /// The changes admin mode can make to a domain account.
    /// </summary>
    enum DomainAdminAction { Unlock, Enable, Disable, RequirePasswordChange, ResetPassword }

    /// <summary>
    /// Holds only the controller, base DN and user name; there is no credential field on this
    /// object.
    /// </summary>
    sealed class DomainConnectionInfo
    {
        public string Controller { get; set; }
        public string BaseDn { get; set; }
        public string Username { get; set; }
    }
}
