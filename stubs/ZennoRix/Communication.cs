// Stand-in for the maker's ZennoRix.Communication library: only the member that ZennoRix.THC calls.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZennoRix.Communication
{
    public class CommUDP
    {
        /// <summary>
        /// Sends the packet as a UDP broadcast to the port, once from each IPv4 address of the
        /// Ethernet and Wi-Fi interfaces.
        /// </summary>
        public void send_bcast(byte[] packet, int port)
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet && ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                    continue;
                foreach (UnicastIPAddressInformation address in ni.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    using (UdpClient client = new UdpClient(new IPEndPoint(address.Address, 0)))
                    {
                        client.EnableBroadcast = true;
                        client.Send(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, port));
                    }
                }
            }
        }
    }
}
