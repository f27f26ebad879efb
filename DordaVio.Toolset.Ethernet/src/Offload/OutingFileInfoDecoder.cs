namespace DordaVio.Toolset.Ethernet.Offload
{
	/// <summary>
	/// Internal class that decodes the outing summary file information for the offload operation.
	/// </summary>
	static class OutingFileInfoDecoder
	{
		/// <summary>
		/// Filename for the summary file.
		/// </summary>
		private const string s_summaryFileName = "Summary.txt";


		/// <summary>
		/// Filename for the PC private summary file.
		/// </summary>
		private const string s_pcPrivateSummaryFileName = "PCprivate.txt";


		/// <summary>
		/// Filename for the sync data file.
		/// </summary>
		private const string s_syncDataFileName = "SyncData.txt";


		/// <summary>
		/// Filename for the file stamp file.
		/// </summary>
		private const string s_fileStampFileName = "FileStamp.txt";


		/// <summary>
		/// Root location for data file offload (normal mode).
		/// </summary>
		private const string s_loggerDataLocation = "var/log/";


		/// <summary>
		/// Root location for data file offload (scrutineering mode).
		/// </summary>
		private const string s_scrutineeringLoggerDataLocation = "var/scrut/";


		/// <summary>
		/// Logger number marker within the summary information returned from the device.
		/// </summary>
		private const string s_loggerNumberString = "Logger Number ";


		/// <summary>
		/// Outing number marker within the summary information returned from the device.
		/// </summary>
		private const string s_outingNumberString = "Outing Number ";


		/// <summary>
		/// Outing has been deleted marker
		/// </summary>
		private const string s_outingDeletedString = "Yes";


		/// <summary>
		/// Outing is present marker
		/// </summary>
		private const string s_outingNotDeletedString = "No";


		/// <summary>
		/// The index of the logger entry where the first log filename is contained.
		/// </summary>
		private const int s_firstFileNameIndex = 3;


		/// <summary>
		/// The index of the logger entry where the last log filename is containd.
		/// </summary>
		private const int s_lastFileNameIndex = 6;


		/// <summary>
		/// Index of the outing entry containg the outing number.
		/// </summary>
		private const int s_outingNumberIndex = 0;


		/// <summary>
		/// Index of the outing entry containing the outing size.
		/// </summary>
		private const int s_outingSizeIndex = 13;


		/// <summary>
		/// Index of the outing entry containing the start date.
		/// </summary>
		private const int s_dataSetStartDateIndex = 17;


		/// <summary>
		/// Index of the outing entry containing the start time.
		/// </summary>
		private const int s_dataSetStartTimeIndex = 18;


		/// <summary>
		/// Index of the outing entry containing the duration.
		/// </summary>
		private const int s_durationIndex = 20;


		/// <summary>
		/// Index of the outing entry (in an original format core 110580i/60i file) where the if the outing has been deleted status
		/// is contained.
		/// </summary>
		private const int s_originalFormatIsDeletedStatusEntryIndex = 23;


		/// <summary>
		/// Index of the outing entry (in a new format 20-030 file) where the if the outing has been deleted status is contained.
		/// </summary>
		private const int s_newFormatIsDeletedStatusEntryIndex = 26;


		/// <summary>
		/// Index of the outing entry (in a new format 20-030 file) where the setup identifiere status is contained.
		/// </summary>
		private const int s_setupIdentifierEntryIndex = 24;


		/// <summary>
		/// Index of the logger entry where the logger number is contained.
		/// </summary>
		private const int s_loggerNumberIndex = 0;


		/// <summary>
		/// Regex to parse log file names.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex s_logFileRegex =
			new System.Text.RegularExpressions.Regex(@"/var/(log|scrut)/(?<logger>[0-9]{2})_(?<outing>[0-9]{3})_(?<logfile>[0-9]{5,})\.log");


		/// <summary>
		/// Event log source value for this class.
		/// </summary>
		private const string s_source = "OutingFileInfoDecoder";


		/// <summary>
		/// Decodes the logger outing summary information and returns the result as a collection of summaries.
		/// </summary>
		/// <param name="buffer">
		/// A buffer containing the summary file information as returned from the Core 110585i.
		/// </param>
		/// <returns>
		/// A collection of <see cref="OutingSummary"/> objects on successful decoding of the outing information files.
		/// </returns>
		public static System.Collections.Generic.IList<OutingSummary> Decode(byte[] buffer)
		{
			// Carriage returns and line feeds become spaces so the whole summary is one token
			// stream, then it is cut at each "Logger Number " marker. Any text before the first
			// marker becomes a chunk of its own and must start with a number, or int.Parse throws.
			string[] loggerInfo = System.Text.Encoding.ASCII.GetString(buffer).Replace('\r', ' ').Replace('\n', ' ').Split(new string[] { s_loggerNumberString }, System.StringSplitOptions.RemoveEmptyEntries);
			System.Collections.Generic.IList<OutingSummary> outings = new System.Collections.Generic.List<OutingSummary>();

			try
			{
				foreach (string loggerSummary in loggerInfo)
				{
					// Within a logger chunk, element 0 holds the logger number and elements 1
					// onwards each hold one outing, starting with its outing number, because the
					// "Outing Number " marker itself is removed by the split.
					string[] outingInfo = loggerSummary.Split(new string[] { s_outingNumberString }, System.StringSplitOptions.RemoveEmptyEntries);
					// Only the first space-separated token after the marker is taken as the logger
					// number. A non-numeric token throws FormatException, which is caught below
					// and makes the whole decode return null.
					int loggerNumber = int.Parse(outingInfo[0].Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)[0], System.Globalization.CultureInfo.InvariantCulture);

					for (int i = 1; i < outingInfo.Length; ++i)
					{
						// Fields are located by position among the space-separated tokens, so a
						// field that contains a space shifts every later index. Fewer than 21
						// tokens throws IndexOutOfRangeException, which the FormatException
						// handler does not catch.
						string[] outingDetails = outingInfo[i].Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);

						// Find the first and last file numbers
						string firstFilename = outingDetails[s_firstFileNameIndex];
						string lastFilename = outingDetails[s_lastFileNameIndex];

						// Find the duration of the outing
						int duration = (int)double.Parse(outingDetails[s_durationIndex], System.Globalization.CultureInfo.InvariantCulture);

						// Decode the deleted status information - if it is appended to the relevant line of the summary file.
						bool isDeleted = false;
						// Guid.Empty stands for "no setup identifier" in the shorter format that
						// has no such field.
						System.Guid setupIdentifier = System.Guid.Empty;

						int isDeletedEntryIndex = s_originalFormatIsDeletedStatusEntryIndex;
						// A line with at least 25 tokens is read as the longer format. It must
						// carry a parsable Guid at index 24, and its deleted flag is then looked
						// for at index 26 instead of index 23.
						if(outingDetails.Length >= 25)
						{
							setupIdentifier = new System.Guid(outingDetails[s_setupIdentifierEntryIndex]);
							isDeletedEntryIndex = s_newFormatIsDeletedStatusEntryIndex;
						}

						// The deleted flag is read only when it is exactly the last token. A line
						// with any other length leaves isDeleted false, so a longer line is not
						// rejected. For example, 24 tokens in the shorter format or 27 tokens in
						// the longer format mean the flag is read.
						if(outingDetails.Length == (isDeletedEntryIndex + 1))
						{
							string isDeletedString = outingDetails[isDeletedEntryIndex];
							// The comparison is case-insensitive, so "no", "NO" and "No" are all
							// accepted. Any other value throws FormatException, which discards the
							// whole summary.
							if(string.Equals(isDeletedString, s_outingNotDeletedString, System.StringComparison.CurrentCultureIgnoreCase))
							{
								isDeleted = false;
							}
							else if(string.Equals(isDeletedString, s_outingDeletedString, System.StringComparison.CurrentCultureIgnoreCase))
							{
								isDeleted = true;
							}
							else
							{
								// Didn't parse either the 'keep' or the 'delete' marker. Throw an exception.
								throw new System.FormatException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
									"File entry: {0}, representing the deleted status of the outing must be either '{1}' or '{2}'", isDeletedString,
									s_outingNotDeletedString, s_outingDeletedString));
							}
						}


						int outingNumber = int.Parse(outingDetails[s_outingNumberIndex], System.Globalization.CultureInfo.InvariantCulture);
						long size = long.Parse(outingDetails[s_outingSizeIndex], System.Globalization.CultureInfo.InvariantCulture);
						// Date and time are joined into one string and parsed as day-first with a
						// 24-hour clock, for example "05/03/2021 14:07:09". Any other layout
						// throws FormatException.
						System.DateTime startTime = System.DateTime.ParseExact(outingDetails[s_dataSetStartDateIndex] + " " +
							outingDetails[s_dataSetStartTimeIndex], "dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

						// An outing is added only if both its first and its last file names parse
						// and match this logger and outing. Otherwise it is logged and skipped,
						// and the rest of the summary is still decoded.
						bool addNewOuting = false;
						int firstFileNumber = 0, lastFileNumber = 0;

						try
						{
							// Parse the first file number and check validity
							firstFileNumber = ParseLogFilename(firstFilename, loggerNumber, outingNumber);
							addNewOuting = true;
						}
						catch (System.ArgumentException e)
						{
							DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, s_source, "Failed to parse first log filename \"" + firstFilename + "\" (" + e.Message + ")");
						}

						if (addNewOuting)
						{
							addNewOuting = false;

							try
							{
								// Parse the last file number and check validity
								lastFileNumber = ParseLogFilename(lastFilename, loggerNumber, outingNumber);
								addNewOuting = true;
							}
							catch (System.ArgumentException e)
							{
								DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, s_source, "Failed to parse last log filename \"" + lastFilename + "\" (" + e.Message + ")");
							}
						}

						// When several loggers report the same outing number, their file ranges
						// are merged under one OutingSummary. Size, start time, duration and the
						// other fields are taken from the first logger that reports that outing.
						if (addNewOuting)
						{
							// Check to see if the outing already exists, this will be the case for logger 50xx data
							bool addedNewLoggerSummary = false;
							OutingLoggerSummary newLoggerSummary = new OutingLoggerSummary(loggerNumber, firstFileNumber, lastFileNumber);
							// The loop does not stop at the first match, so if the list ever held
							// two entries with the same outing number, each would get its own
							// reference to this same logger summary.
							foreach (OutingSummary outing in outings)
							{
								if (outing.OutingNumber == outingNumber)
								{
									// Existing outing
									outing.LoggerSummaries.Add(newLoggerSummary);
									addedNewLoggerSummary = true;
								}
							}

							if (!addedNewLoggerSummary)
							{
								// New outing.
								OutingSummary outingSummary = new OutingSummary(outingNumber, size, startTime, duration, isDeleted, setupIdentifier, buffer);
								outingSummary.LoggerSummaries.Add(newLoggerSummary);
								outings.Add(outingSummary);
							}
						}
					}
				}
			}
			catch (System.FormatException e)
			{
				// Any FormatException discards every outing decoded so far. Callers must treat
				// null as "summary could not be parsed", which is different from an empty list,
				// meaning no valid outings.
				DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, s_source, "Error while parsing file ({0})", e.Message);

				// Indicate that the outing summary couldn't be parsed.
				outings = null;
			}

			return outings;
		}


		/// <summary>
		/// Creates a filename for a given log file.
		/// </summary>
		/// <param name="outingNumber">
		/// Outing number.
		/// </param>
		/// <param name="isScrutineering">
		/// If <strong>true</strong> scrutineering mode is used, otherwise normal mode is specified.
		/// </param>
		/// <returns>
		/// The log file name for the given log file number.
		/// </returns>
		public static string CreateDoneFileName(int outingNumber, bool isScrutineering)
		{
			// Numbers are zero-padded to their minimum width, for example outing 7 becomes
			// "var/log/007.done". A value wider than the padding is written in full and is not cut
			// short.
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1:d3}.done", isScrutineering ?
				s_scrutineeringLoggerDataLocation : s_loggerDataLocation, outingNumber);
		}


		/// <summary>
		/// Creates a filename for a given rate file.
		/// </summary>
		/// <param name="loggerNumber">
		/// Logger number.
		/// </param>
		/// <param name="outingNumber">
		/// Outing number.
		/// </param>
		/// <param name="isScrutineering">
		/// If <strong>true</strong> scrutineering mode is used, otherwise normal mode is specified.
		/// </param>
		/// <returns>
		/// The rate file name for the given logger number + outing number.
		/// </returns>
		public static string CreateRateFileName(int loggerNumber, int outingNumber, bool isScrutineering)
		{
			// Example: logger 3 and outing 12 in normal mode give "var/log/03_012.rate".
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1:d2}_{2:d3}.rate", isScrutineering ?
				s_scrutineeringLoggerDataLocation : s_loggerDataLocation, loggerNumber, outingNumber);
		}


		/// <summary>
		/// Creates a filename for a given event file.
		/// </summary>
		/// <param name="outingNumber">
		/// Outing number.
		/// </param>
		/// <param name="isScrutineering">
		/// If <strong>true</strong> scrutineering mode is used, otherwise normal mode is specified.
		/// </param>
		/// <returns>
		/// The event file name for the given outing number.
		/// </returns>
		public static string CreateEventFileName(int outingNumber, bool isScrutineering)
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1:d3}.event", isScrutineering ?
				s_scrutineeringLoggerDataLocation : s_loggerDataLocation, outingNumber);
		}


		/// <summary>
		/// Creates the log filename for a given outing, logger and file number.
		/// </summary>
		/// <param name="loggerNumber">
		/// The logger number.
		/// </param>
		/// <param name="outingNumber">
		/// The outing number.
		/// </param>
		/// <param name="logFile">
		/// The log file number.
		/// </param>
		/// <param name="isScrutineering">
		/// If <strong>true</strong> scrutineering mode is used, otherwise normal mode is specified.
		/// </param>
		/// <returns>
		/// The log filename.
		/// </returns>
		public static string CreateLogFileName(int loggerNumber, int outingNumber, int logFile, bool isScrutineering)
		{
			// Example: logger 3, outing 12 and file 45 give "var/log/03_012_00045.log". The path
			// has no leading slash, while the regex used for parsing expects "/var/...".
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1:d2}_{2:d3}_{3:d5}.log", isScrutineering ?
				s_scrutineeringLoggerDataLocation : s_loggerDataLocation, loggerNumber, outingNumber, logFile);
		}


		/// <summary>
		/// Creates a filename for a given fast laps file.
		/// </summary>
		/// <param name="outingNumber">
		/// Outing number.
		/// </param>
		/// <param name="isScrutineering">
		/// If <strong>true</strong> scrutineering mode is used, otherwise normal mode is specified.
		/// </param>
		/// <returns>
		/// The fast laps file name for the given outing number.
		/// </returns>
		public static string CreateFastLapsFileName(int outingNumber, bool isScrutineering)
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1:d3}.fast", isScrutineering ?
				s_scrutineeringLoggerDataLocation : s_loggerDataLocation, outingNumber);
		}


		/// <summary>
		/// Generates the name of the .summary file (containing Dataset information).
		/// </summary>
		/// <param name="isScrutineering">
		/// If <strong>true</strong> scrutineering mode is used, otherwise normal mode is specified.
		/// </param>
		/// <returns>
		/// The name of the .summary file.
		/// </returns>
		public static string CreateSummaryFileName(bool isScrutineering)
		{
			return (isScrutineering ? s_scrutineeringLoggerDataLocation : s_loggerDataLocation) + s_summaryFileName;
		}

		/// <summary>
		/// Generates the name of the .pcprivate.txt file (PC settings that need to be archived).
		/// </summary>
		/// <param name="isScrutineering">
		/// If <strong>true</strong> scrutineering mode is used, otherwise normal mode is specified.
		/// </param>
		/// <returns>
		/// The name of the .summary file.
		/// </returns>
		public static string CreatePCPrivateSummaryFileName(bool isScrutineering)
		{
			return (isScrutineering ? s_scrutineeringLoggerDataLocation : s_loggerDataLocation) + s_pcPrivateSummaryFileName;
		}


		/// <summary>
		/// Generates the name of the sync data file (containing Date-Time sync information).
		/// </summary>
		/// <param name="isScrutineering">
		/// If <strong>true</strong> scrutineering mode is used, otherwise normal mode is specified.
		/// </param>
		/// <returns>
		/// The name of the sync data file.
		/// </returns>
		public static string CreateSyncDataFileName(bool isScrutineering)
		{
			return (isScrutineering ? s_scrutineeringLoggerDataLocation : s_loggerDataLocation) + s_syncDataFileName;
		}


		/// <summary>
		/// Generates the name of the file stamp data file.
		/// </summary>
		/// <param name="isScrutineering">
		/// If <strong>true</strong> scrutineering mode is used, otherwise normal mode is specified.
		/// </param>
		/// <returns>
		/// The name of the file stamp data file.
		/// </returns>
		public static string CreateFileStampFileName(bool isScrutineering)
		{
			return (isScrutineering ? s_scrutineeringLoggerDataLocation : s_loggerDataLocation) + s_fileStampFileName;
		}


		/// <summary>
		/// Generates the name of a pc private file name.
		/// </summary>
		/// <param name="fileName">
		/// The base name of the pc private file.
		/// </param>
		/// <param name="isScrutineering">
		/// If <strong>true</strong> scrutineering mode is used, otherwise normal mode is specified.
		/// </param>
		/// <returns>
		/// The name of the pc private file.
		/// </returns>
		public static string CreatePCPrivateFileName(string fileName, bool isScrutineering)
		{
			// fileName is appended as given and is not checked, so any separators inside it are
			// kept.
			return (isScrutineering ? s_scrutineeringLoggerDataLocation : s_loggerDataLocation) + fileName;
		}


		/// <summary>
		/// Parses the log file name and checks that it has the expected logger and outing numbers.
		/// </summary>
		/// <param name="filename">
		/// The log filename to check.
		/// </param>
		/// <param name="loggerNumber">
		/// The expected logger number.
		/// </param>
		/// <param name="outingNumber">
		/// The expected outing number.
		/// </param>
		/// <returns>
		/// The log file number (which is not checked against anything).
		/// </returns>
		/// <exception cref="System.ArgumentException">
		/// Thrown if the logger name doesn't parse or if the logger number and/or outint number don't match the required values.
		/// </exception>
		private static int ParseLogFilename(string filename, int loggerNumber, int outingNumber)
		{
			int parsedLoggerNumber, parsedOutingNumber, logFileNumber;
			// Regex.Match never returns null. A failed match has Length 0, so the length check is
			// what rejects both no match and a partial match.
			System.Text.RegularExpressions.Match parsedLogFileName = s_logFileRegex.Match(filename);
			// Equal lengths together with the unanchored regex mean that the match covers the
			// whole name only if it also starts at index 0. A name with a prefix of equal length
			// cannot happen, because the match is a substring of the name.
			if((parsedLogFileName != null) && (parsedLogFileName.Length == filename.Length))
			{
				string loggerNumberString = parsedLogFileName.Groups["logger"].Value;
				string outingNumberString = parsedLogFileName.Groups["outing"].Value;
				string logFileNumberString = parsedLogFileName.Groups["logfile"].Value;
				if(!int.TryParse(loggerNumberString, out parsedLoggerNumber))
				{
					throw new System.ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
						"{0} is not a valid logger number", loggerNumberString));
				}

				if(!int.TryParse(outingNumberString, out parsedOutingNumber))
				{
					throw new System.ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
						"{0} is not a valid outing number", outingNumberString));
				}

				// The log file group accepts five or more digits, so a number too large for int
				// fails here, not in the regex.
				if(!int.TryParse(logFileNumberString, out logFileNumber))
				{
					throw new System.ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
						"{0} is not a valid log file number", logFileNumberString));
				}
			}
			else
			{
				throw new System.ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
					"{0} is not a valid log filename", filename));
			}

			// Leading zeros are not significant in this comparison, so "03" matches logger number
			// 3.
			if(parsedLoggerNumber != loggerNumber)
			{
				throw new System.ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
					"Logger number in {0} does not match required logger number {1}", filename, loggerNumber));
			}

			if(parsedOutingNumber != outingNumber)
			{
				throw new System.ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
					"Outing number in {0} does not match required outing number {1}", filename, outingNumber));
			}

			return logFileNumber;
		}
	}
}
