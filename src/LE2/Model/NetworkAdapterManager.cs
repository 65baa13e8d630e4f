/*
 * Keeps a list of the machine's usable IPv4 network adapters, headed by a fixed loopback entry
 * after each scan, and republishes it when the system reports an address or availability change.
 * Each scan rebuilds the list from interfaces that are up or dormant, taking the first IPv4
 * address of each and deriving its broadcast address. It then puts the loopback entry first and
 * raises AdaptersChange. Scans and reads of the list share one lock, and readers get a copy.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LE.Model;

namespace LE2.Model {
    public class NetworkAdapterManager {

        public delegate void AdaptersChangeHandler(List<NetworkAdapter> adapters);

        public event AdaptersChangeHandler AdaptersChange;

        /// <summary>
        /// Built once in the constructor, this instance is inserted first in every scanned list and
        /// returned by LoopbackAdapter, so callers can match it by reference.
        /// </summary>
        private NetworkAdapter m_defaultNetworkAdapter;

        private List<NetworkAdapter> m_adapters = new List<NetworkAdapter>();

        // Scans from network-change events run on pool threads; they and the copies take turns.
        private object m_lockObject = new object();

        public NetworkAdapterManager() {
            m_defaultNetworkAdapter = new NetworkAdapter();

            m_defaultNetworkAdapter.ip = "127.0.0.1";
            m_defaultNetworkAdapter.ipBytes = new byte[] { 127, 0, 0, 1 };

            m_defaultNetworkAdapter.mac = "127.0.0.1";
            m_defaultNetworkAdapter.macBytes = new byte[] { 127, 0, 0, 1 };

            m_defaultNetworkAdapter.mask = "255.255.255.255";
            m_defaultNetworkAdapter.maskBytes = new byte[] { 255, 255, 255, 255 };

            m_defaultNetworkAdapter.broadcastIp = "127.0.0.1";

            m_defaultNetworkAdapter.type = NetworkInterfaceType.Loopback;

            m_defaultNetworkAdapter.name = "Inside this computer only";

            // The constructor does not scan, so the list stays empty until scanForAdapters is
            // first called; after that, every system network change triggers a rescan.
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        }

        public void scanForAdapters() {
            lock (m_lockObject) {
                collectNetworkInterfaceInformation();
                // collectNetworkInterfaceInformation has just replaced m_adapters with a fresh
                // list, so this insert never duplicates the loopback entry.
                m_adapters.Insert(0, m_defaultNetworkAdapter);
                // Subscribers run while the lock is held and receive the live list, not a copy.
                if (AdaptersChange != null)
                    AdaptersChange(m_adapters);
            }
        }

        public List<NetworkAdapter> NetworkAdapters {
            get { lock (m_lockObject) return new List<NetworkAdapter>(m_adapters); }
        }

        public NetworkAdapter LoopbackAdapter {
            get { return m_defaultNetworkAdapter; }
        }
        


        private void collectNetworkInterfaceInformation() {

            var adapters = new List<NetworkAdapter>();

            var properties = IPGlobalProperties.GetIPGlobalProperties();
            var netIntfs = NetworkInterface.GetAllNetworkInterfaces();

            if (netIntfs == null || netIntfs.Length < 1) {
                m_adapters = adapters;
                return;
            }

            foreach (var netIntf in netIntfs) {

                if (netIntf.OperationalStatus != OperationalStatus.Up && netIntf.OperationalStatus != OperationalStatus.Dormant)
                    continue;


                var adapter = new NetworkAdapter();

                adapter.name = netIntf.Description;
                adapter.type = netIntf.NetworkInterfaceType;
                adapter.mac = netIntf.GetPhysicalAddress().ToString();
                adapter.macBytes = netIntf.GetPhysicalAddress().GetAddressBytes();

                var interfaceProperties = netIntf.GetIPProperties();

                bool use = false;

                // Only the first IPv4 unicast address counts; the break below ends the loop after
                // it.
                foreach (var ipInfo in interfaceProperties.UnicastAddresses) {

                    if (ipInfo.Address.AddressFamily != AddressFamily.InterNetwork) {
                        continue;
                    }

                    adapter.ip = ipInfo.Address.ToString();
                    adapter.ipBytes = ipInfo.Address.GetAddressBytes();

                    if (ipInfo.IPv4Mask != null) {
                        adapter.mask = ipInfo.IPv4Mask.ToString();
                        adapter.maskBytes = ipInfo.IPv4Mask.GetAddressBytes();
                    } else {
                        // Without a reported mask the address is treated as a single host, so its
                        // broadcast address equals the address itself.
                        adapter.mask = "255.255.255.255";
                        adapter.maskBytes = new byte[] { 255, 255, 255, 255 };
                    }

                    adapter.broadcastIp = computeBroadcastIp(adapter.ipBytes, adapter.maskBytes);

                    use = adapter.ip != "127.0.0.1";
                    break;

                }

                if (use) {
                    adapters.Add(adapter);
                }

            }
            
            m_adapters = adapters;

        }

        private string computeBroadcastIp(byte[] ipBytes, byte[] maskBytes) {

            var sb = "";
            for (int i = 0; i < 4; i++) {
                byte b;

                if (maskBytes[i] == 255) {
                    b = ipBytes[i];
                } else {
                    b = (byte)(ipBytes[i] | ~maskBytes[i]);
                }

                sb += b.ToString();

                // add a separator unless this is the last byte
                if (i < 3)
                    sb += ".";
            }
            return sb;
        }

        /// <summary>
        /// Exceptions from the rescan are swallowed so they cannot escape the system's notification
        /// callback.
        /// </summary>
        void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) {
            try {
                scanForAdapters();
            } catch { }
        }

        void NetworkChange_NetworkAddressChanged(object sender, EventArgs e) {
            try {
                scanForAdapters();
            } catch { }
        }

    }

}
