namespace DordaVio.DataAccess {
	/// <summary>
	/// Represents a range between two points in time.
	/// </summary>
	public sealed class TimeRegion {
		/// <summary>
		/// Start is not checked against End; if a caller sets End below Start, Length goes
		/// negative.
		/// </summary>
		private long m_start;
		private long m_end;


		/// <summary>
		/// Initializes a new instance of the <see cref="TimeRegion"/> class.
		/// </summary>
		/// <param name="start">The starting time.</param>
		/// <param name="end">The ending time.</param>
		public TimeRegion(long start, long end) {
			m_start = start;
			m_end = end;
		}

		/// <summary>
		/// Gets and sets the start of <see cref="TimeRegion"/>.
		/// </summary>
		/// <value>The starting time of the <see cref="TimeRegion"/>.</value>
		public long Start {
			get { return m_start; }
			set { m_start = value; }
		}

		/// <summary>
		/// Gets and sets the end of <see cref="TimeRegion"/>.
		/// </summary>
		/// <value>The ending time of the <see cref="TimeRegion"/>.</value>
		public long End {
			get { return m_end; }
			set { m_end = value; }
		}

		/// <summary>
		/// Adds a time range to the region.
		/// </summary>
		/// <param name="start">The starting time of the range.</param>
		/// <param name="end">The ending time of the range.</param>
		public void Add(long start, long end) {
			// Add only widens the region. For example, (10, 20) with Add(5, 15) becomes (5, 20),
			// and a range inside the region changes nothing.
			if (start < m_start) {
				m_start = start;
			}

			if (end > m_end) {
				m_end = end;
			}
		}

		/// <summary>
		/// Gets the time difference between the start and the end.
		/// </summary>
		/// <value>The absolute value of time difference between the start and the end of the <see cref="TimeRegion"/>.</value>
		public long Length { get { return m_end - m_start; } }
	}
}
