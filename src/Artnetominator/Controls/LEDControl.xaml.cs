/*
 * A small light tile whose background opacity shows a value within the min..max range given at
 * construction, with fading selection and hover borders, an optional merge line and error border,
 * and a tooltip. The tooltip is rebuilt only while the mouse is over the tile, from the stored
 * text and, if ShowValueOnToolTip is set, the value as a percentage.
 */
namespace Artnetominator.Controls {
	using System.Windows.Controls;
	using System.Windows.Media.Animation;
	using System;
	using LE.Model;
	using System.Windows.Input;
	using System.Globalization;
	using System.Windows;

	public partial class LEDControl : Grid {
		private string m_toolTipText = string.Empty;
		private bool m_showValueOnTooltip;

		private bool m_isMouseOver;
		private double m_min;
		private double m_max;

		private int m_id;
		private double m_value;
		private bool m_isSelected;

		public LEDControl(double min, double max) {
			InitializeComponent();

			m_min = min;
			m_max = max;

			// All overlays start fully transparent; the animations in IsSelected and the mouse
			// handlers fade them in and out.
			selectedBorder.Opacity = 0;
			hoverBorder.Opacity = 0;
			bgBrush.Opacity = 0;

			showMergeLine(false);
			showError(false);

			// This is a hack. If you don't do this, the tooltip disappears the moment you move the mouse.
			ToolTipService.SetShowDuration(this, 3600000);
			ToolTipService.SetInitialShowDelay(this, 0);
			ToolTipService.SetPlacement(this, System.Windows.Controls.Primitives.PlacementMode.Top);

			Focusable = true;
		}

		/*
		 * Size the button to 22 by 20 pixels. Use this for big lights.
		 */
		public void setLargeSize() {
			Width = 22;
			Height = 20;
			name.FontSize = 8;
		}

		/// <summary>
		/// Hiding uses Hidden, which keeps the line's layout space, and leaves a Collapsed line
		/// collapsed; showMergeLine and showError follow the same pattern.
		/// </summary>
		public void showMergeLine(bool show) {
			if (show) {
				if (mergeLine.Visibility != Visibility.Visible) {
					mergeLine.Visibility = Visibility.Visible;
				}
			} else {
				if (mergeLine.Visibility != Visibility.Collapsed) {
					mergeLine.Visibility = Visibility.Hidden;
				}
			}
		}

		public void showError(bool show) {
			if (show) {
				if (errorBorder.Visibility != Visibility.Visible) {
					errorBorder.Visibility = Visibility.Visible;
				}
			} else {
				if (errorBorder.Visibility != Visibility.Collapsed) {
					errorBorder.Visibility = Visibility.Hidden;
				}
			}
		}

		/// <summary>
		/// Sets the label and the tooltip text together; setting Id later replaces the label with
		/// the number.
		/// </summary>
		public void setText(string id, string toolTip) {
			name.Text = id;
			setToolTip(toolTip);
		}

		public void setToolTip(string toolTip) {
			m_toolTipText = toolTip;
			updateToolTip();
		}

		public int Id {
			get { return m_id; }
			set {
				m_id = value;
				name.Text = m_id.ToString();
			}
		}

		public bool IsSelected {
			get { return m_isSelected; }
			set {
				// Returning on no change avoids restarting the 200 ms fade.
				if (m_isSelected == value) return;
				m_isSelected = value;

				double o = 0;
				if (value) o = 1;
				DoubleAnimation anim = new DoubleAnimation(o,
						new Duration(TimeSpan.FromMilliseconds(200)));
				selectedBorder.BeginAnimation(OpacityProperty, anim);
			}
		}

		public double Value {
			get { return m_value; }
			set {
				// Exact equality skips the opacity update and tooltip rebuild when the value is
				// unchanged.
				if (value == m_value) return;
				// Background opacity comes from Constants.scale with a target range of 0 to 0.7.
				bgBrush.Opacity = Constants.scale(value, m_min, m_max, 0, 0.7);
				m_value = value;
				updateToolTip();
			}
		}

		public bool ShowValueOnToolTip {
			get { return m_showValueOnTooltip; }
			set { m_showValueOnTooltip = value; }
		}

		protected override void OnMouseEnter(MouseEventArgs e) {
			m_isMouseOver = true;
			base.OnMouseEnter(e);
			DoubleAnimation anim = new DoubleAnimation(1,
					new Duration(TimeSpan.FromMilliseconds(100)));
			hoverBorder.BeginAnimation(OpacityProperty, anim);
			// updateToolTip does nothing while the mouse is away, so the tooltip is refreshed on
			// entry to pick up value changes made meanwhile.
			updateToolTip();
		}

		protected override void OnMouseLeave(MouseEventArgs e) {
			m_isMouseOver = false;
			base.OnMouseLeave(e);
			DoubleAnimation anim = new DoubleAnimation(0,
					new Duration(TimeSpan.FromMilliseconds(200)));
			hoverBorder.BeginAnimation(OpacityProperty, anim);
		}

		private void updateToolTip() {
			if (m_isMouseOver) {
				if (ShowValueOnToolTip) {
					// Invariant culture keeps a dot as the decimal mark, giving text such as
					// 42.50% followed by a carriage return and the stored text when that is not
					// empty.
					string valueText = string.Format(CultureInfo.InvariantCulture,
							"{0:0.00}%", Constants.scale(Value, m_min, m_max, 0, 100.0));
					if (m_toolTipText != string.Empty) {
						valueText = valueText + "\r" + m_toolTipText;
					}
					ToolTip = valueText;
				} else {
					ToolTip = m_toolTipText;
				}
			}
		}
	}
}
