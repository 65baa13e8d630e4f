/*
 * Shows one Art-Net node as its long name, its address with any non-default port, and a row of
 * large lights, one per subnet universe. Clicking a light sets SelectedIndex, which moves the
 * selection border and raises SelectionChange with that universe index. Assigning Node calls
 * update, which refills the labels and sets each light from the node's activity figures through
 * UniversesControl.setLEDValueFromStats; update can be called again to refresh.
 */
using static LE2.Model.Artnet.ArtnetServer;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace Artnetominator.Controls {
	public partial class NodeControl : UserControl {
		public delegate void SelectionChangeHandler(NodeControl control, int universe);
		/// <summary>
		/// Raised only by the SelectedIndex setter when the index changes, not by clearSelection.
		/// </summary>
		public event SelectionChangeHandler SelectionChange;

		private List<LEDControl> m_controls = new List<LEDControl>();

		private LEDControl m_selectedControl;

		public NodeControl() {
			this.InitializeComponent();

			// One light per universe; Id is also the index into m_controls and
			// universeActivities.
			for(int i = 0; i < ARTNET_SUBNET_UNIVERSES; ++i) {
				// Each light uses a range of 0 to 5.
				LEDControl control = new LEDControl(0, 5);
				control.setLargeSize();
				control.Id = i;
				control.MouseDown += control_MouseDown;
				m_controls.Add(control);
				panel.Children.Add(control);
			}
		}

		public int SelectedIndex {
			// -1 means no light is selected.
			get { if (m_selectedControl != null) return m_selectedControl.Id; return -1; }
			set {
				if (value == SelectedIndex) return;
				clearSelection();
				// The value must be a valid index into m_controls, from 0 to the universe count
				// minus 1.
				m_selectedControl = m_controls[value];
				m_selectedControl.IsSelected = true;
				if (SelectionChange != null) {
					SelectionChange(this, value);
				}
			}
		}

		public void clearSelection() {
			if (m_selectedControl != null) {
				m_selectedControl.IsSelected = false;
				m_selectedControl = null;
			}
		}

		void control_MouseDown(object sender, MouseButtonEventArgs e) {
			LEDControl control = sender as LEDControl;
			SelectedIndex = control.Id;
		}

		private ArtnetServerNode m_node;

		public ArtnetServerNode Node {
			get { return m_node; }
			set {
				m_node = value;
				update();
			}
		}

		/// <summary>
		/// Needs Node to have been set, since m_node is read without a null check; the address
		/// label reads (ip) or (ip:port).
		/// </summary>
		public void update() {
			nameBox.Content = m_node.longName;
			ipBox.Content = " (" + m_node.ip;
			// Only a port other than the standard Art-Net port is shown.
			if(m_node.port != DEFAULT_ARTNET_PORT) {
				ipBox.Content += ":" + m_node.port;
			}
			ipBox.Content += ")";

			foreach(LEDControl control in m_controls) {
				UniversesControl.setLEDValueFromStats(control, m_node.universeActivities[control.Id]);
			}
		}
	}
}
