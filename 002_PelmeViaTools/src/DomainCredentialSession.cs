/*
 * Holds a domain password encrypted with DPAPI for the current Windows user plus fixed entropy,
 * and decrypts it only while a single directory call runs. Each public operation unprotects the
 * bytes and builds a string from them. It then passes that password with the connection's base DN,
 * controller and username to DomainAccountService. A finally block clears the decrypted byte
 * buffer whether the call returns or throws. After Dispose the ciphertext is wiped and nulled, so
 * any later operation throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace PelmeVia.Tools
{
    internal sealed class DomainCredentialSession : IDisposable
    {
        /// <summary>
        /// Protect and Unprotect must receive these same bytes, otherwise Unprotect cannot recover
        /// the password.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PelmeVia.LSTools.DomainSession.v1");
        /// <summary>
        /// The only copy of the password the instance keeps is this DPAPI ciphertext; null is the
        /// disposed marker checked before every decrypt.
        /// </summary>
        private byte[] protectedPassword;
        public DomainConnectionInfo Connection { get; private set; }

        /// <summary>
        /// Rejects a null connection and a null or empty password before storing anything; the
        /// plaintext UTF-8 bytes are zeroed in finally even if Protect throws.
        /// </summary>
        public DomainCredentialSession(DomainConnectionInfo connection, string password)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (String.IsNullOrEmpty(password)) throw new ArgumentException("Пароль не задан.", "password");
            Connection = connection;
            var plain = Encoding.UTF8.GetBytes(password);
            try { protectedPassword = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser); }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        public DomainSearchResult Search(string query)
        {
            if (protectedPassword == null) throw new ObjectDisposedException("DomainCredentialSession");
            // Decrypts on every call instead of caching plaintext; the resulting string cannot be
            // wiped, so only the byte array is cleared and the local reference dropped.
            var plain = ProtectedData.Unprotect(protectedPassword, Entropy, DataProtectionScope.CurrentUser);
            string password = null;
            try
            {
                password = Encoding.UTF8.GetString(plain);
                return DomainAccountService.Search(query, Connection.BaseDn, Connection.Controller, Connection.Username, password);
            }
            finally { password = null; Array.Clear(plain, 0, plain.Length); }
        }

        public IList<DomainAccountSummary> SearchIssues(DomainIssueFilter filter, int inactiveDays)
        {
            return WithPassword(delegate(string password)
            {
                return DomainAccountService.SearchIssues(Connection.BaseDn, Connection.Controller, Connection.Username, password, filter, inactiveDays);
            });
        }

        public IList<DomainAccountSummary> SearchAllUsers()
        {
            return WithPassword(delegate(string password)
            {
                return DomainAccountService.SearchAllUsers(Connection.BaseDn, Connection.Controller, Connection.Username, password);
            });
        }

        public DomainLockoutSearchResult FindLockoutEvents(string samAccountName)
        {
            return WithPassword(delegate(string password)
            {
                return DomainAccountService.FindLockoutEvents(samAccountName, Connection.BaseDn, Connection.Controller, Connection.Username, password);
            });
        }

        /// <summary>
        /// The service call returns nothing, so the delegate returns true only to fit
        /// Func&lt;string, T&gt;, and the result is discarded.
        /// </summary>
        public void PerformAdminAction(string distinguishedName, DomainAdminAction action, string newPassword, bool requirePasswordChange)
        {
            WithPassword(delegate(string password)
            {
                DomainAccountService.PerformAdminAction(distinguishedName, Connection.BaseDn, Connection.Controller,
                    Connection.Username, password, action, newPassword, requirePasswordChange);
                return true;
            });
        }

        /// <summary>
        /// Shared decrypt-use-clear wrapper: the password exists as plaintext only for the duration
        /// of the action, and exceptions from the action still reach the finally that zeroes the
        /// buffer.
        /// </summary>
        private T WithPassword<T>(Func<string, T> action)
        {
            if (protectedPassword == null) throw new ObjectDisposedException("DomainCredentialSession");
            var plain = ProtectedData.Unprotect(protectedPassword, Entropy, DataProtectionScope.CurrentUser);
            string password = null;
            try
            {
                password = Encoding.UTF8.GetString(plain);
                return action(password);
            }
            finally { password = null; Array.Clear(plain, 0, plain.Length); }
        }

        public void Dispose()
        {
            // Zeroes the ciphertext before dropping it; a second Dispose skips the clear because
            // of the null check.
            if (protectedPassword != null) { Array.Clear(protectedPassword, 0, protectedPassword.Length); protectedPassword = null; }
            Connection = null;
        }
    }
}
