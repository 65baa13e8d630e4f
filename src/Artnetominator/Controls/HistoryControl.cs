/*
 * Draws a scrolling line chart of the byte samples held in a DMXHistory ring buffer, as one open
 * PathFigure with one LineSegment per pixel column. setFormula attaches the history and takes its
 * 0..255 range as the chart's value range. Each OnRender first grows or trims the segment list to
 * the current width, then draws the geometry and the grid lines, and last calls refreshValues to
 * move every segment point to its clamped, scaled sample. Segment count and drawn sample count
 * both come from min(width, (history length - 1) / ZoomOutLevel), so the two methods always agree.
 */
namespace Artnetominator.Controls {
	using System;
	using System.Windows;
	using System.Windows.Media;
	using System.Windows.Controls.Primitives;
	using System.Windows.Controls;

	/*
	 * A chart displaying history of linear values.
	 */
	public class HistoryControl : Control {
		/// <summary>
		/// Used both as the sample stride in refreshValues and as the divisor in the segment count.
		/// </summary>
		private int m_zoomOutLevel = 1;		// Make 2+ when you want to squeeze a piece of history into fewer pixels
		private Geometry m_valuesPathGeometry;
		private PathFigure m_valuesPathFigure;
		private DMXHistory m_history;
		private Brush m_valueBrush;
		private Pen m_valuePen;
		/// <summary>
		/// Default range -100..100 until setFormula or setMinMax replaces it.
		/// </summary>
		private double m_minValue = -100;
		private double m_maxValue = 100;
		private double m_valueSpan = 200;

		static HistoryControl() {
			// Points WPF at the default style registered for this type rather than the Control
			// style.
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(HistoryControl),
					new FrameworkPropertyMetadata(typeof(HistoryControl))
					);
		}

