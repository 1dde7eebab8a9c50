using System;

namespace NetworkDetection
{
    /// <summary>
    /// status of the detection process
    /// </summary>
    public enum NetworkTypeRequestStatus
    {
        /// <summary>
        /// GetRequestStatus documents these numbers, so keep the values stable.
        /// </summary>
        Default=0,
        Started=1,
        Ended=2
    }

    /// <summary>
    /// Reports the connection type and its changes through events, either on demand or by polling.
    /// </summary>
    public interface INetworkDetector
    {
        #region Event Triggers



        /// <summary>
        /// Availability events carry NetworkAvailableEventArgs; the per-type events below carry
        /// NetworkDetectorEventArgs.
        /// </summary>
        event EventHandler<NetworkAvailableEventArgs> OnNetworkON;
        event EventHandler<NetworkAvailableEventArgs> OnNetworkOFF;
        event EventHandler<NetworkAvailableEventArgs> OnNetworkChanged;

        /// <summary>
        /// (this is for the ZUNE connection)
        /// Trigger   on the connected to the Zune device
        /// </summary>
        event EventHandler<NetworkDetectorEventArgs> OnZuneConnected;
        /// <summary>
        /// Paired with OnZuneConnected; GetZuneStatus gives the same state on demand.
        /// </summary>
        event EventHandler<NetworkDetectorEventArgs> OnZuneDisconnected;
        event EventHandler<NetworkDetectorEventArgs> OnConnectedEthernet;

        /// <summary>
        /// Trigger once the device is connected with "Wifi".
        /// </summary>
        event EventHandler<NetworkDetectorEventArgs> OnConnectedWifi;

        /// <summary>
        /// Trigger when there is no network available.
        /// </summary>
        event EventHandler<NetworkDetectorEventArgs> OnConnectedNone;

        /// <summary>
        /// Trigger once the device is connected with "BroadbandGsm".
        /// </summary>
        event EventHandler<NetworkDetectorEventArgs> OnConnectedBroadbandGsm;
        /// <summary>
        /// Each type event matches one connection type that GetCurrentNetworkType can report.
        /// </summary>
        event EventHandler<NetworkDetectorEventArgs> OnConnectedBroadbandCdma;
        event EventHandler<NetworkDetectorEventArgs> OnConnectedOther;

        /// <summary>
        /// Trigger once the default type is Unknown or None.
        /// </summary>
        event EventHandler<NetworkDetectorEventArgs> OnLostNetworkType;
        /// <summary>
        /// AsyncGetNetworkType documents this as raised when detection ends; read the result here,
        /// not right after the call.
        /// </summary>
        event EventHandler<NetworkDetectorEventArgs> OnAsyncGetNetworkTypeCompleted;
        #endregion

        #region functions

        /// <summary>
        /// Get the current network type
        /// </summary>
        /// <returns>HTTP type(ethernet, wifi, gsm ...)</returns>
        Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType GetCurrentNetworkType();

        /// <summary>
        /// Get the status of the detection process
        /// Default=0,Started=1,Ended=2
        /// </summary>
        /// <returns>number: Default=0,Started=1,Ended=2</returns>
        NetworkTypeRequestStatus GetRequestStatus();

        /// <summary>
        /// Detect the network type
        /// Triggers the event OnAsyncGetNetworkTypeCompleted at the end
        /// </summary>
        void AsyncGetNetworkType();

        /// <summary>
        /// Set the latency for the network polling
        /// </summary>
        /// <param name="Minutes">Minutes between the network type polling</param>
        /// <param name="Seconds">Seconds between the network type polling</param>
        /// <param name="Milliseconds">Milliseconds between the network type polling</param>
        void SetNetworkPolling(int Minutes, int Seconds, int Milliseconds);

        /// <summary>
        /// Counterpart of SetNetworkPolling; stops the periodic type checks.
        /// </summary>
        void DisableNetworkPolling();


        #endregion

        #region properties

        /// <summary>
        /// true: detects the network and returns the detailed information
        /// false: detects the network and returns the interface type information
        /// </summary>
        Boolean DetailedMode { get; set; }

        #endregion

        #region function zune status
        /// <summary>
        /// Returns whether the device is connected to Zune.
        /// </summary>
        Boolean GetZuneStatus();
        #endregion
    }
}
