// Stand-in for the native data engine (DataAccessEngine) behind DordaVio.DataAccess: the engine's
// constants and its marker records with their accessor functions.
using System;
using System.Runtime.InteropServices;
using DataAccessEngine;

/// <summary>
/// The engine's fixed names and limits. The texts are handed out as static native strings.
/// </summary>
public static unsafe class NativeMethods
{
	internal const string LapMarkerText = "Lap Marker";
	internal const string SplitMarkerText = "Split Marker";
	internal const string QualefenGroupName = "Qualefen";
	internal const int LapMarkerLapNumberOffset = 0;
	internal const int LapMarkerLapNumberSize = 4;
	internal const int SplitMarkerSplitCodeOffset = 0;
	internal const int SplitMarkerSplitCodeSize = 1;

	private static readonly IntPtr s_lapMarker = Marshal.StringToHGlobalUni(LapMarkerText);
	private static readonly IntPtr s_splitMarker = Marshal.StringToHGlobalUni(SplitMarkerText);
	private static readonly IntPtr s_loggingEnabled = Marshal.StringToHGlobalUni("Logging Enabled");
	private static readonly IntPtr s_carHalt = Marshal.StringToHGlobalUni("Car Halt");
	private static readonly IntPtr s_qualefenGroup = Marshal.StringToHGlobalUni(QualefenGroupName);

	public static char* GetLapMarkerText() { return (char*)s_lapMarker; }
	public static char* GetSplitMarkerText() { return (char*)s_splitMarker; }
	public static char* GetLoggingEnabledText() { return (char*)s_loggingEnabled; }
	public static char* GetCarHaltText() { return (char*)s_carHalt; }
	public static char* GetQualefenGroupName() { return (char*)s_qualefenGroup; }

	public static int GetLapMarkerLapNumberOffset() { return LapMarkerLapNumberOffset; }
	public static int GetLapMarkerLapNumberSize() { return LapMarkerLapNumberSize; }
	public static int GetSplitMarkerSplitCodeOffset() { return SplitMarkerSplitCodeOffset; }
	public static int GetSplitMarkerSplitCodeSize() { return SplitMarkerSplitCodeSize; }

	public static int GetMaxCustomGroups() { return 32; }
	public static int GetMaxOutingInfoTimeZoneNameLength() { return 64; }
	public static int GetMaxOutingInfoLocationLength() { return 64; }
	public static int GetMaxOutingInfoNameLength() { return 64; }
	public static int GetMaxOutingInfoShortCommentLength() { return 128; }
	public static int GetMaxOutingInfoLongCommentLength() { return 1024; }
	public static int GetMaxOutingInfoUserCommentLength() { return 1024; }
	public static int GetMaxOutingInfoSystemDetailsLength() { return 4096; }
	public static int GetMaxOutingInfoIDLength() { return 64; }
}

public struct InternalSplitMarker
{
	public long Id;
	public long Time;
	public long TimeOffset;
	public double DistanceOffset;
	public byte SplitCode;
}

public struct InternalRegionMarker
{
	public long Id;
	public long Time;
	public long TimeOffset;
	public double DistanceOffset;
	public int LapNumber;
	public byte FromRealLapBeacon;
}

/// <summary>
/// The engine's free functions.
/// </summary>
public static unsafe class EngineFunctions
{
	/// <summary>
	/// How long a file operation waits for another writer, in 100 ns ticks (5 seconds).
	/// </summary>
	public static long GetTimeoutTicks() { return 5 * TimeSpan.TicksPerSecond; }

	public static long GetSplitMarkerId(InternalSplitMarker* p) { return p->Id; }
	public static long GetSplitMarkerTime(InternalSplitMarker* p) { return p->Time; }
	public static long GetSplitMarkerTimeOffset(InternalSplitMarker* p) { return p->TimeOffset; }
	public static double GetSplitMarkerDistanceOffset(InternalSplitMarker* p) { return p->DistanceOffset; }
	public static byte GetSplitMarkerSplitCode(InternalSplitMarker* p) { return p->SplitCode; }

	public static long GetRegionMarkerId(InternalRegionMarker* p) { return p->Id; }
	public static long GetRegionMarkerTime(InternalRegionMarker* p) { return p->Time; }
	public static long GetRegionMarkerTimeOffset(InternalRegionMarker* p) { return p->TimeOffset; }
	public static double GetRegionMarkerDistanceOffset(InternalRegionMarker* p) { return p->DistanceOffset; }
	public static int GetRegionMarkerLapNumber(InternalRegionMarker* p) { return p->LapNumber; }
	public static byte GetRegionMarkerFromRealLapBeacon(InternalRegionMarker* p) { return p->FromRealLapBeacon; }
}
