using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DordaVio.Toolset.Ethernet.Offload
{
	/// <summary>
	/// Class that contains the summary information of a given exported data set.
	/// </summary>
	internal class OutingSummary
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="OutingSummary"/> class.
		/// </summary>
		public OutingSummary(int outingNumber, long size, DateTime startTime, int duration, bool isDeleted, Guid setupIdentifier, byte[] originalOutingSummaryDataSet, bool isBackgroundData = false, bool isCombined = false)
		{
			// The buffer is stored by reference. Changes the caller makes to the array afterwards
			// are visible through OriginalOutingSummaryDataSet.
			OutingNumber = outingNumber;
			Size = size;
			StartTime = startTime;
			Duration = duration;
			IsDeleted = isDeleted;
			SetupIdentifer = setupIdentifier;
			OriginalOutingSummaryDataSet = originalOutingSummaryDataSet;
			IsBackgroundData = isBackgroundData;
			IsCombined = isCombined;

			// The list starts empty. The decoder appends one entry per logger that reports this
			// outing, so for a decoded outing it always holds at least one entry.
			LoggerSummaries = new List<OutingLoggerSummary>();
		}


		/// <summary>
		/// Gets the outing number.
		/// </summary>
		/// <value>
		/// The outing number.
		/// </value>
		public int OutingNumber { get; private set; }


		/// <summary>
		/// Gets the size of the outing.
		/// </summary>
		/// <value>
		/// The size of the outing.
		/// </value>
		public long Size { get; private set; }


		/// <summary>
		/// Gets the start time of the outing.
		/// </summary>
		/// <value>
		/// The start time of the outing.
		/// </value>
		public DateTime StartTime { get; private set; }


		/// <summary>
		/// Gets the duration of the outing in seconds.
		/// </summary>
		/// <value>
		/// The duration of the outing.
		/// </value>
		public int Duration { get; private set; }


		/// <summary>
		/// Gets a value indicating whether this instance has been deleted.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is deleted; otherwise, <c>false</c>.
		/// </value>
		public bool IsDeleted { get; private set; }


		/// <summary>
		/// Gets a collection of logger summaries.
		/// </summary>
		/// <value>
		/// A collection of logger summaries.
		/// </value>
		public IList<OutingLoggerSummary> LoggerSummaries { get; private set; }


		/// <summary>
		/// Gets the identifier of the setup in use when this outing was recorded.
		/// </summary>
		/// <value>
		/// The identifier of the setup in use when this outing was recorded.
		/// </value>
		public Guid SetupIdentifer { get; private set; }


		/// <summary>
		/// Gets a buffer containing a copy of the original outing summary data set as received from the unit.
		/// </summary>
		/// <value>
		/// A buffer containing a copy of the original outing summary data set.
		/// </value>
		public byte[] OriginalOutingSummaryDataSet { get; private set; }


		/// <summary>
		/// Gets a value indicating whether this instance contains background data.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is background data; otherwise, <c>false</c>.
		/// </value>
		public bool IsBackgroundData { get; private set; }


		/// <summary>
		/// Gets a value indicating whether this instance is combined data set.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is a combined data set; otherwise, <c>false</c>.
		/// </value>
		public bool IsCombined { get; private set; }


		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents this instance.
		/// </returns>
		public override string ToString()
		{
			// StartTime is formatted with the invariant culture, so the text does not depend on
			// the machine's locale.
			return string.Format(CultureInfo.InvariantCulture, "OutingSummary OutingNumber={0}, Size={1}, StartTime={2}, Duration(s)={3}, IsDeleted={4}, IsCombined={5}",
				OutingNumber, Size, StartTime, Duration, IsDeleted, IsCombined);
		}
	}
}
