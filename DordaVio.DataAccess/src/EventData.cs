namespace DordaVio.DataAccess {
	/// <summary>
	/// This class contains constants associated with event data.
	/// </summary>
	public sealed class EventData {
		/// <summary>
		/// Gets the offset to the lap number within the lap marker's event data, in bytes.
		/// </summary>
		public static int LapMarkerLapNumberOffset { get { return NativeMethods.GetLapMarkerLapNumberOffset(); } }

		/// <summary>
		/// Gets the size of the data element that contains the lap number, in bytes.
		/// </summary>
		public static int LapMarkerLapNumberSize { get { return NativeMethods.GetLapMarkerLapNumberSize(); } }

		/// <summary>
		/// Gets the offset to the split code within the split marker's event data, in bytes.
		/// </summary>
		/// <value>The byte offset to the split code within the split marker's event data.</value>
		public static int SplitMarkerSplitCodeOffset { get { return NativeMethods.GetSplitMarkerSplitCodeOffset(); } }

		/// <summary>
		/// Gets the size of the data element that contains the split code, in bytes.
		/// </summary>
		/// <value>The size of the split code data element.</value>
		public static int SplitMarkerSplitCodeSize { get { return NativeMethods.GetSplitMarkerSplitCodeSize(); } }
	}
}
