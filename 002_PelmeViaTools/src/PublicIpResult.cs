/*
 * Outcome of a public address lookup: the address, the source that answered, and whether a
 * fallback supplied it.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace PelmeVia.Tools
{
    sealed class PublicIpResult
    {
        public string Address { get; set; }
        public string Source { get; set; }
        public bool UsedFallback { get; set; }
    }
}
