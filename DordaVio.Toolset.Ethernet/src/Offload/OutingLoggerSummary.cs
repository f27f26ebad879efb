using System;
using System.Globalization;


namespace DordaVio.Toolset.Ethernet.Offload
{
	/// <summary>
	/// Class that contains the summary information of a logger for a given exported data set.
	/// </summary>
	internal class OutingLoggerSummary
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="OutingLoggerSummary"/> class.
		/// </summary>
		public OutingLoggerSummary(int loggerNumber, int firstFileNumber, int lastFileNumber)
		{
			// The range values are stored exactly as parsed. The code does not check that
			// FirstFileNumber is no greater than LastFileNumber.
			LoggerNumber = loggerNumber;
			FirstFileNumber = firstFileNumber;
			LastFileNumber = lastFileNumber;
		}


		/// <summary>
		/// Gets the number of the logger.
		/// </summary>
		/// <value>
		/// The number of the logger.
		/// </value>
		public int LoggerNumber { get; private set; }


		/// <summary>
		/// Gets the first file number of the outing.
		/// </summary>
		/// <value>
		/// The first file number of the outing.
		/// </value>
		public int FirstFileNumber { get; private set; }


		/// <summary>
		/// Gets the last file number of the outing.
		/// </summary>
		/// <value>
		/// The last file number of the outing.
		/// </value>
		public int LastFileNumber { get; private set; }


		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "OutingLoggerSummary LoggerNumber={0}, FirstFileNumber={1}, LastFileNumber={2}",
				LoggerNumber, FirstFileNumber, LastFileNumber);
		}
	}
}
