using System;

namespace DordaVio.DataAccess {
	/// <summary>
	/// Contains meta information about an outing.
	/// </summary>
	public sealed class PdsOutingInformation {
		/// <summary>
		/// Held in local time together with the offset in minutes so the UTC value can be rebuilt
		/// without knowing the zone later.
		/// </summary>
		private DateTime m_outingCreationTime;
		private int m_utcDifference;
		/// <summary>
		/// Text fields start empty rather than null, so they read as empty when a caller never sets
		/// them.
		/// </summary>
		private string m_timeZone = String.Empty;
		private string m_location = String.Empty;
		private string m_name = String.Empty;
		private string m_shortComment = String.Empty;
		private string m_longComment = String.Empty;
		private string m_userComment = String.Empty;
		private string m_systemDetails = String.Empty;
		private string m_id = String.Empty;
		private int m_sessionNumber;
		private int m_outingNumber;
		private int m_firstSectionNumber;
		private int m_fastSectionNumber;
		private int m_lastSectionNumber;
		private bool m_staticTest;

		/// <summary>
		/// Initializes a new instance of the <see cref="PdsOutingInformation"/> class.
		/// </summary>
		public PdsOutingInformation() {
			// The default creation time is the local time when the object is built, taken as local
			// rather than UTC.
			DateTime now = DateTime.Now;
			SetCreationTime(now, false);
		}

		/// <summary>
		/// Gets the creation time in local time.
		/// </summary>
		/// <value>The creation time in local time.</value>
		/// <seealso cref="OutingCreationTimeUtc"/>
		/// <seealso cref="TimeZoneName"/>
		public DateTime OutingCreationTime { get { return m_outingCreationTime; } }

		/// <summary>
		/// Gets the creation time converted to UTC time.
		/// </summary>
		/// <value>The creation time converted to UTC time.</value>
		/// <seealso cref="OutingCreationTime"/>
		/// <seealso cref="TimeZoneName"/>
		public DateTime OutingCreationTimeUtc { get { return m_outingCreationTime.AddMinutes(-m_utcDifference); } }

		/// <summary>
		/// Gets the name of the time zone the creation time was recorded.
		/// </summary>
		/// <value>The name of the time zone the creation time was recorded.</value>
		/// <seealso cref="OutingCreationTime"/>
		/// <seealso cref="OutingCreationTimeUtc"/>
		public string TimeZoneName { get { return m_timeZone; } }

		/// <summary>
		/// Gets the maximum number of characters that can be used for a time zone name.
		/// </summary>
		/// <value>The maximum number of characters that can be used for a time zone name.</value>
		public static int MaxTimeZoneLength { get { return NativeMethods.GetMaxOutingInfoTimeZoneNameLength(); } }

		/// <summary>
		/// Gets or sets the location name.
		/// </summary>
		/// <value>The location name.</value>
		public string Location {
			get { return m_location; }
			set { m_location = value; }
		}

		/// <summary>
		/// Gets the maximum number of characters that can be used for a location.
		/// </summary>
		/// <value>The maximum number of characters that can be used for a location.</value>
		public static int MaxLocationLength { get { return NativeMethods.GetMaxOutingInfoLocationLength(); } }

		/// <summary>
		/// Gets or sets the name of the outing.
		/// </summary>
		/// <value>The name of the outing.</value>
		public string Name {
			get { return m_name; }
			set { m_name = value; }
		}

		/// <summary>
		/// Gets the maximum number of characters that can be used for a name.
		/// </summary>
		/// <value>The maximum number of characters that can be used for a name.</value>
		public static int MaxNameLength { get { return NativeMethods.GetMaxOutingInfoNameLength(); } }

		/// <summary>
		/// Gets or sets a short comment about the outing.
		/// </summary>
		/// <value>A short comment about the outing.</value>
		public string ShortComment {
			get { return m_shortComment; }
			set { m_shortComment = value; }
		}

		/// <summary>
		/// Gets the maximum number of characters that can be used for a short comment.
		/// </summary>
		/// <value>The maximum number of characters that can be used for a short comment.</value>
		public static int MaxShortCommentLength { get { return NativeMethods.GetMaxOutingInfoShortCommentLength(); } }

		/// <summary>
		/// Gets or sets a long comment about the outing.
		/// </summary>
		/// <value>A long comment about the outing.</value>
		public string LongComment {
			get { return m_longComment; }
			set { m_longComment = value; }
		}

		/// <summary>
		/// Gets the maximum number of characters that can be used for a long comment.
		/// </summary>
		/// <value>The maximum number of characters that can be used for a long comment.</value>
		public static int MaxLongCommentLength { get { return NativeMethods.GetMaxOutingInfoLongCommentLength(); } }

