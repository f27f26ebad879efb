/*
 * Mutable record of one fast lap: its state, outing and lap numbers, start and stop times,
 * duration, and per-logger start and stop sequence numbers.
 */
using System;
using System.Diagnostics;

namespace DordaVio.Toolset.Ethernet.Offload
{
	[DebuggerDisplay("{OutingNumber}:{LapNumber} {StartTime}->{StopTime}")]
	internal class FastLap
	{
		public enum FastLapState
		{
			Void,
			Started,
			Complete
		}

		public FastLapState State;

		public int OutingNumber;
		public int LapNumber;

		public long StartTime;
		public long StopTime;

		public float Duration;

		public uint[] StartSequenceNumbers;
		public uint[] StopSequenceNumbers;
	}
}
