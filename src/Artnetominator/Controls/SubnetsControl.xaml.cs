using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using LE2.Model;
using LE2.Model.Artnet;
using LE2.View;
using System.Windows.Controls;

namespace Artnetominator.Controls
{
    /// <summary>
    /// Interaction logic for SubnetsControl.xaml
    /// Container class for the Subnet LED Controls
    /// </summary>
    //====================================================================
    public partial class SubnetsControl : UserControl
    {
        public delegate void SelectionChangeHandler();
        public delegate void NetChangedHandler(int net);

        private List<LEDControl> m_controls = new List<LEDControl>();
        private LEDControl m_selectedControl;

        //===========================================================================
        /// <summary>
        /// empty constructor
        /// </summary>
        public SubnetsControl()
        {
            this.InitializeComponent();

            // init all leds and add into container wrap panel
            for (int i = 0; i < ArtnetServer.ARTNET_SUBNETS; i++)
            {
                // Range 0..5 matches the packet rate scale in setLEDValueFromStats.
                LEDControl led = new LEDControl(0, 5);
                led.setLargeSize();
                led.Id = i;
                led.MouseDown += control_MouseDown;
                m_controls.Add(led);
                panel.Children.Add(led);
            }

            // init selection
            m_selectedControl = m_controls[0];
            m_selectedControl.IsSelected = true;

            // init net box
            netBox.ValueChanged += NetBox_ValueChanged;

        }

        //===========================================================================
        /// <summary>
        /// Current effective net
        /// </summary>
        public int Net
        {
            get { return (int)netBox.Value; }
            set { netBox.Value = value; }
        }
        public event NetChangedHandler NetChanged;

        //===========================================================================
        /// <summary>
        /// raises NetChanged when the net box value changes
        /// </summary>
        private void NetBox_ValueChanged(NumericEntryControl control)
        {
            if (NetChanged != null)
            {
                NetChanged(Net);
            }
        }


        //===========================================================================
        /// <summary>
        /// event that is raised when selection was changed
        /// </summary>
        public event SelectionChangeHandler SelectionChange;

        //===========================================================================
        /// <summary>
        /// the id of the currently selected subnet, values from 0-15
        /// </summary>
        public int SelectedIndex
        {
            set
            {
                // Setting the current value does nothing and raises no event.
                if (value == SelectedIndex) { return; }
                m_selectedControl.IsSelected = false;
                // value must be 0..15, otherwise the list indexer throws.
                m_selectedControl = m_controls[value];
                m_selectedControl.IsSelected = true;
                if (SelectionChange != null)
                {
                    SelectionChange();
                }
            }
            get { return m_selectedControl.Id; }
        }

        //===========================================================================
        /// <summary>
        /// also sets as selected when clicked on
        /// </summary>
        private void control_MouseDown(object sender, MouseButtonEventArgs e)
        {
            LEDControl led = sender as LEDControl;
            SelectedIndex = led.Id;
        }

        //===========================================================================
        /// <summary>
        /// update all leds an set value according to artnet statistics
        /// </summary>
        public void update(ArtnetServer server)
        {
            uint totalPacketsPerSecond = 0;
            foreach (LEDControl control in m_controls)
            {
                ArtnetServer.SubnetStats stats = server.getSubnetStats(control.Id);
                setLEDValueFromStats(control, stats);
                // uint sum; the total only reads as "No Activity Detected." when every subnet has
                // zero packets.
                totalPacketsPerSecond += stats.packetsPerSecond;
            }
            // set total packets
            netStatusBox.Text = totalPacketsPerSecond > 0 ? totalPacketsPerSecond + " packets/s" : "No Activity Detected.";

            // set is arsync active
            setIsArtSyncActive(server.IsReceivedArtSync, server.ArtSyncConflict);

        }

        public void setLEDValueFromStats(LEDControl led, ArtnetServer.SubnetStats stats)
        {
            // set packets per second value
            int value = 0;
            string message = "Subnet " + led.Id;
            if (stats.packetsPerSecond == 0)
            {
                value = 0;
                message += "\rNo Activity Detected.";
            }
            else
            {
                // One level per 8 packets/s above a floor of 1, capped at 5: 1 packet/s gives 1,
                // 16 gives 3, 40 or more gives 5.
                value = (int)Math.Min(1 + (stats.packetsPerSecond / 8.0), 5);
                message += "\r" + stats.packetsPerSecond + " packets/s";
            }
            led.Value = value;
            led.setText(led.Id.ToString(), message);
        }

        //===========================================================================
        /// <summary>
        /// highlight arsync indicator when currently using arsync
        /// </summary>
        public void setIsArtSyncActive(bool active, bool conflict)
        {
            // Conflict only shows while ArtSync is received; without ArtSync the conflict flag is
            // ignored.
            artSyncBgBrush.Opacity = active ? 0.5 : 0;
            string text = "No ArtSync";
            if (active)
            {
                text = conflict ? "ArtSync CONFLICT" : "ArtSync";
            }
            artSyncBox.Text = text;
        }
    }
}
