using System;
using System.Windows;
using System.Windows.Navigation;
using LE2.Model;
using LE2.Model.Artnet;
using System.Diagnostics;

namespace Artnetominator.Controls
{
    /// <summary>
    /// Interaction logic for OverallControl.xaml
    /// </summary>
    //=====================================================================
    public partial class OverallControl : System.Windows.Controls.UserControl
    {
        #region Member Variables

        private System.Windows.Forms.Timer m_updateTimer = new System.Windows.Forms.Timer();
        private ArtnetServer.UniverseStats m_curUniverseStats;
        private ArtnetServer m_server;
        private NetworkAdapterManager m_networkManager;

        #endregion

        #region Construction

        //=====================================================================
        /// <summary>
        /// empty constructor
        /// </summary>
        public OverallControl()
        {
            this.InitializeComponent();

            //============= network init start ====================	
            m_networkManager = new NetworkAdapterManager();
            m_networkManager.scanForAdapters();
            // start net server
            m_server = new ArtnetServer();
            m_server.start(m_networkManager.NetworkAdapters);
            //============= network init end ====================

            // init network settings controls
            networkSelectorControl.init(m_networkManager);
            // The standard Art-Net port is offered as the default port in the selector.
            networkSelectorControl.DefaultPort = ArtnetServer.DEFAULT_ARTNET_PORT;
            networkSelectorControl.Adapter = m_server.CurNetworkAdapter;
            networkSelectorControl.Port = m_server.Port;
            // The selector is filled from the server's current state after start, so the server
            // must be started before this block.
            networkSelectorControl.PreferredMAC = m_server.PreferredNetworkAdapterMAC;
            networkSelectorControl.AdapterChange += networkSelectorControl_AdapterChange;
            networkSelectorControl.PortChange += networkSelectorControl_PortChange;

            // init subnets control
            subnetsControl.SelectedIndex = m_server.InputSubnet;
            subnetsControl.SelectionChange += subnetsControl_SelectionChange;
            subnetsControl.NetChanged += SubnetsControl_NetChanged;

            // init universes conrol
            universesControl.SelectedIndex = 0;
            universesControl.SelectionChange += universesControl_SelectionChange;

            // init universe content control
            universeDMXDataControl.SelectionChange += universeDMXDataControl_SelectionChange;

            // init node control
            nodesControl.init(m_server);
            nodesControl.SelectionChange += nodesControl_SelectionChange;

            // init update timer
            m_updateTimer.Interval = 70;
            m_updateTimer.Tick += m_updateTimer_Tick;
            m_updateTimer.Start();

            // set version
            versionBox.Text = "V. " + new Version(System.Windows.Forms.Application.ProductVersion).Revision.ToString();
            // Called once by hand to load stats for universe 0, because setting SelectedIndex to
            // its current value 0 raises no event.
            universesControl_SelectionChange();
        }

        #endregion

        //===========================================================================
        /// <summary>
        /// Net changed, select the first universe if none is selected
        /// </summary>
        private void SubnetsControl_NetChanged(int net)
        {
            m_server.Net = net;
            // After a net change the universe stats must be fetched again; if no universe is
            // selected, setting index 0 does that through its SelectionChange event.
            if (universesControl.SelectedIndex == -1)
            {
                universesControl.SelectedIndex = 0;
            }
            else
            {
                universesControl_SelectionChange();
            }
        }

        //===========================================================================
        /// <summary>
        /// stop artnet server
        /// </summary>
        public void stop()
        {
            m_updateTimer.Stop();
            m_server.stop();
        }

        public void openWebLink(System.String url)
        {
            try
            {
                // Any failure to open the link is swallowed so a click never ends the program.
                Process.Start(url);
            }
            catch (System.Exception)
            {
                // Ignore
            }
        }

        #region UserInterface Event-Handling

        //===========================================================================
        /// <summary>
        /// Show the universe of the selected node, or select the first universe again when the node selection was cleared
        /// </summary>
        private void nodesControl_SelectionChange(ArtnetServer.ArtnetServerNode node, int universe)
        {
            // universe -1 comes from a cleared node selection, where node is null and must not be
            // indexed.
            if (universe != -1)
            {
                // clear universe selection and update selected universe
                universesControl.clearSelection();
                // The stats of the node's own universe replace the global universe stats, so
                // detail, data and history views follow the node.
                m_curUniverseStats = node.universeActivities[universe];
                updateHistory();
            }
            else
            {
                // if selection was cleard, select first universe again
                universesControl.SelectedIndex = 0;
            }
        }

        //===========================================================================
        /// <summary>
        /// updates universe selection
        /// </summary>
        private void universesControl_SelectionChange()
        {
            //clear current node selection and update selected universe
            nodesControl.clearSelection();
            m_curUniverseStats = m_server.getUniverseStats(universesControl.SelectedIndex);
            updateHistory();
        }

        //===========================================================================
        /// <summary>
        /// update the history when the channel selection changes
        /// </summary>
        private void universeDMXDataControl_SelectionChange()
        {
            updateHistory();
        }

        //===========================================================================
        /// <summary>
        /// Updates the History based on the current selection
        /// </summary>
        private void updateHistory()
        {
            int index = universeDMXDataControl.SelectedIndex;
            // The history shown is that of the selected channel in the current universe;
            // m_curUniverseStats must be set before any call here.
            historyControl.setFormula(m_curUniverseStats.histories[index]);
        }

        //===========================================================================
        /// <summary>
        /// update all data and statistics
        /// </summary>
        private void m_updateTimer_Tick(object sender, EventArgs e)
        {
            subnetsControl.update(m_server);
            universesControl.update(m_server);
            universeDetailsControl.update(m_server.Net, m_curUniverseStats, m_server.InputSubnet);
            universeDMXDataControl.update(m_curUniverseStats);
            nodesControl.update();
            historyControl.refreshValues();

            // The error overlay spans the whole grid and covers the other controls while the
            // server reports errors.
            if (m_server.Status.HasErrors)
            {
                errorControl.setDetails(m_server.Status.ToString());
                errorControl.Visibility = Visibility.Visible;
            }
            else
            {
                errorControl.Visibility = Visibility.Hidden;
            }

            if (m_server.AnotherAppIsUsingPort)
            {
                portAlreadyInUseWarningBox.Visibility = Visibility.Visible;
            }
            else
            {
                portAlreadyInUseWarningBox.Visibility = Visibility.Collapsed;
            }
        }

        //===========================================================================
        /// <summary>
        /// Input subnet changed
        /// </summary>
        private void subnetsControl_SelectionChange()
        {
            m_server.InputSubnet = subnetsControl.SelectedIndex;
        }

        //===========================================================================
        /// <summary>
        /// Port changed
        /// </summary>
        private void networkSelectorControl_PortChange(int port)
        {
            m_server.Port = port;
        }

        //===========================================================================
        /// <summary>
        /// network adpter changed
        /// </summary>
        private void networkSelectorControl_AdapterChange(LE.Model.NetworkAdapter adapter)
        {
            m_server.CurNetworkAdapter = adapter;
        }

        //==========================================================
        /// <summary>
        /// navigate to handler
        /// </summary>
        private void Jalromex_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            openWebLink(e.Uri.AbsoluteUri);
        }

        #endregion
    }
}
