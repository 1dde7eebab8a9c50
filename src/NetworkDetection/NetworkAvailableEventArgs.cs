using System;

namespace NetworkDetection
{
    /// <summary>
    /// Carried by OnNetworkON, OnNetworkOFF and OnNetworkChanged.
    /// </summary>
    public class NetworkAvailableEventArgs : EventArgs
    {
        public NetworkAvailableEventArgs(Boolean isOnline)
        {
            IsOnline = isOnline;
        }

        /// <summary>
        /// true when a network is available.
        /// </summary>
        public Boolean IsOnline { get; private set; }
    }
}
