/*
 * Rows for the local users and local groups lists; membership is held as one string per row,
 * Groups on a user and Members on a group, rather than as collections.
 */
using System.DirectoryServices;
using System.Security;
using System.Security.Principal;
using Microsoft.Win32;

namespace PelmeVia.Tools
{
    sealed class LocalUserInfo
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string Groups { get; set; }
    }

    sealed class LocalGroupInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Members { get; set; }
    }
}
