using System.DirectoryServices;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace PelmeVia.Tools
{
}
