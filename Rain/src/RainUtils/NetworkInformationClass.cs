using System.Linq;
using System.Net.NetworkInformation;

namespace RainUtils {
    public static class NetworkInformationClass {
        /// <summary>
        /// The first network interface that is up and not loopback, or null when there is none.
        /// </summary>
        public static NetworkInterface ActiveAdapter => NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        /// <summary>
        /// Puts the separator between each pair of hex digits: "02FC00000001" with '-' gives "02-FC-00-00-00-01".
        /// </summary>
        public static string ConvertMacAddress(string mac, char separator) {
            return string.Join(separator.ToString(), Enumerable.Range(0, mac.Length / 2).Select(i => mac.Substring(i * 2, 2)));
        }
    }
}
