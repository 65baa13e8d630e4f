using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using LE2.Model.Artnet;

namespace Artnetominator.Controls
{
    /// <summary>
    /// Interaction logic for UniverseDMXDataControl.xaml
    /// Container class for the DMX Content LED Controls
    /// </summary>
    //====================================================================
    public partial class UniverseDMXDataControl : UserControl
    {
        public delegate void SelectionChangeHandler();

        private List<LEDControl> m_controls = new List<LEDControl>();
        private LEDControl m_selectedControl;

        //===========================================================================
        /// <summary>
        /// empty constructor
        /// </summary>
        public UniverseDMXDataControl()
        {
            this.InitializeComponent();

            // init all leds and add into container wrap panel
            for (int i = 0; i < 512; i++)
            {
                // Range 0..255 is the range of one channel value.
                LEDControl led = new LEDControl(0, 255);
                led.MouseDown += control_MouseDown;
                led.Id = i;
                // Labels are 1-based (1..512) while Id and SelectedIndex are 0-based.
                led.setText(string.Format("{0}", i + 1), "0");
                m_controls.Add(led);
                panel.Children.Add(led);
            }

            // init selection
            m_selectedControl = m_controls[0];
            m_selectedControl.IsSelected = true;
        }

        //===========================================================================
        /// <summary>
        /// raised when selection was changed
        /// </summary>
        public event SelectionChangeHandler SelectionChange;

        //===========================================================================
        /// <summary>
        /// the index of the currently selected pixel, values from 0-511
        /// </summary>
        public int SelectedIndex
        {
            set
            {
                // Setting the current channel does nothing and raises no event.
                if (value == SelectedIndex) { return; }
                m_selectedControl.IsSelected = false;
                // value must be 0..511, otherwise the list indexer throws.
                m_selectedControl = m_controls[value];
                m_selectedControl.IsSelected = true;
                if (SelectionChange != null)
                {
                    SelectionChange();
                }
            }
            get
            {
                return m_selectedControl.Id;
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
        /// update the controls
        /// </summary>
        public void update(ArtnetServer.UniverseStats stats)
        {
            for (int i = 0; i < 512; i++)
            {
                // stats.data must hold at least 512 entries; all 512 LEDs are rewritten on every
                // call.
                int value = stats.data[i];
                m_controls[i].Value = value;
                m_controls[i].setToolTip(value.ToString());
            }
        }

        //===========================================================================
        /// <summary>
        /// adjusts the realdata panel width if user resizes the window
        /// idea: fill the window as much as possible with leds
        ///       start from left, fill first line, then second one and so on
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // 40 pixels are left free beside the panel, so the wrap panel breaks lines within the
            // visible width.
            panel.MaxWidth = sizeInfo.NewSize.Width - 40;
        }
    }
}
