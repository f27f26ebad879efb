/*
 * Plain settable record of one file stamp: logger, outing number, sequence and creation time.
 */
using System;
using System.Diagnostics;

namespace DordaVio.Toolset.Ethernet.Offload
{
	[DebuggerDisplay("{CreateTime} {Logger}: {OutingNumber}.{Sequence}")]
	internal class FileStampFileEntry
	{
		public int Logger { get; set; }
		public int OutingNumber { get; set; }
		public int Sequence { get; set; }
		public DateTime CreateTime { get; set; }
	}
}
