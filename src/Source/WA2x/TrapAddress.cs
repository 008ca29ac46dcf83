using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using uk.co.westhawk.snmp.stack;

namespace com.intermec.SmartSystem
{
    /// <summary>
    /// The addresses of this computer that the shim uses: those that discovery broadcasts
    /// from, and the one that an access point must send its traps to.
    /// </summary>
    public class TrapAddress
    {
        /// <summary>
        /// Gives the IPv4 addresses of this computer's interfaces that are up, loopback left out.
        /// </summary>
        public static IPAddress[] GetLocalAddresses()
        {
            List<IPAddress> addresses = new List<IPAddress>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(unicast.Address))
                    {
                        addresses.Add(unicast.Address);
                    }
                }
            }
            return addresses.ToArray();
        }

        /// <summary>
        /// Gives the local address by which this computer reaches the given device: the
        /// address the device must send its traps to.
        /// </summary>
        public static string GetTrapAddress(string ipAddress)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Connecting a UDP socket sends nothing: it only picks the route, and so the local address.
                socket.Connect(IPAddress.Parse(ipAddress), SnmpContextBasisFace_Fields.DEFAULT_PORT);
                return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
            }
        }
    }
}
