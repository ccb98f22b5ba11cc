/*
 * Reports whether any network interface is up, and counts a loopback interface as available even
 * when it is not up, so a server on the same machine can still be reached.
 */
using System.Linq;
using System.Net.NetworkInformation;

namespace Dalsanix.App {

    /// <summary>
    /// 受信前のネットワーク可否の判定。ループバック上のサーバも「利用可」とする。
    /// </summary>
    public static class NetworkUtil {

        /// <summary> 稼働中（Up）のネットワークインターフェイスかループバックがあれば true。 </summary>
        public static bool IsAvailable() {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.OperationalStatus == OperationalStatus.Up
                || n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
        }
    }
}