		/// <summary>
		/// Gets or sets a user comment about the outing.
		/// </summary>
		/// <value>A user comment about the outing.</value>
		public string UserComment {
			get { return m_userComment; }
			set { m_userComment = value; }
		}

		/// <summary>
		/// Gets the maximum number of characters that can be used for a user comment.
		/// </summary>
		/// <value>The maximum number of characters that can be used for a user comment.</value>
		public static int MaxUserCommentLength { get { return NativeMethods.GetMaxOutingInfoUserCommentLength(); } }

		/// <summary>
		/// Gets or sets information about the system.
		/// </summary>
		/// <value>Information about the system.</value>
		public string SystemDetails {
			get { return m_systemDetails; }
			set { m_systemDetails = value; }
		}

		/// <summary>
		/// Gets the maximum number of characters that can be used for a system detail.
		/// </summary>
		/// <value>The maximum number of characters that can be used for a system detail.</value>
		public static int MaxSystemDetailsLength { get { return NativeMethods.GetMaxOutingInfoSystemDetailsLength(); } }

		/// <summary>
		/// Gets or sets a unique ID for the outing.
		/// </summary>
		/// <value>A unique ID for the outing.</value>
		public string ID {
			get { return m_id; }
			set { m_id = value; }
		}

		/// <summary>
		/// Gets the maximum number of characters that can be used for an ID.
		/// </summary>
		/// <value>The maximum number of characters that can be used for an ID.</value>
		public static int MaxIDLength { get { return NativeMethods.GetMaxOutingInfoIDLength(); } }

		/// <summary>
		/// Gets or sets the session number.
		/// </summary>
		/// <value>The session number.</value>
		public int SessionNumber {
			get { return m_sessionNumber; }
			set { m_sessionNumber = value; }
		}


		/// <summary>
		/// Gets or sets the outing number.
		/// </summary>
		/// <value>The outing number.</value>
		public int OutingNumber {
			get { return m_outingNumber; }
			set { m_outingNumber = value; }
		}

		/// <summary>
		/// Gets or sets the section number of the first section of the outing.
		/// </summary>
		/// <value>The section number of the first section of the outing.</value>
		public int FirstSectionNumber {
			get { return m_firstSectionNumber; }
			set { m_firstSectionNumber = value; }
		}

		/// <summary>
		/// Gets or sets the fast section number of the outing.
		/// </summary>
		/// <value>The fast section number of the outing.</value>
		public int FastSectionNumber {
			get { return m_fastSectionNumber; }
			set { m_fastSectionNumber = value; }
		}

		/// <summary>
		/// Gets or sets the last section number of the outing.
		/// </summary>
		/// <value>The last section number of the outing.</value>
		public int LastSectionNumber {
			get { return m_lastSectionNumber; }
			set { m_lastSectionNumber = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is a static test.
		/// </summary>
		/// <value><c>true</c> if this instance is a static test; otherwise, <c>false</c>.</value>
		public bool StaticTest {
			get { return m_staticTest; }
			set { m_staticTest = value; }
		}

		/// <summary>
		/// Sets the creation time and time zone.
		/// </summary>
		/// <param name="creationTime">The creation time.</param>
		/// <param name="isUtc">Specifies whether the creation time is in UTC.</param>
		public void SetCreationTime(DateTime creationTime, bool isUtc) {
			// The zone name and offset always come from the machine running this code, not from
			// where the data was recorded.
			TimeZone timeZone = TimeZone.CurrentTimeZone;

			// Always the standard name, even when the creation time falls in daylight saving time.
			m_timeZone = timeZone.StandardName;

			// remove milliseconds from time (legacy pre-Tricorder PDS file format meta data did not store ms
			// since having this property in a pre-Tricorder PDS file causes problems we remove it
			// The result has no kind, as the OLE date round trip gave, so isUtc alone decides below.
			creationTime = new DateTime(creationTime.Ticks - (creationTime.Ticks % TimeSpan.TicksPerSecond));

			// UTC input is stored as local time so that OutingCreationTime always holds local
			// time.
			if (isUtc) {
				m_outingCreationTime = timeZone.ToLocalTime(creationTime);
			} else {
				m_outingCreationTime = creationTime;
			}

			// The offset is taken at the creation time itself, so it includes daylight saving for
			// that date. A UTC time at +60 minutes stores 60.
			TimeSpan diff = timeZone.GetUtcOffset(m_outingCreationTime);
			m_utcDifference = (int)diff.TotalMinutes;
		}


	}
}
