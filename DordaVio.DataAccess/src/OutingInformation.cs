using System;
using System.Collections.Generic;
using System.Globalization;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// The outing properties a data file (or live connection) holds, by name.
	/// </summary>
	internal sealed class OutingInformation
	{
		private const string CreationTimeKey = "Creation time";
		private const string TimeZoneKey = "Time zone";
		private const string NameKey = "Name";
		private const string LocationKey = "Location";
		private const string ShortCommentKey = "Short comment";
		private const string LongCommentKey = "Long comment";
		private const string UserCommentKey = "User comment";
		private const string SystemDetailsKey = "System details";
		private const string IdKey = "ID";
		private const string SessionNumberKey = "Session number";
		private const string OutingNumberKey = "Outing number";
		private const string FirstSectionNumberKey = "First section number";
		private const string FastSectionNumberKey = "Fast section number";
		private const string LastSectionNumberKey = "Last section number";
		private const string StaticTestKey = "Static test";
		private const string CreationTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffffff";

		private readonly Dictionary<String, String> m_properties;

		public OutingInformation() : this(new Dictionary<String, String>(), false)
		{
		}

		public OutingInformation(IDictionary<String, String> properties, bool realTime)
		{
			m_properties = new Dictionary<String, String>(properties);
			RealTime = realTime;
		}

		/// <summary>
		/// Whether the data is live, so that it can still grow.
		/// </summary>
		public bool RealTime { get; private set; }

		public void UpdateProperties(Dictionary<String, String> properties)
		{
			foreach (KeyValuePair<String, String> property in properties)
			{
				m_properties[property.Key] = property.Value;
			}
		}

		/// <summary>
		/// The creation time is kept in UTC; it reads back in this machine's time zone.
		/// </summary>
		public PdsOutingInformation ToPdsOutingInformation()
		{
			PdsOutingInformation result = new PdsOutingInformation
			{
				Name = Text(NameKey),
				Location = Text(LocationKey),
				ShortComment = Text(ShortCommentKey),
				LongComment = Text(LongCommentKey),
				UserComment = Text(UserCommentKey),
				SystemDetails = Text(SystemDetailsKey),
				ID = Text(IdKey),
				SessionNumber = Number(SessionNumberKey),
				OutingNumber = Number(OutingNumberKey),
				FirstSectionNumber = Number(FirstSectionNumberKey),
				FastSectionNumber = Number(FastSectionNumberKey),
				LastSectionNumber = Number(LastSectionNumberKey),
				StaticTest = Text(StaticTestKey) == Boolean.TrueString,
			};
			DateTime creationTime;
			if (DateTime.TryParseExact(Text(CreationTimeKey), CreationTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out creationTime))
			{
				result.SetCreationTime(DateTime.SpecifyKind(creationTime, DateTimeKind.Utc), true);
			}
			return result;
		}

		public static Dictionary<String, String> FromPdsOutingInformation(PdsOutingInformation information)
		{
			if (information == null)
			{
				throw new ArgumentNullException("information");
			}
			return new Dictionary<String, String>
			{
				{ CreationTimeKey, information.OutingCreationTimeUtc.ToString(CreationTimeFormat, CultureInfo.InvariantCulture) },
				{ TimeZoneKey, information.TimeZoneName },
				{ NameKey, information.Name },
				{ LocationKey, information.Location },
				{ ShortCommentKey, information.ShortComment },
				{ LongCommentKey, information.LongComment },
				{ UserCommentKey, information.UserComment },
				{ SystemDetailsKey, information.SystemDetails },
				{ IdKey, information.ID },
				{ SessionNumberKey, information.SessionNumber.ToString(CultureInfo.InvariantCulture) },
				{ OutingNumberKey, information.OutingNumber.ToString(CultureInfo.InvariantCulture) },
				{ FirstSectionNumberKey, information.FirstSectionNumber.ToString(CultureInfo.InvariantCulture) },
				{ FastSectionNumberKey, information.FastSectionNumber.ToString(CultureInfo.InvariantCulture) },
				{ LastSectionNumberKey, information.LastSectionNumber.ToString(CultureInfo.InvariantCulture) },
				{ StaticTestKey, information.StaticTest.ToString() },
			};
		}

		private string Text(string key)
		{
			string value;
			return m_properties.TryGetValue(key, out value) && value != null ? value : String.Empty;
		}

		private int Number(string key)
		{
			int value;
			return Int32.TryParse(Text(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
		}
	}
}
