using System;
using System.Net;
using System.Threading.Tasks;

namespace PelmeVia.Tools
{
    /// <summary>
    /// Public IP lookup for the network tab: the same three services in order, first answer wins.
    /// </summary>
    internal static class ExternalIpService
    {
        private static readonly string[] Endpoints = new[] { "https://api.ipify.org", "https://ifconfig.me/ip", "https://icanhazip.com" };

        public static Task<string> GetExternalIpDiagnosticTextAsync()
        {
            return GetExternalIpDiagnosticTextAsync(Endpoints);
        }

        internal static async Task<string> GetExternalIpDiagnosticTextAsync(string[] endpoints)
        {
            PublicIpResult result = await LookupAsync(endpoints);
            string checkedAt = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture);
            return string.Concat("Внешний IP: ", result.Address, System.Environment.NewLine,
                "Источник: ", result.Source, result.UsedFallback ? " (резервный источник)" : "", System.Environment.NewLine,
                "Проверено: ", checkedAt, System.Environment.NewLine);
        }

        internal static async Task<PublicIpResult> LookupAsync(string[] endpoints)
        {
            string url = null;
            string body = null;
            int index = 0;
            WebClient client = null;
            try
            {
                client = new WebClient();
                // The endpoints are tried in order and the first answer wins. Failures are
                // swallowed, so body stays null only if all of them fail.
                for (; index < endpoints.Length; index++)
                {
                    try
                    {
                        url = endpoints[index];
                        // The single WebClient is reused only one request at a time, because
                        // each download is awaited before the next starts.
                        body = await client.DownloadStringTaskAsync(url);
                        break;
                    }
                    catch
                    {
                        // next endpoint
                    }
                }
                if (body == null) throw new InvalidOperationException("нет ответа ни от одного сервиса определения IP");
            }
            finally
            {
                if (client != null) client.Dispose();
            }
            // The trim removes the trailing newline some services add.
            string ip = body.Trim();
            if (ip.StartsWith("::ffff:")) ip = ip.Substring(7);
            return new PublicIpResult { Address = ip, Source = url, UsedFallback = index > 0 };
        }
    }
}
