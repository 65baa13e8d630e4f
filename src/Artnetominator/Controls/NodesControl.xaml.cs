/*
 * Lists the server's Art-Net nodes as one NodeControl each and passes their universe selections on
 * to listeners. Server node events only bump a version counter, and a 2000 ms timer rebuilds the
 * panel when that counter has moved, so a burst of events leads to one rebuild. The refresh button
 * asks the server to rescan, hides the panel and clears the selection, then a 4000 ms timer
 * restores the button and rebuilds. init must run before the button is clicked, because the click
 * handler and populate use the server it stores.
 */
using LE2.Model;
using LE2.Model.Artnet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WinFormTimer = System.Windows.Forms.Timer;

namespace Artnetominator.Controls
{
    /// <summary>
    /// Interaction logic for NodesControl.xaml
    /// </summary>
    //====================================================================
    public partial class NodesControl : UserControl
    {
        /// <summary>
        /// A null node with universe -1 means that nothing is selected, which is what the refresh
        /// button sends.
        /// </summary>
        public delegate void SelectionChangeHandler(ArtnetServer.ArtnetServerNode node, int universe);

        /// <summary>
        /// Raised by the server's node events; it differs from the handled version when a rebuild
        /// is pending.
        /// </summary>
        private long m_nodeChangeVersion;
        private long m_nodeChangeHandledversion;

        /// <summary>
        /// Used as a one-shot timer: the refresh button starts it and the first tick stops it.
        /// </summary>
        private WinFormTimer m_refreshNodesTimer = new WinFormTimer();
        private WinFormTimer m_updateNodesTimer = new WinFormTimer();
        private List<NodeControl> m_controls = new List<NodeControl>();
        /// <summary>
        /// The node control that holds the current universe selection, or null when there is none.
        /// </summary>
        private NodeControl m_selectedControl;

        private ArtnetServer m_server;

        //=====================================================================
        /// <summary>
        /// empty constructor
        /// </summary>
        public NodesControl()
        {
            this.InitializeComponent();
            refreshBtn.Click += refreshBtn_Click;

            m_refreshNodesTimer.Interval = 4000;
            m_refreshNodesTimer.Tick += m_refreshNodesTimer_Tick;

            m_updateNodesTimer.Interval = 2000;
            m_updateNodesTimer.Tick += m_updateNodesTimer_Tick;
            m_updateNodesTimer.Start();
        }

        //==========================================================
        /// <summary> 
        /// init server referencd
        /// </summary>
        public void init(ArtnetServer server)
        {
            m_server = server;
            m_server.ArtnetNodeChange += m_server_ArtnetNodeChange;
            m_server.ArtnetNodeDetected += m_server_ArtnetNodeDetected;
            populate();
        }

        //==========================================================
        /// <summary>
        /// raised when the selected node or universe changes
        /// </summary>
        public event SelectionChangeHandler SelectionChange;

        //==========================================================
        /// <summary>
        /// update the panel when a node changed
        /// </summary>
        private void m_server_ArtnetNodeChange(ArtnetServer.ArtnetServerNode node)
        {
            // Only counts the change; the update timer does the rebuild.
            m_nodeChangeVersion++;
        }

        //==========================================================
        /// <summary>
        /// update the panel when a new node is detected
        /// </summary>
        private void m_server_ArtnetNodeDetected(ArtnetServer.ArtnetServerNode node)
        {
            m_nodeChangeVersion++;
        }

        private void refreshBtn_Click(object sender, RoutedEventArgs e)
        {
            m_server.refreshServerNodes();
            refreshBtn.IsEnabled = false;
            refreshBtn.Content = "Scanning...";
            panel.Visibility = Visibility.Hidden;
            noNodeBox.Visibility = Visibility.Hidden;
            // The panel is about to be rebuilt, so listeners are told the selection is gone.
            SelectionChange(null, -1);

            m_refreshNodesTimer.Start();
        }

        //==========================================================
        /// <summary>
        /// populate all node controls
        /// </summary>
        private void populate()
        {
            panel.Visibility = Visibility.Visible;
            // Clearing m_controls with the panel keeps update() from touching controls that are no
            // longer shown.
            panel.Children.Clear();
            m_controls.Clear();

            //order by ip, then bindindex, then nodeName
            List<ArtnetServer.ArtnetServerNode> nodes = m_server.ServerNodes.OrderBy(node => node.ip).ThenBy(node => node.bindIndex).ThenBy(node => node.longName).ToList();
            foreach (ArtnetServer.ArtnetServerNode node in nodes)
            {
                NodeControl control = new NodeControl();
                control.SelectionChange += node_SelectionChange;
                control.Node = node;
                m_controls.Add(control);
                panel.Children.Add(control);
            }

            if (nodes.Count == 0)
            {
                noNodeBox.Visibility = Visibility.Visible;
            }
            else
            {
                noNodeBox.Visibility = Visibility.Hidden;
            }
        }

        private void node_SelectionChange(NodeControl control, int universe)
        {
            // Clicking a universe on a different node clears the old node's highlight, while a new
            // choice on the same node is left to that NodeControl.
            if (!ReferenceEquals(m_selectedControl, control))
            {
                // first deslect all universe stats
                clearSelection();
            }
            m_selectedControl = control;

            if (SelectionChange != null)
            {
                SelectionChange(control.Node, universe);
            }
        }

        //==========================================================
        /// <summary>
        /// deselect all nodes
        /// publiv methid because we have to listen from outside if universe control changes
        /// </summary>
        public void clearSelection()
        {
            if (m_selectedControl != null)
            {
                m_selectedControl.clearSelection();
                m_selectedControl = null;
            }
        }

        public void update()
        {
            foreach (NodeControl control in m_controls)
            {
                control.update();
            }
        }

        private void m_refreshNodesTimer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer first makes this tick run only once, so each scan waits for a
            // single 4000 ms period.
            m_refreshNodesTimer.Stop();
            refreshBtn.IsEnabled = true;
            refreshBtn.Content = "Refresh";
            populate();

        }

        //==========================================================
        /// <summary>
        /// update all node and repopulate panel if there are changes
        /// </summary>
        private void m_updateNodesTimer_Tick(object sender, EventArgs e)
        {
            // For example, two node events raise the version to 2 while the handled version is 0,
            // so this tick stores 2 and rebuilds once, and later ticks see equal values and do
            // nothing.
            if (m_nodeChangeVersion != m_nodeChangeHandledversion)
            {
                m_nodeChangeHandledversion = m_nodeChangeVersion;
                populate();
            }
        }
    }
}
