/*
 * One discovered network device as a grid row: IP address, host name and where that name came
 * from, MAC address and detection method, each a string captioned by DisplayName.
 */
using System.ComponentModel;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace PelmeVia.Tools
{
    sealed class LanDeviceInfo
    {
        [DisplayName("IP-адрес")]
        public string IpAddress { get; set; }

        [DisplayName("Имя устройства")]
        public string HostName { get; set; }

        [DisplayName("Источник имени")]
        public string NameSource { get; set; }

        [DisplayName("MAC-адрес")]
        public string MacAddress { get; set; }

        [DisplayName("Обнаружено через")]
        public string Detection { get; set; }
    }
}
