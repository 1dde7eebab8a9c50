// Stand-in for the phone's Microsoft.Phone.Net.NetworkInformation, read from this machine's own network interfaces.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MachineInterface = System.Net.NetworkInformation.NetworkInterface;
using MachineInterfaceType = System.Net.NetworkInformation.NetworkInterfaceType;
using OperationalStatus = System.Net.NetworkInformation.OperationalStatus;

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        None,
        Ethernet,
        Wireless80211,
        MobileBroadbandGsm,
        MobileBroadbandCdma,
        Unknown
    }

    public enum ConnectState
    {
        Disconnected,
        Connected
    }

    /// <summary>
    /// One network interface of the device. Loopback does not count as a network.
    /// </summary>
    public class NetworkInterfaceInfo
    {
        public string InterfaceName { get; internal set; }
        public string Description { get; internal set; }
        public NetworkInterfaceType InterfaceType { get; internal set; }
        public ConnectState InterfaceState { get; internal set; }
    }

    /// <summary>
    /// The device's network interfaces, read when the list is made.
    /// </summary>
    public class NetworkInterfaceList : IEnumerable<NetworkInterfaceInfo>
    {
        private readonly List<NetworkInterfaceInfo> interfaces;

        public NetworkInterfaceList()
        {
            interfaces = MachineInterface.GetAllNetworkInterfaces()
                .Where(i => i.NetworkInterfaceType != MachineInterfaceType.Loopback)
                .Select(i => new NetworkInterfaceInfo
                                 {
                                     InterfaceName = i.Name,
                                     Description = i.Description,
                                     InterfaceType = ToPhoneType(i.NetworkInterfaceType),
                                     InterfaceState = i.OperationalStatus == OperationalStatus.Up ? ConnectState.Connected : ConnectState.Disconnected
                                 })
                .ToList();
        }

        private static NetworkInterfaceType ToPhoneType(MachineInterfaceType type)
        {
            switch (type)
            {
                case MachineInterfaceType.Ethernet:
                case MachineInterfaceType.Ethernet3Megabit:
                case MachineInterfaceType.FastEthernetT:
                case MachineInterfaceType.FastEthernetFx:
                case MachineInterfaceType.GigabitEthernet:
                    return NetworkInterfaceType.Ethernet;
                case MachineInterfaceType.Wireless80211:
                    return NetworkInterfaceType.Wireless80211;
                case MachineInterfaceType.Wwanpp:
                    return NetworkInterfaceType.MobileBroadbandGsm;
                case MachineInterfaceType.Wwanpp2:
                    return NetworkInterfaceType.MobileBroadbandCdma;
                default:
                    return NetworkInterfaceType.Unknown;
            }
        }

        public IEnumerator<NetworkInterfaceInfo> GetEnumerator()
        {
            return interfaces.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The current connection: the type of the first connected interface, None when none is.
    /// </summary>
    public static class NetworkInterface
    {
        public static NetworkInterfaceType NetworkInterfaceType
        {
            get
            {
                // This takes the first connected adapter in the machine's listing order. With both
                // a wired and a wireless adapter up, the result depends on that order, while the
                // phone reports the connection that actually carries its traffic.
                var active = new NetworkInterfaceList().FirstOrDefault(i => i.InterfaceState == ConnectState.Connected);
                return active == null ? NetworkInterfaceType.None : active.InterfaceType;
            }
        }

        public static bool GetIsNetworkAvailable()
        {
            return new NetworkInterfaceList().Any(i => i.InterfaceState == ConnectState.Connected);
        }
    }
}
