using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using LE2.Model.Artnet;

namespace Artnetominator.Controls
{
    /// <summary>
    /// Interaction logic for UniversesControl.xaml
    /// Container class for the Universe LED Controls
    /// </summary>
    //====================================================================
    public partial class UniversesControl : UserControl
    {
        public delegate void SelectionChangeHandler();

        private List<LEDControl> m_controls = new List<LEDControl>();
        private LEDControl m_selectedControl;

        //===========================================================================
        /// <summary>
        /// empty constructor
        /// </summary>
        public UniversesControl()
        {
            this.InitializeComponent();

            // init all leds and add into container wrap panel
            for (int i = 0; i < ArtnetServer.ARTNET_SUBNET_UNIVERSES; i++)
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
        }

        //===========================================================================
        /// <summary>
        /// raised when selcetion of universes has changed
        /// </summary>
        public event SelectionChangeHandler SelectionChange;

        //===========================================================================
        /// <summary>
        /// the id of the currently selected universe, valid values from 0-15
        /// may also return -1, if there is no current selection
        /// </summary>
        public int SelectedIndex
        {
            set
            {
                // The same index does nothing; after clearSelection the getter gives -1, so any
                // index 0..15 then selects and raises the event.
                if (value == SelectedIndex) { return; }
                clearSelection();
                // value must be 0..15; -1 is not accepted here, use clearSelection instead.
                m_selectedControl = m_controls[value];
                m_selectedControl.IsSelected = true;
                if (SelectionChange != null)
                {
                    SelectionChange();
                }
            }
            get
            {
                // -1 after clearSelection, e.g. while a node's universe is selected.
                return m_selectedControl != null ? m_selectedControl.Id : -1;
            }

        }

        //===========================================================================
        /// <summary>
        /// set no universe as selected
        /// </summary>
        public void clearSelection()
        {
            // Raises no SelectionChange, so a listener is not told that no universe is selected.
            if (m_selectedControl != null)
            {
                m_selectedControl.IsSelected = false;
                m_selectedControl = null;
            }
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
            foreach (LEDControl control in m_controls)
            {
                ArtnetServer.UniverseStats stats = server.getUniverseStats(control.Id);
                setLEDValueFromStats(control, stats);
            }
        }

        public static void setLEDValueFromStats(LEDControl led, ArtnetServer.UniverseStats stats)
        {
            // set packets per second value
            int value = 0;
            string message = "Universe " + led.Id;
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

            // there are merglines visible if there are multiple senders
            led.showMergeLine(stats.hasMultipleSenders);
            // The merge line and the error dot are set on every call, so they clear as soon as the
            // stats stop reporting them.
            if (stats.hasMultipleSenders)
            {
                message += ". Multiple senders.";
            }

            // red dot on led if sequence error
            led.showError(stats.sequenceError);

            led.Value = value;
            led.setText(led.Id.ToString(), message);
        }
    }
}
