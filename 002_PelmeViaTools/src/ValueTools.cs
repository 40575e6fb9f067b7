using System;
using System.Globalization;
using System.Text;

namespace PelmeVia.Tools
{
    /// <summary>
    /// Conversions for directory values: AD FILETIME dates, their display text and LDAP filter
    /// escaping.
    /// </summary>
    internal static class ValueTools
    {
        /// <summary>
        /// AD stores dates as FILETIME ticks (100 ns since 1601, UTC). 0 and Int64.MaxValue mean
        /// "never", so they give null, as does anything that is not a valid FILETIME. The result
        /// is local time.
        /// </summary>
        public static DateTime? FromFileTime(object value)
        {
            if (value == null) return null;
            long ticks;
            try { ticks = Convert.ToInt64(value, CultureInfo.InvariantCulture); }
            catch { return null; }
            if (ticks <= 0 || ticks == long.MaxValue) return null;
            try { return DateTime.FromFileTime(ticks); }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        public static string FormatDate(DateTime? value)
        {
            return value.HasValue ? value.Value.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) : "нет данных";
        }

        /// <summary>
        /// RFC 4515 escaping for a value placed inside an LDAP filter: "a*(b)" becomes
        /// "a\2a\28b\29".
        /// </summary>
        public static string LdapEscape(string value)
        {
            StringBuilder result = new StringBuilder();
            foreach (char c in value ?? "")
            {
                switch (c)
                {
                    case '\\': result.Append("\\5c"); break;
                    case '*': result.Append("\\2a"); break;
                    case '(': result.Append("\\28"); break;
                    case ')': result.Append("\\29"); break;
                    case '\0': result.Append("\\00"); break;
                    default: result.Append(c); break;
                }
            }
            return result.ToString();
        }
    }
}
