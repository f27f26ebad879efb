/*
 * Parses the device's ASCII sync-data text into SyncData records. Decode splits the bytes into
 * trimmed, non-empty lines and walks them with one shared line cursor. Each outing header line
 * opens a group, and each "Sync Logger" line found before the next header is followed by serial
 * number, address, prime time, remote time, remote outing and GUID lines, searched for in that
 * order. ReadToken moves the cursor forward to a prefix, while ReadTokenIfBefore also stops at the
 * next header and rewinds. Times are hex 32.32 fixed-point values turned into DateTime by
 * DeviceTimeToTime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Qualefen.Chp.Communication;

namespace DordaVio.Toolset.Ethernet.Offload
{
    internal class SyncDataFile
    {
		#region Constants
		private const string s_outingNumber   = "Remote Sync data for outing"; // This must be the first field - it signifies the start of a new record.
		private const string s_syncLogger     = "Sync Logger";
		private const string s_serialNumber   = "Serial Number";
		private const string s_address        = "Address";
		private const string s_primeTime      = "Prime Time";
		private const string s_remoteTime     = "Remote Time";
		private const string s_remoteOuting   = "Remote Outing";
		private const string s_remoteGuid     = "Remote GUID";

		/// <summary>
		/// Separators used to split off the wanted word from address and time values that carry
		/// extra text.
		/// </summary>
		private static readonly char[] s_whiteSpace = { ' ', '\t' };
		#endregion Constants

        #region Construction
        private SyncDataFile(List<SyncData> entries)
        {
            Entries = entries;
        }

        #endregion Construction

        #region Properties
        public List<SyncData> Entries { get; private set; }

        #endregion

        #region Functions
        /// <summary>
        /// Returns null for null, empty or whitespace-only data; otherwise a file whose list may be
        /// empty. Parse errors from int, IPAddress or Guid parsing are not caught and propagate to
        /// the caller.
        /// </summary>
        public static SyncDataFile Decode(byte[] fileData)
        {
            SyncDataFile result = null;

            if (fileData != null && fileData.Any())
            {
                string xmlText = Encoding.ASCII.GetString(fileData);
                if (!string.IsNullOrWhiteSpace(xmlText))
                {
                    List<SyncData> data = new List<SyncData>();
                    // Trimming lets keys match even on indented lines; blank lines are dropped by
                    // RemoveEmptyEntries.
                    string[] lines = xmlText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).ToArray();

                    int currentLine = 0;

                    // Keys match as case-insensitive line prefixes, and the value is the rest of
                    // the line, trimmed.
                    while (ReadToken(lines, ref currentLine, s_outingNumber, out var outingNumberString))
                    {
                        // Ends when the next outing header is reached, with the cursor rewound so
                        // the outer ReadToken finds that header, or when the lines run out.
                        while (ReadTokenIfBefore(lines, ref currentLine, s_syncLogger, s_outingNumber, out var syncLoggerName))
                        {
                            // ReadToken is not bounded by the next header, so a field missing here
                            // is searched for in later records, and the cursor moves on with it.
                            if (ReadToken(lines, ref currentLine, s_serialNumber, out var serialNumberString)
                                && ReadToken(lines, ref currentLine, s_address, out var addressString))
                            {
                                // For example, an address value followed by a comment after a
                                // space keeps only the address; an empty value makes First throw
                                // InvalidOperationException.
                                addressString = addressString.Split(s_whiteSpace, StringSplitOptions.RemoveEmptyEntries).First(); // Might be a comment here that we don't want to process
                                if (ReadToken(lines, ref currentLine, s_primeTime, out var primeTimeString))
                                {
                                    primeTimeString = primeTimeString.Split(s_whiteSpace, StringSplitOptions.RemoveEmptyEntries).Last(); // First will be the PDS time. Return the hex Unix time.
                                    if (ReadToken(lines, ref currentLine, s_remoteTime, out var remoteTimeString))
                                    {
                                        remoteTimeString = remoteTimeString.Split(s_whiteSpace, StringSplitOptions.RemoveEmptyEntries).Last(); // First will be the PDS time. Return the hex Unix time.
                                        if (ReadToken(lines, ref currentLine, s_remoteOuting, out var remoteOutingString) 
                                            && ReadToken(lines, ref currentLine, s_remoteGuid, out var remoteGuidString))
                                        {
                                            // Substring(2) drops a two-character prefix such as
                                            // "0x" before the hex parse; a value shorter than two
                                            // characters throws. For example, 0x0000000180000000
                                            // is 1 second plus half a second.
                                            DateTime primeTime  = DeviceTimeToTime(ulong.Parse(primeTimeString.Substring(2) , NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                                            DateTime remoteTime = DeviceTimeToTime(ulong.Parse(remoteTimeString.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                                            data.Add(new SyncData
                                                     {
                                                         OutingNumber = int.Parse(outingNumberString, CultureInfo.InvariantCulture),
                                                         Name         = syncLoggerName,
                                                         SerialNumber = int.Parse(serialNumberString, CultureInfo.InvariantCulture),
                                                         Address      = IPAddress.Parse(addressString),
                                                         PrimeTime    = primeTime,
                                                         RemoteTime   = remoteTime,
                                                         RemoteOuting = int.Parse(remoteOutingString, CultureInfo.InvariantCulture),
                                                         RemoteGuid   = Guid.Parse(remoteGuidString),
                                                     });
                                        }
                                    }
                                }
                            }
                        }
                    }

                    result = new SyncDataFile(data);
                }
            }

            return result;
        }

        /// <summary>
        /// Scans from lineNumber to the first line beginning with key. On a match it returns the
        /// trimmed rest of that line and leaves the cursor on the following line. With no match it
        /// returns false and a null token, with the cursor at lines.Length, so every later search
        /// from that cursor also fails.
        /// </summary>
        private static bool ReadToken(string[] lines, ref int lineNumber, string key, out string token)
        {
            bool found = false;
            int count = lines.Length;
            token = null;
            while (lineNumber < count && !lines[lineNumber].StartsWith(key, StringComparison.OrdinalIgnoreCase))
            {
                ++lineNumber;
            }

            if (lineNumber < count)
            {
                token = lines[lineNumber].Substring(key.Length).Trim();
                found = true;

                ++lineNumber; // Advance to next token so subsequent searches start from the line after this one.
            }

            return found;
        }

        /// <summary>
        /// Stops at the first line beginning with either key or before, and key is checked first. A
        /// key hit returns its value and advances; a before hit restores the starting cursor and
        /// returns false. If neither is found, the cursor is left at the end.
        /// </summary>
        private static bool ReadTokenIfBefore(string[] lines, ref int lineNumber, string key, string before, out string token)
        {
            bool found = false;
            int startingLineNumber = lineNumber;
            int count = lines.Length;
            token = null;
            while (lineNumber < count && !lines[lineNumber].StartsWith(key, StringComparison.OrdinalIgnoreCase)
                                      && !lines[lineNumber].StartsWith(before, StringComparison.OrdinalIgnoreCase))
            {
                ++lineNumber;
            }

            if (lineNumber < count)
            {
                if (lines[lineNumber].StartsWith(key, StringComparison.OrdinalIgnoreCase))
                {
                    token = lines[lineNumber].Substring(key.Length).Trim();
                    found = true;
                    ++lineNumber; // Advance to next token so subsequent searches start from the line after this one.
                }
                else
                {
                    // We found the token we were looking for but that is beyond "before". Revert to the start of this search.
                    lineNumber = startingLineNumber;
                }
            }

            return found;
        }

        /// <summary>
        /// Convert timestamp received from the device to time.
        /// Device timestamp format is 32.32 unix time (upper 32 bits are seconds, lower 32 bits are fractions of a second).
        /// </summary>
        /// <param name="partialSeconds">Device timestamp.</param>
        /// <returns>The corresponding time.</returns>
        private static DateTime DeviceTimeToTime(ulong partialSeconds)
        {
            // 10,000,000 ticks divided by 4,294,967,295 is about 0.0023283 ticks per fraction
            // unit; dividing by uint.MaxValue maps 0xFFFFFFFF to exactly one second.
            const double fractionToTicks = TimeSpan.TicksPerSecond / (double)uint.MaxValue;
            uint sixteenBitSeconds = (uint)(partialSeconds >> 32);
            uint sixteenBitFractions = (uint)(partialSeconds & 0xffffffff);
            // Adding 0.5 before the truncating cast rounds to the nearest tick: 0x80000000 times
            // the factor is about 5,000,000.001, which gives 5,000,000 ticks, or 0.5 s.
            long fraction = (long) ((fractionToTicks * sixteenBitFractions) + 0.5);
            // The uint seconds are promoted to long before multiplying, so even 4,294,967,295
            // seconds (about 4.3e16 ticks) cannot overflow.
            long ticks = (sixteenBitSeconds*TimeSpan.TicksPerSecond) + fraction;
            // The resulting DateTime is built from raw ticks, so its Kind is Unspecified.
            DateTime epoch = Time.UnixEpoch;
            return new DateTime(epoch.Ticks + ticks);
        }
        #endregion Functions
    }
}
