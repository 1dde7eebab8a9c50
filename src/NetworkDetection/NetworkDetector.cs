using System;
using System.Linq;
using System.Threading;
using Microsoft.Phone.Net.NetworkInformation;

namespace NetworkDetection
{
    /// <summary>
    /// Detects the connection type through the phone's network API, on demand or by polling, and
    /// raises the matching events. One shared instance serves the whole application.
    /// </summary>
    public class NetworkDetector : INetworkDetector
    {
        private static readonly object instanceLock = new object();
        private static NetworkDetector instance;

        private readonly object detectionLock = new object();
        private volatile NetworkTypeRequestStatus requestStatus = NetworkTypeRequestStatus.Default;
        private Boolean? lastOnline;
        private Boolean lastZuneStatus;
        private Timer pollingTimer;

        private NetworkDetector()
        {
        }

        /// <summary>
        /// The shared detector, made on first use.
        /// </summary>
        public static NetworkDetector Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new NetworkDetector();
                    }
                    return instance;
                }
            }
        }

        #region Event Triggers

        public event EventHandler<NetworkAvailableEventArgs> OnNetworkON;
        public event EventHandler<NetworkAvailableEventArgs> OnNetworkOFF;
        public event EventHandler<NetworkAvailableEventArgs> OnNetworkChanged;
        public event EventHandler<NetworkDetectorEventArgs> OnZuneConnected;
        public event EventHandler<NetworkDetectorEventArgs> OnZuneDisconnected;
        public event EventHandler<NetworkDetectorEventArgs> OnConnectedEthernet;
        public event EventHandler<NetworkDetectorEventArgs> OnConnectedWifi;
        public event EventHandler<NetworkDetectorEventArgs> OnConnectedNone;
        public event EventHandler<NetworkDetectorEventArgs> OnConnectedBroadbandGsm;
        public event EventHandler<NetworkDetectorEventArgs> OnConnectedBroadbandCdma;
        public event EventHandler<NetworkDetectorEventArgs> OnConnectedOther;
        public event EventHandler<NetworkDetectorEventArgs> OnLostNetworkType;
        public event EventHandler<NetworkDetectorEventArgs> OnAsyncGetNetworkTypeCompleted;

        #endregion

        #region functions

        public NetworkInterfaceType GetCurrentNetworkType()
        {
            return NetworkInterface.NetworkInterfaceType;
        }

        public NetworkTypeRequestStatus GetRequestStatus()
        {
            return requestStatus;
        }

        /// <summary>
        /// Status is Started at once; the detection and its events run on a pool thread, and
        /// OnAsyncGetNetworkTypeCompleted ends them.
        /// </summary>
        public void AsyncGetNetworkType()
        {
            requestStatus = NetworkTypeRequestStatus.Started;
            ThreadPool.QueueUserWorkItem(state => DetectNetworkType());
        }

        private void DetectNetworkType()
        {
            lock (detectionLock)
            {
                var type = GetCurrentNetworkType();
                var online = NetworkInterface.GetIsNetworkAvailable();
                var args = CreateEventArgs(type);

                Raise(TypeEvent(type), args);
                if (type == NetworkInterfaceType.None || type == NetworkInterfaceType.Unknown)
                {
                    Raise(OnLostNetworkType, args);
                }

                var zuneStatus = IsZuneConnection(type);
                if (zuneStatus != lastZuneStatus)
                {
                    lastZuneStatus = zuneStatus;
                    Raise(zuneStatus ? OnZuneConnected : OnZuneDisconnected, args);
                }

                if (online != lastOnline)
                {
                    lastOnline = online;
                    var availability = new NetworkAvailableEventArgs(online);
                    Raise(online ? OnNetworkON : OnNetworkOFF, availability);
                    Raise(OnNetworkChanged, availability);
                }

                requestStatus = NetworkTypeRequestStatus.Ended;
                Raise(OnAsyncGetNetworkTypeCompleted, args);
            }
        }

        private EventHandler<NetworkDetectorEventArgs> TypeEvent(NetworkInterfaceType type)
        {
            switch (type)
            {
                case NetworkInterfaceType.Ethernet:
                    return OnConnectedEthernet;
                case NetworkInterfaceType.Wireless80211:
                    return OnConnectedWifi;
                case NetworkInterfaceType.MobileBroadbandGsm:
                    return OnConnectedBroadbandGsm;
                case NetworkInterfaceType.MobileBroadbandCdma:
                    return OnConnectedBroadbandCdma;
                case NetworkInterfaceType.None:
                    return OnConnectedNone;
                default:
                    return OnConnectedOther;
            }
        }

        /// <summary>
        /// In DetailedMode the args carry the name and description of the connected interface of
        /// that type.
        /// </summary>
        private NetworkDetectorEventArgs CreateEventArgs(NetworkInterfaceType type)
        {
            if (!DetailedMode)
            {
                return new NetworkDetectorEventArgs(type, null, null);
            }

            var active = new NetworkInterfaceList().FirstOrDefault(
                i => i.InterfaceState == ConnectState.Connected && i.InterfaceType == type);
            return active == null
                       ? new NetworkDetectorEventArgs(type, null, null)
                       : new NetworkDetectorEventArgs(type, active.InterfaceName, active.Description);
        }

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler != null)
            {
                handler(this, args);
            }
        }

        public void SetNetworkPolling(int Minutes, int Seconds, int Milliseconds)
        {
            var interval = new TimeSpan(0, 0, Minutes, Seconds, Milliseconds);
            var previous = Interlocked.Exchange(ref pollingTimer, new Timer(state => AsyncGetNetworkType(), null, interval, interval));
            if (previous != null)
            {
                previous.Dispose();
            }
        }

        public void DisableNetworkPolling()
        {
            var previous = Interlocked.Exchange(ref pollingTimer, null);
            if (previous != null)
            {
                previous.Dispose();
            }
        }

        #endregion

        #region properties

        public Boolean DetailedMode { get; set; }

        #endregion

        #region function zune status

        /// <summary>
        /// Tethered to the desktop, the phone shows an Ethernet connection.
        /// </summary>
        public Boolean GetZuneStatus()
        {
            return IsZuneConnection(GetCurrentNetworkType());
        }

        private static Boolean IsZuneConnection(NetworkInterfaceType type)
        {
            return type == NetworkInterfaceType.Ethernet;
        }

        #endregion
    }
}
