using System;
using System.Runtime.Serialization;

namespace DordaVio.DataAccess {
	/// <summary>
	/// Represents data access errors related to corrupt offload channels.
	/// </summary>
	[Serializable]
	public class CorruptChannelOffloadDataAccessException : CorruptOffloadDataAccessException {
		/// <summary>
		/// These keys must match between the serialization constructor and GetObjectData; renaming
		/// one breaks round-tripping of exceptions already serialized under the old key.
		/// </summary>
		private static string s_startTimeSerializationKey = "StartTime";
		private static string s_firstErrorTimeSerializationKey = "FirstErrorTime";
		private static string s_estimatedEndTimeSerializationKey = "EstimatedEndTime";


		private long m_startTime;
		private long m_firstErrorTime;
		private long m_estimatedEndTime;

		/// <summary>
		/// Initializes a new instance of the <see cref="CorruptChannelOffloadDataAccessException"/> class.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Usage", "CA2236:CallBaseClassMethodsOnISerializableTypes")]
		protected CorruptChannelOffloadDataAccessException(SerializationInfo info, StreamingContext context) : base(info, context) {
			// Reads all three times unconditionally, so the stream must have been written by this
			// class's GetObjectData, otherwise deserialization throws.
			m_startTime = info.GetInt64(s_startTimeSerializationKey);
			m_firstErrorTime = info.GetInt64(s_firstErrorTimeSerializationKey);
			m_estimatedEndTime = info.GetInt64(s_estimatedEndTimeSerializationKey);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CorruptChannelOffloadDataAccessException"/> class.
		/// </summary>
		public CorruptChannelOffloadDataAccessException(string message, Exception innerException) : base(message, innerException) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CorruptChannelOffloadDataAccessException"/> class.
		/// </summary>
		public CorruptChannelOffloadDataAccessException(string message, ref long startTime, ref long firstErrorTime, ref long estimatedEndTime, int hResult) : base(message, hResult) {
			// The parameters are ref only to match the caller's signature; the values are copied
			// and later changes to the caller's variables are not seen.
			m_startTime = startTime;
			m_firstErrorTime = firstErrorTime;
			m_estimatedEndTime = estimatedEndTime;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CorruptChannelOffloadDataAccessException"/> class.
		/// </summary>
		public CorruptChannelOffloadDataAccessException() : base() {
		}


		/// <summary>
		/// Gets the starttime.
		/// </summary>
		/// <value>The start time of the channel that has been corrupted.</value>
		public long StartTime { get { return m_startTime; } }

		/// <summary>
		/// Gets the firsterrortime.
		/// </summary>
		/// <value>The first error time of the channel that has been corrupted.</value>
		public long FirstErrorTime { get { return m_firstErrorTime; } }

		/// <summary>
		/// Gets the estimatedendtime.
		/// </summary>
		/// <value>The estimated end time of the channel that has been corrupted.</value>
		public long EstimatedEndTime { get { return m_estimatedEndTime; } }

		/// <summary>
		/// Calls the base first so message and HResult are stored, then adds the three times under
		/// the same keys the serialization constructor reads.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			base.GetObjectData(info, context);

			info.AddValue(s_startTimeSerializationKey, m_startTime);
			info.AddValue(s_firstErrorTimeSerializationKey, m_firstErrorTime);
			info.AddValue(s_estimatedEndTimeSerializationKey, m_estimatedEndTime);
		}
	}




}
