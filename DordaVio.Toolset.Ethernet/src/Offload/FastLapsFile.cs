/*
 * Decodes a binary stream of fixed-layout fast-lap records into FastLap entries. Each record holds
 * a state, outing and lap numbers, two 64-bit device timestamps converted by
 * Time.PartialSecondsToPdsTime, a duration, and maxLoggers start and stop sequence numbers, padded
 * to an 8-byte boundary.
 */
using System.Collections.Generic;

namespace DordaVio.Toolset.Ethernet.Offload
{
	internal class FastLapsFile
	{
		public const int InvalidSequenceNumber = 100000;

		#region Construction
		private FastLapsFile(List<FastLap> entries)
		{
			Entries = entries;
		}

		#endregion Construction

		#region Properties
		public List<FastLap> Entries { get; private set; }

		#endregion

		#region Functions
		/// <summary>
		/// Returns null for a null reader; otherwise it returns a file, possibly with no entries.
		/// </summary>
		public static FastLapsFile Decode(ByteReader reader, int maxLoggers)
		{
			FastLapsFile result = null;
			if (reader != null)
			{
				List<FastLap> entries = new List<FastLap>();

				while (reader.Stream.Position < reader.Stream.Length)
				{
					FastLap.FastLapState state = (FastLap.FastLapState) reader.Read<int>();
					// Decoding stops at the first record that is not Complete, and anything after
					// it is not read.
					if (state != FastLap.FastLapState.Complete)
					{
						break;
					}

					int outingNumber = reader.Read<int>();
					int lapNumber = reader.Read<int>();

					// Skips four bytes between the lap number and the start timestamp.
					reader.Stream.Position += 4;

					ulong startUnixTicks = reader.Read<ulong>();
					ulong stopUnixTicks = reader.Read<ulong>();
					float duration = reader.Read<float>();

					uint[] startSequences = new uint[maxLoggers];
					for (int i = 0; i < maxLoggers; i++)
					{
						startSequences[i] = reader.Read<uint>();
					}

					uint[] stopSequences = new uint[maxLoggers];
					for (int i = 0; i < maxLoggers; i++)
					{
						stopSequences[i] = reader.Read<uint>();
					}

					// Worked example with maxLoggers 2 and a record starting at position 0: 16
					// bytes of header fields, 16 for the timestamps, 4 for the duration and 16 for
					// the sequences end at 52. The remainder 52 % 8 = 4 moves the position on to
					// 56.
					int remainder = (int) (reader.Stream.Position%8);
					if (remainder != 0)
					{
						reader.Stream.Position += (8 - remainder);
					}

					FastLap entry = new FastLap
					{
						State = state,
						OutingNumber = outingNumber,
						LapNumber = lapNumber,
						StartTime = Time.PartialSecondsToPdsTime(startUnixTicks),
						StopTime = Time.PartialSecondsToPdsTime(stopUnixTicks),
						Duration = duration,
						StartSequenceNumbers = startSequences,
						StopSequenceNumbers = stopSequences
					};

					entries.Add(entry);
				}

				result = new FastLapsFile(entries);
			}

			return result;
		}

		#endregion Functions
	}
}
