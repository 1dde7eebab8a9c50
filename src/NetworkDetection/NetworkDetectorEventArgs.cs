using System;
using Microsoft.Phone.Net.NetworkInformation;

namespace NetworkDetection
{
    /// <summary>
    /// Carried by the per-type events and OnAsyncGetNetworkTypeCompleted. The interface's name and
    /// description are filled in DetailedMode only.
    /// </summary>
    public class NetworkDetectorEventArgs : EventArgs
    {
        public NetworkDetectorEventArgs(NetworkInterfaceType networkType, String interfaceName, String interfaceDescription)
        {
            NetworkType = networkType;
            InterfaceName = interfaceName;
            InterfaceDescription = interfaceDescription;
        }

        public NetworkInterfaceType NetworkType { get; private set; }

        public String InterfaceName { get; private set; }

        public String InterfaceDescription { get; private set; }
    }
}
