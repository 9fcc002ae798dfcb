using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Docker.Core.Di;

namespace Docker.Core.DNS
{
    [ImplementedBy(typeof(DnsUpdater))]
    public interface IDnsUpdater
    {
        void UpdateHosts();
    }

    /// <summary>
    /// Keeps the host names of the machine, between two marker comments of its own, in the
    /// system's hosts file.
    /// </summary>
    public class DnsUpdater : IDnsUpdater
    {
        private const string BeginMarker = "# Added by com.docker.service";
        private const string EndMarker = "# End of section";

        public void UpdateHosts()
        {
            var hostsFile = Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
            var lines = File.ReadAllLines(hostsFile).ToList();
            var begin = lines.IndexOf(BeginMarker);
            var end = lines.IndexOf(EndMarker);
            if (begin >= 0 && end > begin)
            {
                lines.RemoveRange(begin, end - begin + 1);
            }
            else
            {
                begin = lines.Count;
            }

            var ip = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address;
            lines.InsertRange(begin, new[] { BeginMarker, $"{ip} host.docker.internal", $"{ip} gateway.docker.internal", EndMarker });
            File.WriteAllLines(hostsFile, lines);
        }
    }
}
