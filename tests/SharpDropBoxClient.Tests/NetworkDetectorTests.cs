/*
 * Runs the singleton NetworkDetector against this machine's real network. One test checks that an
 * asynchronous detection raises the per-type event for the current interface and then the
 * completion event; the other checks that polling keeps repeating detection until it is disabled.
 * Because NetworkDetector.Instance is shared, each test attaches its handlers inside try and, in
 * finally, detaches them and resets DetailedMode or polling, so later tests see no leftover
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Phone.Net.NetworkInformation;
using NetworkDetection;
using Xunit;

namespace SharpDropBoxClient.Tests
{
    public class NetworkDetectorTests
    {
        /// <summary>
        /// Upper bound on waiting for detector events, so a detection that never reports fails the
        /// test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void AsyncDetectionRaisesThisMachinesTypeEventThenCompletes()
        {
            var detector = NetworkDetector.Instance;
            // Maps each interface type to the label its handler records, so the one expected event
            // can be looked up from the type detected afterwards; Unknown maps to the
            // OnConnectedOther event.
            var expected = new Dictionary<NetworkInterfaceType, string>
                               {
                                   { NetworkInterfaceType.Ethernet, "Ethernet" },
                                   { NetworkInterfaceType.Wireless80211, "Wifi" },
                                   { NetworkInterfaceType.MobileBroadbandGsm, "BroadbandGsm" },
                                   { NetworkInterfaceType.MobileBroadbandCdma, "BroadbandCdma" },
                                   { NetworkInterfaceType.None, "None" },
                                   { NetworkInterfaceType.Unknown, "Other" }
                               };
            var raised = new List<string>();
            NetworkDetectorEventArgs completedArgs = null;
            var completed = new ManualResetEventSlim();
            EventHandler<NetworkDetectorEventArgs> ethernet = (s, e) => raised.Add("Ethernet");
            EventHandler<NetworkDetectorEventArgs> wifi = (s, e) => raised.Add("Wifi");
            EventHandler<NetworkDetectorEventArgs> gsm = (s, e) => raised.Add("BroadbandGsm");
            EventHandler<NetworkDetectorEventArgs> cdma = (s, e) => raised.Add("BroadbandCdma");
            EventHandler<NetworkDetectorEventArgs> none = (s, e) => raised.Add("None");
            EventHandler<NetworkDetectorEventArgs> other = (s, e) => raised.Add("Other");
            EventHandler<NetworkDetectorEventArgs> done = (s, e) =>
            {
                completedArgs = e;
                completed.Set();
            };
            detector.OnConnectedEthernet += ethernet;
            detector.OnConnectedWifi += wifi;
            detector.OnConnectedBroadbandGsm += gsm;
            detector.OnConnectedBroadbandCdma += cdma;
            detector.OnConnectedNone += none;
            detector.OnConnectedOther += other;
            detector.OnAsyncGetNetworkTypeCompleted += done;
            try
            {
                // Set before the request starts and reset in finally, because the instance is
                // shared with other tests.
                detector.DetailedMode = true;
                detector.AsyncGetNetworkType();
                Assert.True(completed.Wait(Wait));

                // The type is read again synchronously once the request is done and is used as the
                // reference for which single event should have fired.
                var type = detector.GetCurrentNetworkType();
                Assert.Equal(new[] { expected[type] }, raised);
                Assert.Equal(type, completedArgs.NetworkType);
                // An interface name is expected exactly when some network was found, that is, when
                // the type is not None.
                Assert.Equal(type != NetworkInterfaceType.None, completedArgs.InterfaceName != null);
                Assert.Equal(NetworkTypeRequestStatus.Ended, detector.GetRequestStatus());
                // GetZuneStatus is expected to be true only when the detected type is Ethernet.
                Assert.Equal(type == NetworkInterfaceType.Ethernet, detector.GetZuneStatus());
            }
            finally
            {
                detector.DetailedMode = false;
                detector.OnConnectedEthernet -= ethernet;
                detector.OnConnectedWifi -= wifi;
                detector.OnConnectedBroadbandGsm -= gsm;
                detector.OnConnectedBroadbandCdma -= cdma;
                detector.OnConnectedNone -= none;
                detector.OnConnectedOther -= other;
                detector.OnAsyncGetNetworkTypeCompleted -= done;
            }
        }

        [Fact]
        public void PollingRepeatsDetectionUntilDisabled()
        {
            var detector = NetworkDetector.Instance;
            var count = 0;
            var twice = new ManualResetEventSlim();
            EventHandler<NetworkDetectorEventArgs> done = (s, e) =>
            {
                // Interlocked because completions can come from polling threads; the wait is
                // released on the second completion, which shows detection repeated at least once.
                if (Interlocked.Increment(ref count) == 2)
                {
                    twice.Set();
                }
            };
            detector.OnAsyncGetNetworkTypeCompleted += done;
            try
            {
                // Polls every 0 minutes, 0 seconds and 50 milliseconds.
                detector.SetNetworkPolling(0, 0, 50);
                Assert.True(twice.Wait(Wait));
                detector.DisableNetworkPolling();
                // The first 200 ms lets a detection already under way finish; the count must then
                // stay the same over the next 300 ms, six polling intervals.
                Thread.Sleep(200);
                var stopped = Volatile.Read(ref count);
                Thread.Sleep(300);
                Assert.Equal(stopped, Volatile.Read(ref count));
            }
            finally
            {
                detector.DisableNetworkPolling();
                detector.OnAsyncGetNetworkTypeCompleted -= done;
            }
        }
    }
}
