/*
 * Code-behind for a control that lets the user pick a network adapter from a NetworkAdapterManager
 * and enter a port from 1 to 65535, raising AdapterChange and PortChange as these change. Once
 * init subscribes it, each change to the adapter list rebuilds the combo box on the UI thread. The
 * rebuild reselects the preferred adapter, else the current one, else loopback. A flag tells the
 * user's own selections, which update the preferred MAC, from selections made by code.
 */
using LE.Model;
using LE2.Model;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace LE2.View.Config {
    public partial class NetworkSelectorControl {

        public delegate void PortChangeHandler(int port);
        public delegate void AdapterChangeHandler(NetworkAdapter adapter);

        public event PortChangeHandler PortChange;
        public event AdapterChangeHandler AdapterChange;

        /// <summary>
        /// True only while code sets the combo box selection, so the SelectionChanged handler does
        /// not store that choice as the preferred MAC.
        /// </summary>
        private bool m_suspendAdapterUpdate;

        private string m_preferredMAC = "";
        private string m_curMAC = "";
        private string m_curIp = "";

        private NetworkAdapter m_curAdapter;

        private NetworkAdapterManager m_manager;

        public NetworkSelectorControl() {
            InitializeComponent();

            portBox.MinValue = 1;
            portBox.MaxValue = 65535;
            portBox.DecimalPlaces = 0;

            defaultLabel.Visibility = Visibility.Collapsed;

            IsVisibleChanged += control_IsVisibleChanged;
            portBox.ValueChanged += portBox_ValueChanged;
            networkInterfaceBox.SelectionChanged += networkInterfaceBox_SelectionChanged;
        }

        /// <summary>
        /// Must run before the control is used: it subscribes to list changes and fills the box
        /// once from the manager's current list.
        /// </summary>
        public void init(NetworkAdapterManager manager) {
            m_manager = manager;
            m_manager.AdaptersChange += m_manager_AdaptersChange;
            updateNetworkAdapter();
        }

        public int DefaultPort {
            set {
                defaultLabel.Visibility = Visibility.Visible;
                var content = "default is " + value;
                defaultLabel.Content = content;
                defaultLabel.ToolTip = content;
            }
        }

        public int Port {
            get { return (int)portBox.Value; }
            // Raises PortChange on every assignment, even when the value is unchanged.
            set {
                portBox.Value = value;

                if (PortChange != null)
                    PortChange(value);
            }
        }


        public NetworkAdapter Adapter {
            get { return m_curAdapter; }
            set {

                if (value == null)
                    return;

                // if the adapter is the same, don't bother
                if (m_curMAC == value.mac && m_curIp == value.ip) {
                    // An equal adapter from a rebuilt list is a different object, so the box is
                    // still pointed at it, but AdapterChange is not raised.
                    updateSelectedItem(value);
                    return;
                }

                m_curAdapter = value;
                m_curMAC = value.mac;
                m_curIp = value.ip;

                updateSelectedItem(value);

                if (AdapterChange != null)
                    AdapterChange(m_curAdapter);

            }

        }

        private void updateSelectedItem(NetworkAdapter adapter) {
            m_suspendAdapterUpdate = true;
            networkInterfaceBox.SelectedItem = adapter;
            m_suspendAdapterUpdate = false;
        }

        public string PreferredMAC {
            get { return m_preferredMAC; }
            set { m_preferredMAC = value; }
        }

        void control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {

        }

        private void updateNetworkAdapter() {

            NetworkAdapter findTheseAdapter = null;
            
            // The items are the manager's own adapter objects, including the shared loopback
            // instance, so the later Adapter assignment can select by reference.
            networkInterfaceBox.Items.Clear();
            foreach (var adapter in m_manager.NetworkAdapters) {
                networkInterfaceBox.Items.Add(adapter);
                // A preferred-MAC match overrides an earlier current-MAC match; the current MAC
                // counts only while nothing has matched. An empty preferred MAC is no choice, so
                // it matches no adapter, not even one without a physical address.
                if (m_preferredMAC != "" && adapter.mac == m_preferredMAC) {
                    findTheseAdapter = adapter;
                } else if (findTheseAdapter == null && adapter.mac == m_curMAC) {
                    findTheseAdapter = adapter;
                }
            }

            if (findTheseAdapter == null)
                findTheseAdapter = m_manager.LoopbackAdapter;

            Adapter = findTheseAdapter;

        }

        void m_manager_AdaptersChange(List<NetworkAdapter> adapters) {
            // AdaptersChange fires on the scanning thread, so the rebuild is queued to the UI
            // thread, where it rereads the manager's snapshot instead of using the passed list.
            Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(()=>{updateNetworkAdapter();}));
        }

        private void networkInterfaceBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {

            var adapter = networkInterfaceBox.SelectedItem as NetworkAdapter;

            // A null selection is ignored, so the current adapter stays when the box has nothing
            // selected.
            if (adapter != null) {
                if (!m_suspendAdapterUpdate)
                    m_preferredMAC = adapter.mac;
                Adapter = adapter;
            }
        }

        private void portBox_ValueChanged(NumericEntryControl control) {
            // The cast drops any fraction, and the Port setter writes the value back and raises
            // PortChange.
            Port = (int)portBox.Value;
        }

    }
}
