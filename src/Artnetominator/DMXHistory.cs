/*
 * Keeps the last 1920 DMX byte values in a fixed ring buffer. HistoryFirstIndex marks the oldest
 * slot, and the newest value sits one slot before it, wrapping around. History hands out the live
 * array, so readers see later additions directly.
 */
namespace Artnetominator {
	public class DMXHistory {
		public const uint FORMULA_HISTORY_SIZE = 1920;		/* Enough for a 1920-pixel display */
		private byte[] m_history = new byte[FORMULA_HISTORY_SIZE];
		private int m_historyFirstIndex;

		/// <summary>
		/// Match the byte range of the stored values; HistoryControl uses these as its chart range.
		/// </summary>
		public int Minimum { get { return 0; } }
		public int Maximum { get { return 255; } }
		public byte[] History { get { return m_history; } }
		public int HistoryFirstIndex { get { return m_historyFirstIndex; } }

		public void addValueToHistory(byte value) {
			// Writes into the slot just before the first index and then advances it: from 0 the
			// value lands in 1919 and the first index becomes 1, the next lands in 0 and the first
			// index becomes 2.
			int index = (m_historyFirstIndex + m_history.Length - 1) % m_history.Length;
			m_history[index] = value;
			m_historyFirstIndex = (m_historyFirstIndex + 1) % m_history.Length;
		}

		/// <summary>
		/// Zeroes the samples but leaves HistoryFirstIndex where it was.
		/// </summary>
		public void clear() {
			for (int i = 0; i < m_history.Length; ++i) {
				m_history[i] = 0;
			}
		}
	}
}
