namespace DordaVio.DataAccess {
	/// <summary>
	/// This class contains event names.
	/// </summary>
	public sealed class EventNames {
		/// <summary>
		/// Gets the lap marker event name.
		/// </summary>
		/// <value>The lap marker event name.</value>
		public static unsafe string LapMarker { get { return new string(NativeMethods.GetLapMarkerText()); } }

		/// <summary>
		/// Gets the split marker event name.
		/// </summary>
		/// <value>The split marker event name.</value>
		public static unsafe string SplitMarker { get { return new string(NativeMethods.GetSplitMarkerText()); } }

		/// <summary>
		/// Gets the Logging Enabled event name.
		/// </summary>
		/// <value>The Logging Enabled event name.</value>
		public static unsafe string LoggingEnabled { get { return new string(NativeMethods.GetLoggingEnabledText()); } }

		/// <summary>
		/// Gets the Car Halt event name.
		/// </summary>
		/// <value>The Car Halt event name.</value>
		public static unsafe string CarHalt { get { return new string(NativeMethods.GetCarHaltText()); } }
	}
}