		public HistoryControl() {
			SnapsToDevicePixels = true;
			// White at alpha 180; brush and pen are frozen so each render reuses them without
			// change tracking.
			m_valueBrush = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255));
			m_valueBrush.Freeze();
			m_valuePen = new Pen(m_valueBrush, 1);
			m_valuePen.Freeze();

			m_valuesPathGeometry = new PathGeometry();
			((PathGeometry) m_valuesPathGeometry).FillRule = FillRule.Nonzero;
			((PathGeometry) m_valuesPathGeometry).Figures = new PathFigureCollection();

			m_valuesPathFigure = new PathFigure();
			m_valuesPathFigure.IsClosed = false;
			((PathGeometry) m_valuesPathGeometry).Figures.Add(m_valuesPathFigure);
		}

		public void setFormula(DMXHistory history) {
			if (history == null) return;

			m_history = history;
			setMinMax(history.Minimum, history.Maximum);
			this.InvalidateVisual();
		}

		public int ZoomOutLevel { 	// Set to 2+ when you want to squeeze a piece of history into fewer pixels.
			get { return m_zoomOutLevel; }
			set { m_zoomOutLevel = value; }
		}

		/// <summary>
		/// A span of zero or less is forced to 1 so the scaling division in refreshValues never
		/// divides by zero; for example min = max = 5 gives span 1 and every value plots at the
		/// bottom.
		/// </summary>
		public void setMinMax(double min, double max) {
			m_minValue = min;
			m_maxValue = max;
			m_valueSpan = max - min;
			if (m_valueSpan <= 0) m_valueSpan = 1;
		}

		public double MinimumValue {
			get { return m_minValue; }
			set { setMinMax(value, MaximumValue); }
		}
		public double MaximumValue {
			get { return m_maxValue; }
			set { setMinMax(MinimumValue, value); }
		}

		public void refreshValues() {
			// Nothing to update until a history is attached and resizeValuesPathGeometry has
			// created segments, which needs a nonzero width.
			if (m_history == null || m_valuesPathFigure.Segments.Count == 0)
				return;

			int w = (int) RenderSize.Width;
			int h = (int) RenderSize.Height;

			byte[] history = m_history.History;
			// With the 1920-sample history, zoom 1 and a 300-pixel width, n = min(300, 1919) =
			// 300.
			int n = Math.Min(w, (history.Length - 1) / ZoomOutLevel);      // Prevent an exception from being thrown in the event that the formula history is less than the width; shouldn't be an issue.
			int step = ZoomOutLevel;

			// Starts n strides before the newest sample and rounds down to a multiple of step;
			// with step 2 and a sum of 1325 the start is 1324.
			int index = (m_history.HistoryFirstIndex + history.Length - 1 - (n * step)) / step * step;
			int x = 0;
			// Two pixels are kept back from the height, so y runs from h - 2 for the minimum to 0
			// for the maximum; with h = 102, range 0..255, value 255 gives y 0 and value 0 gives y
			// 100.
			int yStep = h - 2;
			int y = 0;
			for (int count = index; x < n; x++) {
				// Wraps the read position around the ring buffer on every stride.
				count %= history.Length;

				double value = history[count];
				if (value < m_minValue)
					value = m_minValue;
				else if (value > m_maxValue)
					value = m_maxValue;

				y = yStep - (int) (((value - m_minValue) / m_valueSpan) * yStep);

				(m_valuesPathFigure.Segments[n - x - 1] as LineSegment).Point =
						new Point(n - x - 1, y);

				count += step;
			}

			// The figure starts at x = 0 at the height of the last sample read, which is the one
			// placed at x = 0.
			m_valuesPathFigure.StartPoint = new Point(0, y);
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
			base.OnRenderSizeChanged(sizeInfo);
			// Forces OnRender so the segment count follows the new width.
			this.InvalidateVisual();
		}

		protected override void OnRender(DrawingContext drawingContext) {
			int w = (int) RenderSize.Width;
			int h = (int) RenderSize.Height;

			resizeValuesPathGeometry(w, h);
			drawingContext.DrawGeometry(null, m_valuePen, m_valuesPathGeometry);
			renderGrid(drawingContext);

			// Points are updated after the geometry has been passed to DrawGeometry.
			refreshValues();
		}

		private void renderGrid(DrawingContext drawingContext) {
			double center = RenderSize.Height / 2.0;

			// Draws faint lines at the vertical middle, top and bottom; the pen is rebuilt on each
			// render.
			SolidColorBrush borderBrush = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0));
			borderBrush.Freeze();
			Pen borderGridPen = new Pen(borderBrush, 1);
			borderGridPen.Freeze();
			drawingContext.DrawLine(borderGridPen, new Point(0, center), new Point(RenderSize.Width, center));
			drawingContext.DrawLine(borderGridPen, new Point(0, 0), new Point(RenderSize.Width, 0));
			drawingContext.DrawLine(borderGridPen, new Point(0, RenderSize.Height), new Point(RenderSize.Width, RenderSize.Height));
		}

		/*
		 * Adjust value geometry so it contains enough line segments to line the graph.
		 */
		private void resizeValuesPathGeometry(int width, int height) {
			int n = 0;
			if (m_history != null) {
				byte[] history = m_history.History;
				// One segment per pixel column, never more than the history can fill at this zoom
				// level, the same count that refreshValues draws.
				n = Math.Min(width, (history.Length - 1) / ZoomOutLevel);
			}

			// New segments are appended as placeholders at (i, 0) and overwritten by
			// refreshValues; surplus ones are removed from the end, and with no history n is 0 so
			// all are removed.
			if (m_valuesPathFigure.Segments.Count < n) {
				for (int i = m_valuesPathFigure.Segments.Count; i < n; ++i) {
					m_valuesPathFigure.Segments.Add(new LineSegment(new Point(i, 0), true));
				}
			} else {
				int count = m_valuesPathFigure.Segments.Count - n;
				for (int i = 0; i < count; ++i) {
					m_valuesPathFigure.Segments.RemoveAt(m_valuesPathFigure.Segments.Count - 1);
				}
			}
		}
	}
}
